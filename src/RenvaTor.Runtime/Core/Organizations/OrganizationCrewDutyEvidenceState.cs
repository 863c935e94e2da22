/*
 * Immutable JSON record of one piece of evidence behind a crew duty claim, linking a source and
 * its digest to a target and a rule with a specificity.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// RulebookId must appear in the JSON but may be null there, while Origin falls back to "System"
/// and the remaining trailing fields take their defaults when omitted.
/// </summary>
internal sealed record OrganizationCrewDutyEvidenceState(
    [property: JsonRequired]
    string SourceId,
    [property: JsonRequired]
    string SourceDigest,
    [property: JsonRequired]
    Guid TargetId,
    [property: JsonRequired]
    Guid? RulebookId,
    [property: JsonRequired]
    Guid RuleId,
    Guid? OverrideId,
    [property: JsonRequired]
    int Specificity,
    bool? Value,
    string? Reason,
    string Origin = "System",
    Guid? BaseSystemRuleId = null,
    Guid? PrimarySourceSectionId = null,
    NativeRuleSourceCitation? SourceCitation = null,
    string? OverrideReason = null,
    bool IsOrphanedOverride = false);
