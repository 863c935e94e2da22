using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Typed source-bearing evidence for one rule that influenced a simulation value.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationGoverningSignalEvidence(
    [property: JsonRequired] string SourceId,
    [property: JsonRequired] string SourceDigest,
    [property: JsonRequired] Guid TargetId,
    [property: JsonRequired] Guid? RulebookId,
    [property: JsonRequired] Guid RuleId,
    Guid? OverrideId,
    [property: JsonRequired] int Specificity,
    bool? Value,
    string Reason,
    string Origin = "System",
    Guid? BaseSystemRuleId = null,
    Guid? PrimarySourceSectionId = null,
    NativeRuleSourceCitation? SourceCitation = null,
    string? OverrideReason = null,
    bool IsOrphanedOverride = false);
