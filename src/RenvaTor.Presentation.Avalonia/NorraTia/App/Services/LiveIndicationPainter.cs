using System;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Applies the authority's live element states onto a rebuilt scene – the one
/// place both monitor modes go through, so the always-on monitor and the
/// monitoring toggle cannot drift apart.
/// </summary>
public static class LiveIndicationPainter
{
    public static void Apply(TrackEditorScene scene, CtcLiveState state)
    {
        foreach (var cell in scene.AllCells())
        {
            // An unavailable authority blanks every cell, flagman lamps and sensors included, so
            // no stale state survives.
            if (state.IsUnavailable)
            {
                scene.SetCell(cell, default(CellDynamicState));
                continue;
            }

            // A platform lamp carries its flagman's id in its authored
            // configuration, so its state is asked of the authority by that
            // id; no answer shows no control state.
            if (cell.Code == "flagman")
            {
                // A missing or malformed flagman id, or a flagman the authority did not report,
                // leaves the icon null rather than Off.
                var flagman = FlagmanCellLink.Read(cell.ConfigJson);
                var icon = flagman is { } flagmanId && state.FlagmanStates.TryGetValue(flagmanId, out var on)
                    ? on ? ControlState.On : ControlState.Off
                    : default(ControlState?);
                // The icon is the only live field a lamp cell sets; every other field is null or
                // has no lock marks.
                scene.SetCell(
                    cell,
                    new CellDynamicState(
                        null,
                        null,
                        null,
                        null,
                        icon,
                        null,
                        null,
                        null,
                        null,
                        BlockEndLockMarks.None,
                        BlockEndLockMarks.None));
                continue;
            }

            // Sensor cells are handled before the signal-key lookup, so a sensor never takes
            // turnout, aspect or block state.
            if (ContactCellState.IsContact(cell))
            {
                scene.SetCell(
                    cell,
                    new CellDynamicState(
                        null,
                        null,
                        ContactCellState.Occupancy(cell, state.SensorStates),
                        null,
                        null,
                        null,
                        null,
                        null,
                        null,
                        BlockEndLockMarks.None,
                        BlockEndLockMarks.None));
                continue;
            }

            var key = BoardSignalKeys.KeyOf(cell, state.SignalCells, state.SignalSlots);
            if (key is not { } live)
            {
                // A cell with no live key is reset, which also clears anything a previous Apply
                // wrote to it.
                scene.SetCell(cell, default(CellDynamicState));
                continue;
            }

            TurnoutPosition? position = null;
            SignalAspect? aspect = null;
            BlockOccupancy? occupancy = null;
            string? owner = null;

            // An unknown or unparsable value leaves the field null instead of guessing a position
            // or aspect; case is ignored.
            if (state.TurnoutPositions.TryGetValue(live, out var positionText)
                && Enum.TryParse<TurnoutPosition>(
                    positionText, ignoreCase: true, out var parsedPosition))
            {
                position = parsedPosition;
            }

            if (state.SignalAspects.TryGetValue(live, out var aspectText)
                && Enum.TryParse<SignalAspect>(
                    aspectText, ignoreCase: true, out var parsedAspect))
            {
                aspect = parsedAspect;
            }

            if (state.BlockStates.TryGetValue(live, out var blockState))
            {
                occupancy = BoardOccupancyDisplay.Of(blockState);
                // The train name is shown only while the block reads occupied, so a clear or
                // unknown block shows no owner.
                owner = blockState.ShowsOccupied ? blockState.OccupyingTrainName : null;
            }

            // Which end of THIS band segment a block ends at, so the cell
            // shows its own end of the block's colours.
            var (end1, end2) = BoardBlockExits.For(state.BlockExits, live, cell.CellId);
            // The lock marks follow the same mirroring as the exit ends for this cell, so the two
            // sets of marks stay on matching sides.
            var (end1Locks, end2Locks) = BoardBlockEndLocks.Marks(
                state.BlockEndLocks,
                live,
                BoardBlockEndLocks.IsMirrored(state.BlockExits, live, cell.CellId));

            scene.SetCell(
                cell,
                new CellDynamicState(
                    position, aspect, occupancy, owner,
                    null, end1, end2, null, null, end1Locks, end2Locks));
        }
    }

    /// <summary>
    /// Strips every live record from the scene without touching what IS the
    /// layout.
    /// </summary>
    public static void Clear(TrackEditorScene scene)
    {
        foreach (var cell in scene.AllCells())
        {
            scene.SetCell(cell, default(CellDynamicState));
        }
    }
}
