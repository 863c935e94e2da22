/*
 * Record linking a layout to a system rulebook at an order, with optional effective dates and
 * reason.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeRuleBinding(
    [property: JsonRequired]
    Guid Id,
    [property: JsonRequired]
    Guid LayoutId,
    [property: JsonRequired]
    Guid SystemRulebookId,
    [property: JsonRequired]
    int Order,
    DateOnly? EffectiveFrom,
    DateOnly? EffectiveTo,
    string? Reason);
