/*
 * Type-checks parsed rule trees for three condition vocabularies and implements the
 * accumulator-reading and bookkeeping half of expression evaluation. The three validators walk a
 * node tree bottom-up, returning a type tag ("boolean", "number", "string", "null" or "list") per
 * node and throwing InvalidDataException for any shape they do not accept. Evaluation.Run captures
 * one accumulator snapshot, optionally validates dependencies, evaluates the root, and maps
 * escaping exceptions to a status and reason. Accumulator functions share TryHistory for lookup,
 * history parsing and consistency checks. Every failure goes through Fail, every read through
 * Record, and every cost through Charge, which together produce the counts and reads in the final
 * result.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
namespace RenvaTor.Runtime.Core;
internal sealed partial class NativeRuleExpression
{
    /// <summary>
    /// Returns rather than throws the exception so the validators below can use it inside throw
    /// expressions in switch arms.
    /// </summary>
    internal static InvalidDataException CouplingProofFail() => new(CouplingProofConditionUnsupported);

    /// <summary>
    /// Infers a type tag recursively and throws on anything unsupported. Properties must exist in
    /// the coupling-proof vocabulary, and any kind other than Number or Boolean counts as "string".
    /// Equality needs matching tags or exactly one null side: a numeric property == 5 gives
    /// "number" == "number" and is accepted, a string property == null is accepted, and null ==
    /// null throws. Ordering operators need numbers on both sides. A list may hold only string or
    /// null items, and IN needs a string or null on the left and a list on the right. A "list" node
    /// whose items fail falls through to the default arm and throws.
    /// </summary>
    private static string CouplingProofValidateCondition(Node node) => node.Kind switch
    {
        "literal" => node.Literal.Kind switch
        {
            NativeRuleExpressionValueKind.Boolean => "boolean",
            NativeRuleExpressionValueKind.Number => "number",
            NativeRuleExpressionValueKind.String => "string",
            NativeRuleExpressionValueKind.Null => "null",
            _ => throw CouplingProofFail()
        },
        "property" => CouplingProofFactVocabulary.Facts.TryGetValue(node.Text, out var fact)
            ? fact.Item1 switch
            {
                CouplingProofFactVocabulary.Kind.Number => "number",
                CouplingProofFactVocabulary.Kind.Boolean => "boolean",
                _ => "string"
            }
            : throw CouplingProofFail(),
        "unary" when node.Text == "NOT" => CouplingProofValidateCondition(node.Children[0]) == "boolean"
            ? "boolean" : throw CouplingProofFail(),
        "binary" when node.Text is "AND" or "OR" =>
            CouplingProofValidateCondition(node.Children[0]) == "boolean" &&
            CouplingProofValidateCondition(node.Children[1]) == "boolean"
                ? "boolean"
                : throw CouplingProofFail(),
        "compare" when node.Text is "==" or "!=" =>
            CouplingProofValidateCondition(node.Children[0]) is var left &&
            CouplingProofValidateCondition(node.Children[1]) is var right &&
            (left == right || left == "null" || right == "null") && !(left == "null" && right == "null")
                ? "boolean"
                : throw CouplingProofFail(),
        "compare" when node.Text is ">" or ">=" or "<" or "<=" =>
            CouplingProofValidateCondition(node.Children[0]) == "number" &&
            CouplingProofValidateCondition(node.Children[1]) == "number"
                ? "boolean"
                : throw CouplingProofFail(),
        "list" when node.Children.All(child =>
            CouplingProofValidateCondition(child) is "string" or "null") => "list",
        "membership" when node.Text == "IN" =>
            CouplingProofValidateCondition(node.Children[0]) is "string" or "null" &&
            CouplingProofValidateCondition(node.Children[1]) == "list"
                ? "boolean"
                : throw CouplingProofFail(),
        _ => throw CouplingProofFail()
    };

    /// <summary>
    /// Caps the token stream at MaximumTokens. The check runs before adding, so the list never
    /// exceeds the cap, and the failure carries the offending token's start offset.
    /// </summary>
    private static void AddToken(string kind, string value, int start, List<Token> result)
    {
        if (result.Count >= MaximumTokens)
        {
            throw new ParseFailure("rule_expression_limit", start);
        }
        result.Add(new Token(kind, value, start));
    }
    internal static InvalidDataException SchedulePolicyFail() => new(SchedulePolicyConditionUnsupported);
    internal static InvalidDataException TrainReversalFail() => new(TrainReversalConditionUnsupported);

    /// <summary>
    /// Narrower than the coupling-proof rules: number literals are rejected, every known property
    /// is typed "string", and ordering operators are absent, so they reach the default arm and
    /// throw. Equality accepts any mix of string and null, including null == null, which the
    /// coupling-proof and train-reversal validators reject.
    /// </summary>
    private static string SchedulePolicyValidateCondition(Node node) => node.Kind switch
    {
        "literal" => node.Literal.Kind switch
        {
            NativeRuleExpressionValueKind.Boolean => "boolean",
            NativeRuleExpressionValueKind.String => "string",
            NativeRuleExpressionValueKind.Null => "null",
            _ => throw SchedulePolicyFail()
        },
        "property" => SchedulePolicyFactVocabulary.Facts.ContainsKey(node.Text) ? "string" : throw SchedulePolicyFail(),
        "unary" when node.Text == "NOT" => SchedulePolicyValidateCondition(node.Children[0]) == "boolean" ? "boolean" : throw SchedulePolicyFail(),
        "binary" when node.Text is "AND" or "OR" =>
            SchedulePolicyValidateCondition(node.Children[0]) == "boolean" && SchedulePolicyValidateCondition(node.Children[1]) == "boolean" ? "boolean" : throw SchedulePolicyFail(),
        "compare" when node.Text is "==" or "!=" =>
            SchedulePolicyValidateCondition(node.Children[0]) is "string" or "null" && SchedulePolicyValidateCondition(node.Children[1]) is "string" or "null"
                ? "boolean"
                : throw SchedulePolicyFail(),
        "list" when node.Children.All(child => SchedulePolicyValidateCondition(child) is "string" or "null") => "list",
        "membership" when node.Text == "IN" =>
            SchedulePolicyValidateCondition(node.Children[0]) is "string" or "null" && SchedulePolicyValidateCondition(node.Children[1]) == "list" ? "boolean" : throw SchedulePolicyFail(),
        _ => throw SchedulePolicyFail()
    };

    /// <summary>
    /// Same typing rules as the coupling-proof validator, but checked against the train-reversal
    /// vocabulary and failing with its own exception message.
    /// </summary>
    private static string TrainReversalValidateCondition(Node node) => node.Kind switch
    {
        "literal" => node.Literal.Kind switch
        {
            NativeRuleExpressionValueKind.Boolean => "boolean",
            NativeRuleExpressionValueKind.Number => "number",
            NativeRuleExpressionValueKind.String => "string",
            NativeRuleExpressionValueKind.Null => "null",
            _ => throw TrainReversalFail()
        },
        "property" => TrainReversalFactVocabulary.Facts.TryGetValue(node.Text, out var fact)
            ? fact.Item1 switch
            {
                TrainReversalFactVocabulary.Kind.Number => "number",
                TrainReversalFactVocabulary.Kind.Boolean => "boolean",
                _ => "string"
            }
            : throw TrainReversalFail(),
        "unary" when node.Text == "NOT" => TrainReversalValidateCondition(node.Children[0]) == "boolean" ? "boolean" : throw TrainReversalFail(),
        "binary" when node.Text is "AND" or "OR" =>
            TrainReversalValidateCondition(node.Children[0]) == "boolean" && TrainReversalValidateCondition(node.Children[1]) == "boolean" ? "boolean" : throw TrainReversalFail(),
        "compare" when node.Text is "==" or "!=" =>
            TrainReversalValidateCondition(node.Children[0]) is var left && TrainReversalValidateCondition(node.Children[1]) is var right &&
            (left == right || left == "null" || right == "null") && !(left == "null" && right == "null")
                ? "boolean"
                : throw TrainReversalFail(),
        "compare" when node.Text is ">" or ">=" or "<" or "<=" =>
            TrainReversalValidateCondition(node.Children[0]) == "number" && TrainReversalValidateCondition(node.Children[1]) == "number" ? "boolean" : throw TrainReversalFail(),
        "list" when node.Children.All(child => TrainReversalValidateCondition(child) is "string" or "null") => "list",
        "membership" when node.Text == "IN" =>
            TrainReversalValidateCondition(node.Children[0]) is "string" or "null" && TrainReversalValidateCondition(node.Children[1]) == "list" ? "boolean" : throw TrainReversalFail(),
        _ => throw TrainReversalFail()
    };
    private sealed partial class Evaluation

    {
        /// <summary>
        /// Per-evaluation state. The context, budget and mode come from the constructor, and the
        /// counters and status accumulate as Eval and the helpers below run.
        /// </summary>
        private NativeRuleExpressionContext context;
        private NativeRuleEvaluationBudget budget;
        private bool strict;
        private NativeRuleExpressionValueKind? expectedKind;
        /// <summary>
        /// Case-insensitive, so local names differing only in letter case refer to the same entry.
        /// </summary>
        private readonly Dictionary<string, NativeRuleExpressionValue> locals;
        /// <summary>
        /// Retained reads, capped at 16 by Record. readCount below keeps counting past the cap.
        /// </summary>
        private readonly List<NativeRuleExpressionRead> reads;
        /// <summary>
        /// Assigned once in Run and passed to every Lookup, so all accumulator reads in one
        /// evaluation see the same generation.
        /// </summary>
        private NativeAccumulatorSnapshot? accumulatorSnapshot;
        private NativeRuleExpressionStatus status;
        private string? reason;
        /// <summary>
        /// Running total of all amounts accepted by Charge. It is returned in the result.
        /// </summary>
        private int work;
        private int readCount;
        private int accumulatorReadCount;
        /// <summary>
        /// When set, Fail mirrors status changes into this ledger, and Record copies up to 16 reads
        /// into it.
        /// </summary>
        private MemberWitnessLedger? memberWitnessLedger;
        /// <summary>
        /// Reads an accumulator's current value as a Number. A non-string argument is a type error.
        /// No accumulator source, or an address that is not found, yields Missing. An ambiguous
        /// address is an Error. Every path after the type check records a read, known only on
        /// success.
        /// </summary>
        private NativeRuleExpressionValue Accumulator(NativeRuleExpressionValue argument)
        {
            accumulatorReadCount += 1; // Failed bounded reads still count as attempted evaluator reads.
            if (argument.Kind is not NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return NativeRuleExpressionValue.Null;
            }
            var address = argument.StringValue;
            // The cost is the address length plus one, so even an empty address costs 1 unit.
            Charge(address.Length + 1);
            var source = context.Accumulators;
            if (source is null)
            {
                Record("accumulator", address, false, null, null);
                return Missing();
            }
            var lookup = source.Lookup(address, accumulatorSnapshot);
            if (lookup.Kind == NativeAccumulatorExpressionLookupKind.Ambiguous)
            {
                Record("accumulator", address, false, null, lookup.SourceSha256);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_address_ambiguous");
                return NativeRuleExpressionValue.Null;
            }
            if (lookup.Kind != NativeAccumulatorExpressionLookupKind.Found)
            {
                Record("accumulator", address, false, null, lookup.SourceSha256);
                return Missing();
            }
            // A Found lookup is expected to carry a value, which the null-forgiving access relies
            // on.
            var value = NativeRuleExpressionValue.Number(lookup.Value!.Value);
            Record("accumulator", address, true, value, lookup.SourceSha256);
            return value;
        }
        /// <summary>
        /// The checks run in order: history, then the since argument, then the clock. Each earlier
        /// helper has already set the status when it returns false. Data errors from the history
        /// computation are translated by HistoryFailure instead of reaching Run's generic
        /// InvalidDataException handler.
        /// </summary>
        private NativeRuleExpressionValue AccumulatorDelta(NativeRuleExpressionValue address, NativeRuleExpressionValue since)
        {
            if (!TryHistory(address, "accumulatorDelta", out var history, out var target, out var digest)) return NativeRuleExpressionValue.Null;
            if (!TryUtcCutoff(since, out var cutoff)) return NativeRuleExpressionValue.Null;
            if (Clock() is not { } evaluatedAt) return NativeRuleExpressionValue.Null;
            try
            {
                var value = NativeRuleExpressionValue.Number(history!.AccumulatorDelta(evaluatedAt, cutoff));
                Record("accumulatorDelta", target!, true, value, digest);
                return value;
            }
            catch (InvalidDataException error) { return HistoryFailure("accumulatorDelta", target, digest, error); }
        }
        /// <summary>
        /// The window length must be a non-negative whole number. For example, 7 passes, 0 passes,
        /// 7.5 fails because Truncate(7.5) = 7, and -1 fails. A rejected length records an unknown
        /// read against the resolved address before failing.
        /// </summary>
        private NativeRuleExpressionValue RollingWindow(NativeRuleExpressionValue address, NativeRuleExpressionValue daysValue)
        {
            if (!TryHistory(address, "rollingWindow", out var history, out var target, out var digest)) return NativeRuleExpressionValue.Null;
            if (daysValue.Kind is not NativeRuleExpressionValueKind.Number) { TypeError(); return NativeRuleExpressionValue.Null; }
            var days = daysValue.NumberValue;
            if (days < 0 || days != decimal.Truncate(days))
            {
                Record("rollingWindow", target!, false, null, digest);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_function_argument");
                return NativeRuleExpressionValue.Null;
            }
            if (Clock() is not { } evaluatedAt) return NativeRuleExpressionValue.Null;
            try
            {
                var value = NativeRuleExpressionValue.Number(history!.RollingWindow(evaluatedAt, days));
                Record("rollingWindow", target!, true, value, digest);
                return value;
            }
            catch (InvalidDataException error) { return HistoryFailure("rollingWindow", target, digest, error); }
        }
        /// <summary>
        /// The percentile must lie in 0 to 100 inclusive. SortWork is charged before computing, so
        /// an exhausted budget throws WorkLimit out to Run before any sorting happens.
        /// </summary>
        private NativeRuleExpressionValue AccumulatorPercentile(NativeRuleExpressionValue address, NativeRuleExpressionValue percentileValue)
        {
            if (!TryHistory(address, "accumulatorPercentile", out var history, out var target, out var digest)) return NativeRuleExpressionValue.Null;
            if (percentileValue.Kind is not NativeRuleExpressionValueKind.Number) { TypeError(); return NativeRuleExpressionValue.Null; }
            var percentile = percentileValue.NumberValue;
            if (percentile < 0 || percentile > 100)
            {
                Record("accumulatorPercentile", target!, false, null, digest);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_function_argument");
                return NativeRuleExpressionValue.Null;
            }
            if (Clock() is not { } evaluatedAt) return NativeRuleExpressionValue.Null;
            Charge(history!.SortWork);
            try
            {
                var value = NativeRuleExpressionValue.Number(history.Percentile(evaluatedAt, percentile));
                Record("accumulatorPercentile", target!, true, value, digest);
                return value;
            }
            catch (InvalidDataException error) { return HistoryFailure("accumulatorPercentile", target, digest, error); }
        }
        /// <summary>Resolve and validate a history through its bound row value.</summary>
        private bool TryHistory(NativeRuleExpressionValue argument, string property, out NativeAccumulatorHistory? history, out string? address, out string? digest)
        {
            accumulatorReadCount += 1; // Failed bounded reads are still evaluator attempts for replayable budgeting.
            history = null;
            address = argument.Kind == NativeRuleExpressionValueKind.String ? argument.StringValue : "";
            digest = null;
            if (argument.Kind is not NativeRuleExpressionValueKind.String)
            {
                TypeError();
                return false;
            }
            // The cost is charged before the empty check, so an empty address still costs 1 unit.
            Charge(address.Length + 1);
            if (address.Length == 0)
            {
                Record(property, address, false, null, null);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_function_argument");
                return false;
            }
            var source = context.Accumulators;
            if (source is null)
            {
                Record(property, address, false, null, null);
                Missing();
                return false;
            }
            NativeAccumulatorExpressionLookup lookup = source.Lookup(address, accumulatorSnapshot);
            digest = lookup.SourceSha256;
            if (lookup.Kind == NativeAccumulatorExpressionLookupKind.Ambiguous)
            {
                Record(property, address, false, null, digest);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_address_ambiguous");
                return false;
            }
            if (lookup.Kind != NativeAccumulatorExpressionLookupKind.Found || lookup.Row is null)
            {
                Record(property, address, false, null, digest);
                Missing();
                return false;
            }
            var json = lookup.Row.HistoryJson;
            // Parsing cost scales with the stored JSON length. A null or empty payload is not
            // charged and is left to TryRead to classify.
            if (!string.IsNullOrEmpty(json)) Charge(json.Length);
            var historyKind = NativeAccumulatorHistory.TryRead(json, out var parsed);
            // A payload that exists but cannot be parsed is an Error, while an absent history is
            // reported as Missing in the next branch.
            if (historyKind == NativeAccumulatorHistoryKind.Invalid)
            {
                Record(property, address, false, null, digest);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_history_invalid");
                return false;
            }
            if (historyKind == NativeAccumulatorHistoryKind.Missing || parsed is null)
            {
                Record(property, address, false, null, digest);
                Missing();
                return false;
            }
            // Charged after parsing, so the scan cost comes from the parsed history rather than
            // the raw text.
            Charge(parsed.ScanWork);
            if (accumulatorSnapshot is not null)
            {
                // With a snapshot, the history must agree with both the row value and the reset
                // generation for the row's address. The value passed is whatever this call writes
                // to resetGeneration. Without a snapshot, only the value is compared.
                accumulatorSnapshot.TryGetResetGeneration(lookup.Row.Address, out long resetGeneration);
                if (!parsed.AgreesWith(lookup.Row.Value, resetGeneration))
                {
                    Record(property, address, false, null, digest);
                    Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_history_invalid");
                    return false;
                }
            }
            else if (!parsed.AgreesWithValue(lookup.Row.Value))
            {
                Record(property, address, false, null, digest);
                Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_history_invalid");
                return false;
            }
            history = parsed;
            return true;
        }
        /// <summary>
        /// A DateTime value is used directly at no charge. A string costs its length plus one and
        /// must parse through ParseTimestamp, otherwise the result is a date_invalid Error. Any
        /// other kind is a type error.
        /// </summary>
        private bool TryUtcCutoff(NativeRuleExpressionValue value, out DateTimeOffset cutoff)
        {
            cutoff = default;
            if (value.Kind is NativeRuleExpressionValueKind.DateTime) { cutoff = value.DateTimeValue; return true; }
            if (value.Kind is not NativeRuleExpressionValueKind.String) { TypeError(); return false; }
            Charge(value.StringValue.Length + 1);
            try { cutoff = NativeAccumulatorDecimal.ParseTimestamp(value.StringValue); return true; }
            catch (InvalidDataException) { Fail(NativeRuleExpressionStatus.Error, "rule_expression_date_invalid"); return false; }
        }
        /// <summary>
        /// Records an unknown read, then maps the history layer's message to an evaluation code,
        /// returning Null. Overflow becomes arithmetic_overflow, bad since, history or timestamp
        /// input becomes function_argument, and unavailable keeps its own code. Any other message
        /// is treated as invalid history.
        /// </summary>
        private NativeRuleExpressionValue HistoryFailure(string property, string? target, string? digest, InvalidDataException error)
        {
            Record(property, target, false, null, digest);
            switch (error.Message)
            {
                case "accumulator_overflow": Fail(NativeRuleExpressionStatus.Error, "rule_expression_arithmetic_overflow"); break;
                case "accumulator_history_since_invalid" or "accumulator_history_invalid" or "accumulator_timestamp_invalid":
                    Fail(NativeRuleExpressionStatus.Error, "rule_expression_function_argument"); break;
                case "accumulator_history_unavailable":
                    Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_history_unavailable"); break;
                default:
                    Fail(NativeRuleExpressionStatus.Error, "rule_expression_accumulator_history_invalid"); break;
            }
            return NativeRuleExpressionValue.Null;
        }

        public Evaluation(NativeRuleExpressionContext context, NativeRuleEvaluationBudget budget, bool strict, NativeRuleExpressionValueKind? expectedKind)
        {
            this.context = context;
            this.budget = budget;
            this.strict = strict;
            this.expectedKind = expectedKind;
            locals = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase);
            reads = [];
        }
        /// <summary>
        /// Runs one evaluation. The context null check is outside the try, so ArgumentNullException
        /// propagates to the caller instead of becoming function_argument.
        /// </summary>
        internal NativeRuleExpressionResult Run(Node root)
        {
            ArgumentNullException.ThrowIfNull(context);
            // Capture one accumulator generation for this whole logical evaluation exactly once.
            accumulatorSnapshot = context.AccumulatorObservation ?? context.LiveAccumulators?.Capture();
            var value = NativeRuleExpressionValue.Null;
            try
            {
                // In strict mode, dependencies are validated against the expected kind, or Boolean
                // when none is given, before any evaluation work.
                if (strict) ValidateDependencies(root, new HashSet<string>(StringComparer.OrdinalIgnoreCase), expectedKind ?? NativeRuleExpressionValueKind.Boolean, false);
                value = Eval(root);
                // A strict result of the wrong kind fails afterwards. Boolean gets its own code so
                // a non-boolean decision is distinguishable from other type mismatches.
                if (strict && expectedKind is { } kind && value.Kind != kind)
                    Fail(NativeRuleExpressionStatus.Error, kind == NativeRuleExpressionValueKind.Boolean ? "rule_expression_boolean_required" : "rule_expression_type_invalid");
            }
            catch (WorkLimit) { Fail(NativeRuleExpressionStatus.Limit, "rule_expression_work_limit"); }
            catch (OverflowException) { Fail(NativeRuleExpressionStatus.Error, "rule_expression_arithmetic_overflow"); }
            catch (ArgumentException) { Fail(NativeRuleExpressionStatus.Error, "rule_expression_function_argument"); }
            catch (InvalidDataException) { Fail(NativeRuleExpressionStatus.Limit, "rule_expression_value_limit"); }
            return new NativeRuleExpressionResult(status, value, reason, work)
            {
                DecisionValidated = strict && expectedKind == NativeRuleExpressionValueKind.Boolean,
                Reads = reads.ToImmutableArray(), ReadCount = readCount, AccumulatorReadCount = accumulatorReadCount
            };
        }
        /// <summary>
        /// Asks the budget first. A refused amount throws WorkLimit before work changes, and
        /// checked addition turns a counter overflow into OverflowException, which Run reports as
        /// arithmetic_overflow.
        /// </summary>
        private void Charge(int amount = 1) { if (!budget.Charge(amount)) throw new WorkLimit(); work = checked(work + amount); }
        /// <summary>
        /// The first failure wins, except that Limit overrides any earlier status. Missing followed
        /// by Error stays Missing, while Missing followed by Limit becomes Limit. The witness
        /// ledger follows the same rule independently.
        /// </summary>
        private void Fail(NativeRuleExpressionStatus next, string code)
        {
            if (memberWitnessLedger is { } witness && (witness.Status == NativeRuleExpressionStatus.Success || next == NativeRuleExpressionStatus.Limit))
            {
                witness.Status = next;
                witness.Reason = code;
            }
            if (status == NativeRuleExpressionStatus.Success || next == NativeRuleExpressionStatus.Limit) { status = next; reason = code; }
        }
        private NativeRuleExpressionValue Missing()
        {
            Fail(NativeRuleExpressionStatus.Missing, "rule_expression_missing");
            return NativeRuleExpressionValue.Null;
        }
        private NativeRuleExpressionValue Unsupported()
        {
            Fail(NativeRuleExpressionStatus.Unsupported, "rule_expression_unsupported");
            return NativeRuleExpressionValue.Null;
        }
        private void TypeError() => Fail(NativeRuleExpressionStatus.Error, "rule_expression_type_invalid");
        /// <summary>
        /// Every call counts toward readCount even when the read is dropped. For example, 20 reads
        /// with no witness leave 16 retained and readCount at 20. Formatting is skipped when
        /// neither list will store the read. Each read copied to the witness costs 1 work unit.
        /// </summary>
        private void Record(string property, string? targetId, bool known, NativeRuleExpressionValue? value, string? digest)
        {
            readCount += 1; // Include bounded-retention reads in replay and success work budgets.
            var allowWitness = memberWitnessLedger is { } witness && witness.Reads.Count < 16;
            if (reads.Count >= 16 && !allowWitness) return;
            var formatted = FormatRead(value);
            var read = new NativeRuleExpressionRead(property, targetId, known, formatted.Text, digest) { ValueTruncated = formatted.Truncated };
            if (reads.Count < 16) reads.Add(read);
            if (allowWitness) { Charge(); memberWitnessLedger!.Reads.Add(read); }
        }
        /// <summary>
        /// Produces display text for a recorded value. Absent or Missing values give null text,
        /// records and lists give fixed placeholders, numbers use invariant culture, and DateTime
        /// uses the round-trip "O" format.
        /// </summary>
        private static (string? Text, bool Truncated) FormatRead(NativeRuleExpressionValue? value)
        {
            if (value is null || value.Kind == NativeRuleExpressionValueKind.Missing) return (null, false);
            var text = value.Kind switch
            {
                NativeRuleExpressionValueKind.Boolean => value.BooleanValue ? "true" : "false",
                NativeRuleExpressionValueKind.Number => value.NumberValue.ToString(CultureInfo.InvariantCulture),
                NativeRuleExpressionValueKind.String => value.StringValue,
                NativeRuleExpressionValueKind.DateTime => value.DateTimeValue.ToString("O", CultureInfo.InvariantCulture),
                NativeRuleExpressionValueKind.Record => "[record]",
                NativeRuleExpressionValueKind.List => "[list]",
                _ => null
            };
            // Text longer than 256 characters is cut. A 300-character string keeps its first 256
            // characters with Truncated set to true.
            return text is null || text.Length <= 256 ? (text, false) : (text[..256], true);
        }
    }
}
