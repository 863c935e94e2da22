namespace NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// Well-known element type codes — the stable <c>ElementType.Code</c> values defined in the PelvaVan seed migrations.
/// Element types are SEED DATA (loaded by <c>BlockCommandSeedCatalog</c>), not assembly-bound C# enums; these constants
/// exist so compiler and canvas code reference a named vocabulary instead of scattering string literals.
///
/// The catalog is functional classification, not rendering (PelvaVan element-catalog.md §0): block segmentation keys on a
/// function TYPE, and a symbol depicts what the OPERATOR does at the panel. turnout-left and turnout-right are distinct
/// TYPES (distinct block-extent stencils and route roles) though they may render near-identically.
/// </summary>
/// <remarks>
/// Why this is a DOMAIN type: beta-lint's block-integrity tripwire re-derives block membership to detect a runtime that
/// decorates a block without authoring it (03c §6.2), and needs to recognise a block-marker and a detection element BY
/// NAME. Both the web (canvas multi-cell expansion) and the lint need the same vocabulary, so the constants live once,
/// in the one assembly both already reference — rather than being string literals on one side and a copy on the other.
/// </remarks>
public static class WellKnownElementTypes
{
    // ----- Track -----

    /// <summary>A straight track segment.</summary>
    public const string Straight = "straight";

    /// <summary>A curved track segment.</summary>
    public const string Curve = "curve";

    /// <summary>A corner track segment.</summary>
    public const string Corner = "corner";

    /// <summary>A blocked-end stub — a route that terminates here.</summary>
    public const string Stub = "stub";

    /// <summary>
    /// A left-hand turnout. Drawn as a canvas-only multi-cell footprint (three cells in a T) in PelvaVan; the compiler
    /// sees only a generic 1 by N grid for it (01a §2.2 / RS-OQ-320-TURNOUT-GEOMETRY).
    /// </summary>
    public const string TurnoutLeft = "turnout-left";

    /// <summary>A right-hand turnout.</summary>
    public const string TurnoutRight = "turnout-right";

    /// <summary>A wye (Y) turnout.</summary>
    public const string TurnoutWye = "turnout-wye";

    /// <summary>A three-way turnout.</summary>
    public const string TurnoutThreeWay = "turnout-three-way";

    // ----- Switches -----

    /// <summary>A switch — drawn from canvas-local artwork in PelvaVan.</summary>
    public const string Switch = "switch";

    /// <summary>A special switch, distinct from <see cref="Switch"/> though it may render identically.</summary>
    public const string SpecialSwitch = "special-switch";

    /// <summary>A switch crossover.</summary>
    public const string SwitchCrossover = "switch-crossover";

    // ----- Track complexes (single elements with internal events) -----

    /// <summary>A turntable.</summary>
    public const string Turntable = "turntable";

    /// <summary>A transfer table.</summary>
    public const string TransferTable = "transfer-table";

    /// <summary>A diamond crossing.</summary>
    public const string DiamondCrossing = "diamond-crossing";

    /// <summary>A perpendicular crossing.</summary>
    public const string CrossingPerpendicular = "crossing-perpendicular";

    /// <summary>A single slip.</summary>
    public const string SingleSlip = "single-slip";

    /// <summary>A double slip.</summary>
    public const string DoubleSlip = "double-slip";

    /// <summary>A polarized junction.</summary>
    public const string JunctionPolarized = "junction-polarized";

    /// <summary>A junction switch.</summary>
    public const string JunctionSwitch = "junction-switch";

    // ----- Bridges and tunnels -----

    /// <summary>A bridge span.</summary>
    public const string Bridge = "bridge";

    /// <summary>A diagonal bridge span.</summary>
    public const string BridgeDiagonal = "bridge-diagonal";

    /// <summary>A vertical bridge span.</summary>
    public const string BridgeVertical = "bridge-vertical";

    /// <summary>A tunnel span.</summary>
    public const string Tunnel = "tunnel";

    /// <summary>A tunnel entrance.</summary>
    public const string TunnelEntrance = "tunnel-entrance";

    // ----- Signals and indications -----

    /// <summary>A bare track signal MAST — a visual companion, NOT a controller and NOT a block boundary. Functional
    /// signaling only happens through a C# controller (block-command.md §0.3 / matrix decision 5).</summary>
    public const string TrackSignal = "track-signal";

    // ----- Detection (the Detection band, switchboard 320) -----

    /// <summary>A block marker — PelvaVan's universal "this cell is part of a block" cell (element-catalog.md §11).</summary>
    public const string BlockMarker = "block-marker";

    /// <summary>An unlinked feedback contact: reads occupancy but carries no block attribution (D30).</summary>
    public const string FeedbackContact = "feedback-contact";

    /// <summary>A Manual Block element: emits BOTH block and panel feedback for its own block segment (element-catalog.md §2.7, D32).</summary>
    public const string FeedbackBlock = "feedback-block";

    /// <summary>
    /// A computed virtual contact: fed into the WCS as a logical block-segment item WITHOUT physically occupying the
    /// block, contributing a distinct signal topology for peer interlock (PelvaVan switchboard §5b). The WCS's
    /// <c>RailtrackSegmentType.Virtual</c> function type already exists (value 6 — see RailTrackSegmentTypes.cs, as a
    /// comment only); a computed-contact *element* type is a WCS-team confirmation item and does not exist yet.
    /// Routed by EXPLICIT element type, never inferred from an unrelated catalog flag.
    /// </summary>
    public const string VirtualContact = "virtual-contact";

    // ----- Facing signals -----

    /// <summary>A 2-aspect facing signal.</summary>
    public const string Signal2Aspect = "signal-2-aspect";

    /// <summary>A 3-aspect facing signal.</summary>
    public const string Signal3Aspect = "signal-3-aspect";

    /// <summary>A 4-aspect facing signal.</summary>
    public const string Signal4Aspect = "signal-4-aspect";

    /// <summary>An HP0/HP1-only facing signal.</summary>
    public const string SignalHp0Hp1 = "signal-hp0-hp1";

    /// <summary>An HP0/HP1/HP2 facing signal.</summary>
    public const string SignalHp0Hp1Hp2 = "signal-hp0-hp1-hp2";

    /// <summary>
    /// The per-session extension slot of a cumulatively-enabled aspect ladder — one cell per additionally-enabled
    /// aspect (not per engine aspect code). The signal expansion builder consumes these as head extensions.
    /// </summary>
    public const string SignalHeadExtension = "signal-head-extension";

    // ----- Point machines and miscellaneous point behavior -----

    /// <summary>A flagman.</summary>
    public const string Flagman = "flagman";

    /// <summary>A plain gate (element-catalog.md §2.11).</summary>
    public const string Gate = "gate";

    /// <summary>A crossing gate (element-catalog.md §3) — a control VALUE, not an occupancy source (D36).</summary>
    public const string CrossingGate = "crossing-gate";

    // ----- Operator controls -----

    /// <summary>A momentary push button.</summary>
    public const string PushButton = "push-button";

    /// <summary>A latching toggle switch.</summary>
    public const string ToggleSwitch = "toggle-switch";

    /// <summary>An on-off switch.</summary>
    public const string OnOffSwitch = "on-off-switch";

    // ----- Indicators -----

    /// <summary>A route indicator.</summary>
    public const string Route = "route";

    /// <summary>A turntable control/indicator.</summary>
    public const string TurntableCtrl = "turntable-ctrl";

    /// <summary>A multi-object indicator.</summary>
    public const string MultiObject = "multi-object";

    /// <summary>An indicator LAMP. The family share a 2×2 icon and an internal lamp; the color distinguishes them (element-catalog.md §2).</summary>
    public const string IndicatorRed = "indicator-red";

    /// <summary>Green indicator lamp.</summary>
    public const string IndicatorGreen = "indicator-green";

    /// <summary>Yellow indicator lamp.</summary>
    public const string IndicatorYellow = "indicator-yellow";

    /// <summary>White indicator lamp.</summary>
    public const string IndicatorWhite = "indicator-white";

    /// <summary>Lunar (yellow) indicator lamp.</summary>
    public const string IndicatorLunar = "indicator-lunar";

    /// <summary>Blue indicator lamp.</summary>
    public const string IndicatorBlue = "indicator-blue";

    /// <summary>The indicator-lamp family, for palettes and signal-head ladders that key on the family as a unit.</summary>
    public static readonly IReadOnlyList<string> IndicatorLamps =
    [
        IndicatorRed, IndicatorGreen, IndicatorYellow, IndicatorWhite, IndicatorLunar, IndicatorBlue,
    ];

    /// <summary>True for an indicator lamp (any of the six family colors).</summary>
    public static bool IsIndicatorLamp(string code)
        => code == IndicatorRed || code == IndicatorGreen || code == IndicatorYellow
           || code == IndicatorWhite || code == IndicatorLunar || code == IndicatorBlue;

    /// <summary>True for a panel control — an operator input that wires to a C# controller (element-catalog.md §4, D33).</summary>
    public static bool IsPanelControl(string code)
        => code == PushButton || code == ToggleSwitch || code == OnOffSwitch;

    // ----- Off-page connectors and conceptual elements -----

    /// <summary>A text label.</summary>
    public const string TextLabel = "text-label";

    /// <summary>A traffic box.</summary>
    public const string TrafficBox = "traffic-box";

    /// <summary>A counter.</summary>
    public const string Counter = "counter";

    /// <summary>An image.</summary>
    public const string Image = "image";

    /// <summary>A symbol.</summary>
    public const string Symbol = "symbol";

    /// <summary>An off-page connector.</summary>
    public const string OffPageConnector = "off-page-connector";

    /// <summary>A panel connector.</summary>
    public const string PanelConnector = "panel-connector";

    /// <summary>A compound element.</summary>
    public const string Compound = "compound";

    /// <summary>A special element.</summary>
    public const string Special = "special";

    /// <summary>An unknown element.</summary>
    public const string Unknown = "unknown";
}
