/*
 * Records one completed run of an upstream automation rule, which cross-rule triggers can match
 * and rule expressions can read. The constructor checks every argument in turn and throws an
 * ArgumentException carrying a coded message at the first failure, so every instance holds
 * consistent values. The ancestor list runs from the root rule to the upstream rule, and Depth is
 * derived from its length. StreamId, Sequence and Identity are all built from the upstream rule id
 * and invocation ordinal, and ExpressionValue exposes the fields as a record.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationCrossRuleOccurrence
{
    /// <summary>
    /// Caps the ancestor chain, so Depth is at most 16.
    /// </summary>
    internal const int MaximumAncestorCount = 17;
    internal NativeAutomationCrossRuleOccurrence(
        Guid upstreamRuleId,
        string upstreamRuleSlug,
        long invocationOrdinal,
        string completionKind,
        DateTimeOffset completedAtUtc,
        Guid rootRuleId,
        long rootInvocationOrdinal,
        ImmutableArray<Guid> ancestorRuleIds)
    {
        if (upstreamRuleId == Guid.Empty)
            throw new ArgumentException(
                "automation_cross_rule_occurrence_id_invalid",
                nameof(upstreamRuleId));
        if (rootRuleId == Guid.Empty)
            throw new ArgumentException(
                "automation_cross_rule_occurrence_id_invalid",
                nameof(rootRuleId));
        // Uses the same slug rule as trigger specs, so any slug a trigger accepts can also appear
        // here.
        if (!NativeAutomationCrossRuleTrigger.IsValidSlug(upstreamRuleSlug))
            throw new ArgumentException(
                "automation_cross_rule_occurrence_slug_invalid",
                nameof(upstreamRuleSlug));
        // Ordinals start at 1, so zero and negative values are rejected for both the invocation
        // and the root.
        if (invocationOrdinal <= 0)
            throw new ArgumentException(
                "automation_cross_rule_occurrence_ordinal_invalid",
                nameof(invocationOrdinal));
        if (rootInvocationOrdinal <= 0)
            throw new ArgumentException(
                "automation_cross_rule_occurrence_ordinal_invalid",
                nameof(rootInvocationOrdinal));
        // Only actual outcomes are allowed here; AnyEnd exists only as a trigger-side filter.
        if (completionKind is not (NativeAutomationCrossRuleTrigger.CompletionSuccess
            or NativeAutomationCrossRuleTrigger.CompletionFailed))
            throw new ArgumentException(
                "automation_cross_rule_occurrence_completion_invalid",
                nameof(completionKind));
        if (!IsUtc(completedAtUtc))
            throw new ArgumentException(
                "automation_cross_rule_occurrence_time_invalid",
                nameof(completedAtUtc));
        // IsDefault is tested first because reading Length on a default ImmutableArray throws.
        if (ancestorRuleIds.IsDefault
            || ancestorRuleIds.Length is < 1 or > MaximumAncestorCount)
            throw new ArgumentException(
                "automation_cross_rule_occurrence_ancestors_invalid",
                nameof(ancestorRuleIds));
        // Empty ids and repeated ids are both rejected, so the chain never visits a rule twice.
        HashSet<Guid> seenAncestors = [];
        foreach (Guid ancestorRuleId in ancestorRuleIds)
            if (ancestorRuleId == Guid.Empty || !seenAncestors.Add(ancestorRuleId))
                throw new ArgumentException(
                    "automation_cross_rule_occurrence_ancestors_invalid",
                    nameof(ancestorRuleIds));
        // For a root run with a single entry, the root and upstream ids must be the same; [R, M,
        // U] is valid only when rootRuleId is R and upstreamRuleId is U.
        if (ancestorRuleIds[0] != rootRuleId
            || ancestorRuleIds[^1] != upstreamRuleId)
            throw new ArgumentException(
                "automation_cross_rule_occurrence_ancestors_invalid",
                nameof(ancestorRuleIds));

        UpstreamRuleId = upstreamRuleId;
        UpstreamRuleSlug = upstreamRuleSlug;
        InvocationOrdinal = invocationOrdinal;
        CompletionKind = completionKind;
        CompletedAtUtc = completedAtUtc;
        RootRuleId = rootRuleId;
        RootInvocationOrdinal = rootInvocationOrdinal;
        AncestorRuleIds = ancestorRuleIds;
    }

    internal Guid UpstreamRuleId { get; }

    internal string UpstreamRuleSlug { get; }

    internal long InvocationOrdinal { get; }

    internal string CompletionKind { get; }

    internal DateTimeOffset CompletedAtUtc { get; }

    internal Guid RootRuleId { get; }

    internal long RootInvocationOrdinal { get; }

    internal ImmutableArray<Guid> AncestorRuleIds { get; }

    /// <summary>
    /// The D format gives the hyphenated 36-character form, so every occurrence of one upstream
    /// rule shares this stream.
    /// </summary>
    internal string StreamId => $"cross-rule:{UpstreamRuleId:D}";

    internal long Sequence => InvocationOrdinal;

    /// <summary>
    /// Invariant formatting keeps the id free of culture digit grouping, e.g. ordinal 42 gives
    /// "cross-rule:&lt;id&gt;:42".
    /// </summary>
    internal string Identity =>
        $"{StreamId}:{InvocationOrdinal.ToString(CultureInfo.InvariantCulture)}";

    /// <summary>
    /// A single-entry chain has depth 0, and [root, mid, upstream] has depth 2.
    /// </summary>
    internal int Depth => AncestorRuleIds.Length - 1;

    /// <summary>
    /// The ancestor ids themselves are not exposed, only their count through depth; completedAt
    /// uses round-trip "O" format and ends in +00:00 because the offset is always zero.
    /// </summary>
    internal NativeRuleExpressionValue ExpressionValue =>
        NativeRuleExpressionValue.Record([
            new("kind", NativeRuleExpressionValue.String("CrossRule")),
            new("id", NativeRuleExpressionValue.String(Identity)),
            new(
                "upstreamRuleId",
                NativeRuleExpressionValue.String(UpstreamRuleId.ToString("D"))),
            new(
                "upstreamRuleSlug",
                NativeRuleExpressionValue.String(UpstreamRuleSlug)),
            new(
                "upstreamInvocationOrdinal",
                NativeRuleExpressionValue.Number(InvocationOrdinal)),
            new("completionKind", NativeRuleExpressionValue.String(CompletionKind)),
            new(
                "completedAt",
                NativeRuleExpressionValue.String(
                    CompletedAtUtc.ToString("O", CultureInfo.InvariantCulture))),
            new(
                "rootRuleId",
                NativeRuleExpressionValue.String(RootRuleId.ToString("D"))),
            new(
                "rootInvocationOrdinal",
                NativeRuleExpressionValue.Number(RootInvocationOrdinal)),
            new("depth", NativeRuleExpressionValue.Number(Depth))
        ]);

    /// <summary>
    /// MinValue also has a zero offset, so it has to be excluded explicitly.
    /// </summary>
    private static bool IsUtc(DateTimeOffset value) =>
        value.Offset == TimeSpan.Zero && value != DateTimeOffset.MinValue;
}
