/*
 * Turns a bounded rule-expression string into an immutable node tree, answers questions about that
 * tree, and evaluates it. Compile first measures the UTF-8 size, then lexes the source into tokens
 * and hands them to Parser, which builds the tree held in root. Parse and limit failures come back
 * as a refusal code and offset rather than as exceptions. The refusal checks walk root recursively
 * to see whether a schema version, control lease, coupling proof or marker practice allows the
 * functions and properties used, and the first refusal found wins. The Evaluate variants run an
 * Evaluation over the same root against a step budget.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;

/// <summary>Parses a compiled bounded rule expression once before job execution.</summary>
internal sealed partial class NativeRuleExpression
{
    /// <summary>
    /// Schema-version gates and the refusal codes they produce; callers receive these strings as
    /// plain return values, never as exceptions.
    /// </summary>
    internal const int BlockFactsSchemaVersion = 20;
    internal const string BlockFactsUnsupported = "rule_expression_block_facts_unsupported";
    internal const string BlockEndInvalid = "rule_expression_block_end_invalid";
    internal const int BlockEndLocksSchemaVersion = 25;
    internal const string BlockEndLocksUnsupported = "rule_expression_block_end_locks_unsupported";
    internal const string ControlLeaseConditionUnsupported = "safety_lease_rule_condition_unsupported";
    internal const int CountersSchemaVersion = 21;
    internal const string CountersUnsupported = "rule_expression_counters_unsupported";
    internal const string CouplingProofConditionUnsupported =
        "coupling_proof_rule_condition_unsupported";
    /// <summary>
    /// MaximumExpressionBytes is measured in UTF-8 bytes in Compile, and MaximumTokens is enforced
    /// one token at a time in Add.
    /// </summary>
    internal const int MaximumExpressionBytes = 16 * 1024;
    internal const int MaximumTokens = 4096;
    internal const int MaximumNodes = 1024;
    internal const int MaximumDepth = 64;
    internal const int MaximumArguments = 64;
    internal const int MaximumListItems = 128;

    /// <summary>
    /// The parsed tree, fixed at construction; every query and evaluation walks it from here.
    /// </summary>
    private readonly Node root;
    internal const string SignalAmbiguous = "rule_expression_signal_ambiguous";
    internal const string MarkerPracticeConditionUnsupported =
        "marker_practice_condition_unsupported";
    internal const string MarkerPracticeExpressionUnsupported =
        "marker_practice_expression_unsupported";
    internal const int ModelClockSchemaVersion = 22;
    internal const string ModelClockUnsupported = "rule_expression_model_clock_unsupported";
    internal const int PanelAndTurntableSchemaVersion = 31;
    internal const string TurntableFactsUnsupported = "rule_expression_turntable_facts_unsupported";
    internal const string SchedulePolicyConditionUnsupported =
        "schedule_policy_condition_unsupported";
    internal const int TrainFactsSchemaVersion = 30;
    internal const string TrainFactsUnsupported = "rule_expression_train_facts_unsupported";
    internal const string TrainReversalConditionUnsupported =
        "train_reversal_rule_condition_unsupported";
    internal const int VirtualContactsSchemaVersion = 28;
    internal const string VirtualContactsUnsupported =
        "rule_expression_virtual_contacts_unsupported";

    /// <summary>
    /// Function names match case-insensitively through upper-casing, so "turnout_set_is_set" also
    /// counts.
    /// </summary>
    internal static bool IsTurnoutSetFactFunction(string name) =>
        name.ToUpperInvariant() == "TURNOUT_SET_IS_SET";

    /// <summary>
    /// The version gate comes before the target check, so an old schema reports the vocabulary as
    /// unsupported even when the target is also not literal. For example, schema 32 with
    /// TURNOUT_SET_IS_SET("a") gives the unsupported code, while schema 33 with a property as the
    /// argument gives target_not_literal. An expression with no such call yields null.
    /// </summary>
    internal static string? TurnoutSetRefusal(NativeRuleExpression expression, int schemaVersion)
    {
        if (UsesTurnoutSetNode(expression.root))
        {
            if (schemaVersion < 33)
            {
                return "rule_expression_turnout_set_facts_unsupported";
            }

            if (HasNonLiteralTurnoutSetTest(expression.root))
            {
                return "rule_expression_turnout_set_target_not_literal";
            }
        }

        return null;
    }

    private static bool UsesTurnoutSetNode(Node node)
    {
        if (node.Kind == "function" && IsTurnoutSetFactFunction(node.Text))
        {
            return true;
        }

        return node.Children.Any(UsesTurnoutSetNode);
    }

    /// <summary>
    /// A call is flagged unless it has exactly one argument and TurnoutSetActions accepts the
    /// string that Literal yields for it, so a call with zero or two arguments is flagged as well.
    /// </summary>
    private static bool HasNonLiteralTurnoutSetTest(Node node)
    {
        if (node.Kind == "function" && IsTurnoutSetFactFunction(node.Text) &&
            !(node.Children.Length == 1 && TurnoutSetActions.IsLiteralTarget(Literal(node.Children[0]))))
        {
            return true;
        }

        return node.Children.Any(HasNonLiteralTurnoutSetTest);
    }

    /// <summary>
    /// The set includes the entry and exit lock functions, so UsesBlockFacts is true for them and
    /// BlockFactRefusal reaches its lock-version gate.
    /// </summary>
    internal static bool IsBlockFactFunction(string name)
    {
        string upper = name.ToUpperInvariant();
        return upper is "BLOCK_OCCUPIED" or "BLOCK_RESERVED" or "BLOCK_HAS_TRAIN" or "BLOCK_RESERVED_TOWARD"
            or "BLOCK_RESERVED_FACING" or "BLOCK_TRAIN_DIRECTION" or "BLOCK_TRAIN_FACING"
            or "BLOCK_ENTRY_LOCKED" or "BLOCK_IN_SCHEDULE" or "BLOCK_EXIT_LOCKED" or "BLOCK_LOCKED";
    }

    internal static bool IsBlockEndLockFunction(string name)
    {
        var upper = name.ToUpperInvariant();
        return upper is "BLOCK_ENTRY_LOCKED" or "BLOCK_EXIT_LOCKED";
    }

    /// <summary>
    /// These are the functions whose second argument names a block end; HasInvalidBlockEnd checks
    /// that argument against IsBlockEndWord.
    /// </summary>
    private static bool TakesBlockEnd(string name)
    {
        var upper = name.ToUpperInvariant();
        return upper is "BLOCK_RESERVED_TOWARD" or "BLOCK_RESERVED_FACING" or
            "BLOCK_ENTRY_LOCKED" or "BLOCK_EXIT_LOCKED";
    }

    /// <summary>
    /// Unlike function names, end words are compared case-sensitively, so "Left" is not accepted.
    /// </summary>
    internal static bool IsBlockEndWord(string text) => text is "right" or "up-right" or "up" or
        "up-left" or "left" or "down" or "down-left" or "down-right";

    /// <summary>Whether this expression reads block occupancy or reservation facts.</summary>
    internal bool UsesBlockFacts => UsesBlockFactsNode(root);

    /// <summary>The normalized identifiers this expression's block-fact functions name
    /// with a literal argument.</summary>
    internal IEnumerable<string> BlockFactTargets() => BlockFactTargetsOf(root);

    /// <summary>
    /// Checks run in order: no block facts gives null, schema below 20 gives unsupported, schema 20
    /// to 24 using entry or exit locks gives the lock refusal, and otherwise literal end words are
    /// checked. Example: schema 22 with BLOCK_EXIT_LOCKED("b", "left") returns
    /// BlockEndLocksUnsupported.
    /// </summary>
    internal static string? BlockFactRefusal(NativeRuleExpression expression, int schemaVersion)
    {
        if (!expression.UsesBlockFacts)
        {
            return null;
        }

        if (schemaVersion < BlockFactsSchemaVersion)
        {
            return BlockFactsUnsupported;
        }

        // Versions before the block-end lock functions must not address them.
        if (schemaVersion < BlockEndLocksSchemaVersion && UsesBlockEndLocksNode(expression.root))
        {
            return BlockEndLocksUnsupported;
        }

        return HasInvalidBlockEnd(expression.root) ? BlockEndInvalid : null;
    }

    private static bool UsesBlockFactsNode(Node node)
    {
        if (node.Kind == "function" && IsBlockFactFunction(node.Text))
        {
            return true;
        }

        return node.Children.Any(UsesBlockFactsNode);
    }

    private static bool UsesBlockEndLocksNode(Node node)
    {
        if (node.Kind == "function" && IsBlockEndLockFunction(node.Text))
        {
            return true;
        }

        return node.Children.Any(UsesBlockEndLocksNode);
    }

    /// <summary>
    /// Only a literal second argument is judged; a computed end or a missing second argument passes
    /// here. A literal 3 is invalid because it is not a string, "up-left" is valid, and "Up" is
    /// invalid because of its case.
    /// </summary>
    private static bool HasInvalidBlockEnd(Node node)
    {
        if (node.Kind == "function" && TakesBlockEnd(node.Text) && node.Children.Length > 1 &&
            node.Children[1].Kind == "literal" && node.Children[1].Literal is { } value &&
            (value.Kind != NativeRuleExpressionValueKind.String || !IsBlockEndWord(value.StringValue)))
        {
            return true;
        }

        return node.Children.Any(HasInvalidBlockEnd);
    }

    /// <summary>
    /// A lazy pre-order walk that does not remove duplicates and skips empty literal targets. A
    /// target that parses as a guid is reported in lowercase hyphenated "D" form, so braced or
    /// upper-case spellings of one guid come out equal; any other text is returned unchanged.
    /// </summary>
    private static IEnumerable<string> BlockFactTargetsOf(Node node)
    {
        if (node.Kind == "function" && IsBlockFactFunction(node.Text) && node.Children.Length > 0 &&
            Literal(node.Children[0]) is { Length: > 0 } target)
        {
            yield return Guid.TryParse(target, out var guid) ? guid.ToString("D") : target;
        }

        foreach (var child in node.Children)
        {
            foreach (var reference in BlockFactTargetsOf(child))
            {
                yield return reference;
            }
        }
    }

    /// <summary>Verifies that a control-lease condition is Boolean.</summary>
    internal string? ControlLeaseRefusal()
    {
        // A type other than "boolean", or an InvalidDataException from the type walk, both map to
        // the same refusal code, so no such exception escapes to the caller.
        try { return ControlLeaseType(root) == "boolean" ? null : ControlLeaseConditionUnsupported; }
        catch (InvalidDataException) { return ControlLeaseConditionUnsupported; }
    }

    /// <summary>
    /// COUNTER_BY_ID counts as well, so reading a counter record makes UsesCounters true and brings
    /// in the counters schema gate.
    /// </summary>
    internal static bool IsCounterFunction(string name)
    {
        var upper = name.ToUpperInvariant();
        return upper is "COUNTER" or "COUNTER_ON" or "COUNTER_BY_ID";
    }

    /// <summary>Whether this expression reads a counter's value or on/off state.</summary>
    internal bool UsesCounters => UsesCountersNode(root);

    /// <summary>The literal numeric value this expression is, if it is one.</summary>
    internal decimal? NumberLiteral =>
        this.root.Kind == "literal" && this.root.Literal?.Kind == NativeRuleExpressionValueKind.Number
            ? this.root.Literal.NumberValue : null;

    internal IEnumerable<string> CounterTargets() => CounterTargetsOf(root);

    /// <summary>
    /// The first refusal found wins, so the order matters. At schema 19, an expression using both
    /// block facts and counters reports BlockFactsUnsupported, not CountersUnsupported. The
    /// turnout-set check runs last.
    /// </summary>
    internal static string? VocabularyRefusal(NativeRuleExpression expression, int schemaVersion)
    {
        if (BlockFactRefusal(expression, schemaVersion) is { } blockRefusal)
        {
            return blockRefusal;
        }

        if (expression.UsesCounters && schemaVersion < CountersSchemaVersion)
        {
            return CountersUnsupported;
        }

        if (expression.UsesModelClock && schemaVersion < ModelClockSchemaVersion)
        {
            return ModelClockUnsupported;
        }

        if (VirtualContactRefusal(expression, schemaVersion) is { } virtualContactRefusal)
        {
            return virtualContactRefusal;
        }

        if (TrainFactRefusal(expression, schemaVersion) is { } trainFactRefusal)
        {
            return trainFactRefusal;
        }

        if (PanelAndTurntableRefusal(expression, schemaVersion) is { } panelRefusal)
        {
            return panelRefusal;
        }

        return TurnoutSetRefusal(expression, schemaVersion);
    }

    private static bool UsesCountersNode(Node node)
    {
        if (node.Kind == "function" && IsCounterFunction(node.Text))
        {
            return true;
        }

        return node.Children.Any(UsesCountersNode);
    }

    /// <summary>
    /// Same walk and guid canonicalization as BlockFactTargetsOf, restricted to the counter
    /// functions.
    /// </summary>
    private static IEnumerable<string> CounterTargetsOf(Node node)
    {
        if (node.Kind == "function" && IsCounterFunction(node.Text) && node.Children.Length > 0 &&
            Literal(node.Children[0]) is { Length: > 0 } target)
        {
            // A guid is reported in its canonical form.
            yield return Guid.TryParse(target, out var guid) ? guid.ToString("D") : target;
        }

        foreach (var child in node.Children)
        {
            foreach (var reference in CounterTargetsOf(child))
            {
                yield return reference;
            }
        }
    }

    /// <summary>Verifies that a coupling-proof condition is Boolean.</summary>
    internal string? CouplingProofRefusal()
    {
        // Same pattern as ControlLeaseRefusal: a non-Boolean type and a type-walk failure give one
        // refusal code.
        try { return CouplingProofValidateCondition(root) == "boolean" ? null : CouplingProofConditionUnsupported; }
        catch (InvalidDataException) { return CouplingProofConditionUnsupported; }
    }

    private NativeRuleExpression(Node root) => this.root = root;

    /// <summary>
    /// The three failure codes map as follows: null input gives parse_invalid, a ParseFailure keeps
    /// its own code and offset, and an InvalidDataException from parsing gives literal_invalid.
    /// Every failure except a ParseFailure reports offset 0.
    /// </summary>
    internal static NativeRuleExpressionCompilation Compile(string? expression)
    {
        if (expression is null)
        {
            return new(null, "rule_expression_parse_invalid", 0);
        }

        try
        {
            // Encoder fallback, not bytes: a lone surrogate has no valid text at all.
            if (new UTF8Encoding(false, throwOnInvalidBytes: true).GetByteCount(expression) >
                MaximumExpressionBytes)
            {
                return new(null, "rule_expression_limit", 0);
            }
            var parser = new Parser(expression);
            return new(new(parser.Parse()), null, 0);
        }
        catch (ParseFailure failure)
        {
            return new(null, failure.Message, failure.Offset);
        }
        catch (EncoderFallbackException)
        {
            return new(null, "rule_expression_parse_invalid", 0);
        }
        catch (InvalidDataException)
        {
            return new(null, "rule_expression_literal_invalid", 0);
        }
    }

    /// <summary>
    /// Appends one token; a source lexing to more than MaximumTokens tokens is refused at the token
    /// that passes the limit.
    /// </summary>
    private static void Add(string kind, string text, int offset, ref ImmutableArray<Token>.Builder result)
    {
        // The count is checked before adding, so the 4,097th token throws at its own offset. The
        // closing end token also passes through here, so a source that lexes to exactly 4,096
        // tokens is refused at offset source.Length.
        if (result.Count >= MaximumTokens)
            throw new ParseFailure("rule_expression_limit", offset);
        result.Add(new Token(kind, text, offset));
    }

    /// <summary>
    /// A single left-to-right pass in which each token records the char index where it starts.
    /// Keywords take their upper-cased spelling as the kind but keep the source spelling as the
    /// text.
    /// </summary>
    private static ImmutableArray<Token> Lex(string source)
    {
        var result = ImmutableArray.CreateBuilder<Token>();
        var index = 0;
        while (index < source.Length)
        {
            var start = index;
            var character = source[index++];
            if (character is ' ' or '\t' or '\r' or '\n')
                continue;
            // A lone slash does not start a comment; it falls through and becomes the "/"
            // operator.
            if (character == '/' && index < source.Length && source[index] == '/')
            {
                // `//` comments end at a line break.
                while (index < source.Length && source[index] is not '\n' and not '\r')
                    index++;
                continue;
            }
            if (char.IsAsciiLetter(character) || character == '_')
            {
                while (index < source.Length &&
                       (char.IsAsciiLetterOrDigit(source[index]) || source[index] == '_'))
                {
                    index++;
                }

                var text = source[start..index];
                if (text.Length > MaximumListItems)
                {
                    throw new ParseFailure("rule_expression_limit", start);
                }

                // Keywords match case-insensitively, so "and" lexes with kind AND and text "and".
                // Any other word becomes an identifier.
                var upper = text.ToUpperInvariant();
                var kind = upper is "AND" or "OR" or "NOT" or "IN" or "TRUE" or "FALSE" or "NULL" or
                    "COUNT" or "WHERE" or "ALL" or "ANY" or "NONE" or "CONTAINS"
                    ? upper
                    : "identifier";
                Add(kind, text, start, ref result);
                continue;
            }
            // Numbers carry no sign or exponent, and a fraction is taken only when a digit follows
            // the dot. "3.5" is one token, "3." lexes as "3" then ".", and ".5" lexes as "." then
            // "5"; a minus sign becomes its own operator token.
            if (char.IsAsciiDigit(character))
            {
                while (index < source.Length && char.IsAsciiDigit(source[index]))
                    index++;
                if (index + 1 < source.Length && source[index] == '.' && char.IsAsciiDigit(source[index + 1]))
                {
                    index++;
                    while (index < source.Length && char.IsAsciiDigit(source[index]))
                        index++;
                }
                Add("number", source[start..index], start, ref result);
                continue;
            }
            // Either quote opens a string, and only the same quote closes it, so 'say "hi"' keeps
            // the inner double quotes. A raw line break inside a string is refused at the break's
            // own offset.
            if (character is '"' or '\'')
            {
                var value = new StringBuilder();
                var terminated = false;
                while (index < source.Length)
                {
                    var sourceCharacter = source[index++];
                    if (sourceCharacter == character)
                    {
                        terminated = true;
                        break;
                    }
                    if (sourceCharacter is '\n' or '\r')
                    {
                        throw new ParseFailure("rule_expression_parse_invalid", index - 1);
                    }
                    // Escapes \n, \r, \t and \0 are translated, and any other escaped character is
                    // kept as itself, so \" yields a quote and \\ a backslash. A trailing
                    // backslash stops the loop with the string unterminated, and the error is
                    // reported at the opening quote.
                    if (sourceCharacter == '\\')
                    {
                        if (index == source.Length)
                        {
                            break;
                        }
                        sourceCharacter = source[index++];
                        sourceCharacter = sourceCharacter switch
                        {
                            'n' => '\n',
                            'r' => '\r',
                            't' => '\t',
                            '0' => '\0',
                            _ => sourceCharacter
                        };
                    }
                    value.Append(sourceCharacter);
                    if (value.Length > MaximumTokens)
                    {
                        throw new ParseFailure("rule_expression_limit", start);
                    }
                }
                if (!terminated)
                {
                    throw new ParseFailure("rule_expression_parse_invalid", start);
                }
                Add("string", value.ToString(), start, ref result);
                continue;
            }
            // Only ==, !=, <= and >= are two characters long. A lone "=" or "!", or a symbol such
            // as "&", is refused at its offset.
            var text2 = character.ToString();
            if (index < source.Length && source[index] == '=' &&
                character is '=' or '!' or '<' or '>')
            {
                text2 += source[index++];
            }
            if (text2 is not ("==" or "!=" or "<" or "<=" or ">" or ">=" or "+" or "-" or "*" or "/" or
                "%" or "(" or ")" or "[" or "]" or "," or "."))
            {
                throw new ParseFailure("rule_expression_parse_invalid", start);
            }
            Add(text2, text2, start, ref result);
        }
        // The end token has empty text and sits at source.Length, so the parser always meets a
        // terminator even for an empty or comment-only source.
        Add("end", "", source.Length, ref result);
        return result.ToImmutable();
    }

    /// <summary>
    /// Runs non-strict with no expected result kind. When no budget is supplied, each call gets a
    /// fresh budget of 1,000,000.
    /// </summary>
    internal NativeRuleExpressionResult Evaluate(
        NativeRuleExpressionContext context,
        NativeRuleEvaluationBudget? budget = null) =>
        new Evaluation(
            context,
            budget ?? new NativeRuleEvaluationBudget(1_000_000),
            strict: false,
            null).Run(root);

    /// <summary>
    /// Same default budget as Evaluate, but strict and expecting a Boolean result.
    /// </summary>
    internal NativeRuleExpressionResult EvaluateDecision(
        NativeRuleExpressionContext context,
        NativeRuleEvaluationBudget? budget = null) =>
        new Evaluation(
            context,
            budget ?? new NativeRuleEvaluationBudget(1_000_000),
            strict: true,
            NativeRuleExpressionValueKind.Boolean).Run(root);

    /// <summary>
    /// Strict, with the expected kind supplied by the caller rather than fixed to Boolean.
    /// </summary>
    internal NativeRuleExpressionResult EvaluateScalar(
        NativeRuleExpressionContext context,
        NativeRuleExpressionValueKind expectedKind,
        NativeRuleEvaluationBudget? budget = null) =>
        new Evaluation(
            context,
            budget ?? new NativeRuleEvaluationBudget(1_000_000),
            strict: true,
            expectedKind).Run(root);

    /// <summary>True when a Boolean expression is built only of literals and comparisons
    /// of schedule-start facts, composed with NOT, AND and OR.</summary>
    internal bool IsScheduleStartTest() => IsFactTest(ScheduleStartFactVocabulary.Facts.ContainsKey);

    /// <summary>True when a Boolean expression is built only of literals and comparisons
    /// of block reservation facts, composed with NOT, AND and OR.</summary>
    internal bool IsBlockReservationTest() => IsFactTest(BlockReservationFactVocabulary.Facts.ContainsKey);

    /// <summary>True when a Boolean expression is built only of literals and comparisons
    /// of counter facts, composed with NOT, AND and OR.</summary>
    internal bool IsCounterTest() => IsFactTest(CounterFactVocabulary.Facts.ContainsKey);

    /// <summary>
    /// Accepts only a narrow grammar: Boolean literals, NOT, AND/OR, and comparisons whose two
    /// sides are each a literal or a property the predicate accepts. A bare property used as a
    /// Boolean is rejected. For example, with x a fact, "x &gt; 5 AND NOT false" is accepted, while
    /// "x + 1 &gt; 5" is rejected because arithmetic is not an operand.
    /// </summary>
    private bool IsFactTest(Func<string, bool> isFact)
    {
        bool Boolean(Node node) => node.Kind switch
        {
            "literal" => node.Literal!.Kind == NativeRuleExpressionValueKind.Boolean,
            "unary" when node.Text == "NOT" => Boolean(node.Children[0]),
            "binary" when node.Text is "AND" or "OR" => Boolean(node.Children[0]) && Boolean(node.Children[1]),
            "compare" => Operand(node.Children[0]) && Operand(node.Children[1]),
            _ => false
        };
        bool Operand(Node node) => node.Kind switch
        {
            "literal" => node.Literal!.Kind is NativeRuleExpressionValueKind.String
                or NativeRuleExpressionValueKind.Number or NativeRuleExpressionValueKind.Boolean
                or NativeRuleExpressionValueKind.Null,
            "property" => isFact(node.Text),
            _ => false
        };
        return Boolean(root);
    }

    /// <summary>The reusable read collection a function works against — null for
    /// functions that take no collection argument.</summary>
    private static string? FunctionCollection(string name) => name switch
    {
        "SIGNAL_BY_ID" or "SIGNAL_ASPECT" or "SIGNAL_IS" or "PROTECTING_SIGNAL" => "signals",
        "ROUTE_BY_ID" => "routes",
        "BLOCK_BY_ID" => "blocks",
        "TURNOUT_BY_ID" => "turnouts",
        "SWITCH_BY_ID" or "SWITCH_ON" => "switches",
        "VIRTUAL_CONTACT_ON" => "virtualContacts",
        "PUSHBUTTON_BY_ID" or "PUSHBUTTON_PRESSED" => "pushbuttons",
        "COUNTER_BY_ID" or "COUNTER" or "COUNTER_ON" => "counters",
        "TURNTABLE_AT" => "turntables",
        "TURNOUT_SET_IS_SET" => "turnoutSets",
        "COUNT_IN_BLOCK" => "trains",
        "BLOCK_TRAIN_MATCHES" => "blocks",
        "SCHEDULE_ACTIVE_OUTWARD" => "schedules",
        // The per-block facts read the blocks collection.
        _ => IsBlockFactFunction(name) ? "blocks" : null
    };

    /// <summary>
    /// Names not listed here, TABLE_LOOKUP among them, give null, meaning no fixed result kind.
    /// </summary>
    private static NativeRuleExpressionValueKind? FunctionResultKind(string name) => name.ToUpperInvariant() switch
    {
        "ABS" or "MIN" or "MAX" or "CEIL" or "FLOOR" or "CLAMP"
            or "MOST_RESTRICTIVE_SPEED" or "SIGNAL_TO_STEP" or "COUNT_IN_BLOCK"
            or "ACCUMULATOR" or "ACCUMULATORDELTA" or "ROLLINGWINDOW" or "ACCUMULATORPERCENTILE" or "COUNTER" or "MODEL_TIME" or "MODEL_DAY" => NativeRuleExpressionValueKind.Number,
        "BLOCK_OCCUPIED" or "BLOCK_RESERVED" or "BETWEEN_DATES" or "BETWEEN_TIMES"
            or "BLOCK_RESERVED_TOWARD" or "BLOCK_RESERVED_FACING"
            or "COUNTER_ON" or "SWITCH_ON" or "SIGNAL_IS" or "ANY_TRUE" or "PUSHBUTTON_PRESSED"
            or "BLOCK_ENTRY_LOCKED"
            or "VIRTUAL_CONTACT_ON" or "TURNOUT_SET_IS_SET" or "BLOCK_HAS_TRAIN"
            or "BLOCK_IN_SCHEDULE" or "BLOCK_EXIT_LOCKED" or "BLOCK_LOCKED" or "TURNTABLE_AT"
            or "BLOCK_TRAIN_MATCHES" or "SCHEDULE_ACTIVE_OUTWARD" => NativeRuleExpressionValueKind.Boolean,
        "SIGNAL_ASPECT" or "BLOCK_TRAIN_DIRECTION" or "BLOCK_TRAIN_FACING" => NativeRuleExpressionValueKind.String,
        "NOW" => NativeRuleExpressionValueKind.DateTime,
        "SIGNAL_BY_ID" or "ROUTE_BY_ID" or "BLOCK_BY_ID" or "TURNOUT_BY_ID" or "SWITCH_BY_ID"
            or "PUSHBUTTON_BY_ID" or "COUNTER_BY_ID" or "PROTECTING_SIGNAL" => NativeRuleExpressionValueKind.Record,
        _ => null
    };

    /// <summary>
    /// One kind covers every argument of a function. For the block facts, that means a block-end
    /// word is also a string, and PROTECTING_SIGNAL takes a record. Unlisted names give null.
    /// </summary>
    private static NativeRuleExpressionValueKind? FunctionArgumentKind(string name)
    {
        return name.ToUpperInvariant() switch
        {
            "ABS" or "MIN" or "MAX" or "CEIL" or "FLOOR" or "CLAMP"
                or "MOST_RESTRICTIVE_SPEED" => NativeRuleExpressionValueKind.Number,
            "ANY_TRUE" => NativeRuleExpressionValueKind.Boolean,
            "BETWEEN_DATES" or "BETWEEN_TIMES" or "TURNOUT_BY_ID" or "SIGNAL_ASPECT" or "COUNTER_BY_ID"
                or "SIGNAL_TO_STEP" or "COUNT_IN_BLOCK" or "ACCUMULATOR" or "BLOCK_BY_ID" or "ROUTE_BY_ID"
                or "TABLE_LOOKUP" or "SIGNAL_BY_ID"
                or "SWITCH_BY_ID" or "PUSHBUTTON_BY_ID" or "SWITCH_ON" or "SIGNAL_IS" or "PUSHBUTTON_PRESSED"
                or "VIRTUAL_CONTACT_ON" or "TURNOUT_SET_IS_SET" or "COUNTER" or "COUNTER_ON" => NativeRuleExpressionValueKind.String,
            "PROTECTING_SIGNAL" => NativeRuleExpressionValueKind.Record,
            _ => IsBlockFactFunction(name) ? NativeRuleExpressionValueKind.String : null
        };
    }

    /// <summary>Verifies a document rule against the marker practice's fact corpus:
    /// a condition is a Boolean expression over the practice's read facts, a value is
    /// a number expression over them. The corpus is narrowed per trigger.</summary>
    internal string? MarkerPracticeRefusal(bool condition, string? trigger = null)
    {
        // The fact set is narrowed by trigger before any check, and the refusal code is chosen by
        // whether a condition or a value is being verified.
        var facts = MarkerPracticeFactVocabulary.FactsFor(trigger);
        string refusal = condition ? MarkerPracticeConditionUnsupported : MarkerPracticeExpressionUnsupported;
        try
        {
            // A condition must type as "boolean" and a value as "number"; any other result returns
            // the chosen refusal code.
            return marker_practice_check(root) == (condition ? "boolean" : "number")
                ? null
                : refusal;
        }
        catch (InvalidDataException)
        {
            return refusal;
        }

        // The property test here looks only at the node it is given, and the rest of the tree goes
        // to SupportCheck with the same facts. An InvalidOperationException is rewrapped as
        // InvalidDataException so the outer catch turns it into the refusal code.
        string marker_practice_check(Node node)
        {
            try
            {
                if (node.Kind == "property" &&
                    !facts.ContainsKey(node.Text))
                {
                    throw new InvalidDataException();
                }
                return new SupportCheck { facts = facts, refusal = refusal }.Guard(node);
            }
            catch (InvalidOperationException exception)
            {
                throw new InvalidDataException(exception.Message, exception);
            }
        }
    }

    /// <summary>True when the expression reads the marker alignment facts.</summary>
    internal bool UsesMarkerAlignmentFacts => UsesMarkerAlignmentFactsNode(root);

    private static bool UsesMarkerAlignmentFactsNode(Node node)
    {
        // The two alignment property names match case-insensitively at any depth of the tree.
        ReadOnlySpan<string> alignmentFacts = ["marker.alignmentOffsetMm", "marker.alignedAheadMm"];
        if (node.Kind == "property" && alignmentFacts.Contains(node.Text, StringComparer.OrdinalIgnoreCase))
        {
            return true;
        }

        return node.Children.Any(UsesMarkerAlignmentFactsNode);
    }
}
