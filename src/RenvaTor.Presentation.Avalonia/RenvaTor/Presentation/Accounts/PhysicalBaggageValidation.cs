/*
 * Checks physical baggage commands and the conductor jobs they act on, passing most rules to the
 * simulation baggage protocol and adding checks against a physical operations snapshot.
 * CanonicalCommand accepts only commands whose fields are limited to baggage data. IsValid bounds
 * baggage events by the snapshot's completed tick. MatchesAcknowledgement finds the command's
 * conductor and engineer rows in the snapshot, runs IsValid on them, and compares the conductor
 * row with an earlier snapshot.
 */
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;

public static class PhysicalBaggageValidation
{
    private static bool Same<T>(T? left, T? right)
        => SimulationMixedConductorValidation.Same(left, right);

    public static bool IsPhysicalBaggageAction(string? action)
        => SimulationBaggageProtocol.IsAction(action);

    public static bool CanonicalCommand(SimulationOperationsCommand? command)
    {
        if (command is null || !IsPhysicalBaggageAction(command.Action))
            return false;
        // The command is rebuilt with only its session, revision, action, job ids and baggage
        // fields. Under value equality, any other field set on the incoming command differs from
        // the rebuilt default, and the command is refused.
        SimulationOperationsCommand canonical = new SimulationOperationsCommand(
            command.SessionId, command.ExpectedRevision, command.Action, command.JobId,
            ConductorJobId: command.ConductorJobId) with
        {
            BaggageJobId = command.BaggageJobId,
            BaggageAssignmentGeneration = command.BaggageAssignmentGeneration,
            BaggagePlan = command.BaggagePlan,
            BaggageCheckPlan = command.BaggageCheckPlan,
            TicketAssignmentGeneration = command.TicketAssignmentGeneration,
            BaggageCheckId = command.BaggageCheckId,
            BaggageRollingStockId = command.BaggageRollingStockId,
            BaggageEvidence = command.BaggageEvidence,
            BaggagePresentedCheckNumber = command.BaggagePresentedCheckNumber
        };
        return command == canonical && SimulationBaggageProtocol.ValidCommand(command);
    }

    public static bool IsValid(
        SimulationConductorJobObservation child,
        SimulationEngineerJobObservation parent,
        PhysicalOperationsSnapshot? state = null)
    {
        // A conductor job without baggage work has nothing to check.
        if (child.Passenger?.Baggage is null) return true;
        if (!SimulationBaggageValidation.IsValid(
            child, parent, state?.OperatingSessionId, state?.CompletedTick, true))
            return false;
        // With a snapshot, each baggage event from the snapshot's session must not be later than
        // its completed tick. With CompletedTick 40, an event at tick 41 fails. Events from other
        // sessions are not bounded, and a default Events array fails.
        return state is null || child.Passenger?.Baggage is not { } work ||
               (!work.Events.IsDefault && work.Events.All(entry =>
                   entry.SessionId != state.OperatingSessionId ||
                   entry.Tick <= state.CompletedTick));
    }

    /// <summary>
    /// A confirmed baggage step: a valid command of the same operating session, live and saved
    /// revisions past the expected one, and the command's conductor row under its engineer job and
    /// train carrying baggage work that passes IsValid; against a previous snapshot the row's other
    /// identity is unchanged.
    /// </summary>
    public static bool MatchesAcknowledgement(PhysicalOperationsSnapshot state, SimulationOperationsCommand? command,
        Guid? actor, PhysicalOperationsSnapshot? previous = null)
    {
        // A null actor passes; only Guid.Empty is refused. Both the live and saved revisions must
        // pass the expected one: expected 7 needs 8 or more in each.
        if (command is null || !IsPhysicalBaggageAction(command.Action) || !PhysicalOperationsProtocol.ValidCommand(command)
            || actor == Guid.Empty || state.OperatingSessionId != command.SessionId
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision || operations.SavedRevision <= command.ExpectedRevision
            || operations.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == command.ConductorJobId
                && row.EngineerJobId == command.JobId) is not { } child
            || child.Passenger?.Baggage is null
            || operations.Jobs.FirstOrDefault(row => row.JobId == command.JobId) is not { } parent
            || parent.TrainId != child.TrainId
            || !IsValid(child, parent, state))
            return false;
        // The earlier row is found by conductor job id alone. If it is missing, the check passes
        // only when there is no earlier snapshot or it has no operations.
        if (previous?.Operations?.ConductorJobs.FirstOrDefault(row => row.ConductorJobId == child.ConductorJobId)
            is not { } old)
            return previous?.Operations is null;
        // The row may not move to another engineer job or train between snapshots.
        return old.EngineerJobId == child.EngineerJobId && old.TrainId == child.TrainId;
    }
}
