namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>The references every behavior tree of a layout makes to the marker named directly as its contact test.</summary>
/// <remarks>
/// A literal target is a bound identity, like a literal arrival track, and it says which marker stands at what
/// it says — an identity carried by no block marker of the layout says nothing that can be believed, so it is
/// refused. The targets come from every tree of a layout: its automation rules, its shared modules and its
/// schedules, together with the schedules' operation lists.
/// </remarks>
internal static class NativeVirtualContactReferences
{
    /// <summary>Every target of <paramref name="definition"/>, under the name of the tree that names it.</summary>
    /// <returns>Each target once, with where it is written.</returns>
    internal static IEnumerable<(string Value, string Document)> Targets(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var seen = new HashSet<string>(StringComparer.Ordinal);

        foreach (NativeAutomationRuleDefinition rule in definition.AutomationRules.Rules)
        {
            var document = $"rule '{rule.Name}' ({rule.Id:D})";
            // The trigger is always read. The condition and the behavior tree are optional and add
            // nothing when null.
            foreach (var target in Condition(rule.Trigger).Concat(rule.Condition is null ? [] : Condition(rule.Condition))
                .Concat(rule.BehaviorTree is null ? [] : Tree(rule.BehaviorTree)))
            {
                // The set is shared across rules, modules, schedules and lists. Each target is
                // yielded once, under the first document that names it, so a later repeat is never
                // reported.
                if (seen.Add(target))
                {
                    yield return (target, document);
                }
            }
        }

        foreach (NativeAutomationModuleDefinition module in definition.AutomationRules.Modules.Modules)
        {
            foreach (var target in Tree(module.BehaviorTree))
            {
                if (seen.Add(target))
                {
                    yield return (target, $"Module '{module.Name}'");
                }
            }
        }

        var schedules = definition.AuthoredSchedules;
        foreach (AuthoredScheduleDefinition schedule in schedules.Schedules)
        {
            var document = $"schedule '{schedule.Name}' ({schedule.Id:D})";
            // The schedule condition and member entry conditions may be null or not condition
            // trees. OfType drops those, and default successor arrays add nothing.
            foreach (var tree in new[] { schedule.Condition }
                .Concat(schedule.Members.Select(member => member.EntryCondition))
                .Concat(schedule.Successors.IsDefault ? [] : schedule.Successors.Select(successor => successor.Condition))
                .OfType<RuleConditionTree>())
            {
                foreach (var target in tree.VirtualContactTargets())
                {
                    if (seen.Add(target))
                    {
                        yield return (target, document);
                    }
                }
            }
        }

        foreach (AuthoredScheduleOperationList list in schedules.OperationLists)
        {
            // Only lists whose tree is a behavior-tree node are searched. Any other tree
            // contributes no targets.
            if (list.Tree is NativeAutomationTreeNode tree)
            {
                foreach (var target in Tree(tree))
                {
                    if (seen.Add(target))
                    {
                        yield return (target, $"schedule operation list '{list.Name}'");
                    }
                }
            }
        }
    }

    /// <summary>Refuses <paramref name="definition"/> where one of its targets is not literal or names no block marker the layout carries.</summary>
    internal static void Require(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        IReadOnlySet<Guid> known = NativeMarkerContacts.Identities(definition.BlockStopGeometry);
        foreach ((var value, var document) in Targets(definition))
        {
            // A target that is not literal is refused before parsing. That ordering means
            // Guid.Parse only runs on literal values.
            var failure = !VirtualContactConditions.IsLiteralTarget(value)
                ? "rule_expression_virtual_contact_target_not_literal"
                : !known.Contains(Guid.Parse(value))
                    ? "organization_stop_geometry_condition_marker_unknown"
                    : null;
            if (failure is not null)
            {
                // The target is bounded before it is written to the trace. The exception carries
                // only the reason code.
                RuntimeTrace.Write($"layout {definition.LayoutId:D} refused {failure}: {document} tests the contact of marker {RuntimeTrace.Bounded(value)}, which no block marker of the layout carries by that identity");
                throw new InvalidDataException(failure);
            }
        }
    }

    /// <summary>Every marker identity <paramref name="definition"/>'s behavior trees name directly; a target that is not literal is left out.</summary>
    internal static IReadOnlySet<Guid> Of(LayoutRuntimeDefinition definition)
    {
        // Targets that are not literal map to Guid.Empty and are then filtered out. A literal
        // Guid.Empty would be dropped the same way.
        return Targets(definition)
            .Select(row => VirtualContactConditions.IsLiteralTarget(row.Value) ? Guid.Parse(row.Value) : Guid.Empty)
            .Where(id => id != Guid.Empty)
            .ToHashSet();
    }

    private static IEnumerable<string> Condition(NativeAutomationRuleCondition condition)
    {
        return (condition.Expression?.VirtualContactTargets() ?? Array.Empty<string>())
            .Concat(condition.Tree?.VirtualContactTargets() ?? Array.Empty<string>());
    }

    private static IEnumerable<string> Tree(NativeAutomationTreeNode node)
    {
        // Expression-valued properties are found by reflection, so a new expression property is
        // picked up without editing this method. Null values are dropped by OfType.
        var expressions = NodeExpressions.Select(property => property.GetValue(node) as NativeRuleExpression)
            .Concat(node.WeightExpressions)
            .Concat(node.Arguments.IsDefault ? [] : node.Arguments.Select(argument => argument.Expression))
            .Concat(node.Mutations.Select(mutation => mutation.ValueExpression))
            .OfType<NativeRuleExpression>();
        // Recursion covers every child node. A very deep tree deepens the chain of nested
        // enumerators to match.
        return expressions.SelectMany(expression => expression.VirtualContactTargets())
            .Concat(node.EnumerateChildren().SelectMany(Tree));
    }

    /// <summary>Every property of a behavior-tree node that holds a rule expression.</summary>
    private static readonly ImmutableArray<PropertyInfo> NodeExpressions = ImmutableCollectionsMarshal.AsImmutableArray(
        typeof(NativeAutomationTreeNode)
            .GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(property => property.PropertyType == typeof(NativeRuleExpression))
            .ToArray());
}
