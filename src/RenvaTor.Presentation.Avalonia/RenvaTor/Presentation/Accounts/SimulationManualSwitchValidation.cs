/*
 * Checks manual switch dispatch snapshots for internal consistency, and decides whether a session
 * snapshot acknowledges a submitted manual switch report. IsValid checks every turnout row; when a
 * manual switch block is present it also checks that block's requests and reports, comparing
 * turnout identities through SamePoint. MatchesAcknowledgement needs a valid command and a valid,
 * newer dispatch. The dispatch's last report must equal the command's intent, and its turnout must
 * be confirmed at the commanded position. Given a previous snapshot, it also requires exactly one
 * appended report and old requests kept with only allowed state moves.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Linq;

namespace RenvaTor.Presentation.Accounts;
public static class SimulationManualSwitchValidation
{
    /// <summary>
    /// If either identity is invalid the result is false, because the left key is then null or
    /// differs from a null right key.
    /// </summary>
    internal static bool SamePoint(string? left, string? right)
    { var a = PointKey(left); return a != null && a == PointKey(right); }
    /// <summary>
    /// Rejected identities give null. Otherwise a trailing "/2" is removed, the GUID is written in
    /// hyphenated "D" form and the suffix is added back, so GUID texts that differ only in format
    /// give the same key.
    /// </summary>
    private static string? PointKey(string? value)
    {
        if (!UserAccountHttpTransport.ValidDispatchIdentity(value, true)) return null;
        return value!.EndsWith("/2", StringComparison.Ordinal)
            ? Guid.Parse(value[..^2]).ToString("D") + "/2" : Guid.Parse(value).ToString("D");
    }
    /// <summary>
    /// Null is allowed because accepted reports carry no reason; otherwise the text must be 1 to
    /// 512 characters, not all whitespace, and free of control characters.
    /// </summary>
    private static bool Reason(string? value) => value is null || value.Length is > 0 and <= 512
        && !string.IsNullOrWhiteSpace(value) && !value.Any(char.IsControl);
    /// <summary>
    /// A Dispatcher carries no job or generation. Field roles need a non-empty job and a generation
    /// strictly between 0 and long.MaxValue. Null or unknown roles fail.
    /// </summary>
    private static bool Role(string? role, Guid? job, long? generation) => role switch
    {
        "Dispatcher" => job == null && generation == null,
        "Engineer" or "Conductor" or "Brakeman" or "Switchman" =>
            job is { } value && value != Guid.Empty && generation is > 0L and < long.MaxValue,
        _ => false
    };
    /// <summary>
    /// Evidence is required, at most 240 characters and already trimmed. Surrogates are rejected,
    /// so characters outside the Basic Multilingual Plane fail.
    /// </summary>
    private static bool Evidence(string? value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 240
        && value == value.Trim() && !value.Any(c => char.IsControl(c) || char.IsSurrogate(c));

    public static bool IsValid(SimulationDispatchSnapshot dispatch, SimulationSessionSnapshot session)
    {
        // Default arrays are rejected before they are enumerated.
        if (dispatch.Turnouts.IsDefault || dispatch.Turnouts.Any(row => row is null)) return false;
        foreach (var row in dispatch.Turnouts)
        {
            // Control type and ownership must be both set or both null. A Manual turnout cannot be
            // settable, and a confirmed row needs a control type and a known position.
            if (row.ControlType is not (null or "Manual" or "Powered") ||
                row.Ownership is not (null or "Dispatcher" or "Local") ||
                row.ControlType == null != (row.Ownership == null) ||
                row.ControlType == "Manual" && row.CanSet ||
                row.Confirmed && (row.ControlType == null || row.Position == "Unknown")) return false;
        }
        var work = dispatch.ManualSwitches;
        // Without a manual switch block, only the turnout row rules apply.
        if (work == null) return true;
        // With a block present, every turnout must be classified and request ids must be unique.
        // There can be at most 128 requests and 256 reports.
        if (dispatch.Turnouts.Any(row => row.ControlType == null || row.Ownership == null) ||
            work.Requests.IsDefault || work.Requests.Length > 128 || work.Requests.Any(row => row == null) ||
            work.Requests.Select(row => row.RequestId).Distinct().Count() != work.Requests.Length ||
            work.Reports.IsDefault || work.Reports.Length > 256 || work.Reports.Any(row => row == null)) return false;
        foreach (var request in work.Requests)
        {
            // A route is optional, but when given it must be non-empty and listed in Routes. Times
            // must be UTC, and the deadline must come after creation. Only Pending or TimedOut
            // requests must belong to the current session.
            if (request.SessionId == Guid.Empty || request.RequestId == Guid.Empty || request.DirectedBy == Guid.Empty ||
                request.Position is not ("Normal" or "Reverse") ||
                request.RouteId == Guid.Empty ||
                request.RouteId is { } route && dispatch.Routes.All(row => row.RouteId != route) ||
                !dispatch.Turnouts.Any(row => row.ControlType == "Manual" && SamePoint(row.TurnoutId, request.TurnoutId)) ||
                request.CreatedAt.Offset != TimeSpan.Zero || request.Deadline.Offset != TimeSpan.Zero || request.Deadline <= request.CreatedAt ||
                request.State is not ("Pending" or "TimedOut" or "Attested" or "Cancelled") ||
                (request.SessionId != session.SessionId && request.State is "Pending" or "TimedOut")) return false;
            if (!CoherentAutomationDirection(request)) return false;
        }
        // Reports are numbered from 1 in array order, so the third report needs Sequence 3.
        foreach (var (report, index) in work.Reports.Select((report, index) => (report, index)))
        {
            // Null when the report names no request or no request has that id.
            var request = report.RequestId is { } id ? work.Requests.FirstOrDefault(row => row.RequestId == id) : null;
            // A rejected report needs a reason, and an accepted one must have none and target a
            // Manual turnout. A directed report must match its request's turnout and position. An
            // accepted report that names a request must be directed.
            if (report.Sequence != index + 1 || report.SessionId == Guid.Empty || report.OperatorId == Guid.Empty ||
                report.At.Offset != TimeSpan.Zero || !Role(report.Role, report.JobId, report.AssignmentGeneration) || !Evidence(report.Evidence) ||
                report.RequestId == Guid.Empty ||
                !UserAccountHttpTransport.ValidDispatchIdentity(report.TurnoutId, turnout: true) ||
                report.Position is not ("Normal" or "Reverse") ||
                !Reason(report.Reason) || !report.Accepted && report.Reason == null || report.Accepted && report.Reason != null ||
                report.Accepted && !dispatch.Turnouts.Any(row => row.ControlType == "Manual" && SamePoint(row.TurnoutId, report.TurnoutId)) ||
                report.Directed && (request is null || !SamePoint(report.TurnoutId, request.TurnoutId) || report.Position != request.Position) ||
                report.Accepted && report.RequestId is not null && !report.Directed)
                return false;
        }
        return true;
    }
    public static bool MatchesAcknowledgement(SimulationSessionSnapshot state,
        SimulationDispatchCommand command, Guid? operatorId, SimulationDispatchSnapshot previous = null)
    {
        // The expected revision must lie in 1 to long.MaxValue - 1, and the snapshot revision must
        // be larger: an expected revision of 5 needs revision 6 or more.
        if (command.SessionId == Guid.Empty || command.ExpectedRevision < 1 || command.ExpectedRevision == long.MaxValue ||
            !SimulationManualSwitchProtocol.Valid(command) || operatorId is not { } actor || actor == Guid.Empty ||
            state.SessionId != command.SessionId || state.SavedStateRevision <= 0 || state.Dispatch is not { } dispatch ||
            dispatch.ManualSwitches is not { } work || dispatch.Revision <= command.ExpectedRevision ||
            work.Reports.IsDefaultOrEmpty || !IsValid(dispatch, state)) return false;

        var intent = command.ManualReport;
        // Only the latest report is compared with the command.
        var report = work.Reports[^1];
        if (!report.Accepted || report.SessionId != command.SessionId ||
            report.OperatorId != actor || report.Role != intent.Role ||
            report.JobId != intent.JobId || report.AssignmentGeneration != intent.AssignmentGeneration ||
            !SamePoint(report.TurnoutId, command.ResourceId) || report.Position != command.Position ||
            report.RequestId != intent.RequestId ||
            report.Evidence != intent.Evidence || !dispatch.Turnouts.Any(row => row.ControlType == "Manual" &&
            SamePoint(row.TurnoutId, command.ResourceId) && row.Position == command.Position && row.Confirmed) ||
            !CurrentRole(state, intent, actor)) return false;
        var before = previous?.ManualSwitches;
        // With no previous snapshot the check passes. If the previous snapshot had no block, the
        // new report must be the first.
        if (before == null) return previous == null || work.Reports.Length == 1;
        // The old reports must form an exact prefix with one report added. Each old request must
        // reappear with identical fields. Its state may stay the same or move from Pending or
        // TimedOut to TimedOut or Cancelled; it may move to Attested only when the intent names
        // that request.
        if (work.Reports.Length != before.Reports.Length + 1 || !work.Reports.Take(before.Reports.Length)
            .SequenceEqual(before.Reports) || work.Requests.Length < before.Requests.Length || !before.Requests.All(old =>
            work.Requests.Any(current => current.RequestId == old.RequestId && current.SessionId == old.SessionId &&
                current.TurnoutId == old.TurnoutId && current.Position == old.Position && current.RouteId == old.RouteId &&
                current.DirectedBy == old.DirectedBy && current.SourceKind == old.SourceKind && current.RuleId == old.RuleId &&
                current.ClaimKey == old.ClaimKey &&
                current.CreatedAt == old.CreatedAt && current.Deadline == old.Deadline &&
                (old.State == current.State || ((old.State is "Pending" or "TimedOut") &&
                (current.State is "TimedOut" or "Cancelled" || (old.RequestId == intent.RequestId && current.State == "Attested"))))))) return false;
        return true;
    }
    /// <summary>
    /// Dispatcher always passes. Engineer is checked in Jobs and Conductor in ConductorJobs. Other
    /// roles match ground work on an open conductor job whose role equals the intent's. Completed
    /// or cancelled stages never count.
    /// </summary>
    private static bool CurrentRole(SimulationSessionSnapshot state, SimulationManualSwitchReportIntent intent, Guid actor)
    {
        if (intent.Role == "Dispatcher") return true;
        var operations = state.Operations;
        // Without operations data, no field role can be confirmed.
        if (operations == null) return false;
        if (intent.Role == "Engineer")
            return operations.Jobs.Any(row => row.JobId == intent.JobId && row.AssignedOperatorId == actor &&
                row.AssignmentGeneration == intent.AssignmentGeneration && row.Stage is not ("completed" or "cancelled"));
        if (intent.Role == "Conductor")
            return operations.ConductorJobs.Any(row => row.ConductorJobId == intent.JobId &&
                row.AssignedOperatorId == actor && row.AssignmentGeneration == intent.AssignmentGeneration &&
                row.Stage is not ("completed" or "cancelled"));
        return operations.ConductorJobs.Any(row => row.Stage is not ("completed" or "cancelled") && row.GroundWork is { } work &&
            work.GroundJobId == intent.JobId && work.Role == intent.Role && work.AssignedOperatorId == actor &&
            work.AssignmentGeneration == intent.AssignmentGeneration);
    }
    private static bool CoherentAutomationDirection(SimulationManualSwitchRequest request)
    {
        // A request with all three automation fields null is directed by hand.
        if (request.SourceKind is null && request.RuleId is null && request.ClaimKey is null) return true;
        // Otherwise it must be an Automation request whose rule id equals DirectedBy, with a valid
        // claim key and a non-empty route.
        return request.SourceKind == "Automation" && request.RuleId is { } rule && rule != Guid.Empty &&
            rule == request.DirectedBy && UserAccountHttpTransport.ValidAutomationClaimKey(request.ClaimKey) &&
            request.RouteId is { } route && route != Guid.Empty;
    }
}
