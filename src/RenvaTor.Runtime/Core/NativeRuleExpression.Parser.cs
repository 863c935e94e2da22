/*
 * A recursive-descent parser turns lexed rule text into an immutable tree of Node records, one
 * precedence level per method, from OR down through AND, NOT, IN/CONTAINS, comparison, additive,
 * multiplicative and unary minus to primaries. The parser methods share a token cursor, a count of
 * created nodes and a recursion-nesting counter. Make is the only place nodes are built, so it
 * also enforces the node-count and tree-depth limits. Parse is the entry point and throws
 * ParseFailure, carrying a reason code and the current token's offset, on bad syntax or an
 * exceeded limit.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Text;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
    private sealed partial class Evaluation
    {
        private sealed partial record MemberWitness;
    }

    /// <summary>
    /// Depth is one more than the deepest child, so a leaf is 1 and a binary node over two literals
    /// is 2; Literal is set only on literal nodes.
    /// </summary>
    private sealed record Node(string Kind, string Text, ImmutableArray<Node> Children, NativeRuleExpressionValue Literal, int Depth);

    private sealed class ParseFailure : Exception
    {
        public ParseFailure(string reason, int offset) : base(reason)
        {
            Offset = offset;
        }

        internal int Offset { get; }
    }

    private sealed record Token(string Kind, string Text, int Offset);

    private sealed class Parser
    {
        private readonly ImmutableArray<Token> tokens;
        /// <summary>
        /// Index of the next unread token; Take advances it and Current reads it without consuming.
        /// </summary>
        private int position;
        /// <summary>
        /// Counts every node built by Make during this parse, including nodes inside nested
        /// parentheses or arguments.
        /// </summary>
        private int nodes;
        /// <summary>
        /// Counts active Expression, NOT and unary-minus recursions so that deeply nested input
        /// fails before the call stack grows too large.
        /// </summary>
        private int nesting;

        internal Parser(string source)
        {
            tokens = Lex(source);
        }

        private Token Current => tokens[position];

        private Token Take() => tokens[position++];

        private bool At(string kind) => Current.Kind == kind;

        private void Expect(string kind)
        {
            if (!At(kind)) throw Error("rule_expression_parse_invalid");
            _ = Take();
        }

        /// <summary>
        /// The offset reported is that of the token being looked at, which can lie after the token
        /// where the input actually went wrong.
        /// </summary>
        private ParseFailure Error(string reason = "rule_expression_parse_invalid") => new(reason, Current.Offset);

        private Node Make(string kind, string text = "", ImmutableArray<Node> children = default, NativeRuleExpressionValue? literal = null)
        {
            if (children.IsDefault) children = ImmutableArray<Node>.Empty;
            int depth = 1 + (children.IsEmpty ? 0 : children.Max(child => child.Depth));
            // The count is raised before it is compared, so the node that would take the total
            // above MaximumNodes throws, and so does any node deeper than 64.
            if (++nodes > MaximumNodes || depth > 64) throw Error("rule_expression_limit");
            // Non-literal nodes are stored with a null Literal despite the non-nullable record
            // parameter.
            return new Node(kind, text, children, literal!, depth);
        }

        internal Node Parse()
        {
            Node expression = Expression();
            // Input with leftover tokens after a complete expression, such as "a b", is rejected
            // here.
            if (!At("end")) throw Error("rule_expression_parse_invalid");
            return expression;
        }

        private Node Expression()
        {
            // Parentheses, list items, function arguments and quantifier bodies all re-enter
            // through Expression, so this counter bounds all of those recursions.
            if (++nesting > 64) throw Error("rule_expression_limit");
            try
            {
                return Binary(And, "OR");
            }
            finally
            {
                nesting--;
            }
        }

        private Node And()
        {
            return Binary(Not, "AND");
        }

        private Node Not()
        {
            if (!At("NOT")) return Membership();
            _ = Take();
            if (++nesting > 64) throw Error("rule_expression_limit");
            try
            {
                return Make("unary", "NOT", ImmutableArray.Create(Not()));
            }
            finally
            {
                nesting--;
            }
        }

        private Node Membership()
        {
            Node left = Comparison();
            // Only one IN or CONTAINS is taken, so "a IN b IN c" leaves the second IN unconsumed,
            // and the parse then fails at the end check or at a closing bracket.
            if (!At("IN") && !At("CONTAINS")) return left;
            return Make("membership", Take().Kind, ImmutableArray.Create(left, Comparison()));
        }

        private Node Comparison()
        {
            Node left = Add();
            string kind = Current.Kind;
            // Comparisons are likewise single: in "1 < 2 < 3" the second "<" is left over and the
            // parse fails.
            if (kind is not ("==" or "!=" or ">" or ">=" or "<" or "<=")) return left;
            return Make("compare", Take().Kind, ImmutableArray.Create(left, Add()));
        }

        private Node Add()
        {
            return Binary(Multiply, "+", "-");
        }

        private Node Multiply()
        {
            return Binary(Unary, "*", "/", "%");
        }

        private Node Binary(Func<Node> child, params string[] operators)
        {
            // The loop folds each new operand into the left, so "1 - 2 - 3" becomes binary(-,
            // binary(-, 1, 2), 3).
            Node node = child();
            while (operators.Contains(Current.Kind)) node = Make("binary", Take().Kind, ImmutableArray.Create(node, child()));
            return node;
        }

        private Node Unary()
        {
            // Minus binds tighter than multiplication, so "-a * b" is (-a) * b, and "--x" yields
            // two nested unary nodes.
            if (!At("-")) return Primary();
            _ = Take();
            if (++nesting > 64) throw Error("rule_expression_limit");
            try
            {
                return Make("unary", "-", ImmutableArray.Create(Unary()));
            }
            finally
            {
                nesting--;
            }
        }

        private Node Primary()
        {
            if (At("("))
            {
                _ = Take();
                Node expression = Expression();
                Expect(")");
                // Parentheses add no node of their own; the inner expression is returned directly.
                return expression;
            }

            if (At("["))
            {
                _ = Take();
                return Make("list", "", Arguments("]", MaximumListItems));
            }

            if (Current.Kind is "TRUE" or "FALSE" or "NULL")
            {
                string kind = Take().Kind;
                return Make("literal", "", children: ImmutableArray<Node>.Empty, literal: kind == "NULL" ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.Boolean(kind == "TRUE"));
            }

            if (At("number"))
            {
                Token token = Take();
                // Only digits and a decimal point are accepted, with no sign, exponent or group
                // separators; a negative number is parsed as unary minus over its magnitude.
                if (!decimal.TryParse(token.Text, NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out decimal value)) throw new ParseFailure("rule_expression_number_invalid", token.Offset);
                return Make("literal", "", children: ImmutableArray<Node>.Empty, literal: NativeRuleExpressionValue.Number(value));
            }

            if (At("string")) return Make("literal", "", children: ImmutableArray<Node>.Empty, literal: NativeRuleExpressionValue.String(Take().Text));

            if (At("COUNT"))
            {
                _ = Take();
                Expect("(");
                // COUNT takes only a dotted property path, not a general expression.
                Node collection = Property();
                Expect(")");
                return Make("collection", "COUNT", ImmutableArray.Create(collection));
            }

            if (Current.Kind is "ANY" or "ALL" or "NONE")
            {
                string quantifier = Take().Kind;
                if (!At("identifier")) throw Error();
                string variable = Take().Text;
                Expect("IN");
                Node collection = Property();
                Expect("WHERE");
                // Text packs the quantifier and variable name, so "ALL item IN order.lines WHERE
                // item.qty > 0" gives "ALL:item", with the path and the WHERE predicate as
                // children.
                return Make("collection", quantifier + ":" + variable, ImmutableArray.Create(collection, Expression()));
            }

            if (At("identifier"))
            {
                string first = Take().Text;
                if (At("("))
                {
                    _ = Take();
                    ImmutableArray<Node> children = Arguments(")", 64);
                    int? arity = FunctionArity(first);
                    // An unknown arity (null) is not checked; a non-negative arity allows between
                    // expected and expected plus OptionalArity arguments (expected 1 with one
                    // optional allows 1 or 2); a negative arity only requires at least one
                    // argument.
                    if (arity is int expected && (expected >= 0 ? children.Length < expected || children.Length > expected + OptionalArity(first) : children.IsEmpty)) throw Error("rule_expression_function_arity");
                    return Make("function", first, children);
                }

                return Property(first);
            }

            throw Error();
        }

        private Node Property(string? first = null)
        {
            if (first is null)
            {
                if (!At("identifier")) throw Error();
                first = Take().Text;
            }
            var builder = new StringBuilder(first);
            int parts = 1;
            while (At("."))
            {
                _ = Take();
                if (!At("identifier")) throw Error();
                builder.Append('.').Append(Take().Text);
                // A path throws once it has more than 32 segments or its text is longer than
                // MaximumTokens characters.
                if (++parts > 32 || builder.Length > MaximumTokens) throw Error("rule_expression_limit");
            }

            // The whole dotted path is stored as the node's text, and the node has no children.
            return Make("property", builder.ToString());
        }

        private ImmutableArray<Node> Arguments(string close, int maximum)
        {
            ImmutableArray<Node>.Builder builder = ImmutableArray.CreateBuilder<Node>();
            if (!At(close))
            {
                while (true)
                {
                    // The check runs before each item, so exactly maximum items are accepted and
                    // one more throws; "[]" is allowed, but "[1,]" fails because a comma must be
                    // followed by an expression.
                    if (builder.Count >= maximum) throw Error("rule_expression_limit");
                    builder.Add(Expression());
                    if (!At(",")) break;
                    _ = Take();
                }
            }

            Expect(close);
            return builder.ToImmutable();
        }
    }

    private sealed class WorkLimit : Exception
    {
        public WorkLimit()
        {
        }
    }

    private sealed partial record MemberSyntaxNode(
        MemberOperation Operation,
        string? Path = null,
        string? Field = null,
        NativeRuleExpressionValue? Literal = null,
        MemberSyntaxNode? Left = null,
        MemberSyntaxNode? Right = null,
        bool LiteralFirst = false,
        int IdentityHash = 0);
}
