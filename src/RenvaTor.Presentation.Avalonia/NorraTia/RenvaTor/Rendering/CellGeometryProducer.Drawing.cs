using System;
using System.Collections.Generic;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The drawing members: each returns one element family's schematic geometry in the cell's own
/// frame (origin at the top-left corner, x to the right, y down, before the cell's rotation), in
/// multiples of the cell size. The painter styles every primitive by its role and variant.
/// </summary>
public static partial class CellGeometryProducer
{
    // ----- Track -----

    /// <summary>
    /// Plain track: straight (west to east across the span), curve (west to the north-east
    /// corner), corner (west to north) and stub (a half track ending in a bumper). Any other
    /// code draws the unknown-element box.
    /// </summary>
    public static CellGeometry TrackGeometry(string code, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var w = Span(ctx.SpanWidth) * s;
        var mid = s / 2f;
        var variant = TrackVariant(ctx);
        var list = new List<GeometryPrimitive>();
        switch (code)
        {
            case "straight":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, w, mid));
                break;
            case "curve":
                list.Add(new QuadBezierPrimitive(GeometryRole.Rail, variant, 0, mid, mid, mid, s, 0));
                break;
            case "corner":
                list.Add(new QuadBezierPrimitive(GeometryRole.Rail, variant, 0, mid, mid, mid, mid, 0));
                break;
            case "stub":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, mid, mid));
                list.Add(new LinePrimitive(GeometryRole.Bumper, variant, mid, s * 0.25f, mid, s * 0.75f));
                break;
            default:
                list.Add(Unknown(s));
                break;
        }
        return new CellGeometry(list);
    }

    /// <summary>
    /// A left or right turnout: the entry from the west edge to the points, the through leg on to
    /// the east edge and the diverging leg to the north-east (left) or south-east (right) corner.
    /// In operate mode the lined leg is active and the other inactive; an unknown position leaves
    /// both idle and rings the points.
    /// </summary>
    public static CellGeometry TurnoutSwitch(bool isRight, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var pointX = s * 0.33f;
        var divY = isRight ? s : 0f;
        var normal = ctx.IsOperateMode && ctx.TurnoutState == TurnoutPosition.Normal;
        var reverse = ctx.IsOperateMode && ctx.TurnoutState == TurnoutPosition.Reverse;
        var known = normal || reverse;
        var through = !ctx.IsOperateMode || !known ? RoleVariant.TurnoutIdle
            : normal ? RoleVariant.TurnoutActive : RoleVariant.TurnoutInactive;
        var diverging = !ctx.IsOperateMode || !known ? RoleVariant.TurnoutIdle
            : reverse ? RoleVariant.TurnoutActive : RoleVariant.TurnoutInactive;
        var point = !ctx.IsOperateMode ? RoleVariant.TurnoutPointIdle
            : normal ? RoleVariant.TurnoutPointNormal
            : reverse ? RoleVariant.TurnoutPointDiverging
            : RoleVariant.TurnoutPointUnknown;
        var list = new List<GeometryPrimitive>
        {
            new LinePrimitive(GeometryRole.TurnoutThroughRail, through, 0, mid, pointX, mid),
            new LinePrimitive(GeometryRole.TurnoutThroughRail, through, pointX, mid, s, mid),
            new LinePrimitive(GeometryRole.TurnoutDivRail, diverging, pointX, mid, s, divY),
            new CirclePrimitive(GeometryRole.TurnoutPoint, point, pointX, mid, s * 0.075f),
        };
        list.AddRange(TurnoutPointUnknownRing(pointX, mid, s * 0.075f, ctx).Primitives);
        return new CellGeometry(list);
    }

    /// <summary>
    /// The ring around a turnout's points when, in operate mode, no position is known (none
    /// reported, unknown or moving). Empty otherwise.
    /// </summary>
    public static CellGeometry TurnoutPointUnknownRing(float centerX, float centerY, float radius, CellRenderContext ctx)
    {
        var unknown = ctx.IsOperateMode
            && ctx.TurnoutState is null or TurnoutPosition.Unknown or TurnoutPosition.Moving;
        return unknown
            ? new CellGeometry([new CircleOutlinePrimitive(GeometryRole.TurnoutPointUnknownRing,
                RoleVariant.TurnoutPointUnknown, centerX, centerY, radius * 1.8f)])
            : CellGeometry.Empty;
    }

    /// <summary>
    /// A three-way turnout: the entry to the points and three legs, to the north-east corner
    /// (first points closed), straight on (points centred) and to the south-east corner (second
    /// points closed). In operate mode the lined leg is active.
    /// </summary>
    public static CellGeometry ThreeWay(CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var pointX = s * 0.33f;
        RoleVariant Leg(TurnoutPosition lined) =>
            !ctx.IsOperateMode || ctx.TurnoutState is not (TurnoutPosition.CenterPoints
                or TurnoutPosition.Points1Closed or TurnoutPosition.Points2Closed)
                ? RoleVariant.TurnoutIdle
                : ctx.TurnoutState == lined ? RoleVariant.TurnoutActive : RoleVariant.TurnoutInactive;
        var list = new List<GeometryPrimitive>
        {
            new LinePrimitive(GeometryRole.TurnoutThroughRail, RoleVariant.TurnoutIdle, 0, mid, pointX, mid),
            new LinePrimitive(GeometryRole.ThreeWayLeg, Leg(TurnoutPosition.Points1Closed), pointX, mid, s, 0),
            new LinePrimitive(GeometryRole.ThreeWayLeg, Leg(TurnoutPosition.CenterPoints), pointX, mid, s, mid),
            new LinePrimitive(GeometryRole.ThreeWayLeg, Leg(TurnoutPosition.Points2Closed), pointX, mid, s, s),
            new CirclePrimitive(GeometryRole.TurnoutPoint,
                ctx.IsOperateMode ? RoleVariant.TurnoutPointNormal : RoleVariant.TurnoutPointIdle, pointX, mid, s * 0.075f),
        };
        return new CellGeometry(list);
    }

    /// <summary>
    /// A turntable over its whole span: the pit, one exit track per exit angle from the pit rim to
    /// the span's edge, the bridge across the pit at its angle and the pivot. A house, when the
    /// table has one, stands as a box over the top of the span.
    /// </summary>
    public static CellGeometry Turntable(CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var w = Span(ctx.SpanWidth) * s;
        var h = Span(ctx.SpanHeight) * s;
        float cx = w / 2f, cy = h / 2f;
        var radius = Math.Min(w, h) * 0.4f;
        var variant = TurntableVariant(ctx);
        var list = new List<GeometryPrimitive>
        {
            new CirclePrimitive(GeometryRole.TurntablePit, variant, cx, cy, radius),
        };
        var reach = Math.Min(w, h) / 2f;
        foreach (var angle in ctx.TurntableExitAngles)
        {
            var (dx, dy) = Direction(angle);
            list.Add(new LinePrimitive(GeometryRole.TurntableExit, TurntableTrackVariant(ctx),
                cx + dx * radius, cy + dy * radius, cx + dx * reach, cy + dy * reach));
        }
        var (bx, by) = Direction(ctx.TurntableBridgeAngleDeg ?? 0f);
        list.Add(new LinePrimitive(GeometryRole.TurntableBridge, variant,
            cx - bx * radius, cy - by * radius, cx + bx * radius, cy + by * radius));
        list.Add(new CirclePrimitive(GeometryRole.TurntablePivot, variant, cx, cy, s * 0.06f));
        if (ctx.TurntableHasHouse)
        {
            list.Add(new RectPrimitive(GeometryRole.TurntableHouse, variant, w * 0.3f, 0, w * 0.4f, h * 0.1f));
        }
        return new CellGeometry(list);
    }

    /// <summary>
    /// A transfer table over its whole span: the pit, its two end rails, the carriage across the
    /// middle and the access tracks leading in from the west and east edges.
    /// </summary>
    public static CellGeometry TransferTable(CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var w = Span(ctx.SpanWidth) * s;
        var h = Span(ctx.SpanHeight) * s;
        var variant = TurntableVariant(ctx);
        float pitX = w * 0.2f, pitW = w * 0.6f, pitY = h * 0.1f, pitH = h * 0.8f;
        var mid = h / 2f;
        var list = new List<GeometryPrimitive>
        {
            new RectPrimitive(GeometryRole.TransferPit, variant, pitX, pitY, pitW, pitH),
            new LinePrimitive(GeometryRole.TransferEndRail, variant, pitX, pitY, pitX + pitW, pitY),
            new LinePrimitive(GeometryRole.TransferEndRail, variant, pitX, pitY + pitH, pitX + pitW, pitY + pitH),
            new RectPrimitive(GeometryRole.TransferCarriage, variant, pitX + pitW * 0.1f, mid - s * 0.12f, pitW * 0.8f, s * 0.24f),
            new LinePrimitive(GeometryRole.TransferAccessTrack, TurntableTrackVariant(ctx), 0, mid, pitX, mid),
            new LinePrimitive(GeometryRole.TransferAccessTrack, TurntableTrackVariant(ctx), pitX + pitW, mid, w, mid),
        };
        return new CellGeometry(list);
    }

    // ----- Crossings, structures, safety, connectors -----

    /// <summary>
    /// Crossings: a diamond (straight plus a diagonal), a perpendicular crossing (straight plus
    /// vertical), single and double slips (the diamond plus one or two slip routes) and the
    /// junctions (a straight with a junction mark). Any other code draws the unknown-element box.
    /// </summary>
    public static CellGeometry Crossing(string code, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var variant = TrackVariant(ctx);
        var list = new List<GeometryPrimitive>();
        switch (code)
        {
            case "diamond-crossing":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, s, mid));
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, s, s, 0));
                list.Add(new CirclePrimitive(GeometryRole.CrossingGap, variant, mid, mid, s * 0.05f));
                break;
            case "crossing-perpendicular":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, s, mid));
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, mid, 0, mid, s));
                list.Add(new CirclePrimitive(GeometryRole.CrossingGap, variant, mid, mid, s * 0.05f));
                break;
            case "single-slip":
            case "double-slip":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, s, mid));
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, s, s, 0));
                list.Add(new QuadBezierPrimitive(GeometryRole.SlipRoute, variant, 0, s, mid, mid, s, mid));
                if (code == "double-slip")
                {
                    list.Add(new QuadBezierPrimitive(GeometryRole.SlipRoute, variant, 0, mid, mid, mid, s, 0));
                }
                list.Add(new CirclePrimitive(GeometryRole.SlipPoint, RoleVariant.TurnoutPointIdle, mid, mid, s * 0.06f));
                break;
            case "junction-polarized":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, s, mid));
                list.Add(new LinePrimitive(GeometryRole.JunctionPolarity,
                    ctx.IsOperateMode ? RoleVariant.JunctionActive : RoleVariant.JunctionIdle,
                    mid, mid - s * 0.2f, mid, mid + s * 0.2f));
                break;
            case "junction-switch":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, s, mid));
                list.Add(new CircleOutlinePrimitive(GeometryRole.JunctionSwitchCenter,
                    ctx.ControlState is ControlState.On or ControlState.Active ? RoleVariant.JunctionActive : RoleVariant.JunctionIdle,
                    mid, mid, s * 0.15f));
                break;
            default:
                list.Add(Unknown(s));
                break;
        }
        return new CellGeometry(list);
    }

    /// <summary>
    /// Bridges (across, diagonal, vertical) as a deck with the track on it and an abutment at each
    /// end; a tunnel as a covered track between two portals; a tunnel entrance as a track running
    /// into one portal. Any other code draws the unknown-element box.
    /// </summary>
    public static CellGeometry Structure(string code, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var variant = TrackVariant(ctx);
        var list = new List<GeometryPrimitive>();
        switch (code)
        {
            case "bridge":
                Bridge(list, variant, 0, mid, s, mid, s);
                break;
            case "bridge-diagonal":
                Bridge(list, variant, 0, s, s, 0, s);
                break;
            case "bridge-vertical":
                Bridge(list, variant, mid, 0, mid, s, s);
                break;
            case "tunnel":
                list.Add(new LinePrimitive(GeometryRole.StructureRail, RoleVariant.TunnelCover, 0, mid, s, mid));
                list.Add(new LinePrimitive(GeometryRole.TunnelPortal, variant, s * 0.1f, mid - s * 0.25f, s * 0.1f, mid + s * 0.25f));
                list.Add(new LinePrimitive(GeometryRole.TunnelPortal, variant, s * 0.9f, mid - s * 0.25f, s * 0.9f, mid + s * 0.25f));
                break;
            case "tunnel-entrance":
                list.Add(new LinePrimitive(GeometryRole.Rail, variant, 0, mid, mid, mid));
                list.Add(new LinePrimitive(GeometryRole.StructureRail, RoleVariant.TunnelCover, mid, mid, s, mid));
                list.Add(new QuadBezierPrimitive(GeometryRole.TunnelPortal, variant,
                    mid, mid + s * 0.3f, mid - s * 0.3f, mid, mid, mid - s * 0.3f));
                break;
            default:
                list.Add(Unknown(s));
                break;
        }
        return new CellGeometry(list);
    }

    /// <summary>
    /// Protection elements: a gate or crossing gate (pole, pivot and arm; a crossing gate's arm
    /// striped), and a flagman (pole and flag; drawn only in edit mode when flagmen are edit-only).
    /// Any other code draws the unknown-element box.
    /// </summary>
    public static CellGeometry Safety(string code, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var list = new List<GeometryPrimitive>();
        switch (code)
        {
            case "gate":
                list.Add(new LinePrimitive(GeometryRole.GatePole, RoleVariant.Default, s * 0.2f, s * 0.2f, s * 0.2f, s * 0.8f));
                list.Add(new LinePrimitive(GeometryRole.GateArm, RoleVariant.GateClosed, s * 0.2f, mid, s * 0.9f, mid));
                list.Add(new CirclePrimitive(GeometryRole.GatePivot, RoleVariant.Default, s * 0.2f, mid, s * 0.05f));
                break;
            case "crossing-gate":
                list.Add(new LinePrimitive(GeometryRole.CrossingGatePole, RoleVariant.Default, s * 0.2f, s * 0.2f, s * 0.2f, s * 0.8f));
                for (var i = 0; i < 4; i++)
                {
                    var x1 = s * (0.2f + 0.175f * i);
                    list.Add(new LinePrimitive(i % 2 == 0 ? GeometryRole.CrossingGateStripeRed : GeometryRole.CrossingGateStripeWhite,
                        RoleVariant.Default, x1, mid, x1 + s * 0.175f, mid));
                }
                list.Add(new CirclePrimitive(GeometryRole.CrossingGatePivot, RoleVariant.Default, s * 0.2f, mid, s * 0.05f));
                list.Add(new CirclePrimitive(GeometryRole.CrossingGateLight,
                    ctx.IsOperateMode ? RoleVariant.LampOn : RoleVariant.LampOff, s * 0.2f, s * 0.15f, s * 0.06f));
                break;
            case "flagman":
                if (ctx.FlagmenEditModeOnly && ctx.IsOperateMode)
                {
                    return CellGeometry.Empty;
                }
                var flag = ctx.IsOperateMode ? RoleVariant.FlagmanOn : RoleVariant.FlagmanPreview;
                list.Add(new LinePrimitive(GeometryRole.FlagmanPole, flag, mid, s * 0.15f, mid, s * 0.85f));
                list.Add(PathPrimitive.Polygon(GeometryRole.FlagmanFlag, flag,
                    new GeometryPoint(mid, s * 0.15f), new GeometryPoint(mid + s * 0.3f, s * 0.25f), new GeometryPoint(mid, s * 0.35f)));
                break;
            default:
                list.Add(Unknown(s));
                break;
        }
        return new CellGeometry(list);
    }

    /// <summary>
    /// An off-page or panel connector: an arrow-shaped outline pointing east with its label (the
    /// display text, else the peer it leads to).
    /// </summary>
    public static CellGeometry Connector(string code, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var list = new List<GeometryPrimitive>
        {
            PathPrimitive.Polygon(GeometryRole.ConnectorOutline, RoleVariant.Default,
                new GeometryPoint(s * 0.1f, s * 0.25f), new GeometryPoint(s * 0.7f, s * 0.25f),
                new GeometryPoint(s * 0.9f, mid), new GeometryPoint(s * 0.7f, s * 0.75f),
                new GeometryPoint(s * 0.1f, s * 0.75f)),
        };
        var label = !string.IsNullOrWhiteSpace(ctx.DisplayValue) ? ctx.DisplayValue : ctx.ConnectorPeer;
        if (!string.IsNullOrWhiteSpace(label))
        {
            list.Add(new TextPrimitive(GeometryRole.ConnectorLabel, RoleVariant.Default, s * 0.45f, mid, label!, s * 0.22f));
        }
        return new CellGeometry(list);
    }

    // ----- Signals -----

    /// <summary>
    /// A virtual signal: a stem from the bottom of the span to the lamp, a ring and the lamp disc
    /// at the span's centre, coloured by aspect. Hidden signals draw nothing. Carries the hover
    /// words of <see cref="VirtualSignalHoverText"/>.
    /// </summary>
    public static CellGeometry VirtualSignal(CellRenderContext ctx)
    {
        if (ctx.HideVirtualSignals)
        {
            return CellGeometry.Empty;
        }
        var s = (float)ctx.CellSize;
        var cx = Span(ctx.SpanWidth) * s / 2f;
        var cy = Span(ctx.SpanHeight) * s / 2f;
        var radius = s * VirtualSignalRadiusShare;
        var variant = ctx.SignalAspect switch
        {
            null => RoleVariant.VirtualSignalUnknown,
            SignalAspect.Stop or SignalAspect.Restricting => RoleVariant.VirtualSignalStop,
            SignalAspect.Clear or SignalAspect.LimitedClear => RoleVariant.VirtualSignalClear,
            _ => RoleVariant.VirtualSignalApproach,
        };
        var list = new List<GeometryPrimitive>
        {
            new LinePrimitive(GeometryRole.VirtualSignalStem, variant, cx, cy + radius, cx, Span(ctx.SpanHeight) * s),
            new CircleOutlinePrimitive(GeometryRole.VirtualSignalRing, variant, cx, cy, radius),
        };
        // With no aspect known only the ring shows: the lamp is drawn only in an aspect's colour.
        if (variant != RoleVariant.VirtualSignalUnknown)
        {
            list.Add(new CirclePrimitive(GeometryRole.VirtualSignalLamp, variant, cx, cy, radius * 0.7f));
        }
        return new CellGeometry(list) { HoverText = VirtualSignalHoverText(ctx) };
    }

    /// <summary>
    /// What is laid over a drawn signal: in operate mode, a ring when no aspect is known; and,
    /// for a full (not compact) glyph with a facing, a chevron at the cell edge it faces.
    /// </summary>
    public static CellGeometry SignalOverlay(SignalGlyphKind kind, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var mid = s / 2f;
        var list = new List<GeometryPrimitive>();
        if (ctx.IsOperateMode && ctx.SignalAspect is null)
        {
            list.Add(new CircleOutlinePrimitive(GeometryRole.SignalUnknownRing, RoleVariant.LampUnknown, mid, mid, s * 0.42f));
        }
        if (kind != SignalGlyphKind.Compact && ctx.SignalFacingAngleDeg is { } facing)
        {
            var (dx, dy) = Direction(facing - ctx.CellRotationDeg);
            var tipX = mid + dx * s * 0.48f;
            var tipY = mid + dy * s * 0.48f;
            var baseX = mid + dx * s * 0.36f;
            var baseY = mid + dy * s * 0.36f;
            var half = s * 0.08f;
            list.Add(PathPrimitive.Polygon(GeometryRole.SignalFacingChevron, RoleVariant.Default,
                new GeometryPoint(tipX, tipY),
                new GeometryPoint(baseX - dy * half, baseY + dx * half),
                new GeometryPoint(baseX + dy * half, baseY - dx * half)));
        }
        return list.Count == 0 ? CellGeometry.Empty : new CellGeometry(list);
    }

    /// <summary>
    /// A stacked head's lamp: its centre (the cell's centre) and the unit direction, in the cell's
    /// frame, of the stack it joins. Null when the head joins no stack.
    /// </summary>
    public static (float cx, float cy, float t1x, float t1y)? StackedHeadLamp(CellRenderContext ctx)
    {
        if (ctx.SignalStackJoinDeg is not { } join)
        {
            return null;
        }
        var mid = ctx.CellSize / 2f;
        var (dx, dy) = Direction(join - ctx.CellRotationDeg);
        return (mid, mid, dx, dy);
    }

    /// <summary>
    /// The unit direction, in the cell's frame, in which a declared stack run continues past this
    /// head. Null when the run ends here.
    /// </summary>
    public static (float, float)? StackContinuation(CellRenderContext ctx) =>
        ctx.SignalStackContinuesDeg is { } continues
            ? Direction(continues - ctx.CellRotationDeg)
            : null;

    // ----- Blocks -----

    /// <summary>
    /// A block object's end marks over its span (the body itself is filled by the renderer): at each exit end (west end 1, east end 2, or
    /// the other way round when end 1 is not first) a cap coloured by that end's indication, with
    /// a lock body when the end carries an entry or exit lock.
    /// </summary>
    public static CellGeometry BlockOverlay(CellRenderContext ctx, bool onLight)
    {
        var s = (float)ctx.CellSize;
        var w = Span(ctx.SpanWidth) * s;
        var h = Span(ctx.SpanHeight) * s;
        var ink = onLight ? RoleVariant.BlockInkOnLight : RoleVariant.BlockInkOnDark;
        var list = new List<GeometryPrimitive>();
        var westIsEnd1 = ctx.BlockEnd1First;
        void End(bool west, BlockEndIndication? indication, BlockEndLockMarks locks)
        {
            var x = west ? s * 0.1f : w - s * 0.1f;
            var variant = indication switch
            {
                BlockEndIndication.Stop => RoleVariant.BlockEndStop,
                BlockEndIndication.Approach => RoleVariant.BlockEndApproach,
                BlockEndIndication.Clear => RoleVariant.BlockEndClear,
                BlockEndIndication.Uncontrolled => RoleVariant.BlockEndUncontrolled,
                _ => RoleVariant.BlockEndUnknown,
            };
            list.Add(new LinePrimitive(GeometryRole.BlockEndCap, variant, x, h / 2f - s * 0.3f, x, h / 2f + s * 0.3f));
            if (ctx.IsOperateMode && indication is null)
            {
                list.Add(new CircleOutlinePrimitive(GeometryRole.BlockEndCapUnknownRing, ink, x, h / 2f, s * 0.12f));
            }
            if (locks != BlockEndLockMarks.None)
            {
                var lockX = west ? x + s * 0.12f : x - s * 0.24f;
                list.Add(new RectPrimitive(GeometryRole.BlockEndLockBody, ink, lockX, h / 2f - s * 0.36f, s * 0.12f, s * 0.1f));
            }
        }
        if (ctx.BlockExits is BlockExitEnds.Both or BlockExitEnds.End1)
        {
            End(westIsEnd1, ctx.End1Indication, ctx.End1Locks);
        }
        if (ctx.BlockExits is BlockExitEnds.Both or BlockExitEnds.End2)
        {
            End(!westIsEnd1, ctx.End2Indication, ctx.End2Locks);
        }
        return new CellGeometry(list);
    }

    /// <summary>
    /// A block glyph's overlay over its drawn box: a cap at each exit end (left and right in
    /// screen order, null where the block has no exit), coloured by that end's indication, and a
    /// bar at each marker's place along the box. Its hover words name the exits and the markers.
    /// </summary>
    public static CellGeometry BlockOverlay(BlockBox box, float cell, BlockEndIndication? left, BlockEndIndication? right,
        bool onLight, IReadOnlyList<BlockMarkerRenderInfo> markers)
    {
        var s = cell;
        var ink = onLight ? RoleVariant.BlockInkOnLight : RoleVariant.BlockInkOnDark;
        var midY = box.Y + box.Height / 2f;
        var list = new List<GeometryPrimitive>();
        void End(float x, BlockEndIndication indication)
        {
            var variant = indication switch
            {
                BlockEndIndication.Stop => RoleVariant.BlockEndStop,
                BlockEndIndication.Approach => RoleVariant.BlockEndApproach,
                BlockEndIndication.Clear => RoleVariant.BlockEndClear,
                BlockEndIndication.Uncontrolled => RoleVariant.BlockEndUncontrolled,
                _ => RoleVariant.BlockEndUnknown,
            };
            list.Add(new LinePrimitive(GeometryRole.BlockEndCap, variant, x, midY - s * 0.3f, x, midY + s * 0.3f));
        }
        if (left is { } l)
        {
            End(box.X + s * 0.1f, l);
        }
        if (right is { } r)
        {
            End(box.X + box.Width - s * 0.1f, r);
        }
        var words = new List<string>();
        foreach (var marker in markers)
        {
            var x = box.X + box.Width * Math.Clamp(marker.Position, 0f, 1f);
            var role = BlockGlyphConfig.KindOf(marker.MarkerType) switch
            {
                BlockMarkerGlyphKind.Stop => GeometryRole.BlockMarkerStop,
                BlockMarkerGlyphKind.Action => GeometryRole.BlockMarkerAction,
                _ => GeometryRole.BlockMarkerBar,
            };
            var variant = marker.Travel == BlockMarkerTravel.Unconfirmed ? RoleVariant.BlockMarkerUnconfirmed : ink;
            list.Add(new LinePrimitive(role, variant, x, box.Y, x, box.Y + box.Height));
            words.Add(marker.Value is null ? marker.MarkerType : $"{marker.MarkerType} {marker.Value}");
        }
        var exits = (left, right) switch
        {
            (not null, not null) => "exits at both ends",
            (not null, null) => "exits at the left end",
            (null, not null) => "exits at the right end",
            _ => "no exits",
        };
        var hover = words.Count == 0 ? exits : $"{exits} · markers: {string.Join(", ", words)}";
        return new CellGeometry(list) { HoverText = hover };
    }

    // ----- Lamps -----

    /// <summary>
    /// The lamp of a push button or switch that has one: a lens in the top-right corner, lit in
    /// the lamp's colour, flashing or off as the lamp reports. Empty for a control without a lamp.
    /// </summary>
    public static CellGeometry ButtonLamp(CellRenderContext ctx)
    {
        if (!ctx.HasLamp)
        {
            return CellGeometry.Empty;
        }
        var s = (float)ctx.CellSize;
        var (variant, ink) = LampLook(ctx, ctx.LampColor);
        return new CellGeometry([new CirclePrimitive(GeometryRole.IndicatorLens, variant, s * 0.82f, s * 0.18f, s * 0.1f) { InkHex = ink }]);
    }

    /// <summary>
    /// An indicator lamp over its span: the bezel and the lens, lit in the lamp's colour (else the
    /// authored colour, else the seed colour of its code) with a glow, a flash halo while it
    /// flashes, or dark when off.
    /// </summary>
    public static CellGeometry IndicatorLamp(string seedHex, CellRenderContext ctx)
    {
        var s = (float)ctx.CellSize;
        var cx = Span(ctx.SpanWidth) * s / 2f;
        var cy = Span(ctx.SpanHeight) * s / 2f;
        var radius = Math.Min(Span(ctx.SpanWidth), Span(ctx.SpanHeight)) * s * 0.35f;
        var (variant, ink) = LampLook(ctx, ctx.LampColor ?? seedHex);
        var list = new List<GeometryPrimitive>
        {
            new CircleOutlinePrimitive(GeometryRole.IndicatorBezel, RoleVariant.Default, cx, cy, radius),
        };
        if (variant is RoleVariant.LampOn or RoleVariant.LampFlash)
        {
            list.Add(new CirclePrimitive(GeometryRole.IndicatorGlow, RoleVariant.LampOn, cx, cy, radius * 0.95f) { InkHex = ink });
        }
        if (variant == RoleVariant.LampFlash)
        {
            list.Add(new CircleOutlinePrimitive(GeometryRole.IndicatorFlashHalo, variant, cx, cy, radius * 1.15f) { InkHex = ink });
        }
        list.Add(new CirclePrimitive(GeometryRole.IndicatorLens, variant, cx, cy, radius * 0.75f) { InkHex = ink });
        list.Add(new CirclePrimitive(GeometryRole.IndicatorHighlight, variant, cx - radius * 0.25f, cy - radius * 0.25f, radius * 0.15f));
        return new CellGeometry(list);
    }

    /// <summary>The colour an indicator lamp's code names, or null for any other code.</summary>
    public static string? IndicatorSeedColor(string code) => code switch
    {
        "indicator-red" => "#E53935",
        "indicator-green" => "#43A047",
        "indicator-yellow" => "#FDD835",
        "indicator-white" => "#F5F5F5",
        "indicator-lunar" => "#E8E4C9",
        "indicator-blue" => "#1E88E5",
        _ => null,
    };

    // ----- Shared -----

    private static float Span(int cells) => Math.Max(1, cells);

    /// <summary>The unit vector of a compass-style angle in degrees (0 east, 90 south: screen y runs down).</summary>
    private static (float, float) Direction(float degrees)
    {
        var radians = degrees * Math.PI / 180.0;
        return ((float)Math.Cos(radians), (float)Math.Sin(radians));
    }

    /// <summary>Track colouring by the resolved track state, with the same inputs as the renderer's memo key.</summary>
    private static RoleVariant TrackVariant(CellRenderContext ctx) => TrackStatePriority.Resolve(
        ctx.TrackAndTime, ctx.IsOutOfService,
        ctx.BlockOccupancy == BlockOccupancy.Occupied,
        ctx.BlockReserved, ctx.DtcTrail, ctx.IsDarkTerritory,
        ctx.BlockOccupancy == BlockOccupancy.Unknown);

    /// <summary>The tracks leading to a table are idle in edit mode and active in operate mode; they carry no occupancy.</summary>
    private static RoleVariant TurntableTrackVariant(CellRenderContext ctx) =>
        ctx.IsOperateMode ? RoleVariant.TurntableActive : RoleVariant.TurntableIdle;

    private static RoleVariant TurntableVariant(CellRenderContext ctx) =>
        !ctx.IsOperateMode ? RoleVariant.TurntableIdle
        : ctx.TurntableShowBlockState && ctx.BlockOccupancy == BlockOccupancy.Occupied ? RoleVariant.TurntableOccupied
        : RoleVariant.TurntableActive;

    /// <summary>
    /// A lamp's look: off in edit mode or when the live lamp is dark; flashing or lit in the live
    /// colour (else the given authored colour) otherwise; unknown in operate mode with no report.
    /// </summary>
    private static (RoleVariant Variant, string? Ink) LampLook(CellRenderContext ctx, string? authored)
    {
        if (!ctx.IsOperateMode)
        {
            return (RoleVariant.LampOffAuthored, authored);
        }
        if (ctx.Lamp is not { } lamp)
        {
            return (RoleVariant.LampUnknown, null);
        }
        if (!lamp.Lit)
        {
            return (RoleVariant.LampOff, ctx.LampOffColor);
        }
        var colour = lamp.Colour ?? ctx.LampLiveColor ?? authored;
        return lamp.Flash || ctx.LampFlash
            ? (RoleVariant.LampFlash, ctx.LampFlashColor ?? colour)
            : (RoleVariant.LampOn, colour);
    }

    private static void Bridge(List<GeometryPrimitive> list, RoleVariant variant, float x1, float y1, float x2, float y2, float s)
    {
        list.Add(new LinePrimitive(GeometryRole.BridgeDeck, RoleVariant.Default, x1, y1, x2, y2));
        list.Add(new LinePrimitive(GeometryRole.Rail, variant, x1, y1, x2, y2));
        var (dx, dy) = (x2 - x1, y2 - y1);
        var length = MathF.Sqrt(dx * dx + dy * dy);
        var (nx, ny) = (-dy / length * s * 0.2f, dx / length * s * 0.2f);
        list.Add(new LinePrimitive(GeometryRole.BridgeAbutment, RoleVariant.Default, x1 - nx, y1 - ny, x1 + nx, y1 + ny));
        list.Add(new LinePrimitive(GeometryRole.BridgeAbutment, RoleVariant.Default, x2 - nx, y2 - ny, x2 + nx, y2 + ny));
    }

    private static GeometryPrimitive Unknown(float s) =>
        new RectPrimitive(GeometryRole.UnknownElement, RoleVariant.Default, s * 0.2f, s * 0.2f, s * 0.6f, s * 0.6f);
}
