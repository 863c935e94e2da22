/*
 * Checks mechanic work-order snapshots and the acknowledgements that answer mechanic commands,
 * returning true only when every rule holds. IsValid checks the structure of one snapshot against
 * its session. MatchesAcknowledgement first checks a session result with IsValid, then hands every
 * non-read command to MatchesLedger. MatchesLedger proves that the snapshot records exactly that
 * command as the newest event, one revision past the expected one. When the previous snapshot is
 * supplied, it also checks that nothing else changed.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationMechanicValidation
{
    /// <summary>
    /// Event kinds and allowed actions must come from this list; "read" is absent, so a read can
    /// never appear as a recorded event.
    /// </summary>
    private static readonly string[] Actions =
    [
        "create", "claim", "release", "protect", "release-protection",
        "diagnose", "record-repair", "test", "release-to-service"
    ];

    /// <summary>
    /// A missing text passes; any present text must satisfy the protocol's own text rule.
    /// </summary>
    private static bool Text(string? text) => text is null
        || SimulationMechanicProtocol.ValidText(text);

    /// <summary>
    /// A missing limit passes; otherwise only finite values in (0, 125] pass, so 125 passes while
    /// 0, NaN and infinity fail.
    /// </summary>
    private static bool Speed(double? speed) => speed is null
        || (double.IsFinite(speed.Value) && speed.Value > 0 && speed.Value <= 125);

    public static bool IsValid(
        SimulationMechanicSnapshot value,
        SimulationSessionSnapshot session)
    {
        // The train counts as present only when the session's train list holds the snapshot's
        // train id, and the session's completed tick bounds the event ticks.
        return IsValid(
            value,
            session.SessionId,
            session.Trains.Any(train => train.TrainId == value.TrainId),
            session.CompletedTick);
    }

    /// <summary>
    /// A mechanic snapshot of one session and train: revisions saved no later than made, no default
    /// lists, unique equipment, work orders with unique ids, a consistent assignment, known actions
    /// and events stamped no later than the snapshot's revision (and, for this session, its
    /// completed tick when known); conditions and protections name a locomotive. A train the
    /// session no longer holds may carry no creatable work.
    /// </summary>
    public static bool IsValid(
        SimulationMechanicSnapshot value,
        Guid sessionId,
        bool trainPresent,
        long? completedTick = null)
    {
        // Because && binds tighter than ||, the last clause rejects only a snapshot that can still
        // create work for an absent train.
        if (value is null || value.SessionId != sessionId || sessionId == Guid.Empty || value.TrainId == Guid.Empty ||
            value.Revision < 0 || value.SavedRevision < 0 || value.SavedRevision > value.Revision ||
            value.Equipment.IsDefault || value.Work.IsDefault || value.Conditions.IsDefault || value.Protections.IsDefault ||
            !Speed(value.MaximumSpeedMph) || !trainPresent && value.CanCreate)
            return false;
        // Equipment ids are unique exactly when the set of ids is as large as the list; for
        // example, two cars sharing one id give a set of 1 against a length of 2.
        var locomotives = value.Equipment.Where(car => car is not null).Select(car => car.RollingStockId).ToHashSet();
        if (value.Equipment.Any(car => car is null || car.RollingStockId == Guid.Empty) ||
            locomotives.Count != value.Equipment.Length)
            return false;
        // The ledger is the layout's: rows on engines outside this train come too, with no actions.
        return value.Work.All(work => work is not null && work.WorkOrderId != Guid.Empty &&
                work.LocomotiveId != Guid.Empty && !string.IsNullOrEmpty(work.Status) &&
                work.AssignedOperatorId != Guid.Empty && work.AssignmentGeneration >= 0 &&
                (work.AssignedOperatorId is null || work.AssignmentGeneration > 0) &&
                !work.AllowedActions.IsDefault && work.AllowedActions.All(action => Actions.Contains(action)) &&
                !work.Events.IsDefault && work.Events.All(entry => entry is not null &&
                    entry.WorkOrderId == work.WorkOrderId && entry.Revision > 0 && entry.Revision <= value.Revision &&
                    entry.SessionId != Guid.Empty && entry.OperatorId != Guid.Empty && entry.Tick >= 0 &&
                    (entry.SessionId != sessionId || completedTick is not { } tick || entry.Tick <= tick) &&
                    entry.AssignmentGeneration >= 0 && entry.AssignmentGeneration <= work.AssignmentGeneration &&
                    Actions.Contains(entry.Kind) && Text(entry.Text) && Speed(entry.MaximumSpeedMph))) &&
            value.Work.Select(work => work.WorkOrderId).Distinct().Count() == value.Work.Length &&
            value.Conditions.All(row => row is not null && row.LocomotiveId != Guid.Empty &&
                !string.IsNullOrEmpty(row.Status) && Speed(row.MaximumSpeedMph)) &&
            value.Protections.All(row => row is not null && row.LocomotiveId != Guid.Empty &&
                row.OwnerOperatorId != Guid.Empty && value.Work.Any(work => work.WorkOrderId == row.WorkOrderId));
    }

    /// <summary>
    /// A read succeeds on a valid session result alone; any other action also needs a non-empty
    /// operator id and a ledger match.
    /// </summary>
    public static bool MatchesAcknowledgement(
        SimulationSessionResult result,
        SimulationMechanicCommand command,
        Guid? operatorId,
        SimulationMechanicSnapshot? previous = null)
    {
        // The mechanic state must belong to the command's session and train and pass full
        // validation before anything about the command is checked.
        if (!SimulationMechanicProtocol.ValidCommand(command)
            || result.Session is not { } session
            || session.SessionId != command.SessionId
            || result.Mechanic is not { } state
            || state.TrainId != command.TrainId
            || !IsValid(state, session))
            return false;
        if (command.Action == "read")
            return true;
        return operatorId is { } identity
            && identity != Guid.Empty
            && MatchesLedger(state, command, operatorId, previous);
    }

    /// <summary>
    /// The operator id is optional here: when it is null, the recorded operator of the newest event
    /// becomes the actor.
    /// </summary>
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
        // The long.MaxValue guard keeps ExpectedRevision + 1 from overflowing. For example, an
        // expected revision of 4 requires a state revision of 5, fully saved, plus an order that
        // has events.
        if (command.ExpectedRevision == long.MaxValue
            || state.Revision != command.ExpectedRevision + 1
            || state.SavedRevision != state.Revision
            || state.Work.FirstOrDefault(work => work.WorkOrderId == command.WorkOrderId)
                is not { } current
            || current.Events.IsEmpty)
            return false;
        // The newest event on the targeted order must be the write being acknowledged.
        var entry = current.Events[^1];
        // The event's generation must match the command: a claim with generation 2 must record 3,
        // while other actions record the command's value, or 0 when it is null. A claim sent with
        // no generation therefore never matches.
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
        // The actor is the caller's operator when given, otherwise the event's own operator, and
        // it is used for the claim and protect checks.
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
        // Each action must leave its visible effect: for example, a test with outcome "pass"
        // requires the status "test-pass", and release-protection requires that no protection
        // remains on the order.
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
