/*
 * Compiles the start, per-member section and finish operation-list references of authored
 * schedules into automation rules appended to a layout's rule catalogue, and caches the result per
 * definition object. Bind is the entry point. Compute walks the schedules, resolves each reference
 * from References against the operation-list table, validates each tree against the catalogue
 * modules, and builds one rule per reference through Rule and Identity. A schedule with a failing
 * reference, or one that would overrun the remaining rule or node budget, adds no rules and
 * records a refusal code instead. The resulting Binding holds the extended catalogue, the refusals
 * by schedule id, and the accepted trigger keys that Listens consults.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>True-time schedule-operation triggers.  The compiled catalogue is a pure,
/// identity-cached projection of the two public schedule header lanes that can carry timed
/// lists.  Validation proves every non-empty reference resolves, every member list is present,
/// and the generated rule/module identities fit the ordinary canonical catalogue.</summary>
internal static class NativeScheduleOperationRules
{
    internal const string Domain = "schedule-operations";
    internal const int ListSchemaVersion = 36;
    internal const string ModuleUnresolved = "schedule_operation_list_module_unresolved";
    internal const string Capacity = "schedule_operations_capacity";

    /// <summary>
    /// The table keys on object identity, so a cached Binding lives as long as its definition
    /// instance, and an equal but distinct definition is compiled again.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, Binding> Cache = new();

    internal static Binding Bind(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        return Cache.GetValue(definition, static value => Compute(value));
    }

    /// <summary>
    /// Null means the schedule produced no refusal: it was accepted, skipped, or had no references.
    /// </summary>
    internal static string? Refusal(LayoutRuntimeDefinition definition, Guid scheduleId)
        => Bind(definition).Refusals.GetValueOrDefault(scheduleId);

    internal static bool IsKey(string targetId)
        => targetId.StartsWith("schedule-operations:", StringComparison.Ordinal);

    /// <summary>
    /// Schedule rows retain unresolved authored UUID references, while this header holds the
    /// foreign key to its optional operation list.  The two stable slots match the explicit
    /// storage/DTO names; no surrogate reference IDs are synthesized.
    /// </summary>
    internal static IEnumerable<(string Slot, AuthoredScheduleMember? Member, string TreeId)> References(
        AuthoredScheduleDefinition schedule)
    {
        // References come in a fixed order: start first, then each member's section slots in
        // SectionSlots order, then finish. Empty start or finish ids and member slots with no list
        // are omitted.
        if (!string.IsNullOrEmpty(schedule.StartOperationsId))
            yield return ("start", null, schedule.StartOperationsId);
        foreach (var member in schedule.Members)
            foreach (var slot in AuthoredScheduleOperationSlot.SectionSlots)
                if (member.OperationsAt(slot) is { } treeId)
                    yield return (slot, member, treeId);
        if (!string.IsNullOrEmpty(schedule.FinishOperationsId))
            yield return ("finish", null, schedule.FinishOperationsId);
    }

    private static Binding Compute(LayoutRuntimeDefinition definition)
    {
        var catalog = definition.AutomationRules;
        var authored = definition.AuthoredSchedules;
        // With no usable authored data, the catalogue is returned unchanged with no refusals or
        // keys.
        if (!authored.IsPresent || authored.UnsupportedReason is not null
            || authored.OperationLists.IsDefaultOrEmpty)
            return new Binding(catalog, ImmutableDictionary<Guid, string>.Empty,
                               ImmutableHashSet<string>.Empty);

        // Lookup is case-sensitive, and a duplicate list id makes ToDictionary throw.
        var trees = authored.OperationLists.ToDictionary(row => row.Id, StringComparer.Ordinal);
        var rules = ImmutableArray.CreateBuilder<NativeAutomationRuleDefinition>();
        var refusals = ImmutableDictionary.CreateBuilder<Guid, string>();
        var keys = ImmutableHashSet.CreateBuilder<string>(StringComparer.Ordinal);
        // Global budgets are 4096 rules and 65536 nodes, reduced by what the catalogue already
        // holds. A rule without a tree counts as one node. For example, a catalogue of 4000 rules
        // leaves room for 96.
        var remainingRules = 4096 - catalog.Rules.Length;
        var remainingNodes = 65536L
            - catalog.Rules.Sum(static rule => (long)(rule.BehaviorTree?.NodeCount ?? 1))
            - catalog.Modules.Modules.Sum(static module => (long)module.BehaviorTree.NodeCount);
        var autoTrain = NativeAutoTrainTemplate.For(authored);
        var spontaneous = NativeAutoTrainTemplate.SpontaneousFor(authored);
        // Templates keep their native event drivers, but orchestration supplies the body to
        // schedules selected at activation.  Other unsupported definitions remain fail-closed.
        foreach (var schedule in authored.Schedules)
        {
            // Unsupported schedules are skipped without a refusal entry, except the auto-train and
            // spontaneous templates.
            if (schedule.UnsupportedReason is not null
                && !ReferenceEquals(schedule, autoTrain) && !ReferenceEquals(schedule, spontaneous))
                continue;
            var produced = new List<NativeAutomationRuleDefinition>();
            string? refusal = null;
            foreach (var (slot, member, treeId) in References(schedule))
            {
                // The first bad reference stops the schedule. A missing list and a list with no
                // tree both count as unknown.
                if (!trees.TryGetValue(treeId, out var list) || list.Tree is null)
                {
                    refusal = "schedule_operation_list_unknown";
                    break;
                }
                // Only InvalidDataException is mapped to a refusal. Any other exception from
                // validation propagates out of Bind.
                try { NativeAutomationTreeNode.ValidateGraph(catalog.Modules, [list.Tree]); }
                catch (InvalidDataException) { refusal = ModuleUnresolved; break; }
                produced.Add(Rule(schedule, slot, member, list, list.Tree));
            }
            var nodes = produced.Sum(static rule => (long)rule.BehaviorTree!.NodeCount);
            // Each schedule is all-or-nothing. Budgets shrink only for accepted schedules, so a
            // later, smaller schedule can still fit. For example, with 10 rules left, a schedule
            // needing 12 is refused, and one needing 3 is then accepted, leaving 7.
            if (refusal is null && (produced.Count > remainingRules || nodes > remainingNodes))
                refusal = Capacity;
            if (refusal is not null)
            {
                refusals[schedule.Id] = refusal;
                continue;
            }
            remainingRules -= produced.Count;
            remainingNodes -= nodes;
            rules.AddRange(produced);
            foreach (var rule in produced) keys.Add(rule.Trigger.ScheduleOperationTrigger!.Key);
        }
        return new Binding(
            rules.Count == 0 ? catalog : catalog.WithScheduleOperations(rules.ToImmutable(),
                                                                        authored.SourceSha256),
            refusals.ToImmutable(), keys.ToImmutable());
    }

    private static NativeAutomationRuleDefinition Rule(
        AuthoredScheduleDefinition schedule, string slot, AuthoredScheduleMember? member,
        AuthoredScheduleOperationList list, NativeAutomationTreeNode tree)
    {
        var trigger = new NativeScheduleOperationTrigger(schedule.Id, slot, member?.MemberId);
        // The id depends on the tree hash, so editing a list's content yields a new rule id.
        var id = Identity(schedule.Id, slot, member?.MemberId, list.TreeSha256);
        var name = Clip(schedule.Name) + " " + AuthoredScheduleOperationSlot.Label(slot)
            + " operations: " + Clip(list.Name);
        return new NativeAutomationRuleDefinition(
            id,
            Domain,
            schedule.Id,
            name,
            unchecked(int.MinValue + AuthoredScheduleOperationSlot.Rank(slot)),
            NativeAutomationRuleCondition.FromScheduleOperation(trigger),
            null,
            null,
            [new NativeAutomationRuleDependency(
                NativeAutomationRuleDependencyKind.Schedule, trigger.Key)])
        {
            BehaviorTree = tree,
            Slug = "schedule-operations-" + id.ToString("N")
        };
    }

    /// <summary>Stable across schedule renames.</summary>
    internal static Guid Identity(Guid scheduleId, string slot, Guid? memberId, string treeSha256)
    {
        // The name is left out of the hashed text, and a missing member is written as "-".
        var text = $"schedule-operations:{scheduleId:D}:{slot}:{memberId?.ToString("D") ?? "-"}:{treeSha256}";
        // The Guid is built directly from the first 16 bytes of the SHA-256 digest, with no
        // version bits set.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(text))[..16]);
    }

    private static string Clip(string value)
        => new(value.Take(120).Select(c => char.IsControl(c) ? ' ' : c).ToArray());

    internal sealed record Binding(NativeAutomationRuleCatalog Rules,
                                   ImmutableDictionary<Guid, string> Refusals,
                                   ImmutableHashSet<string> Keys)
    {
        /// <summary>
        /// Only rules accepted in Compute contributed keys, so refused or skipped schedules never
        /// listen.
        /// </summary>
        internal bool Listens(Guid scheduleId, string slot, Guid? memberId)
            => !Keys.IsEmpty && Keys.Contains(NativeScheduleOperationTrigger.KeyOf(
                scheduleId, slot, memberId));
    }
}
