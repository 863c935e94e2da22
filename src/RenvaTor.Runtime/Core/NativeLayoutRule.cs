/*
 * Holds a rule defined on a layout, as read from JSON, and turns it into a NativeRule through
 * Project. Deserialization fills the record. Project then copies the rule fields across, adds the
 * caller's book id and orphan flag, and sets Origin from BaseSystemRuleId.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// With System.Text.Json, JsonRequired makes deserialization throw when that property is missing
/// from the input; the other properties may be absent. OrganizationId and LayoutId are not passed
/// into the projected NativeRule, and SystemRulebookId there stays null unless Project receives a
/// bookId.
/// </summary>
internal sealed record NativeLayoutRule(
    [property: JsonRequired] Guid Id,
    [property: JsonRequired] Guid OrganizationId,
    [property: JsonRequired] Guid LayoutId,
    Guid? BaseSystemRuleId,
    [property: JsonRequired] string RuleNumber,
    [property: JsonRequired] string Name,
    string Description,
    [property: JsonRequired] string TriggerType,
    [property: JsonRequired] string ActionType,
    Guid? PrimarySourceSectionId,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo,
    [property: JsonRequired] int Priority,
    [property: JsonRequired] bool IsActive,
    [property: JsonRequired] string ConditionExpressionText,
    string ActionParamsJson,
    string OverrideReason,
    NativeRuleSourceCitation SourceCitation = null,
    Guid? ScheduleId = null)
{
    /// <summary>
    /// Origin depends only on whether BaseSystemRuleId is set. The orphan flag comes from the
    /// caller and is not checked here.
    /// </summary>
    internal NativeRule Project(Guid? bookId = null, bool orphan = false) =>
        new(
            Id: Id,
            SystemRulebookId: bookId,
            RuleNumber: RuleNumber,
            Name: Name,
            Description: Description,
            TriggerType: TriggerType,
            ActionType: ActionType,
            EffectiveFrom: EffectiveFrom,
            EffectiveTo: EffectiveTo,
            Priority: Priority,
            IsActive: IsActive,
            ConditionExpressionText: ConditionExpressionText,
            ActionParamsJson: ActionParamsJson,
            PrimarySourceSectionId: PrimarySourceSectionId,
            SourceCitation: SourceCitation)
        {
            BaseSystemRuleId = BaseSystemRuleId,
            Origin = BaseSystemRuleId is null ? "LayoutLocal" : "LayoutOverride",
            OverrideReason = OverrideReason,
            IsOrphanedOverride = orphan,
            ScheduleId = ScheduleId
        };
}
