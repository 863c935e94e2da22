/*
 * Turns successive snapshots of scheduled runs and train positions into ordered schedule
 * occurrences (start, entry, brake, stop, continue, release, finish), kept only for the schedule,
 * slot and member combinations the bound rules listen to. The constructor binds the rules and
 * indexes each schedule's members by block. Baseline seeds per-run State for runs already under
 * way without emitting anything. Each Observe call compares the new snapshot with that State and
 * emits the changes. A finished run keeps releasing the blocks behind it until none remain, and is
 * then ignored for good.
 */
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeScheduleOperationTracker
{
    internal enum Phase
    {
        Pending, // designed not to occupy
        Active, // designed to occupy, not done yet
        Completed, // no more occupying; end event remains mandatory
        Ended, // measured occupancy has reached its terminal boundary
    }

    /// <summary>
    /// One run's snapshot for a single call; a null Standing alone triggers neither stop nor
    /// continue, and BrakeReached is compared across calls so that brake fires on a rising edge.
    /// </summary>
    internal sealed record RunView(
        Guid RunId,
        Guid ScheduleId,
        Guid TrainId,
        Phase Phase,
        bool? Standing,
        bool BrakeReached = false);

    /// <summary>
    /// Per-run memory between Observe calls: Sequence numbers that run's occurrences, Current and
    /// Occupied hold the last seen block and body, StoppedAt is the block of the last recorded
    /// stop, and Trailing marks a finished run still clearing blocks.
    /// </summary>
    private sealed class State
    {
        internal long Sequence;
        internal bool Positioned;
        internal Guid Current;
        internal HashSet<Guid> Occupied = [];
        internal Guid? StoppedAt;
        internal bool BrakeEmitted;
        internal bool Trailing;
    }

    private readonly NativeScheduleOperationRules.Binding binding;
    /// <summary>
    /// Maps schedule id to block id to the member ids on that block; Emit uses it to fan one block
    /// event out to every member there.
    /// </summary>
    private readonly Dictionary<Guid, Dictionary<Guid, ImmutableArray<Guid>>> membersByBlock = [];
    private readonly Dictionary<Guid, State> runs = [];
    /// <summary>
    /// Run ids that are never tracked again, even if they show up in later snapshots.
    /// </summary>
    private readonly HashSet<Guid> done = [];

    internal NativeScheduleOperationTracker(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        binding = NativeScheduleOperationRules.Bind(definition);
        // With no bound keys nothing could be emitted, so the index is not built and Listening
        // stays false.
        if (binding.Keys.IsEmpty) return;
        foreach (var schedule in definition.AuthoredSchedules.Schedules)
            membersByBlock[schedule.Id] = schedule.Members.GroupBy(row => row.BlockId)
                .ToDictionary(group => group.Key, group => group.Select(row => row.MemberId).ToImmutableArray());
    }

    internal bool Listening => !binding.Keys.IsEmpty;

    internal void Baseline(
        IEnumerable<RunView> views,
        IReadOnlyDictionary<Guid, NativeAutomationBlockFacts.TrainPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(positions);
        if (!Listening) return;
        foreach (var view in views)
        {
            if (view.Phase is Phase.Completed or Phase.Ended) done.Add(view.RunId);
            else if (view.Phase != Phase.Pending && !runs.ContainsKey(view.RunId))
            {
                var state = new State();
                var position = Known(positions, view.TrainId);
                if (position is not null)
                {
                    Position(state, position);
                    // A run baselined while standing counts as already stopped, so the next
                    // Observe emits no new stop for it.
                    state.StoppedAt = view.Standing is true ? position.CurrentBlockId : null;
                }
                runs[view.RunId] = state;
            }
        }
    }

    internal ImmutableArray<NativeScheduleOperationOccurrence> Observe(
        IEnumerable<RunView> views,
        IReadOnlyDictionary<Guid, NativeAutomationBlockFacts.TrainPosition> positions)
    {
        ArgumentNullException.ThrowIfNull(views);
        ArgumentNullException.ThrowIfNull(positions);
        if (!Listening) return [];
        var result = ImmutableArray.CreateBuilder<NativeScheduleOperationOccurrence>();
        var seen = new HashSet<Guid>();
        // Sorting by run id makes the output order independent of the order the caller enumerates
        // views in.
        foreach (var view in views.OrderBy(row => row.RunId))
        {
            seen.Add(view.RunId);
            if (done.Contains(view.RunId) || view.Phase == Phase.Pending) continue;
            if (view.Phase == Phase.Ended)
            {
                runs.Remove(view.RunId);
                done.Add(view.RunId);
                continue;
            }
            var position = Known(positions, view.TrainId);
            // A finished run only releases the blocks its body has left; once nothing is occupied,
            // it moves to done.
            if (runs.TryGetValue(view.RunId, out var endingTrail) && endingTrail.Trailing)
            {
                if (position is not null) Release(result, view, endingTrail, Body(position));
                if (endingTrail.Occupied.Count is 0)
                {
                    runs.Remove(view.RunId);
                    done.Add(view.RunId);
                }
                continue;
            }
            if (!runs.TryGetValue(view.RunId, out var state))
            {
                // A run first seen here gets start and is treated as stopped where it stands, so
                // moving off emits continue rather than a new stop.
                runs[view.RunId] = state = new State();
                Emit(result, view, state, "start", null);
                if (position is not null)
                {
                    Position(state, position);
                    state.StoppedAt = position.CurrentBlockId;
                }
            }
            else if (!state.Positioned && position is not null)
            {
                Position(state, position);
                state.StoppedAt = view.Standing is true ? position.CurrentBlockId : null;
            }
            if (position is not null)
            {
                if (state.StoppedAt is { } previousStop && view.Standing is false)
                {
                    Emit(result, view, state, "continue", previousStop);
                    state.StoppedAt = null;
                }
                if (position.CurrentBlockId != state.Current)
                {
                    state.Current = position.CurrentBlockId;
                    state.BrakeEmitted = false;
                    Emit(result, view, state, "entry", state.Current);
                }
                // Brake re-arms when BrakeReached drops or the block changes, so it fires at most
                // once per rising edge in a block.
                if (!view.BrakeReached) state.BrakeEmitted = false;
                if (view.BrakeReached && !state.BrakeEmitted)
                {
                    state.BrakeEmitted = true;
                    Emit(result, view, state, "brake", position.CurrentBlockId);
                }

                Release(result, view, state, Body(position));
                // Completed counts as a stop even if Standing is false or unknown.
                if ((view.Standing is true || view.Phase == Phase.Completed) && state.StoppedAt is null)
                {
                    state.StoppedAt = position.CurrentBlockId;
                    Emit(result, view, state, "stop", position.CurrentBlockId);
                }
            }
            if (view.Phase != Phase.Completed) continue;
            Emit(result, view, state, "finish", null);
            state.Trailing = true;
            // The current block leaves Occupied here without a release occurrence; only the blocks
            // still behind it are released as they clear.
            state.Occupied.Remove(state.Current);
            if (state.Occupied.Count is 0)
            {
                runs.Remove(view.RunId);
                done.Add(view.RunId);
            }
        }
        // Runs missing from this snapshot lose their state without joining done, so one that
        // reappears is handled as new and emits start again.
        foreach (var id in runs.Keys.Where(id => !seen.Contains(id)).ToArray()) runs.Remove(id);
        return result.ToImmutable();
    }

    private void Release(
        ImmutableArray<NativeScheduleOperationOccurrence>.Builder result,
        RunView view,
        State state,
        HashSet<Guid> body)
    {
        // For example, Occupied {A, B} and body {B, C} emit release for A, in sorted order, and
        // Occupied becomes {B, C}.
        foreach (var block in state.Occupied.Where(block => !body.Contains(block)).Order().ToArray())
        {
            Emit(result, view, state, "release", block);
            state.Occupied.Remove(block);
        }
        // A trailing run only loses blocks, so blocks its train enters after finishing are never
        // tracked.
        if (!state.Trailing) state.Occupied = body;
    }

    private void Emit(
        ImmutableArray<NativeScheduleOperationOccurrence>.Builder result,
        RunView view,
        State state,
        string slot,
        Guid? block)
    {
        // Start and finish carry no block and go out at most once, with no member.
        if (block is null)
        {
            if (binding.Listens(view.ScheduleId, slot, null))
                result.Add(new NativeScheduleOperationOccurrence(
                    view.RunId, view.ScheduleId, view.TrainId, slot, null, null, ++state.Sequence));
            return;
        }
        // A block with no members in this schedule emits nothing, and Sequence advances only for
        // occurrences actually added.
        if (!membersByBlock.TryGetValue(view.ScheduleId, out var blocks) ||
            !blocks.TryGetValue(block.Value, out var members)) return;
        foreach (var member in members)
            if (binding.Listens(view.ScheduleId, slot, member))
                result.Add(new NativeScheduleOperationOccurrence(
                    view.RunId, view.ScheduleId, view.TrainId, slot, member, block, ++state.Sequence));
    }

    private static HashSet<Guid> Body(NativeAutomationBlockFacts.TrainPosition position)
    {
        // The current block is always part of the body, even when OccupiedBlockIds is default or
        // leaves it out.
        HashSet<Guid> body = position.OccupiedBlockIds.IsDefault ? [] : position.OccupiedBlockIds.ToHashSet();
        body.Add(position.CurrentBlockId);
        return body;
    }

    /// <summary>
    /// A train counts as positioned only when placed on a non-empty block; otherwise callers treat
    /// it as unknown and skip all block-based events.
    /// </summary>
    private static NativeAutomationBlockFacts.TrainPosition? Known(
        IReadOnlyDictionary<Guid, NativeAutomationBlockFacts.TrainPosition> positions,
        Guid train) =>
        positions.TryGetValue(train, out var position) && position.Placed &&
        position.CurrentBlockId != Guid.Empty ? position : null;

    private static void Position(State state, NativeAutomationBlockFacts.TrainPosition position)
    {
        state.Positioned = true;
        state.Current = position.CurrentBlockId;
        state.Occupied = Body(position);
    }
}
