/*
 * Turns JSON behaviour-tree text into an immutable node graph and later checks that graph against
 * a module catalog. Read parses the text, and ReadNode dispatches on the canonical kind to one
 * reader per kind. Each reader demands an exact field roster, compiles its expressions, and builds
 * the node through Finish or the constructor, which record subtree size, deepest level and whether
 * a deferred node lies below. Read adds each tree's node count to a caller-held total, so one
 * counter is threaded through every Read of a snapshot. Module calls are only recorded at read
 * time; ValidateGraph runs afterwards to resolve them, match signatures, reject cycles and bound
 * expanded depth.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text;
using System.Text.Json;

// The persisted behaviour-tree node. The vocabulary is fixed, traversal is
// deterministic (sequence: children in listed order until one fails;
// selector: until one succeeds), and Read compiles every node-level
// expression at import so the definition snapshot is total: a half-valid
// tree never activates. Call nodes validate the frozen signature (exactly
// the declared inputs, supplied once) and enforce the nesting depth bound
// over tree plus expanded sub-definitions; CallModule is the sole reference
// node and NativeAutomationModuleCatalog the sole resolver.
internal sealed class NativeAutomationTreeNode
{
    /// <summary>
    /// Kind names as nodes store them. CanonicalKind matches input case-insensitively and always
    /// returns one of these spellings, so later code compares Kind with plain ordinal equality.
    /// </summary>
    internal const string Sequence = "Sequence";

    internal const string Selector = "Selector";

    internal const string Condition = "Condition";

    internal const string AssertState = "AssertState";

    internal const string Action = "Action";

    internal const string CallModule = "CallModule";

    internal const string Wait = "Wait";

    internal const string Delay = "Delay";

    internal const string Inverter = "Inverter";

    internal const string Cooldown = "Cooldown";

    internal const string Repeat = "Repeat";

    internal const string Parallel = "Parallel";

    internal const string Probabilistic = "Probabilistic";

    /// <summary>
    /// These are not node kinds but the two Parallel policy words that CanonicalPolicy accepts.
    /// </summary>
    internal const string RequireAll = "RequireAll";

    internal const string RequireAny = "RequireAny";

    internal const string Effect = "Effect";

    internal const string RandomDelay = "RandomDelay";

    /// <summary>
    /// Steps, Label, Goto and SkipUnless form the step-list vocabulary. Only Steps may appear as an
    /// ordinary node; the other three are accepted only as direct entries of a Steps node, through
    /// ReadStep.
    /// </summary>
    internal const string Steps = "Steps";

    internal const string Label = "Label";

    internal const string Goto = "Goto";

    internal const string SkipUnless = "SkipUnless";

    internal const int MaximumRepeatCount = 4096;

    /// <summary>
    /// ReadEffect accepts between one and this many mutation rows in one Effect node, both ends
    /// inclusive.
    /// </summary>
    internal const int MaximumEffectMutations = 256;

    // Bounds on one tree: its node count, and its nesting depth including
    // the sub-definitions that blocking module calls expand.
    internal const int MaximumNodes = 4_096;

    /// <summary>
    /// The root is read at depth 1, so a depth above 32 is refused: a chain of 32 nested nodes is
    /// the longest accepted. ValidateGraph applies the same bound to module heights, and to tree
    /// depth plus the heights of blocking calls.
    /// </summary>
    internal const int MaximumDepth = 32;

    // Bounds both the encoded size of one serialized tree and the total
    // node count of the whole snapshot.
    internal const int MaximumSerializedNodes = 65_536;

    /// <summary>
    /// Private, so every node comes from one of the readers below. They pass empty strings and null
    /// expressions for the slots their kind does not use, and non-default arrays for children and
    /// arguments.
    /// </summary>
    private NativeAutomationTreeNode(
        string kind,
        System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode> children,
        NativeAutomationTreeNode child,
        string expressionText,
        NativeRuleExpression expression,
        string actionType,
        string targetExpressionText,
        NativeRuleExpression targetExpression,
        string trainExpressionText,
        NativeRuleExpression trainExpression,
        string speedExpressionText,
        NativeRuleExpression speedExpression,
        System.Guid? moduleId,
        System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument> arguments,
        int nodeCount,
        int depth,
        string policy = "",
        System.Collections.Immutable.ImmutableArray<string> weightTexts = default,
        System.Collections.Immutable.ImmutableArray<NativeRuleExpression> weightExpressions = default,
        System.Collections.Immutable.ImmutableArray<NativeAutomationEffectMutation> mutations = default,
        string holdKeyExpressionText = "",
        NativeRuleExpression holdKeyExpression = null,
        string positionExpressionText = "",
        NativeRuleExpression positionExpression = null,
        string claimKeyExpressionText = "",
        NativeRuleExpression claimKeyExpression = null,
        string stateExpressionText = "",
        NativeRuleExpression stateExpression = null,
        string aspectExpressionText = "",
        NativeRuleExpression aspectExpression = null,
        string amountExpressionText = "",
        NativeRuleExpression amountExpression = null,
        string valueExpressionText = "",
        NativeRuleExpression valueExpression = null,
        string functionExpressionText = "",
        NativeRuleExpression functionExpression = null,
        string modeExpressionText = "",
        NativeRuleExpression modeExpression = null,
        string durationMsExpressionText = "",
        NativeRuleExpression durationMsExpression = null,
        string minimumMsExpressionText = "",
        NativeRuleExpression minimumMsExpression = null,
        string maximumMsExpressionText = "",
        NativeRuleExpression maximumMsExpression = null,
        string trainSource = "",
        string endExpressionText = "",
        NativeRuleExpression endExpression = null,
        string locoFunctionMembers = "",
        string uncoupleEnd = "",
        string uncoupleCut = "",
        string exitExpressionText = "",
        NativeRuleExpression exitExpression = null,
        string trackExpressionText = "",
        NativeRuleExpression trackExpression = null,
        // Whether a CallModule blocks its parent until the module finishes
        // (true) or starts the module detached while the parent continues.
        // Only meaningful for CallModule.
        bool waitsForModule = true,
        // A Steps child's own label, and a Goto node's target (a child
        // index). Absent by default.
        string stepLabel = "",
        int? gotoTarget = null,
        string boundaryExpressionText = "",
        NativeRuleExpression boundaryExpression = null,
        string separateCount = "",
        string confirmation = "",
        string partnerExpressionText = "",
        NativeRuleExpression partnerExpression = null,
        string partnerBlockExpressionText = "",
        NativeRuleExpression partnerBlockExpression = null)
    {
        this.Kind = kind;
        this.Children = children;
        this.Child = child;
        this.ExpressionText = expressionText;
        this.Expression = expression;
        this.ActionType = actionType;
        this.TargetExpressionText = targetExpressionText;
        this.TargetExpression = targetExpression;
        this.TrainExpressionText = trainExpressionText;
        this.TrainExpression = trainExpression;
        this.SpeedExpressionText = speedExpressionText;
        this.SpeedExpression = speedExpression;
        this.HoldKeyExpressionText = holdKeyExpressionText;
        this.HoldKeyExpression = holdKeyExpression;
        this.PositionExpressionText = positionExpressionText;
        this.PositionExpression = positionExpression;
        this.ClaimKeyExpressionText = claimKeyExpressionText;
        this.ClaimKeyExpression = claimKeyExpression;
        this.StateExpressionText = stateExpressionText;
        this.StateExpression = stateExpression;
        this.AspectExpressionText = aspectExpressionText;
        this.AspectExpression = aspectExpression;
        this.AmountExpressionText = amountExpressionText;
        this.AmountExpression = amountExpression;
        this.ValueExpressionText = valueExpressionText;
        this.ValueExpression = valueExpression;
        this.FunctionExpressionText = functionExpressionText;
        this.FunctionExpression = functionExpression;
        this.ModeExpressionText = modeExpressionText;
        this.ModeExpression = modeExpression;
        this.DurationMsExpressionText = durationMsExpressionText;
        this.DurationMsExpression = durationMsExpression;
        this.MinimumMsExpressionText = minimumMsExpressionText;
        this.MinimumMsExpression = minimumMsExpression;
        this.MaximumMsExpressionText = maximumMsExpressionText;
        this.MaximumMsExpression = maximumMsExpression;
        this.TrainSource = trainSource;
        this.LocoFunctionMembers = locoFunctionMembers;
        this.UncoupleEnd = uncoupleEnd;
        this.UncoupleCut = uncoupleCut;
        this.ExitExpressionText = exitExpressionText;
        this.ExitExpression = exitExpression;
        this.TrackExpressionText = trackExpressionText;
        this.TrackExpression = trackExpression;
        this.BoundaryExpressionText = boundaryExpressionText;
        this.BoundaryExpression = boundaryExpression;
        this.SeparateCount = separateCount;
        this.Confirmation = confirmation;
        this.PartnerExpressionText = partnerExpressionText;
        this.PartnerExpression = partnerExpression;
        this.PartnerBlockExpressionText = partnerBlockExpressionText;
        this.PartnerBlockExpression = partnerBlockExpression;
        this.EndExpressionText = endExpressionText;
        this.EndExpression = endExpression;
        this.ModuleId = moduleId;
        this.WaitsForModule = waitsForModule;
        this.StepLabel = stepLabel;
        this.GotoTarget = gotoTarget;
        this.Arguments = arguments;
        this.Policy = policy;
        // Enumerating a default ImmutableArray throws, so these optional arrays are normalised to
        // empty. A caller that leaves them out gets empty weights and mutations rather than a
        // default value.
        this.WeightTexts = weightTexts.IsDefault ? System.Collections.Immutable.ImmutableArray<string>.Empty : weightTexts;
        this.WeightExpressions = weightExpressions.IsDefault ? System.Collections.Immutable.ImmutableArray<NativeRuleExpression>.Empty : weightExpressions;
        this.Mutations = mutations.IsDefault ? System.Collections.Immutable.ImmutableArray<NativeAutomationEffectMutation>.Empty : mutations;
        this.NodeCount = nodeCount;
        this.Depth = depth;
        // The own-kind test lists Wait, Delay, Cooldown, Parallel, Repeat, Probabilistic and
        // RandomDelay outright. A Steps node qualifies only when one of its entries is a Goto. A
        // SetLocoFunction action qualifies when its mode expression is absent, has no string
        // literal, or is the literal Momentary; any other literal mode leaves it undeferred. The
        // flag then rises from Child and Children, but it stops at CallModule, which
        // RequiresRetention follows instead.
        this.ContainsDeferred =
            kind == Wait ||
            kind == Delay ||
            kind == Cooldown ||
            kind == Parallel ||
            kind == Repeat ||
            kind == Probabilistic ||
            kind == RandomDelay ||
            (kind == Steps && !children.IsDefaultOrEmpty && children.Any(static row => row.Kind == Goto)) ||
            (kind == Action && NativeAutomationRuleAction.IsSetLocoFunction(actionType) && modeExpression is not { StringLiteral: not null and not "Momentary" }) ||
            (child is not null && child.ContainsDeferred) ||
            (!children.IsDefaultOrEmpty && children.Any(static row => row.ContainsDeferred));
    }

    /// <summary>
    /// Always one of the constants above, never the input's own casing.
    /// </summary>
    internal string Kind { get; }

    /// <summary>
    /// Used by Sequence, Selector, Parallel, Probabilistic and Steps. Empty for single-child and
    /// leaf kinds.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode> Children { get; }

    /// <summary>
    /// Used by Condition, Delay, Inverter, Cooldown and Repeat; null for every other kind.
    /// EnumerateChildren yields it before Children.
    /// </summary>
    internal NativeAutomationTreeNode Child { get; }

    /// <summary>
    /// The node-level expression, whose meaning depends on Kind. It is the guard of Condition,
    /// AssertState and SkipUnless, the duration of Wait, Delay and Cooldown, the count of Repeat,
    /// and the seed of Probabilistic. The source text is kept beside its compiled form.
    /// </summary>
    internal string ExpressionText { get; }

    internal NativeRuleExpression Expression { get; }

    /// <summary>
    /// Stored as written in the JSON. The name checks in ReadAction use OrdinalIgnoreCase, so this
    /// may differ in case from the spelling those checks use.
    /// </summary>
    internal string ActionType { get; }

    internal string TargetExpressionText { get; }

    /// <summary>
    /// Compiled for every Action, because every action roster includes targetExpressionText. Null
    /// on other kinds.
    /// </summary>
    internal NativeRuleExpression TargetExpression { get; }

    /// <summary>
    /// Set for StartSchedule, TerminateSchedule and route actions only when they are written
    /// without a trainSource. Otherwise the text is empty and the expression null.
    /// </summary>
    internal string TrainExpressionText { get; }

    internal NativeRuleExpression TrainExpression { get; }

    /// <summary>
    /// Set for StartSchedule. It is required without a trainSource and optional with one.
    /// </summary>
    internal string SpeedExpressionText { get; }

    internal NativeRuleExpression SpeedExpression { get; }

    internal string HoldKeyExpressionText { get; }

    internal NativeRuleExpression HoldKeyExpression { get; }

    internal string PositionExpressionText { get; }

    internal NativeRuleExpression PositionExpression { get; }

    /// <summary>
    /// Route actions carry a claim key both with and without a trainSource.
    /// </summary>
    internal string ClaimKeyExpressionText { get; }

    internal NativeRuleExpression ClaimKeyExpression { get; }

    internal string StateExpressionText { get; }

    internal NativeRuleExpression StateExpression { get; }

    internal string AspectExpressionText { get; }

    internal NativeRuleExpression AspectExpression { get; }

    internal string AmountExpressionText { get; }

    internal NativeRuleExpression AmountExpression { get; }

    internal string ValueExpressionText { get; }

    internal NativeRuleExpression ValueExpression { get; }

    internal string FunctionExpressionText { get; }

    internal NativeRuleExpression FunctionExpression { get; }

    internal string ModeExpressionText { get; }

    internal NativeRuleExpression ModeExpression { get; }

    internal string DurationMsExpressionText { get; }

    internal NativeRuleExpression DurationMsExpression { get; }

    internal string MinimumMsExpressionText { get; }

    internal NativeRuleExpression MinimumMsExpression { get; }

    internal string MaximumMsExpressionText { get; }

    internal NativeRuleExpression MaximumMsExpression { get; }

    internal string EndExpressionText { get; }

    internal NativeRuleExpression EndExpression { get; }

    // The action's train source: empty unless the action was written with
    // one, then "StartBlock" or "EveryRun".
    internal string TrainSource { get; }

    // The member roster word of SetLocoFunction, and the end/cut words of
    // UncoupleTrain; empty for every other action.
    internal string LocoFunctionMembers { get; }

    internal string UncoupleEnd { get; }

    internal string UncoupleCut { get; }

    // Turntable actions: the compiled Exit or Track argument.
    internal string ExitExpressionText { get; }

    internal NativeRuleExpression ExitExpression { get; }

    internal string TrackExpressionText { get; }

    internal NativeRuleExpression TrackExpression { get; }

    internal string BoundaryExpressionText { get; }

    internal NativeRuleExpression BoundaryExpression { get; }

    /// <summary>
    /// These hold the raw shunting words, checked by ShuntingSteps and stored as written. They are
    /// empty for other actions.
    /// </summary>
    internal string SeparateCount { get; }

    internal string Confirmation { get; }

    /// <summary>
    /// JoinTrain fills either the partner pair or the partner-block pair, never both.
    /// </summary>
    internal string PartnerExpressionText { get; }

    internal NativeRuleExpression PartnerExpression { get; }

    internal string PartnerBlockExpressionText { get; }

    internal NativeRuleExpression PartnerBlockExpression { get; }

    // The target module of a CallModule, whether it runs inline or detached,
    // a Steps child's own label and a Goto's target index, the named
    // arguments, and the Parallel policy. Every other node leaves these
    // absent.
    internal System.Guid? ModuleId { get; }

    internal bool WaitsForModule { get; }

    internal string StepLabel { get; }

    internal int? GotoTarget { get; }

    internal System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument> Arguments { get; }

    internal string Policy { get; }

    /// <summary>
    /// Index-aligned with Children on Probabilistic nodes: WeightTexts[i] and WeightExpressions[i]
    /// weigh Children[i]. Empty on every other kind.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<string> WeightTexts { get; }

    internal System.Collections.Immutable.ImmutableArray<NativeRuleExpression> WeightExpressions { get; }

    /// <summary>
    /// Effect nodes only, one entry per mutation row in the JSON's order. Empty elsewhere.
    /// </summary>
    internal System.Collections.Immutable.ImmutableArray<NativeAutomationEffectMutation> Mutations { get; }

    /// <summary>
    /// Counts this node and every node below it, without following module calls; Probabilistic row
    /// wrappers are not counted. Leaves hold 1, and Finish or ReadProbabilistic refuse a total
    /// above MaximumNodes.
    /// </summary>
    internal int NodeCount { get; }

    /// <summary>
    /// Not the node's own level but the deepest absolute level inside its subtree, counted from the
    /// root at 1. A leaf holds its own depth, and a parent holds the maximum over itself and its
    /// descendants. A root Sequence with one leaf child therefore has Depth 2.
    /// </summary>
    internal int Depth { get; }

    /// <summary>
    /// WalkDeferred reads this as a shortcut: true here already settles retention without looking
    /// at any module call.
    /// </summary>
    internal bool ContainsDeferred { get; }

    /// <summary>
    /// Decorators fill Child and composites fill Children, so in practice this yields one or the
    /// other. CheckExpanded, TreeHeight and WalkDeferred use it to visit every direct descendant.
    /// </summary>
    internal System.Collections.Generic.IEnumerable<NativeAutomationTreeNode> EnumerateChildren()
    {
        if (this.Child is not null)
        {
            yield return this.Child;
        }

        foreach (var child in this.Children)
        {
            yield return child;
        }
    }

    // Compiles every node expression (failures become import refusals) and
    // bounds size and depth; module calls are resolved by ValidateGraph.
    internal static NativeAutomationTreeNode Read(string json, ref int totalSerializedNodes, int schemaVersion = 3)
    {
        // Null, empty and whitespace-only text are refused before any encoding or parsing work.
        if (string.IsNullOrWhiteSpace(json))
        {
            throw Invalid("automation_tree_invalid");
        }

        // One ceiling bounds the encoded size and the snapshot's total node
        // count.
        var bytes = Encoding.UTF8.GetBytes(json);
        // The limit counts UTF-8 bytes, not characters. For example, 30,000 characters of a
        // three-byte script encode to 90,000 bytes and are refused.
        if (bytes.Length == 0 || bytes.Length > MaximumSerializedNodes)
        {
            throw Invalid("automation_tree_size_invalid");
        }

        JsonElement root;
        try
        {
            // Parse failures surface as InvalidDataException and are rethrown with the generic
            // tree reason, keeping the original as the inner exception. Refusals raised later by
            // ReadNode are not caught here and keep their own reasons.
            root = RuntimeDefinitionJson.Parse(bytes, MaximumSerializedNodes);
        }
        catch (System.IO.InvalidDataException exception)
        {
            throw Invalid("automation_tree_invalid", exception);
        }

        // The root sits at depth 1, the level MaximumDepth counts from.
        var parsed = ReadNode(root, depth: 1, schemaVersion);
        // The caller's running total is updated before the limit check, so after a throw it
        // already includes this tree. checked turns an int overflow into OverflowException instead
        // of a wrapped negative sum. Example: 60,000 nodes already read plus a 6,000-node tree
        // gives 66,000, which is above 65,536, so the snapshot is refused.
        totalSerializedNodes = checked(totalSerializedNodes + parsed.NodeCount);
        if (totalSerializedNodes > MaximumSerializedNodes)
        {
            throw Invalid("automation_tree_total_nodes_exceeded");
        }

        return parsed;
    }

    // True when any node reachable from this tree, following blocking module
    // calls, is deferred.
    internal bool RequiresRetention(NativeAutomationModuleCatalog modules)
    {
        ArgumentNullException.ThrowIfNull(modules);
        // A fresh visiting set per call means each module tree is walked at most once per query,
        // which also ends the walk on call cycles.
        return WalkDeferred(this, modules, new System.Collections.Generic.HashSet<System.Guid>());
    }

    internal static void ValidateGraph(
        NativeAutomationModuleCatalog modules,
        System.Collections.Generic.IEnumerable<NativeAutomationTreeNode> roots)
    {
        ArgumentNullException.ThrowIfNull(modules);
        ArgumentNullException.ThrowIfNull(roots);
        // heights memoises each module's expanded height across both passes. visiting holds the
        // modules on the current blocking-call chain, and is empty again after each completed
        // ModuleHeight.
        var heights = new System.Collections.Generic.Dictionary<System.Guid, int>();
        var visiting = new System.Collections.Generic.HashSet<System.Guid>();
        // First pass: every catalog module, whether called or not, must resolve, be free of cycles
        // along blocking calls, and have an expanded height within MaximumDepth.
        foreach (var module in modules.Modules)
        {
            if (ModuleHeight(module.Id, modules, heights, visiting) > MaximumDepth)
            {
                throw Invalid("automation_tree_depth_exceeded");
            }
        }

        // Second pass: each root is walked from depth 1, so a blocking call deep in a tree adds
        // its module's height to the level where the call sits.
        foreach (var root in roots)
        {
            CheckExpanded(root, modules, heights, depth: 1);
        }
    }

    /// <summary>
    /// The central dispatcher, used for the root, for every child slot and for ordinary Steps
    /// entries. It checks shape and depth before reading the kind, so an over-deep node is refused
    /// whatever it contains.
    /// </summary>
    private static NativeAutomationTreeNode ReadNode(JsonElement node, int depth, int schemaVersion)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("automation_tree_invalid");
        }

        if (depth > MaximumDepth)
        {
            throw Invalid("automation_tree_depth_exceeded");
        }

        var rawKind = RuntimeDefinitionJson.Text(node, "kind", string.Empty);
        // The kind is matched case-insensitively and gated by schema version; a name that only
        // another schema allows comes back null. Example: kind "Wait" under schema 3 yields null,
        // IsUnsupportedFutureKind is true, and the refusal is kind_unsupported. "Foo", or an empty
        // kind, gives kind_unknown.
        var kind = CanonicalKind(rawKind, schemaVersion);
        if (kind is null)
        {
            throw Invalid(IsUnsupportedFutureKind(rawKind) ? "automation_tree_kind_unsupported" : "automation_tree_kind_unknown");
        }

        switch (kind)
        {
            case Sequence:
            case Selector:
                return ReadComposite(node, kind, depth, schemaVersion);
            case Condition:
                return ReadCondition(node, depth, schemaVersion);
            case AssertState:
                return ReadAssert(node, depth, schemaVersion);
            case Action:
                return ReadAction(node, depth, schemaVersion);
            case CallModule:
                return ReadCall(node, depth, schemaVersion);
            case Wait:
                return ReadWait(node, depth, schemaVersion);
            case Delay:
                return ReadDelay(node, depth, schemaVersion);
            case Inverter:
                return ReadInverter(node, depth, schemaVersion);
            case Cooldown:
                return ReadCooldown(node, depth, schemaVersion);
            case Repeat:
                return ReadRepeat(node, depth, schemaVersion);
            case Parallel:
                return ReadParallel(node, depth, schemaVersion);
            case Probabilistic:
                return ReadProbabilistic(node, depth, schemaVersion);
            case Effect:
                return ReadEffect(node, depth, schemaVersion);
            case RandomDelay:
                return ReadRandomDelay(node, depth, schemaVersion);
            case Steps:
                return ReadSteps(node, depth, schemaVersion);
            case SkipUnless:
            case Goto:
            case Label:
                // A step-list shape only: a bare label / skip-unless / goto
                // node outside a step list is refused rather than half-read.
                throw Invalid("automation_tree_steps_invalid");
        }

        throw Invalid("automation_tree_kind_unknown");
    }

    // The schema-35 ordered step list: label-resolved gotos and guards
    // inside one sequential child. Loops are a goto targeting earlier in
    // the list.
    private static NativeAutomationTreeNode ReadSteps(JsonElement node, int depth, int schemaVersion)
    {
        // Entries are read with ReadStep rather than ReadNode, which is the only path that accepts
        // Label, Goto and SkipUnless.
        RequireFields(node, "kind", "children");
        var steps = RuntimeDefinitionJson.Field(node, "children");
        if (steps.ValueKind != JsonValueKind.Array || steps.GetArrayLength() == 0)
        {
            throw Invalid("automation_tree_children_invalid");
        }

        var children = System.Linq.Enumerable.Select(RuntimeDefinitionJson.Rows(steps), row => ReadStep(row, depth + 1, schemaVersion)).ToImmutableArray();
        // Every goto must target an existing label node with the same label.
        var gotos = children.Where(static child => child.Kind == Goto);
        // A Goto read without "to" has a null target and fails here, so every Goto in a list ends
        // up needing one. Example: entries [Label "top", Action, Goto "top" to 0] pass, while the
        // same Goto with to 1 points at the Action and is refused. Forward targets pass this check
        // too, and labels are not required to be unique.
        if (!gotos.All(child => child.GotoTarget is { } target && target >= 0 && target < children.Length && children[target].Kind == Label && OperationSteps.SameLabel(child.StepLabel, children[target].StepLabel)))
        {
            throw Invalid("automation_tree_steps_invalid");
        }

        // Finish sums the node counts and takes the deepest entry. The constructor marks the node
        // deferred when any entry is a Goto.
        return Finish(Steps, children, child: null, depth);
    }

    // A Steps child: a label marker, a goto, a skip-unless guard, or any
    // ordinary node.
    private static NativeAutomationTreeNode ReadStep(JsonElement node, int depth, int schemaVersion)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("automation_tree_invalid");
        }

        // ReadSteps already passed depth + 1, so entries sit one level below the list. The
        // ordinary-node branch passes the same depth on, and ReadNode checks it again.
        if (depth > MaximumDepth)
        {
            throw Invalid("automation_tree_depth_exceeded");
        }

        // Canonicalised with the same schema gate; Steps itself needs schema 35, so the step words
        // are always recognised here. An unrecognised kind yields null and falls to the default
        // branch, where ReadNode reports it.
        var rawKind = CanonicalKind(RuntimeDefinitionJson.Text(node, "kind", string.Empty), schemaVersion);
        switch (rawKind)
        {
            case Label:
                // A label carries only its name, and that name may be empty.
                RequireFields(node, "kind", "label");
                return new NativeAutomationTreeNode(
                    Label,
                    System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty,
                    child: null,
                    expressionText: string.Empty,
                    expression: null,
                    actionType: string.Empty,
                    targetExpressionText: string.Empty,
                    targetExpression: null,
                    trainExpressionText: string.Empty,
                    trainExpression: null,
                    speedExpressionText: string.Empty,
                    speedExpression: null,
                    moduleId: null,
                    System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
                    nodeCount: 1,
                    depth,
                    stepLabel: StepText(node, allowEmpty: true));
            case Goto:
            {
                // "to" is optional at this level. When present, it must be a JSON number that fits
                // a non-negative Int32, so 1.5, -1 or 3000000000 are refused, and the field roster
                // then grows to include it.
                var target = RuntimeDefinitionJson.Field(node, "to");
                int? gotoTarget = null;
                if (target.ValueKind != JsonValueKind.Undefined)
                {
                    if (target.ValueKind != JsonValueKind.Number || !target.TryGetInt32(out var index) || index < 0)
                    {
                        throw Invalid("automation_tree_steps_invalid");
                    }

                    gotoTarget = index;
                    RequireFields(node, "kind", "label", "to");
                }
                else
                {
                    RequireFields(node, "kind", "label");
                }

                // A Goto needs a non-empty label, which ReadSteps matches against the label of its
                // target.
                return new NativeAutomationTreeNode(
                    Goto,
                    System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty,
                    child: null,
                    expressionText: string.Empty,
                    expression: null,
                    actionType: string.Empty,
                    targetExpressionText: string.Empty,
                    targetExpression: null,
                    trainExpressionText: string.Empty,
                    trainExpression: null,
                    speedExpressionText: string.Empty,
                    speedExpression: null,
                    moduleId: null,
                    System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
                    nodeCount: 1,
                    depth,
                    stepLabel: StepText(node, allowEmpty: false),
                    gotoTarget: gotoTarget);
            }
            case SkipUnless:
            {
                // A skip-unless guard is a leaf holding one compiled expression and no child.
                RequireFields(node, "kind", "expressionText");
                var text = RuntimeDefinitionJson.Text(node, "expressionText", string.Empty);
                var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);

                return Finish(SkipUnless, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child: null, depth, expressionText: text, expression);
            }
            default:
                // An ordinary node read at step depth.
                return ReadNode(node, depth, schemaVersion);
        }
    }

    /// <summary>
    /// Labels are capped at 256 UTF-16 code units. allowEmpty only decides whether an empty label
    /// is accepted.
    /// </summary>
    private static string StepText(JsonElement node, bool allowEmpty)
    {
        var label = RuntimeDefinitionJson.Text(node, "label", string.Empty);
        if (label.Length > 256 || (!allowEmpty && label.Length == 0))
        {
            throw Invalid("automation_tree_steps_invalid");
        }

        return label;
    }

    // Negation as a first-class node with one child.
    private static NativeAutomationTreeNode ReadInverter(JsonElement node, int depth, int schemaVersion)
    {
        RequireFields(node, "kind", "child");
        // The single child is read one level deeper; Finish then counts it and carries up its
        // depth.
        var child = ReadNode(RuntimeDefinitionJson.Field(node, "child"), depth + 1, schemaVersion);
        return Finish(Inverter, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child, depth);
    }

    // A duration-bound single child.
    private static NativeAutomationTreeNode ReadCooldown(JsonElement node, int depth, int schemaVersion)
    {
        // The expression is compiled before the child is read, so a bad duration is reported
        // before anything wrong inside the child.
        RequireFields(node, "kind", "durationExpressionText", "child");
        var text = RuntimeDefinitionJson.Text(node, "durationExpressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        var child = ReadNode(RuntimeDefinitionJson.Field(node, "child"), depth + 1, schemaVersion);
        return Finish(Cooldown, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child, depth, expressionText: text, expression);
    }

    private static NativeAutomationTreeNode ReadRepeat(JsonElement node, int depth, int schemaVersion)
    {
        // The count is kept as a compiled expression in ExpressionText and the body as Child, the
        // same layout as Cooldown.
        RequireFields(node, "kind", "countExpressionText", "child");
        var text = RuntimeDefinitionJson.Text(node, "countExpressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        var child = ReadNode(RuntimeDefinitionJson.Field(node, "child"), depth + 1, schemaVersion);
        return Finish(Repeat, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child, depth, expressionText: text, expression);
    }

    private static NativeAutomationTreeNode ReadParallel(JsonElement node, int depth, int schemaVersion)
    {
        // Policy words match case-insensitively and are stored in their canonical spelling.
        // Anything else, an empty policy included, is refused.
        RequireFields(node, "kind", "policy", "children");
        var policy = CanonicalPolicy(RuntimeDefinitionJson.Text(node, "policy", string.Empty));
        if (policy is null)
        {
            throw Invalid("automation_tree_policy_invalid");
        }

        var rows = RuntimeDefinitionJson.Field(node, "children");
        // An empty children array is refused here, as it is for every composite kind.
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
        {
            throw Invalid("automation_tree_children_invalid");
        }

        var children = System.Linq.Enumerable.Select(RuntimeDefinitionJson.Rows(rows), row => ReadNode(row, depth + 1, schemaVersion)).ToImmutableArray();
        return Finish(Parallel, children, child: null, depth, policy: policy);
    }

    private static NativeAutomationTreeNode ReadProbabilistic(JsonElement node, int depth, int schemaVersion)
    {
        // The seed expression goes into ExpressionText. Each row of children is an object carrying
        // exactly a weight expression and a child node.
        RequireFields(node, "kind", "seedExpressionText", "children");
        var text = RuntimeDefinitionJson.Text(node, "seedExpressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        var rows = RuntimeDefinitionJson.Field(node, "children");
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
        {
            throw Invalid("automation_tree_children_invalid");
        }

        var children = System.Collections.Immutable.ImmutableArray.CreateBuilder<NativeAutomationTreeNode>();
        var weightTexts = System.Collections.Immutable.ImmutableArray.CreateBuilder<string>();
        var weights = System.Collections.Immutable.ImmutableArray.CreateBuilder<NativeRuleExpression>();
        foreach (var row in RuntimeDefinitionJson.Rows(rows))
        {
            // RequireFields also refuses a row that is not an object. Weight text, compiled weight
            // and child are appended together, so all three lists stay index-aligned.
            RequireFields(row, "weightExpressionText", "child");
            var weightText = RuntimeDefinitionJson.Text(row, "weightExpressionText", string.Empty);
            weightTexts.Add(weightText);
            weights.Add(Compile(weightText, "automation_tree_expression_invalid", schemaVersion));
            children.Add(ReadNode(RuntimeDefinitionJson.Field(row, "child"), depth + 1, schemaVersion));
        }

        // Row wrappers are not counted: three rows holding leaves give 1 + 3 = 4 nodes. The node
        // is built here rather than through Finish because the weights must reach the constructor.
        var nodeCount = 1 + System.Linq.Enumerable.Sum(children, static row => row.NodeCount);
        if (nodeCount > MaximumNodes)
        {
            throw Invalid("automation_tree_node_limit_exceeded");
        }

        // Children were read at depth + 1 even though each sits inside a row object, so Depth
        // ignores the wrapper level. Max over the children cannot fail, because the array was
        // checked to be non-empty.
        var childDepth = System.Math.Max(depth, System.Linq.Enumerable.Max(children, static row => row.Depth));
        return new NativeAutomationTreeNode(
            Probabilistic,
            children.ToImmutable(),
            child: null,
            expressionText: text,
            expression,
            actionType: string.Empty,
            targetExpressionText: string.Empty,
            targetExpression: null,
            trainExpressionText: string.Empty,
            trainExpression: null,
            speedExpressionText: string.Empty,
            speedExpression: null,
            moduleId: null,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
            nodeCount,
            childDepth,
            weightTexts: weightTexts.ToImmutable(),
            weightExpressions: weights.ToImmutable());
    }

    private static NativeAutomationTreeNode ReadComposite(JsonElement node, string kind, int depth, int schemaVersion)
    {
        // Sequence and Selector share this reader. The kind arrives already canonical from
        // ReadNode.
        RequireFields(node, "kind", "children");
        var rows = RuntimeDefinitionJson.Field(node, "children");
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() == 0)
        {
            throw Invalid("automation_tree_children_invalid");
        }

        var children = System.Linq.Enumerable.Select(RuntimeDefinitionJson.Rows(rows), row => ReadNode(row, depth + 1, schemaVersion)).ToImmutableArray();
        return Finish(kind, children, child: null, depth);
    }

    private static NativeAutomationTreeNode ReadCondition(JsonElement node, int depth, int schemaVersion)
    {
        RequireFields(node, "kind", "expressionText", "child");
        // Condition pairs a compiled guard with one child, and the guard becomes ExpressionText.
        var text = RuntimeDefinitionJson.Text(node, "expressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        var child = ReadNode(RuntimeDefinitionJson.Field(node, "child"), depth + 1, schemaVersion);
        return Finish(Condition, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child, depth, expressionText: text, expression);
    }

    private static NativeAutomationTreeNode ReadWait(JsonElement node, int depth, int schemaVersion)
    {
        // Wait is a leaf: only a duration, and no child field may appear.
        RequireFields(node, "kind", "durationExpressionText");
        var text = RuntimeDefinitionJson.Text(node, "durationExpressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        return Finish(Wait, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child: null, depth, expressionText: text, expression);
    }

    private static NativeAutomationTreeNode ReadDelay(JsonElement node, int depth, int schemaVersion)
    {
        // Delay carries the same duration field as Wait, plus one child.
        RequireFields(node, "kind", "durationExpressionText", "child");
        var text = RuntimeDefinitionJson.Text(node, "durationExpressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        var child = ReadNode(RuntimeDefinitionJson.Field(node, "child"), depth + 1, schemaVersion);
        return Finish(Delay, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child, depth, expressionText: text, expression);
    }

    private static NativeAutomationTreeNode ReadRandomDelay(JsonElement node, int depth, int schemaVersion)
    {
        // Both bounds are required and compiled separately. The node keeps them in the minimum and
        // maximum slots and leaves ExpressionText empty.
        RequireFields(node, "kind", "minimumMsExpressionText", "maximumMsExpressionText");
        var minimumText = RuntimeDefinitionJson.Text(node, "minimumMsExpressionText", string.Empty);
        var minimum = Compile(minimumText, "automation_tree_expression_invalid", schemaVersion);
        var maximumText = RuntimeDefinitionJson.Text(node, "maximumMsExpressionText", string.Empty);
        var maximum = Compile(maximumText, "automation_tree_expression_invalid", schemaVersion);
        foreach (var expression in new[] { minimum, maximum })
        {
            // Each bound may be computed, but it may not be a string literal, and a number literal
            // must pass IsDelayMilliseconds.
            if (expression.StringLiteral is not null || expression.NumberLiteral is { } literal && !NativeAutomationRuleAction.IsDelayMilliseconds(literal))
            {
                throw Invalid("automation_tree_expression_invalid");
            }
        }

        // Order is checked only when both bounds are literals. 500 then 200 is refused, 200 then
        // 500 passes, and a computed bound on either side skips the check.
        if (minimum.NumberLiteral is { } left && maximum.NumberLiteral is { } right && left > right)
        {
            throw Invalid("automation_tree_expression_invalid");
        }

        return new NativeAutomationTreeNode(
            RandomDelay,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty,
            child: null,
            expressionText: string.Empty,
            expression: null,
            actionType: string.Empty,
            targetExpressionText: string.Empty,
            targetExpression: null,
            trainExpressionText: string.Empty,
            trainExpression: null,
            speedExpressionText: string.Empty,
            speedExpression: null,
            moduleId: null,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
            nodeCount: 1,
            depth,
            minimumMsExpressionText: minimumText,
            minimumMsExpression: minimum,
            maximumMsExpressionText: maximumText,
            maximumMsExpression: maximum);
    }

    // The assert node: one compiled expression and no child.
    private static NativeAutomationTreeNode ReadAssert(JsonElement node, int depth, int schemaVersion)
    {
        RequireFields(node, "kind", "expressionText");
        var text = RuntimeDefinitionJson.Text(node, "expressionText", string.Empty);
        var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
        return Finish(AssertState, System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty, child: null, depth, expressionText: text, expression);
    }

    private static NativeAutomationTreeNode ReadAction(JsonElement node, int depth, int schemaVersion)
    {
        // actionType is read before any roster check, so an unknown or schema-gated action is
        // refused as unsupported whatever fields it carries.
        var actionType = RuntimeDefinitionJson.Text(node, "actionType", string.Empty);
        if (string.IsNullOrWhiteSpace(actionType) || !IsKnownAction(actionType, schemaVersion))
        {
            throw Invalid("automation_tree_action_unsupported");
        }

        // StartSchedule and TerminateSchedule are recognised by name here, and every other family
        // by its helper. These flags choose both the field roster below and the binding branch
        // that follows it.
        var isStartSchedule = actionType.Equals("StartSchedule", StringComparison.OrdinalIgnoreCase);
        var isTerminateSchedule = actionType.Equals("TerminateSchedule", StringComparison.OrdinalIgnoreCase);
        var isSignalHoldAction = NativeAutomationRuleAction.IsSignalHoldAction(actionType);
        var isSetTurnoutPosition = NativeAutomationRuleAction.IsSetTurnoutPosition(actionType);
        var isRouteAction = NativeAutomationRuleAction.IsRouteAction(actionType);
        var isSetSwitch = NativeAutomationRuleAction.IsSetSwitch(actionType);
        var isSetSignalAspect = NativeAutomationRuleAction.IsSetSignalAspect(actionType);
        var isSetCounter = NativeAutomationRuleAction.IsSetCounter(actionType);
        var isSetLocoFunction = NativeAutomationRuleAction.IsSetLocoFunction(actionType);
        var isBlockEndLockAction = NativeAutomationRuleAction.IsBlockEndLockAction(actionType);
        var isUncoupleTrain = NativeAutomationRuleAction.IsUncoupleTrain(actionType);
        var isSetLocoFunctionOnAll = NativeAutomationRuleAction.IsSetLocoFunctionOnAll(actionType);
        var isMoveTurntable = NativeAutomationRuleAction.IsMoveTurntable(actionType);
        var isSeparateTrain = ShuntingSteps.IsSeparateTrain(actionType);
        var isJoinTrain = ShuntingSteps.IsJoinTrain(actionType);
        // Optional fields are the writer's choice: present or absent decides
        // the exact field roster the node must carry.
        var hasPartnerBlock = isJoinTrain && RuntimeDefinitionJson.Field(node, "partnerBlockExpressionText").ValueKind != JsonValueKind.Undefined;
        var hasDurationMs = isSetLocoFunction && RuntimeDefinitionJson.Field(node, "durationMsExpressionText").ValueKind != JsonValueKind.Undefined;
        var hasLocoFunctionMembers = isSetLocoFunction && RuntimeDefinitionJson.Field(node, "members").ValueKind != JsonValueKind.Undefined;
        // The members field needs schema 26.
        if (hasLocoFunctionMembers && schemaVersion < 26)
        {
            throw Invalid("automation_tree_action_unsupported");
        }

        var hasAmountField = NativeAutomationRuleAction.IsCounterStep(actionType)
            && RuntimeDefinitionJson.Field(node, "amountExpressionText").ValueKind != JsonValueKind.Undefined;
        // An amount field on a counter step needs schema 21.
        if (hasAmountField && schemaVersion < 21)
        {
            throw Invalid("automation_tree_action_unsupported");
        }

        // A trainSource on an action that takes the start-block train needs schema 24. On
        // TerminateSchedule it is tracked separately below and needs schema 35.
        var hasTrainSource = NativeAutomationRuleAction.TakesStartBlockTrain(actionType)
            && RuntimeDefinitionJson.Field(node, "trainSource").ValueKind != JsonValueKind.Undefined;
        if (hasTrainSource && schemaVersion < 24)
        {
            throw Invalid("automation_tree_action_unsupported");
        }

        var hasTrainSourceField = isTerminateSchedule && RuntimeDefinitionJson.Field(node, "trainSource").ValueKind != JsonValueKind.Undefined;
        if (hasTrainSourceField && schemaVersion < 35)
        {
            throw Invalid("automation_tree_action_unsupported");
        }

        // A speed is optional only for a StartSchedule with a trainSource. Without one, the plain
        // StartSchedule roster further down requires it.
        var hasStartSpeed = hasTrainSource && isStartSchedule
            && RuntimeDefinitionJson.Field(node, "speedExpressionText").ValueKind != JsonValueKind.Undefined;

        // The first matching branch wins, so the more specific rosters come first. StartSchedule
        // with a trainSource is tested before plain StartSchedule, and a route action with a
        // trainSource drops trainExpressionText but keeps claimKeyExpressionText. Each roster is
        // exact, so an extra or missing field is refused as automation_tree_invalid.
        if (isStartSchedule && hasTrainSource)
        {
            RequireFields(
                node,
                hasStartSpeed
                    ? new[] { "kind", "actionType", "targetExpressionText", "trainSource", "speedExpressionText" }
                    : new[] { "kind", "actionType", "targetExpressionText", "trainSource" });
        }
        else if (isRouteAction && hasTrainSource)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "trainSource", "claimKeyExpressionText");
        }
        else if (isStartSchedule)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "trainExpressionText", "speedExpressionText");
        }
        else if (isTerminateSchedule && hasTrainSourceField)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "trainSource");
        }
        else if (isTerminateSchedule)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "trainExpressionText");
        }
        else if (isSignalHoldAction)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "holdKeyExpressionText");
        }
        else if (isSetTurnoutPosition)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "positionExpressionText");
        }
        else if (isRouteAction)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "trainExpressionText", "claimKeyExpressionText");
        }
        else if (isSetSwitch)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "stateExpressionText");
        }
        else if (isSetSignalAspect)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "aspectExpressionText");
        }
        else if (isSetCounter)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "valueExpressionText");
        }
        else if (hasAmountField)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "amountExpressionText");
        }
        else if (hasDurationMs && hasLocoFunctionMembers)
        {
            // SetLocoFunction has four rosters, one for each combination of the optional duration
            // and members fields.
            RequireFields(node, "kind", "actionType", "targetExpressionText", "functionExpressionText", "modeExpressionText", "durationMsExpressionText", "members");
        }
        else if (hasDurationMs)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "functionExpressionText", "modeExpressionText", "durationMsExpressionText");
        }
        else if (isSetLocoFunction && hasLocoFunctionMembers)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "functionExpressionText", "modeExpressionText", "members");
        }
        else if (isSetLocoFunction)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "functionExpressionText", "modeExpressionText");
        }
        else if (isBlockEndLockAction)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "endExpressionText");
        }
        else if (isUncoupleTrain)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "end", "cut");
        }
        else if (isSetLocoFunctionOnAll)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "functionExpressionText", "modeExpressionText");
        }
        else if (isSeparateTrain)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "boundaryExpressionText", "count", "confirmation");
        }
        else if (hasPartnerBlock)
        {
            // JoinTrain names either a partner block or a partner, never both. Whether
            // partnerBlockExpressionText is present selects the roster.
            RequireFields(node, "kind", "actionType", "targetExpressionText", "partnerBlockExpressionText", "confirmation");
        }
        else if (isJoinTrain)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "partnerExpressionText", "confirmation");
        }
        else if (isMoveTurntable && RuntimeDefinitionJson.Field(node, "trackExpressionText").ValueKind != JsonValueKind.Undefined)
        {
            // MoveTurntable carries either a track or an exit, chosen by whether
            // trackExpressionText is present.
            RequireFields(node, "kind", "actionType", "targetExpressionText", "trackExpressionText");
        }
        else if (isMoveTurntable)
        {
            RequireFields(node, "kind", "actionType", "targetExpressionText", "exitExpressionText");
        }
        else
        {
            // Every remaining known action carries only kind, actionType and targetExpressionText.
            RequireFields(node, "kind", "actionType", "targetExpressionText");
        }

        // Failures from here on use the action_binding reason rather than the generic expression
        // reason.
        var targetExpressionText = RuntimeDefinitionJson.Text(node, "targetExpressionText", string.Empty);
        var targetExpression = Compile(targetExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
        // Every slot starts empty or null. Only the branch for this action's family fills its own
        // slots, and the rest reach the constructor unset.
        var trainExpressionText = string.Empty;
        NativeRuleExpression trainExpression = null;
        var speedExpressionText = string.Empty;
        NativeRuleExpression speedExpression = null;
        var holdKeyExpressionText = string.Empty;
        NativeRuleExpression holdKeyExpression = null;
        var positionExpressionText = string.Empty;
        NativeRuleExpression positionExpression = null;
        var claimKeyExpressionText = string.Empty;
        NativeRuleExpression claimKeyExpression = null;
        var stateExpressionText = string.Empty;
        NativeRuleExpression stateExpression = null;
        var aspectExpressionText = string.Empty;
        NativeRuleExpression aspectExpression = null;
        var amountExpressionText = string.Empty;
        NativeRuleExpression amountExpression = null;
        var valueExpressionText = string.Empty;
        NativeRuleExpression valueExpression = null;
        var functionExpressionText = string.Empty;
        NativeRuleExpression functionExpression = null;
        var modeExpressionText = string.Empty;
        NativeRuleExpression modeExpression = null;
        var durationMsExpressionText = string.Empty;
        NativeRuleExpression durationMsExpression = null;
        var trainSource = string.Empty;
        var locoFunctionMembers = string.Empty;
        var uncoupleEnd = string.Empty;
        var uncoupleCut = string.Empty;
        var endExpressionText = string.Empty;
        NativeRuleExpression endExpression = null;
        var exitExpressionText = string.Empty;
        NativeRuleExpression exitExpression = null;
        var trackExpressionText = string.Empty;
        NativeRuleExpression trackExpression = null;
        var boundaryExpressionText = string.Empty;
        NativeRuleExpression boundaryExpression = null;
        var separateCount = string.Empty;
        var confirmation = string.Empty;
        var partnerExpressionText = string.Empty;
        NativeRuleExpression partnerExpression = null;
        var partnerBlockExpressionText = string.Empty;
        NativeRuleExpression partnerBlockExpression = null;

        if (hasTrainSource)
        {
            var sourceElement = RuntimeDefinitionJson.Field(node, "trainSource");
            // Any value that IsTrainSource accepts is stored as the single word StartBlock, not as
            // written.
            if (sourceElement.ValueKind != JsonValueKind.String || !NativeAutomationRuleAction.IsTrainSource(sourceElement.GetString()))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            trainSource = "StartBlock";
        }

        if (hasTrainSourceField)
        {
            var terminateSourceElement = RuntimeDefinitionJson.Field(node, "trainSource");
            // TerminateSchedule accepts only the exact, case-sensitive string EveryRun.
            if (terminateSourceElement.ValueKind != JsonValueKind.String || terminateSourceElement.GetString() != "EveryRun")
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            trainSource = "EveryRun";
        }

        // This chain mirrors the roster chain, which has already guaranteed the fields each branch
        // reads. With a trainSource, StartSchedule reads only its optional speed, while other
        // source-taking actions read a claim key in place of a train.
        if (hasTrainSource && isStartSchedule)
        {
            if (hasStartSpeed)
            {
                speedExpressionText = RuntimeDefinitionJson.Text(node, "speedExpressionText", string.Empty);
                speedExpression = Compile(speedExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            }
        }
        else if (hasTrainSource)
        {
            claimKeyExpressionText = RuntimeDefinitionJson.Text(node, "claimKeyExpressionText", string.Empty);
            claimKeyExpression = Compile(claimKeyExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
        }
        else if (isStartSchedule || (isTerminateSchedule && !hasTrainSourceField))
        {
            // TerminateSchedule with EveryRun does not reach this branch, because it names no
            // train expression.
            trainExpressionText = RuntimeDefinitionJson.Text(node, "trainExpressionText", string.Empty);
            trainExpression = Compile(trainExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            if (isStartSchedule)
            {
                speedExpressionText = RuntimeDefinitionJson.Text(node, "speedExpressionText", string.Empty);
                speedExpression = Compile(speedExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            }
        }
        else if (isSignalHoldAction)
        {
            holdKeyExpressionText = RuntimeDefinitionJson.Text(node, "holdKeyExpressionText", string.Empty);
            holdKeyExpression = Compile(holdKeyExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
        }
        else if (isSetTurnoutPosition)
        {
            positionExpressionText = RuntimeDefinitionJson.Text(node, "positionExpressionText", string.Empty);
            positionExpression = Compile(positionExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
        }
        else if (isRouteAction)
        {
            trainExpressionText = RuntimeDefinitionJson.Text(node, "trainExpressionText", string.Empty);
            trainExpression = Compile(trainExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            claimKeyExpressionText = RuntimeDefinitionJson.Text(node, "claimKeyExpressionText", string.Empty);
            claimKeyExpression = Compile(claimKeyExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
        }
        else if (isSetSwitch)
        {
            stateExpressionText = RuntimeDefinitionJson.Text(node, "stateExpressionText", string.Empty);
            stateExpression = Compile(stateExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // Only a string literal is checked against the switch states; a computed state passes.
            if (stateExpression.StringLiteral is { } stateLiteral && !NativeAutomationRuleAction.IsSwitchState(stateLiteral))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (isSetSignalAspect)
        {
            aspectExpressionText = RuntimeDefinitionJson.Text(node, "aspectExpressionText", string.Empty);
            aspectExpression = Compile(aspectExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // A literal aspect word must be known, while a computed aspect passes.
            if (aspectExpression.StringLiteral is { } aspectWord && !NativeAutomationRuleAction.IsAspectWord(aspectWord))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (isSetCounter)
        {
            valueExpressionText = RuntimeDefinitionJson.Text(node, "valueExpressionText", string.Empty);
            valueExpression = Compile(valueExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // A counter value may be computed, but a string literal is refused and a number
            // literal must pass IsCounterValue.
            if (valueExpression.StringLiteral is not null || valueExpression.NumberLiteral is { } counterValue && !NativeAutomationRuleAction.IsCounterValue(counterValue))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (hasAmountField)
        {
            amountExpressionText = RuntimeDefinitionJson.Text(node, "amountExpressionText", string.Empty);
            amountExpression = Compile(amountExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // Same shape as the value rule, with IsCounterAmount as the range check.
            if (amountExpression.StringLiteral is not null || amountExpression.NumberLiteral is { } counterAmount && !NativeAutomationRuleAction.IsCounterAmount(counterAmount))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (isSetLocoFunction)
        {
            functionExpressionText = RuntimeDefinitionJson.Text(node, "functionExpressionText", string.Empty);
            functionExpression = Compile(functionExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // A literal function may be a name or a number, each checked against its own list. A
            // computed function passes.
            if (functionExpression.StringLiteral is { } functionName && !NativeAutomationRuleAction.IsLocoFunctionName(functionName)
                || functionExpression.NumberLiteral is { } functionNumber && !NativeAutomationRuleAction.IsLocoFunctionNumber(functionNumber))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            modeExpressionText = RuntimeDefinitionJson.Text(node, "modeExpressionText", string.Empty);
            modeExpression = Compile(modeExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // A numeric literal mode is refused outright, and a string literal must be a known
            // mode.
            if (modeExpression.NumberLiteral is not null || modeExpression.StringLiteral is { } functionMode && !NativeAutomationRuleAction.IsLocoFunctionMode(functionMode))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            // A duration belongs to a momentary (or computed) mode only, and
            // a literal momentary mode needs a duration.
            var modeWord = modeExpression.StringLiteral;
            if (hasDurationMs)
            {
                durationMsExpressionText = RuntimeDefinitionJson.Text(node, "durationMsExpressionText", string.Empty);
                durationMsExpression = Compile(durationMsExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
                // Example: literal Momentary with a literal duration passes only if
                // IsMomentaryMilliseconds accepts that number. Any other literal mode with a
                // duration is refused, and a computed mode may carry a duration.
                if (durationMsExpression.StringLiteral is not null
                    || durationMsExpression.NumberLiteral is { } durationMs && !NativeAutomationRuleAction.IsMomentaryMilliseconds(durationMs)
                    || modeWord is not null && modeWord != "Momentary")
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }
            }
            else if (modeWord == "Momentary")
            {
                // A literal Momentary with no duration field is refused. A computed mode without
                // one passes.
                throw Invalid("automation_tree_action_binding_invalid");
            }

            if (hasLocoFunctionMembers)
            {
                var membersElement = RuntimeDefinitionJson.Field(node, "members");
                // The members word is validated and then stored exactly as written.
                if (membersElement.ValueKind != JsonValueKind.String || !NativeAutomationRuleAction.IsLocoFunctionMembers(membersElement.GetString()))
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }

                locoFunctionMembers = membersElement.GetString();
            }
        }
        else if (isBlockEndLockAction)
        {
            endExpressionText = RuntimeDefinitionJson.Text(node, "endExpressionText", string.Empty);
            endExpression = Compile(endExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            // The end must not be a number literal, and a string literal must be a block-end word.
            if (endExpression.NumberLiteral is not null || endExpression.StringLiteral is { } endWord && !NativeRuleExpression.IsBlockEndWord(endWord))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (isUncoupleTrain)
        {
            var endElement = RuntimeDefinitionJson.Field(node, "end");
            var cutElement = RuntimeDefinitionJson.Field(node, "cut");
            // end and cut are plain JSON strings, not expressions. Both are validated and stored
            // verbatim.
            if (endElement.ValueKind != JsonValueKind.String || !NativeAutomationRuleAction.IsUncoupleEnd(endElement.GetString())
                || cutElement.ValueKind != JsonValueKind.String || !NativeAutomationRuleAction.IsUncoupleCut(cutElement.GetString()))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            uncoupleEnd = endElement.GetString();
            uncoupleCut = cutElement.GetString();
        }
        else if (isMoveTurntable)
        {
            // The turntable target must be a literal, and the exit or track
            // a literal exit number.
            if (!PanelAndTurntableFacts.IsLiteralTarget(targetExpression.StringLiteral))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            // Presence of trackExpressionText decides the field here, matching the roster choice
            // above.
            if (RuntimeDefinitionJson.Field(node, "trackExpressionText").ValueKind != JsonValueKind.Undefined)
            {
                trackExpressionText = RuntimeDefinitionJson.Text(node, "trackExpressionText", string.Empty);
                trackExpression = Compile(trackExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
                if (!PanelAndTurntableFacts.IsExit(trackExpression.NumberLiteral))
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }
            }
            else
            {
                exitExpressionText = RuntimeDefinitionJson.Text(node, "exitExpressionText", string.Empty);
                exitExpression = Compile(exitExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
                if (!PanelAndTurntableFacts.IsExit(exitExpression.NumberLiteral))
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }
            }
        }
        else if (isSeparateTrain || isJoinTrain)
        {
            // Both shunting steps need a confirmation word, which is stored verbatim.
            var confirmationElement = RuntimeDefinitionJson.Field(node, "confirmation");
            if (confirmationElement.ValueKind != JsonValueKind.String || !ShuntingSteps.IsConfirmation(confirmationElement.GetString()))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            confirmation = confirmationElement.GetString();
            if (isSeparateTrain)
            {
                var countElement = RuntimeDefinitionJson.Field(node, "count");
                // count is a plain string checked by ShuntingSteps, unlike the boundary, which is
                // a compiled expression.
                if (countElement.ValueKind != JsonValueKind.String || !ShuntingSteps.IsCount(countElement.GetString()))
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }

                separateCount = countElement.GetString();
                boundaryExpressionText = RuntimeDefinitionJson.Text(node, "boundaryExpressionText", string.Empty);
                boundaryExpression = Compile(boundaryExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
                // A computed boundary passes. A string literal is refused, and a number literal
                // must pass IsBoundary.
                if (boundaryExpression.StringLiteral is not null || boundaryExpression.NumberLiteral is { } boundary && !ShuntingSteps.IsBoundary(boundary))
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }
            }
            else if (hasPartnerBlock)
            {
                partnerBlockExpressionText = RuntimeDefinitionJson.Text(node, "partnerBlockExpressionText", string.Empty);
                partnerBlockExpression = Compile(partnerBlockExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
                // Partner and partner block may be computed or string literals, but never number
                // literals.
                if (partnerBlockExpression.NumberLiteral is not null)
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }
            }
            else
            {
                partnerExpressionText = RuntimeDefinitionJson.Text(node, "partnerExpressionText", string.Empty);
                partnerExpression = Compile(partnerExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
                if (partnerExpression.NumberLiteral is not null)
                {
                    throw Invalid("automation_tree_action_binding_invalid");
                }
            }
        }
        else if (SoundActions.IsSoundAction(actionType))
        {
            // Sound actions accept a literal target only.
            if (!SoundActions.IsLiteralTarget(targetExpression.StringLiteral))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (TurnoutSetActions.IsTurnoutSetAction(actionType))
        {
            // Turnout set actions accept a literal target only.
            if (!TurnoutSetActions.IsLiteralTarget(targetExpression.StringLiteral))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }
        else if (isSetLocoFunctionOnAll)
        {
            // The function checks match SetLocoFunction. The mode list differs, and there is no
            // duration or members field.
            functionExpressionText = RuntimeDefinitionJson.Text(node, "functionExpressionText", string.Empty);
            functionExpression = Compile(functionExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            if (functionExpression.StringLiteral is { } allName && !NativeAutomationRuleAction.IsLocoFunctionName(allName)
                || functionExpression.NumberLiteral is { } allFunction && !NativeAutomationRuleAction.IsLocoFunctionNumber(allFunction))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }

            modeExpressionText = RuntimeDefinitionJson.Text(node, "modeExpressionText", string.Empty);
            modeExpression = Compile(modeExpressionText, "automation_tree_action_binding_invalid", schemaVersion);
            if (modeExpression.NumberLiteral is not null || modeExpression.StringLiteral is { } roster && !NativeAutomationRuleAction.IsSetLocoFunctionOnAllMode(roster))
            {
                throw Invalid("automation_tree_action_binding_invalid");
            }
        }

        // An Action is always a leaf counted as one node, so no node limit check is needed, and
        // its Depth is just its own level.
        return new NativeAutomationTreeNode(
            Action,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty,
            child: null,
            expressionText: string.Empty,
            expression: null,
            actionType: actionType,
            targetExpressionText: targetExpressionText,
            targetExpression: targetExpression,
            trainExpressionText: trainExpressionText,
            trainExpression: trainExpression,
            speedExpressionText: speedExpressionText,
            speedExpression: speedExpression,
            moduleId: null,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
            nodeCount: 1,
            depth,
            holdKeyExpressionText: holdKeyExpressionText,
            holdKeyExpression: holdKeyExpression,
            positionExpressionText: positionExpressionText,
            positionExpression: positionExpression,
            claimKeyExpressionText: claimKeyExpressionText,
            claimKeyExpression: claimKeyExpression,
            stateExpressionText: stateExpressionText,
            stateExpression: stateExpression,
            aspectExpressionText: aspectExpressionText,
            aspectExpression: aspectExpression,
            amountExpressionText: amountExpressionText,
            amountExpression: amountExpression,
            valueExpressionText: valueExpressionText,
            valueExpression: valueExpression,
            functionExpressionText: functionExpressionText,
            functionExpression: functionExpression,
            modeExpressionText: modeExpressionText,
            modeExpression: modeExpression,
            durationMsExpressionText: durationMsExpressionText,
            durationMsExpression: durationMsExpression,
            trainSource: trainSource,
            locoFunctionMembers: locoFunctionMembers,
            uncoupleEnd: uncoupleEnd,
            uncoupleCut: uncoupleCut,
            endExpressionText: endExpressionText,
            endExpression: endExpression,
            exitExpressionText: exitExpressionText,
            exitExpression: exitExpression,
            trackExpressionText: trackExpressionText,
            trackExpression: trackExpression,
            boundaryExpressionText: boundaryExpressionText,
            boundaryExpression: boundaryExpression,
            separateCount: separateCount,
            confirmation: confirmation,
            partnerExpressionText: partnerExpressionText,
            partnerExpression: partnerExpression,
            partnerBlockExpressionText: partnerBlockExpressionText,
            partnerBlockExpression: partnerBlockExpression);
    }

    private static NativeAutomationTreeNode ReadEffect(JsonElement node, int depth, int schemaVersion)
    {
        // An Effect carries only its mutation list, and its node count stays 1 however many
        // mutations it holds.
        RequireFields(node, "kind", "mutations");
        var rows = RuntimeDefinitionJson.Field(node, "mutations");
        // The row count must be between 1 and MaximumEffectMutations: an empty array or 257 rows
        // is refused.
        if (rows.ValueKind != JsonValueKind.Array || rows.GetArrayLength() <= 0 || rows.GetArrayLength() > MaximumEffectMutations)
        {
            throw Invalid("automation_tree_effect_invalid");
        }

        var mutations = System.Collections.Immutable.ImmutableArray.CreateBuilder<NativeAutomationEffectMutation>(rows.GetArrayLength());
        foreach (var row in RuntimeDefinitionJson.Rows(rows))
        {
            mutations.Add(ReadEffectMutation(row, schemaVersion));
        }

        return new NativeAutomationTreeNode(
            Effect,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty,
            child: null,
            expressionText: string.Empty,
            expression: null,
            actionType: string.Empty,
            targetExpressionText: string.Empty,
            targetExpression: null,
            trainExpressionText: string.Empty,
            trainExpression: null,
            speedExpressionText: string.Empty,
            speedExpression: null,
            moduleId: null,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
            nodeCount: 1,
            depth,
            mutations: mutations.ToImmutable());
    }

    // One mutation: exactly one operation naming its target, and for every
    // operation but Reset exactly one of a literal value or a value
    // expression.
    private static NativeAutomationEffectMutation ReadEffectMutation(JsonElement row, int schemaVersion)
    {
        if (row.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("automation_tree_effect_invalid");
        }

        string operation = null;
        var target = string.Empty;
        decimal? value = null;
        var valueExpressionText = string.Empty;
        NativeRuleExpression valueExpression = null;
        // Names are compared case-insensitively, so "value" and "Value" in one row count as a
        // duplicate and are refused.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in row.EnumerateObject())
        {
            if (!seen.Add(property.Name))
            {
                throw Invalid("automation_tree_effect_invalid");
            }

            // The operation is given by which key is present, and that key's string value names
            // the target.
            if (property.Name.Equals("set", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("add", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("subtract", StringComparison.OrdinalIgnoreCase)
                || property.Name.Equals("reset", StringComparison.OrdinalIgnoreCase))
            {
                if (operation is not null)
                {
                    throw Invalid("automation_tree_effect_invalid");
                }

                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    throw Invalid("automation_tree_effect_invalid");
                }

                target = property.Value.GetString() ?? string.Empty;
                // The target must be non-blank, at most 4096 characters, and free of control
                // characters.
                if (string.IsNullOrWhiteSpace(target) || target.Length > 4096 || target.Any(char.IsControl))
                {
                    throw Invalid("automation_tree_effect_invalid");
                }

                operation = CanonicalEffectOperation(property.Name);
            }
            else if (property.Name.Equals("value", StringComparison.OrdinalIgnoreCase))
            {
                // TryGetDecimal fails for numbers outside decimal range, such as 1e40, and those
                // are refused.
                if (property.Value.ValueKind != JsonValueKind.Number || !property.Value.TryGetDecimal(out var number))
                {
                    throw Invalid("automation_tree_effect_invalid");
                }

                // The value may have at most four decimal places and fourteen integer digits. 1.5
                // passes, while 1.23456 rounds to 1.2346, no longer equals itself, and is refused.
                if (number != decimal.Round(number, 4, MidpointRounding.AwayFromZero)
                    || number > 99_999_999_999_999.9999m
                    || number < -99_999_999_999_999.9999m)
                {
                    throw Invalid("automation_tree_effect_invalid");
                }

                value = number;
            }
            else if (property.Name.Equals("valueExpression", StringComparison.OrdinalIgnoreCase))
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    throw Invalid("automation_tree_effect_invalid");
                }

                valueExpressionText = property.Value.GetString() ?? string.Empty;
                // A value expression is compiled here, and a failure uses the effect reason.
                valueExpression = Compile(valueExpressionText, "automation_tree_effect_invalid", schemaVersion);
            }
            else
            {
                throw Invalid("automation_tree_effect_invalid");
            }
        }

        // This catches a row with no operation key at all.
        if (operation is null || target.Length == 0)
        {
            throw Invalid("automation_tree_effect_invalid");
        }

        // Reset takes neither a value nor an expression.
        if (operation == "Reset")
        {
            if (value.HasValue || valueExpression is not null)
            {
                throw Invalid("automation_tree_effect_invalid");
            }

            return new NativeAutomationEffectMutation(operation, target, null, string.Empty, null);
        }

        // The equality holds when both or neither are present, so Set, Add and Subtract must each
        // carry exactly one of them.
        if (value.HasValue == (valueExpression is not null))
        {
            throw Invalid("automation_tree_effect_invalid");
        }

        return new NativeAutomationEffectMutation(operation, target, value, valueExpressionText, valueExpression);
    }

    /// <summary>
    /// Maps the accepted operation keys to their canonical spellings. The caller passes only names
    /// it has already matched.
    /// </summary>
    private static string CanonicalEffectOperation(string name)
    {
        if (name.Equals("set", StringComparison.OrdinalIgnoreCase))
        {
            return "Set";
        }

        if (name.Equals("add", StringComparison.OrdinalIgnoreCase))
        {
            return "Add";
        }

        if (name.Equals("subtract", StringComparison.OrdinalIgnoreCase))
        {
            return "Subtract";
        }

        if (name.Equals("reset", StringComparison.OrdinalIgnoreCase))
        {
            return "Reset";
        }

        throw Invalid("automation_tree_effect_invalid");
    }

    // A module call: the module id, named string arguments compiled here,
    // and from schema 34 an optional boolean "wait".
    private static NativeAutomationTreeNode ReadCall(JsonElement node, int depth, int schemaVersion)
    {
        // When wait is absent, waitsForModule stays true and the call blocks its parent.
        var wait = RuntimeDefinitionJson.Field(node, "wait");
        var waitsForModule = true;
        if (wait.ValueKind != JsonValueKind.Undefined)
        {
            if (schemaVersion < 34)
            {
                throw Invalid("automation_tree_module_start_unsupported");
            }

            // Only JSON true or false is accepted; a string such as "true" is refused.
            if (wait.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            {
                throw Invalid("automation_tree_module_start_invalid");
            }

            waitsForModule = wait.ValueKind == JsonValueKind.True;
            RequireFields(node, "kind", "moduleId", "arguments", "wait");
        }
        else
        {
            RequireFields(node, "kind", "moduleId", "arguments");
        }

        // The module id is stored unresolved. ValidateGraph later checks that the catalog holds
        // it.
        var moduleId = RuntimeDefinitionJson.Id(node, "moduleId");
        var arguments = RuntimeDefinitionJson.Field(node, "arguments");
        // Arguments must be an object, and it may be empty. Whether its names match the module's
        // inputs is checked later by ValidateSignature.
        if (arguments.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("automation_module_signature_invalid");
        }

        var names = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var signature = System.Collections.Immutable.ImmutableArray.CreateBuilder<NativeAutomationTreeArgument>();
        foreach (var property in arguments.EnumerateObject())
        {
            // Names must be identifiers and unique without regard to case, so "block" and "Block"
            // cannot both be passed.
            if (!NativeAutomationModuleCatalog.IsIdentifier(property.Name) || !names.Add(property.Name))
            {
                throw Invalid("automation_module_signature_invalid");
            }

            if (property.Value.ValueKind != JsonValueKind.String)
            {
                throw Invalid("automation_module_signature_invalid");
            }

            // Each argument value is expression text compiled now, so one bad argument refuses the
            // whole tree.
            var text = property.Value.GetString() ?? string.Empty;
            var expression = Compile(text, "automation_tree_expression_invalid", schemaVersion);
            signature.Add(new NativeAutomationTreeArgument(property.Name, text, expression));
        }

        return new NativeAutomationTreeNode(
            CallModule,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode>.Empty,
            child: null,
            expressionText: string.Empty,
            expression: null,
            actionType: string.Empty,
            targetExpressionText: string.Empty,
            targetExpression: null,
            trainExpressionText: string.Empty,
            trainExpression: null,
            speedExpressionText: string.Empty,
            speedExpression: null,
            moduleId: moduleId,
            signature.ToImmutable(),
            nodeCount: 1,
            depth,
            waitsForModule: waitsForModule);
    }

    /// <summary>
    /// Shared builder for nodes whose only payload is children, a child, one expression or a
    /// policy. It sums the subtree size and carries up the deepest level.
    /// </summary>
    private static NativeAutomationTreeNode Finish(
        string kind,
        System.Collections.Immutable.ImmutableArray<NativeAutomationTreeNode> children,
        NativeAutomationTreeNode child,
        int depth,
        string expressionText = "",
        NativeRuleExpression expression = null,
        string policy = "")
    {
        // Example: a Sequence over a leaf and a Condition with a leaf child counts 1 + 0 + (1 + 2)
        // = 4. The check runs at every node built here, so the bound holds for each subtree, the
        // root included.
        var nodeCount = 1 + (child?.NodeCount ?? 0) + System.Linq.Enumerable.Sum(children, static row => row.NodeCount);
        if (nodeCount > MaximumNodes)
        {
            throw Invalid("automation_tree_node_limit_exceeded");
        }

        // This takes the deepest absolute level in the subtree. A root Sequence at depth 1 whose
        // deepest child reports 3 gets Depth 3, and with no child or children the node's own depth
        // is used.
        var height = System.Math.Max(
            depth,
            System.Math.Max(
                child?.Depth ?? depth,
                children.IsDefaultOrEmpty ? depth : System.Linq.Enumerable.Max(children, static row => row.Depth)));
        return new NativeAutomationTreeNode(
            kind,
            children,
            child,
            expressionText,
            expression,
            actionType: string.Empty,
            targetExpressionText: string.Empty,
            targetExpression: null,
            trainExpressionText: string.Empty,
            trainExpression: null,
            speedExpressionText: string.Empty,
            speedExpression: null,
            moduleId: null,
            System.Collections.Immutable.ImmutableArray<NativeAutomationTreeArgument>.Empty,
            nodeCount,
            height,
            policy);
    }

    /// <summary>
    /// Walks one root at absolute depth, resolving each call and adding a blocking call's module
    /// height to the level where the call sits. Module trees are covered through ModuleHeight
    /// rather than walked here.
    /// </summary>
    private static void CheckExpanded(
        NativeAutomationTreeNode node,
        NativeAutomationModuleCatalog modules,
        System.Collections.Generic.Dictionary<System.Guid, int> heights,
        int depth)
    {
        if (depth > MaximumDepth)
        {
            throw Invalid("automation_tree_depth_exceeded");
        }

        if (node.Kind == CallModule)
        {
            var id = RequireModule(node, modules, out var module);
            ValidateSignature(node, module);
            // Only blocking calls extend depth; a detached call is still resolved and
            // signature-checked. Example: a blocking call at depth 30 into a module of height 2
            // reaches 32 and passes, while height 3 reaches 33 and is refused.
            if (node.WaitsForModule)
            {
                // A memoised height is returned directly. Otherwise the empty set starts a fresh
                // cycle check.
                var height = ModuleHeight(id, modules, heights, new System.Collections.Generic.HashSet<System.Guid>());
                if (checked(depth + height) > MaximumDepth)
                {
                    throw Invalid("automation_tree_depth_exceeded");
                }
            }
        }

        foreach (var child in node.EnumerateChildren())
        {
            CheckExpanded(child, modules, heights, depth + 1);
        }
    }

    /// <summary>
    /// Computes the expanded height of a module's tree and memoises it in heights. visiting holds
    /// the modules on the current blocking-call chain, so meeting one of them again means a cycle,
    /// such as A calling B while B calls A.
    /// </summary>
    private static int ModuleHeight(
        System.Guid id,
        NativeAutomationModuleCatalog modules,
        System.Collections.Generic.Dictionary<System.Guid, int> heights,
        System.Collections.Generic.HashSet<System.Guid> visiting)
    {
        // The memo is checked first, so a finished module is never re-entered and never mistaken
        // for a cycle.
        if (heights.TryGetValue(id, out var known))
        {
            return known;
        }

        if (!modules.TryGet(id, out var module))
        {
            throw Invalid("automation_module_unknown");
        }

        if (!visiting.Add(id))
        {
            throw Invalid("automation_module_cycle");
        }

        var height = TreeHeight(module.BehaviorTree, modules, heights, visiting);
        // Removing the id keeps visiting equal to the current chain only, so the set ValidateGraph
        // shares across modules is empty again between them.
        visiting.Remove(id);
        heights[id] = height;
        return height;
    }

    /// <summary>
    /// Height is counted from this node as 1. A leaf gives 1, a Sequence of leaves gives 2, and a
    /// blocking call into a module of height 3 gives 4. Detached calls add nothing below them, so
    /// they form no cycle edge here, but they are still resolved and signature-checked.
    /// </summary>
    private static int TreeHeight(
        NativeAutomationTreeNode node,
        NativeAutomationModuleCatalog modules,
        System.Collections.Generic.Dictionary<System.Guid, int> heights,
        System.Collections.Generic.HashSet<System.Guid> visiting)
    {
        var below = 0;
        if (node.Kind == CallModule)
        {
            var id = RequireModule(node, modules, out var module);
            ValidateSignature(node, module);
            if (node.WaitsForModule)
            {
                below = ModuleHeight(id, modules, heights, visiting);
            }
        }

        foreach (var child in node.EnumerateChildren())
        {
            below = System.Math.Max(below, TreeHeight(child, modules, heights, visiting));
        }

        return 1 + below;
    }

    /// <summary>
    /// A call without a module id and an id missing from the catalog are both refused as
    /// automation_module_unknown, and a null entry found under the id counts as missing.
    /// </summary>
    private static System.Guid RequireModule(
        NativeAutomationTreeNode node,
        NativeAutomationModuleCatalog modules,
        out NativeAutomationModuleDefinition module)
    {
        if (node.ModuleId is not { } id)
        {
            throw Invalid("automation_module_unknown");
        }

        if (!modules.TryGet(id, out var found) || found is null)
        {
            throw Invalid("automation_module_unknown");
        }

        module = found;
        return id;
    }

    /// <summary>
    /// Inputs and arguments are compared case-insensitively as sets. Inputs Block and Train accept
    /// arguments block and train, but refuse Block alone or Block, Train and Speed. The count
    /// checks catch duplicate names that a set would collapse, whether in the module's inputs or in
    /// the call's arguments.
    /// </summary>
    private static void ValidateSignature(NativeAutomationTreeNode call, NativeAutomationModuleDefinition module)
    {
        var inputs = module.Inputs.Select(input => input.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        var supplied = call.Arguments.Select(argument => argument.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (inputs.Count != module.Inputs.Length
            || supplied.Count != call.Arguments.Length
            || inputs.Count != supplied.Count
            || !inputs.SetEquals(supplied))
        {
            throw Invalid("automation_module_signature_invalid");
        }
    }

    /// <summary>
    /// Blank text and compile failures use the caller's reason. A vocabulary refusal, which depends
    /// on the schema version, throws with its own reason instead.
    /// </summary>
    private static NativeRuleExpression Compile(string text, string invalid, int schemaVersion)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            throw Invalid(invalid);
        }

        var compilation = NativeRuleExpression.Compile(text);
        if (!compilation.Success || compilation.Expression is null)
        {
            throw Invalid(invalid);
        }

        var refusal = NativeRuleExpression.VocabularyRefusal(compilation.Expression, schemaVersion);
        if (refusal is null)
        {
            return compilation.Expression;
        }

        throw Invalid(refusal);
    }

    /// <summary>
    /// ContainsDeferred already covers everything below a node that is not behind a module call, so
    /// this walk only has to find blocking calls and look into their module trees. Detached calls
    /// are not followed, and a module missing from the catalog is skipped rather than refused.
    /// </summary>
    private static bool WalkDeferred(
        NativeAutomationTreeNode node,
        NativeAutomationModuleCatalog modules,
        System.Collections.Generic.HashSet<System.Guid> visiting)
    {
        if (node.ContainsDeferred)
        {
            return true;
        }

        if (node.Kind == CallModule && node.WaitsForModule && node.ModuleId is { } id)
        {
            // visiting is never cleared, so each module tree is walked at most once per query.
            // Returning false for a module seen before is enough, because its first walk would
            // already have returned true if it held anything deferred.
            if (!visiting.Add(id))
            {
                return false;
            }

            if (modules.TryGet(id, out var module) && WalkDeferred(module.BehaviorTree, modules, visiting))
            {
                return true;
            }
        }

        foreach (var child in node.EnumerateChildren())
        {
            if (WalkDeferred(child, modules, visiting))
            {
                return true;
            }
        }

        return false;
    }

    // The node vocabulary is decided by schema version.
    private static string CanonicalKind(string kind, int schemaVersion)
    {
        if (kind.Equals(Sequence, StringComparison.OrdinalIgnoreCase))
        {
            return Sequence;
        }

        if (kind.Equals(Selector, StringComparison.OrdinalIgnoreCase))
        {
            return Selector;
        }

        if (kind.Equals(Condition, StringComparison.OrdinalIgnoreCase))
        {
            return Condition;
        }

        if (kind.Equals(AssertState, StringComparison.OrdinalIgnoreCase))
        {
            return AssertState;
        }

        if (kind.Equals(Action, StringComparison.OrdinalIgnoreCase))
        {
            return Action;
        }

        if (kind.Equals(CallModule, StringComparison.OrdinalIgnoreCase))
        {
            return CallModule;
        }

        // Wait and Delay need schema 4; Inverter, Cooldown, Repeat, Parallel and Probabilistic
        // need schema 5.
        if (schemaVersion >= 4 && kind.Equals(Wait, StringComparison.OrdinalIgnoreCase))
        {
            return Wait;
        }

        if (schemaVersion >= 4 && kind.Equals(Delay, StringComparison.OrdinalIgnoreCase))
        {
            return Delay;
        }

        if (schemaVersion >= 5 && kind.Equals(Inverter, StringComparison.OrdinalIgnoreCase))
        {
            return Inverter;
        }

        if (schemaVersion >= 5 && kind.Equals(Cooldown, StringComparison.OrdinalIgnoreCase))
        {
            return Cooldown;
        }

        if (schemaVersion >= 5 && kind.Equals(Repeat, StringComparison.OrdinalIgnoreCase))
        {
            return Repeat;
        }

        if (schemaVersion >= 5 && kind.Equals(Parallel, StringComparison.OrdinalIgnoreCase))
        {
            return Parallel;
        }

        if (schemaVersion >= 5 && kind.Equals(Probabilistic, StringComparison.OrdinalIgnoreCase))
        {
            return Probabilistic;
        }

        // Effect is accepted in three schema ranges: 10 to 16, 18 to 24, and 35 onward. Under 17,
        // or 25 to 34, it is reported as unsupported.
        if (((schemaVersion >= 10 && schemaVersion <= 16) || (schemaVersion >= 18 && schemaVersion <= 24) || schemaVersion >= 35)
            && kind.Equals(Effect, StringComparison.OrdinalIgnoreCase))
        {
            return Effect;
        }

        if (schemaVersion >= 23 && kind.Equals(RandomDelay, StringComparison.OrdinalIgnoreCase))
        {
            return RandomDelay;
        }

        // The step vocabulary.
        if (schemaVersion >= 35)
        {
            if (kind.Equals(Steps, StringComparison.OrdinalIgnoreCase))
            {
                return Steps;
            }

            if (kind.Equals(Label, StringComparison.OrdinalIgnoreCase))
            {
                return Label;
            }

            if (kind.Equals(Goto, StringComparison.OrdinalIgnoreCase))
            {
                return Goto;
            }
            if (kind.Equals(SkipUnless, StringComparison.OrdinalIgnoreCase))
            {
                return SkipUnless;
            }
        }

        // Null lets ReadNode choose between the unsupported and unknown reasons.
        return null;
    }

    /// <summary>
    /// Matches case-insensitively onto one of the two policy constants and returns null for
    /// anything else.
    /// </summary>
    private static string CanonicalPolicy(string policy)
    {
        if (policy.Equals(RequireAll, StringComparison.OrdinalIgnoreCase))
        {
            return RequireAll;
        }

        return policy.Equals(RequireAny, StringComparison.OrdinalIgnoreCase) ? RequireAny : null;
    }

    /// <summary>
    /// Lists names that some schema accepts, plus "Random", which CanonicalKind never accepts;
    /// these are refused as unsupported rather than unknown. The six core kinds are absent because
    /// CanonicalKind accepts them at every schema.
    /// </summary>
    private static bool IsUnsupportedFutureKind(string kind) =>
        kind.Equals(Wait, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Delay, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Inverter, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Cooldown, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Repeat, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Parallel, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Probabilistic, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals("Random", StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Effect, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(RandomDelay, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Steps, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Label, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(Goto, StringComparison.OrdinalIgnoreCase) ||
        kind.Equals(SkipUnless, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// A small base set is known at every schema, and each other action family becomes known from a
    /// fixed schema version. Example: TerminateSchedule under schema 5 is refused, and shunting
    /// steps need schema 36.
    /// </summary>
    private static bool IsKnownAction(string action, int schemaVersion)
    {
        if (action.Equals("StartSchedule", StringComparison.OrdinalIgnoreCase)
            || action.Equals("SetFlagmanOn", StringComparison.OrdinalIgnoreCase)
            || action.Equals("IncrementCounter", StringComparison.OrdinalIgnoreCase)
            || action.Equals("DecrementCounter", StringComparison.OrdinalIgnoreCase)
            || action.Equals("ResetCounter", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (schemaVersion >= 6 && action.Equals("TerminateSchedule", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        if (schemaVersion >= 13 && NativeAutomationRuleAction.IsSignalHoldAction(action))
        {
            return true;
        }

        if (schemaVersion >= 14 && NativeAutomationRuleAction.IsSetTurnoutPosition(action))
        {
            return true;
        }

        if (schemaVersion >= 15 && NativeAutomationRuleAction.IsRouteAction(action))
        {
            return true;
        }

        if (schemaVersion >= 18 && NativeAutomationRuleAction.IsControlAction(action))
        {
            return true;
        }

        if (schemaVersion >= 19 && NativeAutomationRuleAction.IsSetSignalAspect(action))
        {
            return true;
        }

        if (schemaVersion >= 21 && NativeAutomationRuleAction.IsSetCounter(action))
        {
            return true;
        }

        if (schemaVersion >= 23 && NativeAutomationRuleAction.IsSetLocoFunction(action))
        {
            return true;
        }

        if (schemaVersion >= 25 && NativeAutomationRuleAction.IsBlockEndLockAction(action))
        {
            return true;
        }

        if (schemaVersion >= 29
            && (NativeAutomationRuleAction.IsUncoupleTrain(action) || NativeAutomationRuleAction.IsSetLocoFunctionOnAll(action)))
        {
            return true;
        }

        if (schemaVersion >= 31 && NativeAutomationRuleAction.IsPanelAndTurntableAction(action))
        {
            return true;
        }

        if (schemaVersion >= 32 && SoundActions.IsSoundAction(action))
        {
            return true;
        }

        if (schemaVersion >= 33 && TurnoutSetActions.IsTurnoutSetAction(action))
        {
            return true;
        }

        return schemaVersion >= 36 && ShuntingSteps.IsShuntingStep(action);
    }

    // The node must carry exactly the named fields, each once.
    private static void RequireFields(JsonElement node, params string[] fields)
    {
        if (node.ValueKind != JsonValueKind.Object)
        {
            throw Invalid("automation_tree_invalid");
        }

        // Names match case-insensitively. Example with fields kind and child: {kind, Child}
        // passes, {kind} fails the final count, and {kind, child, note} fails on the extra name.
        var seen = new System.Collections.Generic.HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in node.EnumerateObject())
        {
            if (!seen.Add(property.Name) || !fields.Contains(property.Name, StringComparer.OrdinalIgnoreCase))
            {
                throw Invalid("automation_tree_invalid");
            }
        }

        // Every property is already a listed name and unique, so equal counts mean every listed
        // field is present.
        if (seen.Count != fields.Length)
        {
            throw Invalid("automation_tree_invalid");
        }
    }

    /// <summary>
    /// Every refusal is an InvalidDataException whose message is the reason code.
    /// </summary>
    private static System.IO.InvalidDataException Invalid(string reason, System.Exception inner = null) => new(reason, inner);
}
