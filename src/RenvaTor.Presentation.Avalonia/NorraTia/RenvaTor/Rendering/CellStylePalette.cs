/*
 * Maps each pair of a geometry role and a role variant to a CellStyle that holds a stroke colour
 * and thickness and, where set, a fill, hairline colour, dash pattern, opacity, edge thickness,
 * text flag or ZIndex flag. The private table is built once by a static initializer that uses
 * indexer assignments, so a repeated key would silently replace the earlier entry instead of
 * failing. Resolve is the read path: it tries the exact pair, then the role's Default variant, and
 * otherwise throws. Covers and MappedKeys report only the exact pairs written in the table and do
 * not apply that fallback. The public hex constants restate colours that the table also writes out
 * as separate literals.
 */
using System.Collections.Generic;
using System.Linq;
using NorraTia.Application.RenvaTor.CellRendering;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>Named colour constants and the (geometry role, variant) style table for every cell /
/// marker shape on the editor canvas.</summary>
public static class CellStylePalette
{
    // Cross-cutting constants.
    public const string VirtualSignalSlate  = "#94a3b8";
    /// <summary>
    /// Matches the fill of the BlockEndLockBody entry and the stroke of the BlockEndLockShackle
    /// entry in the table below. Those entries write the literal "#e5e7eb" rather than referring to
    /// this constant, so the two agree only because their text matches. Changing the constant alone
    /// leaves those table entries as they are, and both places have to be edited together to keep
    /// them the same.
    /// </summary>
    public const string BlockEndLockPale    = "#e5e7eb";
    /// <summary>
    /// Same value as the stroke of BlockEndLockBody, drawn at thickness 0.6 over the pale fill, and
    /// of BlockEndLockKeyhole, which sets no thickness. It is also the same hex as
    /// TurntablePitFill. These constants are independent of each other, so changing the lock rim
    /// here touches neither the turntable pit constant nor any table literal.
    /// </summary>
    public const string BlockEndLockRim     = "#1f2937";
    /// <summary>
    /// The table uses this value as the stroke of BlockEndCap for both the BlockEndUncontrolled and
    /// BlockEndUnknown variants. Both entries also share thickness 1 and the same hairline, so
    /// those two states draw identically on the canvas. FlagmanOffGrey carries the same hex under a
    /// separate name.
    /// </summary>
    public const string BlockEndGrey        = "#6b7280";
    /// <summary>
    /// Used as the HairlineStroke on all five BlockEndCap variants, so every cap keeps this rim
    /// whatever its state colour is. MarkerTagInk holds the same hex, and IndicatorBezel uses it as
    /// its main stroke.
    /// </summary>
    public const string BlockEndRim         = "#1a1a1a";
    /// <summary>
    /// Fill of BlockMarkerStop in both its Default and BlockMarkerUnconfirmed entries, so an
    /// unconfirmed stop marker keeps its red body and changes only its outline. The Default entry
    /// also strokes in this colour at thickness 0. ContactLamp's ContactOn and ContactVirtualOn
    /// entries, and their glow entries, use the same hex as their stroke.
    /// </summary>
    public const string MarkerStopRed       = "#ef4444";
    /// <summary>
    /// Fill of BlockMarkerTag in both variants, following the same pattern as the stop marker. The
    /// Default entry strokes in this amber at thickness 0. The unconfirmed entry replaces the
    /// stroke with a white dashed outline and keeps this fill.
    /// </summary>
    public const string MarkerTagAmber      = "#f59e0b";
    /// <summary>
    /// Stroke of BlockMarkerTagText. That entry is flagged IsTextElement and sets no stroke
    /// thickness. It is the same hex as BlockEndRim.
    /// </summary>
    public const string MarkerTagInk        = "#1a1a1a";
    /// <summary>
    /// BlockMarkerBar uses this value for both its stroke and its fill, with stroke thickness 0.
    /// The bar is therefore drawn as a filled shape with no stroke width of its own.
    /// </summary>
    public const string MarkerBarWhite      = "#ffffff";
    /// <summary>
    /// Stroke of the BlockMarkerUnconfirmed variant for both BlockMarkerStop and BlockMarkerTag, at
    /// thickness 1 and dashed "2,2", over the role's usual fill. For example,
    /// Resolve(BlockMarkerStop, BlockMarkerUnconfirmed) finds its own entry and returns this white
    /// dashed rim around the red fill, not the Default entry reached through the fallback.
    /// </summary>
    public const string MarkerUnconfirmedOutline = "#ffffff";

    // Turntable pit — stationary structure, not selection/state.
    public const string TurntablePitFill    = "#1f2937";
    /// <summary>
    /// Rim colour of the pit structures. It is the HairlineStroke of TurntablePit and the Stroke of
    /// TurntablePitSector and TransferPit, while TurntablePitFill supplies TurntablePit's main
    /// stroke and the fill of the other two. Each of these roles has only a Default entry, so any
    /// variant passed for them resolves to that same style through the fallback in Resolve.
    /// </summary>
    public const string TurntablePitRim     = "#475569";

    // Bridge deck cells / Turntable bridge-deck cell.
    public const string MiniBlockFree       = "#FFFFDC";
    /// <summary>
    /// Fill used by TurntableBridgeDeck only in the TurntableOccupied variant. The Idle, Active and
    /// Moving variants keep MiniBlockFree as their fill and change only the stroke.
    /// TurntableBridgeDeck has no Default entry, so a variant outside those four, such as
    /// TurntableInactive, makes Resolve throw.
    /// </summary>
    public const string MiniBlockOccupied   = "#FFC0C0";

    // Flagman staff + flag.
    public const string FlagmanOrange       = "#f97316";   // off-track preview / OnTrack
    /// <summary>
    /// Stroke of the FlagmanFlag FlagmanOff entry, which, unlike the Preview and On entries, sets
    /// no fill and draws at 1.5 instead of 1. FlagmanFlag has no Default entry, and FlagmanGlow
    /// maps only FlagmanOn. Resolving FlagmanGlow with FlagmanOff therefore throws instead of
    /// returning a blank glow, so a caller must skip the glow for that state.
    /// </summary>
    public const string FlagmanOffGrey      = "#6b7280";   // off duty

    // Connector glyph colour.
    public const string ConnectorAmber      = "#cc8844";

    /// <summary>The single lookup point. Falls back to the role's Default-variant entry and throws
    /// <see cref="KeyNotFoundException"/> when neither the pair nor the fallback is mapped.</summary>
    public static CellStyle Resolve(GeometryRole role, RoleVariant variant)
    {
        // The result comes from at most two dictionary lookups. Resolve(Rail, Occupied) hits the
        // exact pair and returns "#cc4444" at thickness 3, not the Default rail colour.
        // Resolve(Tie, Occupied) misses the pair, then hits (Tie, Default) and returns "#a88a63"
        // at thickness 2. Roles written only with specific variants, such as TurnoutThroughRail or
        // GateArm, have no Default entry to fall back on. When the variant asked for is already
        // Default and is missing, the second lookup repeats the same key and misses again.
        if (Default.TryGetValue((role, variant), out var style))
            return style;
        // Variant absent for this role → fall back to the role's Default-variant entry, if any.
        if (Default.TryGetValue((role, RoleVariant.Default), out var fallback))
            return fallback;
        // Reached when a role has neither the requested variant nor a Default entry, for example
        // Resolve(TurnoutThroughRail, RoleVariant.Default) or Resolve(GateArm, Occupied). The
        // message names only the role and not the variant that was asked for, so the failing
        // variant has to be found at the call site. Resolve never returns null: callers get either
        // a style or this exception.
        throw new KeyNotFoundException(
            $"No style mapped for geometry role {role} — add it to CellStylePalette (parity role-coverage).");
    }

    /// <summary>
    /// Tests the exact pair only and ignores the fallback that Resolve applies. Covers(Tie,
    /// Occupied) is therefore false, even though Resolve(Tie, Occupied) returns the Tie default. A
    /// true result guarantees that Resolve returns that pair's own entry, but a false result does
    /// not mean Resolve will throw.
    /// </summary>
    public static bool Covers(GeometryRole role, RoleVariant variant) =>
        Default.ContainsKey((role, variant));

    /// <summary>
    /// Projects the dictionary keys into unnamed tuples, giving one item for each pair written in
    /// the table and none for pairs reachable only through the Default fallback. The sequence is
    /// evaluated lazily over the key collection, and its order follows Dictionary enumeration,
    /// which the framework does not promise to match the order the entries are written in. Callers
    /// should not rely on that order.
    /// </summary>
    public static IEnumerable<(GeometryRole, RoleVariant)> MappedKeys() =>
        Default.Keys.Select(k => (k.Role, k.Variant));

    // The authored style table.
    private static readonly Dictionary<(GeometryRole Role, RoleVariant Variant), CellStyle> Default = new()
    {
        [(GeometryRole.Rail, RoleVariant.Default)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.Rail, RoleVariant.Occupied)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 3),
        [(GeometryRole.Rail, RoleVariant.RouteLined)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.Rail, RoleVariant.TrackAndTime)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.Rail, RoleVariant.OutOfService)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.Rail, RoleVariant.Dark)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.Rail, RoleVariant.DtcTrail)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),

        [(GeometryRole.GaugeRail, RoleVariant.Default)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.GaugeRail, RoleVariant.Occupied)] =
            new CellStyle(Stroke: "#993333", StrokeThickness: 1),
        [(GeometryRole.GaugeRail, RoleVariant.RouteLined)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.GaugeRail, RoleVariant.TrackAndTime)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.GaugeRail, RoleVariant.OutOfService)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.GaugeRail, RoleVariant.Dark)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.GaugeRail, RoleVariant.DtcTrail)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),

        [(GeometryRole.Tie, RoleVariant.Default)] =
            new CellStyle(Stroke: "#a88a63", StrokeThickness: 2),

        [(GeometryRole.Bumper, RoleVariant.Default)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 3),

        [(GeometryRole.BumperCap, RoleVariant.Default)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 0),

        [(GeometryRole.UnknownElement, RoleVariant.Default)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1, IsDashed: true),

        [(GeometryRole.TurnoutThroughRail, RoleVariant.TurnoutIdle)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.TurnoutThroughRail, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 3),
        [(GeometryRole.TurnoutThroughRail, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 3),

        [(GeometryRole.TurnoutThroughGauge, RoleVariant.TurnoutIdle)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.TurnoutThroughGauge, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#339933", StrokeThickness: 1),
        [(GeometryRole.TurnoutThroughGauge, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#444", StrokeThickness: 1),

        [(GeometryRole.TurnoutDivRail, RoleVariant.TurnoutIdle)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 3),
        [(GeometryRole.TurnoutDivRail, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 3),
        [(GeometryRole.TurnoutDivRail, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 3),

        [(GeometryRole.TurnoutDivGauge, RoleVariant.TurnoutIdle)] =
            new CellStyle(Stroke: "#aab4c2", StrokeThickness: 1),
        [(GeometryRole.TurnoutDivGauge, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#999933", StrokeThickness: 1),
        [(GeometryRole.TurnoutDivGauge, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#444", StrokeThickness: 1),

        [(GeometryRole.TurnoutPoint, RoleVariant.TurnoutPointIdle)] =
            new CellStyle(Stroke: "#4488cc", StrokeThickness: 1, HairlineStroke: "#6ab0ff"),
        [(GeometryRole.TurnoutPoint, RoleVariant.TurnoutPointNormal)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 1, HairlineStroke: "#66ee66"),
        [(GeometryRole.TurnoutPoint, RoleVariant.TurnoutPointDiverging)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 1, HairlineStroke: "#eeee66"),
        [(GeometryRole.TurnoutPoint, RoleVariant.TurnoutPointUnknown)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1),

        [(GeometryRole.TurnoutPointUnknownRing, RoleVariant.Default)] =
            new CellStyle(Stroke: "#94a3b8", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "2,2"),

        [(GeometryRole.ThreeWayLeg, RoleVariant.TurnoutIdle)] =
            new CellStyle(Stroke: "#e3e8ef", StrokeThickness: 2),
        [(GeometryRole.ThreeWayLeg, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 2),
        [(GeometryRole.ThreeWayLeg, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 2),

        [(GeometryRole.TurntablePit, RoleVariant.Default)] =
            new CellStyle(Stroke: "#1f2937", StrokeThickness: 2, HairlineStroke: "#475569"),

        [(GeometryRole.TurntablePitSector, RoleVariant.Default)] =
            new CellStyle(Stroke: "#475569", StrokeThickness: 2, Fill: "#1f2937"),

        [(GeometryRole.TurntableExit, RoleVariant.TurntableIdle)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 1.5f),
        [(GeometryRole.TurntableExit, RoleVariant.TurntableInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1.5f),
        [(GeometryRole.TurntableExit, RoleVariant.TurntableActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 2),

        [(GeometryRole.TurntableBridge, RoleVariant.TurntableIdle)] =
            new CellStyle(Stroke: "#c0c0c0", StrokeThickness: 3),
        [(GeometryRole.TurntableBridge, RoleVariant.TurntableActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 3),
        [(GeometryRole.TurntableBridge, RoleVariant.TurntableMoving)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 3),
        [(GeometryRole.TurntableBridge, RoleVariant.TurntableOccupied)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 3),

        [(GeometryRole.TurntableBridgeHead, RoleVariant.TurntableIdle)] =
            new CellStyle(Stroke: "#c0c0c0", StrokeThickness: 0, Fill: "#c0c0c0"),
        [(GeometryRole.TurntableBridgeHead, RoleVariant.TurntableActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 0, Fill: "#44cc44"),
        [(GeometryRole.TurntableBridgeHead, RoleVariant.TurntableMoving)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 0, Fill: "#cccc44"),
        [(GeometryRole.TurntableBridgeHead, RoleVariant.TurntableOccupied)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 0, Fill: "#cc4444"),

        [(GeometryRole.TurntableBridgeDeck, RoleVariant.TurntableIdle)] =
            new CellStyle(Stroke: "#c0c0c0", StrokeThickness: 1.5f, Fill: "#FFFFDC"),
        [(GeometryRole.TurntableBridgeDeck, RoleVariant.TurntableActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 1.5f, Fill: "#FFFFDC"),
        [(GeometryRole.TurntableBridgeDeck, RoleVariant.TurntableMoving)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 1.5f, Fill: "#FFFFDC"),
        [(GeometryRole.TurntableBridgeDeck, RoleVariant.TurntableOccupied)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 1.5f, Fill: "#FFC0C0"),

        [(GeometryRole.TurntablePivot, RoleVariant.TurntableIdle)] =
            new CellStyle(Stroke: "#c0c0c0", StrokeThickness: 1.5f, HairlineStroke: "#ffffff"),
        [(GeometryRole.TurntablePivot, RoleVariant.TurntableActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 1.5f, HairlineStroke: "#66ee66"),
        [(GeometryRole.TurntablePivot, RoleVariant.TurntableMoving)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 1.5f, HairlineStroke: "#eeee66"),
        [(GeometryRole.TurntablePivot, RoleVariant.TurntableOccupied)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 1.5f, HairlineStroke: "#ee6666"),

        [(GeometryRole.TurntableHouse, RoleVariant.Default)] =
            new CellStyle(Stroke: "#666", StrokeThickness: 2),

        [(GeometryRole.TransferPit, RoleVariant.Default)] =
            new CellStyle(Stroke: "#475569", StrokeThickness: 2, Fill: "#1f2937"),
        [(GeometryRole.TransferAccessTrack, RoleVariant.TurntableIdle)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 1),
        [(GeometryRole.TransferAccessTrack, RoleVariant.TurntableInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1),
        [(GeometryRole.TransferAccessTrack, RoleVariant.TurntableActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 1.5f),

        [(GeometryRole.TransferCarriage, RoleVariant.Default)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 1.5f, Fill: "#222", EdgeLineThickness: 2),

        [(GeometryRole.TransferEndRail, RoleVariant.Default)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1.5f),

        [(GeometryRole.StructureRail, RoleVariant.Default)] =
            new CellStyle(Stroke: "#c0c0c0", StrokeThickness: 3),
        [(GeometryRole.StructureGauge, RoleVariant.Default)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 1),

        [(GeometryRole.CrossingGap, RoleVariant.Default)] =
            new CellStyle(Stroke: "#333"),

        [(GeometryRole.SlipRoute, RoleVariant.Default)] =
            new CellStyle(Stroke: "#c0c0c0", StrokeThickness: 2, IsDashed: true, StrokeDashArray: "2,2"),

        [(GeometryRole.SlipPoint, RoleVariant.TurnoutPointIdle)] =
            new CellStyle(Stroke: "#4488cc", StrokeThickness: 1, HairlineStroke: "#6ab0ff"),
        [(GeometryRole.SlipPoint, RoleVariant.TurnoutPointNormal)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 1, HairlineStroke: "#66ee66"),
        [(GeometryRole.SlipPoint, RoleVariant.TurnoutPointDiverging)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 1, HairlineStroke: "#eeee66"),
        [(GeometryRole.SlipPoint, RoleVariant.TurnoutPointUnknown)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1),

        // Live crossing state.
        [(GeometryRole.StructureRail, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 3),
        [(GeometryRole.StructureRail, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 3),

        // Live slip route-center state.
        [(GeometryRole.SlipRoute, RoleVariant.TurnoutActive)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 2, IsDashed: true, StrokeDashArray: "2,2"),
        [(GeometryRole.SlipRoute, RoleVariant.TurnoutInactive)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 2, IsDashed: true, StrokeDashArray: "2,2"),

        [(GeometryRole.JunctionPolarity, RoleVariant.JunctionIdle)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 1.5f, HairlineStroke: "#fff"),
        [(GeometryRole.JunctionPolarity, RoleVariant.JunctionActive)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 1.5f, HairlineStroke: "#fff"),

        [(GeometryRole.JunctionMark, RoleVariant.Default)] =
            new CellStyle(Stroke: "#fff", StrokeThickness: 1.5f),

        [(GeometryRole.JunctionSwitchCenter, RoleVariant.JunctionIdle)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 1.5f, HairlineStroke: "#ffffff"),
        [(GeometryRole.JunctionSwitchCenter, RoleVariant.JunctionActive)] =
            new CellStyle(Stroke: "#4488cc", StrokeThickness: 1.5f, HairlineStroke: "#6ab0ff"),

        [(GeometryRole.BridgeDeck, RoleVariant.Default)] =
            new CellStyle(Stroke: "#999", StrokeThickness: 1.5f, Fill: "#5a4a3a", EdgeLineThickness: 1),
        [(GeometryRole.BridgeAbutment, RoleVariant.Default)] =
            new CellStyle(Stroke: "#999", StrokeThickness: 1, Fill: "#7a6248", EdgeLineThickness: 0),

        [(GeometryRole.TunnelPortal, RoleVariant.Default)] =
            new CellStyle(Stroke: "#5a5a5a", StrokeThickness: 2.5f, Fill: "#2a2a2a"),
        [(GeometryRole.TunnelPortalEdge, RoleVariant.Default)] =
            new CellStyle(Stroke: "#5a5a5a", StrokeThickness: 2.5f),
        [(GeometryRole.TunnelPortalBase, RoleVariant.Default)] =
            new CellStyle(Stroke: "#5a5a5a", StrokeThickness: 2),
        [(GeometryRole.TunnelHatch, RoleVariant.Default)] =
            new CellStyle(Stroke: "#444", StrokeThickness: 1),

        [(GeometryRole.FlagmanPole, RoleVariant.Default)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 2, ZIndex: true),

        [(GeometryRole.FlagmanFlag, RoleVariant.FlagmanPreview)] =
            new CellStyle(Stroke: "#c2410c", StrokeThickness: 1, Fill: "#f97316"),
        [(GeometryRole.FlagmanFlag, RoleVariant.FlagmanOn)] =
            new CellStyle(Stroke: "#c2410c", StrokeThickness: 1, Fill: "#f97316"),
        [(GeometryRole.FlagmanFlag, RoleVariant.FlagmanOff)] =
            new CellStyle(Stroke: "#6b7280", StrokeThickness: 1.5f),
        [(GeometryRole.FlagmanFlag, RoleVariant.FlagmanUnknown)] =
            new CellStyle(Stroke: "#f97316", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "3,2"),

        [(GeometryRole.FlagmanGlow, RoleVariant.FlagmanOn)] =
            new CellStyle(Stroke: "#f97316", StrokeThickness: 5, Opacity: 0.4f),

        [(GeometryRole.GatePole, RoleVariant.Default)] =
            new CellStyle(Stroke: "#888", StrokeThickness: 2.5f),

        [(GeometryRole.GateArm, RoleVariant.GateOpen)] =
            new CellStyle(Stroke: "#44cc44", StrokeThickness: 4, ZIndex: true),
        [(GeometryRole.GateArm, RoleVariant.GateMoving)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 4, ZIndex: true),
        [(GeometryRole.GateArm, RoleVariant.GateClosed)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 4, ZIndex: true),
        [(GeometryRole.GatePivot, RoleVariant.Default)] =
            new CellStyle(Stroke: "#666", StrokeThickness: 1, HairlineStroke: "#aaa"),

        [(GeometryRole.CrossingGatePole, RoleVariant.Default)] =
            new CellStyle(Stroke: "#444", StrokeThickness: 2.5f),
        [(GeometryRole.CrossingGateLight, RoleVariant.Default)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 1, HairlineStroke: "#882222"),
        [(GeometryRole.CrossingGateStripeRed, RoleVariant.Default)] =
            new CellStyle(Stroke: "#cc4444", Fill: "#cc4444"),
        [(GeometryRole.CrossingGateStripeWhite, RoleVariant.Default)] =
            new CellStyle(Stroke: "#ffffff", Fill: "#ffffff"),
        [(GeometryRole.CrossingGateArmShade, RoleVariant.Default)] =
            new CellStyle(Stroke: "#333", Fill: "#333", Opacity: 0.3f),
        [(GeometryRole.CrossingGatePivot, RoleVariant.Default)] =
            new CellStyle(Stroke: "#555", StrokeThickness: 1, HairlineStroke: "#aaa"),

        [(GeometryRole.ConnectorOutline, RoleVariant.Default)] =
            new CellStyle(Stroke: "#cc8844", StrokeThickness: 1.5f, Fill: "#1e1e1e"),
        [(GeometryRole.ConnectorLabel, RoleVariant.Default)] =
            new CellStyle(Stroke: "#cc8844", IsTextElement: true),

        [(GeometryRole.ContactLamp, RoleVariant.ContactOff)] =
            new CellStyle(Stroke: "#4a1d1d", StrokeThickness: 1.5f, HairlineStroke: "#7f1d1d"),
        [(GeometryRole.ContactLamp, RoleVariant.ContactOn)] =
            new CellStyle(Stroke: "#ef4444", StrokeThickness: 1.5f),
        [(GeometryRole.ContactLamp, RoleVariant.ContactUnknown)] =
            new CellStyle(Stroke: "#94a3b8", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "3,3"),
        [(GeometryRole.ContactLamp, RoleVariant.ContactVirtualOff)] =
            new CellStyle(Stroke: "#7f1d1d", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "2,2"),
        [(GeometryRole.ContactLamp, RoleVariant.ContactVirtualOn)] =
            new CellStyle(Stroke: "#ef4444", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "2,2"),

        [(GeometryRole.ContactLampGlow, RoleVariant.ContactOn)] =
            new CellStyle(Stroke: "#ef4444", StrokeThickness: 1.5f, Opacity: 0.4f),
        [(GeometryRole.ContactLampGlow, RoleVariant.ContactVirtualOn)] =
            new CellStyle(Stroke: "#ef4444", StrokeThickness: 1.5f, Opacity: 0.4f),

        [(GeometryRole.IndicatorBezel, RoleVariant.Default)] =
            new CellStyle(Stroke: "#1a1a1a", StrokeThickness: 1, HairlineStroke: "#555555"),

        [(GeometryRole.IndicatorLens, RoleVariant.LampOn)] =
            new CellStyle(Stroke: "#22c55e", Opacity: 0.9f),

        [(GeometryRole.IndicatorGlow, RoleVariant.LampOn)] =
            new CellStyle(Stroke: "#22c55e", StrokeThickness: 1.5f, Opacity: 0.4f),

        [(GeometryRole.IndicatorLens, RoleVariant.LampFlash)] =
            new CellStyle(Stroke: "#22c55e", Opacity: 0.9f),

        [(GeometryRole.IndicatorFlashHalo, RoleVariant.LampFlash)] =
            new CellStyle(Stroke: "#22c55e", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "2,2"),

        [(GeometryRole.IndicatorLens, RoleVariant.LampOff)] =
            new CellStyle(Stroke: "#22c55e", Opacity: 0.25f),

        [(GeometryRole.IndicatorLens, RoleVariant.LampOffAuthored)] =
            new CellStyle(Stroke: "#22c55e", Opacity: 1.0f),

        [(GeometryRole.IndicatorLens, RoleVariant.LampUnknown)] =
            new CellStyle(Stroke: "#22c55e", StrokeThickness: 1.5f, IsDashed: true, StrokeDashArray: "3,3", Opacity: 0.55f),

        [(GeometryRole.IndicatorHighlight, RoleVariant.Default)] =
            new CellStyle(Stroke: "#ffffff", Opacity: 0.4f),

        [(GeometryRole.SignalUnknownRing, RoleVariant.Default)] =
            new CellStyle(Stroke: "#e2e8f0", StrokeThickness: 1, IsDashed: true, StrokeDashArray: "3,2"),

        [(GeometryRole.SignalFacingChevron, RoleVariant.Default)] =
            new CellStyle(Stroke: "#999", StrokeThickness: 1.5f),

        [(GeometryRole.VirtualSignalRing, RoleVariant.Default)] =
            new CellStyle(Stroke: "#94a3b8", StrokeThickness: 1.2f, IsDashed: true, StrokeDashArray: "2,1.5"),
        [(GeometryRole.VirtualSignalRing, RoleVariant.VirtualSignalUnknown)] =
            new CellStyle(Stroke: "#e2e8f0", StrokeThickness: 1.2f, IsDashed: true, StrokeDashArray: "2,1.5",
                          Opacity: 0.75f),

        [(GeometryRole.VirtualSignalStem, RoleVariant.Default)] =
            new CellStyle(Stroke: "#94a3b8", StrokeThickness: 1.2f, ZIndex: true),

        [(GeometryRole.VirtualSignalLamp, RoleVariant.VirtualSignalStop)] =
            new CellStyle(Stroke: "#cc4444"),
        [(GeometryRole.VirtualSignalLamp, RoleVariant.VirtualSignalApproach)] =
            new CellStyle(Stroke: "#cccc44"),
        [(GeometryRole.VirtualSignalLamp, RoleVariant.VirtualSignalClear)] =
            new CellStyle(Stroke: "#22cc22"),

        [(GeometryRole.BlockEndCap, RoleVariant.BlockEndUncontrolled)] =
            new CellStyle(Stroke: "#6b7280", StrokeThickness: 1, HairlineStroke: "#1a1a1a"),
        [(GeometryRole.BlockEndCap, RoleVariant.BlockEndStop)] =
            new CellStyle(Stroke: "#cc4444", StrokeThickness: 1, HairlineStroke: "#1a1a1a"),
        [(GeometryRole.BlockEndCap, RoleVariant.BlockEndApproach)] =
            new CellStyle(Stroke: "#cccc44", StrokeThickness: 1, HairlineStroke: "#1a1a1a"),
        [(GeometryRole.BlockEndCap, RoleVariant.BlockEndClear)] =
            new CellStyle(Stroke: "#22cc22", StrokeThickness: 1, HairlineStroke: "#1a1a1a"),
        [(GeometryRole.BlockEndCap, RoleVariant.BlockEndUnknown)] =
            new CellStyle(Stroke: "#6b7280", StrokeThickness: 1, HairlineStroke: "#1a1a1a"),

        [(GeometryRole.BlockEndCapStem, RoleVariant.BlockInkOnLight)] =
            new CellStyle(Stroke: "#3A3A7C", StrokeThickness: 1.5f),
        [(GeometryRole.BlockEndCapStem, RoleVariant.BlockInkOnDark)] =
            new CellStyle(Stroke: "#ffffff", StrokeThickness: 1.5f),

        [(GeometryRole.BlockEndCapUnknownRing, RoleVariant.BlockInkOnLight)] =
            new CellStyle(Stroke: "#3A3A7C", StrokeThickness: 1.2f, IsDashed: true, StrokeDashArray: "2,2"),
        [(GeometryRole.BlockEndCapUnknownRing, RoleVariant.BlockInkOnDark)] =
            new CellStyle(Stroke: "#ffffff", StrokeThickness: 1.2f, IsDashed: true, StrokeDashArray: "2,2"),

        [(GeometryRole.BlockEndLockBody, RoleVariant.Default)] =
            new CellStyle(Stroke: "#1f2937", StrokeThickness: 0.6f, Fill: "#e5e7eb"),
        [(GeometryRole.BlockEndLockShackle, RoleVariant.Default)] =
            new CellStyle(Stroke: "#e5e7eb", StrokeThickness: 1.3f, ZIndex: true),
        [(GeometryRole.BlockEndLockKeyhole, RoleVariant.Default)] =
            new CellStyle(Stroke: "#1f2937"),

        [(GeometryRole.BlockMarkerStop, RoleVariant.Default)] =
            new CellStyle(Stroke: "#ef4444", StrokeThickness: 0, Fill: "#ef4444"),
        [(GeometryRole.BlockMarkerStop, RoleVariant.BlockMarkerUnconfirmed)] =
            new CellStyle(Stroke: "#ffffff", StrokeThickness: 1, IsDashed: true, StrokeDashArray: "2,2", Fill: "#ef4444"),

        [(GeometryRole.BlockMarkerTag, RoleVariant.Default)] =
            new CellStyle(Stroke: "#f59e0b", StrokeThickness: 0, Fill: "#f59e0b"),
        [(GeometryRole.BlockMarkerTag, RoleVariant.BlockMarkerUnconfirmed)] =
            new CellStyle(Stroke: "#ffffff", StrokeThickness: 1, IsDashed: true, StrokeDashArray: "2,2", Fill: "#f59e0b"),
        [(GeometryRole.BlockMarkerTagText, RoleVariant.Default)] =
            new CellStyle(Stroke: "#1a1a1a", IsTextElement: true),

        [(GeometryRole.BlockMarkerBar, RoleVariant.Default)] =
            new CellStyle(Stroke: "#ffffff", StrokeThickness: 0, Fill: "#ffffff"),

        [(GeometryRole.BlockMarkerAction, RoleVariant.Default)] =
            new CellStyle(Stroke: "#a855f7", StrokeThickness: 1),

        [(GeometryRole.BlockMarkerOther, RoleVariant.Default)] =
            new CellStyle(Stroke: "#9ca3af", StrokeThickness: 1),
    };
}
