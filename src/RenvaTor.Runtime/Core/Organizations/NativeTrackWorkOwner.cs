/*
 * Keeps the track-work state for one layout, together with operators' in-memory claims on work
 * items. A command first goes through ProposeChange, which checks revision, claim generation,
 * ownership and status, then builds and validates a next state without changing anything.
 * CommitChange then applies that state and updates the claims, and Change runs both steps in
 * order. Apply rebuilds the projected rows and the protected block set on every state change, and
 * Capture turns the current state into a per-session snapshot of owners and allowed actions.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class NativeTrackWorkOwner
{
    private readonly Guid layoutId;
    /// <summary>
    /// Claims keyed by work id, kept apart from the state record, so ReleaseAssignments empties
    /// them without touching any work row.
    /// </summary>
    private readonly Dictionary<Guid, (Guid SessionId, Guid OperatorId)> assignments = new();
    private NativeSimulationTrackWorkState state;
    private ImmutableArray<SimulationTrackWork> work = ImmutableArray<SimulationTrackWork>.Empty;
    /// <summary>
    /// Union of the block ids of every row whose status restricts; rebuilt on each Apply.
    /// </summary>
    internal ImmutableHashSet<Guid> ProtectedBlockIds { get; private set; } = ImmutableHashSet.Create<Guid>();

    internal NativeTrackWorkOwner(Guid layoutId)
    {
        this.layoutId = layoutId;
        // Starts from the same empty state that Restore falls back to, and runs Apply so the
        // projection and protected set exist from construction.
        state = new NativeSimulationTrackWorkState(1, layoutId, 1, ImmutableArray<NativeSimulationTrackWork>.Empty);
        Apply(state);
    }

    internal NativeSimulationTrackWorkState State => state;
    internal ImmutableArray<SimulationTrackWork> Work => work;
    internal void ReleaseAssignments() => assignments.Clear();
    internal void Apply(NativeSimulationTrackWorkState value)
    {
        work = NativeSimulationTrackWorkState.Project(value, layoutId);
        state = value;
        ProtectedBlockIds = work
            .Where(row => SimulationTrackWorkProtocol.Restricts(row.Status))
            .SelectMany(row => row.BlockIds).ToImmutableHashSet();
        // A finished row accepts no further action, so its claim is dropped here; this also covers
        // claims left over when Restore loads finished work.
        foreach (var id in work.Where(row => SimulationTrackWorkProtocol.Finished(row.Status)).Select(row => row.WorkId))
            assignments.Remove(id);
    }
    /// <summary>
    /// A null input falls back to the empty starting state. A single unknown block id refuses the
    /// whole state with an exception, and the owner stays unchanged. Claims on unfinished work
    /// survive.
    /// </summary>
    internal void Restore(NativeSimulationTrackWorkState restored, IReadOnlySet<Guid> blockIds)
    {
        var value = restored ?? new(1, layoutId, 1, ImmutableArray<NativeSimulationTrackWork>.Empty);
        NativeSimulationTrackWorkState.Validate(value, layoutId);
        if (value.Work.Any(row => row.BlockIds.Any(id => !blockIds.Contains(id))))
            throw new InvalidDataException("simulation_track_work_block_unknown");
        Apply(value);
    }
    internal SimulationTrackWorkSnapshot Capture(Guid sessionId, long savedRevision, Guid operatorId, ImmutableArray<SimulationTrackWorkBlock> blocks)
    {
        // AssignedOperatorId is filled only for the session that holds the claim, so other
        // sessions see null even when the work is claimed.
        var rows = work.Select(row => row with
        {
            AssignedOperatorId = assignments.TryGetValue(row.WorkId, out var owner) && owner.SessionId == sessionId ? owner.OperatorId : null,
            AllowedActions = Actions(row, sessionId, operatorId, savedRevision)
        }).ToImmutableArray();
        // Whether a new request would be accepted is decided once for the whole snapshot, and the
        // refusal code travels alongside the flag.
        var refusal = RequestRefusal(blocks);
        return new SimulationTrackWorkSnapshot(
            sessionId,
            state.Revision,
            savedRevision,
            blocks,
            rows,
            ProtectedBlockIds.OrderBy(id => id).ToImmutableArray(),
            refusal is null,
            refusal);
    }
    /// <summary>
    /// Returns null on success or a refusal code. A proposal that gives no refusal but also no next
    /// state is reported as invalid.
    /// </summary>
    internal string? Change(SimulationTrackWorkCommand command, Guid operatorId, long tick, Func<ImmutableArray<Guid>, string?> validateProtect, long? savedRevision = null)
    {
        var proposed = ProposeChange(command, operatorId, tick, validateProtect, out var next, savedRevision);
        if (proposed is not null || next is null)
            return proposed ?? "simulation_track_work_command_invalid";
        CommitChange(next, command, operatorId);
        return null;
    }
    /// <summary>
    /// Changes nothing on the owner, so CommitChange must be given the returned state before any
    /// other change is applied, because it does not check again. validateProtect is called only for
    /// protect, with the row's block ids, and any non-null result becomes the refusal.
    /// </summary>
    internal string? ProposeChange(
        SimulationTrackWorkCommand command,
        Guid operatorId,
        long tick,
        Func<ImmutableArray<Guid>, string?> validateProtect,
        out NativeSimulationTrackWorkState? next,
        long? savedRevision = null)
    {
        next = null;
        ArgumentNullException.ThrowIfNull(validateProtect);
        if (!SimulationTrackWorkProtocol.ValidCommand(command) || command.Action == "read"
            || operatorId == Guid.Empty)
            return "simulation_track_work_command_invalid";
        // The command must quote the current revision. For example, a command built against
        // revision 4 is refused once the state is at 5.
        if (command.ExpectedRevision != state.Revision)
            return "simulation_track_work_revision_changed";
        var current = work.SingleOrDefault(row => row.WorkId == command.WorkId);
        long generation;
        NativeSimulationTrackWorkState value;
        SimulationTrackWorkEvent record;
        if (command.Action == SimulationTrackWorkProtocol.RequestAction)
        {
            // A request creates the row, so its id must be new. Its first event carries generation
            // 0.
            if (current is not null) return "simulation_track_work_work_exists";
            generation = 0;
            record = Event(command, operatorId, generation, tick, command.Text);
            value = state with { Revision = state.Revision + 1, Work = state.Work.Add(new(command.WorkId!.Value, command.BlockIds, command.Text, [record])) };
        }
        else
        {
            if (current is null) return "simulation_track_work_work_unknown";
            // Each successful claim logs a generation one higher than the row's, so a command
            // quoting an older generation is refused. For example, claiming a row at generation 2
            // logs generation 3.
            if (command.AssignmentGeneration != current.AssignmentGeneration)
                return "simulation_track_work_assignment_changed";
            if (SimulationTrackWorkProtocol.Finished(current.Status))
                return "simulation_track_work_work_finished";
            generation = current.AssignmentGeneration;
            var owns = assignments.TryGetValue(current.WorkId, out var owner)
                && owner.SessionId == command.SessionId
                && owner.OperatorId == operatorId;
            // A claim needs the work to be unclaimed by anyone, while every other action needs the
            // caller's own claim, matched on both session and operator.
            if (command.Action == SimulationTrackWorkProtocol.ClaimAction)
            {
                if (assignments.ContainsKey(current.WorkId)) return "simulation_track_work_already_assigned";
                generation++;
            }
            else if (!owns) return "simulation_track_work_assignment_required";
            if (command.Action == SimulationTrackWorkProtocol.ProtectAction)
            {
                if (current.Status is not SimulationTrackWorkProtocol.RequestedStatus) return "simulation_track_work_not_requested";
                var validation = validateProtect(current.BlockIds);
                if (validation is not null) return validation;
            }
            // Start also needs the caller's saved revision to equal the current one, so a null
            // savedRevision always refuses start.
            if (command.Action == SimulationTrackWorkProtocol.StartAction
                && (current.Status is not SimulationTrackWorkProtocol.ProtectedStatus || savedRevision != state.Revision))
                return "simulation_track_work_protection_required";
            if (command.Action == SimulationTrackWorkProtocol.ReportClearAction
                && current.Status is not SimulationTrackWorkProtocol.WorkingStatus) return "simulation_track_work_not_working";
            if (command.Action == "release-protection"
                && current.Status is not SimulationTrackWorkProtocol.ClearReportedStatus) return "simulation_track_work_clear_required";
            if (command.Action == SimulationTrackWorkProtocol.CancelAction
                && current.Status is not SimulationTrackWorkProtocol.RequestedStatus) return "simulation_track_work_cancel_unprotected_required";
            // The row is located in the stored state, not in the projection, and replaced by a
            // copy with one more event appended.
            var index = state.Work.IndexOf(state.Work.Single(row => row.WorkId == current.WorkId));
            value = state with
            {
                Revision = state.Revision + 1,
                Work = state.Work.SetItem(index, state.Work[index] with
                {
                    Events = state.Work[index].Events.Add(Event(command, operatorId, generation, tick, command.Text))
                })
            };
        }
        // Validation gets the final say, and its exception message is returned as the refusal code
        // instead of being thrown.
        try { NativeSimulationTrackWorkState.Validate(value, layoutId); }
        catch (InvalidDataException refused) { return refused.Message; }
        next = value;
        return null;
    }
    internal void CommitChange(NativeSimulationTrackWorkState next, SimulationTrackWorkCommand command, Guid operatorId)
    {
        // Claims change only after Apply. A claim records the command's session and operator;
        // release, release-protection and cancel drop it; other actions keep it.
        Apply(next);
        if (command.Action == SimulationTrackWorkProtocol.ClaimAction)
            assignments[command.WorkId!.Value] = (command.SessionId, operatorId);
        else if (command.Action is SimulationTrackWorkProtocol.ReleaseAssignmentAction or "release-protection" or SimulationTrackWorkProtocol.CancelAction)
            assignments.Remove(command.WorkId!.Value);
    }
    internal string? RequestRefusal(ImmutableArray<SimulationTrackWorkBlock> blocks)
    {
        if (blocks.IsDefaultOrEmpty) return "simulation_track_work_block_unknown";
        // Each unfinished row reserves its remaining events plus 2, and 5 more are reserved for
        // the new request. For example, revision 900 with unfinished rows having 3 and 1 remaining
        // events gives 899 + 8 + 5 = 912, under 1024.
        if (state.Work.Length >= 64)
            return "simulation_track_work_capacity_exceeded";
        var future = work.Where(row => !SimulationTrackWorkProtocol.Finished(row.Status))
            .Sum(row => NativeSimulationTrackWorkState.RemainingEvents(row.Status) + 2)
            + 5;
        return state.Revision - 1 + future > 1024
            ? "simulation_track_work_capacity_exceeded" : null;
    }
    /// <summary>
    /// Finished work offers nothing, and unclaimed work offers only claim. Claimed work offers
    /// actions only to its holder: release, plus the next step for its status. Start is listed only
    /// when savedRevision matches, mirroring ProposeChange.
    /// </summary>
    private ImmutableArray<string> Actions(SimulationTrackWork current, Guid sessionId, Guid operatorId, long savedRevision)
    {
        if (SimulationTrackWorkProtocol.Finished(current.Status)) return ImmutableArray<string>.Empty;
        if (!assignments.TryGetValue(current.WorkId, out var owner))
            return [SimulationTrackWorkProtocol.ClaimAction];
        if (owner.SessionId != sessionId || owner.OperatorId != operatorId)
            return ImmutableArray<string>.Empty;
        var actions = ImmutableArray.CreateBuilder<string>();
        actions.Add(SimulationTrackWorkProtocol.ReleaseAssignmentAction);
        if (current.Status is SimulationTrackWorkProtocol.RequestedStatus)
            actions.AddRange(SimulationTrackWorkProtocol.ProtectAction, SimulationTrackWorkProtocol.CancelAction);
        else if (current.Status == SimulationTrackWorkProtocol.ProtectedStatus && savedRevision == state.Revision)
            actions.Add(SimulationTrackWorkProtocol.StartAction);
        else if (current.Status == SimulationTrackWorkProtocol.WorkingStatus)
            actions.Add(SimulationTrackWorkProtocol.ReportClearAction);
        else if (current.Status == SimulationTrackWorkProtocol.ClearReportedStatus)
            actions.Add("release-protection");
        return actions.ToImmutable();
    }
    /// <summary>
    /// Each event gets a fresh id and state.Revision + 1, the revision the proposed state will
    /// carry, because this runs before the state advances.
    /// </summary>
    private SimulationTrackWorkEvent Event(
        SimulationTrackWorkCommand command,
        Guid operatorId,
        long generation,
        long tick,
        string? text) => new(Guid.NewGuid(),
            state.Revision + 1,
            command.WorkId!.Value,
            command.SessionId,
            tick,
            operatorId,
            generation,
            command.Action,
            SimulationTrackWorkProtocol.Role(command.Action),
            text);
}
