/*
 * Compiles signal policies into rule expressions and evaluates them against a signal's state to
 * choose an aspect, a progression rule or a diverging speed class. Calculate builds one record of
 * facts from the context and the optional signaling system, then runs the base checks in order,
 * and the first refusal or match ends the call. If no check fires and a system is loaded,
 * SelectProgression scores the system's rules and the winner's resulting aspect becomes the
 * result. Each public entry point makes one evaluation budget and one OutcomeCollector, shares
 * them across every expression it evaluates, and turns the collector into the evidence returned
 * with the result. The embedded default policy is compiled once under a lock and cached.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativeSignalCalculationPolicy
{
    internal const string DefaultSourceKind = "default";
    internal const string DeclaredSourceKind = "declared";
    /// <summary>
    /// Size cap for policy source in bytes; DefaultSourceBytes rejects an embedded resource larger
    /// than this.
    /// </summary>
    internal const int MaximumPolicyBytes = 65536;
    internal const int MaximumBaseChecks = 64;
    internal const int MaximumRankTerms = 32;
    internal const int MaximumSpeedRows = 64;
    /// <summary>
    /// Total work allowed per entry-point call: one budget is shared by every expression evaluated
    /// in that call, not given afresh to each expression.
    /// </summary>
    internal const int MaximumEvaluationWork = 100000;
    /// <summary>
    /// Caps both lists held by OutcomeCollector, while its Count keeps growing past the cap.
    /// </summary>
    internal const int MaximumOutcomes = 64;
    /// <summary>
    /// Exact property sets for each JSON object kind; RequireFields demands all of them and nothing
    /// else, compared case-insensitively.
    /// </summary>
    static readonly string[] RootFields = ["version", "id", "baseChecks", "progression", "divergingSpeedClasses"];
    static readonly string[] CheckFields = ["id", "when", "reason", "safetyOverride"];
    static readonly string[] ProgressionFields = ["applicableWhen", "rankTerms"];
    static readonly string[] RankFields = ["id", "when", "valueExpression"];
    static readonly string[] SpeedFields = ["id", "when", "result"];
    /// <summary>
    /// Guards the lazily built defaults cache below.
    /// </summary>
    static readonly object Gate = new();
    static NativeSignalCalculationPolicy? defaults;
    readonly ImmutableArray<Check> checks;
    readonly NativeRuleExpression applicableWhen;
    readonly ImmutableArray<RankTerm> rankTerms;
    readonly ImmutableArray<SpeedRow> speedRows;
    internal string Id { get; }
    internal int Version { get; }
    internal string PolicySha256 { get; }
    internal string SourceKind { get; }
    internal string SourceSha256 { get; }
    NativeSignalCalculationPolicy(string id, int version, string policySha256, string sourceKind, string sourceSha256,
        ImmutableArray<Check> checks, NativeRuleExpression applicableWhen, ImmutableArray<RankTerm> rankTerms,
        ImmutableArray<SpeedRow> speedRows)
    {
        Id = id;
        Version = version;
        PolicySha256 = policySha256;
        SourceKind = sourceKind;
        SourceSha256 = sourceSha256;
        this.checks = checks;
        this.applicableWhen = applicableWhen;
        this.rankTerms = rankTerms;
        this.speedRows = speedRows;
    }
    internal static NativeSignalCalculationPolicy Defaults
    {
        get
        {
            // The first access compiles the embedded defaults and later accesses return that same
            // instance; if LoadDefaults throws, the field stays null and the next access tries
            // again.
            lock (Gate) return defaults ??= LoadDefaults();
        }
    }
    /// <summary>
    /// Declared policies get no source hash here; WithSource can attach one afterwards.
    /// </summary>
    internal static NativeSignalCalculationPolicy Read(ReadOnlySpan<byte> json) => Compile(json, DeclaredSourceKind, null);
    /// <summary>
    /// Returns a copy that shares the compiled expressions and changes only the source kind and
    /// hash; an empty hash string passes, a null one does not.
    /// </summary>
    internal NativeSignalCalculationPolicy WithSource(string sourceKind, string sourceSha256)
    {
        if (string.IsNullOrWhiteSpace(sourceKind) || sourceSha256 is null) throw Invalid("signal_policy_invalid");
        return new(Id, Version, PolicySha256, sourceKind, sourceSha256, checks, applicableWhen, rankTerms, speedRows);
    }
    static NativeSignalCalculationPolicy LoadDefaults()
    {
        var source = DefaultSourceBytes();
        // The source hash is the lowercase hex SHA-256 of the raw resource bytes, taken before
        // compiling.
        return Compile(source, DefaultSourceKind, Convert.ToHexStringLower(SHA256.HashData(source)));
    }
    internal static byte[] DefaultSourceBytes()
    {
        var type = typeof(NativeSignalCalculationPolicy);
        var assembly = type.Assembly;
        // Takes the first manifest resource whose name ends with this suffix under ordinal
        // comparison, so the namespace prefix of the resource name does not matter.
        var resource = assembly.GetManifestResourceNames().FirstOrDefault(name =>
            name.EndsWith(".Rules.NativeSignalCalculationDefaults.json", StringComparison.Ordinal));
        if (resource is null) throw Invalid("signal_policy_default_invalid");
        using var stream = assembly.GetManifestResourceStream(resource) ??
            throw Invalid("signal_policy_default_invalid");
        // An empty resource or one over MaximumPolicyBytes is rejected before any buffer is
        // allocated, so the array size below always fits.
        if (stream.Length <= 0 || stream.Length > MaximumPolicyBytes) throw Invalid("signal_policy_default_invalid");
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        return bytes;
    }
    /// <summary>
    /// Evidence that carries the policy identity but no selected check, progression or speed row
    /// and no outcomes.
    /// </summary>
    internal NativeSignalCalculationEvidence EmptyEvidence()
    {
        return new(SourceKind, Id, Version, PolicySha256, SourceSha256, null, null, null,
            ImmutableArray<NativeSignalExpressionOutcome>.Empty, 0, false, ImmutableArray<NativeSignalExpressionOutcome>.Empty);
    }
    internal NativeSignalCalculationObserved Calculate(SignalingSystemDefinition? system,
        SignalCalculationContext context, string missingSystemCode = "")
    {
        // A null missing-system code is treated as empty, so the fact and the stop message below
        // always get a string.
        ArgumentNullException.ThrowIfNull(context);
        missingSystemCode ??= "";
        var budget = new NativeRuleEvaluationBudget(MaximumEvaluationWork);
        var facts = CalculationFacts(system, context, missingSystemCode);
        var expressionContext = NativeRuleExpressionContext.Create(facts);
        var outcomes = new OutcomeCollector();
        // Check order matters: the first check that refuses or matches decides the result and
        // later checks are never evaluated.
        foreach (var check in checks)
        {
            var decision = Decide(check.When, expressionContext, budget, check.Id, "check", outcomes);
            if (decision.Refusal is not null)
            {
                outcomes.KeepDecisive(decision.Outcome);
                // A check that cannot be evaluated produces a stop with safety override set,
                // through StopUnevaluable.
                return Observed(StopUnevaluable(decision.Refusal), outcomes, check.Id, null, null);
            }
            if (decision.Matches)
            {
                outcomes.KeepDecisive(decision.Outcome);
                // Placeholders in the reason are filled from the same facts the check was
                // evaluated against.
                var reason = ExpandReason(check.ReasonTemplate, expressionContext);
                return Observed(SignalCalculationResult.Stop(reason, check.SafetyOverride), outcomes, check.Id, null, null);
            }
        }
        // Reached only when no check matched; without a system there are no rules to rank, so the
        // signal stops without safety override.
        if (system is null)
            return Observed(SignalCalculationResult.Stop("Signaling system '" + missingSystemCode + "' data not loaded", false), outcomes, null, null, null);

        var progression = SelectProgression(system.Rules, budget, expressionContext, outcomes);
        // A refusal takes priority, and a missing rule, which includes a tie for the best score,
        // becomes a plain "No progression rule matched" stop.
        if (progression.RefusalReason is not null) return Observed(StopUnevaluable(progression.RefusalReason), outcomes, null, null, null);
        if (progression.Rule is null) return Observed(SignalCalculationResult.Stop("No progression rule matched", false), outcomes, null, null, null);
        var rule = progression.Rule;
        if (!system.Aspects.TryGetValue(rule.ResultingAspectCode, out var aspect))
            return Observed(SignalCalculationResult.Stop("Resulting aspect '" + rule.ResultingAspectCode + "' not defined for " + system.Code, false), outcomes, null, progression.Evidence.SelectedProgressionIdentity, null);
        var calculated = new SignalCalculationResult(aspect.Code, aspect.Name, aspect.MaxSpeedMph,
            "Next=" + context.NextSignalAspectCode + (context.IsDivergingRoute ? ", diverging" : ""), false, aspect.RuleNumber);
        return Observed(calculated, outcomes, null, progression.Evidence.SelectedProgressionIdentity, null);
    }
    /// <summary>
    /// Returns null both when nothing matched or scores tied and when evaluation was refused, since
    /// only the Rule is kept.
    /// </summary>
    internal SignalProgressionRule? SelectProgression(SignalingSystemDefinition system, SignalCalculationContext context,
        NativeRuleEvaluationBudget? budget = null)
        => SelectProgressionObserved(system, context, budget).Rule;
    internal NativeSignalProgressionSelection SelectProgressionObserved(SignalingSystemDefinition system,
        SignalCalculationContext context, NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(system);
        ArgumentNullException.ThrowIfNull(context);
        var bounded = budget ?? new NativeRuleEvaluationBudget(MaximumEvaluationWork);
        var collector = new OutcomeCollector();
        // Facts are built with an empty missing-system code because a system is always present
        // here; the collector's outcomes reach the caller only through the selection's evidence.
        var expression = NativeRuleExpressionContext.Create(CalculationFacts(system, context, ""));
        return SelectProgression(system.Rules, bounded, expression, collector);
    }
    internal string ResolveDivergingSpeed(bool isDiverging, int? routeSpeedLimitMph, string systemCode,
        NativeRuleEvaluationBudget? budget = null)
    {
        var result = ResolveDivergingSpeedObserved(isDiverging, routeSpeedLimitMph, systemCode, budget);
        // Any refusal, including the case where no speed row matched, becomes an
        // InvalidDataException carrying the reason code.
        if (result.RefusalReason is not null) throw Invalid(result.RefusalReason);
        return result.SpeedClass!;
    }
    internal NativeSignalDivergingSpeedDecision ResolveDivergingSpeedObserved(bool isDiverging, int? routeSpeedLimitMph,
        string systemCode, NativeRuleEvaluationBudget? budget = null)
    {
        // A null limit passes this check, since the lifted comparison is false, and is exposed to
        // expressions as a Null fact.
        if (routeSpeedLimitMph < 0) throw new InvalidDataException("Route speed limit cannot be negative.");
        var bounded = budget ?? new NativeRuleEvaluationBudget(MaximumEvaluationWork);
        var collector = new OutcomeCollector();
        var context = NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([
            Pair("isDiverging", NativeRuleExpressionValue.Boolean(isDiverging)),
            Pair("routeSpeedLimitMph", routeSpeedLimitMph is { } limit ? NativeRuleExpressionValue.Number(limit) : NativeRuleExpressionValue.Null),
            Pair("systemCode", systemCode is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(systemCode))
        ]));
        // Rows are tried in order; the first matching row supplies the speed class and its id is
        // recorded as the speed evidence.
        foreach (var row in speedRows)
        {
            var decision = Decide(row.When, context, bounded, row.Id, "speed", collector);
            if (decision.Refusal is not null)
            {
                collector.KeepDecisive(decision.Outcome);
                return new(null, Evidence(collector, null, null, null), decision.Refusal);
            }
            if (decision.Matches)
            {
                collector.KeepDecisive(decision.Outcome);
                return new(row.Result, Evidence(collector, null, null, row.Id), null);
            }
        }
        // No matching row is a refusal, not an empty answer.
        return new(null, Evidence(collector, null, null, null), "signal_policy_unevaluable");
    }
    /// <summary>
    /// Scores every applicable candidate by summing the values of its rank terms whose conditions
    /// hold, and picks the strictly highest total. Any refusal or overflow aborts the whole
    /// selection at once. Candidates are identified as "index:resultingAspectCode", for example
    /// "3:" plus the code for the fourth rule.
    /// </summary>
    NativeSignalProgressionSelection SelectProgression(IReadOnlyList<SignalProgressionRule> candidates,
        NativeRuleEvaluationBudget budget, NativeRuleExpressionContext expressionContext,
        OutcomeCollector outcomes)
    {
        SignalProgressionRule? winner = null;
        string? winnerIdentity = null;
        decimal? score = null;
        var tied = false;
        List<NativeSignalExpressionOutcome>? winningOutcomes = null;
        for (var index = 0; index < candidates.Count; index++)
        {
            // A null entry in the rule list aborts selection with ArgumentNullException.
            var candidate = candidates[index] ?? throw new ArgumentNullException(nameof(candidates));
            var identity = index.ToString(CultureInfo.InvariantCulture) + ":" + candidate.ResultingAspectCode;
            // Each candidate is exposed to expressions as an extra "candidate" root beside the
            // shared facts.
            var candidateContext = expressionContext.WithRoots([Pair("candidate", Candidate(candidate))]);
            // Kept apart from the shared collector so this candidate's outcomes are marked
            // decisive only if it ends up the sole winner.
            var candidateOutcomes = new List<NativeSignalExpressionOutcome>();
            var applies = Decide(applicableWhen, candidateContext, budget, identity, "applicability", outcomes);
            candidateOutcomes.Add(applies.Outcome);
            if (applies.Refusal is not null)
            {
                outcomes.KeepDecisive(applies.Outcome);
                return new(null, Evidence(outcomes, null, null, null), applies.Refusal);
            }
            if (!applies.Matches) continue;
            // A candidate whose rank-term conditions all fail still scores 0 and can win.
            decimal candidateScore = 0;
            foreach (var term in rankTerms)
            {
                var (when, whenRefusal, whenOutcome) = Decide(term.When, candidateContext, budget, identity + "/" + term.Id, "rank-when", outcomes);
                candidateOutcomes.Add(whenOutcome);
                if (whenRefusal is not null)
                {
                    outcomes.KeepDecisive(whenOutcome);
                    return new(null, Evidence(outcomes, null, null, null), whenRefusal);
                }
                if (!when) continue;
                var value = term.Value.EvaluateScalar(candidateContext, NativeRuleExpressionValueKind.Number, budget);
                var valueOutcome = outcomes.Add(identity + "/" + term.Id, "rank-value", value);
                candidateOutcomes.Add(valueOutcome);
                if (!IsNumber(value, out var amount, out var refusal))
                {
                    outcomes.KeepDecisive(valueOutcome);
                    return new(null, Evidence(outcomes, null, null, null), refusal);
                }
                try
                {
                    // Overflow of the running decimal sum becomes a refusal instead of an
                    // exception leaving the method.
                    candidateScore = checked(candidateScore + amount);
                }
                catch (OverflowException)
                {
                    outcomes.KeepDecisive(valueOutcome);
                    return new(null, Evidence(outcomes, null, null, null), "rule_expression_arithmetic_overflow");
                }
            }
            // A strictly higher score takes the lead and clears any tie, and an equal score marks
            // a tie with the current best. Scores 5, 7, 7 end tied with no winner, while 7, 7, 9
            // end with the third candidate as winner.
            if (score is null || candidateScore > score.Value)
            {
                winner = candidate;
                winnerIdentity = identity;
                score = candidateScore;
                tied = false;
                winningOutcomes = candidateOutcomes;
            }
            else if (candidateScore == score.Value)
            {
                tied = true;
                winningOutcomes = null;
            }
        }
        // Only an untied winner's outcomes are marked decisive, because a tie clears the list.
        if (winningOutcomes is not null) outcomes.KeepDecisive(winningOutcomes);
        // A tie or no applicable candidate yields no rule and no refusal, which Calculate reports
        // as no match.
        if (tied || winner is null) return new(null, Evidence(outcomes, null, null, null), null);
        return new(winner, Evidence(outcomes, null, winnerIdentity, null), null);
    }
    static (bool Matches, string? Refusal, NativeSignalExpressionOutcome Outcome) Decide(NativeRuleExpression expression,
        NativeRuleExpressionContext context, NativeRuleEvaluationBudget budget, string identity, string role,
        OutcomeCollector outcomes)
    {
        // Every evaluation is recorded in the collector before the decision is derived from it.
        var result = expression.EvaluateDecision(context, budget);
        var outcome = outcomes.Add(identity, role, result);
        // A failed evaluation or a non-Boolean value counts as a refusal, and its reason falls
        // back to "signal_policy_unevaluable" when none is given.
        return result.Status is not NativeRuleExpressionStatus.Success || result.Value.Kind is not NativeRuleExpressionValueKind.Boolean
            ? (false, result.Reason ?? "signal_policy_unevaluable", outcome)
            : (result.Value.BooleanValue, null, outcome);
    }
    /// <summary>
    /// Same rule as Decide but for numbers, used for rank-term values.
    /// </summary>
    static bool IsNumber(NativeRuleExpressionResult result, out decimal amount, out string refusal)
    {
        if (result.Status is NativeRuleExpressionStatus.Success && result.Value.Kind is NativeRuleExpressionValueKind.Number)
        {
            amount = result.Value.NumberValue;
            refusal = null!;
            return true;
        }
        amount = 0;
        refusal = result.Reason ?? "signal_policy_unevaluable";
        return false;
    }
    NativeSignalCalculationObserved Observed(SignalCalculationResult result, OutcomeCollector outcomes,
        string? checkId, string? progressionId, string? speedId)
    {
        return new(result, Evidence(outcomes, checkId, progressionId, speedId));
    }
    NativeSignalCalculationEvidence Evidence(OutcomeCollector outcomes, string? checkId,
        string? progressionId, string? speedId)
        => new(SourceKind, Id, Version, PolicySha256, SourceSha256, checkId, progressionId, speedId,
            outcomes.Excerpt, outcomes.Count, outcomes.Truncated, outcomes.Decisive);
    /// <summary>
    /// Reasons that do not already start with "signal_policy" are prefixed, so
    /// "rule_expression_arithmetic_overflow" becomes
    /// "signal_policy_unevaluable:rule_expression_arithmetic_overflow"; the stop always sets safety
    /// override.
    /// </summary>
    static SignalCalculationResult StopUnevaluable(string reason)
        => SignalCalculationResult.Stop(reason.StartsWith("signal_policy", StringComparison.Ordinal)
            ? reason : "signal_policy_unevaluable:" + reason, true);

    /// <summary>
    /// These field names are the fact names policy expressions and reason placeholders can refer
    /// to; absent text values become Null, not empty strings.
    /// </summary>
    static NativeRuleExpressionValue CalculationFacts(SignalingSystemDefinition? system, SignalCalculationContext context,
        string missingSystemCode)
    {
        return NativeRuleExpressionValue.Record([
            Pair("isSignalHeld", NativeRuleExpressionValue.Boolean(context.IsSignalHeld)),
            Pair("isBlockOccupied", NativeRuleExpressionValue.Boolean(context.IsBlockOccupied)),
            Pair("isRouteLocked", NativeRuleExpressionValue.Boolean(context.IsRouteLocked)),
            Pair("isDistantSignal", NativeRuleExpressionValue.Boolean(context.IsDistantSignal)),
            Pair("nextSignalAspectCode", TextOrNull(context.NextSignalAspectCode)),
            Pair("isDivergingRoute", NativeRuleExpressionValue.Boolean(context.IsDivergingRoute)),
            Pair("numberOfHeads", NativeRuleExpressionValue.Number(context.NumberOfHeads)),
            Pair("divergingSpeedClass", TextOrNull(context.DivergingSpeedClass)),
            Pair("hasSignalingSystem", NativeRuleExpressionValue.Boolean(system is not null)),
            Pair("missingSystemCode", NativeRuleExpressionValue.String(missingSystemCode)),
            Pair("systemCode", system is null ? TextOrNull(null) : NativeRuleExpressionValue.String(system.Code))
        ]);
    }
    /// <summary>
    /// A rule without a minimum head count exposes minimumHeads as Null rather than 0.
    /// </summary>
    static NativeRuleExpressionValue Candidate(SignalProgressionRule rule)
        => NativeRuleExpressionValue.Record([
            Pair("nextAspectCode", NativeRuleExpressionValue.String(rule.NextAspectCode)),
            Pair("isDivergingRoute", NativeRuleExpressionValue.Boolean(rule.IsDivergingRoute)),
            Pair("isDistantSignal", NativeRuleExpressionValue.Boolean(rule.IsDistantSignal)),
            Pair("divergingSpeedClass", TextOrNull(rule.DivergingSpeedClass)),
            Pair("minimumHeads", rule.MinNumberOfHeads is { } minimum ? NativeRuleExpressionValue.Number(minimum) : NativeRuleExpressionValue.Null),
            Pair("resultingAspectCode", NativeRuleExpressionValue.String(rule.ResultingAspectCode))
        ]);
    static NativeRuleExpressionValue TextOrNull(string? value)
        => value is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(value);
    static KeyValuePair<string, NativeRuleExpressionValue> Pair(string name, NativeRuleExpressionValue value) => KeyValuePair.Create(name, value);

    /// <summary>
    /// Replaces each "{name}" with the matching top-level fact, so "Held on {systemCode}" with
    /// systemCode "ABC" gives "Held on ABC". An unknown or empty name keeps the braces literally,
    /// and a '{' with no closing '}' copies the rest of the template unchanged.
    /// </summary>
    static string ExpandReason(string template, NativeRuleExpressionContext context)
    {
        var result = new StringBuilder(template.Length);
        for (var index = 0; index < template.Length; index++)
        {
            if (template[index] != '{') { result.Append(template[index]); continue; }
            var end = template.IndexOf('}', index + 1);
            if (end < 0) { result.Append(template.AsSpan(index)); break; }
            var path = template[(index + 1)..end];
            if (path.Length > 0 && context.Roots.Fields.TryGetValue(path, out var value)) result.Append(Scalar(value));
            else result.Append(template, index, end - index + 1);
            index = end;
        }
        return result.ToString();
    }
    /// <summary>
    /// Null and any other non-scalar value render as an empty string.
    /// </summary>
    static string Scalar(NativeRuleExpressionValue value) => value.Kind switch
    {
        NativeRuleExpressionValueKind.String => value.StringValue,
        NativeRuleExpressionValueKind.Number => value.NumberValue.ToString(CultureInfo.InvariantCulture),
        NativeRuleExpressionValueKind.Boolean => value.BooleanValue ? "true" : "false",
        _ => "",
    };
    static NativeRuleExpression CompileExpression(string text, string stage, string expected)
    {
        if (string.IsNullOrWhiteSpace(text)) throw Invalid("signal_policy_invalid");
        // The strict encoder makes text with unpaired surrogates throw during counting; the
        // 16384-byte cap applies to each expression separately.
        if (new UTF8Encoding(false, true).GetByteCount(text) > 16384) throw Invalid("signal_policy_limit");
        var compilation = NativeRuleExpression.Compile(text);
        if (!compilation.Success || compilation.Expression is null) throw Invalid("signal_policy_invalid");
        // After parsing, the expression is type-checked for the stage it belongs to and the kind
        // of value that stage expects.
        compilation.Expression.ValidateSignalPolicyType(stage, expected);
        return compilation.Expression;
    }
    static void RequireFields(JsonElement node, string[] fields)
    {
        // Names compare case-insensitively, so "id" and "ID" in one object count as a duplicate;
        // the final count check rejects any missing field.
        if (node.ValueKind != JsonValueKind.Object) throw Invalid("signal_policy_invalid");
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var property in node.EnumerateObject())
        {
            if (!seen.Add(property.Name)) throw Invalid("signal_policy_field_duplicate");
            if (!fields.Contains(property.Name, StringComparer.OrdinalIgnoreCase)) throw Invalid("signal_policy_field_unknown");
        }
        if (seen.Count != fields.Length) throw Invalid("signal_policy_invalid");
    }
    static string RequireToken(JsonElement row, string name)
    {
        var token = RuntimeDefinitionJson.Text(row, name, "", false);
        // Tokens must be 1 to 128 characters, not whitespace only, with no control characters.
        if (string.IsNullOrWhiteSpace(token) || token.Length > 128 || token.Any(char.IsControl)) throw Invalid("signal_policy_invalid");
        return token;
    }
    static string RequireReason(JsonElement row, string name)
    {
        var text = RuntimeDefinitionJson.Text(row, name, "", false);
        // Reasons may be 1 to 1024 characters; every brace must belong to a "{name}" pair naming a
        // base-check fact, compared case-insensitively, so a stray '}' or an unclosed '{' is
        // rejected.
        if (text.Length is <= 0 or > 1024 || text.Any(char.IsControl)) throw Invalid("signal_policy_invalid");
        var facts = NativeSignalPolicyVocabulary.Definition.Stages.Single(stage => stage.Stage == "baseChecks").Facts;
        for (var index = 0; index < text.Length; index++)
        {
            if (text[index] == '}') throw Invalid("signal_policy_reason_placeholder_invalid");
            if (text[index] != '{') continue;
            var end = text.IndexOf('}', index + 1);
            if (end < 0) throw Invalid("signal_policy_reason_placeholder_invalid");
            var path = text[(index + 1)..end];
            if (!facts.Any(fact => string.Equals(fact.Path, path, StringComparison.OrdinalIgnoreCase)))
                throw Invalid("signal_policy_reason_placeholder_invalid");
            index = end;
        }
        return text;
    }
    static string? OptionalResult(JsonElement row, string name)
    {
        var field = RuntimeDefinitionJson.Field(row, name);
        // The field must be present; an explicit null means no result, and any other value must be
        // a non-empty string of up to 128 characters.
        if (field.ValueKind == JsonValueKind.Undefined) throw Invalid("signal_policy_invalid");
        if (field.ValueKind == JsonValueKind.Null) return null;
        if (field.ValueKind != JsonValueKind.String) throw Invalid("signal_policy_invalid");
        var result = field.GetString();
        if (result is null || result.Length <= 0 || result.Length > 128 || result.Any(char.IsControl)) throw Invalid("signal_policy_invalid");
        return result;
    }
    static InvalidDataException Invalid(string reason, Exception? inner = null) => new(reason, inner);
    /// <summary>
    /// Records every expression evaluation of one call. The excerpt keeps the first MaximumOutcomes
    /// outcomes, while the decisive list keeps the most recent MaximumOutcomes and drops the oldest
    /// first.
    /// </summary>
    sealed class OutcomeCollector
    {
        readonly List<NativeSignalExpressionOutcome> excerpt = [];
        readonly List<NativeSignalExpressionOutcome> decisive = [];
        internal int Count { get; private set; }
        internal bool Truncated => Count > MaximumOutcomes;
        /// <summary>
        /// Each read copies the list into a new array, so later additions do not change an array
        /// already handed out.
        /// </summary>
        internal ImmutableArray<NativeSignalExpressionOutcome> Excerpt => ImmutableCollectionsMarshal.AsImmutableArray(excerpt.ToArray());
        internal ImmutableArray<NativeSignalExpressionOutcome> Decisive => ImmutableCollectionsMarshal.AsImmutableArray(decisive.ToArray());
        internal NativeSignalExpressionOutcome Add(string identity, string role, NativeRuleExpressionResult result)
        {
            var outcome = new NativeSignalExpressionOutcome(identity, role, result.Status,
                result.Value.Kind is NativeRuleExpressionValueKind.Boolean ? result.Value.BooleanValue : null,
                result.Value.Kind is NativeRuleExpressionValueKind.Number ? result.Value.NumberValue : null,
                result.Reason, result.Reads, result.Work);
            // Counts every outcome, including those past the excerpt cap, so Truncated can report
            // that the cap was hit.
            Count++;
            if (excerpt.Count < MaximumOutcomes) excerpt.Add(outcome);
            return outcome;
        }
        internal void KeepDecisive(NativeSignalExpressionOutcome outcome)
        {
            if (decisive.Count >= MaximumOutcomes) decisive.RemoveAt(0);
            decisive.Add(outcome);
        }
        internal void KeepDecisive(IReadOnlyList<NativeSignalExpressionOutcome> rows)
        {
            foreach (var row in rows) KeepDecisive(row);
        }
    }
    sealed record Check(string Id, NativeRuleExpression When, string ReasonTemplate, bool SafetyOverride);
    sealed record RankTerm(string Id, NativeRuleExpression When, NativeRuleExpression Value);
    sealed record SpeedRow(string Id, NativeRuleExpression When, string Result);
}
