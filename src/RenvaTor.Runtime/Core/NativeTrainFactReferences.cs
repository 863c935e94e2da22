using System.Collections.Immutable;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using static System.StringComparer;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The train facts and schedules references that a package authors in rule expressions, and their
/// refusal when the package does not carry one it describes.
/// </summary>
/// <remarks>
/// A rule, or a schedule operation list, is held when it references a train description or
/// schedule the package does not carry, directly or through a module it calls. This returns the
/// package it was given when nothing is held.
/// </remarks>
internal static class NativeTrainFactReferences
{
    /// <summary>
    /// The reason a train description reference is held: one the applied package cannot still
    /// name.
    /// </summary>
    internal const string DescriptionUnknown = "rule_expression_train_description_unknown";

    /// <summary>
    /// The reason a schedule reference is held: one the applied package cannot still name.
    /// </summary>
    internal const string ScheduleUnknown = "rule_expression_schedule_unknown";

    /// <summary>
    /// The definition with every rule and schedule operation list held whose expressions reference a
    /// train description or schedule the applied package does not carry.
    /// </summary>
    /// <remarks>
    /// A rule is held when its trigger, its condition, or any node of its behaviour tree references
    /// a train description or schedule the applied package does not carry. A behaviour tree module,
    /// standalone or reached through <c>Call routine</c>, is held when its own nodes do, and every
    /// rule that reaches it is held with it.
    /// </remarks>
    internal static LayoutRuntimeDefinition Hold(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);

        // Ids the package carries; a reference is known only when its parsed Guid is in one of
        // these sets.
        HashSet<Guid> descriptions = definition.AuthoredSchedules.TrainDescriptions.Select(static row => row.Id).ToHashSet();
        HashSet<Guid> schedules = definition.AuthoredSchedules.Schedules.Select(static row => row.Id).ToHashSet();

        // A module that carries one of those references is held with the reason a rule's own
        // reference would carry, and a module that calls a held module is held with the reason it
        // inherits.
        ImmutableArray<NativeAutomationModuleDefinition> rows = definition.AutomationRules.Modules.Modules;
        Dictionary<Guid, string> heldModules = new();
        foreach (NativeAutomationModuleDefinition row in rows)
        {
            // Only a module's own nodes are scanned here; modules held through what they call are
            // added by the loop below.
            if (Tree(row.BehaviorTree).Select(expression => Unknown(expression)).OfType<string>().FirstOrDefault() is { } direct)
            {
                heldModules[row.Id] = direct;
            }
        }

        string? Unknown(NativeRuleExpression expression)
        {
            foreach (string? trainDescription in expression.TrainDescriptionTargets())
            {
                // A target that does not parse as a Guid can never match the package's ids, so it
                // is held the same as an id the package lacks.
                if (!Guid.TryParse(trainDescription, out Guid id) || !descriptions.Contains(id))
                {
                    return $"{DescriptionUnknown}: the train description {trainDescription}";
                }
            }

            foreach (string? schedule in expression.TrainFactScheduleTargets())
            {
                if (!Guid.TryParse(schedule, out Guid id) || !schedules.Contains(id))
                {
                    return $"{ScheduleUnknown}: the schedule {schedule}";
                }
            }

            return null;
        }

        // Holding spreads one call level per pass; the loop repeats until a pass holds nothing
        // new, so a chain of any depth is held. Each pass holds at least one more module or stops,
        // so it ends after at most as many passes as there are modules.
        bool grew = true;
        while (grew)
        {
            grew = false;
            foreach (NativeAutomationModuleDefinition row in rows.Where(row => !heldModules.ContainsKey(row.Id)))
            {
                // Only the first held callee is taken, so a module inherits one reason even when
                // it calls several held modules.
                if (Calls(row.BehaviorTree).FirstOrDefault(heldModules.ContainsKey) is { } caller
                    && caller != Guid.Empty
                    && heldModules.TryGetValue(caller, out string? reason))
                {
                    heldModules[row.Id] = reason;
                    grew = true;
                }
            }
        }

        // A reference held at the top level sits on the first line the scan reaches: a trigger, then
        // a condition, then the tree's own expression nodes and the module bodies it reaches.
        string? Held(IEnumerable<NativeRuleExpression> expressions, NativeAutomationTreeNode? tree)
        {
            string? reason = expressions.Select(Unknown).OfType<string>().FirstOrDefault();
            if (reason is not null)
            {
                return reason;
            }

            if (tree is null)
            {
                return null;
            }

            reason = Tree(tree).Select(Unknown).OfType<string>().FirstOrDefault();
            // A direct reference in the tree wins over one inherited through a called module, so
            // the logged reason names the nearest cause.
            return reason ?? Calls(tree).Select(id => heldModules.TryGetValue(id, out string? module) ? module : null)
                .FirstOrDefault(found => found is not null);
        }

        HashSet<Guid> held = new();
        foreach (NativeAutomationRuleDefinition rule in definition.AutomationRules.Rules)
        {
            if (Held(new[] { rule.Trigger.Expression, rule.Condition?.Expression }.OfType<NativeRuleExpression>(), rule.BehaviorTree) is { } reason)
            {
                held.Add(rule.Id);
                Log(definition, $"rule '{rule.Name}' ({rule.Id:D})", reason);
            }
        }

        // A schedule operation list whose tree carries such a reference is held the same way: it
        // keeps its name and loses its tree. Operation lists without a tree are untouched.
        ImmutableArray<AuthoredScheduleOperationList> lists = definition.AuthoredSchedules.OperationLists;
        ImmutableArray<AuthoredScheduleOperationList>.Builder admitted = ImmutableArray.CreateBuilder<AuthoredScheduleOperationList>(lists.IsDefault ? 0 : lists.Length);
        bool changed = false;
        // A default array is read as empty, so the builder and the loop agree on the count.
        foreach (AuthoredScheduleOperationList list in lists.IsDefault ? ImmutableArray<AuthoredScheduleOperationList>.Empty : lists)
        {
            if (list.Tree is { } tree && Held(Array.Empty<NativeRuleExpression>(), tree) is { } reason)
            {
                Log(definition, $"schedule operation list '{list.Name}'", reason);

                // the reason is headed by its name; the list keeps that name as why it does not run.
                admitted.Add(list with { Tree = null, UnsupportedReason = reason[..reason.IndexOf(':')], TreeReason = reason[..reason.IndexOf(':')] });
                changed = true;
                continue;
            }

            admitted.Add(list);
        }

        // Returning the same instance when nothing is held lets callers compare references to see
        // whether anything changed.
        if (held.Count == 0 && !changed)
        {
            return definition;
        }

        LayoutRuntimeDefinition narrowed = definition with
        {
            AutomationRules = held.Count == 0 ? definition.AutomationRules : definition.AutomationRules.WithoutRules(held),
            // Operation lists are replaced only when one was held, and the rebuilt array keeps the
            // original order.
            AuthoredSchedules = !changed ? definition.AuthoredSchedules : definition.AuthoredSchedules with { OperationLists = admitted.MoveToImmutable() },
        };
        return narrowed;
    }

    private static void Log(LayoutRuntimeDefinition definition, string what, string reason) => RuntimeTrace.Write(
        $"layout {definition.LayoutId:D} holds {what}: it tests {RuntimeTrace.Bounded(reason)}, which the package does not "
        + "carry, so it does not run. Import the layout again so its rules and its schedules come from the same file.");

    /// <summary>Every module id a tree and its subtrees call.</summary>
    private static IEnumerable<Guid> Calls(NativeAutomationTreeNode node)
    {
        Guid? own = node.Kind == "CallModule" && node.ModuleId is { } id ? id : null;
        return (own is { } called ? new[] { called } : Enumerable.Empty<Guid>())
            .Concat(node.EnumerateChildren().SelectMany(Calls));
    }

    /// <summary>The rule expressions a tree carries, on its own nodes and its children's.</summary>
    private static IEnumerable<NativeRuleExpression> Tree(NativeAutomationTreeNode node)
    {
        return NodeExpressions.Select(property => property.GetValue(node) as NativeRuleExpression)
            .Concat(node.WeightExpressions)
            .Concat(node.Arguments.IsDefault ? [] : node.Arguments.Select(argument => argument.Expression))
            .Concat(node.Mutations.Select(mutation => mutation.ValueExpression))
            .OfType<NativeRuleExpression>()
            .Concat(node.EnumerateChildren().SelectMany(Tree));
    }

    /// <summary>
    /// Every expression-typed property of a node is found once by reflection, so an expression
    /// property added to the node type is scanned without changing this scan.
    /// </summary>
    private static readonly ImmutableArray<PropertyInfo> NodeExpressions = ImmutableCollectionsMarshal.AsImmutableArray(
        typeof(NativeAutomationTreeNode).GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
            .Where(property => property.PropertyType == typeof(NativeRuleExpression)).ToArray());
}
