/*
 * Checks the station records inside a conductor job's passenger state while an operating session
 * is read. It does so by replaying each station's event log and comparing the replayed stage,
 * operator, generation and report with the stored fields. ValidateStations first applies list-wide
 * rules, then per-station and per-event rules, using StationReportMatches and SameStationReport.
 * StationPassengerCapacity separately tests seat load at each stop for a given set of group
 * counts. The ticket-book methods check JSON property layout by handing each object to Shape with
 * its expected names. Every broken rule throws the exception returned by Invalid.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Returns normally only when every station passes; any broken rule throws Invalid(). The
    /// engineer job must be present in state.Jobs exactly once, because Single throws otherwise.
    /// </summary>
    private static void ValidateStations(
        OrganizationOperatingSessionState state,
        OrganizationConductorJobState conductor)
    {
        var passenger = conductor.Passenger;
        var stations = passenger.Stations;
        var engine = state.Jobs.Single(job => job.JobId == conductor.EngineerJobId);
        // List-wide rules: a default array is rejected, as are more than 16 stations and any
        // LegIndex below -1. States with SchemaVersion below 9 must carry no stations.
        // StationJobId and LegIndex must each be unique across the list; two stations at LegIndex
        // 3 give a distinct count of 1 against a length of 2, so the call throws.
        if (stations.IsDefault
            || stations.Length > 16
            || stations.Any(station => station.LegIndex < -1
                || (station.StationJobId == Guid.Empty
                    && (station.LegIndex == -1
                        || station.Stage is not ("preparing" or "ready" or "accepted")
                        || station.AssignmentGeneration == 0
                        || station.Events.IsDefaultOrEmpty
                        || station.Events.Length is < 2 or > 32
                        || station.Events[0].Kind != "created"
                        || station.Events[0].AssignmentGeneration != 0
                        || station.Events.Skip(1).All(entry
                            => entry.Kind != "reported"
                                || entry.Report is null))))
                || (state.SchemaVersion < 9 && !stations.IsEmpty)
                || stations.Select(station => station.StationJobId).Distinct().Count() != stations.Length
                || stations.Select(station => station.LegIndex).Distinct().Count() != stations.Length)
        {
            throw Invalid();
        }

        foreach (var station in stations)
        {
            // Per-station rules: the id must be non-empty and must not equal any job or conductor
            // job id. The leg and role must form a valid protocol plan, and the leg must lie below
            // the engine's LegCount. Some group must board or alight at that leg.
            // AssignmentGeneration must lie in 0 to long.MaxValue - 1, and the log must hold 1 to
            // 32 events.
            if (station.StationJobId == Guid.Empty
                || state.Jobs.Any(job => job.JobId == station.StationJobId)
                || state.ConductorJobs.Any(job => job.ConductorJobId == station.StationJobId)
                || !SimulationStationPassengerProtocol.ValidPlan(new(
                    station.LegIndex,
                    station.Role))
                || station.LegIndex >= engine.LegCount
                || !passenger.Groups.Any(progress
                    => progress.Group.BoardLegIndex == station.LegIndex
                        || progress.Group.AlightLegIndex == station.LegIndex)
                || station.Stage is not ("preparing" or "ready" or "accepted")
                || station.AssignmentGeneration is < 0 or long.MaxValue
                || station.Events.IsDefaultOrEmpty
                || station.Events.Length > 32)
            {
                throw Invalid();
            }
            // Replay state begins at stage "preparing", with no operator, generation 0 and no
            // report. The loop below changes these values, and they are finally compared with the
            // stored fields.
            var stage = "preparing";
            Guid? activeOperator = null;
            long activeGeneration = 0;
            var hasActive = false;
            SimulationStationPassengerReport? right = null;
            long? report = null;
            long? accepted = null;
            // Each event is paired with its position, so Sequence must equal index + 1: the first
            // event is 1, the second 2, and so on.
            foreach (var step in station.Events.Select((entry, index) => (entry, index)))
            {
                var entry = step.entry;
                // Only the first event may be "created". No event may follow an acceptance. Report
                // may be set only on "reported" events, and AcceptedReportSequence only on
                // "accepted" events.
                if (entry is null
                    || entry.Sequence != step.index + 1
                    || entry.SessionId == Guid.Empty
                    || entry.OperatorId == Guid.Empty
                    || entry.Tick < 0
                    || entry.AssignmentGeneration < 0
                    || entry.AssignmentGeneration > station.AssignmentGeneration
                    || stage == "accepted"
                    || (entry.Kind == "created") != (step.index == 0)
                    || (entry.Kind != "reported" && entry.Report is not null)
                    || (entry.Kind != "accepted" && entry.AcceptedReportSequence is not null))
                {
                    throw Invalid();
                }
                switch (entry.Kind)
                {
                    case "created":
                        if (entry.AssignmentGeneration != 0)
                        {
                            throw Invalid();
                        }
                        break;
                    case "claimed":
                        // Each claim must raise the generation by exactly one, even after a
                        // release: claims at 1 then 2 are valid, 1 then 3 are not. A claim is
                        // taken whether or not an assignment is already active.
                        if (entry.AssignmentGeneration != activeGeneration + 1)
                        {
                            throw Invalid();
                        }
                        activeOperator = entry.OperatorId;
                        activeGeneration = entry.AssignmentGeneration;
                        hasActive = true;
                        break;
                    case "reported":
                        // A report needs an active assignment by the same operator and generation.
                        // Its groups must match the groups boarding at this leg.
                        if (!hasActive
                            || entry.OperatorId != activeOperator
                            || entry.AssignmentGeneration != activeGeneration
                            || !StationReportMatches(passenger, station.LegIndex, entry.Report!))
                        {
                            throw Invalid();
                        }
                        // A later report replaces an earlier one, so the latest report's sequence
                        // is the one an acceptance must cite.
                        right = entry.Report;
                        report = entry.Sequence;
                        stage = "ready";
                        break;
                    case "released":
                        if (!hasActive
                            || entry.OperatorId != activeOperator
                            || entry.AssignmentGeneration != activeGeneration)
                        {
                            throw Invalid();
                        }
                        // Release clears only the active flag. activeOperator and activeGeneration
                        // keep the last claim, and those values are checked against
                        // LastAssignedOperatorId and AssignmentGeneration.
                        hasActive = false;
                        break;
                    case "accepted":
                        // Acceptance needs stage "ready", a report, and the last claimed
                        // generation; it does not need an active assignment. It must cite the
                        // latest report's sequence, and exactly one conductor event must share
                        // this event's sequence.
                        if (stage != "ready"
                            || right is null
                            || entry.AssignmentGeneration != activeGeneration
                            || entry.AcceptedReportSequence != report
                            || conductor.Events.Count(record => record.Sequence == entry.Sequence) != 1)
                        {
                            throw Invalid();
                        }
                        accepted = report;
                        stage = "accepted";
                        hasActive = false;
                        break;
                    default:
                        throw Invalid();
                }
            }
            // Replayed values must equal the stored ones. Exactly one conductor event must carry
            // the accepted report sequence when the stage is accepted, and none otherwise. A
            // station that is not yet accepted must not have its leg cleared or any boarding group
            // onboard or alighted. The engine must not be past that leg: leg -1 needs
            // ConductorOrigin(engine), and other legs need ObjectiveOccurrence at most LegIndex.
            if (stage != station.Stage
                || activeOperator != station.LastAssignedOperatorId
                || activeGeneration != station.AssignmentGeneration
                || report != station.ReportSequence
                || accepted != station.AcceptedReportSequence
                || !SameStationReport(right, station.Report)
                || conductor.Events.Count(record => record.Sequence == station.AcceptedReportSequence) != (stage == "accepted" ? 1 : 0)
                || (stage != "accepted"
                    && (passenger.ClearedStops.Contains(station.LegIndex)
                        || passenger.Groups.Where(progress => progress.Group.BoardLegIndex == station.LegIndex)
                            .Any(progress => progress.Status is "onboard" or "alighted")
                        || (station.LegIndex == -1
                            ? !ConductorOrigin(engine)
                            : engine.Movement.ObjectiveOccurrence > station.LegIndex))))
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// True when the protocol accepts the report and its group ids form exactly the set of groups
    /// boarding at stop. If groups A and B board at stop 2, a report naming only A fails; duplicate
    /// ids in the report collapse under SetEquals.
    /// </summary>
    private static bool StationReportMatches(
        OrganizationConductorPassengerState passenger,
        int stop,
        SimulationStationPassengerReport report)
        => SimulationStationPassengerProtocol.ValidReport(report)
            && passenger.Groups
                .Where(progress => progress.Group.BoardLegIndex == stop)
                .Select(progress => progress.Group.GroupId)
                .ToHashSet()
                .SetEquals(report.Groups.Select(group => group.GroupId));

    /// <summary>
    /// Two nulls match, and a null paired with a non-null does not. Otherwise the second report
    /// needs a non-default Groups array whose elements equal the first's in order.
    /// </summary>
    private static bool SameStationReport(
        SimulationStationPassengerReport? first,
        SimulationStationPassengerReport? second)
        => first is null
            ? second is null
            : second is { Groups.IsDefault: false } && first.Groups.SequenceEqual(second.Groups);

    /// <summary>
    /// Returns false if any group lacks a count or has a count outside 0 to 10000; counts for
    /// unknown groups are ignored. The stops tested are fromStop plus every board or alight leg at
    /// or after it. A group is aboard at a stop when it boards at or before it and alights after
    /// it. With 40 seats, A (30, legs 0 to 3) and B (15, legs 2 to 5) load 45 at stop 2, so the
    /// method returns false.
    /// </summary>
    internal static bool StationPassengerCapacity(
        OrganizationConductorPassengerState passenger,
        IReadOnlyDictionary<Guid, int> counts,
        int fromStop)
    {
        var seats = passenger.Capacity.Sum(row => row.Seats);
        if (passenger.Groups.Any(progress
            => !counts.TryGetValue(progress.Group.GroupId, out var count)
                || count is < 0 or > 10000))
        {
            return false;
        }
        foreach (var stop in passenger.Groups
            .SelectMany(progress => new[]
            {
                progress.Group.BoardLegIndex,
                progress.Group.AlightLegIndex
            })
            .Append(fromStop)
            .Where(stop => stop >= fromStop)
            .Distinct())
        {
            if (passenger.Groups
                .Where(progress => progress.Group.BoardLegIndex <= stop
                    && progress.Group.AlightLegIndex > stop)
                .Sum(progress => counts[progress.Group.GroupId]) > seats)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// A missing ticketBooks property is accepted as is, and a non-array value throws Invalid(). If
    /// tickets or events is not an array, EnumerateArray throws InvalidOperationException rather
    /// than the Invalid exception.
    /// </summary>
    private static void TicketBookShape(JsonElement passenger)
    {
        if (!passenger.TryGetProperty("ticketBooks", out var books))
        {
            return;
        }
        if (books.ValueKind != JsonValueKind.Array)
        {
            throw Invalid();
        }
        foreach (var book in books.EnumerateArray())
        {
            Shape(
                book,
                "ticketBookId",
                "stationJobId",
                "acceptedReportSequence",
                "legIndex",
                "tariff",
                "groupIds",
                "stage",
                "lastAssignedOperatorId",
                "assignmentGeneration",
                "tickets",
                "reconciliation",
                "events");
            Shape(
                book.GetProperty("tariff"),
                "farePerPerson",
                "currency",
                "nominalYear",
                "fareBasis");
            foreach (var ticket in book.GetProperty("tickets").EnumerateArray())
            {
                TicketShape(ticket);
            }
            TicketReconciliationShape(book.GetProperty("reconciliation"));
            foreach (var entry in book.GetProperty("events").EnumerateArray())
            {
                Shape(
                    entry,
                    "sequence",
                    "sessionId",
                    "tick",
                    "kind",
                    "operatorId",
                    "assignmentGeneration",
                    "ticket",
                    "reconciliation");
                // An event's ticket may be JSON null; only a non-null ticket is shape-checked.
                if (entry.GetProperty("ticket").ValueKind is not JsonValueKind.Null)
                {
                    TicketShape(entry.GetProperty("ticket"));
                }
                TicketReconciliationShape(entry.GetProperty("reconciliation"));
            }
        }
    }

    /// <summary>
    /// The property list for one ticket, shared by a book's tickets and by event tickets, so both
    /// keep one layout.
    /// </summary>
    private static void TicketShape(JsonElement ticket) => Shape(
        ticket,
        "ticketId",
        "groupId",
        "count",
        "boardLegIndex",
        "alightLegIndex",
        "totalFare",
        "collectionEvidence",
        "validated");

    /// <summary>
    /// A null reconciliation is allowed; any other value must have the reportedTotal and note
    /// layout.
    /// </summary>
    private static void TicketReconciliationShape(JsonElement value)
    {
        if (value.ValueKind is not JsonValueKind.Null)
        {
            Shape(value, "reportedTotal", "note");
        }
    }
}
