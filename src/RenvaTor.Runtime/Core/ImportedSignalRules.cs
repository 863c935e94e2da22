using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Decides which automation rules set the aspect of an imported signal mast.
/// </summary>
internal static class ImportedSignalRules
{
    /// <summary>
    /// The rules that set one of this definition's imported masts, keyed by the
    /// rule's own id.
    /// </summary>
    internal static FrozenSet<Guid> Ids(
        LayoutRuntimeDefinition definition,
        IEnumerable<NativeAutomationRuleDefinition> rules)
    {
        // Null arguments throw at once instead of when the lazy query below is enumerated.
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(rules);

        var masts = definition.SignalMasts
            .Where(static mast => mast.SignalLogic == SignalLogicKind.Imported)
            .ToArray();
        // Returns early so that rules are never walked when no mast uses imported logic.
        if (masts.Length == 0)
        {
            return FrozenSet<Guid>.Empty;
        }

        // A rule may target a mast by its node id, its mast id or any head bound to it, so all
        // three go into one lookup set.
        var signals = masts
            .SelectMany(static mast => new[] { mast.NodeId, mast.MastId })
            .Concat(
                definition.SignalHeadBindings
                    .Where(head => masts.Any(mast => mast.MastId == head.MastId))
                    .Select(static head => head.HeadId))
            .ToHashSet();
        // Rules without a behaviour tree are left out; a rule counts once however many of its
        // nodes match.
        return rules
            .Where(rule => rule.BehaviorTree is { } root && SetsImportedAspect(root, signals, depth: 0))
            .Select(static rule => rule.Id)
            .ToFrozenSet();
    }

    /// <summary>
    /// Walks both Children and the single Child, matching if any node at any depth up to the limit
    /// sets one of the aspects.
    /// </summary>
    private static bool SetsImportedAspect(
        NativeAutomationTreeNode node,
        HashSet<Guid> signals,
        int depth)
    {
        // A document cannot make the reader walk without bound.
        if (depth > 64)
        {
            // A tree deeper than 64 is treated as not setting an aspect, not as an error.
            return false;
        }

        // Only the generic set-signal-aspect action decides this.
        if (node.ActionType is { } type
            && NativeAutomationRuleAction.IsSetSignalAspect(type)
            && Literal(node.TargetExpressionText ?? "") is { } target
            && signals.Contains(target))
        {
            return true;
        }

        // A default ImmutableArray would throw on Any, so the default case is checked first.
        if (!node.Children.IsDefaultOrEmpty
            && node.Children.Any(child => SetsImportedAspect(child, signals, depth + 1)))
        {
            return true;
        }

        return node.Child is { } child
            && SetsImportedAspect(child, signals, depth + 1);
    }

    /// <summary>
    /// Only a quoted, non-empty Guid literal identifies a mast here.
    /// </summary>
    private static Guid? Literal(string text)
    {
        var value = text.Trim();
        // Length above 2 ensures at least one character between the quotes; matching quotes are
        // required, so 'x" fails, and the empty Guid is rejected.
        return value.Length > 2
            && (value[0] == '\'' && value[^1] == '\'' || value[0] == '"' && value[^1] == '"')
            && Guid.TryParse(value[1..^1], out var id)
            && id != Guid.Empty
                ? id
                : null;
    }
}
