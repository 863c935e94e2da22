/*
 * Checks rule-notification snapshots and triage results for internal consistency before they are
 * accepted. Valid sets structural limits on a snapshot and its occurrence and triage rows.
 * MatchesScope and ForActor build on Valid to tie a snapshot to given mount, organization, layout
 * and session identifiers or to one operator. Matches combines these with checks that a triage
 * result's receipt echoes the request and shows up among the returned triage rows. Private helpers
 * check single occurrences, their JSON parameter objects, bounded text and UTC timestamps.
 */
using System;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Presentation.Accounts;
public static class RuleNotificationValidation
{
    public static bool Valid(RuleNotificationSnapshot? value)
    {
        // A missing snapshot counts as valid, so every public check here lets null through unless
        // it adds its own null test.
        if (value is null) return true;
        // Saved counters may lag behind live ones but never exceed them, so Revision 5 with
        // SavedRevision 6 fails. Duplicate occurrence ids or sequences are caught by comparing the
        // distinct count with the array length.
        if (value.MountId == Guid.Empty || value.OrganizationId == Guid.Empty ||
            value.LayoutId == Guid.Empty || value.ObservationVersion < 0 ||
            value.SavedObservationVersion < 0 ||
            value.SavedObservationVersion > value.ObservationVersion ||
            value.SessionId == Guid.Empty ||
            value.Revision < 0 || value.SavedRevision < 0 ||
            value.SavedRevision > value.Revision ||
            value.Occurrences.IsDefault || value.Triage.IsDefault ||
            value.Occurrences.Length > 64 ||
            value.Triage.Length > 256 ||
            (value.EvaluationReason is not null && !Text(value.EvaluationReason, 256)) ||
            (value.PersistenceReason is not null && !Text(value.PersistenceReason, 256)) ||
            value.Occurrences.Any(row => !ValidOccurrence(row)) ||
            value.Occurrences.Select(row => row.Id).Distinct().Count() != value.Occurrences.Length ||
            value.Occurrences.Select(row => row.Sequence).Distinct().Count() != value.Occurrences.Length)
            return false;
        // Each triage row must belong to the snapshot's session and name an occurrence present in
        // this same snapshot. An empty Triage passes All, and its distinct-sequence check then
        // holds trivially.
        if (value.Triage.All(row => row is not null && row.SessionId == value.SessionId &&
                row.OperatorId != Guid.Empty && row.Sequence > 0 && Utc(row.AtUtc) &&
                row.Action is "acknowledge" or "dismiss" &&
                value.Occurrences.Any(occurrence => occurrence.Id == row.OccurrenceId)))
            return value.Triage.Select(row => row.Sequence).Distinct().Count() == value.Triage.Length;
        // Reached when any triage row fails.
        return false;
    }
    /// <summary>
    /// A null snapshot is in scope for any identifiers. Otherwise the snapshot must be valid and
    /// all four identifiers must be equal.
    /// </summary>
    public static bool MatchesScope(RuleNotificationSnapshot? value, Guid mount, Guid organization,
        Guid layout, Guid session) =>
        value is null || (Valid(value) && value.MountId == mount &&
            value.OrganizationId == organization && value.LayoutId == layout &&
            value.SessionId == session);

    /// <summary>
    /// OperatorId is never empty in a valid snapshot, so a null actor passes only for a null
    /// snapshot or one with no triage rows.
    /// </summary>
    public static bool ForActor(RuleNotificationSnapshot? value, Guid? actor) =>
        Valid(value) && (value is null ||
            value.Triage.All(row => row.OperatorId == actor));
    public static bool Matches(
        RuleNotificationTriageResult result, RuleNotificationTriageRequest intent,
        Guid? actor = null)
    {
        // Scope and actor checks run before Success is read, so even a failed result must carry a
        // snapshot that is null or in the request's scope.
        if (!RuleNotificationProtocol.ValidRequest(intent) || result is null ||
            !MatchesScope(result.Notifications, intent.MountId, intent.OrganizationId,
                intent.LayoutId, intent.SessionId) ||
            (actor is not null && !ForActor(result.Notifications, actor)))
            return false;
        // A failed result must carry no receipt and an error message that passes the 256-character
        // text check.
        if (!result.Success)
            return result.Receipt is null && Text(result.ErrorMessage, 256);
        // The receipt must echo every request field. Its revisions must satisfy ExpectedRevision
        // <= Receipt.Revision <= Receipt.SavedRevision, with SavedRevision equal to the snapshot's
        // SavedRevision and no higher than its Revision. For example, expected 3, receipt 4, saved
        // 4 and snapshot 5 passes, while a receipt of 2 fails.
        if (result.ErrorMessage is not null || result.Notifications is null ||
            result.Receipt is null || result.Receipt.MountId != intent.MountId ||
            result.Receipt.OrganizationId != intent.OrganizationId ||
            result.Receipt.LayoutId != intent.LayoutId ||
            result.Receipt.SessionId != intent.SessionId ||
            result.Receipt.OccurrenceId != intent.OccurrenceId ||
            result.Receipt.Action != intent.Action ||
            result.Receipt.ExpectedRevision != intent.ExpectedRevision ||
            result.Receipt.OperatorId == Guid.Empty ||
            (actor is not null && result.Receipt.OperatorId != actor) ||
            !Utc(result.Receipt.AtUtc) ||
            result.Receipt.Revision < intent.ExpectedRevision ||
            result.Receipt.Revision > result.Notifications.Revision ||
            result.Receipt.SavedRevision != result.Notifications.SavedRevision ||
            result.Receipt.SavedRevision < result.Receipt.Revision ||
            result.Receipt.SavedRevision > result.Notifications.Revision) return false;
        var receipt = result.Receipt;
        // The applied action must appear as a triage row with the same occurrence, operator,
        // action and timestamp as the receipt.
        return result.Notifications.Triage.Any(row => row.SessionId == intent.SessionId &&
            row.OccurrenceId == intent.OccurrenceId &&
            row.OperatorId == receipt.OperatorId &&
            row.Action == intent.Action && row.AtUtc == receipt.AtUtc);
    }

    /// <summary>
    /// Only two trigger/action pairs are accepted. A "crossing" activation also needs crossing
    /// history and WarnOverspeed. A current speed needs a provenance, but a provenance may appear
    /// without a speed. A digest, when present, is exactly 64 hex digits.
    /// </summary>
    static bool ValidOccurrence(RuleNotificationOccurrence row) =>
        row is not null && row.Id != Guid.Empty && row.OriginSessionId != Guid.Empty &&
        row.Sequence > 0 && row.RuleId != Guid.Empty && row.RulebookId != Guid.Empty &&
        row.OverrideId != Guid.Empty && Text(row.SourceKind, 128) &&
        (row.SourceDigest is null || (row.SourceDigest.Length == 64 &&
            row.SourceDigest.All(Uri.IsHexDigit))) &&
        Text(row.RuleNumber, 256) &&
        Text(row.Name, 256) &&
        RuleNotificationProtocol.Text(row.SourceCitation, 4096, empty: false) &&
        ((row.TriggerType == "TrainSpeedChanged" && row.ActionType == "Warn") ||
            (row.TriggerType == "SpeedThresholdCrossed" && row.ActionType == "WarnOverspeed")) &&
        row.TrainId != Guid.Empty && Text(row.TrainName, 256) &&
        row.BlockId != Guid.Empty && Text(row.BlockName, 256) &&
        RuleNotificationProtocol.ValidStatus(row.Status) &&
        RuleNotificationProtocol.ValidActivation(row.Activation) &&
        Utc(row.FirstObservedAtUtc) && Utc(row.LastObservedAtUtc) &&
        row.LastObservedAtUtc >= row.FirstObservedAtUtc && Utc(row.EvaluatedAtUtc) &&
        (row.CurrentSpeedMph is null || row.CurrentSpeedMph >= 0) &&
        (row.BlockSpeedLimitMph is null || row.BlockSpeedLimitMph >= 0) &&
        (row.SpeedProvenance is null || row.SpeedProvenance is "physical-model" or "simulation-model") &&
        (row.CurrentSpeedMph is null || row.SpeedProvenance is not null) &&
        !(row.Activation == "crossing" &&
            (!row.CrossingHistoryAvailable || row.ActionType != "WarnOverspeed")) &&
        (row.EvaluationReason is null || Text(row.EvaluationReason, 256)) &&
        Text(row.Reason, 1024) &&
        (row.Severity is null || Text(row.Severity, 64)) &&
        (row.Advice is null || Text(row.Advice, 1024)) &&
        ValidParameters(row.ActionParamsJson);
    /// <summary>
    /// Parameters must be one JSON object of at most 4096 characters and nesting depth 8. Top-level
    /// names are compared ordinally to reject duplicates, which parsing alone accepts, and
    /// malformed JSON yields false.
    /// </summary>
    static bool ValidParameters(string json)
    {
        if (string.IsNullOrWhiteSpace(json) || json.Length > 4096) return false;
        try
        {
            using var document = JsonDocument.Parse(json, new JsonDocumentOptions
                { MaxDepth = 8 });
            return document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.EnumerateObject().Select(row => row.Name)
                    .Distinct(StringComparer.Ordinal).Count() ==
                    document.RootElement.EnumerateObject().Count();
        }
        catch (JsonException) { return false; }
    }
    static bool Text(string? value, int maximum) =>
        RuleNotificationProtocol.Text(value, maximum, empty: true);
    /// <summary>
    /// Rejects the default value and any non-zero offset, so an instant written with +01:00 fails
    /// even though it names the same moment.
    /// </summary>
    static bool Utc(DateTimeOffset value) => value != default && value.Offset == TimeSpan.Zero;
}
