using System;
using System.Collections.Generic;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.RenvaTor.Rendering;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform;

namespace NorraTia.App.TrackEditor.Rendering
{
    /// <summary>
    /// Draws a single track-switchboard cell with Avalonia primitives and the shared
    /// schematic IR. All geometry is size-relative (multiples of the cell size s) so
    /// layouts stay proportional.
    /// </summary>
    public sealed partial class CellRenderer
    {
        // Schematic-surface colours.
        private const string RailIdle = "#e3e8ef";
        /// <summary>
        /// These hex strings key the palette's brush and pen caches, so they must parse as colours.
        /// </summary>
        private const string RailOccupied = "#cc4444";
        private const string GaugeIdle = "#aab4c2";
        private const string GaugeOccupied = "#993333";
        private const string Tie = "#a88a63";
        private const string MastGrey = "#9aa3b2";
        private const string HousingDark = "#1a1a1a";
        private const string Green = "#44cc44";
        private const string LitGreen = "#22cc22";
        private const string Amber = "#cccc44";
        private const string Red = "#cc4444";
        private const string StemGrey = "#999999";
        private const string Dark = "#333";
        private const string PointIdle = "#4488cc";
        private const string Off = "#555";

        private readonly SchematicPalette _palette;
        private readonly IrCellPainter _irPainter;
        // Raster render path: per-frame geometry/text/pen memo. Input-keyed (the geometry
        // is a pure function of the key), so it never invalidates — only caps growth.
        private const int GlyphCacheCap = 4096;
        private const int TextCacheCap = 1024;
        private readonly Dictionary<string, Geometry> _geometry = new();
        // Device scale for the stroke-width floor; set by the host view.
        private double _deviceScale = 1.0;
        private readonly Dictionary<(string Code, int Size, RoleVariant Variant), CellGeometry> _irCache = new();
        private readonly Dictionary<(bool IsRight, int S, TurnoutPosition? Turnout, bool IsOperateMode), CellGeometry> _turnoutCache = new();
        // (colour, snapped width) → single dashed pen, shared by every dashed
        // outline stroke of the frame (bounded by the colour palette).
        private readonly Dictionary<(string Hex, double W), ImmutablePen> _dashedPens = new();
        private readonly Dictionary<GlyphKey, CellGeometry?> _glyphCache = new();
        private readonly Dictionary<BlockOverlayKey, CellGeometry> _blockOverlayCache = new();
        private readonly Dictionary<(string Name, double FontSize, double Available), string> _blockLabelFitCache = new();
        private readonly Dictionary<(string Text, double FontSize, string Hex, bool Bold, TextFace Face), Avalonia.Media.FormattedText> _textCache = new();

        /// <summary>
        /// One cell's renderable value identity: exactly the inputs
        /// <see cref="GlyphGeometry"/> reads from the cell and the render context.
        /// <c>cell.Name</c> contributes only through the display fallback, so it is
        /// keyed through the resolved display text (connector band only).
        /// </summary>
        private readonly record struct GlyphKey(
            SwitchboardBand Band, string Code, int Size, bool Operate,
            TurnoutPosition? Turnout, GatePosition? Gate, ControlState? Control,
            string? Display, float Rotation, bool FlagmenEditModeOnly, string? Peer);

        /// <summary>
        /// Mirrors the inputs of CellGeometryProducer.BlockOverlay one for one. The span fields
        /// hold the values after clamping to at least 1.
        /// </summary>
        private readonly record struct BlockOverlayKey(
            int Size,
            int SpanWidth,
            int SpanHeight,
            SwitchboardDisplayMode Mode,
            BlockExitEnds Exits,
            BlockEndIndication? End1,
            BlockEndIndication? End2,
            bool OnLight,
            bool End1First,
            BlockEndLockMarks End1Locks,
            BlockEndLockMarks End2Locks);

        private readonly Dictionary<(string Text, byte Alpha, double Width), ImmutablePen> _translucentPens = new();

        public CellRenderer(SchematicPalette palette)
        {
            _palette = palette;
            _irPainter = new IrCellPainter(palette);
        }

        public double DeviceScale
        {
            set
            {
                // The scale is forwarded to the IR painter as well, so IR-painted and directly
                // drawn strokes floor against the same value.
                _deviceScale = value;
                _irPainter.DeviceScale = value;
            }
        }

        /// <summary>Palette pen with the device-scale stroke-width floor applied.</summary>
        private Avalonia.Media.IPen Pen(string hex, double width = 1, PenLineCap cap = PenLineCap.Flat)
            => _palette.Pen(hex, StrokeWidthFloor.Apply(width, _deviceScale, 1.6), cap);

        private Avalonia.Media.IPen DashedPen(string hex, double width)
        {
            // Shared floored pen: one allocation per colour and width rather than one per call.
            var key = (hex, StrokeWidthFloor.Apply(width, _deviceScale, 1.6));
            if (!_dashedPens.TryGetValue(key, out var pen))
            {
                pen = new ImmutablePen(_palette.Brush(hex), key.Item2, UnknownDashStyle);
                _dashedPens[key] = pen;
            }
            return pen;
        }

        /// <summary>
        /// Pen for a multi-token dash template (e.g. '5,3'), the counterpart of the
        /// single-dash <see cref="UnknownDashStyle"/>. Floored and shared by the palette.
        /// </summary>
        private Avalonia.Media.IPen TokenDashedPen(string hex, byte alpha, double width, string dashPattern)
        {
            return _palette.DashedPen(hex, StrokeWidthFloor.Apply(width, _deviceScale, 1.6), dashPattern, alpha);
        }

        /// <summary>
        /// When set (and <see cref="DispatcherBoard"/> is not), track and turnout cells
        /// are painted with the engineering skin of the cell's resolved track class,
        /// falling back to its authored class.
        /// </summary>
        public bool EngineeringSurface { get; set; }

        /// <summary>The active cell skin for this board surface.</summary>
        private NorraTia.RenvaTor.Rendering.ICellSkin? SkinFor(in EditorCell cell)
            => DispatcherBoard
                ? NorraTia.RenvaTor.Rendering.DispatcherBoardSkin.Instance
                : (EngineeringSurface
                    ? NorraTia.RenvaTor.Rendering.EngineeringTrackClassSkin.For(cell.ResolvedTrackClass ?? cell.TrackClass)
                    : null);

        /// <summary>Use the dispatcher-board skin for track and turnout cells.</summary>
        public bool DispatcherBoard { get; set; }

        public void DrawCell(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            switch (cell.Band)
            {
                case SwitchboardBand.TrackGeometry:
                    _irPainter.Draw(dc, TrackGeometryIr(cell.Code, ctx), null, SkinFor(in cell));
                    break;
                case SwitchboardBand.Turnout:
                    DrawTurnout(dc, cell.Code, ctx, SkinFor(in cell));
                    break;
                case SwitchboardBand.Signal:
                    DrawSignal(dc, in cell, ctx);
                    break;
                case SwitchboardBand.Detection:
                    DrawDetection(dc, in cell, ctx);
                    if (ctx.IsOperateMode && BlockObjectRule.IsBlockObject(in cell))
                    {
                        DrawDispatcherBlockName(dc, in cell, ctx);
                    }
                    break;
                case SwitchboardBand.Control:
                    DrawControl(dc, cell.Code, ctx);
                    break;
                case SwitchboardBand.Display:
                    // Indicator lamps stand in the annunciation (Display) lane. Only codes with the
                    // "indicator-" prefix get a lamp; the comparison is ordinal.
                    if (cell.Code.StartsWith("indicator-", StringComparison.Ordinal))
                    {
                        DrawIndicatorLamp(dc, in cell, ctx);
                    }
                    else
                    {
                        DrawDisplay(dc, in cell, ctx);
                    }
                    break;
                case SwitchboardBand.Crossing:
                case SwitchboardBand.TrackStructure:
                case SwitchboardBand.Safety:
                case SwitchboardBand.Connector:
                    // Painted from the shared IR.
                    _irPainter.Draw(dc, GlyphGeometry(in cell, ctx), null, null);
                    break;
                default:
                    DrawGenericGlyph(dc, cell.Band, ctx);
                    break;
            }
        }

        /// <summary>
        /// The shared schematic IR for the vector-producible factories
        /// (Crossings/Structures/Safety/Connectors, plus virtual signals). Returns null
        /// for non-virtual signals and for bands the producers do not own.
        /// </summary>
        public CellGeometry? GlyphGeometry(in EditorCell cell, CellRenderContext ctx)
        {
            if (cell.Band == SwitchboardBand.Signal)
            {
                // Virtual signals are produced fresh on every call and are never cached here.
                // Non-virtual signals return null because they are drawn by DrawSignalGlyph.
                return ctx.IsVirtualSignal
                    ? CellGeometryProducer.VirtualSignal(ctx)
                    : null;
            }
            // Memoize per equal effective input.
            if (cell.Band == SwitchboardBand.Connector
                && string.IsNullOrEmpty(ctx.DisplayValue)
                && !string.IsNullOrWhiteSpace(cell.Name))
            {
                // The fallback routes through the resolved text, duplicating nothing.
                ctx = ctx with { DisplayValue = cell.Name };
            }
            var key = new GlyphKey(
                cell.Band, cell.Code, ctx.CellSize, ctx.IsOperateMode,
                ctx.TurnoutState, ctx.GatePosition, ctx.ControlState, ctx.DisplayValue,
                ctx.CellRotationDeg, ctx.FlagmenEditModeOnly, ctx.ConnectorPeer);
            if (_glyphCache.TryGetValue(key, out var hit)) return hit;
            CellGeometry? g = cell.Band switch
            {
                SwitchboardBand.Crossing => CellGeometryProducer.Crossing(cell.Code, ctx),
                SwitchboardBand.TrackStructure => CellGeometryProducer.Structure(cell.Code, ctx),
                SwitchboardBand.Safety => CellGeometryProducer.Safety(cell.Code, ctx),
                SwitchboardBand.Connector => CellGeometryProducer.Connector(cell.Code, ctx),
                _ => null,
            };
            // A null result is not cached, so unowned bands fall through to null on every call.
            if (g == null) return null;
            // The cap check runs only on insert. A hit never clears the cache, and the cache never
            // grows past GlyphCacheCap entries.
            if (_glyphCache.Count >= GlyphCacheCap) _glyphCache.Clear();
            _glyphCache[key] = g;
            return g;
        }

        private CellGeometry TrackGeometryIr(string code, CellRenderContext ctx)
        {
            // The key holds the resolved track state rather than the raw flags. Any flag
            // combination that resolves to the same state shares one geometry, and a flag change
            // that alters the resolved state gets its own entry.
            var k = (code, ctx.CellSize, TrackStatePriority.Resolve(
                ctx.TrackAndTime, ctx.IsOutOfService,
                ctx.BlockOccupancy == BlockOccupancy.Occupied,
                ctx.BlockReserved, ctx.DtcTrail, ctx.IsDarkTerritory,
                ctx.BlockOccupancy == BlockOccupancy.Unknown));
            if (!_irCache.TryGetValue(k, out var g))
            {
                g = CellGeometryProducer.TrackGeometry(code, ctx);
                _irCache[k] = g;
            }
            return g;
        }

        private void DrawTurnout(DrawingContext dc, string code, CellRenderContext ctx, ICellSkin? skin = null)
        {
            // s and mid are used only by the wye and unknown paths. The other codes are drawn from
            // the IR.
            double s = ctx.CellSize, mid = s / 2;
            switch (code)
            {
                case "turnout-right":
                    _irPainter.Draw(dc, TurnoutSwitchIr(true, ctx), null, skin);
                    break;
                case "turnout-left":
                case "switch":   // legacy alias for turnout-left
                case "special-switch": // legacy code maps to turnout-left
                    _irPainter.Draw(dc, TurnoutSwitchIr(false, ctx), null, skin);
                    break;
                case "turnout-wye":
                    DrawWye(dc, s, mid, ctx);
                    break;
                case "turnout-three-way":
                    DrawThreeWay(dc, ctx, skin);
                    break;
                case "turntable":
                    _irPainter.Draw(dc, CellGeometryProducer.Turntable(ctx), ctx.TurntableColorOverrides, null);
                    break;
                case "transfer-table":
                    _irPainter.Draw(dc, CellGeometryProducer.TransferTable(ctx), ctx.TurntableColorOverrides, null);
                    break;
                default:
                    DrawUnknown(dc, s);
                    break;
            }
        }

        // turnout-right/turnout-left paint from the shared vector IR
        // (cached per effective settings).
        private CellGeometry TurnoutSwitchIr(bool isRight, CellRenderContext ctx)
        {
            var k = (isRight, ctx.CellSize, ctx.TurnoutState, ctx.IsOperateMode);
            if (!_turnoutCache.TryGetValue(k, out var g))
            {
                g = CellGeometryProducer.TurnoutSwitch(isRight, ctx);
                _turnoutCache[k] = g;
            }
            return g;
        }
        // turnout-wye: left-side horizontal entry and upper + lower diverging
        // diagonals meeting at the point.
        private void DrawWye(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            var entryX = s * 0.22;
            bool upper = ctx.TurnoutState == TurnoutPosition.Left;
            bool lower = ctx.TurnoutState == TurnoutPosition.Right;
            bool op = ctx.IsOperateMode;
            // Operate mode: only the selected diverging path lights up (upper green,
            // lower amber), the other path is off and the entry is the idle gauge
            // colour; design mode keeps all rails idle.
            var mainHex = op ? GaugeIdle : RailIdle;
            var divUpper = op ? (upper ? Green : Off) : RailIdle;
            var divLower = op ? (lower ? Amber : Off) : RailIdle;
            // In operate mode the point dot takes the colour of the selected leg and is Off when
            // neither leg is selected.
            var pointHex = op ? (upper ? Green : (lower ? Amber : Off)) : PointIdle;
            // The entry leg starts at -0.22·s, to the left of the cell origin, so it extends past
            // the cell's left edge.
            dc.DrawLine(Pen(mainHex, 3), new Point(-entryX, mid), new Point(s * 0.33, mid));
            dc.DrawLine(Pen(divUpper, 2.5), new Point(s * 0.33, mid), new Point(s, 0));
            dc.DrawLine(Pen(divLower, 2.5), new Point(s * 0.33, mid), new Point(s, s));
            dc.DrawEllipse(_palette.Brush(pointHex), null, new Point(s * 0.33, mid), s * 0.075, s * 0.075);
            // The unknown-position ring is layered over the point dot with the same centre and
            // radius.
            _irPainter.Draw(dc, CellGeometryProducer.TurnoutPointUnknownRing((float)(s * 0.33), (float)mid, (float)(s * 0.075), ctx), null, null);
        }

        private void DrawThreeWay(DrawingContext dc, CellRenderContext ctx, ICellSkin? skin)
        {
            // The three arms are painted from the shared IR.
            _irPainter.Draw(dc, CellGeometryProducer.ThreeWay(ctx), null, skin);
        }

        /// <summary>
        /// Detection band: the track through the cell with a contact lamp at its centre, lit while
        /// the block is occupied, dark while clear and marked unknown in operate mode with no
        /// report. Virtual contacts take the virtual variants; a block marker adds a bar across.
        /// </summary>
        private void DrawDetection(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            float s = ctx.CellSize, mid = s / 2f;
            bool isVirtual = cell.Code == "virtual-contact";
            bool on = ctx.IsOperateMode && ctx.BlockOccupancy == BlockOccupancy.Occupied;
            var variant = isVirtual
                ? (on ? RoleVariant.ContactVirtualOn : RoleVariant.ContactVirtualOff)
                : !ctx.IsOperateMode ? RoleVariant.ContactOff
                : ctx.BlockOccupancy switch
                {
                    BlockOccupancy.Occupied => RoleVariant.ContactOn,
                    BlockOccupancy.Clear => RoleVariant.ContactOff,
                    _ => RoleVariant.ContactUnknown,
                };
            var primitives = new List<GeometryPrimitive>
            {
                new LinePrimitive(GeometryRole.Rail, TrackStatePriority.Resolve(
                    ctx.TrackAndTime, ctx.IsOutOfService, ctx.BlockOccupancy == BlockOccupancy.Occupied,
                    ctx.BlockReserved, ctx.DtcTrail, ctx.IsDarkTerritory, ctx.BlockOccupancy == BlockOccupancy.Unknown),
                    0, mid, s, mid),
            };
            if (cell.Code == "block-marker")
            {
                primitives.Add(new LinePrimitive(GeometryRole.BlockMarkerBar, RoleVariant.Default, mid, s * 0.2f, mid, s * 0.8f));
            }
            if (on)
            {
                primitives.Add(new CirclePrimitive(GeometryRole.ContactLampGlow, variant, mid, mid, s * 0.2f));
            }
            primitives.Add(new CirclePrimitive(GeometryRole.ContactLamp, variant, mid, mid, s * 0.12f));
            _irPainter.Draw(dc, new CellGeometry(primitives), null, null);
        }

        private void DrawSignal(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            if (ctx.IsVirtualSignal)
            {
                _irPainter.Draw(dc, CellGeometryProducer.VirtualSignal(ctx), null, null);
                return;
            }
            DrawSignalGlyph(dc, in cell, ctx);
            _irPainter.Draw(dc, CellGeometryProducer.SignalOverlay(SignalGlyphKindOf(in cell, ctx), ctx), null, null);
        }

        /// <summary>
        /// The <see cref="SignalGlyphKind"/> for a signal cell: compact mode wins, then
        /// head-extension or single-head cells resolve to <see cref="SignalGlyphKind.Head"/>,
        /// everything else to <see cref="SignalGlyphKind.Housing"/>.
        /// </summary>
        public static SignalGlyphKind SignalGlyphKindOf(in EditorCell cell, CellRenderContext ctx)
            => ctx.CompactSignalGlyphs
                ? SignalGlyphKind.Compact
                : (cell.Code == "signal-head-extension"
                    || cell.SignalHeadOrdinal.HasValue
                    || cell.SignalSingleHeadOnly
                    ? SignalGlyphKind.Head
                    : SignalGlyphKind.Housing);

        private void DrawSignalGlyph(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            double s = ctx.CellSize, mid = s / 2;
            var code = cell.Code;
            if (ctx.CompactSignalGlyphs)
            {
                // A stacked head lamp position, when the producer supplies one, wins
                // over the plain compact glyph.
                if (CellGeometryProducer.StackedHeadLamp(ctx) is { } compactLamp)
                {
                    DrawStackedHead(dc, s, ctx, compactLamp, compact: true);
                    return;
                }
                DrawCompactSignal(dc, s, mid, ctx);
                return;
            }
            // A head-extension or single-head cell paints the unit's mast + lamp only.
            if (code == "signal-head-extension" || cell.SignalHeadOrdinal.HasValue || cell.SignalSingleHeadOnly)
            {
                if (CellGeometryProducer.StackedHeadLamp(ctx) is { } lamp)
                {
                    DrawStackedHead(dc, s, ctx, lamp, compact: false);
                    return;
                }
                DrawSingleHead(dc, s, mid, cell.SignalHeadOrdinal ?? 1, ctx);
                return;
            }
            switch (code)
            {
                case "signal-2-aspect":
                case "signal-mast-2-head":
                    DrawAspectColumn(dc, s, mid, 2, ctx); break;
                case "signal-3-aspect":
                case "signal-mast-3-head":
                    DrawAspectColumn(dc, s, mid, 3, ctx); break;
                case "signal-4-aspect":
                    DrawAspectColumn(dc, s, mid, 4, ctx); break;
                default:
                    DrawGenericSignal(dc, s, mid, ctx); break;
            }
        }

        private void DrawAspectColumn(DrawingContext dc, double s, double mid, int aspects, CellRenderContext ctx)
        {
            double mx = mid - s * 0.1;
            // Taller columns use a smaller mast inset so the mast still extends past the longer
            // housing.
            double mastInset = aspects == 2 ? 0.08 : (aspects == 3 ? 0.06 : 0.04);
            dc.DrawLine(Pen(MastGrey, 2), new Point(mx, s * mastInset), new Point(mx, s * (1 - mastInset)));
            double bw = s * 0.32;
            double h = aspects == 2 ? s * 0.48 : (aspects == 3 ? s * 0.62 : s * 0.76);
            double hx = mx + s * 0.04, hy = mid - h / 2;
            dc.DrawRectangle(_palette.Brush(HousingDark), Pen(MastGrey, 1), new Rect(hx, hy, bw, h), 4, 4);
            double lampR = aspects == 2 ? s * 0.085 : (aspects == 3 ? s * 0.078 : s * 0.07);
            // Lamps sit at equal slots inside the housing. Example: with 3 aspects, h = 0.62·s and
            // slotH = 0.155·s, so lamp centres fall at hy + 0.155·s, 0.31·s and 0.465·s.
            double navcx = hx + bw / 2, slotH = h / (aspects + 1);
            for (int i = 0; i < aspects; i++)
            {
                double navcy = hy + slotH * (i + 1);
                dc.DrawEllipse(_palette.Brush(AspectColor(i, aspects, ctx.SignalAspect)), Pen(Dark, 0.5), new Point(navcx, navcy), lampR, lampR);
            }
        }

        // Single head without a stacked lamp position: a mast through the cell, an
        // optional continuation stub, and a housed lamp at the centre. Heads beyond
        // the first show red.
        private void DrawSingleHead(DrawingContext dc, double s, double mid, int ordinal, CellRenderContext ctx)
        {
            dc.DrawLine(Pen(MastGrey, 2), new Point(mid, s * 0.12), new Point(mid, s * 0.88));
            if (CellGeometryProducer.StackContinuation(ctx) is { } cont)
                dc.DrawLine(Pen(MastGrey, 2), new Point(mid, mid),
                    new Point(mid + cont.Item1 * s * 0.5, mid + cont.Item2 * s * 0.5));
            // An ordinal of 2 or above is red whatever the aspect.
            string lamp = ordinal >= 2 ? "#cc4444"
                : ctx.SignalAspect.GetValueOrDefault() switch
                {
                    SignalAspect.Clear or SignalAspect.LimitedClear => LitGreen,
                    SignalAspect.Approach or SignalAspect.ApproachMedium
                        or SignalAspect.ApproachLimited or SignalAspect.AdvanceApproach => Amber,
                    _ => "#cc4444",
                };
            double b = s * 0.20;
            dc.DrawEllipse(_palette.Brush(HousingDark), Pen(MastGrey, 1), new Point(mid, mid), b, b);
            dc.DrawEllipse(_palette.Brush(lamp), null, new Point(mid, mid), b * 0.72, b * 0.72);
        }

        private void DrawCompactSignal(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            // Any ordinal of 2 or above is red regardless of aspect. A null ordinal or ordinal 1
            // follows the aspect.
            var lamp = (ctx.SignalHeadOrdinal.HasValue && ctx.SignalHeadOrdinal.Value >= 2)
                ? "#cc4444" // heads beyond the first show red
                : ctx.SignalAspect.GetValueOrDefault() switch {
                    SignalAspect.Clear or SignalAspect.LimitedClear => LitGreen,
                    SignalAspect.Approach or SignalAspect.ApproachMedium
                        or SignalAspect.ApproachLimited or SignalAspect.AdvanceApproach => Amber,
                    _ => "#cc4444",
                };
            // Compact mode: a stub towards the facing direction with a perpendicular
            // ground arm at its end, then the lamp on top.
            var statusR = s * 0.17;
            // The facing stub and its arm are drawn only for an unstacked head. Any head ordinal
            // suppresses them.
            if (ctx.SignalFacingAngleDeg is { } facing && ctx.SignalHeadOrdinal is null)
            {
                // The facing angle is converted into the cell's local frame by subtracting the
                // cell rotation, then into radians.
                double rot = (facing - ctx.CellRotationDeg) * Math.PI / 180.0;
                double cosF = Math.Cos(rot), sinF = Math.Sin(rot);
                var stubEnd = new Point(mid + cosF * s * 0.44, mid + sinF * s * 0.44);
                dc.DrawLine(Pen(StemGrey, Math.Max(1.4, s * 0.06)),
                    new Point(mid + cosF * statusR, mid + sinF * statusR), stubEnd);
                // (-sin, cos) is the facing direction turned 90°, so the ground arm crosses the
                // stub end at a right angle, 0.15·s each side.
                double pxCm = -sinF, pyCm = cosF, armHalf = s * 0.15;
                dc.DrawLine(Pen(StemGrey, Math.Max(1.4, s * 0.06)),
                    new Point(stubEnd.X - pxCm * armHalf, stubEnd.Y - pyCm * armHalf),
                    new Point(stubEnd.X + pxCm * armHalf, stubEnd.Y + pyCm * armHalf));
            }
            // Declared-run continuation.
            if (CellGeometryProducer.StackContinuation(ctx) is { } compactCont)
                dc.DrawLine(Pen(StemGrey, Math.Max(1.4, s * 0.06)),
                    new Point(mid, mid),
                    new Point(mid + compactCont.Item1 * s * 0.5, mid + compactCont.Item2 * s * 0.5));
            // The lamp is drawn last so it covers the inner ends of the stub and the continuation.
            dc.DrawEllipse(_palette.Brush(lamp), Pen(HousingDark, 1), new Point(mid, mid), statusR, statusR);
        }

        /// <summary>
        /// Stacked display head: a stem from the lamp to the run's tip, an optional
        /// continuation through the lamp, then the lamp itself (housed in full mode,
        /// bare with a dark rim in compact mode).
        /// </summary>
        private void DrawStackedHead(DrawingContext dc, double s, CellRenderContext ctx,
            (float cx, float cy, float t1x, float t1y) lamp, bool compact)
        {
            double hmid = s / 2.0;
            // Only a null ordinal or ordinal 1 shows the aspect colour; every other ordinal is
            // red.
            string aspectFill = ctx.SignalHeadOrdinal is null or 1 ? ctx.SignalAspect.GetValueOrDefault() switch
            {
                SignalAspect.Clear or SignalAspect.LimitedClear => "#22cc22",
                SignalAspect.Approach or SignalAspect.ApproachMedium or SignalAspect.ApproachLimited or SignalAspect.AdvanceApproach => "#cccc44",
                _ => "#cc4444",
            } : "#cc4444";
            // Compact mode uses the track-weight stem; full mode the mast stem.
            dc.DrawLine(
                compact ? Pen(StemGrey, Math.Max(1.4, s * 0.06)) : Pen(MastGrey, 2d),
                new Point(lamp.cx, lamp.cy),
                new Point(hmid + lamp.t1x * s * 0.5, hmid + lamp.t1y * s * 0.5));
            if (CellGeometryProducer.StackContinuation(ctx) is { } cont)
            {
                dc.DrawLine(
                    compact ? Pen(StemGrey, Math.Max(1.4, s * 0.06)) : Pen(MastGrey, 2d),
                    new Point(lamp.cx, lamp.cy),
                    new Point(hmid + cont.Item1 * s * 0.5, hmid + cont.Item2 * s * 0.5));
            }
            double b = compact ? s * 0.17 : s * 0.20;
            if (compact)
            {
                // No housing behind a compact lamp; it keeps a HousingDark border.
                dc.DrawEllipse(_palette.Brush(aspectFill), Pen(HousingDark, 1), new Point(lamp.cx, lamp.cy), b, b);
                return;
            }
            dc.DrawEllipse(_palette.Brush(HousingDark), Pen(MastGrey, 1), new Point(lamp.cx, lamp.cy), b, b);
            dc.DrawEllipse(_palette.Brush(aspectFill), null, new Point(lamp.cx, lamp.cy), b * 0.72, b * 0.72);
        }

        private void DrawGenericSignal(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            var aspect = ctx.SignalAspect.GetValueOrDefault();
            // This map, unlike the lamp maps above, sends ApproachLimited and AdvanceApproach to
            // Red.
            var aspectHex = aspect switch
            {
                SignalAspect.Clear or SignalAspect.LimitedClear => LitGreen,
                SignalAspect.Approach or SignalAspect.ApproachMedium => Amber,
                _ => Red,
            };
            dc.DrawLine(Pen(Off, 2), new Point(mid, s * 0.15), new Point(mid, s * 0.9));
            dc.DrawEllipse(_palette.Brush(HousingDark), Pen(Off, 1), new Point(mid, s * 0.25), s * 0.12, s * 0.12);
            dc.DrawEllipse(_palette.Brush(aspectHex), null, new Point(mid, s * 0.25), s * 0.08, s * 0.08);
        }

        /// <summary>Aspect lamp colour for lamp <paramref name="index"/> of a column: the top lamp is red for stop/restricting, the bottom green for clear, the middle amber for approach aspects; all others dark.</summary>
        private static string AspectColor(int index, int total, SignalAspect? aspect)
        {
            // A null aspect takes the enum default through GetValueOrDefault.
            return aspect.GetValueOrDefault() switch
            {
                SignalAspect.Stop => index == 0 ? Red : Dark,
                SignalAspect.Clear or SignalAspect.LimitedClear => index == total - 1 ? LitGreen : Dark,
                SignalAspect.Approach or SignalAspect.ApproachMedium
                    or SignalAspect.ApproachLimited or SignalAspect.AdvanceApproach => index == total / 2 ? Amber : Dark,
                SignalAspect.Restricting => index == 0 ? Red : Dark,
                _ => Dark,
            };
        }

        /// <summary>Block fill as (hex, 0–255 alpha) from the resolved block paint.</summary>
        public static (string Hex, byte Alpha) ResolveDetectionFill(CellRenderContext ctx)
        {
            var paint = ResolveBlockPaint(ctx);
            // The fill opacity is converted to a 0–255 byte by the shared palette helper.
            return (paint.FillHex, BlockStatePalette.ToAlpha(paint.FillOpacity));
        }

        /// <summary>The block-fill record resolved by <see cref="BlockStatePalette"/>.</summary>
        public static BlockPaint ResolveBlockPaint(CellRenderContext ctx)
            // Authored colours that do not parse are dropped before the shared resolver.
            => BlockStatePalette.Resolve(ctx with
            {
                FreeColor = RenderableFill(ctx.FreeColor),
                OccupiedColor = RenderableFill(ctx.OccupiedColor),
                ReservedColor = RenderableFill(ctx.ReservedColor),
                ReservedTrainColor = RenderableFill(ctx.ReservedTrainColor),
                OutOfServiceColor = RenderableFill(ctx.OutOfServiceColor),
            });

        /// <summary>
        /// Blank or unparsable authored colours become null, so the shared resolver falls back to
        /// its own default for that state.
        /// </summary>
        private static string? RenderableFill(string? hex)
            => string.IsNullOrWhiteSpace(hex) || !Color.TryParse(hex, out _) ? null : hex;

        /// <summary>
        /// Dashed amber outline for an unclassified block; non-null only when the
        /// context marks the block unclassified.
        /// </summary>
        public static (string Hex, byte Alpha, string Dash)? ResolveUnclassifiedOutline(CellRenderContext ctx)
            => ctx.BlockUnclassified ? ("#f59e0b", 235, "6,4") : null;

        /// <summary>
        /// Outline for unknown occupancy: non-null when the resolved paint comes from
        /// the unknown-occupancy source and carries a stroke dash.
        /// </summary>
        public static (string Hex, string Dash)? ResolveUnknownOccupancyOutline(CellRenderContext ctx)
        {
            var paint = ResolveBlockPaint(ctx);
            // Null unless the paint source is unknown occupancy and a dash pattern is present.
            return paint is { Source: BlockFillSource.UnknownOccupancy, StrokeDash: { } dash }
                ? (paint.StrokeHex, dash)
                : null;
        }

        /// <summary>
        /// Block-object overlay for a block cell: the shape filled with the resolved
        /// block colour, end indications and lock marks. Empty for non-block cells.
        /// </summary>
        public CellGeometry BlockOverlayGeometry(in EditorCell cell, CellRenderContext ctx)
        {
            if (!BlockObjectRule.IsBlockObject(in cell))
            {
                return CellGeometry.Empty;
            }
            return BlockOverlayGeometry(in cell, ctx, ResolveBlockPaint(ctx));
        }

        private CellGeometry BlockOverlayGeometry(
            in EditorCell cell, CellRenderContext ctx, BlockPaint paint)
        {
            // The shared producer gets an on-light flag derived from the ink, not the alpha.
            bool onLight = string.Equals(paint.InkHex, "#3A3A7C", StringComparison.OrdinalIgnoreCase);
            // Span normalized here so a degenerate span can't drift the memo key.
            ctx = ctx with
            {
                SpanWidth = Math.Max(1, cell.SpanWidth),
                SpanHeight = Math.Max(1, cell.SpanHeight),
            };
            // The key is exactly the producer's inputs, so the memo never goes stale.
            var key = new BlockOverlayKey(
                ctx.CellSize, ctx.SpanWidth, ctx.SpanHeight, ctx.Mode,
                ctx.BlockExits, ctx.End1Indication, ctx.End2Indication, onLight,
                ctx.BlockEnd1First,
                ctx.End1Locks,
                ctx.End2Locks);
            if (_blockOverlayCache.TryGetValue(key, out var hit)) return hit;
            if (_blockOverlayCache.Count >= GlyphCacheCap) _blockOverlayCache.Clear();
            var g = CellGeometryProducer.BlockOverlay(ctx, onLight);
            _blockOverlayCache[key] = g;
            return g;
        }

        // Dispatcher board block name: upper-cased, wrapped and centred in the span
        // ('#94A3B8' monospace); taller-than-wide spans turn the label 90°.
        private void DrawDispatcherBlockName(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            var name = ctx.BlockName;
            if (string.IsNullOrWhiteSpace(name)) return;
            double s = ctx.CellSize;
            // Spans below 1 are treated as 1 cell. The name turns only when strictly taller than
            // wide, so square spans stay horizontal.
            int w = Math.Max(1, cell.SpanWidth), h = Math.Max(1, cell.SpanHeight);
            bool turned = h > w; // lay the name out along the vertical axis
            var upper = name.Trim().ToUpperInvariant();
            float available = (float)(s * (turned ? h : w));
            var lines = DispatcherBlockName.Lines(upper, (float)s, available, out var fontSize);
            var center = new Point(s * w / 2.0, s * h / 2.0);
            // Rotating about the span centre keeps centre-based text placement valid inside the
            // rotated frame.
            var reading = turned
                ? Matrix.CreateTranslation(-center.X, -center.Y)
                  * Matrix.CreateRotation(Math.PI / 2)
                  * Matrix.CreateTranslation(center.X, center.Y)
                : Matrix.Identity;
            using (dc.PushTransform(reading))
            {
                float leading = fontSize * 1.1f;
                for (int i = 0; i < lines.Count; i++)
                {
                    var text = CachedText(lines[i], fontSize, "#94a3b8", false, TextFace.Mono);
                    // Lines are centred on the span centre. Example: with 3 lines, i = 0, 1, 2
                    // gives offsets of -1, 0 and +1 times the leading.
                    double top = center.Y + (i - (lines.Count - 1) / 2.0) * leading;
                    dc.DrawText(text, new Point(center.X - text.Width / 2, top - text.Height / 2));
                }
            }
        }

        // Bold block label in the given ink.
        private Avalonia.Media.FormattedText BlockLabel(string label, double fontSize, string inkHex)
            => new(
                label,
                System.Globalization.CultureInfo.InvariantCulture,
                FlowDirection.LeftToRight,
                SansBold,
                fontSize,
                _palette.Brush(inkHex));

        // Ellipsize only when the full name still exceeds the fit box.
        private string FittedBlockLabel(string label, double fontSize, double available)
        {
            var key = (label, fontSize, available);
            // The memo key includes the available width, so resizing a span produces a new entry
            // rather than reusing a stale fit.
            if (_blockLabelFitCache.TryGetValue(key, out var memo))
                return memo;
            // Cleared wholesale at the cap rather than evicting per entry. The next lookups simply
            // recompute.
            if (_blockLabelFitCache.Count >= GlyphCacheCap) _blockLabelFitCache.Clear();
            string ellipsized = EllipsizeToFit(
                label, available,
                candidate => new Avalonia.Media.FormattedText(
                    candidate,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    SansBold,
                    fontSize,
                    null).Width);
            _blockLabelFitCache[key] = ellipsized;
            return ellipsized;
        }

        // Longest prefix plus ellipsis that fits, found by binary search over the
        // prefix length (prefix widths never shrink as the prefix grows). A prefix
        // never ends on a high surrogate.
        public static string EllipsizeToFit(string label, double available, Func<string, double> width)
        {
            // Fast path: a label that fits is returned unchanged with no ellipsis.
            if (width(label) <= available)
            {
                return label;
            }
            string best = string.Empty;
            // Binary search over the prefix length n in [0, Length-1]. The full label has already
            // failed, so it is never a candidate. If no candidate fits, not even the bare "…" at n
            // = 0, the result is the empty string. An empty label reaching this point gives hi =
            // -1 and also returns empty.
            int lo = 0, hi = label.Length - 1;
            while (lo <= hi)
            {
                int n = lo + (hi - lo) / 2;
                // Stepping back one char when the prefix would end on a high surrogate keeps a
                // surrogate pair from being split. For example, n = 5 with label[4] a high
                // surrogate cuts at 4.
                int cut = n > 0 && char.IsHighSurrogate(label[n - 1]) ? n - 1 : n;
                // TrimEnd drops trailing spaces before the ellipsis, so "AB C" cut at 3 yields
                // "AB…" rather than "AB …".
                string candidate = label.Substring(0, cut).TrimEnd() + "…";
                if (width(candidate) <= available)
                {
                    best = candidate;
                    // This prefix fits, so try longer ones. The search relies on candidate width
                    // never shrinking as n grows.
                    lo = n + 1;
                }
                else
                {
                    hi = n - 1;
                }
            }
            return best;
        }

        /// <summary>Control band glyphs; lit states apply only in operate mode.</summary>
        private void DrawControl(DrawingContext dc, string code, CellRenderContext ctx)
        {
            double s = ctx.CellSize, mid = s / 2;
            switch (code)
            {
                case "push-button":
                    DrawPushButton(dc, s, mid, ctx);
                    _irPainter.Draw(dc, CellGeometryProducer.ButtonLamp(ctx), null, null);
                    break;
                case "toggle-switch":
                    DrawToggleSwitch(dc, s, mid, ctx);
                    _irPainter.Draw(dc, CellGeometryProducer.ButtonLamp(ctx), null, null);
                    break;
                case "on-off-switch":
                    DrawOnOffSwitch(dc, s, mid, ctx);
                    _irPainter.Draw(dc, CellGeometryProducer.ButtonLamp(ctx), null, null);
                    break;
                // Legacy alias: 'route' draws as 'route-button'.
                case "route":
                case "route-button": DrawRouteButton(dc, s, mid, ctx); break;
                case "turntable-ctrl": DrawTurntableControl(dc, s, mid, ctx); break;
                case "multi-object": DrawMultiObject(dc, s); break;
                case "switch-lever":
                    DrawLever(dc, s, mid, ctx, switchLever: true); break;
                case "signal-lever":
                    DrawLever(dc, s, mid, ctx, switchLever: false); break;
                case "code-button":
                    DrawCaptionedRoundButton(dc, s, mid, IsControl(ctx, ControlState.Active) ? LitGreen : "#2a5a2a", "#4a8a4a", "CODE", s * 0.11); break;
                case "fleet-button":
                    DrawCaptionedRoundButton(dc, s, mid, IsControl(ctx, ControlState.On) ? PointIdle : "#2a4a6a", "#5a8aba", "FLEET", s * 0.09); break;
                case "call-on-button":
                    DrawCaptionedRoundButton(dc, s, mid, IsControl(ctx, ControlState.Active) ? Amber : "#4a4a2a", "#8a8a4a", "CALL ON", s * 0.08); break;
                case "approach-lock-release": DrawApproachLockRelease(dc, s, mid, ctx); break;
                case "track-power-switch": DrawTrackPowerSwitch(dc, s, mid, ctx); break;
                case "emergency-stop": DrawEmergencyStop(dc, s, mid, ctx); break;
                default: DrawUnknownDashed(dc, s); break;
            }
        }

        /// <summary>
        /// Every lit control state requires operate mode. In design mode each control draws its
        /// unlit look whatever ControlState holds.
        /// </summary>
        private static bool IsControl(CellRenderContext ctx, ControlState state)
            => ctx.IsOperateMode && ctx.ControlState == state;

        // Push button: a circular rim, orange when active and grey otherwise, with a
        // hub dot; the active rim carries a translucent halo ring.
        private void DrawPushButton(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            bool active = IsControl(ctx, ControlState.Active);
            var rim = active ? "#f59e0b" : "#64748b";
            var hubHex = active ? "#ffffff" : "#64748b";
            var center = new Point(mid, mid);
            double r = s * 0.32;
            dc.DrawEllipse(null, Pen(rim, 2), center, r, r);
            dc.DrawEllipse(_palette.Brush(hubHex), null, center, s * 0.18, s * 0.18);
            if (active)
            {
                // The halo ring sits 0.06·s outside the rim at 40% opacity.
                dc.DrawEllipse(null,
                    TranslucentPen(rim, BlockStatePalette.ToAlpha(0.4f), 1.5),
                    center, r + s * 0.06, r + s * 0.06);
            }
        }

        // Toggle switch: a rounded track with a white knob at the end matching the
        // on/off state.
        private void DrawToggleSwitch(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            bool on = IsControl(ctx, ControlState.On);
            double w = s * 0.6, h = s * 0.3;
            double cx = mid - w / 2;
            double knobR = h * 0.4;
            double knobCx = on ? cx + w - knobR - s * 0.04 : cx + knobR + s * 0.04;
            dc.DrawRectangle(_palette.Brush(on ? "#44cc44" : "#64748b"), null, new Rect(cx, mid - h / 2, w, h), h / 2, h / 2);
            dc.DrawEllipse(_palette.Brush("#ffffff"), null, new Point(knobCx, mid), knobR, knobR);
        }

        // On/off switch: a rounded square holding the I/O glyph.
        private void DrawOnOffSwitch(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            bool on = IsControl(ctx, ControlState.On);
            double size = s * 0.5;
            dc.DrawRectangle(_palette.Brush(on ? "#44cc44" : "#64748b"), null, new Rect(mid - size / 2, mid - size / 2, size, size), 3, 3);
            DrawCenteredText(dc, on ? "I" : "O", mid, mid + 4, size * 0.45, "#ffffff", true);
        }

        // Route button: filled pill, green when on and red when active, with a white bar.
        private void DrawRouteButton(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            var hex = !ctx.IsOperateMode ? "#64748b"
                : ctx.ControlState switch { ControlState.On => "#44cc44", ControlState.Active => "#cc4444", _ => "#64748b" };
            double w = s * 0.65, h = s * 0.35;
            double cx = mid - w / 2;
            dc.DrawRectangle(_palette.Brush(hex), null, new Rect(cx, mid - h / 2, w, h), 3, 3);
            dc.DrawLine(Pen("#ffffff", 2), new Point(cx + s * 0.06, mid), new Point(cx + w - s * 0.06, mid));
        }

        // Turntable control: a ringed hub that draws a quarter arc while active.
        private void DrawTurntableControl(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            bool active = IsControl(ctx, ControlState.Active);
            var hex = active ? Amber : "#64748b";
            double r = s * 0.3;
            dc.DrawEllipse(null, Pen(hex, 2), new Point(mid, mid), r, r);
            dc.DrawEllipse(_palette.Brush(hex), null, new Point(mid, mid), s * 0.06, s * 0.06);
            if (active)
            {
                double arcR = r + s * 0.05;
                var arc = new StreamGeometry();
                using (var ctx2 = arc.Open())
                {
                    ctx2.BeginFigure(new Point(mid, mid - arcR), false);
                    // Clockwise from the top to the right side traces the upper-right quarter just
                    // outside the ring.
                    ctx2.ArcTo(new Point(mid + arcR, mid), new Size(arcR, arcR), 0, false, SweepDirection.Clockwise);
                    ctx2.EndFigure(false);
                }
                dc.DrawGeometry(null, Pen(hex, 1.5, PenLineCap.Round), arc);
            }
        }

        // Multi-object: two nested frames around a translucent core.
        private void DrawMultiObject(DrawingContext dc, double s)
        {
            var pen = Pen(PointIdle, 1.5);
            dc.DrawRectangle(null, pen, new Rect(s * 0.08, s * 0.08, s * 0.84, s * 0.84), 2, 2);
            dc.DrawRectangle(null, pen, new Rect(s * 0.18, s * 0.18, s * 0.64, s * 0.64), 2, 2);
            dc.DrawRectangle(_palette.Translucent(PointIdle, 102), null, new Rect(s * 0.3, s * 0.3, s * 0.4, s * 0.4), 2, 2);
        }

        private void DrawLever(DrawingContext dc, double s, double mid, CellRenderContext ctx, bool switchLever)
        {
            double bw = s * 0.6, bh = s * 0.7;
            dc.DrawRectangle(_palette.Brush(HousingDark), Pen("#555555"), new Rect(mid - bw / 2, mid - bh / 2, bw, bh), 3, 3);
            double labelY = mid - bh * 0.28, labelSize = s * 0.12;
            DrawCenteredText(dc, switchLever ? "N" : "L", mid - bw * 0.28, labelY, labelSize, "#888888", true);
            DrawCenteredText(dc, "R", mid + bw * 0.28, labelY, labelSize, "#888888", true);
            dc.DrawRectangle(_palette.Brush(Dark), null, new Rect(mid - bw * 0.35, mid - s * 0.02, bw * 0.7, s * 0.04), 1, 1);

            var track = mid + bh * 0.25;
            var lampR = s * 0.045;
            if (switchLever)
            {
                // A switch lever treats On as reverse: the handle moves right and the R lamp shows
                // amber. Any other state shows normal, with the N lamp green.
                bool isR = IsControl(ctx, ControlState.On);
                double handleX = isR ? mid + bw * 0.2 : mid - bw * 0.2;
                dc.DrawEllipse(_palette.Brush(isR ? Amber : "#cccccc"), Pen("#666666"), new Point(handleX, mid), s * 0.07, s * 0.07);
                dc.DrawEllipse(_palette.Brush(isR ? "#222222" : LitGreen), null, new Point(mid - bw * 0.28, track), lampR, lampR);
                dc.DrawEllipse(_palette.Brush(isR ? Amber : "#222222"), null, new Point(mid + bw * 0.28, track), lampR, lampR);
            }
            else
            {
                // Outside operate mode the state is the enum default, which leaves the handle at
                // the centre unless the default equals On or Active.
                var state = ctx.IsOperateMode ? ctx.ControlState : default(ControlState);
                double handleX = state == ControlState.On ? mid + bw * 0.2
                               : state == ControlState.Active ? mid - bw * 0.2 : mid;
                dc.DrawEllipse(_palette.Brush("#cccccc"), Pen("#666666"), new Point(handleX, mid), s * 0.07, s * 0.07);
                dc.DrawEllipse(_palette.Brush(state == ControlState.Active ? LitGreen : "#222222"), null, new Point(mid - bw * 0.28, track), lampR, lampR);
                dc.DrawEllipse(_palette.Brush(state == ControlState.On ? LitGreen : "#222222"), null, new Point(mid + bw * 0.28, track), lampR, lampR);
            }
        }

        private void DrawCaptionedRoundButton(DrawingContext dc, double s, double mid, string face, string rim, string caption, double fontSize)
        {
            double r = s * 0.22;
            var c = new Point(mid, mid);
            dc.DrawEllipse(_palette.Brush(Dark), Pen("#555555"), c, r + s * 0.06, r + s * 0.06);
            dc.DrawEllipse(_palette.Brush(face), Pen(rim, 1.5), c, r, r);
            DrawCenteredText(dc, caption, mid, mid + s * 0.04, fontSize, "#ffffff", true);
        }

        private void DrawApproachLockRelease(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            double bw = s * 0.5, bh = s * 0.35;
            dc.DrawRectangle(_palette.Brush(IsControl(ctx, ControlState.Active) ? "#cc8800" : "#4a3a1a"), Pen("#8a6a3a", 1.5),
                new Rect(mid - bw / 2, mid - bh / 2, bw, bh), 3, 3);
            DrawCenteredText(dc, "A.L.R.", mid, mid + s * 0.035, s * 0.08, "#ffffff", true);
        }

        private void DrawTrackPowerSwitch(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            double bw = s * 0.55;
            dc.DrawRectangle(_palette.Brush(HousingDark), Pen("#555555"), new Rect(mid - bw / 2, mid - bw / 2, bw, bw), 3, 3);
            var sigPen = Pen(IsControl(ctx, ControlState.On) ? LitGreen : "#666666", 2);
            double liR = s * 0.14;
            dc.DrawEllipse(null, sigPen, new Point(mid, mid + s * 0.02), liR, liR);
            dc.DrawLine(sigPen, new Point(mid, mid - liR * 0.3), new Point(mid, mid - liR * 1.3));
        }

        private void DrawEmergencyStop(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            double r = s * 0.3;
            var c = new Point(mid, mid);
            dc.DrawEllipse(_palette.Brush("#4a0000"), Pen("#888888", 1.5), c, r + s * 0.04, r + s * 0.04);
            dc.DrawEllipse(_palette.Brush(IsControl(ctx, ControlState.Active) ? "#ff2222" : "#cc0000"), Pen("#aa0000"), c, r, r);
            DrawCenteredText(dc, "STOP", mid, mid + s * 0.04, s * 0.12, "#ffffff", true);
        }

        /// <summary>Display band glyphs, each with a built-in default text.</summary>
        private void DrawDisplay(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            double s = ctx.CellSize, mid = s / 2;
            var text = DisplayText(in cell, ctx);
            switch (cell.Code)
            {
                // The fallback strings apply only when DisplayText returns null.
                case "text-label": DrawTextLabel(dc, in cell, ctx, text ?? "Label"); break;
                case "traffic-box": DrawTrafficBox(dc, s, mid, text ?? "OK"); break;
                case "counter": DrawCounter(dc, s, mid, text ?? "0", ctx); break;
                case "image": DrawImagePlaceholder(dc, s); break;
                case "symbol": DrawSymbol(dc, s, mid, text ?? "SYM"); break;
                case "name-plate": DrawNamePlate(dc, s, mid, text ?? "STATION"); break;
                case "milepost-marker": DrawMilepost(dc, s, mid, text ?? "MP"); break;
                case "occupancy-indicator": DrawOccupancyIndicator(dc, s, mid, ctx); break;
                case "turnout-indicator": DrawTurnoutIndicator(dc, s, mid, ctx); break;
                case "signal-indicator": DrawSignalIndicator(dc, s, mid, ctx); break;
                case "clock-display":
                    DrawReadout(dc, mid, s * 0.7, s * 0.4, "#0a0a0a", "#555555", text ?? "12:00", mid + s * 0.4 * 0.15, 0.55, LitGreen, bold: true);
                    break;
                case "train-id-plate": DrawTrainIdPlate(dc, s, mid, text ?? "---"); break;
                case "speed-display": DrawSpeedDisplay(dc, s, mid, text ?? "0"); break;
                default: DrawUnknownDashed(dc, s); break;
            }
        }

        /// <summary>
        /// The effective display text: a non-empty display value wins for any display;
        /// otherwise the cell name is the fallback only for text-label, name-plate,
        /// milepost-marker and symbol cells. Other displays return null so their
        /// built-in default stands.
        /// </summary>
        public static string? DisplayText(in EditorCell cell, CellRenderContext ctx)
        {
            // A non-empty display value wins for every display code. An empty string counts as
            // absent and falls through to the name.
            if (!string.IsNullOrEmpty(ctx.DisplayValue))
            {
                return ctx.DisplayValue;
            }
            var code = cell.Code;
            bool isStringOrIds = code is "text-label" or "name-plate" or "milepost-marker" or "symbol";
            // Codes outside the four listed return null even when the cell has a name, so their
            // built-in default text stands.
            return isStringOrIds && !string.IsNullOrEmpty(cell.Name) ? cell.Name : (string?)null;
        }

        // Text label: the plate is counter-rotated against the cell rotation so the
        // text keeps reading upright.
        private void DrawTextLabel(DrawingContext dc, in EditorCell cell, CellRenderContext ctx, string text)
        {
            double s = ctx.CellSize, mid = s / 2;
            var style = TextLabelPlate(s, cell.SpanWidth, cell.SpanHeight, cell.Orientation);
            // The label is counter-rotated about the cell centre so the cell rotation cancels out.
            // A rotation of 0 skips the push entirely.
            if (ctx.CellRotationDeg != 0)
            {
                var transform = Matrix.CreateTranslation(-mid, -mid)
                                * Matrix.CreateRotation(-ctx.CellRotationDeg * Math.PI / 180.0)
                                * Matrix.CreateTranslation(mid, mid);
                using (dc.PushTransform(transform))
                    DrawTextLabelPlate(dc, s, style, text, ctx.TextLabelPlate);
            }
            else
            {
                DrawTextLabelPlate(dc, s, style, text, ctx.TextLabelPlate);
            }
        }

        private void DrawTextLabelPlate(DrawingContext dc, double s, TextPlate plate, string text, bool withPlate)
        {
            // withPlate: a dark framed plate ('#2a2a2a' fill / '#888888' stroke) with
            // '#cccccc' text; otherwise plain light text. Text shrinks to fit the plate.
            var ink = withPlate ? "#cccccc" : "#cbd5e1";
            if (withPlate)
                dc.DrawRectangle(_palette.Brush("#2a2a2a"), Pen("#888888"), plate.Rect, 2, 2);
            // The plain-text case uses 0.3·s and ignores the plate's fitted font size. Only the
            // width check below still uses plate.Length.
            double fontSize = withPlate ? plate.FontSize : s * 0.3f;
            var ft = CachedText(text, fontSize, ink, false, TextFace.Sans);
            double available = plate.Length - s * 0.04;
            if (ft.Width > available)
            {
                // Font size scales by available/width but never drops below 0.11·s. Example: s =
                // 40, width 120 against 100 available gives 10 → 8.33, floored at 4.4. Text at the
                // floor may still overflow.
                fontSize = Math.Max(s * 0.11, fontSize * available / ft.Width);
                ft = CachedText(text, fontSize, ink, false, TextFace.Sans);
            }
            var origin = plate.Center;
            var topLeft = new Point(origin.X - ft.Width / 2, origin.Y - ft.Height / 2);
            if (plate.Vertical)
            {
                // The rotation about the plate centre turns the already-centred text 90°. topLeft
                // is computed in unrotated space, so the text stays centred after turning.
                var reading = Matrix.CreateTranslation(-origin.X, -origin.Y) * Matrix.CreateRotation(Math.PI / 2)
                              * Matrix.CreateTranslation(origin.X, origin.Y);
                using (dc.PushTransform(reading))
                    dc.DrawText(ft, topLeft);
            }
            else
            {
                dc.DrawText(ft, topLeft);
            }
        }

        /// <summary>
        /// Plate geometry for the text label at the cell's spanned size: a band along
        /// the span's long axis with a small inset, centred in the span; vertical when
        /// the orientation is 2 (mod 4) or the span is taller than wide.
        /// </summary>
        public static TextPlate TextLabelPlate(double s, int spanWidth, int spanHeight, byte orientation)
        {
            // Spans below 1 are treated as 1 cell. Example: s = 40, span 3×1, orientation 0 gives
            // spanW 120 and spanH 40, horizontal, inset 3.2, length 113.6. Depth 40 ≤ s, so width
            // is 15.2 and fontSize is min(7.6, 20) = 7.6.
            double spanW = s * Math.Max(1, spanWidth), spanH = s * Math.Max(1, spanHeight);
            // Orientation 2 or 6 forces a vertical plate even on a wide span. The span test uses
            // the raw values, so spanHeight 0 against spanWidth -1 still counts as taller.
            bool vertical = orientation % 4 == 2 || spanHeight > spanWidth;
            double inset = s * 0.08;
            double length = (vertical ? spanH : spanW) - inset * 2;
            double depth = vertical ? spanW : spanH;
            // A single-cell-deep span gets a fixed 0.38·s band instead of depth minus insets,
            // which keeps the plate narrower than the cell.
            double width = depth <= s ? s * 0.38 : depth - inset * 2;
            double fontSize = Math.Min(width * 0.5, s * 0.5);
            var rect = vertical
                ? new Rect(spanW / 2 - width / 2, inset, width, length)
                : new Rect(inset, spanH / 2 - width / 2, length, width);
            return new TextPlate(rect, new Point(spanW / 2, spanH / 2), vertical, length, fontSize);
        }

        // Traffic box: dark #1e1e1e box, border #666666, #333 header at 38% height,
        // #aaaaaa "Status" header text / #cccccc value text.
        private void DrawTrafficBox(DrawingContext dc, double s, double mid, string value)
        {
            double m = s * 0.06;
            var headerH = (s - m * 2) * 0.38;
            dc.DrawRectangle(_palette.Brush("#1e1e1e"), Pen("#666666"), new Rect(m, m, s - m * 2, s - m * 2), 2, 2);
            dc.DrawRectangle(_palette.Brush(Dark), null, new Rect(m, m, s - m * 2, headerH), 2, 2);
            DrawCenteredText(dc, "Status", mid, m + headerH * 0.65, headerH * 0.5, "#aaaaaa");
            DrawCenteredText(dc, value, mid, m + headerH + (s - m * 2 - headerH) * 0.6, (s - m * 2 - headerH) * 0.5, "#cccccc");
        }

        // Counter: dark #1e1e1e box with border and monospace ink from the board-object palette.
        private void DrawCounter(DrawingContext dc, double s, double mid, string value, CellRenderContext ctx)
        {
            var look = BoardObjectPalette.Counter(ctx);
            double w = s * 0.8, h = s * 0.45;
            // A dashed counter border goes through the palette's pattern pen with the same floor
            // and full alpha, and a solid border uses the ordinary pen.
            var pen = look.BorderDash is null ? Pen(look.BorderHex, 1)
                : _palette.DashedPen(look.BorderHex, StrokeWidthFloor.Apply(1, _deviceScale, 1.6), look.BorderDash, 255);
            dc.DrawRectangle(_palette.Brush("#1e1e1e"), pen, new Rect(mid - w / 2, mid - h / 2, w, h), 2, 2);
            DrawCenteredText(dc, value, mid, mid + 5, h * 0.55, look.InkHex, false, TextFace.Mono);
        }

        private void DrawReadout(DrawingContext dc, double mid, double w, double h, string fill, string stroke, string value, double baselineY, double fontScale, string ink, bool bold)
        {
            dc.DrawRectangle(_palette.Brush(fill), Pen(stroke), new Rect(mid - w / 2, mid - h / 2, w, h), 2, 2);
            DrawCenteredText(dc, value, mid, baselineY, h * fontScale, ink, bold, TextFace.Mono);
        }

        // Image placeholder: dark #2a2a2a, border #666666, #444444/#555555 mountain pair, amber sun.
        private void DrawImagePlaceholder(DrawingContext dc, double s)
        {
            double m = s * 0.08;
            dc.DrawRectangle(_palette.Brush("#2a2a2a"), Pen("#666666"), new Rect(m, m, s - m * 2, s - m * 2), 2, 2);
            var baseY = s - m - s * 0.12;
            // Both triangles stay inside the frame's inner span.
            var x0 = m + s * 0.08;
            var x1 = m + (s - m * 2) - s * 0.08;
            var span = x1 - x0;
            DrawTriangle(dc, "#444444", new Point(x0, baseY), new Point(x0 + span * 0.30, baseY - (s - m * 2) * 0.35), new Point(x0 + span * 0.55, baseY));
            DrawTriangle(dc, "#555555", new Point(x0 + span * 0.35, baseY), new Point(x0 + span * 0.65, baseY - (s - m * 2) * 0.5), new Point(x1, baseY));
            dc.DrawEllipse(_palette.Brush(Amber), null, new Point(m + (s - m * 2) * 0.8, m + (s - m * 2) * 0.22), s * 0.07, s * 0.07);
        }

        private void DrawTriangle(DrawingContext dc, string fill, Point a, Point b, Point c)
        {
            var geometry = new StreamGeometry();
            using (var ctx = geometry.Open())
            {
                ctx.BeginFigure(a, true);
                ctx.LineTo(b, true);
                ctx.LineTo(c, true);
                ctx.EndFigure(true);
            }
            dc.DrawGeometry(_palette.Brush(fill), null, geometry);
        }

        // Symbol: dashed #888888 outline with #aaaaaa label text.
        private void DrawSymbol(DrawingContext dc, double s, double mid, string label)
        {
            double m = s * 0.08;
            dc.DrawRectangle(null, _palette.DashedPen("#888888", StrokeWidthFloor.Apply(1, _deviceScale, 1.6), "4,2", 255), new Rect(m, m, s - m * 2, s - m * 2), 2, 2);
            DrawCenteredText(dc, label, mid, mid + 4, (s - m * 2) * 0.28, "#aaaaaa");
        }

        // Name plate: #8b7d3c body with #a89848 inner border and dark serif text.
        private void DrawNamePlate(DrawingContext dc, double s, double mid, string text)
        {
            double m = s * 0.06, h = s * 0.36, hy = mid - h / 2;
            dc.DrawRectangle(_palette.Brush("#8b7d3c"), Pen("#a89848", 1.5), new Rect(m, hy, s - m * 2, h), 1, 1);
            // The inner rectangle is clamped at zero size so a very small cell never produces a
            // negative width or height.
            dc.DrawRectangle(_palette.Brush("#a89848"), null, new Rect(m + 2, hy + 2, Math.Max(0, s - m * 2 - 4), Math.Max(0, h - 4)), 1, 1);
            DrawCenteredText(dc, text, mid, mid + 3, h * 0.4, "#2a2400", true, TextFace.Serif);
        }

        // Milepost marker: #888888 post with dark #666666-bordered plaque.
        private void DrawMilepost(DrawingContext dc, double s, double mid, string text)
        {
            dc.DrawLine(Pen("#888888", 1.5), new Point(mid, mid), new Point(mid, s * 0.85));
            double w = s * 0.35, ph = s * 0.25;
            dc.DrawRectangle(_palette.Brush(Dark), Pen("#666666"), new Rect(mid - w / 2, mid - ph, w, ph), 1, 1);
            DrawCenteredText(dc, text, mid, mid - ph * 0.25, ph * 0.6, "#cccccc", false, TextFace.Mono);
        }

        // Occupancy indicator: #222222 housing with dark #cc4444 lamp, ~30% red glow ring when occupied.
        private void DrawOccupancyIndicator(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            bool occupied = IsControl(ctx, ControlState.On);
            double r = s * 0.2;
            var center = new Point(mid, mid);
            dc.DrawEllipse(_palette.Brush("#222222"), Pen("#555555"), center, r + s * 0.04, r + s * 0.04);
            dc.DrawEllipse(_palette.Brush(occupied ? "#cc4444" : "#331111"), null, center, r, r);
            if (occupied)
            {
                // The alpha of 77 gives the ring roughly 30% opacity.
                dc.DrawEllipse(null, TranslucentPen("#cc4444", 77, 0.5), center, r * 1.4, r * 1.4);
            }
        }

        // Turnout indicator: normal #22cc22 lamp / reverse #cccc44 lamp, #444444 borders.
        private void DrawTurnoutIndicator(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            bool isR = IsControl(ctx, ControlState.On);
            double r = s * 0.14, gap = s * 0.18;
            var border = Pen("#444444", 0.5);
            dc.DrawEllipse(_palette.Brush(isR ? "#112211" : LitGreen), border, new Point(mid - gap, mid), r, r);
            DrawCenteredText(dc, "N", mid - gap, mid + r + s * 0.1, s * 0.09, "#666666");
            dc.DrawEllipse(_palette.Brush(isR ? "#cccc44" : "#222211"), border, new Point(mid + gap, mid), r, r);
            DrawCenteredText(dc, "R", mid + gap, mid + r + s * 0.1, s * 0.09, "#666666");
        }

        // Signal indicator: aspect-colored lamp (#22cc22 clear / #cccc44 caution / #cc4444 stop) on an #222222 housing.
        private void DrawSignalIndicator(DrawingContext dc, double s, double mid, CellRenderContext ctx)
        {
            var aspect = ctx.SignalAspect.GetValueOrDefault();
            // As in DrawGenericSignal, only Approach and ApproachMedium show amber here.
            // ApproachLimited and AdvanceApproach show red.
            var aspectHex = aspect switch
            {
                SignalAspect.Clear or SignalAspect.LimitedClear => LitGreen,
                SignalAspect.Approach or SignalAspect.ApproachMedium => Amber,
                _ => Red,
            };
            double r = s * 0.18;
            var center = new Point(mid, mid);
            dc.DrawEllipse(_palette.Brush("#222222"), Pen("#555555"), center, r + s * 0.03, r + s * 0.03);
            dc.DrawEllipse(_palette.Brush(aspectHex), null, center, r, r);
        }

        // Train ID plate: #e8e8e0 plate with #111111 monospace ID text.
        private void DrawTrainIdPlate(DrawingContext dc, double s, double mid, string text)
        {
            double w = s * 0.65, h = s * 0.3;
            dc.DrawRectangle(_palette.Brush("#e8e8e0"), Pen("#888888"), new Rect(mid - w / 2, mid - h / 2, w, h), 1, 1);
            DrawCenteredText(dc, text, mid, mid + h * 0.12, h * 0.55, "#111111", true, TextFace.Mono);
        }

        // Speed display: black #0a0a0a with amber readout and a small #666666 "MPH" label.
        private void DrawSpeedDisplay(DrawingContext dc, double s, double mid, string text)
        {
            double w = s * 0.5, h = s * 0.4;
            dc.DrawRectangle(_palette.Brush("#0a0a0a"), Pen("#555555"), new Rect(mid - w / 2, mid - h / 2, w, h), 2, 2);
            DrawCenteredText(dc, text, mid, mid + h * 0.15, h * 0.6, Amber, true, TextFace.Mono);
            DrawCenteredText(dc, "MPH", mid, mid + h * .6, s * 0.08, "#666666");
        }

        // Cached typefaces so the text hot path does not construct a new one per call.
        private static readonly Avalonia.Media.Typeface SansRegular = Avalonia.Media.Typeface.Default;
        /// <summary>
        /// Built once and reused. Sans text picks between this and Typeface.Default.
        /// </summary>
        private static readonly Avalonia.Media.Typeface SansBold = new(
            Avalonia.Media.FontFamily.Default,
            Avalonia.Media.FontStyle.Normal,
            Avalonia.Media.FontWeight.Bold,
            Avalonia.Media.FontStretch.Normal);
        // Font families for the monospace and serif faces; the face is part of the text cache key.
        private static readonly FontFamily MonoFamily = new("Menlo, Consolas, DejaVu Sans Mono, monospace");
        private static readonly FontFamily SerifFamily = new("Georgia, Times New Roman, DejaVu Serif, serif");

        /// <summary>Typeface for a text face and weight (sans uses the cached typefaces).</summary>
        private static Avalonia.Media.Typeface TypefaceFor(TextFace face, bool bold)
            => face switch
            {
                TextFace.Mono
                    => new Avalonia.Media.Typeface(MonoFamily, Avalonia.Media.FontStyle.Normal,
                        bold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal),
                TextFace.Serif
                    => new Avalonia.Media.Typeface(SerifFamily, Avalonia.Media.FontStyle.Normal,
                        bold ? Avalonia.Media.FontWeight.Bold : Avalonia.Media.FontWeight.Normal),
                _ => bold ? SansBold : SansRegular,
            };

        // FormattedText memo keyed by (text, size, colour, weight, face); cleared
        // when it reaches the cap.
        private Avalonia.Media.FormattedText CachedText(string text, double fontSize, string hex, bool bold, TextFace face)
        {
            var key = (text, fontSize, hex, bold, face);
            if (!_textCache.TryGetValue(key, out var value))
            {
                // Cleared all at once when full, so at most TextCacheCap entries are ever held.
                if (_textCache.Count >= TextCacheCap) _textCache.Clear();
                value = new Avalonia.Media.FormattedText(
                    text,
                    System.Globalization.CultureInfo.InvariantCulture,
                    FlowDirection.LeftToRight,
                    TypefaceFor(face, bold),
                    Math.Max(0.1, fontSize),
                    _palette.Brush(hex));
                _textCache[key] = value;
            }
            return value;
        }

        private void DrawCenteredText(
            DrawingContext dc,
            string text,
            double centerX,
            double baselineY,
            double fontSize,
            string hex,
            bool bold = false,
            TextFace face = TextFace.Sans)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }
            var ft = CachedText(text, fontSize, hex, bold, face);
            // The position is measured from the baseline, so baselineY is where the glyph baseline
            // sits, not the text top. An empty or null text draws nothing.
            dc.DrawText(ft, new Point(centerX - ft.Width / 2, baselineY - ft.Baseline));
        }

        /// <summary>Text-label plate geometry (see <see cref="TextLabelPlate"/>): rectangle, centre, axis, long-axis length and fitted font size.</summary>
        public readonly record struct TextPlate(Rect Rect, Point Center, bool Vertical, double Length, double FontSize);

        private enum TextFace
        {
            Sans,
            Mono,
            Serif,
        }

        /// <summary>Translucent pen, cached per (hex, alpha, floored width).</summary>
        private Avalonia.Media.IPen TranslucentPen(string hex, byte alpha, double width)
        {
            // The key uses the floored width, as in DashedPen. Pens built before a device-scale
            // change stay in the map under their old width.
            var key = (hex, alpha, StrokeWidthFloor.Apply(width, _deviceScale, 1.6));
            if (!_translucentPens.TryGetValue(key, out var pen))
            {
                pen = new ImmutablePen(_palette.Translucent(hex, alpha), key.Item3);
                _translucentPens[key] = pen;
            }
            return pen;
        }

        private void DrawUnknownDashed(DrawingContext dc, double s) =>
            dc.DrawRectangle(null, DashedPen(Off, 1), new Rect(0, 0, s, s));

        /// <summary>
        /// Indicator lamp, painted from the shared IR with the code's seed colour
        /// (amber when none) and the cell's lamp colour overriding the context's.
        /// </summary>
        private void DrawIndicatorLamp(DrawingContext dc, in EditorCell cell, CellRenderContext ctx)
        {
            _irPainter.Draw(dc, CellGeometryProducer.IndicatorLamp(
                CellGeometryProducer.IndicatorSeedColor(cell.Code) ?? Amber,
                ctx with { LampColor = cell.LampColor ?? ctx.LampColor }), null, null);
        }

        #region Generic glyphs

        /// <summary>
        /// Fallback glyph for band-rendered cells without a family-specific glyph: a
        /// dark housing with one accent dot per band.
        /// </summary>
        private void DrawGenericGlyph(DrawingContext dc, SwitchboardBand band, CellRenderContext ctx)
        {
            double s = ctx.CellSize, mid = s / 2;
            var edgeHex = band switch
            {
                SwitchboardBand.Control => Green,
                SwitchboardBand.Display => Amber,
                _ => GaugeIdle,
            };
            var housing = new Rect(s * 0.2, s * 0.2, s * 0.6, s * 0.6);
            dc.DrawRectangle(_palette.Brush(HousingDark), Pen(Off), housing, 3, 3);
            dc.DrawEllipse(_palette.Brush(edgeHex), null, new Point(mid, mid), s * 0.12, s * 0.12);
        }

        private void DrawUnknown(DrawingContext dc, double s)
        {
            dc.DrawRectangle(null, Pen(Off), new Rect(s * 0.1, s * 0.1, s * 0.8, s * 0.8));
        }

        #endregion

        private Geometry Quad(string key, double sx, double sy, double cx, double cy, double ex, double ey)
        {
            // Geometry is memoised by the caller's key string alone. The caller must make the key
            // unique for every coordinate set, or an older shape is returned.
            if (_geometry.TryGetValue(key, out var cached))
            {
                return cached;
            }

            var geom = new StreamGeometry();
            using (var gc = geom.Open())
            {
                gc.BeginFigure(new Point(sx, sy), false);
                gc.QuadraticBezierTo(new Point(cx, cy), new Point(ex, ey));
                gc.EndFigure(false);
            }

            _geometry[key] = geom;
            return geom;
        }

        /// <summary>
        /// 3-on/3-off dash shared by every DashedPen. The offset of 0 makes all dashed outlines
        /// start in phase.
        /// </summary>
        private static readonly Avalonia.Media.Immutable.ImmutableDashStyle UnknownDashStyle =
            new Avalonia.Media.Immutable.ImmutableDashStyle(new[] { 3.0, 3.0 }, 0);
    }
}
