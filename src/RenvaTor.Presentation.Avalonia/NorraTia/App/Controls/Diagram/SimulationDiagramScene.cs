/*
 * Builds a read-only simulation board from a panel. The constructor turns each panel cell into an
 * EditorCell and a precomputed CellRenderContext, both keyed by cell id. Update replaces the live
 * lookups (blocks, edges, turnouts, signals, trains, sensors, block exits, panel controls and end
 * locks) from a session snapshot, or empties them when live data is unavailable. Context lays
 * those lookups over the cached context to give a cell's drawing state, and Hit and HoverText read
 * the same caches for pointer work. Context always reflects the most recent Update.
 */
using Avalonia;
using RenvaTor.Runtime.Contracts;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.Domain.Topology;
using System.Collections.Immutable;

namespace NorraTia.App.Controls.Diagram;

/// <summary>
/// Read-only board scene for the CTC simulation: one render context per panel cell,
/// plus live runtime state.
/// </summary>
public sealed class SimulationDiagramScene
{
    /// <summary>
    /// Editor models built once in the constructor and keyed by CellId. Context, Hit, HoverText and
    /// Cell index this dictionary directly, so an id that did not come from the panel throws
    /// KeyNotFoundException.
    /// </summary>
    private readonly Dictionary<Guid, EditorCell> cells = new();
    /// <summary>
    /// Static part of each cell's render context, fixed at construction. Context layers live state
    /// onto it with with-expressions, which produce new values, so the cached entry stays unchanged
    /// between frames.
    /// </summary>
    private readonly Dictionary<Guid, CellRenderContext> contexts = new();
    /// <summary>
    /// Each live lookup starts empty, so Context works before the first Update. Update replaces
    /// each lookup wholesale rather than editing it.
    /// </summary>
    private IReadOnlyDictionary<Guid, SimulationBlockObservation> blocks = new Dictionary<Guid, SimulationBlockObservation>();
    private IReadOnlyDictionary<Guid, SimulationEdgeObservation> edges = new Dictionary<Guid, SimulationEdgeObservation>();
    /// <summary>
    /// Turnout ids are strings compared ordinally, the same comparison Context uses for the "/2"
    /// suffix of three-way turnouts.
    /// </summary>
    private IReadOnlyDictionary<string, SimulationTurnoutObservation> turnouts = new Dictionary<string, SimulationTurnoutObservation>();
    private IReadOnlyDictionary<Guid, SimulationSignalObservation> signals = new Dictionary<Guid, SimulationSignalObservation>();
    private IReadOnlyDictionary<Guid, string> trains = new Dictionary<Guid, string>();
    private IReadOnlyDictionary<Guid, bool> sensors = new Dictionary<Guid, bool>();
    private IReadOnlyDictionary<Guid, CtcBlockExit> exits = new Dictionary<Guid, CtcBlockExit>();
    private IReadOnlyDictionary<Guid, PanelControlObservation> controls = new Dictionary<Guid, PanelControlObservation>();
    private IReadOnlyList<BlockEndLockObservation> locks = Array.Empty<BlockEndLockObservation>();

    public SimulationDiagramScene(SimulationDiagramPanel panel)
    {
        Panel = panel;
        // Collects every anchor position named by any cell's config. A signal cell standing on one
        // of these positions is drawn with a single head.
        var stackRoles = panel.Cells.Select(cell =>
        {
            var anchor = SimulationDiagramRenderConfig.Anchor(cell.ConfigJson);
            return anchor;
        }).Where(row => row.HasValue).ToHashSet();
        // Angle from a stacked cell toward its base, keyed by that stacked cell's id.
        var stackAngles = new Dictionary<Guid, float>();
        // Angle from a base position back toward a cell stacked on it. TryAdd keeps the first
        // stacked cell found for each base.
        var stackInwardAngles = new Dictionary<(int, int), float>();
        foreach (var cell in panel.Cells)
        {
            var anchor = SimulationDiagramRenderConfig.Anchor(cell.ConfigJson);
            if (!anchor.HasValue) continue;
            var (anchorCol, anchorRow) = anchor.Value;
            // Cells without an anchor, or whose config has no stacked join for that anchor, get no
            // stack angles.
            if (!TrackEditorScene.TryReadStackedJoin(cell.ConfigJson, anchorCol, anchorRow, out var baseCol, out var baseRow)) continue;
            // StackAngleDeg can return null, and only non-null angles are stored.
            if (TrackEditorScene.StackAngleDeg(cell.Col, cell.Row, baseCol, baseRow) is { } angle)
                stackAngles[cell.CellId] = angle;
            if (TrackEditorScene.StackAngleDeg(baseCol, baseRow, cell.Col, cell.Row) is { } inward)
                stackInwardAngles.TryAdd((baseCol, baseRow), inward);
        }
        foreach (var cell in panel.Cells)
        {
            // Band goes through byte into SwitchboardBand. A TrackClass string that does not parse
            // as OperationalTrackClass becomes null.
            var editorCell = new EditorCell(
                cell.CellId,
                cell.Row,
                cell.Col,
                (SwitchboardBand)(byte)cell.Band,
                cell.ElementTypeCode,
                (byte)cell.Orientation)
            {
                ElementTypeId = cell.ElementTypeId,
                Elevation = (short)cell.Elevation,
                ZIndex = (short)cell.ZIndex,
                SpanWidth = cell.SpanWidth,
                SpanHeight = cell.SpanHeight,
                IsBlockSegment = cell.IsBlockSegment,
                Name = cell.Name,
                DccAddress = cell.DccAddress,
                GraphNodeId = cell.GraphNodeId,
                GraphEdgeId = cell.GraphEdgeId,
                ConfigJson = cell.ConfigJson,
                IsLocked = cell.IsLocked,
                TrackClass = Enum.TryParse(cell.TrackClass, out OperationalTrackClass trackClass) ? trackClass : null
            };
            // Later steps read the projected cell, including IsBlock and the block colour, exit
            // and end properties, so the projection has to run first.
            editorCell = BlockRenderProjection.Apply(in editorCell);
            // JSON render settings are applied over the edit default in Live mode, then the block
            // colour flags override them. Rotation is the orientation times 45 degrees, so
            // orientation 3 gives 135, while block cells always stay at 0.
            var context = SimulationDiagramRenderConfig.Apply(cell.ConfigJson, CellRenderContext.EditDefault(panel.CellSize) with
            {
                Mode = SwitchboardDisplayMode.Live,
                SpanWidth = cell.SpanWidth,
                SpanHeight = cell.SpanHeight,
                BlockName = cell.Name,
                CellRotationDeg = IsBlock(editorCell) ? 0 : cell.Orientation * 45,
                SignalSingleHeadOnly = cell.Band == (int)SwitchboardBand.Signal && stackRoles.Contains((cell.Col, cell.Row))
            }) with
            {
                IsDarkTerritory = editorCell.IsDarkBlock,
                IsOutOfService = editorCell.IsOutOfServiceBlock,
                OutOfServiceColor = editorCell.OutOfServiceColorHex,
                OccupiedColor = editorCell.OccupiedColorHex,
                ReservedColor = editorCell.ReservedColorHex,
                FreeColor = editorCell.UnoccupiedColorHex
            };
            // Stack angles are set only on signal cells, and each is null when the cell has no
            // stacked join.
            if (editorCell.Band == SwitchboardBand.Signal)
            {
                context = context with
                {
                    CompactSignalGlyphs = panel.CompactSignalGlyphs,
                    SignalStackJoinDeg = stackAngles.TryGetValue(cell.CellId, out var stackAngle) ? stackAngle : null,
                    SignalStackContinuesDeg = stackInwardAngles.TryGetValue((cell.Col, cell.Row), out var inward) ? inward : null,
                    IsVirtualSignal = editorCell.IsVirtualSignal,
                    SignalFacingAngleDeg = editorCell.SignalFacingAngleDeg
                };
            }
            // Only text-label display cells take the panel's plate setting.
            if (editorCell.Band == SwitchboardBand.Display && editorCell.Code == "text-label")
                context = context with { TextLabelPlate = panel.TextLabelPlates };
            // The flagman flag is set only when the panel asks for it, and only on safety-band
            // flagman cells.
            if (panel.FlagmenEditModeOnly
                && editorCell.Band == SwitchboardBand.Safety
                && editorCell.Code == "flagman")
                context = context with { FlagmenEditModeOnly = true };
            // Static exit layout and end order for block objects. The live exit indications come
            // later from Context.
            if (IsBlock(editorCell))
                context = context with { BlockExits = editorCell.BlockExits, BlockEnd1First = editorCell.BlockEnd1First };
            // Lamp settings for indicator lamps and panel controls.
            var metadata = WellKnownElementTypes.IsIndicatorLamp(editorCell.Code)
                ? BehavioralConfig.ReadLamp(cell.ConfigJson)
                : WellKnownElementTypes.IsPanelControl(editorCell.Code)
                    ? LampConfig.ReadControlLamp(cell.ConfigJson)
                    : null;
            // Indicator lamps and panel controls both get their lamp colours here, but HasLamp is
            // true only for panel controls.
            if (metadata is not null)
                context = context with
                {
                    LampColor = metadata.Color,
                    LampOffColor = metadata.OffColor,
                    LampFlashColor = metadata.FlashColor,
                    LampFlash = metadata.FlashWhenLit,
                    HasLamp = WellKnownElementTypes.IsPanelControl(editorCell.Code)
                };
            // Dictionary.Add throws if two panel cells share a CellId.
            cells.Add(cell.CellId, editorCell);
            contexts.Add(cell.CellId, context);
        }
        // Draw order sorts by Elevation, then ZIndex, then Band, all ascending. Hit walks it in
        // reverse so the topmost cell wins.
        OrderedCells = panel.Cells.OrderBy(cell => cell.Elevation).ThenBy(cell => cell.ZIndex).ThenBy(cell => cell.Band).ToArray();
    }

    public SimulationDiagramPanel Panel { get; }
    public IReadOnlyList<SimulationDiagramCell> OrderedCells { get; }
    /// <summary>
    /// Context reads this only to set IsSelected on the matching cell.
    /// </summary>
    public Guid? SelectedCellId { get; set; }
    public bool LiveAvailable { get; private set; }
    /// <summary>
    /// Read by Context, Hit and IsHiddenVirtualSignal. Changing it takes effect on the next call
    /// without an Update.
    /// </summary>
    public bool HideVirtualSignals { get; set; }
    public IReadOnlyList<BlockEndLockObservation> BlockEndLocks => locks;

    /// <summary>True when virtual signals are hidden and the cell is a virtual signal.</summary>
    public bool IsHiddenVirtualSignal(SimulationDiagramCell source) =>
        HideVirtualSignals && cells[source.CellId].IsVirtualSignal;

    /// <summary>True for a single-block cell whose live exits are mirrored.</summary>
    public bool IsMirrored(SimulationDiagramCell source) =>
        source.BlockIds.Length == 1 && BoardBlockEndLocks.IsMirrored(exits, source.BlockIds[0], source.CellId);

    /// <summary>
    /// A cell is vertical only when it is strictly taller than it is wide, so a square span counts
    /// as horizontal.
    /// </summary>
    public static bool IsVertical(SimulationDiagramCell source) =>
        source.SpanHeight > source.SpanWidth;

    /// <summary>
    /// Rebuilds every live lookup from the snapshot. A section that is missing or left as a default
    /// array gives an empty lookup, and ToDictionary throws on duplicate ids.
    /// </summary>
    public void Update(SimulationSessionSnapshot? snapshot, bool available)
    {
        // If either the flag is off or the snapshot is null, every lookup below is emptied.
        LiveAvailable = available && snapshot is not null;
        blocks = LiveAvailable && snapshot?.Occupancy is { } occupancy
            ? occupancy.Blocks.ToDictionary(row => row.BlockId)
            : new Dictionary<Guid, SimulationBlockObservation>();
        edges = LiveAvailable && snapshot?.Occupancy is { } edge
            ? edge.Edges.ToDictionary(row => row.EdgeId)
            : new Dictionary<Guid, SimulationEdgeObservation>();
        turnouts = LiveAvailable && snapshot?.Dispatch is { } dispatch
            ? dispatch.Turnouts.ToDictionary(row => row.TurnoutId, StringComparer.Ordinal)
            : new Dictionary<string, SimulationTurnoutObservation>();
        signals = LiveAvailable && snapshot?.Dispatch is { } dispatchSignals
            ? dispatchSignals.Signals.ToDictionary(row => row.SignalNodeId)
            : new Dictionary<Guid, SimulationSignalObservation>();
        // The null-forgiving operator holds here because LiveAvailable is only true when the
        // snapshot is non-null.
        trains = LiveAvailable ? snapshot!.Trains.ToDictionary(row => row.TrainId, row => row.Name) : new Dictionary<Guid, string>();
        // Sensors that are not Known are left out entirely, so an unknown sensor looks the same as
        // an absent one.
        sensors = LiveAvailable && snapshot?.Occupancy is { Sensors.IsDefault: false } sensorOccupancy
            ? sensorOccupancy.Sensors.Where(row => row.Known).ToDictionary(row => row.ElementId, row => row.Active)
            : new Dictionary<Guid, bool>();
        exits = LiveAvailable && snapshot?.Occupancy is { } exitOccupancy
            ? BoardBlockExits.From(exitOccupancy.BlockExits)
            : new Dictionary<Guid, CtcBlockExit>();
        // Keyed by control id. Context looks these rows up by cell id, so the two ids must match
        // for a lamp to light.
        controls = LiveAvailable && snapshot?.Automation is { Controls.IsDefault: false } automation
            ? automation.Controls.ToDictionary(row => row.Id)
            : new Dictionary<Guid, PanelControlObservation>();
        // End locks stay a list because HoverText and the lock marks filter it by block and end.
        locks = LiveAvailable && snapshot?.Dispatch is { BlockEndLocks.IsDefault: false } endLocks
            ? endLocks.BlockEndLocks
            : ImmutableArray<BlockEndLockObservation>.Empty;
    }

    /// <summary>
    /// An observed graph edge takes precedence. Otherwise the cell's blocks are combined: occupancy
    /// is known only if every block id has a row and all rows are known. With BlockIds [A, B] and
    /// only A observed as occupied, the result is unknown but occupied. Empty BlockIds give unknown
    /// and unoccupied.
    /// </summary>
    public (bool OccupancyKnown, bool Occupied, ImmutableArray<Guid> TrainIds) Occupancy(SimulationDiagramCell source)
    {
        if (source.GraphEdgeId is { } edgeId && edges.TryGetValue(edgeId, out var edge))
            return (edge.OccupancyKnown, edge.Occupied, edge.TrainIds);
        var rows = source.BlockIds.Where(blocks.ContainsKey).Select(id => blocks[id]).ToArray();
        return (rows.Length != 0 && rows.Length == source.BlockIds.Length && rows.All(row => row.OccupancyKnown),
            rows.Any(row => row.Occupied),
            rows.SelectMany(row => row.TrainIds).Distinct().ToImmutableArray());
    }

    public CellRenderContext Context(SimulationDiagramCell source)
    {
        var occupancy = Occupancy(source);
        // Distinct positions among the cell's turnouts that have been observed.
        var activeTurnouts = source.TurnoutIds.Where(turnouts.ContainsKey).Select(id => turnouts[id].Position).Distinct().ToArray();
        // A position is chosen only when every turnout is observed, all agree, and the value
        // parses as Normal or Reverse. One turnout at Normal and another at Reverse give two
        // distinct positions, so the result is null.
        var turnoutState = activeTurnouts.Length == 1 && source.TurnoutIds.All(turnouts.ContainsKey) &&
            Enum.TryParse<TurnoutPosition>(activeTurnouts[0], out var position) && position is TurnoutPosition.Normal or TurnoutPosition.Reverse
            ? position : (TurnoutPosition?)null;
        // Three-way cells replace the general result. The blade is the first id without a "/2"
        // suffix and the latch is the first id with one. If either id is missing or unobserved,
        // the state is null.
        if (NorraTia.RenvaTor.Rendering.ThreeWayTurnoutState.IsThreeWay(source.ElementTypeCode))
        {
            var left = source.TurnoutIds.FirstOrDefault(id => !id.EndsWith("/2", StringComparison.Ordinal));
            var right = source.TurnoutIds.FirstOrDefault(id => id.EndsWith("/2", StringComparison.Ordinal));
            turnoutState = left is not null && right is not null && turnouts.TryGetValue(left, out var blade)
                && turnouts.TryGetValue(right, out var latch)
                && Enum.TryParse<TurnoutPosition>(ThreeWayTurnoutProtocol.Compose(blade.Position, latch.Position), out var junction)
                ? junction
                : null;
        }
        // The aspect must both parse and be a defined member. A numeric string such as "99" parses
        // but fails IsDefined, so it gives null.
        SignalAspect? aspect = source.SignalNodeId is { } signalId && signals.TryGetValue(signalId, out var observation) &&
            Enum.TryParse<SignalAspect>(observation.Aspect, out var parsed) && Enum.IsDefined(parsed) ? parsed : null;
        var context = contexts[source.CellId];
        // A lamp or panel control takes its lamp and control state from the
        // live panel-control observation for its cell.
        if (WellKnownElementTypes.IsIndicatorLamp(source.ElementTypeCode) || WellKnownElementTypes.IsPanelControl(source.ElementTypeCode))
        {
            // A lamp or control with no observation gets null for its lamp, live colour and
            // control state.
            var lit = controls.TryGetValue(source.CellId, out var observed);
            // BoardLampReading.Read is called only when an observation exists, so the
            // null-forgiving operator holds.
            var (lampColour, lampReading) = lit ? BoardLampReading.Read(observed!.Lamp) : (null, null);
            // This returns early, so lamps and controls never receive turnout, signal or occupancy
            // state. Indicator kinds get no control state, PushButton maps IsOn to Active, and
            // every other kind maps IsOn to On.
            return context with
            {
                IsSelected = SelectedCellId == source.CellId,
                Lamp = lampColour,
                LampLiveColor = lampReading,
                ControlState = lit && observed!.Kind != "Indicator"
                    ? observed.Kind == "PushButton"
                        ? observed.IsOn ? ControlState.Active : ControlState.Off
                        : observed.IsOn ? ControlState.On : ControlState.Off
                    : null
            };
        }
        // A contact takes its occupancy from the feedback sensor it points at.
        if (ContactCellState.IsContact(cells[source.CellId]))
            return context with { IsSelected = SelectedCellId == source.CellId, BlockOccupancy = ContactCellState.Occupancy(cells[source.CellId], sensors), OccupyingTrainName = null };
        // Unknown occupancy with trains listed is not treated as unknown here, so an occupied
        // reading can still show.
        var occupancyUnknown = !occupancy.OccupancyKnown && occupancy.TrainIds.IsEmpty;
        // Live exit indications apply only to block objects that map to exactly one block. Other
        // cells get null for both ends.
        var block = IsBlock(cells[source.CellId]) && source.BlockIds.Length == 1
            ? BoardBlockExits.For(exits, source.BlockIds[0], source.CellId)
            : (null, null);
        // Lock marks follow the same single-block rule and take mirroring into account. Other
        // cells get None at both ends.
        var endLocks = IsBlock(cells[source.CellId]) && source.BlockIds.Length == 1
            ? BoardBlockEndLocks.Marks(locks, source.BlockIds[0], IsMirrored(source))
            : (End1: BlockEndLockMarks.None, End2: BlockEndLockMarks.None);
        // Dark territory shows no occupancy. Otherwise the order is: unknown with no trains gives
        // Unknown, then Occupied, then known gives Clear, and anything else gives Unknown. A train
        // name appears only when exactly one train is present and its name was in the snapshot.
        var contextShown = context with
        {
            HideVirtualSignals = context.IsVirtualSignal && HideVirtualSignals,
            IsSelected = SelectedCellId == source.CellId,
            TurnoutState = turnoutState,
            SignalAspect = aspect,
            BlockOccupancy = context.IsDarkTerritory ? null :
                occupancyUnknown ? BlockOccupancy.Unknown :
                occupancy.Occupied ? BlockOccupancy.Occupied :
                occupancy.OccupancyKnown ? BlockOccupancy.Clear : BlockOccupancy.Unknown,
            OccupyingTrainName = occupancy.TrainIds.Length == 1 && trains.TryGetValue(occupancy.TrainIds[0], out var name) ? name : null,
            End1Indication = block.End1, End2Indication = block.End2,
            End1Locks = endLocks.Item1, End2Locks = endLocks.Item2
        };
        return contextShown;
    }

    /// <summary>The literal lamp colour of the signal's current aspect, when the signal is observed.</summary>
    public string? LiteralSignalColour(SimulationDiagramCell source)
        => source.SignalNodeId is { } signalId && signals.TryGetValue(signalId, out var observation)
            ? SignalLogicProtocol.LiteralColour(observation.SignalLogic, observation.AspectName)
            : null;

    /// <summary>
    /// Throws for an id that is not in the panel.
    /// </summary>
    public EditorCell Cell(Guid id) => cells[id];
    public static bool IsBlock(EditorCell cell) => BlockObjectRule.IsBlockObject(in cell);

    /// <summary>
    /// Layout rectangle in panel units. With a cell size of 20, column 3, row 2 and span 2×1, it is
    /// (60, 40, 40, 20).
    /// </summary>
    public Rect Bounds(SimulationDiagramCell cell) =>
        new(cell.Col * Panel.CellSize, cell.Row * Panel.CellSize, cell.SpanWidth * Panel.CellSize, cell.SpanHeight * Panel.CellSize);

    /// <summary>
    /// Returns the topmost cell under the point, or null when no cell is hit.
    /// </summary>
    public SimulationDiagramCell? Hit(Point layout)
    {
        foreach (var diagramCell in OrderedCells.Reverse())
        {
            var topLeft = Bounds(diagramCell);
            if (!topLeft.Contains(layout))
                continue;
            // A hidden virtual signal is never hit. A visible one counts only if the point falls
            // on its drawn glyph, not merely inside its bounds.
            if (cells[diagramCell.CellId].IsVirtualSignal)
            {
                if (HideVirtualSignals)
                    continue;
                // Forces the glyph to visible on this copy so the hit test measures the real
                // shape. The cached context is unchanged.
                var hitContext = contexts[diagramCell.CellId] with { HideVirtualSignals = false };
                // The hit test takes the point relative to the cell's top-left corner.
                if (!NorraTia.RenvaTor.Rendering.CellGeometryProducer.VirtualSignalHit(hitContext, (float)(layout.X - topLeft.X), (float)(layout.Y - topLeft.Y)))
                    continue;
            }
            return diagramCell;
        }
        return null;
    }

    public string HoverText(SimulationDiagramCell source)
    {
        // Uses the live context, so the text reflects the state from the last Update.
        var context = Context(source);
        // Virtual signals get the geometry producer's own hover text, with the cell name passed as
        // its display value.
        if (context.IsVirtualSignal)
            return NorraTia.RenvaTor.Rendering.CellGeometryProducer.VirtualSignalHoverText(context with { DisplayValue = source.Name });
        var text = source.Name + " · " + source.ElementTypeCode;
        if (IsBlock(cells[source.CellId]) && source.BlockIds.Length == 1)
        {
            var mirrored = IsMirrored(source);
            // Lists the block's non-dormant end locks. The XOR puts End1 first when the block is
            // not mirrored and End2 first when it is, so the lines follow the board's visual
            // order. Locks at the same end are then sorted by Kind.
            foreach (var row in locks.Where(row => row.BlockId == source.BlockIds[0] && !row.Dormant)
                         .OrderBy(row => row.End == "End1" ^ mirrored ? 0 : 1).ThenBy(row => row.Kind, StringComparer.Ordinal))
            {
                var end = BoardBlockEndLocks.EndWords(IsVertical(source), mirrored, row.End);
                // End words depend on orientation and mirroring, and the first letter is
                // capitalized. Any kind other than "Entry" is described as an exit.
                text += $"\n{char.ToUpperInvariant(end[0])}{end.Substring(1)} end {(row.Kind == "Entry" ? "entry" : "exit")} locked. {BoardBlockEndLocks.Describe(row)}";
            }
        }
        return text;
    }
}
