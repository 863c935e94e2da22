/*
 * Holds checked facts about one signal and turns them into an expression context. The constructor
 * validates its inputs and stores them unchanged; ToContext then exposes only the facts that are
 * set, under a single record named signal.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class NativeSignalRuleFacts
{
    /// <summary>
    /// Every rejection throws InvalidDataException with the same code, so a caller cannot tell
    /// which input failed; null for any optional fact is accepted.
    /// </summary>
    internal NativeSignalRuleFacts(
        Guid signalId,
        string? aspect = null,
        string? aspectName = null,
        decimal? maxSpeedMph = null,
        bool? isStop = null,
        bool? isAbsolute = null,
        bool? held = null,
        string? systemCode = null)
    {
        if (signalId == Guid.Empty)
            throw new InvalidDataException("signal_speed_facts_invalid");
        if (!ValidText(aspect) || !ValidText(aspectName) || !ValidText(systemCode))
            throw new InvalidDataException("signal_speed_facts_invalid");
        // A null speed does not match the pattern and zero is allowed, so only a negative value
        // throws.
        if (maxSpeedMph is < 0)
            throw new InvalidDataException("signal_speed_facts_invalid");
        SignalId = signalId;
        Aspect = aspect;
        AspectName = aspectName;
        MaxSpeedMph = maxSpeedMph;
        IsStop = isStop;
        IsAbsolute = isAbsolute;
        Held = held;
        SystemCode = systemCode;
    }

    internal Guid SignalId { get; }
    internal string? Aspect { get; }
    internal string? AspectName { get; }
    internal decimal? MaxSpeedMph { get; }
    internal bool? IsStop { get; }
    internal bool? IsAbsolute { get; }
    internal bool? Held { get; }
    internal string? SystemCode { get; }

    internal NativeRuleExpressionContext ToContext(DateTimeOffset operatingTimeUtc)
    {
        // Keys compare case-insensitively, and a missing fact is left out instead of stored as
        // null; a signal with only an aspect yields just id and aspect.
        var values = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase);
        // The id is always present, in hyphenated D format.
        values["id"] = NativeRuleExpressionValue.String(SignalId.ToString("D"));
        if (Aspect is not null) values["aspect"] = NativeRuleExpressionValue.String(Aspect);
        if (AspectName is not null) values["aspectName"] = NativeRuleExpressionValue.String(AspectName);
        if (MaxSpeedMph is { } speed) values["maxSpeedMph"] = NativeRuleExpressionValue.Number(speed);
        if (IsStop is { } isStop) values["isStop"] = NativeRuleExpressionValue.Boolean(isStop);
        if (IsAbsolute is { } isAbsolute) values["isAbsolute"] = NativeRuleExpressionValue.Boolean(isAbsolute);
        if (Held is { } held) values["held"] = NativeRuleExpressionValue.Boolean(held);
        if (SystemCode is not null) values["systemCode"] = NativeRuleExpressionValue.String(SystemCode);
        return NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(
            [
                new KeyValuePair<string, NativeRuleExpressionValue>("signal", NativeRuleExpressionValue.Record(values))
            ]),
            operatingTimeUtc);
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so null passes, and any other text must be at most 128
    /// characters with no control characters.
    /// </summary>
    private static bool ValidText(string? value)
        => value is null || value.Length <= 128 && !value.Any(char.IsControl);
}
