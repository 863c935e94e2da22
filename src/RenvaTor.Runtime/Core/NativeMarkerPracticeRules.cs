/*
 * Compiles the marker/stop practice rules of an organization's layout capture, or only the product
 * defaults for a standalone layout, into per-rule parameter values and two rule evaluators: one
 * for the marker hook and one for the stop-contact search hook. The constructor validates the
 * capture, binds it with the product-default catalog and compiles every marker-practice rule. Any
 * failure leaves the instance refused, with Refusal and Kind set and no evaluators. Decide and
 * DecideSearch then evaluate a hook for one train at a UTC time, drop rules tied to another
 * schedule, rank the rest through MarkerPracticeResolver, and turn the winning rule's numeric
 * expressions into acts or a search distance. Refusals are returned in the outcome and written to
 * RuntimeTrace rather than thrown.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.IO;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>Adapts marker/stop practice values to the native operating-rule precedence.</summary>
sealed class NativeMarkerPracticeRules
{
    /// <summary>
    /// Refusal codes. CaptureRequired is the fallback whenever the instance is refused without a
    /// more specific reason. WorkLimit replaces the hook's own work_limit reason. FactsInvalid
    /// marks facts whose Valid flag is false. ValueUnresolved marks a chosen rule whose expression
    /// did not yield an in-range number.
    /// </summary>
    internal const string CaptureRequired = "marker_practice_capture_required";
    internal const string ActionUnsupported = "marker_practice_action_unsupported";
    internal const string WorkLimit = "marker_practice_work_limit";
    internal const string FactsInvalid = "marker_practice_facts_invalid";
    internal const string ValueUnresolved = "marker_practice_value_unresolved";

    /// <summary>
    /// Scope identity for every evaluation. For a standalone layout it is the product organization.
    /// When no layout id can be found it stays Guid.Empty, and the instance is refused.
    /// </summary>
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    /// <summary>
    /// Left null on every refused path, so Decide, DecideSearch and ReadsAlignment test it before
    /// use.
    /// </summary>
    private readonly NativeProductRuleSources sources;
    /// <summary>
    /// Binds the marker actions to the TrainReachedMarker trigger. Decide and the first Decision
    /// overload use it together with evaluator.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = BookHook("TrainReachedMarker");
    /// <summary>The dispatch trigger of <c>train.stopContactSearch</c>, distinct
    /// from <see cref="Hook"/>.</summary>
    internal static NativeOperatingRuleHook SearchHook { get; } = BookHook("TrainEnteredUnmeasuredBlock");

    /// <summary>
    /// Builds a hook whose action names are MarkerPracticeActions.Every with the leading "train."
    /// removed. Its row compiler runs the same Compile check as the constructor. Rows that pass
    /// bind an identity binding that hands the context through unchanged. An InvalidDataException
    /// becomes a refusal carrying the exception message.
    /// </summary>
    private static NativeOperatingRuleHook BookHook(string trigger) =>
        new("train.", trigger, MarkerPracticeActions.Every.Select(action => action["train.".Length..]),
            "marker_practice_", row =>
            {
                try
                {
                    Compile(row);
                    return NativeOperatingRuleParameterCompilation.Bound(new NativeOperatingRuleParameterBinding(
                        context => context));
                }
                catch (InvalidDataException failure)
                {
                    return NativeOperatingRuleParameterCompilation.Refuse(failure.Message);
                }
            });

    /// <summary>
    /// Keyed by source id and rule id, because the same rule id may appear in both the imported
    /// catalog and the product defaults. Decision looks up each evaluated row's compiled parameters
    /// here.
    /// </summary>
    private readonly FrozenDictionary<(string SourceId, Guid RuleId), NativeMarkerPracticeParameters> values;
    private readonly NativeOperatingRuleEvaluator evaluator;
    /// <summary>Evaluator for <c>train.stopContactSearch</c>; built only when every
    /// capture source's rows compiled, so the search can never read a narrower body
    /// set than the marker hook that follows it.</summary>
    private readonly NativeOperatingRuleEvaluator searchEvaluator;
    /// <summary>
    /// Ids of sources that contain at least one rule whose condition or parameters read the train's
    /// marker alignment. ReadsAlignment consults this set.
    /// </summary>
    private readonly HashSet<string> alignmentSources;
    /// <summary>
    /// Null only for a fully compiled instance. Kind is "refused", the capture validation's kind,
    /// or "product-default" when no validation ran.
    /// </summary>
    internal string Refusal { get; }
    internal string Kind { get; }

    /// <summary>Whether the selected product rules read the train's marker alignment at <paramref name="at"/>.</summary>
    internal bool ReadsAlignment(DateTimeOffset at)
    {
        // A refused instance reports false, because its sources were never assigned.
        if (sources is null) return false;
        // Source selection is per UTC calendar day, so the instant is reduced to its UTC date
        // first.
        DateOnly day = DateOnly.FromDateTime(at.UtcDateTime);
        return sources.Select(day).Any(selection => alignmentSources.Contains(selection.SourceId));
    }
    internal NativeMarkerPracticeRules(OrganizationRuntimeLayoutCapture capture)
        : this(capture, null)
    {
    }

    /// <summary>
    /// Exactly one of capture and standaloneLayout is expected. The public constructor passes a
    /// capture, and ProductDefaults passes only a layout id, which skips capture validation.
    /// </summary>
    private NativeMarkerPracticeRules(OrganizationRuntimeLayoutCapture? capture, Guid? standaloneLayout)
    {
        values = FrozenDictionary<(string, Guid), NativeMarkerPracticeParameters>.Empty;
        alignmentSources = new HashSet<string>(StringComparer.Ordinal);
        NativeOperatingRuleCaptureValidation? validation =
            standaloneLayout is null ? NativeOperatingRuleCaptureValidation.Classify(capture, "marker_practice_") : null;
        organizationId = capture?.OrganizationId ?? NativeMarkerPracticeDefaults.ProductOrganization;
        layoutId = capture?.Definition.LayoutId ?? standaloneLayout ?? Guid.Empty;
        Kind = validation?.Kind ?? "product-default";
        // Returning here leaves sources, values' compiled contents and both evaluators unset.
        // Decide and DecideSearch rely on that to refuse.
        if (validation?.Kind == "refused" || layoutId == Guid.Empty)
        {
            Refusal = validation?.Reason ?? CaptureRequired;
            Kind = "refused";
            return;
        }
        // Product defaults are always bound as a source named "product-marker-practice". The
        // validated capture catalog is added alongside them when present.
        NativeRulebookCatalog defaults = NativeMarkerPracticeDefaults.Compile(organizationId, layoutId);
        NativeProductRuleSources bound = NativeProductRuleSources.Bind(validation?.Catalog,
            new NativeOperatingRuleSource("product-marker-practice", defaults));
        string? sourceRefusal = bound.Refusal;
        if (sourceRefusal is not null)
        {
            Refusal = sourceRefusal;
            Kind = "refused";
            return;
        }
        var compiled = new Dictionary<(string, Guid), NativeMarkerPracticeParameters>();
        foreach (NativeOperatingRuleSource item in bound.Sources)
        {
            // Only rules the source includes and that belong to the marker-practice family, by
            // either action or trigger, are compiled. Other rules in the catalog are ignored here.
            foreach (NativeRule rule in item.Catalog.DeclaredRules.Where(
                         rule => item.Includes(rule) && (MarkerPracticeActions.Family(rule.ActionType) ||
                                                         MarkerPracticeActions.FamilyTrigger(rule.TriggerType))))
            {
                try
                {
                    // The value is stored before the condition check. This is harmless, because a
                    // refusal returns before the dictionary is ever published.
                    NativeMarkerPracticeParameters value = compiled[(item.Id, rule.Id)] = Compile(rule);
                    // This assignment replaces any earlier per-rule result, so each rule's refusal
                    // is judged on its own condition text and trigger.
                    sourceRefusal = AutomationAuthoringAdmission.MarkerPracticeConditionRefusal(
                        rule.ConditionExpressionText, rule.TriggerType);
                    if (NativeMarkerPracticeCapability.Reads(rule.ConditionExpressionText) ||
                        NativeMarkerPracticeCapability.Reads(value))
                    {
                        alignmentSources.Add(item.Id);
                    }
                }
                catch (InvalidDataException failure)
                {
                    sourceRefusal = failure.Message;
                }
                // The first failing rule refuses the whole instance. No evaluator is built, so
                // later rules are not checked.
                if (sourceRefusal is not null)
                {
                    Refusal = sourceRefusal;
                    Kind = "refused";
                    RuntimeTrace.Write($"marker practice rules refused: {RuntimeTrace.Bounded(rule.RuleNumber)} {sourceRefusal}");
                    return;
                }
            }
        }
        // Assigned only after every rule compiled. Both evaluators therefore see the same bound
        // sources.
        sources = bound;
        values = compiled.ToFrozenDictionary();
        evaluator = new NativeOperatingRuleEvaluator(Hook, bound.Sources);
        searchEvaluator = new NativeOperatingRuleEvaluator(SearchHook, bound.Sources);
    }

    /// <summary>
    /// Used when there is no organization capture. The instance runs on the product-default rules
    /// for the given layout alone.
    /// </summary>
    internal static NativeMarkerPracticeRules ProductDefaults(Guid layoutId) => new(null, layoutId);

    /// <summary>Final marker/stop decision for one train against its selected layout rules.</summary>
    internal NativeMarkerPracticeOutcome Decide(
        NativeMarkerPracticeFacts facts,
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // Only an offset of zero is accepted. For example, a time with a +01:00 offset throws even
        // when it denotes a valid instant.
        if (at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero) throw new ArgumentException("A UTC time is required.", nameof(at));
        if (Refusal is not null || sources is null || evaluator is null)
            return NativeMarkerPracticeOutcome.Refused(Refusal ?? CaptureRequired, null);
        if (!facts.Valid) return NativeMarkerPracticeOutcome.Refused(FactsInvalid, null);
        // A single budget object is shared by every action's rule evaluation and by every
        // expression in this call.
        budget ??= new NativeRuleEvaluationBudget(1_000_000);
        var day = DateOnly.FromDateTime(at.UtcDateTime);
        var scope = new NativeRuleScope(
            organizationId,
            layoutId,
            day,
            elementInstanceId: facts.BlockId);
        NativeRuleExpressionContext context = facts.ToContext(at);
        // Each expression is compiled again from text. Any non-success status or non-numeric
        // result becomes null, which the range checks below treat as unresolved.
        double? Value(string expression)
        {
            NativeRuleExpressionResult result = NativeMarkerPracticeParameterCompiler.Compile(expression)
                .EvaluateScalar(context, NativeRuleExpressionValueKind.Number, budget);
            return result.Status is NativeRuleExpressionStatus.Success &&
                   result.Value.Kind is NativeRuleExpressionValueKind.Number ? (double)result.Value.NumberValue : null;
        }
        var target = new NativeOperatingRuleTarget(facts.BlockId, scope, context, sources.Select(day));
        NativeMarkerRampAct? ramp = null;
        NativeMarkerBrakeToStandAct? brake = null;
        NativeMarkerStopAtAct? stopAt = null;
        var refusals = ImmutableArray.CreateBuilder<(string Action, string Reason, string? Detail)>();
        // Actions are decided independently. A refusal for one action does not stop the others.
        foreach (string action in MarkerPracticeActions.All)
        {
            MarkerPracticeDecision decision = Decision(action, facts, target, at, budget);
            string? failure = decision.Refusal;
            if (failure is not null)
                refusals.Add((action, failure, decision.Detail));
            else
            {
                NativeMarkerPracticeParameters? value = decision.Value;
                // A null value with no refusal means no rule decided this action, so no act and no
                // refusal are recorded.
                if (value is null) continue;
                string rule = decision.DecidedBy!.RuleNumber;
                string? limit = null;
                switch (value)
                {
                    case NativeMarkerRampParameters parameters:
                    {
                        double? directed = Value(parameters.StartMmExpression);
                        double? length = Value(parameters.LengthMmExpression);
                        double? targetKmh = Value(parameters.TargetKmhExpression);
                        double? compensation = Value(parameters.CompensationExpression);
                        // A target of zero is replaced by ZeroTargetKmh when one is set. For
                        // example, 0 with ZeroTargetKmh 15 becomes 15. Without it, 0 fails the
                        // check below.
                        if (targetKmh is 0 && parameters.ZeroTargetKmh is { } zero) targetKmh = (double)zero;
                        // The pattern tests fail for null and for NaN. Negative start or length,
                        // and a target that is not positive, also refuse with ValueUnresolved.
                        if (directed is not >= 0 || length is not >= 0 || targetKmh is not > 0 || compensation is not { })
                        { limit = ValueUnresolved; break; }
                        ramp = new NativeMarkerRampAct(
                            directed.Value,
                            length.Value,
                            targetKmh.Value,
                            Math.Max(0, compensation.Value),
                            parameters.ImproveCompensation,
                            TimeSpan.FromMilliseconds((double)parameters.CommandCadenceMs),
                            rule);
                        break;
                    }
                    case NativeMarkerBrakeToStandParameters parameters:
                    {
                        double? origin = Value(parameters.FromMmExpression);
                        if (origin is not >= 0)
                        { limit = ValueUnresolved; break; }
                        brake = new NativeMarkerBrakeToStandAct(origin.Value, parameters.Note, rule);
                        break;
                    }
                    case NativeMarkerStopAtParameters parameters:
                    {
                        double? position = Value(parameters.AtMmExpression);
                        if (position is not >= 0)
                        { limit = ValueUnresolved; break; }
                        stopAt = new NativeMarkerStopAtAct(position.Value, rule);
                        break;
                    }
                }
                // The rule number of the deciding rule is kept as the refusal detail, so the trace
                // shows which rule produced the bad value.
                if (limit is not null)
                    refusals.Add((action, limit, rule));
            }
        }
        // Refusals are traced only after all actions were decided. The detail passes through
        // RuntimeTrace.Bounded.
        foreach ((string action, string reason, string? detail) in refusals)
            RuntimeTrace.Write($"marker practice {action} refused for block {facts.BlockId:D}: {reason}" +
                               (detail is null ? "" : " " + RuntimeTrace.Bounded(detail)));
        return new NativeMarkerPracticeOutcome(ramp, brake, stopAt, refusals.ToImmutable());
    }

    /// <summary>Final <c>train.stopContactSearch</c> wavefront span for one train
    /// confirmed through an unmeasured exit block against its selected layout rules.
    /// A refused resolution yields no span.</summary>
    internal NativeMarkerSearchOutcome DecideSearch(
        NativeMarkerSearchFacts facts,
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero) throw new ArgumentException("A UTC time is required.", nameof(at));
        if (Refusal is not null || sources is null || searchEvaluator is null)
            return new NativeMarkerSearchOutcome(null, null, Refusal ?? CaptureRequired);
        if (!facts.Valid) return new NativeMarkerSearchOutcome(null, null, FactsInvalid);
        budget ??= new NativeRuleEvaluationBudget(1_000_000);
        var day = DateOnly.FromDateTime(at.UtcDateTime);
        var scope = new NativeRuleScope(
            organizationId,
            layoutId,
            day,
            elementInstanceId: facts.BlockId);
        NativeRuleExpressionContext context = facts.ToContext(at);
        // The target carries the sources selected for the UTC day of at, as in Decide.
        var target = new NativeOperatingRuleTarget(facts.BlockId, scope, context, sources.Select(day));
        MarkerPracticeDecision decision = Decision(SearchHook, searchEvaluator,
            "train.stopContactSearch", facts.ScheduleId, target, at, budget);
        string? failure = decision.Refusal;
        double? distance = null;
        // If no rule decided the search, distance and failure both stay null and nothing is
        // traced.
        if (failure is null && decision.Value is NativeMarkerStopContactSearchParameters parameters)
        {
            NativeRuleExpressionResult result = NativeMarkerPracticeParameterCompiler
                .Compile(parameters.SearchMmExpression, "TrainEnteredUnmeasuredBlock")
                .EvaluateScalar(context, NativeRuleExpressionValueKind.Number, budget);
            // Only a distance in the range 0 < d ≤ 1,000,000,000,000 is accepted. For example, 0
            // or a negative result gives ValueUnresolved, and 250 gives a distance of 250.
            if (result.Status is NativeRuleExpressionStatus.Success &&
                result.Value.Kind is NativeRuleExpressionValueKind.Number &&
                result.Value.NumberValue is > 0 and <= 1_000_000_000_000)
                distance = (double)result.Value.NumberValue;
            else
                failure = ValueUnresolved;
        }
        if (failure is not null)
            RuntimeTrace.Write($"marker practice {"train.stopContactSearch"} refused for block " +
                               $"{facts.BlockId:D}: {failure}" +
                               (decision.Detail is null ? "" : " " + RuntimeTrace.Bounded(decision.Detail)));
        // The deciding rule number is returned even when its distance failed to resolve.
        return new NativeMarkerSearchOutcome(distance, decision.DecidedBy?.RuleNumber, failure);
    }

    private MarkerPracticeDecision Decision(string action, NativeMarkerPracticeFacts facts,
        NativeOperatingRuleTarget target, DateTimeOffset at, NativeRuleEvaluationBudget budget) =>
        Decision(Hook, evaluator, action, facts.ScheduleId, target, at, budget);

    private MarkerPracticeDecision Decision(NativeOperatingRuleHook hook,
        NativeOperatingRuleEvaluator hookEvaluator, string action, Guid? scheduleId,
        NativeOperatingRuleTarget target, DateTimeOffset at,
        NativeRuleEvaluationBudget budget)
    {
        // The evaluator receives the action without its "train." prefix, matching how the hook
        // registered its actions.
        NativeOperatingRuleOutcomes outcomes = hookEvaluator.EvaluateOutcomes(new NativeOperatingRuleInvocation(
            hook.TriggerType, action["train.".Length..], at, [target]), budget);
        string? targetRefusal = outcomes.Decision.Reason;
        // These four reasons concern the whole evaluation rather than any single rule, so they end
        // the decision before candidates are ranked. Only work_limit is renamed, to WorkLimit.
        if (targetRefusal == hook.Reason("work_limit") || targetRefusal == hook.Reason("evidence_limit") ||
            targetRefusal == hook.Reason("scope_changed") || targetRefusal == hook.Reason("context_invalid"))
            return new MarkerPracticeDecision(action, null, null,
                targetRefusal == hook.Reason("work_limit") ? WorkLimit : targetRefusal!, null!);
        var candidates = new List<MarkerPracticeCandidate>();
        foreach (NativeOperatingRuleOutcome row in outcomes.Rules)
        {
            NativeRule rule = row.Row;
            // A rule tied to a schedule applies only to a train on that same schedule, and never
            // when the facts carry no schedule. Rules without a schedule apply to every train.
            if (rule.ScheduleId is { } ruleScheduleId && ruleScheduleId != scheduleId) continue;
            // The tier reflects precedence: schedule-specific rules first, then rules from the
            // "imported" source, and every other source as product default.
            candidates.Add(new MarkerPracticeCandidate(
                rule.ScheduleId is not null ? SchedulePolicyTier.ScheduleSpecific :
                    row.SourceId == "imported" ? SchedulePolicyTier.ImportedShared : SchedulePolicyTier.ProductDefault,
                rule.Id, rule.RuleNumber, rule.Name, rule.Priority,
                values[(row.SourceId, rule.Id)], row.Value, row.Reason));
        }
        return MarkerPracticeResolver.Decide(action, candidates);
    }

    /// <summary>
    /// Any InvalidDataException raised by these checks or by Read is turned into a refusal by both
    /// callers. The constructor refuses the instance, and the hook refuses the row.
    /// </summary>
    private static NativeMarkerPracticeParameters Compile(NativeRule row)
    {
        if (!MarkerPracticeActions.Hook(row.TriggerType, row.ActionType))
            throw new InvalidDataException(ActionUnsupported);
        // Rules that carry an AppliesToJson are rejected outright.
        if (!string.IsNullOrEmpty(row.AppliesToJson))
            throw new InvalidDataException("marker_practice_parameters_unsupported");
        return NativeMarkerPracticeParameterCompiler.Read(row.TriggerType, row.ActionType, row.ActionParamsJson);
    }
}
