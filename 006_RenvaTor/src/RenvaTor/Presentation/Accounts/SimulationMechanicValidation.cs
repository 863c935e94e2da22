using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationMechanicValidation
{
    private static readonly string[] Actions =
    [
        "create", "claim", "release", "protect", "release-protection",
        "diagnose", "record-repair", "test", "release-to-service"
    ];

    private static bool Text(string? text) => text is null
        || SimulationMechanicProtocol.ValidText(text);

    /// <summary>
    /// A speed limit, when given, must be finite and within (0, 125].
    /// </summary>
    private static bool Speed(double? speed) => speed is null
        || (double.IsFinite(speed.Value) && speed.Value > 0 && speed.Value <= 125);

    public static bool IsValid(
        SimulationMechanicSnapshot value,
        SimulationSessionSnapshot session)
    {
        // The train must belong to the session and the snapshot is checked against its completed
        // tick.
        return IsValid(
            value,
            session.SessionId,
            session.Trains.Any(train => train.TrainId == value.TrainId),
            session.CompletedTick);
    }

    public static bool MatchesAcknowledgement(
        SimulationSessionResult result,
        SimulationMechanicCommand command,
        Guid? operatorId,
        SimulationMechanicSnapshot? previous = null)
    {
        if (!SimulationMechanicProtocol.ValidCommand(command)
            || result.Session is not { } session
            || session.SessionId != command.SessionId
            || result.Mechanic is not { } state
            || state.TrainId != command.TrainId
            || !IsValid(state, session))
            return false;
        // A read changes nothing, so no ledger entry or operator is required.
        if (command.Action == "read")
            return true;
        // Writes need a non-empty operator id, which also makes the ledger check compare the entry
        // author.
        return operatorId is { } identity
            && identity != Guid.Empty
            && MatchesLedger(state, command, operatorId, previous);
    }

    public static bool MatchesLedger(
        SimulationMechanicSnapshot state,
        SimulationMechanicCommand command,
        Guid? operatorId,
        SimulationMechanicSnapshot? previous = null)
    {
        if (!SimulationMechanicProtocol.ValidCommand(command)
            || state.TrainId != command.TrainId
            || state.SessionId != command.SessionId)
            return false;
        if (command.Action == "read")
            return true;
        // Revision must advance by exactly one from the expected value, e.g. expected 41 yields
        // 42; MaxValue is rejected first because adding one would overflow and wrap negative.
        if (command.ExpectedRevision == long.MaxValue
            || state.Revision != command.ExpectedRevision + 1
            || state.SavedRevision != state.Revision
            || state.Work.FirstOrDefault(work => work.WorkOrderId == command.WorkOrderId)
                is not { } current
            || current.Events.IsEmpty)
            return false;
        var entry = current.Events[^1];
        // The last event must be the entry this command appended, stamped with the new revision
        // and echoing every command field; a supplied operator must match its author.
        if (entry is null
            || entry.Revision != state.Revision
            || entry.SessionId != command.SessionId
            || operatorId is { } identity
            && entry.OperatorId != identity
            || entry.Kind != command.Action
            || entry.Text != command.Text
            || entry.Outcome != command.Outcome
            || entry.Serviceability != command.Serviceability
            || entry.MaximumSpeedMph != command.MaximumSpeedMph
            || entry.AssignmentGeneration !=
                (command.Action == "claim"
                    ? command.AssignmentGeneration + 1
                    : command.AssignmentGeneration ?? 0)
            || current.AssignmentGeneration != entry.AssignmentGeneration)
            return false;
        // Without an operator argument the entry's own author is used for the ownership checks
        // below.
        var actor = operatorId ?? entry.OperatorId;
        // When the exact prior durable row is supplied, the write is append-only.
        // Without it, callers must validate the prior row before invoking this helper.
        if (previous is not null
            && (previous.SessionId != state.SessionId
                || previous.TrainId != state.TrainId
                || previous.Revision != command.ExpectedRevision
                || state.Work.Length != previous.Work.Length
                    + (command.Action == "create" ? 1 : 0)
                || previous.Work.Any(old =>
                    state.Work.FirstOrDefault(work => work.WorkOrderId == old.WorkOrderId)
                        is not { } item
                    || old.LocomotiveId != item.LocomotiveId
                    || old.WorkKind != item.WorkKind
                    || old.SystemArea != item.SystemArea
                        || (old.WorkOrderId != current.WorkOrderId
                            ? !item.Events.SequenceEqual(old.Events)
                            : item.Events.Length != old.Events.Length + 1
                                || !item.Events.Take(old.Events.Length).SequenceEqual(old.Events)))))
            return false;
        // Each action is confirmed by the state it leaves behind; an unlisted action never
        // matches.
        return command.Action switch
        {
            "create" => current.LocomotiveId == command.LocomotiveId
                && current.WorkKind == command.WorkKind
                && current.SystemArea == command.SystemArea
                && current.Status == "reported",
            "claim" => current.AssignedOperatorId == actor,
            "release" => current.AssignedOperatorId is null,
            "protect" => state.Protections.Any(flag => flag.WorkOrderId == current.WorkOrderId
                && flag.LocomotiveId == current.LocomotiveId
                && flag.OwnerOperatorId == actor),
            "release-protection" => state.Protections
                .All(flag => flag.WorkOrderId != current.WorkOrderId),
            "diagnose" => current.Status == "diagnosed",
            "record-repair" => current.Status == "repair-recorded",
            "test" => current.Status == $"test-{command.Outcome}",
            "release-to-service" => current.Status == "released",
            _ => false
        };
    }
}
