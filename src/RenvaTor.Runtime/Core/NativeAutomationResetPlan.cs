using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The accumulators automation rules sweep back on a reset, bound to this owner's rows: those
/// reset when a session starts and those reset at each episode boundary.
/// </summary>
internal sealed record NativeAutomationResetPlan(
    ImmutableArray<NativeAccumulatorKey> PerSessionKeys,
    ImmutableArray<NativeAccumulatorKey> PerEpisodeKeys)
{
    internal static NativeAutomationResetPlan Empty { get; } = new([], []);

    internal bool HasPerEpisode => !PerEpisodeKeys.IsDefaultOrEmpty;
}

/// <summary>
/// Binds each rule's reset keys to the accumulator rows of one organization and layout. A key that
/// names no row, names several, or names another organization's row refuses the whole plan.
/// </summary>
internal static class NativeAutomationResetBinding
{
    internal static NativeAutomationResetPlan Bind(
        NativeAutomationRuleCatalog rules,
        NativeAccumulatorExpressionSource accumulators,
        Guid organizationId,
        Guid layoutId)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(accumulators);
        var perSession = new List<NativeAccumulatorKey>();
        var perEpisode = new List<NativeAccumulatorKey>();
        foreach (var rule in rules.Rules)
        {
            var target = rule.ResetPolicy switch
            {
                NativeAutomationResetPolicy.PerSession => perSession,
                NativeAutomationResetPolicy.PerEpisode => perEpisode,
                _ => null,
            };
            if (target is null || rule.ResetAccumulatorKeys.IsDefaultOrEmpty)
                continue;
            foreach (var key in rule.ResetAccumulatorKeys)
            {
                var lookup = accumulators.Lookup(key);
                if (lookup.Kind != NativeAccumulatorExpressionLookupKind.Found || lookup.Row is not { } row
                    || row.OrganizationId is { } owner && owner != organizationId
                    || row.LayoutId is { } layout && layout != layoutId)
                    throw new InvalidDataException("automation_rule_reset_key_invalid");
                // A key named by several rules is reset once.
                if (!target.Contains(row.Address))
                    target.Add(row.Address);
            }
        }
        return new([.. perSession], [.. perEpisode]);
    }
}
