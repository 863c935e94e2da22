using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A rule whose trigger or condition ran out of evaluation work on the last tick: the rule, its
/// target, the work limit it hit and, when known, the size of the world it was read against.
/// </summary>
internal sealed record NativeAutomationRuleWorkLimit(
    Guid RuleId,
    string RuleName,
    Guid? TargetId,
    int Work,
    long? WorldNodes)
{
    /// <summary>
    /// Joins two tick reports in order; a rule reported by both keeps its first row.
    /// </summary>
    internal static ImmutableArray<NativeAutomationRuleWorkLimit> Merge(
        ImmutableArray<NativeAutomationRuleWorkLimit> first,
        ImmutableArray<NativeAutomationRuleWorkLimit> second)
    {
        var seen = new HashSet<Guid>();
        var merged = ImmutableArray.CreateBuilder<NativeAutomationRuleWorkLimit>();
        foreach (var row in (first.IsDefault ? [] : first).Concat(second.IsDefault ? [] : second))
        {
            if (seen.Add(row.RuleId))
                merged.Add(row);
        }
        return merged.ToImmutable();
    }
}
