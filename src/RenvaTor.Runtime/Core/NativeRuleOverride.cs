/*
 * Record targeting one rule with an optional replacement expression or disable flag, plus optional
 * location, element and date fields.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Only Id, RuleId and IsDisabled must appear in JSON.
/// </summary>
internal sealed record NativeRuleOverride(
    [property: JsonRequired]
    Guid Id,
    [property: JsonRequired]
    Guid RuleId,
    Guid? LayoutId,
    Guid? DivisionId,
    Guid? SubdivisionId,
    Guid? DistrictId,
    Guid? CellId,
    Guid? ElementInstanceId,
    string? ElementClass,
    string? OverrideExpression,
    [property: JsonRequired]
    bool IsDisabled,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo,
    string? Description);
