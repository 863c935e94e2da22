/*
 * Checks an organization operating-session state, and the raw JSON it is read from, against fixed
 * structural rules, and throws the same InvalidDataException code for any breach. Validate checks
 * the header, the optional dispatcher and each engineer job, then allows at most one non-terminal
 * job per train, then runs the section validators in order, ending with crew duty. Unique, Shape,
 * CrewDutyShape and EvidenceObject check the property names of raw JSON, while
 * ValidateCrewDutyRows and ValidDecision check bound crew-duty tenures and their evidence,
 * optionally against the jobs. ProjectRetainedDuty derives a state with no jobs that keeps only
 * crew duty, and GroundOrdersDigest hashes conductor orders.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// The layout id is passed in so that a state saved for one layout cannot be accepted for
    /// another.
    /// </summary>
    internal static void Validate(
        OrganizationOperatingSessionState state,
        Guid layoutId)
    {
        // Revision must lie in 1..long.MaxValue-1, which leaves room for ProjectRetainedDuty to
        // add one. Job ids must be distinct, so a duplicate id makes the distinct count smaller
        // than Length.
        if (state.SchemaVersion is < 1 or > 18
            || state.LayoutId != layoutId
            || state.Revision is <= 0 or long.MaxValue
            || state.Jobs.IsDefault
            || state.Jobs.Length > 128
            || state.Jobs.Select(job => job.JobId).Distinct().Count()
                != state.Jobs.Length)
        {
            throw Invalid();
        }
        var dispatcher = state.Dispatcher;
        // A dispatcher is rejected outright at schema version 1. From version 2 on, every id must
        // be set, the generation must lie in 1..long.MaxValue-1, and the name must be 1 to 255
        // characters with no control characters.
        if (dispatcher is not null
            && (state.SchemaVersion == 1
                || dispatcher.AssignmentId == Guid.Empty
                || dispatcher.PersonaId == Guid.Empty
                || dispatcher.TemplateId == Guid.Empty
                || dispatcher.LastAssignedOperatorId == Guid.Empty
                || dispatcher.Generation is <= 0 or long.MaxValue
                || !Digest(dispatcher.SourceSha256)
                || string.IsNullOrWhiteSpace(dispatcher.Name)
                || dispatcher.Name.Length > 255
                || dispatcher.Name.Any(char.IsControl)
                || !NpcCrewVocabulary.Era(dispatcher.Era)))
        {
            throw Invalid();
        }
        foreach (var job in state.Jobs)
        {
            // && binds tighter than ||, so each `x && (...)` clause only applies when its guard
            // holds. The comparison `AssignmentGeneration == 0 != !HasValue` reads as (gen == 0)
            // != (no operator): generation 0 must go with no last operator, and a positive
            // generation must go with one. Events must be numbered 1, 2, 3… by position, and the
            // indexed Where overload supplies that position.
            if (job.JobId == Guid.Empty
                || job.ScheduleId == Guid.Empty
                || job.TrainId == Guid.Empty
                || job.LegCount is <= 0 or > 64
                || !Digest(job.SourceSha256)
                || !Digest(job.GeometrySha256)
                || !Text(job.Briefing)
                || !KnownStage(job.Stage)
                || job.Movement is not
                {
                    // Movement must have neither Cycle nor Shuttle. ObjectiveOccurrence may be the
                    // head leg or the one after it, but must stay below LegCount. With LegCount 3
                    // and head leg 1, it may be 1 or 2; with head leg 2 it can only be 2.
                    Cycle: null,
                    Shuttle: null,
                    StartEdgeId: var startEdgeId,
                    StartOffsetMm: var startOffset,
                    StartBlockId: var startBlockId,
                    HeadOffsetMm: var headOffset,
                    HeadLegIndex: var headLegIndex,
                    HeadSpanIndex: var headSpanIndex,
                    ObjectiveOccurrence: var objectiveOccurrence,
                    Marker: var marker
                }
                || startEdgeId == Guid.Empty
                || startBlockId == Guid.Empty
                || !Distance(startOffset)
                || !Distance(headOffset)
                || headLegIndex < 0
                || headLegIndex >= job.LegCount
                || headSpanIndex is < 0 or >= 64
                || objectiveOccurrence < headLegIndex
                || objectiveOccurrence > headLegIndex + 1
                || objectiveOccurrence >= job.LegCount
                || marker is not null
                && (!Digest(marker.GeometrySha256)
                    || marker.TargetBindingId == Guid.Empty)
                || job.LastAssignedOperatorId == Guid.Empty
                || job.AssignmentGeneration is < 0 or long.MaxValue
                || job.AssignmentGeneration == 0
                    != !job.LastAssignedOperatorId.HasValue
                || job.Events.IsDefaultOrEmpty
                || job.Events.Length > MaximumDutyTenures
                || job.Events.Where((entry, index) => entry.Sequence != index + 1L
                    || entry.SessionId == Guid.Empty
                    || entry.Tick < 0
                    || entry.LegIndex < 0
                    || entry.LegIndex >= job.LegCount
                    || entry.AssignmentGeneration < 0
                    || entry.AssignmentGeneration > job.AssignmentGeneration
                    || entry.OperatorId.HasValue
                    && entry.OperatorId.Value == Guid.Empty
                    || entry.Text is not null && !Text(entry.Text)
                    || entry.Kind is not ("ready" or "claimed" or "arrived"
                        or "released" or "departed" or "passed"
                        or "arrival-acknowledged" or "continued" or "completed"
                        or "cancelled" or "note" or "interrupted")).Any()
                || job.RemainingDelayMs < 0
                || job.Notes.IsDefault
                || job.Notes.Length > 8
                || job.Notes.Any(note => !Text(note))
                || job.Reason is { Length: > 120 }
                || job.Reason is not null && job.Reason.Any(char.IsControl)
                || job.ArrivalAcknowledged &&
                    job.Stage is not ("arrived" or "completed")
                || job.Stage == "completed" &&
                    (!job.ArrivalAcknowledged
                        || objectiveOccurrence != job.LegCount - 1))
            {
                // Also reached for a completed job that lacks arrival acknowledgement or whose
                // objective is not the last leg. For example, LegCount 4 requires objective 3.
                throw Invalid();
            }
        }
        // Completed and cancelled jobs can share a train, but two ready, driving, arrived or
        // exception jobs on one train are rejected.
        if (state.Jobs.Where(job => !Terminal(job.Stage))
                .GroupBy(job => job.TrainId)
                .Any(group => group.Count() > 1))
        {
            throw Invalid();
        }
        // These run only after the jobs pass, and crew duty comes last. ValidateCrewDutyRows
        // receives state.Jobs so that it can cross-check tenures against them.
        ValidateRequests(state);
        ValidateConductors(state);
        ValidateYardmasters(state);
        ValidateHostlers(state);
        ValidateCrewDuty(state);
    }
    /// <summary>
    /// Only these two stages are terminal. The uniqueness-per-train rule above depends on this
    /// split.
    /// </summary>
    internal static bool Terminal(string stage)
        => stage is "completed" or "cancelled";
    internal static bool KnownStage(string stage)
        => Terminal(stage)
            || stage is "ready" or "driving" or "arrived" or "exception";
    /// <summary>
    /// The 240 limit counts UTF-16 code units. Rejecting surrogates means any character outside the
    /// Basic Multilingual Plane, such as most emoji, fails the check.
    /// </summary>
    internal static bool Text(string value)
        => !string.IsNullOrWhiteSpace(value)
            && value.Length <= 240
            && !value.Any(char.IsControl)
            && !value.Any(char.IsSurrogate);
    /// <summary>
    /// Accepts exactly 64 characters from 0-9 and a-f, which is the lowercase hex form of a SHA-256
    /// hash. Uppercase hex or a null value fails.
    /// </summary>
    private static bool Digest(string value)
        => value is { Length: 64 } && value.All(char.IsAsciiHexDigitLower);
    /// <summary>
    /// Rejects NaN, both infinities and negative offsets, and allows zero.
    /// </summary>
    private static bool Distance(double value)
        => double.IsFinite(value) && value >= 0;
    /// <summary>
    /// Walks the whole JSON tree and rejects any object that repeats a property name at any depth.
    /// The comparison is ordinal, so "Id" and "id" count as different names.
    /// </summary>
    private static void Unique(JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                {
                    throw Invalid();
                }
                Unique(property.Value);
            }
        }
        else if (value.ValueKind == JsonValueKind.Array)
        {
            foreach (var child in value.EnumerateArray())
            {
                Unique(child);
            }
        }
    }
    /// <summary>
    /// The object's property names must be a subset of fields. Every listed field must also be
    /// present, except "marker", which may be left out. A field given as null still counts as
    /// present.
    /// </summary>
    private static void Shape(
        JsonElement value,
        params string[] fields)
    {
        if (value.ValueKind != JsonValueKind.Object)
        {
            throw Invalid();
        }
        var names = value.EnumerateObject()
            .Select(row => row.Name).ToHashSet(StringComparer.Ordinal);
        if (names.Any(name => !fields.Contains(name, StringComparer.Ordinal))
            || fields.Where(name => name != "marker")
                .Any(name => !names.Contains(name)))
        {
            throw Invalid();
        }
    }
    /// <summary>
    /// Every rule in this reader raises this same message, so a caller cannot tell which check
    /// failed.
    /// </summary>
    private static InvalidDataException Invalid()
        => new("simulation_operations_state_invalid");
    /// <summary>
    /// A document without a crewDuty property passes this check. Its absence is then handled by the
    /// bound-state checks.
    /// </summary>
    private static void CrewDutyShape(JsonElement root)
    {
        if (!root.TryGetProperty("crewDuty", out var rows))
        {
            return;
        }
        if (rows.ValueKind != JsonValueKind.Array)
        {
            throw Invalid();
        }
        // schemaVersion is read here without range checks. A missing or non-integer value throws
        // JsonElement's own exception, not Invalid.
        int schemaVersion = root.GetProperty("schemaVersion").GetInt32();
        foreach (var row in rows.EnumerateArray())
        {
            // Version 18 adds principalKind, role, targetId and era to each row. Below 18 those
            // keys are rejected as unknown.
            if (schemaVersion >= 18)
            {
                Shape(
                    row,
                    "tenureId",
                    "principalId",
                    "sessionId",
                    "jobId",
                    "trainId",
                    "assignmentGeneration",
                    "assignedUtc",
                    "operatingUtc",
                    "endedUtc",
                    "stoppedUtc",
                    "status",
                    "claim",
                    "expiry",
                    "fault",
                    "reserveBytes",
                    "principalKind",
                    "role",
                    "targetId",
                    "era");
            }
            else
            {
                Shape(
                    row,
                    "tenureId",
                    "principalId",
                    "sessionId",
                    "jobId",
                    "trainId",
                    "assignmentGeneration",
                    "assignedUtc",
                    "operatingUtc",
                    "endedUtc",
                    "stoppedUtc",
                    "status",
                    "claim",
                    "expiry",
                    "fault",
                    "reserveBytes");
            }
            // Shape has already required claim, expiry and fault to be present, so these lookups
            // mainly check the value kind. A claim must be an object, while expiry and fault may
            // be null.
            if (!row.TryGetProperty("claim", out var claim)
                || claim.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
            EvidenceObject(
                claim,
                "sourceKind",
                "catalogRevision",
                "selectedCatalogDigest",
                "defaultTemplateVersion",
                "defaultTemplateSha256",
                "importedDigest",
                "operatingUtc",
                "matched",
                "reason",
                "crewStatus",
                "evidence");
            if (!row.TryGetProperty("expiry", out var expiry)
                || expiry.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            {
                throw Invalid();
            }
            if (expiry.ValueKind == JsonValueKind.Object)
            {
                EvidenceObject(
                    expiry,
                    "observedUtc",
                    "operatingUtc",
                    "sourceKind",
                    "catalogRevision",
                    "selectedCatalogDigest",
                    "defaultTemplateVersion",
                    "defaultTemplateSha256",
                    "importedDigest",
                    "matched",
                    "reason",
                    "evidence");
            }
            if (!row.TryGetProperty("fault", out var fault)
                || fault.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            {
                throw Invalid();
            }
            if (fault.ValueKind == JsonValueKind.Object)
            {
                EvidenceObject(
                    fault,
                    "observedUtc",
                    "operatingUtc",
                    "observedUtcUnavailable",
                    "operatingUtcUnavailable",
                    "sourceKind",
                    "catalogRevision",
                    "selectedCatalogDigest",
                    "defaultTemplateVersion",
                    "defaultTemplateSha256",
                    "importedDigest",
                    "reason",
                    "evidence");
            }
        }
    }
    /// <summary>
    /// Checks a decision object's own keys, then requires an evidence array, possibly empty, whose
    /// items have all nine required keys. Items may also carry any of the optional keys and nothing
    /// else.
    /// </summary>
    private static void EvidenceObject(
        JsonElement row,
        params string[] fields)
    {
        Shape(row, fields);
        if (!row.TryGetProperty("evidence", out var evidence)
            || evidence.ValueKind != JsonValueKind.Array)
        {
            throw Invalid();
        }
        foreach (var item in evidence.EnumerateArray())
        {
            string[] required =
            [
                "sourceId",
                "sourceDigest",
                "targetId",
                "rulebookId",
                "ruleId",
                "overrideId",
                "specificity",
                "value",
                "reason"
            ];
            string[] optional =
            [
                "origin",
                "baseSystemRuleId",
                "primarySourceSectionId",
                "sourceCitation",
                "overrideReason",
                "isOrphanedOverride"
            ];
            if (item.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
            var names = item.EnumerateObject()
                .Select(property => property.Name)
                .ToHashSet(StringComparer.Ordinal);
            if (required.Any(name => !names.Contains(name))
                || names.Any(
                    name => !required.Contains(name, StringComparer.Ordinal)
                        && !optional.Contains(name, StringComparer.Ordinal)))
            {
                throw Invalid();
            }
            // A citation may be absent or null. If it is an object, all nine of its keys must be
            // present.
            if (item.TryGetProperty("sourceCitation", out var citation)
                && citation.ValueKind != JsonValueKind.Null)
            {
                Shape(
                    citation,
                    "sectionId",
                    "sectionOrganizationId",
                    "documentId",
                    "documentOrganizationId",
                    "documentTitle",
                    "sectionNumber",
                    "heading",
                    "sourceUrl",
                    "jurisdiction");
            }
        }
    }
    private static void ValidateCrewDuty(OrganizationOperatingSessionState state)
        => ValidateCrewDutyRows(
            state.CrewDuty,
            state.SchemaVersion,
            state.Jobs);
    /// <summary>
    /// A default (uninitialized) array is always rejected, even at old versions. When jobs is left
    /// as default, the job cross-check at the end is skipped.
    /// </summary>
    internal static void ValidateCrewDutyRows(
        ImmutableArray<OrganizationCrewDutyTenureState> rows,
        int schemaVersion,
        ImmutableArray<OrganizationEngineerJobState> jobs = default)
    {
        if (rows.IsDefault)
        {
            throw Invalid();
        }
        // Crew duty only exists from schema 17, so older states must carry an empty list.
        if (schemaVersion < 17)
        {
            if (!rows.IsEmpty)
            {
                throw Invalid();
            }
            return;
        }
        if (rows.Length > MaximumDutyTenures
            || rows.Select(row => row.TenureId).Distinct().Count() != rows.Length)
        {
            throw Invalid();
        }
        foreach (var row in rows)
        {
            // Below 18 each row needs a non-empty TrainId. From 18 it may be null but not empty,
            // and PrincipalKind, Role and Era become checked. Timestamps must be UTC, and ended or
            // stopped times may not precede assignment. Status sets the allowed companions: Active
            // has no expiry, end or stop; Rest must have an expiry; Released must have an end time
            // and no expiry. A claim whose Matched is null counts as unmatched.
            if (row.TenureId == Guid.Empty
                || row.PrincipalId == Guid.Empty
                || row.SessionId == Guid.Empty
                || row.JobId == Guid.Empty
                || row.AssignmentGeneration is <= 0 or long.MaxValue
                || schemaVersion < 18 && (row.TrainId is not { } pre17TrainId
                    || pre17TrainId == Guid.Empty)
                || schemaVersion >= 18
                    && (row.PrincipalKind is not ("Human" or "Npc")
                        || !Text(row.Role)
                        || row.TargetId == Guid.Empty
                        || row.Era is not null
                        && !NpcCrewVocabulary.Era(row.Era)
                        || row.TrainId == Guid.Empty)
                || !Utc(row.AssignedUtc)
                || !Utc(row.OperatingUtc)
                || row.EndedUtc is { } ended
                    && (!Utc(ended) || ended < row.AssignedUtc)
                || row.StoppedUtc is { } stopped
                    && (!Utc(stopped) || stopped < row.AssignedUtc)
                || row.ReserveBytes is <= 0 or > 1_048_576
                || row.Status is not ("Active" or "Rest" or "Released")
                || row.Status == "Active"
                    && (row.Expiry is not null
                        || row.EndedUtc is not null
                        || row.StoppedUtc is not null)
                || row.Status == "Rest" && row.Expiry is null
                || row.Status == "Released" &&
                    (row.Expiry is not null || row.EndedUtc is null)
                || row.Claim is null
                || !row.Claim.Matched.GetValueOrDefault()
                || !ValidDecision(
                    row.Claim.Evidence,
                    row.Claim.SourceKind,
                    row.Claim.SelectedCatalogDigest,
                    row.Claim.ImportedDigest,
                    row.Claim.DefaultTemplateSha256,
                    row.Claim.Reason)
                || string.IsNullOrWhiteSpace(row.Claim.CrewStatus)
                || row.Claim.CrewStatus.Length is > 32
                || row.Expiry is { } expiry &&
                    (!Utc(expiry.ObservedUtc)
                        || !expiry.Matched.GetValueOrDefault()
                        || !ValidDecision(
                            expiry.Evidence,
                            expiry.SourceKind,
                            expiry.SelectedCatalogDigest,
                            expiry.ImportedDigest,
                            expiry.DefaultTemplateSha256,
                            expiry.Reason))
                || row.Fault is { } fault
                && ((fault.ObservedUtc is { } observed && !Utc(observed))
                    || !ValidDecision(
                    fault.Evidence,
                    fault.SourceKind,
                    fault.SelectedCatalogDigest,
                    fault.ImportedDigest,
                    fault.DefaultTemplateSha256,
                    fault.Reason))
                || !jobs.IsDefault && jobs
                    .FirstOrDefault(job => job.JobId == row.JobId) is { } job
                && (row.TrainId is { } trainId
                    && job.TrainId != trainId
                    || job.AssignmentGeneration < row.AssignmentGeneration))
            {
                // The job cross-check only applies when the row's job is found. A missing job
                // passes, but a found job whose train differs or whose generation is lower than
                // the row's is rejected. For example, job generation 3 against row generation 4
                // fails.
                throw Invalid();
            }
        }
    }
    /// <summary>
    /// Returns null when there is no schema-18 crew duty to keep. Otherwise it builds a version-18
    /// state with the same layout, no jobs, and prior's CrewDuty; no other member is copied from
    /// prior.
    /// </summary>
    internal static OrganizationOperatingSessionState ProjectRetainedDuty(
        OrganizationOperatingSessionState prior)
    {
        if (prior.SchemaVersion < 18 || prior.CrewDuty.IsDefaultOrEmpty)
        {
            return null;
        }
        // Adds one only below long.MaxValue - 1, so the checked addition cannot overflow. Revision
        // 41 becomes 42, while long.MaxValue - 1 stays as it is and still passes Validate's
        // revision range.
        long revision = prior.Revision >= long.MaxValue - 1
            ? prior.Revision
            : checked(prior.Revision + 1);
        return new OrganizationOperatingSessionState(
            18,
            prior.LayoutId,
            revision,
            ImmutableArray<OrganizationEngineerJobState>.Empty)
        {
            CrewDuty = prior.CrewDuty
        };
    }
    /// <summary>
    /// Shared by claim, expiry and fault. The digests and reason are optional, but each one that is
    /// present must be well formed. Evidence is limited to 4096 items. When an item has a citation,
    /// the citation's SectionId must equal the item's PrimarySourceSectionId.
    /// </summary>
    private static bool ValidDecision(
        ImmutableArray<OrganizationCrewDutyEvidenceState> evidence,
        string sourceKind,
        string selected,
        string imported,
        string template,
        string reason)
        => sourceKind is { Length: > 0 and <= 64 }
            && !sourceKind.Any(char.IsControl)
            && (selected is null || Digest(selected))
            && (imported is null || Digest(imported))
            && (template is null || Digest(template))
            && reason is not { Length: > 120 }
            && (reason is null || !reason.Any(char.IsControl))
            && !evidence.IsDefault
            && evidence.Length <= 4096
            && evidence.All(item => item.SourceId is { Length: > 0 and <= 128 }
                && !item.SourceId.Any(char.IsControl)
                && Digest(item.SourceDigest)
                && item.TargetId != Guid.Empty
                && NativeRulebookCatalog.ValidOrigin(
                    item.Origin,
                    item.RulebookId,
                    item.BaseSystemRuleId,
                    item.IsOrphanedOverride)
                && item.RuleId != Guid.Empty
                && item.PrimarySourceSectionId != Guid.Empty
                && item.OverrideReason is not { Length: > MaximumStateBytes }
                && (item.SourceCitation is not { } citation
                    || citation.SectionId != Guid.Empty
                    && citation.SectionId == item.PrimarySourceSectionId
                    && citation.DocumentId != Guid.Empty
                    && citation.SectionOrganizationId != Guid.Empty
                    && citation.DocumentOrganizationId != Guid.Empty
                    && citation.DocumentTitle is not null
                    && citation.SectionNumber is not null
                    && citation.Heading is not null
                    && citation.SourceUrl is not null
                    && citation.Jurisdiction is not null)
                && item.OverrideId != Guid.Empty
                && item.Reason is not { Length: > 120 }
                && (item.Reason is null || !item.Reason.Any(char.IsControl)));
    /// <summary>
    /// default(DateTimeOffset) equals MinValue with a zero offset, so the explicit MinValue check
    /// rejects an unset timestamp that would otherwise look like UTC.
    /// </summary>
    private static bool Utc(DateTimeOffset value)
        => value.Offset == TimeSpan.Zero && value != DateTimeOffset.MinValue;
    /// <summary>
    /// Serializes only each order's Order value, in list order, so reordering the orders changes
    /// the digest. The result is 64 lowercase hex characters, the same form that Digest accepts.
    /// </summary>
    internal static string GroundOrdersDigest(
        OrganizationConductorFreightState freight)
        => Convert.ToHexStringLower(SHA256.HashData(
            JsonSerializer.SerializeToUtf8Bytes(
                freight.Orders.Select(row => row.Order).ToImmutableArray(),
                AccountProtocol.Json)));
}
