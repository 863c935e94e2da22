/*
 * Turns a JSON automation-rule artifact into an immutable, priority-ordered catalog of rule
 * definitions, and derives new catalogs from it. Read checks the manifest, then sends each row by
 * schema version to ReadRule (legacy tree JSON), ReadExpressionRule (schema 2) or ReadTreeRule
 * (schema 3 on, with optional module and legacy rows). These readers share one id set, one slug
 * set and a node total passed by ref, so uniqueness and the node cap span the whole artifact, and
 * one refused row refuses it all. The With methods append or drop rules, keep priority order and
 * hash the source digest with the new material into a fresh digest.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationRuleCatalog
{
    /// <summary>
    /// Node types, after upper-casing, that Walk treats as groups: it only recurses into their
    /// "conditions" array, and operand counts are not checked by Walk.
    /// </summary>
    private static readonly HashSet<string> GroupKinds = new(StringComparer.Ordinal)
    {
        "AND",
        "OR",
        "NOT",
        "NAND",
        "NOR",
        "XOR",
        "ATLEAST",
        "ATMOST",
        "EXACTLY",
    };
    /// <summary>
    /// Leaf types Walk accepts, mapped to the dependency kind they record. Several types share a
    /// kind, and Walk deduplicates on (kind, target), so SENSORACTIVE and SENSORINACTIVE on the
    /// same sensor yield one Sensor dependency. Any type missing here, other than SKIPPED, is
    /// refused as an unknown kind.
    /// </summary>
    private static readonly Dictionary<string, NativeAutomationRuleDependencyKind> LeafKinds = new(StringComparer.Ordinal)
    {
        ["SENSORACTIVE"] = NativeAutomationRuleDependencyKind.Sensor,
        ["SENSORINACTIVE"] = NativeAutomationRuleDependencyKind.Sensor,
        ["BLOCKOCCUPIED"] = NativeAutomationRuleDependencyKind.Block,
        ["BLOCKCLEAR"] = NativeAutomationRuleDependencyKind.Block,
        ["TURNOUTREVERSE"] = NativeAutomationRuleDependencyKind.Turnout,
        ["TURNOUTNORMAL"] = NativeAutomationRuleDependencyKind.Turnout,
        ["SIGNALASPECT"] = NativeAutomationRuleDependencyKind.Signal,
        ["ROUTELOCKED"] = NativeAutomationRuleDependencyKind.Route,
        ["SCHEDULERUNNING"] = NativeAutomationRuleDependencyKind.Schedule,
        ["SCHEDULEIDLE"] = NativeAutomationRuleDependencyKind.Schedule,
        ["FLAGMANON"] = NativeAutomationRuleDependencyKind.Flagman,
        ["FLAGMANOFF"] = NativeAutomationRuleDependencyKind.Flagman,
        ["COUNTERON"] = NativeAutomationRuleDependencyKind.Counter,
        ["COUNTEROFF"] = NativeAutomationRuleDependencyKind.Counter,
        ["COUNTERVALUE"] = NativeAutomationRuleDependencyKind.Counter,
        ["METHODOFOPERATION"] = NativeAutomationRuleDependencyKind.Method,
        ["VIRTUALCONTACTON"] = NativeAutomationRuleDependencyKind.VirtualContact,
        ["VIRTUALCONTACTOFF"] = NativeAutomationRuleDependencyKind.VirtualContact,
        ["SWITCHON"] = NativeAutomationRuleDependencyKind.Control,
        ["SWITCHOFF"] = NativeAutomationRuleDependencyKind.Control,
        ["PUSHBUTTONPRESSED"] = NativeAutomationRuleDependencyKind.Control,
        ["PUSHBUTTONRELEASED"] = NativeAutomationRuleDependencyKind.Control,
        ["SCHEDULEACTIVEOUTWARD"] = NativeAutomationRuleDependencyKind.Schedule,
        ["TURNOUTSETISSET"] = NativeAutomationRuleDependencyKind.TurnoutSet,
    };
    /// <summary>
    /// One expected engine per schema 1 to 16. Read indexes this run by schemaVersion - 1, so
    /// schema 5 must declare an engineMinVersion equal to Schema5EngineVersion. Schemas above 16
    /// have no entry.
    /// </summary>
    private static readonly Version Schema1EngineVersion = new(1, 0);
    private static readonly Version Schema2EngineVersion = new(2, 0);
    private static readonly Version Schema3EngineVersion = new(3, 0);
    private static readonly Version Schema4EngineVersion = new(4, 0);
    private static readonly Version Schema5EngineVersion = new(5, 0);
    private static readonly Version Schema6EngineVersion = new(6, 0);
    private static readonly Version Schema7EngineVersion = new(7, 0);
    private static readonly Version Schema8EngineVersion = new(8, 0);
    private static readonly Version Schema9EngineVersion = new(9, 0);
    private static readonly Version Schema10EngineVersion = new(10, 0);
    private static readonly Version Schema11EngineVersion = new(11, 0);
    private static readonly Version Schema12EngineVersion = new(12, 0);
    private static readonly Version Schema13EngineVersion = new(13, 0);
    private static readonly Version Schema14EngineVersion = new(14, 0);
    private static readonly Version Schema15EngineVersion = new(15, 0);
    private static readonly Version Schema16EngineVersion = new(16, 0);
    internal const string ArtifactPath = "layout/automation-rules.json";
    /// <summary>
    /// Caps the raw artifact. Read refuses larger input before hashing and also passes this as the
    /// parser's limit.
    /// </summary>
    internal const int MaximumSourceBytes = 1_048_576;
    /// <summary>
    /// Applies to rule rows plus legacy rows in Read, and to the combined list in each appending
    /// With method.
    /// </summary>
    internal const int MaximumRules = 4096;
    /// <summary>
    /// Budget shared by every rule and module of one artifact through the ref totalNodes counter.
    /// It also caps reset-key arrays and is passed as the limit when action and condition JSON are
    /// parsed.
    /// </summary>
    internal const int MaximumTotalNodes = 65_536;
    /// <summary>
    /// Inclusive range for a literal speedStep on a StartSchedule action. MaximumSpeedStep also
    /// caps the signal-speed column name at 128 characters.
    /// </summary>
    internal const int MinimumSpeedStep = 2;
    internal const int MaximumSpeedStep = 128;
    internal const string VirtualContactLeavesUnsupported = "automation_rule_virtual_contacts_unsupported"; // schemas 1-27 fail closed on virtual-contact leaves; schema 28 executes them
    /// <summary>
    /// Stands for no artifact: SourcePresent is false, the digest is empty, there are no rules and
    /// the schema is 0, so every Has flag is false.
    /// </summary>
    internal static NativeAutomationRuleCatalog Absent { get; } =
        new(false, "", ImmutableArray<NativeAutomationRuleDefinition>.Empty, 0, 0);

    internal bool SourcePresent { get; }
    internal string SourceSha256 { get; }
    internal ImmutableArray<NativeAutomationRuleDefinition> Rules { get; }
    internal NativeAutomationModuleCatalog Modules { get; }
    /// <summary>
    /// Picks the module set a rule's tree resolves against. A function-macro rule whose ModuleId
    /// has a roster body uses that body; any other rule uses the catalog-wide Modules.
    /// WithFunctionMacros validates slots with the same choice.
    /// </summary>
    internal NativeAutomationModuleCatalog ModulesFor(NativeAutomationRuleDefinition rule)
    {
        ArgumentNullException.ThrowIfNull(rule);
        var trigger = rule.Trigger.FunctionMacroTrigger;
        return trigger is not null && RosterBodies.TryGetValue(trigger.ModuleId, out var body)
            ? body
            : Modules;
    }
    /// <summary>
    /// Schemas 1 to 26 and 28 to 36 run. Schema 27 and anything outside these ranges are refused,
    /// so Read throws automation_rule_schema_unsupported for 27 or 37.
    /// </summary>
    internal static bool RunsRuleSchema(int schemaVersion)
        => schemaVersion is >= 1 and <= 26 or >= 28 and <= 36;
    /// <summary>
    /// Module schema for a runnable schema 3 or later, with 17 read as 16. Schemas 1, 2 and
    /// unrunnable ones give null. Examples: 20 gives 20, 17 gives 16, and 2 gives null.
    /// </summary>
    internal static int? ModuleSchema(int schemaVersion)
        => RunsRuleSchema(schemaVersion) && schemaVersion >= 3
            ? schemaVersion == 17 ? 16 : schemaVersion
            : null;
    /// <summary>
    /// Taken from the manifest's skippedRuleCount (or skippedCount), not counted from rows. The
    /// With methods carry it unchanged.
    /// </summary>
    internal int SkippedRuleCount { get; }
    /// <summary>
    /// Stored as read, so a schema 17 catalog keeps 17 here even though its rows were read as
    /// schema 16. The appending With methods raise it to at least 16.
    /// </summary>
    internal int SchemaVersion { get; }
    // Keyed by module id.
    internal ImmutableDictionary<Guid, NativeAutomationModuleCatalog> RosterBodies { get; private init; } =
        ImmutableDictionary<Guid, NativeAutomationModuleCatalog>.Empty;
    /// <summary>
    /// Cached result of PrepareMemberSyntax. It is null until the first call, then reused for the
    /// life of this instance, even if the budget ran out part way.
    /// </summary>
    private ImmutableDictionary<object, object>? memberPreparation;
    private readonly object memberPreparationGate = new();
    /// <summary>
    /// Thrown only by the budget helpers to unwind preparation. PrepareMemberSyntax catches it and
    /// keeps what was built.
    /// </summary>
    private sealed class MemberPreparationLimit() : Exception;
    /// <summary>
    /// Work and storage budgets for the one preparation pass per instance. Once a charge exceeds
    /// what remains, the budget drops to zero and stays there.
    /// </summary>
    private int memberPreparationWork = 1_000_000;
    private int memberPreparationStorage = 65_536;

    // Bounded, cached preparation of member snapshots for every published expression root.
    internal IReadOnlyDictionary<object, object> PrepareMemberSyntax()
    {
        // Takes work units from memberPreparationWork. It is passed into PrepareMemberSnapshot so
        // nested work on every expression draws from this one budget. A charge equal to what
        // remains is allowed and leaves zero.
        void Charge(int amount)
        {
            if (amount > memberPreparationWork) { memberPreparationWork = 0; throw new MemberPreparationLimit(); }
            memberPreparationWork -= amount;
        }
        // Works like Charge but against memberPreparationStorage, counted in prepared entries.
        void Reserve(int amount)
        {
            if (amount > memberPreparationStorage) { memberPreparationStorage = 0; throw new MemberPreparationLimit(); }
            memberPreparationStorage -= amount;
        }
        // The lock makes the first caller build the map, while later or concurrent callers return
        // the cached one.
        lock (memberPreparationGate)
        {
            if (memberPreparation is not null) return memberPreparation;
            // Keys compare by reference, so two equal-valued but distinct syntax objects get
            // separate entries.
            var prepared = ImmutableDictionary.CreateBuilder<object, object>(ReferenceEqualityComparer.Instance);
            // Several rules can share one expression instance; this set makes each instance
            // prepared once.
            var distinct = new HashSet<NativeRuleExpression>(ReferenceEqualityComparer.Instance);
            try
            {
                // Base cost, so even an empty catalog spends one unit.
                Charge(1);
                foreach (var rule in Rules)
                    foreach (var expression in new NativeRuleExpression?[] { rule.Trigger.Expression, rule.Condition?.Expression })
                    {
                        // Each rule charges for both its trigger and condition slot, even when the
                        // slot is null.
                        Charge(1);
                        if (expression is not null && distinct.Add(expression))
                        {
                            var local = expression.PrepareMemberSnapshot(Charge, Reserve);
                            // The local snapshot is reserved and charged before any of its pairs
                            // are copied, so a snapshot is merged whole or not at all. A snapshot
                            // of 10 entries reserves 10 storage and charges 21 work first.
                            Reserve(local.Count);
                            Charge(checked(2 * local.Count + 1));
                            // A key already present from an earlier root is overwritten by the
                            // later root's value.
                            foreach (var pair in local)
                                prepared[pair.Key] = pair.Value;
                        }
                    }
            } catch (MemberPreparationLimit)
            {
            }
            // After a budget stop, the partial map built so far is published and cached, so later
            // calls return it without retrying.
            memberPreparation = prepared.ToImmutable();
            return memberPreparation;
        }
    }
    /// <summary>
    /// Falls back to the defaults when none is given. Read binds a policy tagged with its source
    /// and the artifact digest.
    /// </summary>
    internal NativeSignalCalculationPolicy SignalPolicy { get; }
    internal bool HasExpressionRules { get; }
    internal bool HasEventRules { get; }
    internal bool HasScheduledRules { get; }
    internal bool HasCrossRuleRules { get; }
    internal bool HasAccumulatorThresholdRules { get; }
    internal bool HasControlChangeRules { get; }
    internal bool HasCounterChangeRules { get; }

    /// <summary>
    /// The Has flags are computed once here from the rules passed in. A default or empty array
    /// gives false for all of them.
    /// </summary>
    private NativeAutomationRuleCatalog(
        bool present,
        string digest,
        ImmutableArray<NativeAutomationRuleDefinition> rules,
        int skipped,
        int schemaVersion,
        NativeAutomationModuleCatalog? modules = null,
        NativeSignalCalculationPolicy? signalPolicy = null)
    {
        SourcePresent = present;
        SourceSha256 = digest;
        Rules = rules;
        Modules = modules ?? NativeAutomationModuleCatalog.Empty;
        SkippedRuleCount = skipped;
        SchemaVersion = schemaVersion;
        SignalPolicy = signalPolicy ?? NativeSignalCalculationPolicy.Defaults;
        // Unlike the other flags, this one also depends on the schema: a schema 1 catalog reports
        // false whatever its triggers.
        HasExpressionRules = schemaVersion is >= 2 and <= 26 or >= 28 and <= 36
            && !rules.IsDefaultOrEmpty && rules.Any(static rule => rule.Trigger.IsExpression);
        HasEventRules = !rules.IsDefaultOrEmpty && rules.Any(static rule => rule.Trigger.IsEvent);
        HasScheduledRules = !rules.IsDefaultOrEmpty && rules.Any(static rule => rule.Trigger.IsScheduled);
        HasCrossRuleRules = !rules.IsDefaultOrEmpty && rules.Any(static rule => rule.Trigger.IsCrossRule);
        HasAccumulatorThresholdRules = !rules.IsDefaultOrEmpty
            && rules.Any(static rule => rule.Trigger.IsAccumulatorThreshold);
        HasControlChangeRules = !rules.IsDefaultOrEmpty
            && rules.Any(static rule => rule.Trigger.IsControlChange);
        HasCounterChangeRules = !rules.IsDefaultOrEmpty
            && rules.Any(static rule => rule.Trigger.IsCounterChange);
    }

    /// <summary>
    /// Reads one schema 3+ row into a behaviour-tree rule. In order, it refuses other
    /// representations, then reads identity and domain, then slug and enabled where the schema
    /// needs them. It then reads the trigger by kind, the optional condition, dependency targets
    /// from both expressions, the node count, the signal binding, the behaviour tree and the reset
    /// policy. FinishRule gets a null action, so the row needs a behaviour tree. The identities and
    /// slugs sets are shared with every other row of the artifact.
    /// </summary>
    private static NativeAutomationRuleDefinition ReadTreeRule(
        JsonElement row,
        HashSet<Guid> identities,
        ref int totalNodes,
        int schemaVersion,
        HashSet<string> slugs)
    {
        // A tree row may carry no legacy trigger or condition JSON, and no actionJson field at
        // all, even null, since HasField counts presence.
        RejectMixedTreeFields(row);
        if (HasField(row, "actionJson"))
            throw Invalid("automation_rule_representation_mixed");
        // Before schema 12, the reset fields must be absent altogether.
        if (schemaVersion < 12)
            RejectResetPolicyFields(row);
        var (id, targetId, domain, name, priority) = ReadIdentity(row, identities);
        // Only schedule, flagman, counter and layout are accepted. The signal domain was already
        // refused in ReadIdentity with its own reason.
        if (!IsSchema3Domain(domain))
            throw Invalid("automation_rule_domain_unsupported");
        var slug = "";
        var enabled = true;
        // Slug and enabled are required only in these schemas; elsewhere the rule keeps an empty
        // slug and starts enabled.
        if (schemaVersion is >= 9 and <= 16 or >= 18 and <= 26 or >= 28 and <= 36)
        {
            slug = ReadRequiredSlug(row, slugs);
            enabled = ReadRequiredEnabled(row);
        }
        // Trigger kinds match case-insensitively, so "event" and "EVENT" both take the Event
        // branch.
        var triggerKind = RuntimeDefinitionJson.Text(row, "triggerKind");
        var dependencies = ImmutableArray.CreateBuilder<NativeAutomationRuleDependency>();
        NativeAutomationRuleCondition trigger;
        if (triggerKind.Equals("Event", StringComparison.OrdinalIgnoreCase))
        {
            // Each spec trigger needs a schema that supports it and no expression text. Its
            // dependencies are taken from the parsed spec.
            RequireSpecTrigger(schemaVersion is >= 7 and <= 16 or >= 18 and <= 26 or >= 28 and <= 36);
            var spec = NativeAutomationEventTrigger.Read(RuntimeDefinitionJson.Text(row, "triggerSpecJson"));
            trigger = NativeAutomationRuleCondition.FromEvent(spec);
            // Adds one OperationEvent dependency per event type in the spec.
            foreach (var eventType in spec.EventTypes)
                dependencies.Add(new(NativeAutomationRuleDependencyKind.OperationEvent, eventType));
        }
        else if (triggerKind.Equals("Scheduled", StringComparison.OrdinalIgnoreCase))
        {
            RequireSpecTrigger(schemaVersion is >= 8 and <= 16 or >= 18 and <= 26 or >= 28 and <= 36);
            trigger = NativeAutomationRuleCondition.FromScheduled(NativeAutomationScheduledTrigger.Read(
                RuntimeDefinitionJson.Text(row, "triggerSpecJson"), schemaVersion));
            // A scheduled rule depends on itself: the target is the rule's own id in "D" form.
            dependencies.Add(new(NativeAutomationRuleDependencyKind.Scheduled, id.ToString("D")));
        }
        else if (triggerKind.Equals("CrossRule", StringComparison.OrdinalIgnoreCase))
        {
            RequireSpecTrigger(schemaVersion is >= 9 and <= 16 or >= 18 and <= 26 or >= 28 and <= 36);
            var spec = NativeAutomationCrossRuleTrigger.Read(RuntimeDefinitionJson.Text(row, "triggerSpecJson"));
            trigger = NativeAutomationRuleCondition.FromCrossRule(spec);
            // The upstream slug is recorded now, but its existence is checked only after all rows
            // are read, in RequireCrossRuleUpstreams.
            dependencies.Add(new(NativeAutomationRuleDependencyKind.CrossRule, spec.UpstreamRuleSlug));
        }
        else if (triggerKind.Equals("AccumulatorThreshold", StringComparison.OrdinalIgnoreCase))
        {
            RequireSpecTrigger(schemaVersion is >= 11 and <= 16 or >= 18 and <= 26 or >= 28 and <= 36);
            var spec = NativeAutomationAccumulatorThresholdTrigger.Read(RuntimeDefinitionJson.Text(row, "triggerSpecJson"));
            trigger = NativeAutomationRuleCondition.FromAccumulatorThreshold(spec);
            dependencies.Add(new(NativeAutomationRuleDependencyKind.AccumulatorThreshold, spec.AccumulatorKey));
        }
        else if (triggerKind.Equals("ControlChange", StringComparison.OrdinalIgnoreCase))
        {
            RequireSpecTrigger(schemaVersion is >= 18 and <= 26 or >= 28 and <= 36);
            var spec = NativeAutomationControlChangeTrigger.Read(RuntimeDefinitionJson.Text(row, "triggerSpecJson"));
            trigger = NativeAutomationRuleCondition.FromControlChange(spec);
            dependencies.Add(new(NativeAutomationRuleDependencyKind.ControlChange, spec.ControlId.ToString("D")));
        }
        else if (triggerKind.Equals("CounterChange", StringComparison.OrdinalIgnoreCase))
        {
            // No upper bound is given here. Schema 27 does not reach this point because
            // RunsRuleSchema and ValidateAuthoredTrees refuse it.
            RequireSpecTrigger(schemaVersion >= 21);
            var spec = NativeAutomationCounterChangeTrigger.Read(RuntimeDefinitionJson.Text(row, "triggerSpecJson"));
            trigger = NativeAutomationRuleCondition.FromCounterChange(spec);
            dependencies.Add(new(NativeAutomationRuleDependencyKind.CounterChange, spec.CounterId.ToString("D")));
        }
        else if (triggerKind.Equals("MarkerReached", StringComparison.OrdinalIgnoreCase))
        {
            RequireSpecTrigger(schemaVersion >= 31);
            var spec = NativeAutomationMarkerReachedTrigger.Read(RuntimeDefinitionJson.Text(row, "triggerSpecJson"));
            trigger = NativeAutomationRuleCondition.FromMarkerReached(spec);
            dependencies.Add(new(NativeAutomationRuleDependencyKind.MarkerReached, spec.MarkerId.ToString("D")));
        }
        else
        {
            // Any kind not matched above must be StateCondition, or it is refused. StateCondition
            // takes no spec JSON.
            if (!triggerKind.Equals("StateCondition", StringComparison.OrdinalIgnoreCase))
                throw Invalid("automation_rule_trigger_kind_unsupported");
            if (HasText(row, "triggerSpecJson"))
                throw Invalid("automation_rule_representation_mixed");
            trigger = CompileExpression(
                RuntimeDefinitionJson.Text(row, "triggerExpressionText"),
                "automation_rule_trigger_invalid",
                schemaVersion);
            // A state-condition rule records one StateCondition dependency with an empty target,
            // plus the fact targets added below.
            dependencies.Add(new(NativeAutomationRuleDependencyKind.StateCondition, ""));
        }
        NativeAutomationRuleCondition? condition = null;
        // An absent or empty condition means none. Whitespace-only text, however, goes to
        // CompileExpression and is refused.
        var conditionText = RuntimeDefinitionJson.Text(row, "conditionExpressionText", "", true);
        if (conditionText.Length > 0)
            condition = CompileExpression(conditionText, "automation_rule_condition_invalid", schemaVersion);
        // Either root may be null; AddTargets drops nulls with OfType.
        NativeRuleExpression?[] roots = [trigger.Expression, condition?.Expression];
        // Block dependencies gather both direct block facts and blocks named through train facts,
        // deduplicated ordinally across trigger and condition.
        AddTargets(NativeAutomationRuleDependencyKind.Block,
            static expression => expression.BlockFactTargets().Concat(expression.TrainFactBlockTargets()));
        AddTargets(NativeAutomationRuleDependencyKind.Counter, static expression => expression.CounterTargets());
        AddTargets(NativeAutomationRuleDependencyKind.VirtualContact, static expression => expression.VirtualContactTargets());
        AddTargets(NativeAutomationRuleDependencyKind.Schedule, static expression => expression.TrainFactScheduleTargets());
        // Each expression counts as one node however large it is, and the behaviour tree then adds
        // its own nodes through the same ref. With 65,535 already counted, a rule with a condition
        // reaches 65,537 and is refused.
        totalNodes = checked(totalNodes + 1 + (condition is null ? 0 : 1));
        if (totalNodes > MaximumTotalNodes)
            throw Invalid("automation_rule_total_nodes_exceeded");
        var (signalTableId, signalColumn) = ReadSignalBinding(row);
        var behaviorTree = NativeAutomationTreeNode.Read(
            RuntimeDefinitionJson.Text(row, "behaviorTreeJson"), ref totalNodes, schemaVersion);
        // Outside the schemas below, the rule keeps Never with no keys.
        var resetPolicy = NativeAutomationResetPolicy.Never;
        var resetKeys = ImmutableArray<string>.Empty;
        if (schemaVersion is >= 12 and <= 16 or >= 18 and <= 26 or >= 28 and <= 36)
            (resetPolicy, resetKeys) = ReadResetPolicy(row);
        return FinishRule(
            id,
            domain,
            targetId,
            name,
            priority,
            trigger,
            condition,
            null,
            dependencies,
            signalTableId,
            signalColumn,
            behaviorTree,
            slug,
            enabled,
            resetPolicy,
            resetKeys);

        // Support is checked first, so an unsupported spec kind reports unsupported rather than
        // mixed.
        void RequireSpecTrigger(bool supported)
        {
            if (!supported)
                throw Invalid("automation_rule_trigger_kind_unsupported");
            // A spec trigger refuses non-empty trigger expression text or trigger JSON alongside
            // it.
            if (HasText(row, "triggerExpressionText") || HasText(row, "triggerJson"))
                throw Invalid("automation_rule_representation_mixed");
        }

        // Adds one dependency of the given kind per distinct target found in either root. The
        // distinct pass is per call, so the same target may appear under two kinds.
        void AddTargets(
            NativeAutomationRuleDependencyKind kind,
            Func<NativeRuleExpression, IEnumerable<string>> targets)
        {
            foreach (var target in roots.OfType<NativeRuleExpression>()
                .SelectMany(targets)
                .Distinct(StringComparer.Ordinal))
                dependencies.Add(new(kind, target));
        }
    }

    /// <summary>
    /// Table id and column come as a pair: both absent gives (null, null), and exactly one present
    /// is refused as incomplete. The table must be a non-empty Guid, and the column at most 128
    /// characters with no control characters. For example, a valid table with an empty column is
    /// refused as incomplete.
    /// </summary>
    private static (Guid? TableId, string? Column) ReadSignalBinding(JsonElement row)
    {
        var table = RuntimeDefinitionJson.Text(row, "signalSpeedTableId", "", true);
        var column = RuntimeDefinitionJson.Text(row, "signalSpeedColumn", "", true);
        var hasTable = table.Length > 0;
        if (hasTable != column.Length > 0)
            throw Invalid("automation_rule_signal_binding_incomplete");
        if (!hasTable)
            return (null, null);
        if (!Guid.TryParse(table, out var tableId) || tableId == Guid.Empty)
            throw Invalid("automation_rule_signal_binding_invalid");
        if (column.Length > MaximumSpeedStep || column.Any(char.IsControl))
            throw Invalid("automation_rule_signal_binding_invalid");
        return (tableId, column);
    }

    private static void RejectMixedTreeFields(JsonElement row)
    {
        if (HasText(row, "triggerJson") || HasText(row, "conditionJson"))
            throw Invalid("automation_rule_representation_mixed");
    }

    private static void RejectResetPolicyFields(JsonElement row)
    {
        if (HasField(row, "resetPolicy") || HasField(row, "resetAccumulatorKeys"))
            throw Invalid("automation_rule_reset_policy_unsupported");
    }

    /// <summary>
    /// Called only for schemas 12 to 16, 18 to 26 and 28 to 36, where both fields are required. The
    /// policy name matches case-sensitively. Keys must be non-empty, ordinally unique strings, at
    /// most MaximumTotalNodes of them. Never goes with no keys, while any other policy needs at
    /// least one. For example, PerSession with [] is refused, as is Never with ["a"].
    /// </summary>
    private static (NativeAutomationResetPolicy Policy, ImmutableArray<string> Keys) ReadResetPolicy(JsonElement row)
    {
        var policyField = RuntimeDefinitionJson.Field(row, "resetPolicy");
        if (policyField.ValueKind is not JsonValueKind.String)
            throw Invalid("automation_rule_reset_policy_invalid");
        var policy = policyField.GetString() switch
        {
            "Never" => NativeAutomationResetPolicy.Never,
            "PerSession" => NativeAutomationResetPolicy.PerSession,
            "PerEpisode" => NativeAutomationResetPolicy.PerEpisode,
            _ => throw Invalid("automation_rule_reset_policy_invalid"),
        };
        var keysField = RuntimeDefinitionJson.Field(row, "resetAccumulatorKeys");
        if (keysField.ValueKind is not JsonValueKind.Array)
            throw Invalid("automation_rule_reset_policy_invalid");
        // The count is capped before the builder is sized from it.
        var count = keysField.GetArrayLength();
        if (count > MaximumTotalNodes)
            throw Invalid("automation_rule_reset_policy_invalid");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        var keys = ImmutableArray.CreateBuilder<string>(count);
        foreach (var item in keysField.EnumerateArray())
        {
            if (item.ValueKind is not JsonValueKind.String)
                throw Invalid("automation_rule_reset_policy_invalid");
            var key = item.GetString();
            if (string.IsNullOrEmpty(key) || !seen.Add(key))
                throw Invalid("automation_rule_reset_policy_invalid");
            keys.Add(key);
        }
        if ((policy == NativeAutomationResetPolicy.Never) != (keys.Count == 0))
            throw Invalid("automation_rule_reset_policy_invalid");
        return (policy, keys.ToImmutable());
    }

    /// <summary>
    /// Domains are compared case-insensitively; the row's own casing is kept in the definition.
    /// </summary>
    private static bool IsSchema3Domain(string domain)
        => domain.Equals("schedule", StringComparison.OrdinalIgnoreCase)
            || domain.Equals("flagman", StringComparison.OrdinalIgnoreCase)
            || domain.Equals("counter", StringComparison.OrdinalIgnoreCase)
            || domain.Equals("layout", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Reads id, target, domain, name and priority; priority defaults to 0. The id is added to the
    /// shared set at once, so a second row with the same id is refused wherever it appears, legacy
    /// rows included.
    /// </summary>
    private static (Guid Id, Guid TargetId, string Domain, string Name, int Priority) ReadIdentity(
        JsonElement row,
        HashSet<Guid> identities)
    {
        var id = RuntimeDefinitionJson.Id(row, "id");
        if (!identities.Add(id))
            throw Invalid("automation_rule_duplicate_id");
        var targetId = RuntimeDefinitionJson.Id(row, "targetId");
        var domain = RequiredName(row, "domain");
        // The signal domain is refused by name before any other domain check.
        if (domain.Equals("signal", StringComparison.OrdinalIgnoreCase))
            throw Invalid("automation_rule_signal_domain_rejected");
        return (id, targetId, domain, RequiredName(row, "name"), RuntimeDefinitionJson.Number(row, "priority", 0));
    }

    /// <summary>
    /// The slug must be a JSON string that IsValidSlug accepts and that no earlier row used,
    /// compared ordinally.
    /// </summary>
    private static string ReadRequiredSlug(JsonElement row, HashSet<string> slugs)
    {
        var field = RuntimeDefinitionJson.Field(row, "slug");
        if (field.ValueKind is not JsonValueKind.String)
            throw Invalid("automation_rule_slug_invalid");
        var slug = field.GetString();
        if (slug is null || !NativeAutomationCrossRuleTrigger.IsValidSlug(slug))
            throw Invalid("automation_rule_slug_invalid");
        if (!slugs.Add(slug))
            throw Invalid("automation_rule_duplicate_slug");
        return slug;
    }

    /// <summary>
    /// Only JSON true or false is accepted; a missing field or the string "true" is refused.
    /// </summary>
    private static bool ReadRequiredEnabled(JsonElement row)
    {
        var field = RuntimeDefinitionJson.Field(row, "enabled");
        if (field.ValueKind is JsonValueKind.True) return true;
        if (field.ValueKind is JsonValueKind.False) return false;
        throw Invalid("automation_rule_enabled_invalid");
    }

    /// <summary>
    /// Runs after every row is read, so an upstream rule may come later in the file. Only tree rows
    /// add slugs, so a cross-rule trigger must name a tree rule's slug. A rule naming its own slug
    /// passes this check.
    /// </summary>
    private static void RequireCrossRuleUpstreams(
        ImmutableArray<NativeAutomationRuleDefinition>.Builder compiled,
        HashSet<string> slugs)
    {
        foreach (var rule in compiled)
        {
            var crossRule = rule.Trigger.CrossRuleTrigger;
            if (crossRule is not null && !slugs.Contains(crossRule.UpstreamRuleSlug))
                throw Invalid("automation_rule_cross_rule_upstream_missing");
        }
    }

    /// <summary>
    /// Joins the parts into a definition, and exactly one of action and behaviour tree must be
    /// present. Dependencies are sorted by kind in enum order, then by target ordinally, so their
    /// order does not depend on reading order. A default reset-key array becomes empty.
    /// </summary>
    private static NativeAutomationRuleDefinition FinishRule(
        Guid id,
        string domain,
        Guid target,
        string name,
        int priority,
        NativeAutomationRuleCondition trigger,
        NativeAutomationRuleCondition? condition,
        NativeAutomationRuleAction? action,
        ImmutableArray<NativeAutomationRuleDependency>.Builder dependencies,
        Guid? signalTable,
        string? signalColumn,
        NativeAutomationTreeNode? behaviorTree,
        string slug = "",
        bool initiallyEnabled = true,
        NativeAutomationResetPolicy resetPolicy = NativeAutomationResetPolicy.Never,
        ImmutableArray<string> resetAccumulatorKeys = default)
    {
        if ((action is null) == (behaviorTree is null))
            throw Invalid("automation_rule_representation_mixed");
        var ordered = dependencies.ToImmutable()
            .OrderBy(static dependency => dependency.Kind)
            .ThenBy(static dependency => dependency.TargetId, StringComparer.Ordinal)
            .ToImmutableArray();
        return new NativeAutomationRuleDefinition(id, domain, target, name, priority, trigger, condition, action, ordered)
        {
            SignalSpeedTableId = signalTable,
            SignalSpeedColumn = signalColumn,
            BehaviorTree = behaviorTree,
            Slug = slug,
            InitiallyEnabled = initiallyEnabled,
            ResetPolicy = resetPolicy,
            ResetAccumulatorKeys = resetAccumulatorKeys.IsDefault ? ImmutableArray<string>.Empty : resetAccumulatorKeys,
        };
    }

    /// <summary>
    /// Blank text, failed compilation and a missing expression all throw with the caller's reason.
    /// A vocabulary refusal throws with the reason VocabularyRefusal returns, so which constructs
    /// are allowed depends on schemaVersion.
    /// </summary>
    private static NativeAutomationRuleCondition CompileExpression(string text, string invalid, int schemaVersion)
    {
        if (string.IsNullOrWhiteSpace(text))
            throw Invalid(invalid);
        var compilation = NativeRuleExpression.Compile(text);
        if (!compilation.Success || compilation.Expression is null)
            throw Invalid(invalid);
        var refusal = NativeRuleExpression.VocabularyRefusal(compilation.Expression, schemaVersion);
        if (refusal is not null)
            throw Invalid(refusal);
        return NativeAutomationRuleCondition.FromExpression(compilation.Expression, text);
    }

    /// <summary>
    /// Returns true for any non-null value that is not a string, such as 0 or {}, and for a
    /// non-empty string. Absent, null and "" count as no text.
    /// </summary>
    private static bool HasText(JsonElement row, string name)
    {
        var field = RuntimeDefinitionJson.Field(row, name);
        if (field.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null)
            return false;
        return field.ValueKind is not JsonValueKind.String || field.GetString() is { Length: > 0 };
    }

    /// <summary>
    /// Counts any present value, null included, unlike HasText.
    /// </summary>
    private static bool HasField(JsonElement row, string name)
        => RuntimeDefinitionJson.Field(row, name).ValueKind is not JsonValueKind.Undefined;

    /// <summary>
    /// Requires text of 1 to 1024 characters, not all whitespace and without control characters.
    /// </summary>
    private static string RequiredName(JsonElement row, string name)
    {
        var value = RuntimeDefinitionJson.Text(row, name);
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Any(char.IsControl))
            throw Invalid("automation_rule_text_invalid");
        return value;
    }

    /// <summary>
    /// Every refusal here is an InvalidDataException whose message is the reason code.
    /// </summary>
    private static System.IO.InvalidDataException Invalid(string reason, Exception? inner = null)
        => new(reason, inner);

    /// <summary>
    /// Reads the StartSchedule binding from the action body; other actions may carry no trainId,
    /// speedStep or speedExpressionText. For StartSchedule, step and expression are exclusive, a
    /// train needs one of them, and speed expressions are allowed only when schema2 is set. Returns
    /// (train, step, expression, text), and with nothing given all parts are empty.
    /// </summary>
    private static (Guid? TrainId, int? SpeedStep, NativeRuleExpression? SpeedExpression, string SpeedExpressionText) ReadScheduleBinding(
        JsonElement body,
        bool startSchedule,
        bool schema2)
    {
        var trainText = RuntimeDefinitionJson.Text(body, "trainId", "", true);
        var speedStep = RuntimeDefinitionJson.Field(body, "speedStep");
        var speedText = RuntimeDefinitionJson.Text(body, "speedExpressionText", "", true);
        var hasTrain = trainText.Length > 0;
        // A JSON null speedStep counts as absent.
        var hasStep = speedStep.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null);
        var hasExpression = speedText.Length > 0;
        if (!schema2 && hasExpression)
            throw Invalid("automation_rule_action_binding_invalid");
        if (!startSchedule)
        {
            if (hasTrain || hasStep || hasExpression)
                throw Invalid("automation_rule_action_binding_invalid");
            return (null, null, null, "");
        }
        if (hasStep && hasExpression)
            throw Invalid("automation_rule_action_binding_invalid");
        if (hasTrain && !(hasStep || hasExpression))
            throw Invalid("automation_rule_action_binding_incomplete");
        Guid? trainId = null;
        if (hasTrain)
        {
            if (!Guid.TryParse(trainText, out var parsed) || parsed == Guid.Empty)
                throw Invalid("automation_rule_action_binding_invalid");
            trainId = parsed;
        }
        if (hasExpression)
        {
            var compilation = NativeRuleExpression.Compile(speedText);
            if (!compilation.Success || compilation.Expression is null)
                throw Invalid("automation_rule_action_binding_invalid");
            // Speed expressions are checked against the schema 2 vocabulary whatever the caller's
            // schema.
            var refusal = NativeRuleExpression.VocabularyRefusal(compilation.Expression, 2);
            if (refusal is not null)
                throw Invalid(refusal);
            return (trainId, null, compilation.Expression, speedText);
        }
        // Reached only with no train, step or expression, since a train needs one of the two.
        if (!hasStep)
            return (null, null, null, "");
        // The step must be 2 to 128 inclusive, so 1 or 129 is refused. A train may come with it; a
        // step alone leaves the train null.
        var step = RuntimeDefinitionJson.Number(body, "speedStep", 0);
        if (step is < MinimumSpeedStep or > MaximumSpeedStep)
            throw Invalid("automation_rule_action_binding_invalid");
        return (trainId, step, null, "");
    }

    /// <summary>
    /// An empty authored value means not given. Otherwise it must parse to a non-empty Guid equal
    /// to the rule's target.
    /// </summary>
    private static void RequireActionTarget(string authored, Guid target)
    {
        if (authored.Length == 0) return;
        if (!Guid.TryParse(authored, out var parsed) || parsed == Guid.Empty || parsed != target)
            throw Invalid("automation_rule_target_mismatch");
    }

    /// <summary>
    /// Domain and action type match case-insensitively. Any other domain, layout included, matches
    /// no action, so legacy and expression rules cannot use it.
    /// </summary>
    private static bool ActionMatchesDomain(string domain, string action)
    {
        if (domain.Equals("schedule", StringComparison.OrdinalIgnoreCase))
            return action.Equals("StartSchedule", StringComparison.OrdinalIgnoreCase);
        if (domain.Equals("flagman", StringComparison.OrdinalIgnoreCase))
            return action.Equals("SetFlagmanOn", StringComparison.OrdinalIgnoreCase);
        return domain.Equals("counter", StringComparison.OrdinalIgnoreCase)
            && (action.Equals("IncrementCounter", StringComparison.OrdinalIgnoreCase)
                || action.Equals("DecrementCounter", StringComparison.OrdinalIgnoreCase)
                || action.Equals("ResetCounter", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Re-parses the tree's authored JSON, capped at MaximumTotalNodes, and walks it for
    /// dependencies.
    /// </summary>
    private static void CollectDependencies(
        RuleConditionTree tree,
        ImmutableArray<NativeAutomationRuleDependency>.Builder dependencies,
        HashSet<(NativeAutomationRuleDependencyKind, string)> seen,
        int schemaVersion)
        => Walk(
            RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(tree.AuthoredJson), MaximumTotalNodes),
            dependencies,
            seen,
            schemaVersion);

    /// <summary>
    /// Recursively walks one condition node. Group nodes need a conditions array and recurse into
    /// each child. Other nodes are leaves whose target must be non-blank, and SKIPPED leaves stop
    /// there and add nothing.
    /// </summary>
    private static void Walk(
        JsonElement node,
        ImmutableArray<NativeAutomationRuleDependency>.Builder dependencies,
        HashSet<(NativeAutomationRuleDependencyKind, string)> seen,
        int schemaVersion)
    {
        // Upper-cased with the invariant culture, so type names match case-insensitively.
        var kind = RuntimeDefinitionJson.Text(node, "type").ToUpperInvariant();
        if (string.IsNullOrWhiteSpace(kind))
            throw Invalid("automation_rule_condition_kind_unknown");
        if (GroupKinds.Contains(kind))
        {
            var children = RuntimeDefinitionJson.Field(node, "conditions");
            if (children.ValueKind is not JsonValueKind.Array)
                throw Invalid("automation_rule_tree_invalid");
            foreach (var child in RuntimeDefinitionJson.Rows(children))
                Walk(child, dependencies, seen, schemaVersion);
            return;
        }
        var target = RuntimeDefinitionJson.Text(node, "targetId", "", true);
        if (kind == "SKIPPED")
        {
            if (string.IsNullOrWhiteSpace(target))
                throw Invalid("automation_rule_leaf_target_missing");
            return;
        }
        if (!LeafKinds.TryGetValue(kind, out var dependencyKind))
            throw Invalid("automation_rule_condition_kind_unknown");
        // Leaves are gated by schema: virtual contacts from 28, panel control leaves from 31,
        // outward-journey from 32, and turnout-set from 33. For turnout-set leaves, the
        // literal-target check runs before the empty-target check.
        if (dependencyKind == NativeAutomationRuleDependencyKind.VirtualContact && schemaVersion < 28)
            throw Invalid(VirtualContactLeavesUnsupported);
        if (PanelControlLeaves.IsLeaf(kind) && schemaVersion < 31)
            throw Invalid("automation_rule_control_leaves_unsupported");
        if (kind == "SCHEDULEACTIVEOUTWARD" && schemaVersion < 32)
            throw Invalid("automation_rule_outward_journey_leaf_unsupported");
        if (kind == "TURNOUTSETISSET" && schemaVersion < 33)
            throw Invalid("automation_rule_turnout_set_leaf_unsupported");
        if (kind == "TURNOUTSETISSET" && !TurnoutSetActions.IsLiteralTarget(target))
            throw Invalid("rule_expression_turnout_set_target_not_literal");
        if (string.IsNullOrWhiteSpace(target))
            throw Invalid("automation_rule_leaf_target_missing");
        if (dependencyKind == NativeAutomationRuleDependencyKind.VirtualContact
            && !VirtualContactConditions.IsLiteralTarget(target))
            throw Invalid("rule_expression_virtual_contact_target_not_literal");
        // The seen set is shared between trigger and condition trees, so a target they both name
        // is recorded once.
        if (seen.Add((dependencyKind, target)))
            dependencies.Add(new(dependencyKind, target));
    }

    /// <summary>
    /// Reads one legacy row, used for schema 1 and for legacyRules in later artifacts. It refuses
    /// reset fields and every expression-era field, and needs trigger JSON while condition JSON is
    /// optional. It counts nodes from both trees, collects their leaf dependencies and reads an
    /// action with speed expressions refused.
    /// </summary>
    private static NativeAutomationRuleDefinition ReadRule(
        JsonElement row,
        HashSet<Guid> identities,
        ref int totalNodes,
        int schemaVersion)
    {
        RejectResetPolicyFields(row);
        RejectMixedExpressionFields(row);
        var (id, targetId, domain, name, priority) = ReadIdentity(row, identities);
        var triggerJson = RuntimeDefinitionJson.Text(row, "triggerJson");
        // A missing or blank triggerJson is refused, while an empty conditionJson means no
        // condition.
        if (string.IsNullOrWhiteSpace(triggerJson))
            throw Invalid("automation_rule_trigger_invalid");
        var triggerTree = RuleConditionTree.Read(triggerJson);
        var conditionJson = RuntimeDefinitionJson.Text(row, "conditionJson", "", true);
        var conditionTree = conditionJson.Length == 0 ? null : RuleConditionTree.Read(conditionJson);
        // Legacy trees count their real node totals against the shared cap.
        totalNodes = checked(totalNodes + triggerTree.NodeCount + (conditionTree?.NodeCount ?? 0));
        if (totalNodes > MaximumTotalNodes)
            throw Invalid("automation_rule_total_nodes_exceeded");
        var dependencies = ImmutableArray.CreateBuilder<NativeAutomationRuleDependency>();
        var seen = new HashSet<(NativeAutomationRuleDependencyKind, string)>();
        CollectDependencies(triggerTree, dependencies, seen, schemaVersion);
        if (conditionTree is not null)
            CollectDependencies(conditionTree, dependencies, seen, schemaVersion);
        var action = ReadAction(row, domain, targetId, schema2: false);
        return FinishRule(
            id,
            domain,
            targetId,
            name,
            priority,
            NativeAutomationRuleCondition.FromTree(triggerTree),
            conditionTree is null ? null : NativeAutomationRuleCondition.FromTree(conditionTree),
            action,
            dependencies,
            null,
            null,
            behaviorTree: null);
    }

    /// <summary>
    /// Any non-empty expression, spec, signal or behaviour-tree field marks the legacy row as
    /// mixed.
    /// </summary>
    private static void RejectMixedExpressionFields(JsonElement row)
    {
        if (HasText(row, "triggerKind")
            || HasText(row, "triggerExpressionText")
            || HasText(row, "conditionExpressionText")
            || HasText(row, "triggerSpecJson")
            || HasText(row, "signalSpeedTableId")
            || HasText(row, "signalSpeedColumn")
            || HasText(row, "behaviorTreeJson"))
            throw Invalid("automation_rule_representation_mixed");
    }

    /// <summary>
    /// Parses actionJson as an object with a non-blank type that fits the rule's domain. The
    /// optional targetId and scheduleId must each equal the rule's target. Hold-, position- or
    /// claim-key expression fields refuse the action whenever present. The authored JSON is kept on
    /// the action.
    /// </summary>
    private static NativeAutomationRuleAction ReadAction(JsonElement row, string domain, Guid target, bool schema2)
    {
        var actionJson = RuntimeDefinitionJson.Text(row, "actionJson");
        if (string.IsNullOrWhiteSpace(actionJson))
            throw Invalid("automation_rule_action_invalid");
        var body = RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(actionJson), MaximumTotalNodes);
        if (body.ValueKind is not JsonValueKind.Object)
            throw Invalid("automation_rule_action_invalid");
        var type = RuntimeDefinitionJson.Text(body, "type");
        if (string.IsNullOrWhiteSpace(type))
            throw Invalid("automation_rule_action_invalid");
        if (!ActionMatchesDomain(domain, type))
            throw Invalid("automation_rule_domain_action_mismatch");
        var authoredTarget = RuntimeDefinitionJson.Text(body, "targetId", "", true);
        var authoredSchedule = RuntimeDefinitionJson.Text(body, "scheduleId", "", true);
        RequireActionTarget(authoredTarget, target);
        RequireActionTarget(authoredSchedule, target);
        if (authoredTarget.Length > 0 && authoredSchedule.Length > 0
            && !authoredTarget.Equals(authoredSchedule, StringComparison.OrdinalIgnoreCase))
            throw Invalid("automation_rule_target_mismatch");
        if (HasField(body, "holdKeyExpressionText")
            || HasField(body, "positionExpressionText")
            || HasField(body, "claimKeyExpressionText"))
            throw Invalid("automation_rule_action_binding_invalid");
        var (trainId, speedStep, speedExpression, speedExpressionText) = ReadScheduleBinding(
            body,
            type.Equals("StartSchedule", StringComparison.OrdinalIgnoreCase),
            schema2);
        return new NativeAutomationRuleAction(type, target)
        {
            AuthoredActionJson = actionJson,
            TrainId = trainId,
            SpeedStep = speedStep,
            SpeedExpression = speedExpression,
            SpeedExpressionText = speedExpressionText,
        };
    }

    /// <summary>
    /// Reads layout/automation-rules.json: a manifest (schemaVersion, ruleCount, and from schema 4
    /// optionally moduleCount and engineMinVersion), the rule rows and, from schema 4, the module
    /// rows, legacy rows and signal policy. Schema 1 rows are legacy tree-JSON rules, schema 2 rows
    /// expression rules, and schema 3 and later behaviour-tree rules. Any refused row refuses the
    /// whole artifact.
    /// </summary>
    internal static NativeAutomationRuleCatalog Read(ReadOnlySpan<byte> source)
    {
        // Empty input and input over 1 MiB are refused before hashing. The digest covers the raw
        // bytes, so any byte change, whitespace included, gives a new digest.
        if (source.IsEmpty || source.Length > MaximumSourceBytes)
            throw Invalid("automation_rule_source_invalid");
        var digest = Convert.ToHexStringLower(SHA256.HashData(source));
        var root = RuntimeDefinitionJson.Parse(source.ToArray(), MaximumSourceBytes);
        if (root.ValueKind is not JsonValueKind.Object)
            throw Invalid("automation_rule_source_invalid");
        var manifest = RuntimeDefinitionJson.Field(root, "manifest");
        if (manifest.ValueKind is not JsonValueKind.Object)
            throw Invalid("automation_rule_manifest_invalid");
        // A missing schemaVersion reads as 0 and is refused as unsupported.
        var schemaVersion = RuntimeDefinitionJson.Number(manifest, "schemaVersion", 0);
        if (!RunsRuleSchema(schemaVersion))
            throw Invalid("automation_rule_schema_unsupported");
        // Schemas 1 to 16 name their own engine; a declared minimum must be exactly that one.
        Version[] engines = [Schema1EngineVersion, Schema2EngineVersion, Schema3EngineVersion, Schema4EngineVersion,
            Schema5EngineVersion, Schema6EngineVersion, Schema7EngineVersion, Schema8EngineVersion,
            Schema9EngineVersion, Schema10EngineVersion, Schema11EngineVersion, Schema12EngineVersion,
            Schema13EngineVersion, Schema14EngineVersion, Schema15EngineVersion, Schema16EngineVersion];
        // engineMinVersion is optional. If present, it must be a string that parses as a Version,
        // and for schemas 1 to 16 it must equal that schema's engine. Version compares all
        // components, so schema 5 accepts "5.0" but refuses "5.0.0". From schema 17, any parseable
        // version passes.
        var engineText = RuntimeDefinitionJson.Field(manifest, "engineMinVersion");
        if (engineText.ValueKind is not JsonValueKind.Undefined
            && (engineText.ValueKind is not JsonValueKind.String
                || !Version.TryParse(engineText.GetString(), out var engine)
                || schemaVersion <= engines.Length && engine != engines[schemaVersion - 1]))
            throw Invalid("automation_rule_engine_unsupported");
        // A missing ruleCount is refused as a count error before the array is examined. Otherwise
        // ruleCount must equal the rules array length, itself at most 4096; for example, ruleCount
        // 3 with two rows is refused as invalid rules.
        RequireCountField(manifest, "ruleCount");
        var rows = RuntimeDefinitionJson.Field(root, "rules");
        if (rows.ValueKind is not JsonValueKind.Array || rows.GetArrayLength() > MaximumRules
            || RuntimeDefinitionJson.Number(manifest, "ruleCount", -1) != rows.GetArrayLength())
            throw Invalid("automation_rule_rules_invalid");
        // One running node total, id set and slug set cover modules, rule rows and legacy rows
        // alike.
        var totalNodes = 0;
        var identities = new HashSet<Guid>();
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        var compiled = ImmutableArray.CreateBuilder<NativeAutomationRuleDefinition>();
        var modules = NativeAutomationModuleCatalog.Empty;
        if (schemaVersion == 1)
        {
            foreach (var row in RuntimeDefinitionJson.Rows(rows))
                compiled.Add(ReadRule(row, identities, ref totalNodes, schemaVersion));
        }
        else if (schemaVersion == 2)
        {
            foreach (var row in RuntimeDefinitionJson.Rows(rows))
                compiled.Add(ReadExpressionRule(row, identities, ref totalNodes));
        }
        else
        {
            // Schema 17 rows are read with the schema 16 rules.
            var treeSchema = schemaVersion == 17 ? 16 : schemaVersion;
            // Schema 3 forbids modules and moduleCount. Later schemas read modules only when
            // present, and before the rules, so module nodes count first. A declared moduleCount
            // must match the number of modules read.
            if (schemaVersion == 3)
                RejectSchema3ArtifactFields(root, manifest);
            else if (RuntimeDefinitionJson.Field(root, "modules").ValueKind is not JsonValueKind.Undefined)
            {
                modules = NativeAutomationModuleCatalog.Read(RuntimeDefinitionJson.Field(root, "modules"), ref totalNodes, treeSchema);
                if (RuntimeDefinitionJson.Field(manifest, "moduleCount").ValueKind is not JsonValueKind.Undefined
                    && RuntimeDefinitionJson.Number(manifest, "moduleCount", -1) != modules.Modules.Length)
                    throw Invalid("automation_rule_manifest_count_invalid");
            }
            foreach (var row in RuntimeDefinitionJson.Rows(rows))
                compiled.Add(ReadTreeRule(row, identities, ref totalNodes, treeSchema, slugs));
            // legacyRules, when present, must be an array and keep the combined rule count within
            // 4096. The length is widened to long before adding.
            var legacy = RuntimeDefinitionJson.Field(root, "legacyRules");
            if (legacy.ValueKind is not JsonValueKind.Undefined)
            {
                if (legacy.ValueKind is not JsonValueKind.Array
                    || (long)legacy.GetArrayLength() + compiled.Count > MaximumRules)
                    throw Invalid("automation_rule_limit_exceeded");
                // Legacy rows get the artifact's schemaVersion, not treeSchema, so their leaf
                // gates follow it.
                foreach (var row in RuntimeDefinitionJson.Rows(legacy))
                    compiled.Add(ReadRule(row, identities, ref totalNodes, schemaVersion));
            }
        }
        // Runs once over the modules and every rule's behaviour tree after all rows are read;
        // rules without a tree are left out.
        NativeAutomationTreeNode.ValidateGraph(
            modules,
            compiled.Select(static rule => rule.BehaviorTree).OfType<NativeAutomationTreeNode>());
        RequireCrossRuleUpstreams(compiled, slugs);
        // Policy binding follows row reading, so a row refusal is reported before any policy
        // error.
        var policy = BindSignalPolicy(root, schemaVersion, digest);
        // Rules run in priority order, ties broken by the ordinal "D" form of the id, the same
        // order the generated-rule merges keep.
        ImmutableArray<NativeAutomationRuleDefinition> ordered = [..compiled
            .OrderBy(static rule => rule.Priority)
            .ThenBy(static rule => rule.Id.ToString("D"), StringComparer.Ordinal)];
        // Rows the publisher left out of the artifact are counted in the manifest, never read here.
        var skipped = RuntimeDefinitionJson.Number(manifest, "skippedRuleCount",
            RuntimeDefinitionJson.Number(manifest, "skippedCount", 0));
        // Negative counts are refused; a missing count reads as 0.
        if (skipped < 0)
            throw Invalid("automation_rule_manifest_count_invalid");
        // RosterBodies start empty; only WithFunctionMacros adds them.
        return new(true, digest, ordered, skipped, schemaVersion, modules, policy);
    }

    /// <summary>
    /// Without a schema, authored trees are checked as catalog schema 17, whose trees follow the
    /// schema 16 rules.
    /// </summary>
    internal static void ValidateAuthoredTrees(ReadOnlySpan<byte> source)
        => ValidateAuthoredTrees(source, 17);

    /// <summary>
    /// Runs the row checks Read applies to tree artifacts, but with no manifest, digest, signal
    /// policy or result. Only catalog schemas 17 to 26 and 28 to 36 are accepted, and 17 is read
    /// with tree schema 16. Modules are read unconditionally, and legacy rows get
    /// catalogSchemaVersion.
    /// </summary>
    internal static void ValidateAuthoredTrees(ReadOnlySpan<byte> source, int catalogSchemaVersion)
    {
        if (catalogSchemaVersion is not (>= 17 and <= 26 or >= 28 and <= 36))
            throw Invalid("automation_rule_schema_unsupported");
        var treeSchema = (catalogSchemaVersion is >= 18 and <= 26 or >= 28 and <= 36)
            ? catalogSchemaVersion
            : 16;
        var root = RuntimeDefinitionJson.Parse(source.ToArray(), MaximumSourceBytes);
        var rows = RuntimeDefinitionJson.Field(root, "rules");
        var moduleRows = RuntimeDefinitionJson.Field(root, "modules");
        // Unlike Read, no ruleCount is compared; only the array shape and the 4096 cap are
        // checked.
        if (rows.ValueKind is not JsonValueKind.Array || rows.GetArrayLength() > MaximumRules)
            throw Invalid("automation_rule_rules_invalid");
        var totalNodes = 0;
        var modules = NativeAutomationModuleCatalog.Read(moduleRows, ref totalNodes, treeSchema);
        var identities = new HashSet<Guid>();
        var slugs = new HashSet<string>(StringComparer.Ordinal);
        var compiled = ImmutableArray.CreateBuilder<NativeAutomationRuleDefinition>();
        foreach (var row in RuntimeDefinitionJson.Rows(rows))
            compiled.Add(ReadTreeRule(row, identities, ref totalNodes, treeSchema, slugs));
        var legacy = RuntimeDefinitionJson.Field(root, "legacyRules");
        if (legacy.ValueKind is not JsonValueKind.Undefined)
        {
            if (legacy.ValueKind is not JsonValueKind.Array
                || (long)legacy.GetArrayLength() + compiled.Count > MaximumRules)
                throw Invalid("automation_rule_limit_exceeded");
            foreach (var row in RuntimeDefinitionJson.Rows(legacy))
                compiled.Add(ReadRule(row, identities, ref totalNodes, catalogSchemaVersion));
        }
        NativeAutomationTreeNode.ValidateGraph(
            modules,
            compiled.Select(static rule => rule.BehaviorTree).OfType<NativeAutomationTreeNode>());
        RequireCrossRuleUpstreams(compiled, slugs);
    }

    private static void RejectSchema3ArtifactFields(JsonElement root, JsonElement manifest)
    {
        // Schema 3 artifacts may carry neither a modules field nor a moduleCount, even as null.
        if (RuntimeDefinitionJson.Field(root, "modules").ValueKind is not JsonValueKind.Undefined
            || RuntimeDefinitionJson.Field(manifest, "moduleCount").ValueKind is not JsonValueKind.Undefined)
            throw Invalid("automation_rule_representation_mixed");
    }
    // Schemas without policy support refuse an authored policy and use the default.
    private static NativeSignalCalculationPolicy BindSignalPolicy(
        JsonElement root, int schemaVersion, string carrierDigest)
    {
        var policy = RuntimeDefinitionJson.Field(root, "signalPolicy");
        // Policies are read only for schemas 16, 18 to 26 and 28 to 36, so schema 17 is not among
        // them. An absent policy gives the defaults tagged "default"; a declared object is re-read
        // from its raw text and tagged "declared". Both carry the artifact digest.
        if (schemaVersion is not (16 or >= 18 and <= 26 or >= 28 and <= 36))
        {
            if (policy.ValueKind is not JsonValueKind.Undefined)
                throw Invalid("automation_rule_signal_policy_unsupported");
            return NativeSignalCalculationPolicy.Defaults.WithSource("default", carrierDigest);
        }
        if (policy.ValueKind is JsonValueKind.Undefined)
            return NativeSignalCalculationPolicy.Defaults.WithSource("default", carrierDigest);
        if (policy.ValueKind is not JsonValueKind.Object)
            throw Invalid("automation_rule_signal_policy_invalid");
        return NativeSignalCalculationPolicy.Read(
            Encoding.UTF8.GetBytes(policy.GetRawText())).WithSource("declared", carrierDigest);
    }
    /// <summary>
    /// Checks presence only; the caller compares the value.
    /// </summary>
    private static void RequireCountField(JsonElement manifest, string name)
    {
        if (RuntimeDefinitionJson.Field(manifest, name).ValueKind is JsonValueKind.Undefined)
            throw Invalid("automation_rule_manifest_count_invalid");
    }

    /// <summary>
    /// Reads one schema 2 row: a StateCondition trigger expression, an optional condition
    /// expression, an optional signal binding, and a required action that may use a speed
    /// expression. Tree, reset and spec fields are refused, and each expression counts as one node.
    /// Its only dependency is StateCondition, with no fact targets added from the expressions.
    /// </summary>
    private static NativeAutomationRuleDefinition ReadExpressionRule(
        JsonElement row,
        HashSet<Guid> identities,
        ref int totalNodes)
    {
        RejectResetPolicyFields(row);
        RejectMixedTreeFields(row);
        // behaviorTreeJson is refused even as null, while triggerSpecJson is refused only when it
        // has text.
        if (HasField(row, "behaviorTreeJson") || HasText(row, "triggerSpecJson"))
            throw Invalid("automation_rule_representation_mixed");
        var (id, targetId, domain, name, priority) = ReadIdentity(row, identities);
        var triggerKind = RuntimeDefinitionJson.Text(row, "triggerKind");
        if (!triggerKind.Equals("StateCondition", StringComparison.OrdinalIgnoreCase))
            throw Invalid("automation_rule_trigger_kind_unsupported");
        var trigger = CompileExpression(
            RuntimeDefinitionJson.Text(row, "triggerExpressionText"),
            "automation_rule_trigger_invalid",
            schemaVersion: 2);
        NativeAutomationRuleCondition? condition = null;
        var conditionText = RuntimeDefinitionJson.Text(row, "conditionExpressionText", "", true);
        if (conditionText.Length > 0)
            condition = CompileExpression(conditionText, "automation_rule_condition_invalid", schemaVersion: 2);
        totalNodes = checked(totalNodes + 1 + (condition is null ? 0 : 1));
        if (totalNodes > MaximumTotalNodes)
            throw Invalid("automation_rule_total_nodes_exceeded");
        var (signalTableId, signalColumn) = ReadSignalBinding(row);
        var action = ReadAction(row, domain, targetId, schema2: true);
        var dependencies = ImmutableArray.CreateBuilder<NativeAutomationRuleDependency>();
        dependencies.Add(new(NativeAutomationRuleDependencyKind.StateCondition, ""));
        return FinishRule(
            id,
            domain,
            targetId,
            name,
            priority,
            trigger,
            condition,
            action,
            dependencies,
            signalTableId,
            signalColumn,
            behaviorTree: null);
    }

    /// <summary>
    /// Appends rules compiled from the flagman definitions; with none compiled, it returns this
    /// catalog unchanged, digest included. Otherwise it re-checks the rule cap and id uniqueness,
    /// recounts nodes, validates every tree against Modules, and re-sorts by priority then id.
    /// </summary>
    internal NativeAutomationRuleCatalog WithFlagmanOperations(
        AutomationDefinitions definitions)
    {
        var operations = NativeFlagmanOperationRules.Compile(definitions);
        if (operations.IsDefaultOrEmpty) return this;
        var rules = Rules.AddRange(operations);
        if (rules.Length > MaximumRules
            || rules.Select(static rule => rule.Id).Distinct().Count() != rules.Length)
            throw Invalid("automation_flagman_operation_identity_invalid");
        // The node cap covers compiled rule trees and module bodies.
        var compiledNodes = rules.Sum(static rule => (long)(rule.BehaviorTree?.NodeCount ?? 1))
            + Modules.Modules.Sum(static row => (long)row.BehaviorTree.NodeCount);
        // Recounted from scratch, with a rule without a tree counting 1. So trees of 10 and 20,
        // plus one treeless rule and modules of 5 nodes, give 36.
        if (compiledNodes > MaximumTotalNodes)
            throw Invalid("automation_rule_total_nodes_exceeded");
        NativeAutomationTreeNode.ValidateGraph(
            Modules,
            rules.Select(static row => row.BehaviorTree).OfType<NativeAutomationTreeNode>());
        rules = [..rules
            .OrderBy(static rule => rule.Priority)
            .ThenBy(static rule => rule.Id.ToString("D"), StringComparer.Ordinal)];
        // The new digest hashes the old one with each flagman's id and its on and off operation
        // JSON, so a change to either alters the digest.
        var material = SourceSha256 + JsonSerializer.Serialize(definitions.Flagmen
            .Select(static row => new
            {
                row.Id,
                row.OnOperationsJson,
                row.OffOperationsJson,
            }));
        // The schema is raised to at least 16. A schema 1 catalog becomes 16, which also lets
        // HasExpressionRules count expression triggers.
        return new(
            true,
            Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(material))),
            rules,
            SkippedRuleCount,
            Math.Max(16, SchemaVersion),
            Modules,
            SignalPolicy)
        { RosterBodies = RosterBodies };
    }

    /// <summary>
    /// Appends prebuilt schedule-operation rules; an empty array returns this catalog unchanged. It
    /// checks the cap and id uniqueness over the combined list, validates the added rules' trees
    /// against Modules and re-sorts. The new digest hashes the old one with the caller's schedules
    /// digest under a fixed label.
    /// </summary>
    internal NativeAutomationRuleCatalog WithScheduleOperations(
        ImmutableArray<NativeAutomationRuleDefinition> operations,
        string schedulesSha256)
    {
        if (operations.IsDefaultOrEmpty) return this;
        var rules = Rules.AddRange(operations);
        if (rules.Length > MaximumRules
            || rules.Select(static row => row.Id).Distinct().Count() != rules.Length)
            throw Invalid("schedule_operation_rule_identity_invalid");
        NativeAutomationTreeNode.ValidateGraph(
            Modules,
            operations.Select(static row => row.BehaviorTree).OfType<NativeAutomationTreeNode>());
        rules = [..rules.OrderBy(static row => row.Priority)
            .ThenBy(static row => row.Id.ToString("D"), StringComparer.Ordinal)];
        var material = SourceSha256 + ":schedule-operations:" + schedulesSha256;
        var digest = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return new(
            true,
            digest,
            rules,
            SkippedRuleCount,
            Math.Max(16, SchemaVersion),
            Modules,
            SignalPolicy)
        { RosterBodies = RosterBodies };
    }

    /// <summary>
    /// Drops rules whose ids are in held; an empty set returns this catalog. The digest hashes the
    /// old one with the held ids sorted ordinally, so set order does not matter, and ids that match
    /// no rule still change it. Schema and rule order are kept.
    /// </summary>
    internal NativeAutomationRuleCatalog WithoutRules(IReadOnlySet<Guid> held)
    {
        ArgumentNullException.ThrowIfNull(held);
        if (held.Count == 0) return this;
        var rules = Rules.Where(row => !held.Contains(row.Id)).ToImmutableArray();
        var material = SourceSha256 + ":held:" + string.Join(",",
            held.Select(static id => id.ToString("D")).Order(StringComparer.Ordinal));
        var digest = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        return new(true, digest, rules, SkippedRuleCount, SchemaVersion, Modules, SignalPolicy)
        { RosterBodies = RosterBodies };
    }

    /// <summary>
    /// Appends function-macro slot rules and merges their roster bodies. Each slot's tree is
    /// validated against the body its trigger's ModuleId names in bodies, or else against Modules,
    /// the same choice ModulesFor makes later.
    /// </summary>
    internal NativeAutomationRuleCatalog WithFunctionMacros(
        ImmutableArray<NativeAutomationRuleDefinition> slots,
        ImmutableDictionary<Guid, NativeAutomationModuleCatalog>? bodies = null,
        string bodiesSha256 = "")
    {
        if (slots.IsDefaultOrEmpty) return this;
        bodies ??= ImmutableDictionary<Guid, NativeAutomationModuleCatalog>.Empty;
        var rules = Rules.AddRange(slots);
        if (rules.Length > MaximumRules
            || rules.Select(static row => row.Id).Distinct().Count() != rules.Length)
            throw Invalid("function_macro_rule_identity_invalid");
        foreach (var slot in slots)
        {
            var trigger = slot.Trigger.FunctionMacroTrigger;
            var modules = trigger is not null && bodies.TryGetValue(
                trigger.ModuleId, out var body) ? body : Modules;
            // A slot without a tree validates an empty sequence.
            IEnumerable<NativeAutomationTreeNode> trees = slot.BehaviorTree is { } tree ? [tree] : [];
            NativeAutomationTreeNode.ValidateGraph(modules, trees);
        }
        rules = [..rules
            .OrderBy(static rule => rule.Priority)
            .ThenBy(static rule => rule.Id.ToString("D"), StringComparer.Ordinal)];
        // The digest material lists distinct slot target ids in ordinal order, so two slots on one
        // target add it once. The bodies digest joins only when bodies is non-empty.
        var material = SourceSha256 + ":function-macros:" + string.Join(",",
            slots.Select(static row => row.TargetId.ToString("D"))
                .Distinct().Order(StringComparer.Ordinal))
            + (bodies.IsEmpty ? "" : ":roster-bodies:" + bodiesSha256);
        var digest = Convert.ToHexStringLower(
            SHA256.HashData(Encoding.UTF8.GetBytes(material)));
        // SetItems replaces an existing body under the same module id with the new one.
        return new(
            true,
            digest,
            rules,
            SkippedRuleCount,
            Math.Max(16, SchemaVersion),
            Modules,
            SignalPolicy)
        { RosterBodies = RosterBodies.SetItems(bodies) };
    }
}
