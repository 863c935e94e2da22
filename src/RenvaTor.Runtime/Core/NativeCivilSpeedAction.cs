/*
 * Immutable record pairing one rule's maximum speed in mph with its source text, citation,
 * edition, jurisdiction and evidence, plus an optional vehicle.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeCivilSpeedAction(
    Guid RuleId,
    Guid? RulebookId,
    string RuleNumber,
    string Name,
    string TriggerType,
    string ActionType,
    string ActionParamsJson,
    decimal MaximumSpeedMph,
    string AuthoredReason,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction,
    NativeOperatingRuleEvidence Evidence)
{
    /// <summary>
    /// Set only through an object initializer or a with expression, since it is outside the
    /// constructor, yet it still counts in record equality.
    /// </summary>
    internal string? Vehicle { get; init; }
}
