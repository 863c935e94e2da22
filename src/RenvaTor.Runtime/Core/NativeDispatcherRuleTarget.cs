/*
 * Validates the inputs that pick which rulebooks a dispatcher evaluates for one node, and keeps
 * them as read-only properties. Any invalid value throws InvalidDataException with a fixed code.
 * Rulebook ids are checked, then stored in a fixed sorted order. The includeLayoutRules flag is
 * not stored: it only permits an empty rulebook list.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeDispatcherRuleTarget
{
    internal NativeDispatcherRuleTarget(
        Guid nodeId,
        NativeRuleScope scope,
        string methodOfOperation,
        IEnumerable<Guid> rulebookIds,
        NativeRuleExpressionContext observations,
        bool includeLayoutRules = false)
    {
        ArgumentNullException.ThrowIfNull(scope);
        ArgumentNullException.ThrowIfNull(observations);
        ArgumentNullException.ThrowIfNull(rulebookIds);
        // If the scope carries an element instance id, it must equal nodeId. The operation name
        // must be non-blank, at most 512 characters, free of leading or trailing whitespace and
        // free of control characters.
        if (nodeId == Guid.Empty ||
            scope.ElementInstanceId is Guid elementInstanceId && elementInstanceId != nodeId ||
            string.IsNullOrWhiteSpace(methodOfOperation) ||
            methodOfOperation.Length > 512 ||
            methodOfOperation != methodOfOperation.Trim() ||
            methodOfOperation.Any(char.IsControl))
        {
            throw new InvalidDataException("dispatcher_rule_target_invalid");
        }

        var unique = new HashSet<Guid>();
        foreach (var id in rulebookIds)
        {
            // The count check runs before Add, so 256 ids pass and a 257th throws. An empty or
            // repeated id also throws.
            if (id == Guid.Empty || unique.Count >= 256 || !unique.Add(id))
            {
                throw new InvalidDataException("dispatcher_rule_target_invalid");
            }
        }

        // An empty rulebook selection is accepted only when layout rules are included.
        if (unique.Count == 0 && !includeLayoutRules)
        {
            throw new InvalidDataException("dispatcher_rulebook_selection_required");
        }

        NodeId = nodeId;
        Scope = scope;
        MethodOfOperation = methodOfOperation;
        // Sorting by the ordinal "D" string form gives the same order whatever order the caller
        // supplied.
        RulebookIds = unique.OrderBy(id => id.ToString("D"), StringComparer.Ordinal).ToImmutableArray();
        Observations = observations;
    }

    internal Guid NodeId { get; }

    internal NativeRuleScope Scope { get; }

    internal string MethodOfOperation { get; }

    internal ImmutableArray<Guid> RulebookIds { get; }

    internal NativeRuleExpressionContext Observations { get; }
}
