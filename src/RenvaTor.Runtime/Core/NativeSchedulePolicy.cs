/*
 * Turns a schedule run's authored facts into schedule policy decisions. NativeSchedulePolicyRules
 * compiles the rules of a capture's catalog, together with the product defaults, once at
 * construction. Any failing rule refuses the whole instance, and every later decision then carries
 * that refusal. Resolve and RouteClassOrder build an expression context from
 * NativeSchedulePolicyFacts and evaluate the compiled rules under the "BeforeScheduleRun" hook.
 * They merge the matching rule outcomes with values stated on the schedule, and
 * SchedulePolicyResolver picks the winner. NativeSchedulePolicyResolution then exposes the three
 * per-run decisions as typed parameters.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>The authored facts a schedule decision is made about.</summary>
internal sealed record NativeSchedulePolicyFacts(Guid? ScheduleId, string? ScheduleType,
    Guid TrainId, NativeTrainType TrainType, Guid StartBlockId, string? StartTrackClass)
{
    /// <summary>
    /// Builds the record that rule conditions read, with run, schedule, train and start fields.
    /// run.kind is "runTo" when no schedule id is present, otherwise "schedule". Guids are written
    /// in "D" form, and absent optional strings become expression nulls rather than empty strings.
    /// </summary>
    internal NativeRuleExpressionContext ToContext(DateTimeOffset at) => NativeRuleExpressionContext.Create(
        NativeRuleExpressionValue.Record(
            new KeyValuePair<string, NativeRuleExpressionValue>("run", NativeRuleExpressionValue.Record(
                new KeyValuePair<string, NativeRuleExpressionValue>("kind", NativeRuleExpressionValue.String(ScheduleId is null ? "runTo" : "schedule")))),
            new KeyValuePair<string, NativeRuleExpressionValue>("schedule",
                NativeRuleExpressionValue.Record(new KeyValuePair<string, NativeRuleExpressionValue>("id", ScheduleId is { } id ? Opt(id.ToString("D")) : NativeRuleExpressionValue.Null),
                                                 new KeyValuePair<string, NativeRuleExpressionValue>("type", Opt(ScheduleType)))),
            new KeyValuePair<string, NativeRuleExpressionValue>("train", NativeRuleExpressionValue.Record(
                new KeyValuePair<string, NativeRuleExpressionValue>("id", NativeRuleExpressionValue.String(TrainId.ToString("D"))),
                new KeyValuePair<string, NativeRuleExpressionValue>("type", NativeRuleExpressionValue.String(TrainType.ToString())))),
            new KeyValuePair<string, NativeRuleExpressionValue>("start", NativeRuleExpressionValue.Record(
                new KeyValuePair<string, NativeRuleExpressionValue>("blockId", NativeRuleExpressionValue.String(StartBlockId.ToString("D"))),
                new KeyValuePair<string, NativeRuleExpressionValue>("trackClass", Opt(StartTrackClass))))), at);

    /// <summary>
    /// The start track class is the resource class that the layout's block designations give the
    /// start block. A null schedule leaves both the schedule id and type null.
    /// </summary>
    internal static NativeSchedulePolicyFacts For(LayoutRuntimeDefinition definition, AuthoredScheduleDefinition? schedule,
        Guid trainId, NativeTrainType trainType, Guid startBlockId)
        => new(schedule?.Id, schedule?.Type, trainId, trainType, startBlockId,
            BlockDesignations.For(definition).ResourceClass(startBlockId).Value);
    internal static NativeRuleExpressionValue Opt(string? value) => value is null ? NativeRuleExpressionValue.Null : NativeRuleExpressionValue.String(value);
}

/// <summary>The schedule family's resolved decisions; absent only by a refusal stated below.</summary>
internal sealed record NativeSchedulePolicyResolution(ImmutableArray<SchedulePolicyDecision> Decisions,
    string? Refusal, string? Detail)
{
    /// <summary>
    /// Each of these three accessors throws "schedule_policy_undecided" on a refused resolution, or
    /// when the decided value is not of the expected parameter type.
    /// </summary>
    internal NativeScheduleLookAheadParameters LookAhead => Value<NativeScheduleLookAheadParameters>("schedule.lookAhead");
    internal NativeScheduleStartReservationParameters StartReservation => Value<NativeScheduleStartReservationParameters>("schedule.startReservation");
    internal NativeScheduleReleaseParameters Release => Value<NativeScheduleReleaseParameters>("schedule.release");
    /// <summary>
    /// Single throws when no row, or more than one row, carries the action. Resolve adds exactly
    /// one row per action.
    /// </summary>
    internal SchedulePolicyDecision Decision(string action) => Decisions.Single(row => row.Action == action);

    private T Value<T>(string action) where T : NativeSchedulePolicyParameters => Refusal is null && Decision(action).Value is T value ? value :
        throw new InvalidOperationException("schedule_policy_undecided");

    /// <summary>
    /// A refused resolution carries no decisions, so any typed accessor on it throws.
    /// </summary>
    internal static NativeSchedulePolicyResolution Refused(string reason, string? detail = null) =>
        new([], reason, detail);
}

/// <summary>
/// Compiles the schedule policy rules of a capture, or the product defaults alone,
/// and decides each schedule action for a run through them.
/// </summary>
internal sealed class NativeSchedulePolicyRules
{
    internal const string CaptureRequired = "schedule_policy_capture_required";
    internal const string ActionUnsupported = "schedule_policy_action_unsupported";
    internal const string WorkLimit = "schedule_policy_work_limit";
    internal const string StatedRuleNumber = "schedule";
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    private readonly NativeProductRuleSources? sources;
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly FrozenDictionary<(string Source, Guid Rule), NativeSchedulePolicyParameters> values = FrozenDictionary<(string Source, Guid Rule), NativeSchedulePolicyParameters>.Empty;
    internal string? Refusal { get; }
    internal string Kind { get; }

    internal NativeSchedulePolicyRules(OrganizationRuntimeLayoutCapture? capture)
        : this(capture, null) { }

    /// <summary>
    /// Rules bound to the product defaults alone, for a layout without a capture.
    /// </summary>
    internal static NativeSchedulePolicyRules ProductDefaults(Guid layoutId) =>
        new(null, layoutId);

    /// <summary>
    /// A null standaloneLayout means a capture-driven instance, so the capture is classified.
    /// ProductDefaults passes a layout id and skips classification, which makes the kind
    /// "product-default".
    /// </summary>
    private NativeSchedulePolicyRules(OrganizationRuntimeLayoutCapture? capture, Guid? standaloneLayout)
    {
        NativeOperatingRuleCaptureValidation? absence = standaloneLayout is null
            ? NativeOperatingRuleCaptureValidation.Classify(capture, "schedule_policy_") : null;
        organizationId = capture?.OrganizationId ?? NativeSchedulePolicyDefaults.ProductOrganization;
        layoutId = capture?.Definition.LayoutId ?? standaloneLayout ?? Guid.Empty;
        Kind = absence?.Kind ?? "product-default";
        // A missing layout id refuses the instance with the classification's reason, falling back
        // to CaptureRequired. In that case sources and evaluator stay null, so Decide returns the
        // refusal for every action.
        if (absence?.Kind == "refused" || layoutId == Guid.Empty) { Refusal = absence?.Reason ?? CaptureRequired; Kind = "refused"; return; }

        NativeRulebookCatalog defaults = NativeSchedulePolicyDefaults.Compile(organizationId, layoutId);
        // The capture's catalog, when there is one, is bound alongside the product defaults. Each
        // source keeps its own id, and that id keys the compiled values below.
        NativeProductRuleSources bound = NativeProductRuleSources.Bind(absence?.Catalog,
            new NativeOperatingRuleSource("product-schedule-policy", defaults, null, null));
        if (bound.Refusal is { } ruleSourcesRefusal) { Refusal = ruleSourcesRefusal; Kind = "refused"; return; }
        // This set holds the schedule ids the package carries. It is used only to trace rules
        // scoped to a schedule outside it; such rules are kept.
        var liveSchedules = capture?.Definition.AuthoredSchedules.Schedules.Select(row => row.Id).ToHashSet() ?? [];
        var loaded = new Dictionary<(string Source, Guid Rule), NativeSchedulePolicyParameters>();
        foreach (NativeOperatingRuleSource item in bound.Sources)
        {
            // Only included rules are loaded: those whose action is in the schedule family, or
            // that fire on the hook's trigger.
            foreach (NativeRule row in item.Catalog.DeclaredRules.Where(rule => item.Includes(rule) && (SchedulePolicyActions.Family(rule.ActionType) || rule.TriggerType == Hook.TriggerType)))
            {
                string? refusal;
                try
                {
                    // Parameters are stored before the condition is checked. A later refusal
                    // returns before values is assigned, so this partial map is discarded.
                    loaded[(item.Id, row.Id)] = Compile(row);
                    NativeRuleExpressionCompilation compiledCondition = NativeRuleExpression.Compile(row.ConditionExpressionText);
                    refusal = compiledCondition.Expression is { } condition ? condition.SchedulePolicyRefusal() : "schedule_policy_condition_unsupported";
                    if (refusal is null && row.ScheduleId is { } owner && !liveSchedules.Contains(owner))
                        RuntimeTrace.Write($"schedule policy rule {RuntimeTrace.Bounded(row.RuleNumber)} is scoped to schedule {owner:D}, which this package does not carry; it applies to no run");
                }
                catch (InvalidDataException exception) { refusal = exception.Message; }
                // The first refusing rule refuses the whole instance. No rule from any source is
                // used after that.
                if (refusal is not null)
                {
                    Refusal = refusal; Kind = "refused";
                    RuntimeTrace.Write($"schedule policy rules refused: {RuntimeTrace.Bounded(row.RuleNumber)} {refusal}"); return;
                }
            }
        }
        // These three fields are assigned only when every rule compiled. Decide relies on that to
        // tell a usable instance from a refused one.
        sources = bound;
        values = loaded.ToFrozenDictionary();
        evaluator = new(Hook, bound.Sources);
    }


    /// <summary>
    /// Decides look-ahead, start reservation and release in that fixed order. The first refused
    /// action returns at once with its reason and detail, and the decisions made before it are
    /// dropped.
    /// </summary>
    internal NativeSchedulePolicyResolution Resolve(AuthoredScheduleDefinition schedule,
        NativeSchedulePolicyFacts facts, DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(schedule, StatedRuleNumber);
        ArgumentNullException.ThrowIfNull(facts);
        // Stated candidates in Decide use facts.ScheduleId as their rule id. This check ties it to
        // the schedule whose stated policy is passed.
        if (facts.ScheduleId != schedule.Id) throw new ArgumentException("The facts are another schedule's.", nameof(facts));
        var builder = ImmutableArray.CreateBuilder<SchedulePolicyDecision>();
        foreach (string action in new[] { "schedule.lookAhead", "schedule.startReservation", "schedule.release" })
        {
            SchedulePolicyDecision decision = Decide(action, facts, at, schedule.StatedPolicy, budget);
            if (decision.Refusal is { } refusal) return NativeSchedulePolicyResolution.Refused(refusal, decision.Detail);
            builder.Add(decision);
        }
        return new(builder.ToImmutable(), null, null);
    }

    /// <summary>
    /// Decides the route class order through the same rules; the schedule states
    /// nothing for this action.
    /// </summary>
    internal SchedulePolicyDecision RouteClassOrder(NativeSchedulePolicyFacts facts, DateTimeOffset at, NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        // An empty stated list means only rule outcomes compete, so the stated-candidate loop in
        // Decide never dereferences ScheduleId.
        return Decide("schedule.routeClassOrder", facts, at, [], budget);
    }

    private SchedulePolicyDecision Decide(string action, NativeSchedulePolicyFacts facts, DateTimeOffset at,
        ImmutableArray<NativeSchedulePolicyParameters> stated, NativeRuleEvaluationBudget? budget)
    {
        // A refused or unbound instance answers every action with a refusal, and no value.
        if (Refusal is not null || sources is null || evaluator is null) return new(action, null, null, Refusal ?? CaptureRequired, null);
        // Only a UTC offset is accepted, because the accounting date below is taken from the UTC
        // date. An evening time with a negative offset would otherwise fall on a different day.
        if (at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero) throw new ArgumentException("A UTC time is required.", nameof(at));
        DateOnly accounting = DateOnly.FromDateTime(at.UtcDateTime);
        var scope = new NativeRuleScope(
            organizationId, layoutId, accounting,
            null, null, null, null, facts.StartBlockId,
            facts.StartTrackClass is null ? [] : [facts.StartTrackClass]);
        var target = new NativeOperatingRuleTarget(
            facts.StartBlockId, scope, facts.ToContext(at),
            sources.Select(accounting), null);
        // The hook action drops the "schedule." prefix, so "schedule.release" is evaluated as
        // "release".
        NativeOperatingRuleOutcomes ordering = evaluator.EvaluateOutcomes(
            new(Hook.TriggerType, action["schedule.".Length..], at, [target]), budget);
        // Only these four rejections stop the decision, and the work limit is reported as
        // WorkLimit. Any other rejection still leaves the rule outcomes to be ranked.
        if (ordering.Decision.Reason is { } rejected &&
            (rejected == Hook.Reason("work_limit") || rejected == Hook.Reason("evidence_limit") ||
            rejected == Hook.Reason("scope_changed") || rejected == Hook.Reason("context_invalid")))
            return new(action, null, null, rejected == Hook.Reason("work_limit") ? WorkLimit : rejected, null);
        var candidates = new List<SchedulePolicyCandidate>();
        foreach (NativeSchedulePolicyParameters candidate in stated.Where(item => item.Action == action))
            candidates.Add(new(SchedulePolicyTier.StatedOnSchedule, facts.ScheduleId!.Value, StatedRuleNumber, "Stated on the schedule", 0, candidate, true, null));
        foreach (NativeOperatingRuleOutcome outcome in ordering.Rules)
        {
            NativeRule row = outcome.Row;
            // A rule scoped to another schedule is skipped here. Unscoped rules apply to every
            // run.
            if (row.ScheduleId is { } scheduleId && scheduleId != facts.ScheduleId) continue;
            // Scoped rules share the stated tier. Unscoped rules rank as Imported when they come
            // from the "imported" source, otherwise as LayoutDefault.
            SchedulePolicyTier tier = row.ScheduleId is not null ? SchedulePolicyTier.StatedOnSchedule
                : outcome.SourceId == "imported" ? SchedulePolicyTier.Imported : SchedulePolicyTier.LayoutDefault;
            candidates.Add(new(tier, row.Id, row.RuleNumber, row.Name, row.Priority,
                values[(outcome.SourceId, row.Id)], outcome.Value, outcome.Reason));
        }
        return SchedulePolicyResolver.Decide(action, candidates);
    }

    private static NativeSchedulePolicyParameters Compile(NativeRule row)
    {
        // Rejects rules whose trigger and action are not a supported hook pair, and rules with an
        // applies-to payload. Both surface as the exception message, which the constructor and
        // Hook turn into a refusal.
        if (!SchedulePolicyActions.Hook(row.TriggerType, row.ActionType)) throw new InvalidDataException(ActionUnsupported);
        if (!string.IsNullOrEmpty(row.AppliesToJson)) throw new InvalidDataException("schedule_policy_parameters_unsupported");
        return NativeSchedulePolicyParameterCompiler.Read(row.TriggerType, row.ActionType, row.ActionParamsJson);
    }

    /// <summary>
    /// The hook's parameter compiler reuses Compile only to validate a rule. It binds an identity
    /// function, since the typed values come from the constructor's map.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new("schedule.", "BeforeScheduleRun",
        SchedulePolicyActions.All.Select(action => action["schedule.".Length..]), "schedule_policy_", row =>
        {
            try { Compile(row); return NativeOperatingRuleParameterCompilation.Bound(new(context => context)); }
            catch (InvalidDataException exception) { return NativeOperatingRuleParameterCompilation.Refuse(exception.Message); }
        });
}
