/*
 * Checks inspection ledger snapshots from the runtime before the UI keeps them, and checks that a
 * command's acknowledgement shows up in the returned ledger. IsValid checks session identity,
 * revision bounds, size limits and text. ValidWork then walks every work item and its events, then
 * the findings and protections, using id and sequence sets built during that walk.
 * MatchesAcknowledgement validates the result against its session and then defers to
 * MatchesLedger. MatchesLedger requires the ledger to sit exactly one revision past the command's
 * expected revision, with the targeted work's last event mirroring the command and, when a
 * previous snapshot is given, the older history preserved.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Validates authoritative inspection ledgers before UI retention.</summary>
public static class SimulationInspectionValidation
{
    /// <summary>
    /// Action names accepted for events and allowed actions; "read" is absent, so both match
    /// methods handle it before any event lookup.
    /// </summary>
    private static readonly string[] Actions = ["create","claim","release","protect","release-protection","focus","observe","record-resolution","reinspect","complete"];
    /// <summary>
    /// Equipment rows must be initialized, at most 512, each valid for formations, and unique by
    /// rolling stock id; two rows sharing an id give a distinct count of 1 against a length of 2,
    /// so the rows are rejected.
    /// </summary>
    private static bool Equipment(ImmutableArray<SimulationConductorEquipment> rows) => !rows.IsDefault && rows.Length <= 512 && rows.All(SimulationFormationValidation.ValidEquipment) && rows.Select(row => row.RollingStockId).Distinct().Count() == rows.Length;
    /// <summary>
    /// Null is accepted; any present text must pass the protocol's text check.
    /// </summary>
    private static bool OptionalText(string? text) => text is null || SimulationInspectionProtocol.ValidText(text);

    /// <summary>Whether this ledger extends the exclusive current session.</summary>
    public static bool IsValid(SimulationInspectionSnapshot value, SimulationSessionSnapshot session) =>
        IsValid(value, session.SessionId, session.Trains.Any(train => train.TrainId == value.TrainId), session.CompletedTick);

    /// <summary>Validates shape, identity, and event continuity.</summary>
    public static bool IsValid(SimulationInspectionSnapshot value, Guid sessionId, bool trainPresent, long? completedTick = null) =>
        value.SessionId == sessionId && trainPresent && value.Revision >= 1 && value.SavedRevision >= 0 && value.SavedRevision <= value.Revision && Equipment(value.Equipment) &&
        !value.Work.IsDefault && value.Work.Length <= 32 &&
        !value.Findings.IsDefault && value.Findings.Length <= 128 &&
        !value.Protections.IsDefault && value.Protections.Length <= 512 &&
        OptionalText(value.CreateReason) && OptionalText(value.MovementRefusal) && OptionalText(value.DepartureRefusal) &&
        ValidWork(value, sessionId, completedTick);

    /// <summary>
    /// Work items are walked first because the finding and protection checks below rely on the
    /// event sequences collected here and look up their owning work.
    /// </summary>
    private static bool ValidWork(SimulationInspectionSnapshot value, Guid sessionId, long? completedTick)
    {
        // These sets span all work items, so inspection ids, event ids and sequence numbers must
        // be unique across the whole ledger, not just within one work item.
        var inspectionIds = new HashSet<Guid>();
        var eventIds = new HashSet<Guid>();
        var sequences = new HashSet<long>();
        foreach (var work in value.Work)
        {
            // HashSet.Add returns false for a repeated inspection id, which rejects the ledger.
            if (work is null || work.InspectionId == Guid.Empty || !inspectionIds.Add(work.InspectionId) || work.TrainId == Guid.Empty ||
                work.Status is not ("checking" or "completed") || !Equipment(work.Equipment))
                return false;
            // Nullable ids may be null but never Guid.Empty. An assigned operator needs generation
            // 1 or more. FocusCarId and Focus must be both null or both set, and the focus car
            // must be a non-locomotive row of this work's equipment.
            if (work.AssignedOperatorId == Guid.Empty || work.LastAssignedOperatorId == Guid.Empty || work.AssignmentGeneration < 0 ||
                work.AssignedOperatorId is not null && work.AssignmentGeneration < 1 || work.FocusCarId == Guid.Empty ||
                work.FocusCarId is null != (work.Focus is null) || work.FocusCarId is Guid car && !work.Equipment.Any(row => row.RollingStockId == car && !row.IsLocomotive) ||
                work.Focus is not null && !SimulationInspectionProtocol.Focuses.Contains(work.Focus) || !OptionalText(work.Reason) ||
                work.AllowedActions.IsDefault || work.AllowedActions.Any(action => !Actions.Contains(action)) || work.AllowedActions.Distinct().Count() != work.AllowedActions.Length ||
                work.Events.IsDefault || work.Events.Length > 512)
                return false;

            // Starting at 0 forces the first sequence to be at least 1 and later ones to rise
            // strictly within this work item.
            var previous = 0L;
            foreach (var record in work.Events)
            {
                // Sequences must not exceed the ledger revision. The tick ceiling applies only to
                // events of the current session and only when completedTick is given; with
                // completedTick 100, a current-session event at tick 101 fails, while one from
                // another session passes.
                if (record is null || record.EventId == Guid.Empty || !eventIds.Add(record.EventId) || record.InspectionId != work.InspectionId ||
                    record.Sequence <= previous || record.Sequence > value.Revision || !sequences.Add(record.Sequence) || record.SessionId == Guid.Empty || record.Tick < 0 ||
                    (record.SessionId == sessionId && completedTick is long maximum && record.Tick > maximum) ||
                    record.OperatorId == Guid.Empty || record.AssignmentGeneration < 0 || !Actions.Contains(record.Kind) ||
                    record.CarId == Guid.Empty || record.FindingId == Guid.Empty || record.Focus is not null && !SimulationInspectionProtocol.Focuses.Contains(record.Focus) ||
                    record.Outcome is not (null or "clear" or "defect") || record.Severity is not null && !SimulationInspectionProtocol.Severities.Contains(record.Severity) || !OptionalText(record.Text))
                    return false;
                // Remember this sequence so the next event of the same work must exceed it.
                previous = record.Sequence;
            }
        }
        // Finding ids must be unique across the ledger.
        var findingIds = new HashSet<Guid>();
        foreach (var finding in value.Findings)
        {
            // A finding must belong to an existing work item and target a non-locomotive car in
            // that work's equipment. Its report sequence must be a known event. Each optional
            // report and its sequence must be set together, and that sequence must come after the
            // report; a report at 5 with a resolution at 5 is rejected.
            if (finding is null || finding.FindingId == Guid.Empty || !findingIds.Add(finding.FindingId) ||
                value.Work.FirstOrDefault(work => work.InspectionId == finding.InspectionId) is not { } by ||
                !by.Equipment.Any(car => car.RollingStockId == finding.RollingStockId && !car.IsLocomotive) ||
                !SimulationInspectionProtocol.Focuses.Contains(finding.Focus) || !SimulationInspectionProtocol.Severities.Contains(finding.Severity) || !SimulationInspectionProtocol.ValidText(finding.Report) ||
                finding.Status is not ("open" or "resolution-recorded" or "cleared") || !sequences.Contains(finding.ReportSequence) ||
                !OptionalText(finding.ResolutionReport) || !OptionalText(finding.ReinspectionReport) ||
                ((finding.ResolutionReport is null) != (finding.ResolutionSequence is null)) ||
                ((finding.ReinspectionReport is null) != (finding.ReinspectionSequence is null)) ||
                (finding.ResolutionSequence is { } cut && (!sequences.Contains(cut) || cut <= finding.ReportSequence)) ||
                (finding.ReinspectionSequence is { } done && (!sequences.Contains(done) || done <= finding.ReportSequence)))
                return false;
        }
        // Only one protection is allowed per inspection and owner pair; each must match a work
        // item on both inspection and train, list unique non-empty equipment ids, and point at a
        // known event sequence.
        var protectionKeys = new HashSet<(Guid Inspection, Guid Owner)>();
        return value.Protections.All(flag =>
            flag is not null && flag.OwnerOperatorId != Guid.Empty && protectionKeys.Add((flag.InspectionId, flag.OwnerOperatorId)) &&
            value.Work.Any(work => work.InspectionId == flag.InspectionId && work.TrainId == flag.TrainId) && !flag.EquipmentIds.IsDefaultOrEmpty && flag.EquipmentIds.Length <= 512 &&
            flag.EquipmentIds.All(id => id != Guid.Empty) && flag.EquipmentIds.Distinct().Count() == flag.EquipmentIds.Length && sequences.Contains(flag.AppliedSequence));
    }

    /// <summary>Verifies a live action or an idempotent replay has been applied.</summary>
    public static bool MatchesAcknowledgement(SimulationSessionResult result, SimulationInspectionCommand command, Guid? operatorId, SimulationInspectionSnapshot? previous = null)
    {
        // The returned session must be the command's session, and the ledger must be valid against
        // it, which also requires its train to be in that session.
        if (!SimulationInspectionProtocol.ValidCommand(command) || result.Session is not { } session || session.SessionId != command.SessionId ||
            result.Inspection is not { } value || !IsValid(value, session)) return false;
        // A read is acknowledged by a valid snapshot alone; every other action needs an operator
        // id and a matching ledger.
        return command.Action == "read" || operatorId is not null && MatchesLedger(value, command, operatorId, previous);
    }

    /// <summary>Verifies the operator-scoped current cycle, finding, or protection.</summary>
    public static bool MatchesLedger(SimulationInspectionSnapshot state, SimulationInspectionCommand command, Guid? operatorId, SimulationInspectionSnapshot? previous = null)
    {
        // Train and session must match the command before any per-action check.
        if (!SimulationInspectionProtocol.ValidCommand(command) || state.TrainId != command.TrainId || state.SessionId != command.SessionId) return false;
        // Reads change nothing, so there is no event to compare.
        if (command.Action == "read") return true;

        // Both stay null unless the revision conditions below hold, which makes the next check
        // fail.
        SimulationInspectionEvent? record = null;
        SimulationInspectionWork? changed = null;
        // Excluding long.MaxValue keeps ExpectedRevision + 1 from overflowing. With an expected
        // revision of 7, the ledger must be at revision 8, fully saved, and the targeted work's
        // last event is taken.
        if (command.ExpectedRevision != long.MaxValue && state.Revision == command.ExpectedRevision + 1 && state.SavedRevision == state.Revision &&
            (changed = state.Work.FirstOrDefault(work => work.InspectionId == command.InspectionId)) is not null &&
            changed.TrainId == command.TrainId && changed.Events.Length != 0) record = changed.Events[^1];
        // The last event must carry the ledger revision and mirror every command field. A claim's
        // event generation is the command's plus one, so a command at 2 needs an event at 3; other
        // actions use the command's generation, or 0 when it is null. With no operator id, the
        // operator check is skipped.
        if (record is null || changed is null || record.Sequence != state.Revision || record.SessionId != command.SessionId || record.Kind != command.Action ||
            (operatorId is Guid actor && record.OperatorId != actor) || record.AssignmentGeneration != (command.Action == "claim" ? command.AssignmentGeneration + 1 : command.AssignmentGeneration ?? 0) ||
            record.CarId != command.CarId || record.Focus != command.Focus || record.Outcome != command.Outcome || record.Severity != command.Severity || record.Text != command.Text ||
            record.FindingId != command.FindingId) return false;
        // Without a given operator, the event's own operator stands in for the actor checks below.
        var actor2 = operatorId ?? record.OperatorId;
        // A previous snapshot must sit at the expected revision. Work count grows by one only on
        // create. Every older work item must keep its equipment and event prefix and gain exactly
        // one event only if it is the targeted one. Findings other than the command's must still
        // be present.
        if (previous is not null && (previous.SessionId != state.SessionId || previous.TrainId != state.TrainId || previous.Revision != command.ExpectedRevision ||
            state.Work.Length != previous.Work.Length + (command.Action == "create" ? 1 : 0) ||
            previous.Work.Any(old => state.Work.FirstOrDefault(work => work.InspectionId == old.InspectionId) is not { } changedPrevious ||
                !changedPrevious.Equipment.SequenceEqual(old.Equipment) || !changedPrevious.Events.Take(old.Events.Length).SequenceEqual(old.Events) ||
                changedPrevious.Events.Length != old.Events.Length + (changedPrevious.InspectionId == command.InspectionId ? 1 : 0)) ||
            previous.Findings.Where(finding => finding.FindingId != command.FindingId).Any(old => !state.Findings.Contains(old))))
            return false;
        // Null when the command names no existing finding, which fails the finding-based actions.
        var finding = state.Findings.FirstOrDefault(row => row.FindingId == command.FindingId);
        // Per-action postconditions. A defect observation must leave an open finding reported at
        // this revision, while other observations need nothing more. A clear reinspection must
        // leave the finding cleared, and any other outcome must leave it not cleared. Unknown
        // actions fail.
        return command.Action switch
        {
            "create" => changed.Status == "checking" && changed.AssignedOperatorId is null && changed.AssignmentGeneration == 0 &&
                changed.Equipment.SequenceEqual(state.Equipment),
            "claim" => changed.AssignedOperatorId == actor2 && changed.AssignmentGeneration == command.AssignmentGeneration + 1,
            "release" => changed.AssignedOperatorId is null,
            "protect" => state.Protections.Any(flag => flag.InspectionId == changed.InspectionId && flag.OwnerOperatorId == actor2 &&
                flag.EquipmentIds.SequenceEqual(changed.Equipment.Select(car => car.RollingStockId)) && flag.AppliedSequence == state.Revision),
            "release-protection" => !state.Protections.Any(flag => flag.InspectionId == changed.InspectionId && flag.OwnerOperatorId == actor2),
            "focus" => changed.FocusCarId == command.CarId && changed.Focus == command.Focus,
            "observe" when command.Outcome == "defect" => finding is not null && finding.InspectionId == changed.InspectionId && finding.RollingStockId == command.CarId &&
                finding.Focus == command.Focus && finding.Severity == command.Severity && finding.Report == command.Text && finding.ReportSequence == state.Revision && finding.Status == "open",
            "observe" => true,
            "record-resolution" => finding is not null && finding.Status == "resolution-recorded" && finding.ResolutionReport == command.Text && finding.ResolutionSequence == state.Revision,
            "reinspect" => finding is not null && finding.ReinspectionReport == command.Text && finding.ReinspectionSequence == state.Revision && (command.Outcome == "clear" ? finding.Status == "cleared" : finding.Status != "cleared"),
            "complete" => changed.Status == "completed",
            _ => false,
        };
    }
}
