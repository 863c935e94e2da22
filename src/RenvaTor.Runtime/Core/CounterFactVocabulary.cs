/*
 * Defines the three counter fact keys and maps each one to the value kinds it accepts, all
 * numeric.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

/// <summary>Facts for persisted counters; not block sensors.</summary>
internal static class CounterFactVocabulary
{
    internal const string Value = "counter.value";
    internal const string Minimum = "counter.minimum";
    internal const string Maximum = "counter.maximum";

    /// <summary>
    /// Each key maps to a one-element kind array. Ordinal matching makes lookups case-sensitive, so
    /// "Counter.Value" would not be found.
    /// </summary>
    internal static FrozenDictionary<string, NativeRuleExpressionValueKind[]> Facts { get; } =
        new Dictionary<string, NativeRuleExpressionValueKind[]>(StringComparer.Ordinal)
        {
            [Value] = [NativeRuleExpressionValueKind.Number],
            [Minimum] = [NativeRuleExpressionValueKind.Number],
            [Maximum] = [NativeRuleExpressionValueKind.Number]
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
