/*
 * Walks the parsed expression tree under `root` to answer vocabulary questions: which fact
 * families an expression touches, which literal targets it names, and whether it fits a schema
 * version or a policy's type rules. Predicates inside collection nodes are compiled into hashed
 * `MemberSyntaxNode` trees, and each step calls the caller's `charge` and `reserve` callbacks so
 * the caller can meter the work. The turntable, train-fact and virtual-contact checks share one
 * pattern: a `Uses` walk, then a refusal that is null when the family is unused, an unsupported
 * code below a schema version, and a code for non-literal targets. Target walks rewrite
 * GUID-shaped strings into "D" form, and control-lease typing throws `InvalidDataException` for
 * any shape outside its small grammar.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
    /// <summary>
    /// Builds one node and meters it: reserves 1 slot if `reserve` is given, then charges 1 plus
    /// the lengths of `path`, `field` and any string literal. For example, a Property node with
    /// path "t.id" and field "id" charges 1 + 4 + 2 = 7.
    /// </summary>
    private static MemberSyntaxNode MemberSyntax(
        Action<int> charge,
        Action<int>? reserve,
        MemberOperation operation,
        string? path = null,
        string? field = null,
        NativeRuleExpressionValue? literal = null,
        MemberSyntaxNode? left = null,
        MemberSyntaxNode? right = null,
        bool literalFirst = false)
    {
        reserve?.Invoke(1);
        charge(1 + (path?.Length ?? 0) + (field?.Length ?? 0)
            + (literal?.Kind == NativeRuleExpressionValueKind.String
                ? literal.StringValue.Length
                : 0));
        // The identity hash folds in every constructor argument, plus the children's
        // `IdentityHash` rather than the children themselves, so equal subtrees built separately
        // hash alike. Strings are compared ordinally, so hashes are case-sensitive even where
        // matching was not. Reordering these `Add` calls changes every hash.
        var identity = new HashCode();
        identity.Add(operation);
        identity.Add(path, StringComparer.Ordinal);
        identity.Add(field, StringComparer.Ordinal);
        identity.Add(literal?.Kind);
        identity.Add(literal?.StringValue, StringComparer.Ordinal);
        identity.Add(literal?.BooleanValue);
        identity.Add(left?.IdentityHash);
        identity.Add(right?.IdentityHash);
        identity.Add(literalFirst);
        return new MemberSyntaxNode(
            operation,
            path,
            field,
            literal,
            left,
            right,
            literalFirst,
            identity.ToHashCode());
    }

    /// <summary>
    /// Translates one subtree into member syntax bound to `iterator`, or returns null for any shape
    /// outside the supported set. Every composite case passes a child's null upward, so one
    /// unsupported leaf voids the whole predicate. Each visit charges 1 plus the node's text length
    /// before deciding, so rejected nodes are still paid for.
    /// </summary>
    private static MemberSyntaxNode? PrepareMember(
        Node node, string iterator, Action<int> charge, Action<int>? reserve = null)
    {
        charge(1 + node.Text.Length);
        if (node.Kind == "property")
        {
            // A property must be exactly "iterator.field", and the iterator match ignores case.
            // With iterator "t", "T.name" yields field "name", while "t.a.b" splits into three
            // parts and is rejected.
            var parts = node.Text.Split('.');
            if (parts.Length != 2 ||
                !parts[0].Equals(iterator, StringComparison.OrdinalIgnoreCase))
            {
                return null;
            }
            return MemberSyntax(
                charge,
                reserve,
                MemberOperation.Property,
                path: node.Text,
                field: parts[1]);
        }
        // Only boolean literals become constants; a bare string or number literal falls through to
        // null.
        if (node.Kind == "literal" && node.Literal.Kind == NativeRuleExpressionValueKind.Boolean)
        {
            return MemberSyntax(
                charge,
                reserve,
                MemberOperation.Constant,
                literal: node.Literal);
        }
        // Equality accepts a string literal against an iterator property in either order, and
        // `literalFirst` records which side the literal was on. If both children are literals, the
        // "property" side is a literal and the node is rejected.
        if (node.Kind == "compare" && node.Text == "==")
        {
            var literalFirst = node.Children[0].Kind == "literal";
            var literalNode = node.Children[literalFirst ? 0 : 1];
            var propertyNode = node.Children[literalFirst ? 1 : 0];
            if (literalNode.Kind != "literal" ||
                literalNode.Literal.Kind != NativeRuleExpressionValueKind.String ||
                propertyNode.Kind != "property" ||
                PrepareMember(propertyNode, iterator, charge, reserve) is not { } property)
            {
                return null;
            }
            // This extra charge covers the comparison's literal. `MemberSyntax` also charges for
            // the same literal through its `literal` argument.
            charge(literalNode.Literal.StringValue.Length + 1);
            return MemberSyntax(
                charge,
                reserve,
                MemberOperation.Equal,
                literal: literalNode.Literal,
                left: property,
                literalFirst: literalFirst);
        }
        if (node.Kind == "unary" && node.Text == "NOT")
        {
            return PrepareMember(node.Children[0], iterator, charge, reserve) is { } child
                ? MemberSyntax(
                    charge,
                    reserve,
                    MemberOperation.Not,
                    left: child)
                : null;
        }
        // `is "AND" or "OR"` is one pattern, so this reads as binary AND
        // binary-with-text-AND-or-OR.
        if (node.Kind == "binary" && node.Text is "AND" or "OR")
        {
            // Both sides are prepared before the null check, so the right side is charged even
            // when the left has already failed.
            var left = PrepareMember(node.Children[0], iterator, charge, reserve);
            var right = PrepareMember(node.Children[1], iterator, charge, reserve);
            if (left is null || right is null) return null;
            return MemberSyntax(
                charge,
                reserve,
                node.Text == "AND" ? MemberOperation.And : MemberOperation.Or,
                left: left,
                right: right);
        }
        return null;
    }

    /// <summary>
    /// Builds a map from each two-child collection node to its compiled predicate plan. Keys use
    /// reference equality, so two identical-looking collection nodes at different positions get
    /// separate entries. A plan is stored even when `PrepareMember` returned null, which records an
    /// unsupported predicate rather than omitting it.
    /// </summary>
    internal ImmutableDictionary<object, object> PrepareMemberSnapshot(
        Action<int> charge,
        Action<int> reserve)
    {
        var prepared = ImmutableDictionary.CreateBuilder<
            object,
            object>(ReferenceEqualityComparer.Instance);

        void Visit(Node node)
        {
            // Every node in the tree costs at least 1, whether or not it is a collection.
            charge(1);
            if (node.Kind == "collection" && node.Children.Length == 2)
            {
                charge(node.Text.Length + 1);
                // The iterator is the segment after the first ':' in the collection text; for
                // example, "items:x" gives "x". `binding[1]` needs the text to contain at least
                // one colon.
                var binding = node.Text.Split(':');
                var iterator = binding[1];
                var member = PrepareMember(node.Children[1], iterator, charge, reserve);
                // Two slots are reserved before the entry is written, and the plan is keyed by the
                // node object itself.
                reserve(2);
                prepared[node] = new MemberSyntaxPlan(member);
            }
            // The walk continues into the collection's own children, so nested collections get
            // their own entries.
            foreach (var child in node.Children) Visit(child);
        }

        Visit(root);
        // The final charge grows with the number of plans produced, plus 1 even when none were.
        charge(prepared.Count + 1);
        return prepared.ToImmutable();
    }

    /// <summary>
    /// The name match ignores case, so "model_time" counts as a model-clock call.
    /// </summary>
    internal static bool IsModelClockFunction(string name) =>
        name.ToUpperInvariant() is "MODEL_TIME" or "MODEL_DAY";

    internal bool UsesModelClock => UsesModelClockNode(root);

    /// <summary>
    /// True if any function node anywhere in the tree is a model-clock call.
    /// </summary>
    private static bool UsesModelClockNode(Node node) =>
        node.Kind == "function" && IsModelClockFunction(node.Text) ||
        node.Children.Any(UsesModelClockNode);

    internal bool UsesMovementTrainFacts => UsesMovementTrainFactsNode(root);

    /// <summary>
    /// Property text is compared case-insensitively against two fixed paths anywhere in the tree.
    /// </summary>
    private static bool UsesMovementTrainFactsNode(Node node) =>
        node.Kind == "property" && new[] { "train.shoving", "train.type" }
            .Contains(
                node.Text,
                StringComparer.OrdinalIgnoreCase) ||
        node.Children.Any(UsesMovementTrainFactsNode);

    internal static bool IsTurntableFactFunction(string name) =>
        name.ToUpperInvariant() == "TURNTABLE_AT";

    internal IEnumerable<string> TurntableTargets() => TurntableTargetsOf(root);

    /// <summary>
    /// Returns null when no TURNTABLE_AT call appears, and the unsupported code when
    /// `schemaVersion` is below `PanelAndTurntableSchemaVersion`. Otherwise it returns the
    /// not-literal code only if some call fails the literal test.
    /// </summary>
    internal static string? PanelAndTurntableRefusal(
        NativeRuleExpression expression, int schemaVersion)
    {
        if (!UsesTurntableFactsNode(expression.root)) return null;
        if (schemaVersion < PanelAndTurntableSchemaVersion)
            return TurntableFactsUnsupported;
        return HasNonLiteralTurntableTest(expression.root)
            ? "rule_expression_turntable_target_not_literal" : null;
    }

    private static bool UsesTurntableFactsNode(Node node) =>
        node.Kind == "function" && IsTurntableFactFunction(node.Text) ||
        node.Children.Any(UsesTurntableFactsNode);

    /// <summary>
    /// A TURNTABLE_AT call passes only with exactly two arguments: a string literal accepted by
    /// `IsLiteralTarget` and a number literal accepted by `IsExit`. Non-literal arguments reach
    /// those checks as null.
    /// </summary>
    private static bool HasNonLiteralTurntableTest(Node node) =>
        node.Kind == "function" && IsTurntableFactFunction(node.Text) &&
            !(node.Children.Length == 2 &&
              PanelAndTurntableFacts.IsLiteralTarget(Literal(node.Children[0])) &&
              PanelAndTurntableFacts.IsExit(NumberOf(node.Children[1]))) ||
        node.Children.Any(HasNonLiteralTurntableTest);

    /// <summary>
    /// Yields the numeric value only for number literals and null for anything else.
    /// </summary>
    private static decimal? NumberOf(Node node) =>
        node.Kind == "literal" && node.Literal?.Kind == NativeRuleExpressionValueKind.Number
            ? node.Literal.NumberValue : null;

    /// <summary>
    /// Yields the first argument of every TURNTABLE_AT call whose first argument is a non-empty
    /// string literal, ignoring the argument count. Results come in pre-order and are not
    /// deduplicated.
    /// </summary>
    private static IEnumerable<string> TurntableTargetsOf(Node node)
    {
        if (node.Kind == "function" && IsTurntableFactFunction(node.Text) &&
            node.Children.Length > 0)
        {
            var target = Literal(node.Children[0]);
            if (target is { Length: > 0 })
                yield return Guid.TryParse(target, out var id)
                    ? id.ToString("D") : target;
        }
        foreach (var child in node.Children)
            foreach (var target in TurntableTargetsOf(child)) yield return target;
    }

    /// <summary>
    /// Non-null only when the whole expression is a single string literal.
    /// </summary>
    internal string? StringLiteral =>
        root.Kind == "literal" && root.Literal?.Kind == NativeRuleExpressionValueKind.String
            ? root.Literal.StringValue : null;

    internal IEnumerable<AutomationExpressionReference> StaticReferences() =>
        References(root);

    /// <summary>
    /// Yields a reference for each listed function whose first argument is a string literal. Calls
    /// with a non-literal first argument are skipped, but their arguments are still searched. The
    /// second and third arguments are passed along when they are string literals, otherwise null.
    /// Unlike the target walks, targets here are not GUID-normalized.
    /// </summary>
    private static IEnumerable<AutomationExpressionReference> References(Node node)
    {
        if (node.Kind == "function" && node.Children.Length > 0 &&
            Literal(node.Children[0]) is { } target &&
            (node.Text.ToUpperInvariant() is
                 "TABLE_LOOKUP" or "SIGNAL_BY_ID" or "SWITCH_BY_ID"
                 or "ACCUMULATOR" or "BLOCK_BY_ID" or "ROUTE_BY_ID" or "TURNOUT_BY_ID"
                 or "SIGNAL_ASPECT" or "PUSHBUTTON_BY_ID" or "SWITCH_ON"
                 or "SIGNAL_IS" or "PUSHBUTTON_PRESSED" ||
             IsBlockFactFunction(node.Text.ToUpperInvariant()) ||
             IsCounterFunction(node.Text.ToUpperInvariant()) ||
             IsVirtualContactFunction(node.Text.ToUpperInvariant()) ||
             IsTrainFactFunction(node.Text.ToUpperInvariant()) ||
             IsTurntableFactFunction(node.Text.ToUpperInvariant()) ||
             IsTurnoutSetFactFunction(node.Text.ToUpperInvariant())))
        {
            yield return new AutomationExpressionReference(
                node.Text.ToUpperInvariant(),
                target,
                node.Children.Length > 1 ? Literal(node.Children[1]) : null,
                node.Children.Length > 2 ? Literal(node.Children[2]) : null);
        }
        foreach (var child in node.Children)
        {
            foreach (var reference in References(child)) yield return reference;
        }
    }

    /// <summary>
    /// Returns the text for string literals and null for every other node, including number and
    /// boolean literals.
    /// </summary>
    private static string? Literal(Node node) =>
        node.Kind == "literal" && node.Literal?.Kind == NativeRuleExpressionValueKind.String
            ? node.Literal.StringValue
            : null;

    /// <summary>
    /// A non-boolean result and an `InvalidDataException` from validation map to the same refusal
    /// code. Any other exception propagates.
    /// </summary>
    internal string? SchedulePolicyRefusal()
    {
        try
        {
            return SchedulePolicyValidateCondition(root) == "boolean"
                ? null
                : SchedulePolicyConditionUnsupported;
        }
        catch (InvalidDataException)
        {
            return SchedulePolicyConditionUnsupported;
        }
    }

    /// <summary>
    /// `Single` throws unless exactly one vocabulary stage matches `stage`. Both `ToDictionary`
    /// calls throw on keys that collide when case is ignored. A mismatch between the inferred kind
    /// and `expected` raises the type-invalid error.
    /// </summary>
    internal void ValidateSignalPolicyType(string stage, string expected)
    {
        var selected = NativeSignalPolicyVocabulary.Definition.Stages.Single(
            candidate => candidate.Stage == stage);
        var bindings = selected.Facts.ToDictionary(
            row => row.Path,
            row => new SignalType(row.Type, row.Nullable),
            StringComparer.OrdinalIgnoreCase);
        var signatures = NativeSignalPolicyVocabulary.Definition.Functions.ToDictionary(
            row => row.Name,
            StringComparer.OrdinalIgnoreCase);
        Require(new TypeInference { stage = stage, facts = bindings, functions = signatures }.TypeOf(root), expected);
    }

    /// <summary>
    /// The five kinds treated as scalar; every other kind is non-scalar.
    /// </summary>
    private static bool Scalar(SignalType type) =>
        type.Kind is "null" or "boolean" or "number" or "string" or "datetime";

    private static void Require(SignalType type, string expected)
    {
        if (type.Kind != expected) throw InvalidType();
    }

    private static InvalidDataException InvalidType() =>
        new("signal_policy_expression_type_invalid");

    private static InvalidDataException InvalidFact() =>
        new("signal_policy_fact_unavailable");

    private static InvalidDataException InvalidFunction() =>
        new("signal_policy_function_unavailable");

    /// <summary>
    /// A function is implemented when the parser knows its arity.
    /// </summary>
    private static bool ImplementedFunction(string name) => FunctionArity(name) is not null;

    /// <summary>
    /// Returns the argument count for known functions: -1 for the variadic pair, 0 for the clock
    /// functions and null for unknown names. The lookup ignores case.
    /// </summary>
    private static int? FunctionArity(string name) => name.ToUpperInvariant() switch
    {
        "ABS" or "CEIL" or "FLOOR" or "SIGNAL_TO_STEP" or "COUNT_IN_BLOCK"
            or "BLOCK_OCCUPIED" or "BLOCK_RESERVED" or "ACCUMULATOR" or "BLOCK_BY_ID"
            or "ROUTE_BY_ID" or "PROTECTING_SIGNAL" or "BLOCK_IN_SCHEDULE"
            or "SIGNAL_BY_ID" or "SWITCH_BY_ID" or "BLOCK_LOCKED" or "TURNOUT_BY_ID"
            or "SIGNAL_ASPECT" or "COUNTER_BY_ID" or "PUSHBUTTON_BY_ID" or "SWITCH_ON" or "PUSHBUTTON_PRESSED"
            or "BLOCK_TRAIN_FACING" or "VIRTUAL_CONTACT_ON"
            or "TURNOUT_SET_IS_SET" or "BLOCK_HAS_TRAIN"
            or "BLOCK_TRAIN_DIRECTION" or "COUNTER" or "COUNTER_ON"
            or "SCHEDULE_ACTIVE_OUTWARD" => 1,
        "MIN" or "MAX" or "BLOCK_EXIT_LOCKED" or "TURNTABLE_AT" or "BETWEEN_DATES"
            or "BETWEEN_TIMES" or "ROLLINGWINDOW" or "ACCUMULATORDELTA" or "SIGNAL_IS"
            or "BLOCK_ENTRY_LOCKED" or "ACCUMULATORPERCENTILE" or "BLOCK_RESERVED_TOWARD" or "BLOCK_RESERVED_FACING"
            or "BLOCK_TRAIN_MATCHES" => 2,
        "CLAMP" or "TABLE_LOOKUP" => 3,
        "MOST_RESTRICTIVE_SPEED" or "ANY_TRUE" => -1,
        "NOW" or "MODEL_DAY" or "MODEL_TIME" => 0,
        _ => null
    };

    /// <summary>
    /// Returns 1 for BLOCK_HAS_TRAIN and BLOCK_RESERVED and 0 for every other name, including
    /// unknown ones.
    /// </summary>
    private static int OptionalArity(string name) =>
        name.ToUpperInvariant() is "BLOCK_HAS_TRAIN" or "BLOCK_RESERVED" ? 1 : 0;

    internal bool UsesSpeedWarningFacts => UsesSpeedWarningNode(root);

    /// <summary>
    /// Detects the two speed-warning paths anywhere in the tree, ignoring case.
    /// </summary>
    private static bool UsesSpeedWarningNode(Node node) =>
        node.Kind == "property" && new[] { "warning.limitMph", "warning.marginMph" }
            .Contains(node.Text, StringComparer.OrdinalIgnoreCase) ||
        node.Children.Any(UsesSpeedWarningNode);

    internal static bool IsTrainFactFunction(string name) =>
        name.ToUpperInvariant() is "BLOCK_TRAIN_MATCHES" or "SCHEDULE_ACTIVE_OUTWARD";

    internal bool UsesTrainFacts => UsesTrainFactsNode(root);

    internal IEnumerable<string> TrainFactBlockTargets() =>
        TrainFactTargetsOf(root, "BLOCK_TRAIN_MATCHES", 0);

    internal IEnumerable<string> TrainDescriptionTargets() => TrainFactTargetsOf(root, "BLOCK_TRAIN_MATCHES", 1);

    internal IEnumerable<string> TrainFactScheduleTargets() =>
        TrainFactTargetsOf(root, "SCHEDULE_ACTIVE_OUTWARD", 0);

    /// <summary>
    /// Applies the same three-step refusal as the turntable check, gated on
    /// `TrainFactsSchemaVersion`.
    /// </summary>
    internal static string? TrainFactRefusal(NativeRuleExpression expression, int schemaVersion)
    {
        if (!expression.UsesTrainFacts) return null;
        if (schemaVersion < TrainFactsSchemaVersion) return TrainFactsUnsupported;
        return HasNonLiteralTrainFactTarget(expression.root)
            ? "rule_expression_train_fact_target_not_literal"
            : null;
    }

    /// <summary>
    /// Flags a train-fact call with no arguments, or one where any argument fails
    /// `TrainFactConditions.IsLiteralTarget`. For example, BLOCK_TRAIN_MATCHES("b", p) with a
    /// property `p` gives null for `p` and is flagged.
    /// </summary>
    private static bool HasNonLiteralTrainFactTarget(Node node) =>
        node.Kind == "function" && IsTrainFactFunction(node.Text) &&
            !(node.Children.Length != 0 &&
                !node.Children.Any(child =>
                    !TrainFactConditions.IsLiteralTarget(Literal(child)))) ||
        node.Children.Any(HasNonLiteralTrainFactTarget);

    private static bool UsesTrainFactsNode(Node node) =>
        node.Kind == "function" && IsTrainFactFunction(node.Text) ||
        node.Children.Any(UsesTrainFactsNode);

    /// <summary>
    /// Yields the argument at index `argument` from every call to `function`, when it is a
    /// non-empty string literal. `TrainDescriptionTargets` reads index 1 of BLOCK_TRAIN_MATCHES,
    /// while the block and schedule targets read index 0.
    /// </summary>
    private static IEnumerable<string> TrainFactTargetsOf(
        Node node, string function, int argument)
    {
        if (node.Kind == "function" &&
            node.Text.Equals(function, StringComparison.OrdinalIgnoreCase) &&
            node.Children.Length > argument &&
            Literal(node.Children[argument]) is { Length: > 0 } target)
        {
            yield return Guid.TryParse(target, out var id)
                ? id.ToString("D")
                : target;
        }
        foreach (var child in node.Children)
        {
            foreach (var targetBlock in TrainFactTargetsOf(
                child, function, argument))
            {
                yield return targetBlock;
            }
        }
    }

    /// <summary>
    /// Both the non-boolean result and `InvalidDataException` collapse into one refusal code, as in
    /// the schedule-policy check.
    /// </summary>
    internal string? TrainReversalRefusal()
    {
        try
        {
            return TrainReversalValidateCondition(root) == "boolean"
                ? null
                : TrainReversalConditionUnsupported;
        }
        catch (InvalidDataException)
        {
            return TrainReversalConditionUnsupported;
        }
    }

    internal bool UsesTurnoutGeometry => UsesTurnoutGeometryNode(root);

    internal bool UsesTurnoutOperatingClass =>
        UsesTurnoutOperatingClassNode(root);

    /// <summary>
    /// Detects the two operating-class paths anywhere in the tree, ignoring case.
    /// </summary>
    private static bool UsesTurnoutOperatingClassNode(Node node) =>
        node.Kind == "property" && new[] { "turnout.operatingClass", "turnout.operatingClassKnown" }
            .Contains(
                node.Text,
                StringComparer.OrdinalIgnoreCase) ||
        node.Children.Any(UsesTurnoutOperatingClassNode);

    /// <summary>
    /// Detects any of four turnout geometry paths, ignoring case.
    /// </summary>
    private static bool UsesTurnoutGeometryNode(Node node) =>
        node.Kind == "property" &&
            new[]
            {
                "turnout.frogNumber", "turnout.frogNumberKnown",
                "turnout.divergingRoute", "turnout.facingPoint"
            }.Contains(
                node.Text,
                StringComparer.OrdinalIgnoreCase) ||
        node.Children.Any(UsesTurnoutGeometryNode);

    internal static bool IsVirtualContactFunction(string name) =>
        name.ToUpperInvariant() == "VIRTUAL_CONTACT_ON";

    internal bool UsesVirtualContacts => UsesVirtualContactsNode(root);

    internal IEnumerable<string> VirtualContactTargets() =>
        VirtualContactTargetsOf(root);

    /// <summary>
    /// Returns null when no virtual contact is used, the unsupported code below
    /// `VirtualContactsSchemaVersion`, and otherwise the not-literal code if some call fails the
    /// literal test.
    /// </summary>
    internal static string? VirtualContactRefusal(NativeRuleExpression expression, int schemaVersion)
    {
        if (!expression.UsesVirtualContacts) return null;
        if (schemaVersion < VirtualContactsSchemaVersion) return VirtualContactsUnsupported;
        return HasNonLiteralTarget(expression.root)
            ? "rule_expression_virtual_contact_target_not_literal"
            : null;
    }

    /// <summary>
    /// Only the first argument is tested, so extra arguments never make a call count as
    /// non-literal. A call with no arguments is flagged.
    /// </summary>
    private static bool HasNonLiteralTarget(Node node) =>
        node.Kind == "function" && IsVirtualContactFunction(node.Text) &&
            !(node.Children.Length != 0 &&
              VirtualContactConditions.IsLiteralTarget(Literal(node.Children[0]))) ||
        node.Children.Any(HasNonLiteralTarget);

    private static bool UsesVirtualContactsNode(Node node) =>
        node.Kind == "function" && IsVirtualContactFunction(node.Text) ||
        node.Children.Any(UsesVirtualContactsNode);

    /// <summary>
    /// Yields non-empty literal first arguments in pre-order, GUID-normalized like the other target
    /// walks.
    /// </summary>
    private static IEnumerable<string> VirtualContactTargetsOf(Node node)
    {
        if (node.Kind == "function" && IsVirtualContactFunction(node.Text) &&
            node.Children.Length > 0 &&
            Literal(node.Children[0]) is { Length: > 0 } target)
        {
            yield return Guid.TryParse(target, out var id)
                ? id.ToString("D")
                : target;
        }
        foreach (var child in node.Children)
        {
            foreach (var targetBlock in VirtualContactTargetsOf(child))
            {
                yield return targetBlock;
            }
        }
    }

    /// <summary>
    /// Infers a type name for a control-lease condition and throws on any node outside this
    /// grammar. Literals may only be boolean, string or null, so number literals are rejected.
    /// </summary>
    private static string ControlLeaseType(Node node)
    {
        switch (node.Kind)
        {
            case "literal":
                return node.Literal.Kind switch
                {
                    NativeRuleExpressionValueKind.Boolean => "boolean",
                    NativeRuleExpressionValueKind.String => "string",
                    NativeRuleExpressionValueKind.Null => "null",
                    _ => throw ControlLeaseInvalid()
                };
            case "property":
                // Any property listed in `ControlLeaseFactVocabulary.Facts` is typed as string.
                // Whether the path match ignores case depends on that dictionary's comparer.
                if (!ControlLeaseFactVocabulary.Facts.ContainsKey(node.Text)) throw ControlLeaseInvalid();
                return "string";
            case "unary" when node.Text == "NOT":
                if (ControlLeaseType(node.Children[0]) != "boolean") throw ControlLeaseInvalid();
                return "boolean";
            case "binary" when node.Text is "AND" or "OR":
                if (ControlLeaseType(node.Children[0]) != "boolean" ||
                    ControlLeaseType(node.Children[1]) != "boolean") throw ControlLeaseInvalid();
                return "boolean";
            // Each side must be string or null, but not both null: `x == null` is accepted and
            // `null == null` throws.
            case "compare" when node.Text is "==" or "!=":
            {
                var left = ControlLeaseType(node.Children[0]);
                var right = ControlLeaseType(node.Children[1]);
                if (left is not ("string" or "null") ||
                    right is not ("string" or "null") ||
                    left == "null" && right == "null") throw ControlLeaseInvalid();
                return "boolean";
            }
            // An empty list passes `All` and is typed "list". A list holding any other type fails
            // the guard and reaches `default`, unless a child throws first.
            case "list" when node.Children.All(
                child => ControlLeaseType(child) is "string" or "null"):
                return "list";
            case "membership" when node.Text == "IN":
                // The left side must be string or null and the right side a list; anything else
                // throws via the throw expression.
                return ControlLeaseType(node.Children[0]) is "string" or "null" &&
                    ControlLeaseType(node.Children[1]) == "list" ? "boolean" : throw ControlLeaseInvalid();
            default:
                throw ControlLeaseInvalid();
        }
    }

    internal static InvalidDataException ControlLeaseInvalid() =>
        new(ControlLeaseConditionUnsupported);
}
