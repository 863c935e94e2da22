using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

#region Manifest and Domain Records

// Manifest record for embedded rules
internal sealed record NativeRuleManifest(
    [property: JsonRequired] int SchemaVersion,
    [property: JsonRequired] DateTime GeneratedAt,
    [property: JsonRequired] int RuleEngineMinVersion,
    [property: JsonRequired] int RulebookCount,
    [property: JsonRequired] int RuleCount,
    [property: JsonRequired] int BindingCount,
    [property: JsonRequired] int OverrideCount,
    [property: JsonRequired] bool HasOrgSystemSession,
    int? LayoutRuleCount = null);

// Rulebook definition
internal sealed record NativeRulebook(
    [property: JsonRequired] Guid Id,
    [property: JsonRequired] Guid OrganizationId,
    [property: JsonRequired] string Name,
    [property: JsonRequired] string Edition,
    [property: JsonRequired] string Citation,
    [property: JsonRequired] string Era,
    [property: JsonRequired] string Jurisdiction,
    [property: JsonRequired] string AspectParadigm,
    [property: JsonRequired] DateOnly EffectiveFrom,
    DateOnly? EffectiveTo,
    [property: JsonRequired] string Status);

#endregion
