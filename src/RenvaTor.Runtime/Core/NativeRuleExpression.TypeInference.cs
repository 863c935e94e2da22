/*
 * Two recursive walks over a parsed expression tree, each returning the type a subtree reduces to
 * or throwing InvalidDataException. TypeInference types nodes against caller-set facts and
 * functions as SignalType records, which can carry a nullable flag and a list's item type.
 * SupportCheck accepts a narrower shape (string lists, numeric ordering, MIN, MAX and ABS) and
 * reports every rejection with the single refusal text its caller sets.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
    enum MemberOperation { Property, Constant, Equal, And, Or, Not }

    sealed record MemberSyntaxPlan(MemberSyntaxNode Root);

    sealed partial record MemberSyntaxNode;

    /// <summary>The static type a subtree must reduce to. Null's kind admits only itself here;
    ///     the relaxation against a typed counterpart is an equality-comparison rule alone,
    ///     decided where the pair is seen rather than encoded in the type algebra.</summary>
    sealed record SignalType(string Kind, bool Nullable = false, SignalType? Item = null);

    /// <summary>
    /// The stage, facts and functions fields must be assigned before IsStage or TypeOf is used.
    /// </summary>
    private sealed class TypeInference
    {
        internal string? stage;
        internal Dictionary<string, SignalType> facts = null!;
        internal Dictionary<string, SignalPolicyFunction> functions = null!;

        /// <summary>
        /// Plain string equality, so a null stage matches only a row whose Stage is null.
        /// </summary>
        internal bool IsStage(SignalPolicyStage row) => row.Stage == stage;

        internal SignalType TypeOf(Node node)
        {
            switch (node.Kind) {
                case "literal":
                    var literal = node.Literal;
                    // The literal's value-kind name lowercased, so Number gives "number" and Null
                    // gives "null".
                    return new SignalType(literal.Kind.ToString().ToLowerInvariant());
                case "property":
                    // A known property returns its registered type unchanged, nullable flag and
                    // item type included.
                    if (!facts.TryGetValue(node.Text, out var fact)) throw InvalidFact();
                    return fact;
                case "unary": {
                    // NOT wants a boolean; every other unary operator wants a number.
                    var expected = node.Text == "NOT" ? "boolean" : "number";
                    Require(TypeOf(node.Children[0]), expected);
                    return new SignalType(expected);
                }
                case "binary": {
                    // AND and OR want booleans; every other binary operator wants two numbers.
                    var expected = node.Text == "AND" || node.Text == "OR" ? "boolean" : "number";
                    Require(TypeOf(node.Children[0]), expected); Require(TypeOf(node.Children[1]), expected); return new SignalType(expected);
                }
                case "compare": {
                    var left = TypeOf(node.Children[0]); var right = TypeOf(node.Children[1]);
                    if (node.Text is "==" or "!=") {
                        // Equality accepts null on either side; otherwise both sides must be
                        // scalar and of one kind, so number == string is refused.
                        if (left.Kind != "null" && right.Kind != "null" && (!Scalar(left) || !Scalar(right) || left.Kind != right.Kind))
                            throw InvalidType();
                    } else if (left.Kind != right.Kind || left.Kind is not ("number" or "string" or "datetime")) {
                        throw InvalidType();
                    }
                    return new SignalType("boolean");
                }
                case "list": {
                    // The first non-null element sets the item kind and later ones must match: [1,
                    // null, 2] is a list of number, and an empty or all-null list gets item kind
                    // null.
                    SignalType? expected = null;
                    foreach (var child in node.Children) {
                        var actual = TypeOf(child);
                        if (!Scalar(actual)) throw InvalidType();
                        if (actual.Kind == "null") continue;
                        if (expected is not null && expected.Kind != actual.Kind) throw InvalidType();
                        expected = actual;
                    }
                    return new SignalType("list", false, expected ?? new SignalType("null"));
                }
                case "membership": {
                    var left = TypeOf(node.Children[0]); var right = TypeOf(node.Children[1]);
                    // IN takes the list on the right; any other membership operator takes it on
                    // the left.
                    var list = node.Text == "IN" ? right : left;
                    var scalar = node.Text == "IN" ? left : right;
                    if (node.Text == "CONTAINS" && list.Kind == "string" && scalar.Kind == "string")
                        return new SignalType("boolean");
                    // A null scalar or null item kind matches any list; otherwise the scalar and
                    // item kinds must agree.
                    if (list.Kind != "list" || !Scalar(scalar) || list.Item is null
                        || scalar.Kind != "null" && list.Item.Kind != "null" && scalar.Kind != list.Item.Kind)
                        throw InvalidType();
                    return new SignalType("boolean");
                }
                case "collection":
                    // The child is typed first so its own fault surfaces, then the collection is
                    // refused anyway.
                    TypeOf(node.Children[0]);
                    throw InvalidType();
                case "function": {
                    if (!functions.TryGetValue(node.Text, out var function)) throw InvalidFunction();
                    // A non-negative arity demands exactly that many arguments; a negative one
                    // accepts any nonzero count.
                    if (function.Arity >= 0 ? node.Children.Length != function.Arity : node.Children.IsEmpty) throw InvalidType();
                    foreach (var child in node.Children) Require(TypeOf(child), function.ArgumentType);
                    return new SignalType(function.ResultType);
                }
                default:
                    throw InvalidType();
            }
        }
    }

    /// <summary>Returns the scalar type name a supported subtree reduces to; a node outside the
    ///     supported shape throws the refusal carried in <c>refusal</c>.</summary>
    private sealed class SupportCheck
    {
        /// <summary>
        /// Number and Boolean fact kinds map to their names; every other kind is typed "string".
        /// </summary>
        internal FrozenDictionary<string, (MarkerPracticeFactVocabulary.Kind Kind, bool Identity)> facts = null!;
        /// <summary>
        /// Text of every exception this check throws; it must be set before Guard runs.
        /// </summary>
        internal string? refusal;

        internal string Guard(Node node)
        {
            switch (node.Kind) {
                case "literal":
                    return node.Literal.Kind switch
                    {
                        NativeRuleExpressionValueKind.Boolean => "boolean",
                        NativeRuleExpressionValueKind.Number => "number",
                        NativeRuleExpressionValueKind.String => "string",
                        NativeRuleExpressionValueKind.Null => "null",
                        _ => throw Miss(),
                    };
                case "property":
                    if (!facts.TryGetValue(node.Text, out var fact)) throw Miss();
                    return fact.Kind switch
                    {
                        MarkerPracticeFactVocabulary.Kind.Number => "number",
                        MarkerPracticeFactVocabulary.Kind.Boolean => "boolean",
                        _ => "string",
                    };
                case "unary":
                    if (node.Text == "NOT") {
                        if (Guard(node.Children[0]) != "boolean") throw Miss();
                        return "boolean";
                    }
                    if (node.Text == "-") {
                        if (Guard(node.Children[0]) != "number") throw Miss();
                        return "number";
                    }
                    // Any other unary operator falls through to the refusal at the end.
                    break;
                case "binary":
                    if (node.Text is "AND" or "OR") {
                        if (Guard(node.Children[0]) != "boolean" || Guard(node.Children[1]) != "boolean") throw Miss();
                        return "boolean";
                    }
                    if (node.Text is "+" or "-" or "*" or "/") {
                        if (Guard(node.Children[0]) != "number" || Guard(node.Children[1]) != "number") throw Miss();
                        return "number";
                    }
                    break;
                case "compare":
                    if (node.Text is "==" or "!=") {
                        var leftType = Guard(node.Children[0]);
                        var rightType = Guard(node.Children[1]);
                        // Differing types pass only when one side is null.
                        if (leftType != rightType && leftType != "null" && rightType != "null") throw Miss();
                        return "boolean";
                    }
                    if (node.Text is ">" or ">=" or "<" or "<=") {
                        // Unlike TypeInference, ordering accepts numbers alone.
                        if (Guard(node.Children[0]) != "number" || Guard(node.Children[1]) != "number") throw Miss();
                        return "boolean";
                    }
                    break;
                case "list":
                    // A list of numbers is refused here although TypeInference would type it.
                    if (!node.Children.All(child => Guard(child) is "string" or "null")) throw Miss();
                    return "list";
                case "membership":
                    // Only IN is supported; CONTAINS falls through to the refusal.
                    if (node.Text == "IN" && Guard(node.Children[0]) is "string" or "null" && Guard(node.Children[1]) == "list")
                        return "boolean";
                    break;
                // Names compare case-insensitively: min(a, b) or abs(a) pass when every argument
                // is a number.
                case "function" when node.Text.ToUpperInvariant() is "MIN" or "MAX" && node.Children.Length == 2
                    || node.Text.ToUpperInvariant() == "ABS" && node.Children.Length == 1:
                    if (!node.Children.All(child => Guard(child) == "number")) throw Miss();
                    return "number";
            }
            // Any node kind not handled above, such as collection, is refused.
            throw Miss();
        }

        internal InvalidDataException Miss() => new(refusal!);
    }
}
