/*
 * Type-checks and evaluates parsed rule expression trees whose nodes are tagged by string kinds
 * such as literal, property, function and collection. ValidateDependencies walks a tree, infers
 * each node's result kind and checks it against the kind its parent needs. It calls Missing,
 * TypeError or Unsupported when a root, clock, table or function is absent or mismatched, and
 * skips names in the deferred set because they are not bound yet. Eval computes values
 * recursively: it resolves dotted properties through locals before context roots, then dispatches
 * operators, membership tests, collection quantifiers and named functions. The shared strict flag
 * turns off truthiness, numeric coercion and short-circuiting, so every operand is checked.
 * Collection predicates bind their parameter in the shared locals dictionary and restore the prior
 * binding afterwards, and most steps call Charge with a cost tied to node count or string length.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeRuleExpression
{
    private sealed partial class Evaluation
    {
        /// <summary>
        /// Checks a node and its subtree without computing it, except inside closed predicates.
        /// deferred holds root names whose values are not bound yet, such as a collection
        /// parameter, and properties under those names get no kind. expected is the kind the parent
        /// needs, or null for no constraint. With closedPredicate set, a subtree that touches no
        /// deferred name is first checked openly and then actually evaluated, so its real value
        /// kind is compared.
        /// </summary>
        private void ValidateDependencies(
            Node node,
            HashSet<string> deferred,
            NativeRuleExpressionValueKind? expected = null,
            bool closedPredicate = false)
        {
            // Charges one unit per visited node, so validation cost grows with tree size.
            Charge(1);
            if (closedPredicate && !ReferencesDeferred(node, deferred))
            {
                ValidateDependencies(node, deferred, expected, closedPredicate: false);
                // Eval resolves properties with record set, so validating a closed predicate can
                // call Record just as a normal evaluation does.
                var value = Eval(node);
                if (expected is { } kind && value.Kind != kind) TypeError();
                return;
            }
            // Declared result kind from the node shape alone: a binary "+" is Number and a binary
            // "AND" is Boolean, while compare and membership are Boolean whatever their operands.
            // Kinds not listed here, such as property, start as null, meaning unknown.
            var actual = node.Kind switch
            {
                "literal" => node.Literal.Kind,
                "list" => NativeRuleExpressionValueKind.List,
                "compare" or "membership" => NativeRuleExpressionValueKind.Boolean,
                "collection" => node.Text == "COUNT" ? NativeRuleExpressionValueKind.Number : NativeRuleExpressionValueKind.Boolean,
                "unary" => node.Text == "NOT" ? NativeRuleExpressionValueKind.Boolean : NativeRuleExpressionValueKind.Number,
                "binary" => node.Text is "AND" or "OR" ? NativeRuleExpressionValueKind.Boolean : NativeRuleExpressionValueKind.Number,
                "function" => FunctionResultKind(node.Text),
                _ => default(NativeRuleExpressionValueKind?),
            };
            if (node.Kind == "property")
            {
                // Only the root segment decides deferral, so for "t.speed" with t deferred the
                // kind stays unknown. A non-deferred property is resolved now and its real kind is
                // used; Resolve reaches Missing when the root or a segment is absent.
                var name = node.Text.Split('.')[0];
                if (!deferred.Contains(name)) actual = Resolve(node.Text).Kind;
                else if (closedPredicate && expected != null) Missing();
            }
            if (node.Kind == "function")
            {
                var name = node.Text.ToUpperInvariant();
                if (!ImplementedFunction(name)) Unsupported();
                // Clock-based and history functions need an operating time in the context; without
                // one Missing is called before any argument is checked.
                if (name is "NOW" or "MODEL_TIME" or "MODEL_DAY" or "BETWEEN_DATES" or "BETWEEN_TIMES"
                    or "ROLLINGWINDOW" or "ACCUMULATORDELTA" or "ACCUMULATORPERCENTILE"
                    && context.OperatingTimeUtc is null)
                    Missing();
                // Functions tied to a root collection require that root to be present in
                // context.Roots and to hold a list.
                if (FunctionCollection(name) is { } rootKeyName)
                {
                    if (!context.Roots.Fields.TryGetValue(rootKeyName, out var values)) Missing();
                    else if (values.Kind != NativeRuleExpressionValueKind.List) TypeError();
                }
            }
            // The check is skipped when either kind is null, so unknown kinds, like deferred
            // properties, pass.
            if (expected is { } expectedKind && actual is { } actualKind && expectedKind != actualKind) TypeError();
            if (node.Kind == "collection")
            {
                // The source must be a list. For ANY, ALL and NONE, node.Text is "OP:param". The
                // parameter is added to a case-insensitive copy of deferred so the predicate may
                // reference it, and the predicate must be Boolean. The return skips the generic
                // child loop below.
                ValidateDependencies(node.Children[0], deferred, NativeRuleExpressionValueKind.List, closedPredicate);
                if (node.Text != "COUNT")
                {
                    var parsedNames = new HashSet<string>(deferred, StringComparer.OrdinalIgnoreCase);
                    parsedNames.Add(node.Text.Split(':')[1]);
                    ValidateDependencies(node.Children[1], parsedNames, NativeRuleExpressionValueKind.Boolean, closedPredicate);
                }
                return;
            }
            // Operands of unary and binary operators must share the operator's result kind: NOT,
            // AND and OR take Booleans, while negation and arithmetic take Numbers. Compare,
            // membership and list children get no constraint, and function arguments take
            // FunctionArgumentKind.
            var childExpected = node.Kind switch
            {
                "unary" or "binary" => actual,
                "function" => FunctionArgumentKind(node.Text),
                _ => default(NativeRuleExpressionValueKind?),
            };
            // History functions mix argument kinds, so they are checked one argument at a time
            // instead of against a single childExpected.
            if (node.Kind == "function" && IsHistoryFunction(node.Text))
                ValidateHistoryFunctionArguments(node, deferred, closedPredicate);
            else
                foreach (var child in node.Children)
                    ValidateDependencies(child, deferred, childExpected, closedPredicate);
            // SIGNAL_TO_STEP also needs both the speed table id and the speed column in the
            // context; this is checked after its arguments.
            if (node.Kind == "function" && node.Text.ToUpperInvariant() == "SIGNAL_TO_STEP" &&
                (!context.SignalSpeedTableId.HasValue || string.IsNullOrEmpty(context.SignalSpeedColumn))) Missing();
        }

        /// <summary>
        /// The first argument must be a String. For ACCUMULATORDELTA the second argument is
        /// validated with no expected kind, and then its declared kind, when known, must be String
        /// or DateTime. The other history functions need a Number there.
        /// </summary>
        private void ValidateHistoryFunctionArguments(Node node, HashSet<string> deferred, bool closedPredicate)
        {
            var name = node.Text.ToUpperInvariant();
            ValidateDependencies(node.Children[0], deferred, NativeRuleExpressionValueKind.String, closedPredicate);
            if (name == "ACCUMULATORDELTA")
            {
                ValidateDependencies(node.Children[1], deferred, closedPredicate: closedPredicate);
                if (DeclaredKind(node.Children[1], deferred) is { } declared &&
                    declared is not (NativeRuleExpressionValueKind.String or NativeRuleExpressionValueKind.DateTime))
                    TypeError();
                return;
            }
            ValidateDependencies(node.Children[1], deferred, NativeRuleExpressionValueKind.Number, closedPredicate);
        }

        /// <summary>
        /// Same mapping as the kind switch in ValidateDependencies, except that a non-deferred
        /// property is resolved to its current kind. Returns null for deferred properties and
        /// unlisted kinds, and the caller accepts null.
        /// </summary>
        private NativeRuleExpressionValueKind? DeclaredKind(Node node, HashSet<string> deferred) =>
            node.Kind switch
            {
                "literal" => node.Literal.Kind,
                "list" => NativeRuleExpressionValueKind.List,
                "compare" or "membership" => NativeRuleExpressionValueKind.Boolean,
                "collection" => node.Text == "COUNT" ? NativeRuleExpressionValueKind.Number : NativeRuleExpressionValueKind.Boolean,
                "unary" => node.Text == "NOT" ? NativeRuleExpressionValueKind.Boolean : NativeRuleExpressionValueKind.Number,
                "binary" => node.Text is "AND" or "OR" ? NativeRuleExpressionValueKind.Boolean : NativeRuleExpressionValueKind.Number,
                "function" => FunctionResultKind(node.Text),
                "property" when !deferred.Contains(node.Text.Split('.')[0]) => Resolve(node.Text).Kind,
                _ => default(NativeRuleExpressionValueKind?),
            };

        /// <summary>
        /// Case-insensitive match against the three functions whose arguments
        /// ValidateHistoryFunctionArguments checks.
        /// </summary>
        private static bool IsHistoryFunction(string name) =>
            name.ToUpperInvariant() is "ACCUMULATORDELTA" or "ROLLINGWINDOW" or "ACCUMULATORPERCENTILE";

        /// <summary>
        /// Reports whether any property under node has its root in deferred. Inside ANY, ALL or
        /// NONE, the collection's own parameter is removed from the set before the predicate is
        /// scanned, because there it names the bound item. The source list is scanned with the
        /// outer set.
        /// </summary>
        private bool ReferencesDeferred(Node node, HashSet<string> deferred)
        {
            Charge(1);
            if (node.Kind == "property") return deferred.Contains(node.Text.Split('.')[0]);
            if (node.Kind == "collection" && node.Text != "COUNT")
            {
                if (ReferencesDeferred(node.Children[0], deferred)) return true;
                var parsed = new HashSet<string>(deferred, StringComparer.OrdinalIgnoreCase);
                parsed.Remove(node.Text.Split(':')[1]);
                return ReferencesDeferred(node.Children[1], parsed);
            }
            foreach (var child in node.Children)
                if (ReferencesDeferred(child, deferred)) return true;
            return false;
        }

        /// <summary>
        /// Resolves a dotted path. The first segment is looked up in locals, which shadow context
        /// roots of the same name. At each later step the whole remaining suffix is tried as one
        /// field key before descending a single segment. For "a.b.c", a record a holding a key
        /// "b.c" returns that value at once; otherwise a.b is taken and "c" is tried next. With
        /// record set, the outcome is passed to Record.
        /// </summary>
        private NativeRuleExpressionValue Resolve(string path, bool record = false)
        {
            // Cost scales with the path length.
            Charge(path.Length);
            var parts = path.Split('.');
            if (!locals.TryGetValue(parts[0], out var value) &&
                !context.Roots.Fields.TryGetValue(parts[0], out value))
                return Unavailable(path, record);
            for (var i = 1; i < parts.Length; i++)
            {
                var remainder = string.Join('.', parts, i, parts.Length - i);
                if (TryDirectMember(value, remainder, out var exact))
                    return Available(path, exact, record);
                if (!TryDirectMember(value, parts[i], out value))
                    return Unavailable(path, record);
            }
            return Available(path, value, record);
        }

        private static bool TryDirectMember(
            NativeRuleExpressionValue record,
            string field,
            out NativeRuleExpressionValue value)
        {
            // Only Record values have fields; any other kind, Null included, yields Null and
            // false, which makes Resolve treat the path as unavailable.
            if (record.Kind == NativeRuleExpressionValueKind.Record &&
                record.Fields.TryGetValue(field, out value!))
                return true;
            value = NativeRuleExpressionValue.Null;
            return false;
        }

        /// <summary>
        /// Records a failed lookup with no value and hands back whatever Missing returns.
        /// </summary>
        private NativeRuleExpressionValue Unavailable(string property, bool record)
        {
            if (record) Record(property, "", false, null, null);
            return Missing();
        }

        private NativeRuleExpressionValue Available(string property, NativeRuleExpressionValue value, bool record)
        {
            if (record) Record(property, "", true, value, null);
            return value;
        }

        /// <summary>
        /// Recursive evaluator for one node. Function arguments are all evaluated, through ToArray,
        /// before the function runs. Compare and arithmetic evaluate both operands, while AND and
        /// OR go through EvalLogic. Unary minus and arithmetic coerce operands through Number, and
        /// NOT through Bool.
        /// </summary>
        private NativeRuleExpressionValue Eval(Node node)
        {
            Charge(1);
            return node.Kind switch
            {
                "literal" => node.Literal,
                "property" => Resolve(node.Text, record: true),
                "list" => NativeRuleExpressionValue.List(node.Children.Select(Eval)),
                "function" => Function(node.Text, node.Children.Select(Eval).ToArray()),
                "collection" => Collection(node),
                "membership" => Membership(node),
                "compare" => Compare(node.Text, Eval(node.Children[0]), Eval(node.Children[1])),
                "unary" when node.Text == "NOT" => NativeRuleExpressionValue.Boolean(!Bool(Eval(node.Children[0]))),
                "unary" => NativeRuleExpressionValue.Number(-Number(Eval(node.Children[0]))),
                "binary" when node.Text is "AND" or "OR" => EvalLogic(node),
                "binary" => EvalArithmetic(node.Text, Number(Eval(node.Children[0])), Number(Eval(node.Children[1]))),
                _ => throw new InvalidOperationException(),
            };
        }

        private NativeRuleExpressionValue EvalLogic(Node node)
        {
            // The left operand is coerced by Bool, so outside strict a number or string counts by
            // truthiness.
            var left = Bool(Eval(node.Children[0]));
            // Short-circuit is skipped when strict is set, so the right operand is always evaluated
            // and type-checked. For example, "false AND x" still reports a type error in x.
            if (!strict && (node.Text == "AND" ? !left : left))
                return NativeRuleExpressionValue.Boolean(left);
            var right = Bool(Eval(node.Children[1]));
            // The non-short-circuit & and | are enough here because both sides are already
            // computed.
            return NativeRuleExpressionValue.Boolean(node.Text == "AND" ? left & right : left | right);
        }

        private NativeRuleExpressionValue EvalArithmetic(string operation, decimal left, decimal right)
        {
            // Zero divisors for / and % are caught before decimal would throw
            // DivideByZeroException; Fail is called and Number(0) is returned in place of a
            // result.
            if (right == 0 && operation is "/" or "%")
            {
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_divide_by_zero");
                return NativeRuleExpressionValue.Number(0);
            }
            // Decimal arithmetic always checks range, so a sum or product beyond decimal limits
            // throws OverflowException. % keeps the dividend's sign, so -7 % 3 is -1.
            var result = operation switch
            {
                "+" => left + right,
                "-" => left - right,
                "*" => left * right,
                "/" => left / right,
                "%" => left % right,
                _ => throw new InvalidOperationException(),
            };
            return NativeRuleExpressionValue.Number(result);
        }

        private bool Bool(NativeRuleExpressionValue value)
        {
            // When strict is set, only real booleans are accepted. Otherwise there is truthiness: a
            // non-zero number, a non-empty string, and any list, record or DateTime are true.
            if (strict && value.Kind != NativeRuleExpressionValueKind.Boolean) TypeError();
            // Strings are tested by length only, so "0" and "false" are true, while the number 0.0
            // is false.
            return value.Kind switch
            {
                NativeRuleExpressionValueKind.Boolean => value.BooleanValue,
                NativeRuleExpressionValueKind.Number => value.NumberValue != 0,
                NativeRuleExpressionValueKind.String => value.StringValue.Length > 0,
                NativeRuleExpressionValueKind.Null => false,
                _ => true,
            };
        }

        /// <summary>
        /// Coerces a value to decimal. Numbers pass through, and strict calls TypeError for
        /// anything else. Outside strict, booleans become 1 or 0 unless function is set; in that
        /// case they fall through to 0, so ABS(true) is 0. Strings parse with invariant culture and
        /// NumberStyles.Number, so "1,234.50" gives 1234.50 and "abc" gives 0. Null, lists, records
        /// and DateTimes give 0.
        /// </summary>
        private decimal Number(NativeRuleExpressionValue value, bool function = false)
        {
            if (value.Kind == NativeRuleExpressionValueKind.Number) return value.NumberValue;
            if (strict) TypeError();
            if (!function && value.Kind == NativeRuleExpressionValueKind.Boolean)
                return value.BooleanValue ? 1 : 0;
            if (value.Kind == NativeRuleExpressionValueKind.String)
                Charge(value.StringValue.Length + 1);
            return value.Kind == NativeRuleExpressionValueKind.String &&
                decimal.TryParse(value.StringValue, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed)
                    ? parsed : 0;
        }

        /// <summary>
        /// Null on either side: == is true only when both are Null, and != is true only when
        /// exactly one is. Ordering operators are false, so null &lt; 5 is false.
        /// </summary>
        private NativeRuleExpressionValue Compare(string operation, NativeRuleExpressionValue left, NativeRuleExpressionValue right)
        {
            if (left.Kind == NativeRuleExpressionValueKind.Null || right.Kind == NativeRuleExpressionValueKind.Null)
            {
                var equal = left.Kind == right.Kind;
                return NativeRuleExpressionValue.Boolean(operation == "==" ? equal : operation == "!=" && !equal);
            }
            int comparison;
            // Matching strings, DateTimes or booleans compare natively. Any other pairing, such as
            // a string with a number, goes through Number, so "5" == 5 is true outside strict and
            // calls TypeError inside it.
            if (left.Kind == NativeRuleExpressionValueKind.String && right.Kind == NativeRuleExpressionValueKind.String)
            {
                Charge(left.StringValue.Length + right.StringValue.Length + 1);
                comparison = ValueStringComparer.Compare(left.StringValue, right.StringValue);
            }
            else if (left.Kind == NativeRuleExpressionValueKind.DateTime && right.Kind == NativeRuleExpressionValueKind.DateTime)
                comparison = left.DateTimeValue.CompareTo(right.DateTimeValue);
            else if (left.Kind == NativeRuleExpressionValueKind.Boolean && right.Kind == NativeRuleExpressionValueKind.Boolean)
            {
                // Under strict, booleans allow only equality tests; outside strict, false orders
                // before true.
                if (strict && operation != "==" && operation != "!=") TypeError();
                comparison = left.BooleanValue.CompareTo(right.BooleanValue);
            }
            else
                comparison = Number(left).CompareTo(Number(right));
            // An operator not listed here yields false.
            var result = operation switch
            {
                "==" => comparison == 0,
                "!=" => comparison != 0,
                ">" => comparison > 0,
                ">=" => comparison >= 0,
                "<" => comparison < 0,
                "<=" => comparison <= 0,
                _ => false,
            };
            return NativeRuleExpressionValue.Boolean(result);
        }

        /// <summary>
        /// Text form used for membership matching. Numbers keep their decimal scale, so 1.5 and
        /// 1.50 give different texts. Booleans give "True" or "False", DateTimes use round-trip
        /// format, and lists or records go to TypeErrorText.
        /// </summary>
        private string? ScalarText(NativeRuleExpressionValue value) => value.Kind switch
        {
            NativeRuleExpressionValueKind.Null => null,
            NativeRuleExpressionValueKind.String => value.StringValue,
            NativeRuleExpressionValueKind.Number => value.NumberValue.ToString(CultureInfo.InvariantCulture),
            NativeRuleExpressionValueKind.Boolean => value.BooleanValue.ToString(),
            NativeRuleExpressionValueKind.DateTime => value.DateTimeValue.ToString("O", CultureInfo.InvariantCulture),
            _ => TypeErrorText(),
        };

        /// <summary>
        /// For IN the right operand is the collection; for CONTAINS it is the left one. A list
        /// matches when some item's text equals the scalar's text ordinally, so outside strict 5 IN
        /// ["5"] is true. A Null scalar matches a Null item because both texts are null. Every item
        /// is visited and charged, with no early exit.
        /// </summary>
        private NativeRuleExpressionValue Membership(Node node)
        {
            var first = Eval(node.Children[0]); var second = Eval(node.Children[1]);
            var list = node.Text == "IN" ? second : first;
            var scalar = node.Text == "IN" ? first : second;
            if (list.Kind == NativeRuleExpressionValueKind.List)
            {
                var left = ScalarText(scalar); var any = false;
                foreach (var item in list.Items)
                {
                    var right = ScalarText(item);
                    Charge((left?.Length ?? 0) + (right?.Length ?? 0) + 1);
                    if (strict && item.Kind != scalar.Kind && item.Kind != NativeRuleExpressionValueKind.Null && scalar.Kind != NativeRuleExpressionValueKind.Null)
                        TypeError();
                    any |= string.Equals(left, right, StringComparison.Ordinal);
                }
                return NativeRuleExpressionValue.Boolean(any);
            }
            // CONTAINS on two strings is a case-insensitive substring test. Its charge is the
            // product of both lengths plus one, computed checked, so overflow throws
            // OverflowException rather than wrapping.
            if (node.Text == "CONTAINS" && list.Kind == NativeRuleExpressionValueKind.String && scalar.Kind == NativeRuleExpressionValueKind.String)
            {
                Charge(checked((list.StringValue.Length + 1) * (scalar.StringValue.Length + 1)));
                return NativeRuleExpressionValue.Boolean(list.StringValue.Contains(scalar.StringValue, StringComparison.OrdinalIgnoreCase));
            }
            // Any other pairing is false, after TypeError when strict is set.
            if (strict) TypeError();
            return NativeRuleExpressionValue.Boolean(false);
        }

        /// <summary>
        /// Evaluates COUNT, ANY, ALL and NONE over a list. node.Text holds the operation, and for
        /// predicates it is "OP:param". Children[0] is the source and Children[1] is the predicate.
        /// </summary>
        private NativeRuleExpressionValue Collection(Node node)
        {
            var values = Eval(node.Children[0]);
            var operation = node.Text.Split(':')[0];
            if (values.Kind != NativeRuleExpressionValueKind.List)
            {
                // A non-list source calls TypeError unless it is Null while status is already not
                // Ok. The fallback result is 0 for COUNT and false otherwise.
                if (values.Kind != NativeRuleExpressionValueKind.Null || status == NativeRuleExpressionStatus.Ok) TypeError();
                return operation == "COUNT" ? NativeRuleExpressionValue.Number(0) : NativeRuleExpressionValue.Boolean(false);
            }
            if (operation == "COUNT")
            {
                Charge(values.Items.Length + 1);
                return NativeRuleExpressionValue.Number(values.Items.Length);
            }
            var parameter = node.Text.Split(':')[1];

            // The member plan path is tried only when strict is set, the list is non-empty, no
            // parameter is already bound, and the source is a bare root name. With any nested
            // parameter bound, the general loop below is used.
            if (strict && !values.Items.IsEmpty && locals.Count == 0 &&
                node.Children[0].Kind == "property" &&
                !node.Children[0].Text.Contains('.') &&
                TryMemberPlan(node, parameter, out var wholeRoot))
            {
                return EvaluateMemberWitness(node, wholeRoot, values, operation);
            }

            // Any earlier binding of the parameter name is saved, so a nested collection that
            // reuses the name leaves the outer value in place after the finally block.
            Charge(values.Items.Length + 1);
            var hadLocal = locals.TryGetValue(parameter, out var previous);
            bool any = false, all = true;
            try
            {
                // An empty list never runs the predicate. When strict is set, the predicate is still
                // type-checked as a closed predicate with the parameter deferred, so type errors
                // surface even with no items.
                if (strict && values.Items.IsEmpty)
                    ValidateDependencies(
                        node.Children[1],
                        new HashSet<string>(StringComparer.OrdinalIgnoreCase) { parameter },
                        NativeRuleExpressionValueKind.Boolean,
                        closedPredicate: true);
                foreach (var item in values.Items)
                {
                    Charge(1);
                    // The parameter shares locals with everything else, so Resolve finds the
                    // current item before any root of the same name.
                    locals[parameter] = item;
                    // When strict is set, each item is revalidated with the parameter now bound in
                    // locals. Its real field kinds are then checked, and the loop does not stop
                    // early, so every item is checked.
                    if (strict)
                        ValidateDependencies(
                            node.Children[1],
                            new HashSet<string>(StringComparer.OrdinalIgnoreCase),
                            NativeRuleExpressionValueKind.Boolean,
                            closedPredicate: false);
                    // Outside strict, Bool applies truthiness, so a predicate that yields a
                    // non-empty string counts as a match.
                    var matches = Bool(Eval(node.Children[1]));
                    any |= matches;
                    all &= matches;
                    // Short-circuit only applies when strict is off. ALL stops on the first false
                    // item. ANY and NONE stop on the first true item, since NONE is the negation
                    // of ANY.
                    if (!strict && (operation == "ALL" ? !all : any)) break;
                }
            }
            finally
            {
                // Restoring in finally keeps locals consistent even when the predicate throws.
                if (hadLocal) locals[parameter] = previous!;
                else locals.Remove(parameter);
            }
            // With an empty list, ANY is false, ALL is true and NONE is true. For predicate
            // results [true, false], ANY is true, ALL is false and NONE is false.
            return NativeRuleExpressionValue.Boolean(operation == "ANY" ? any : operation == "ALL" ? all : !any);
        }

        /// <summary>
        /// Dispatches a named function on evaluated arguments. The charge adds the name length, the
        /// argument count, one, and the length of each string argument, so ABS("12") costs 3 + 1 +
        /// 1 + 2 = 7. Names are matched case-insensitively by upper-casing them first, and an
        /// unlisted name goes to Unsupported.
        /// </summary>
        private NativeRuleExpressionValue Function(string name, NativeRuleExpressionValue[] arguments)
        {
            Charge(name.Length + arguments.Length + 1 + arguments.Sum(arg =>
                arg.Kind == NativeRuleExpressionValueKind.String ? arg.StringValue.Length : 0));
            name = name.ToUpperInvariant();
            // Identifier arguments must be strings when strict is set. A numeric id such as 5 is
            // rejected rather than matched against "5".
            if (strict &&
                name is "COUNT_IN_BLOCK" or "BLOCK_BY_ID" or "ROUTE_BY_ID" or "SIGNAL_BY_ID" or "SWITCH_BY_ID"
                    or "TURNOUT_BY_ID" or "SIGNAL_ASPECT" or "COUNTER_BY_ID" or "PUSHBUTTON_BY_ID"
                    or "SWITCH_ON" or "SIGNAL_IS" or "PUSHBUTTON_PRESSED" or "VIRTUAL_CONTACT_ON"
                    or "TURNOUT_SET_IS_SET" or "COUNTER" or "COUNTER_ON"
                && arguments[0].Kind != NativeRuleExpressionValueKind.String)
                TypeError();
            // SIGNAL_IS also needs its second argument as a String, and block fact functions need
            // every argument to be a String.
            if (strict && name == "SIGNAL_IS" && arguments[1].Kind != NativeRuleExpressionValueKind.String) TypeError();
            if (strict && IsBlockFactFunction(name) &&
                arguments.Any(arg => arg.Kind != NativeRuleExpressionValueKind.String))
                TypeError();
            // Math functions pass function: true to Number, so a boolean argument becomes 0 rather
            // than 1. MODEL_TIME counts minutes since UTC midnight, so 14:30 gives 870. MODEL_DAY
            // numbers Monday 1 through Sunday 7 by remapping Sunday from 0, and the clock
            // functions return Null when Clock yields nothing. ANY_TRUE checks every argument
            // without stopping. Outside strict, only Booleans and strings that bool.TryParse reads
            // as true count, so the number 1 is ignored.
            return name switch
            {
                "ABS" => NativeRuleExpressionValue.Number(Math.Abs(Number(arguments[0], function: true))),
                "CEIL" => NativeRuleExpressionValue.Number(Math.Ceiling(Number(arguments[0], function: true))),
                "FLOOR" => NativeRuleExpressionValue.Number(Math.Floor(Number(arguments[0], function: true))),
                "MIN" => NativeRuleExpressionValue.Number(Math.Min(Number(arguments[0], function: true), Number(arguments[1], function: true))),
                "MAX" => NativeRuleExpressionValue.Number(Math.Max(Number(arguments[0], function: true), Number(arguments[1], function: true))),
                "CLAMP" => NativeRuleExpressionValue.Number(Math.Clamp(Number(arguments[0], function: true), Number(arguments[1], function: true), Number(arguments[2], function: true))),
                "MOST_RESTRICTIVE_SPEED" => NativeRuleExpressionValue.Number(arguments.Min(arg => Number(arg, function: true))),
                "ANY_TRUE" => NativeRuleExpressionValue.Boolean(arguments.Aggregate(false, (acc, arg) => acc | (strict ? Bool(arg) : arg.Kind == NativeRuleExpressionValueKind.Boolean ? arg.BooleanValue : arg.Kind == NativeRuleExpressionValueKind.String && bool.TryParse(arg.StringValue, out var parsed) && parsed))),
                "NOW" => Clock() is { } now ? NativeRuleExpressionValue.DateTime(now) : NativeRuleExpressionValue.Null,
                "MODEL_TIME" => Clock() is { } time ? NativeRuleExpressionValue.Number(time.UtcDateTime.Hour * 60 + time.UtcDateTime.Minute) : NativeRuleExpressionValue.Null,
                "MODEL_DAY" => Clock() is { } day ? NativeRuleExpressionValue.Number((int)(day.UtcDateTime.DayOfWeek == DayOfWeek.Sunday ? (DayOfWeek)7 : day.UtcDateTime.DayOfWeek)) : NativeRuleExpressionValue.Null,
                "BETWEEN_DATES" => BetweenDates(arguments),
                "BETWEEN_TIMES" => BetweenTimes(arguments),
                "SIGNAL_TO_STEP" => SignalToStep(arguments[0]),
                "ACCUMULATOR" => Accumulator(arguments[0]),
                "ACCUMULATORDELTA" => AccumulatorDelta(arguments[0], arguments[1]),
                "ROLLINGWINDOW" => RollingWindow(arguments[0], arguments[1]),
                "ACCUMULATORPERCENTILE" => AccumulatorPercentile(arguments[0], arguments[1]),
                "TABLE_LOOKUP" => TableLookup(arguments),
                "COUNT_IN_BLOCK" => CountInBlock(arguments[0]),
                "PROTECTING_SIGNAL" => ProtectingSignal(arguments[0]),
                "SIGNAL_BY_ID" => SignalLookup(arguments[0]),
                "TURNOUT_BY_ID" or "BLOCK_BY_ID" or "ROUTE_BY_ID" or "PUSHBUTTON_BY_ID" or "SWITCH_BY_ID" =>
                    Lookup(FunctionCollection(name)!, arguments[0]),
                "SWITCH_ON" => ControlState(FunctionCollection(name)!, arguments[0], "on"),
                "PUSHBUTTON_PRESSED" => ControlState(FunctionCollection(name)!, arguments[0], "pressed"),
                "COUNTER" => CounterField(arguments[0], "value", NativeRuleExpressionValueKind.Number),
                "COUNTER_ON" => CounterField(arguments[0], "on", NativeRuleExpressionValueKind.Boolean),
                "COUNTER_BY_ID" => Lookup("counters", arguments[0]),
                "VIRTUAL_CONTACT_ON" => VirtualContactOn(arguments[0]),
                "SIGNAL_ASPECT" => SignalAspectName(arguments[0]),
                "SIGNAL_IS" => SignalIs(arguments[0], arguments[1]),
                "BLOCK_OCCUPIED" => BlockBoolean(arguments[0], "occupied"),
                "BLOCK_LOCKED" => BlockBoolean(arguments[0], "locked"),
                "BLOCK_IN_SCHEDULE" => BlockBoolean(arguments[0], "inSchedule"),
                "BLOCK_HAS_TRAIN" => BlockTrain(arguments, "trainIds", "trainsKnown"),
                "BLOCK_TRAIN_MATCHES" => BlockTrainMatches(arguments[0], arguments[1]),
                "SCHEDULE_ACTIVE_OUTWARD" => ScheduleActiveOutward(arguments[0]),
                "TURNTABLE_AT" => TurntableAt(arguments[0], arguments[1]),
                "TURNOUT_SET_IS_SET" => ControlState("turnoutSets", arguments[0], "set"),
                "BLOCK_RESERVED" => BlockTrain(arguments, "reservedBy", null),
                "BLOCK_RESERVED_TOWARD" => BlockReservedEnd(arguments[0], arguments[1], "reservedToward","reservedAway"),
                "BLOCK_RESERVED_FACING" => BlockReservedEnd(arguments[0], arguments[1], "reservedFacing","reservedFacingAway"),
                "BLOCK_TRAIN_DIRECTION" => BlockTrainWord(arguments[0], "trainDirection"),
                "BLOCK_TRAIN_FACING" => BlockTrainWord(arguments[0], "trainFacing"),
                "BLOCK_ENTRY_LOCKED" => BlockEndLocked(arguments[0], arguments[1], "entryLocked"),
                "BLOCK_EXIT_LOCKED" => BlockEndLocked(arguments[0], arguments[1], "exitLocked"),
                _ => Unsupported(),
            };
        }
    }
}
