/*
 * Checks hostler job rows from a runtime operations snapshot and decides whether a session
 * snapshot acknowledges a hostler command. SamePlan compares two plans while ignoring the order of
 * their terminal edges and required services. IsValid checks each job's fields, service rows and
 * event transcript against the session, then allows only one active job per train.
 * MatchesAcknowledgement first requires IsValid to accept the whole snapshot. It then compares the
 * job with an optional earlier observation, and finally checks that the job's last event and
 * current state match the command.
 */
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>UI anti-corruption for authoritative hostler puzzle rows.</summary>
public static class SimulationHostlerValidation
{
    /// <summary>
    /// Both arrays are blanked in `with` copies, so every other member is compared by value
    /// equality. The two arrays are then compared as sets, so duplicates collapse: edges [A, A, B]
    /// and [B, A] count as equal.
    /// </summary>
    public static bool SamePlan(SimulationHostlerPlan left, SimulationHostlerPlan right)
    {
        // Terminal arcs are sets, not ordered lists.  Normalise
        // both wire representations before exact semantic comparison so a
        // valid runtime reordering is not mistaken for workspace corruption.
        var normalisedLeft = left with
        {
            TerminalEdgeIds = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty,
            RequiredServices = System.Collections.Immutable.ImmutableArray<string>.Empty
        };
        var normalisedRight = right with
        {
            TerminalEdgeIds = System.Collections.Immutable.ImmutableArray<System.Guid>.Empty,
            RequiredServices = System.Collections.Immutable.ImmutableArray<string>.Empty
        };
        // The normalised copies are compared first, so any difference outside the two arrays fails
        // before any hash set is built.
        if (normalisedLeft != normalisedRight
            || !left.TerminalEdgeIds.ToHashSet().SetEquals(right.TerminalEdgeIds))
        { return false; }
        // Required services affect the puzzle, so compare them as a finite set
        // independently of their encoded order.
        return left.RequiredServices.ToHashSet(System.StringComparer.Ordinal)
            .SetEquals(right.RequiredServices);
    }

    /// <summary>
    /// Returns false as soon as any job row fails a check. Rows are capped at 128 jobs, 512 cars
    /// per job, 4096 events and 7 allowed actions.
    /// </summary>
    public static bool IsValid(SimulationOperationsSnapshot operations,
                               SimulationSessionSnapshot session)
    {
        // A default, uninitialised array is rejected, but an empty one passes and the method
        // returns true.
        if (operations.HostlerJobs.IsDefault || operations.HostlerJobs.Length > 128)
        { return false; }
        // Add returns false on a repeated id, so two rows sharing a HostlerJobId make the snapshot
        // invalid.
        var jobIds = new System.Collections.Generic.HashSet<System.Guid>();
        foreach (var job in operations.HostlerJobs)
        {
            // There must be one service row for each car and each required service: 3 locomotives
            // and 2 services need 6 rows. Distinct (car, kind) pairs plus the membership checks
            // force each pair to appear exactly once. Event sequences must run 1, 2, 3 and so on.
            // An event's tick is bounded only when it belongs to the current session. A row's
            // Evidence must equal the Text of its matching record event, or be null when no such
            // event exists, because FirstOrDefault then yields null. Record events must also be
            // unique per (car, service).
            if (job is null || job.HostlerJobId == System.Guid.Empty
                || !jobIds.Add(job.HostlerJobId) || job.TrainId == System.Guid.Empty
                || operations.Jobs.Any(row => row.JobId == job.HostlerJobId)
                || !SimulationHostlerProtocol.ValidPlan(job.Plan)
                || job.Stage is not ("inbound" or "servicing" or "staging"
                    or "ready" or "handed-off")
                || job.Equipment.IsDefaultOrEmpty
                || job.Equipment.Length > 512
                || job.Equipment.Any(car =>
                    !SimulationFormationValidation.ValidEquipment(car)
                    || !car.IsLocomotive)
                || job.Equipment.Select(car => car.RollingStockId).Distinct().Count()
                    != job.Equipment.Length
                || job.AssignedOperatorId == System.Guid.Empty
                // Assignment-cycle fences are complete non-negative event
                // cardinalities.  `long.MaxValue` is the runtime overflow
                // sentinel; it must never bypass account-row validation.
                || job.AssignmentGeneration < 0 || job.AssignmentGeneration == long.MaxValue
                // A claim always advances the assignment generation.
                || (job.AssignedOperatorId is not null && job.AssignmentGeneration == 0)
                || (job.Stage == "handed-off" && job.AssignedOperatorId is not null)
                || job.Services.IsDefault || job.Services.Length != job.Equipment.Length
                    * job.Plan.RequiredServices.Length
                || job.Services.Any(row => row is null
                    || !job.Equipment.Any(car => car.RollingStockId == row.RollingStockId)
                    || !job.Plan.RequiredServices.Contains(row.Kind)
                    || row.Evidence is not null
                        && !UserAccountClient.ValidOperationsText(row.Evidence))
                || job.Services.Select(row => (row.RollingStockId, row.Kind))
                    .Distinct().Count() != job.Services.Length
                || job.AllowedActions.IsDefault
                || job.AllowedActions.Length > 7
                || job.AllowedActions.Distinct().Count() != job.AllowedActions.Length
                || job.AllowedActions.Any(action =>
                    !SimulationHostlerProtocol.IsAction(action)
                    || action == "create-hostler")
                || job.Events.IsDefaultOrEmpty || job.Events.Length > 4096
                || (job.Reason is { } reason
                    && (reason.Length is < 1 or > 128
                        || !reason.All(c => c is >= 'a' and <= 'z'
                            or >= '0' and <= '9' or '_')))
                // Reject events for wrong sequence, a future workspace tick,
                // an actor-free request, or an impossible hostler action.
                || job.Events.Select((entry, index) => (entry, index)).Any(arm =>
                    arm.entry is null || arm.entry.Sequence != arm.index + 1
                        || arm.entry.SessionId == System.Guid.Empty
                        || arm.entry.OperatorId == System.Guid.Empty
                        || arm.entry.Tick < 0
                        || (arm.entry.SessionId == session.SessionId
                            && arm.entry.Tick > session.CompletedTick)
                        || arm.entry.AssignmentGeneration < 0
                        || arm.entry.AssignmentGeneration > job.AssignmentGeneration
                        || !SimulationHostlerProtocol.IsAction(arm.entry.Kind)
                        || (arm.entry.Kind
                                is "create-hostler"
                                or "record-hostler-service"
                            ? !UserAccountClient.ValidOperationsText(arm.entry.Text)
                            : arm.entry.Text is not null)
                        || (arm.entry.Kind != "record-hostler-service"
                            && (arm.entry.RollingStockId is not null || arm.entry.Service is not null))
                        || (arm.entry.Kind == "record-hostler-service"
                            && (!job.Equipment.Any(car => arm.entry.RollingStockId == car.RollingStockId)
                                || !job.Plan.RequiredServices.Contains(arm.entry.Service ?? ""))))
                // Every stationary primitive changes authoritative state, so
                // the bounded transcript cannot omit it and still look healthy.
                || job.Services.Any(row => row.Evidence
                    != job.Events.FirstOrDefault(entry =>
                        entry.Kind == "record-hostler-service"
                        && row.RollingStockId == entry.RollingStockId
                        && entry.Service == row.Kind)?.Text)
                || job.Events.Where(entry => entry.Kind == "record-hostler-service")
                    .Select(entry => (entry.RollingStockId, entry.Service)).Distinct().Count()
                    != job.Events.Count(entry => entry.Kind == "record-hostler-service"))
            { return false; }
        }
        // A train can have at most one active hostler job.
        return operations.HostlerJobs.Where(row => row.Stage != "handed-off")
            .GroupBy(row => row.TrainId).All(group => group.Count() == 1);
    }

    /// <summary>
    /// Extension method: returns true only when the snapshot shows that the command was applied by
    /// this operator and then saved. The final switch checks the state each action should leave
    /// behind; for example, after a release no operator may be assigned, and an unknown action
    /// yields false.
    /// </summary>
    public static bool MatchesAcknowledgement(this SimulationSessionSnapshot state,
                                              SimulationOperationsCommand command,
                                              System.Guid? operatorId,
                                              SimulationHostlerJobObservation? previous = null)
    {
        // Revision and SavedRevision must both be past the command's ExpectedRevision, so a change
        // that is applied but not yet saved is not acknowledged. The job with the command's JobId
        // must also exist.
        if (!SimulationHostlerProtocol.ValidCommand(command) || operatorId is null
            || operatorId == System.Guid.Empty || state.SessionId != command.SessionId
            || state.Profile != "OperatingSession"
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision
            || operations.SavedRevision <= command.ExpectedRevision
            || !IsValid(operations, state)
            || operations.HostlerJobs.FirstOrDefault(row => row.HostlerJobId == command.JobId)
                is not { } job)
        { return false; }
        // If an earlier observation exists, the requested hostler puzzle must
        // be the same immutable unit and its entire historical protocol
        // transcript must remain the prefix, extended by exactly one event.
        // An unrelated previous job blocks the stale echo.
        if (previous is not null && (previous.HostlerJobId != job.HostlerJobId
            || previous.TrainId != job.TrainId
            || !SamePlan(previous.Plan, job.Plan)
            || !previous.Equipment.SequenceEqual(job.Equipment)
            || job.Events.Length != previous.Events.Length + 1
            || !job.Events.Take(previous.Events.Length).SequenceEqual(previous.Events)))
        { return false; }
        // IsValid has already rejected empty event lists, so the last element always exists.
        var entry = job.Events[^1];
        // Create starts the assignment generation at 0, and claim moves it one past the command's
        // value (4 becomes 5). Every other action keeps the command's value.
        var expectedGeneration = command.Action switch
        {
            "create-hostler" => 0L,
            "claim-hostler" => command.HostlerAssignmentGeneration!.Value + 1,
            _ => command.HostlerAssignmentGeneration!.Value
        };
        // The last event must repeat every command field. The job's current generation must also
        // equal the expected one, so if a later claim has moved the generation on, this older
        // acknowledgement no longer matches.
        if (entry.SessionId != command.SessionId || entry.OperatorId != operatorId
            || entry.Kind != command.Action || entry.Text != command.Text
            || entry.AssignmentGeneration != expectedGeneration
            || job.AssignmentGeneration != expectedGeneration
            || entry.RollingStockId != command.HostlerRollingStockId
            || entry.Service != command.HostlerService) { return false; }
        // The acknowledged action must match the stored current state.
        return command.Action switch
        {
            "create-hostler" => job.TrainId == command.TrainId
                && SamePlan(job.Plan, command.HostlerPlan) && job.Stage == "inbound",
            "claim-hostler" => job.AssignedOperatorId == operatorId,
            "release-hostler" => job.AssignedOperatorId is null,
            "begin-hostler-service" =>
                job.Stage == "servicing" && job.AtServiceTrack,
            "record-hostler-service" => job.Stage == "servicing"
                && job.Services.Any(row => row.RollingStockId == command.HostlerRollingStockId
                    && row.Kind == command.HostlerService
                    && row.Evidence == command.Text),
            "end-hostler-service" =>
                job.Stage == "staging" && job.Services.All(row => row.Evidence is not null),
            "ready-hostler" =>
                job.Stage == "ready" && job.AtReadyTrack,
            "handoff-hostler" => job.Stage == "handed-off"
                && job.AssignedOperatorId is null,
            _ => false
        };
    }
}
