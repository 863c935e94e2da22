/*
 * Holds one rule as an immutable record read from JSON, with positional fields as its data and the
 * init-only properties below set after construction.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// JsonRequired makes deserialization throw when a marked property is missing; SystemRulebookId
/// must appear but may be null, while Description may be omitted.
/// </summary>
internal sealed record NativeRule(
    [property: JsonRequired] Guid Id,
    [property: JsonRequired] Guid? SystemRulebookId,
    [property: JsonRequired] String RuleNumber,
    [property: JsonRequired] String Name,
    String Description,
    [property: JsonRequired] String TriggerType,
    [property: JsonRequired] String ActionType,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo,
    [property: JsonRequired] Int32 Priority,
    [property: JsonRequired] Boolean IsActive,
    [property: JsonRequired] String ConditionExpressionText,
    String ActionParamsJson = null,
    String AppliesToJson = null,
    Guid? PrimarySourceSectionId = null,
    NativeRuleSourceCitation? SourceCitation = null)
{
    internal Guid? BaseSystemRuleId { get; init; }
    internal Guid? ScheduleId { get; init; }
    /// <summary>
    /// Stays "System" unless an object initializer or with-expression sets it.
    /// </summary>
    internal String Origin { get; init; } = "System";
    internal String? OverrideReason { get; init; }
    internal Boolean IsOrphanedOverride { get; init; }
}
