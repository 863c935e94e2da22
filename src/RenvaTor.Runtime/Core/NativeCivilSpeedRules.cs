/*
 * Decides civil speed limits for admission and block-occupancy events by running captured or
 * product-default rule sources through one of two rule-hook evaluators. The constructor classifies
 * the capture, binds the sources and indexes declared rules and rulebooks by (source id, rule id).
 * If any step fails, it stores a refusal instead of throwing. Each evaluation turns every matched
 * rule into an action carrying a compiled speed limit, and the decision's limit is the smallest of
 * those actions.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeCivilSpeedRules
{
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    private readonly NativeProductRuleSources sources;
    private readonly NativeOperatingRuleEvaluator admission;
    private readonly NativeOperatingRuleEvaluator occupancy;
    private readonly FrozenDictionary<(string SourceId, Guid RuleId), NativeRule> rows;
    private readonly FrozenDictionary<(string SourceId, Guid RuleId), NativeRulebook> books;
    private readonly string? refusal;
    /// <summary>
    /// The parameter compiler runs CompileParameters only to validate a row and binds a
    /// context-passing identity. An InvalidDataException becomes a refusal carrying the exception
    /// message, so bad rows are rejected when the evaluator is built.
    /// </summary>
    private static NativeOperatingRuleHook Hook(string prefix, string trigger, string action) =>
        new(prefix, trigger, [action], "civil_speed_rule_", row =>
        {
            try
            {
                _ = CompileParameters(row); return NativeOperatingRuleParameterCompilation.Bound(
                    new NativeOperatingRuleParameterBinding(context => context));
            }
            catch (InvalidDataException exception)
            {
                return NativeOperatingRuleParameterCompilation.Refuse(exception.Message);
            }
        }, true, false);

    internal static NativeOperatingRuleHook AdmissionHook { get; } =
        Hook("civil.", "BeforeCivilSpeedAdmission", "limitSpeedMph");
    internal static NativeOperatingRuleHook OccupancyHook { get; } =
        Hook("Enforce", "BlockOccupancyChanged", "SpeedLimit");
    internal NativeTrainMovementSourceProvenance Provenance { get; }

    internal NativeCivilSpeedRules(OrganizationRuntimeLayoutCapture capture) : this(capture, null) { }
    private NativeCivilSpeedRules(OrganizationRuntimeLayoutCapture? capture, Guid? standaloneLayout)
    {
        // Classification happens only for a capture; on the standalone path classified stays null,
        // so provenance reads "product-default" with revision 0.
        var classified = standaloneLayout is null ? NativeOperatingRuleCaptureValidation.Classify(capture!, "civil_speed_rule_") : null;
        organizationId = capture?.OrganizationId ?? NativeCivilSpeedDefaults.ProductOrganization;
        layoutId = capture?.Definition.LayoutId ?? standaloneLayout ?? Guid.Empty;
        // Both indexes start empty so refused instances still hold non-null dictionaries; sources
        // and the two evaluators stay unset on those paths.
        rows = FrozenDictionary<(string, Guid), NativeRule>.Empty;
        books = FrozenDictionary<(string, Guid), NativeRulebook>.Empty;
        Provenance = new(classified?.Kind ?? "product-default", classified?.CatalogRevision ?? 0, classified?.Catalog?.SourceSha256, classified?.Catalog?.SourceSha256);
        if (classified?.Kind == "refused") { refusal = classified.Reason ?? "civil_speed_rule_capture_required"; return; }
        // ProductDefaults with Guid.Empty lands here and refuses.
        if (layoutId == Guid.Empty) { refusal = "civil_speed_rule_capture_required"; return; }
        var defaults = NativeCivilSpeedDefaults.Compile(organizationId, layoutId);
        // The captured catalog, when present, is bound alongside the "product-civil-speed" default
        // source built for this organization and layout.
        sources = NativeProductRuleSources.Bind(classified?.Catalog, new("product-civil-speed", defaults, null, null));
        refusal = sources.Refusal;
        if (refusal is not null) return;
        // The selected digest prefers the captured catalog's hash and falls back to the compiled
        // defaults' hash.
        Provenance = Provenance with { SelectedCatalogDigest = classified?.Catalog?.SourceSha256 ?? defaults.SourceSha256 };
        // ToFrozenDictionary throws on a repeated (source id, rule id) key, so duplicate rule ids
        // within one source fail construction.
        rows = sources.Sources.SelectMany(item => item.Catalog.DeclaredRules.Select(row => (item.Id, row)))
            .ToFrozenDictionary(item => (item.Id, item.row.Id), item => item.row);
        books = sources.Sources.SelectMany(item => item.Catalog.Rulebooks.Select(row => (item.Id, row)))
            .ToFrozenDictionary(item => (item.Id, item.row.Id), item => item.row);
        // Both evaluators share the same bound sources and differ only in hook.
        admission = new(AdmissionHook, sources.Sources);
        occupancy = new(OccupancyHook, sources.Sources);
    }

    internal static NativeCivilSpeedRules ProductDefaults(Guid layoutId) => new(null, layoutId);

    internal NativeCivilSpeedDecision EvaluateAdmission(
        NativeCivilSpeedAdmissionFacts facts, DateTimeOffset at,
        NativeRuleScope? scope = null, NativeRuleEvaluationBudget? budget = null) =>
        Evaluate(AdmissionHook, facts.ElementId, facts.Refusal(), () => facts.ToContext(at),
            facts.AuthoredMaximumSpeedMph, at, scope, budget, facts, null);

    internal NativeCivilSpeedDecision EvaluateOccupancy(
        NativeCivilOccupancyFacts facts, DateTimeOffset at,
        NativeRuleScope? scope = null, NativeRuleEvaluationBudget? budget = null) =>
        Evaluate(OccupancyHook, facts.BlockId, facts.Refusal(), () => facts.ToContext(at),
            facts.BlockSpeedLimitMph, at, scope, budget, null, facts);

    private NativeCivilSpeedDecision Evaluate(
        NativeOperatingRuleHook hook, Guid target, string? factRefusal,
        Func<NativeRuleExpressionContext> context, decimal? suppliedLimit,
        DateTimeOffset at, NativeRuleScope? scope, NativeRuleEvaluationBudget? budget,
        NativeCivilSpeedAdmissionFacts? admissionFacts, NativeCivilOccupancyFacts? occupancyFacts)
    {
        // Without a caller budget each call gets 1,000,000 units; start lets the decision report
        // only the work this call consumed.
        budget ??= new(1_000_000);
        int start = budget.Used;
        // A construction refusal takes precedence over a refusal reported by the facts.
        if (refusal is not null || factRefusal is not null) return Decision(null, refusal ?? factRefusal, null);
        // Only offset-zero times are accepted, so the same instant written with a +01:00 offset is
        // refused rather than converted.
        if (at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero)
            return Decision(null, "civil_speed_rule_time_invalid", null);
        var operatingDate = DateOnly.FromDateTime(at.UtcDateTime);
        // A caller-supplied scope must match organization, layout and UTC operating date; its
        // element id, when set, must equal the target.
        scope ??= new(organizationId, layoutId, operatingDate, elementInstanceId: target);
        if (scope.OrganizationId != organizationId || scope.LayoutId != layoutId ||
            scope.OperatingDate != operatingDate || scope.ElementInstanceId is Guid changed && changed != target)
            return Decision(null, "civil_speed_rule_scope_changed", null);
        if (sources is null || admission is null || occupancy is null) return Decision(null, "civil_speed_rule_capture_required", null);
        // Admission uses the date's selected sources, while occupancy takes at most the single
        // additional source, or none.
        var selected = hook == AdmissionHook
            ? sources.Select(operatingDate)
            : sources.SelectAdditional(operatingDate, null) is {} bridge ? [bridge] : [];
        var invocation = new NativeOperatingRuleInvocation(hook.TriggerType,
            hook == AdmissionHook ? "limitSpeedMph" : "SpeedLimit", at,
            [new NativeOperatingRuleTarget(target, scope, context(), selected, null)]);
        var evaluated = (hook == AdmissionHook ? admission : occupancy).EvaluateEffects(invocation, budget);
        // A false or null match returns the evaluator's reason and evidence unchanged, with no
        // actions.
        if (evaluated.Matched is not true) return Decision(evaluated.Matched, evaluated.Reason, evaluated);
        var actions = ImmutableArray.CreateBuilder<NativeCivilSpeedAction>();
        // Only evidence whose value is true yields an action, and each one charges one budget unit
        // before any work.
        foreach (var matched in evaluated.Evidence.Where(row => row.Value is true))
        {
            if (!budget.Charge(1)) return Decision(null, "civil_speed_rule_work_limit", evaluated);
            // Every matched evidence row must resolve to a declared rule of the same source,
            // otherwise the whole decision is refused.
            if (!rows.TryGetValue((matched.SourceId, matched.RuleId), out var row))
                return Decision(null, "civil_speed_rule_source_required", evaluated);
            NativeCivilSpeedParameters parameters;
            try { parameters = CompileParameters(row); }
            catch (InvalidDataException exception) { return Decision(null, exception.Message, evaluated); }
            // Rules that lean on the authored or block limit need the caller to have supplied one;
            // the train maximum exists only in admission facts.
            if ((parameters.UseAuthoredSpeedLimit || parameters.UseBlockSpeedLimit) && suppliedLimit is null)
                return Decision(null, "civil_speed_rule_limit_required", evaluated);
            var trainLimit = parameters.UseTrainMaxSpeed ? admissionFacts?.TrainMaxSpeedMph : null;
            if (parameters.UseTrainMaxSpeed && trainLimit is null)
                return Decision(null, "civil_speed_rule_limit_required", evaluated);
            // The rule's own maximum, the supplied limit when flagged and the train maximum are
            // folded pairwise through NativeCivilSpeedDecision.Minimum, and a null result refuses.
            var limit = NativeCivilSpeedDecision.Minimum(
                NativeCivilSpeedDecision.Minimum(
                    parameters.MaximumSpeedMph,
                    parameters.UseAuthoredSpeedLimit || parameters.UseBlockSpeedLimit ? suppliedLimit : null),
                trainLimit);
            if (limit is null) return Decision(null, "civil_speed_rule_limit_required", evaluated);
            // The rulebook is optional; citation and jurisdiction prefer the rule's own citation,
            // then the rulebook's, else an empty string.
            var book = matched.RulebookId is { } id ? books.GetValueOrDefault((matched.SourceId, id)) : null;
            actions.Add(new(row.Id, matched.RulebookId, row.RuleNumber, row.Name, row.TriggerType,
                row.ActionType, row.ActionParamsJson, limit.Value, parameters.Reason,
                row.SourceCitation?.Citation ?? book?.Citation ?? "", book?.Edition ?? "",
                book?.Era ?? "", row.SourceCitation?.Jurisdiction ?? book?.Jurisdiction ?? "",
                matched)
            {
                Vehicle = parameters.UseTrainMaxSpeed ? admissionFacts?.TrainMaxSpeedVehicle : null
            });
        }
        // The decision matches only if at least one action was produced.
        return Decision(actions.Count > 0, null, evaluated, actions.ToImmutable());

        // The reported limit is the smallest action maximum, e.g. actions at 25 and 40 mph give
        // 25. Default actions become an empty array, and work used is measured from start.
        NativeCivilSpeedDecision Decision(
            bool? matched, string? reason, NativeOperatingRuleMatchDecision? evaluated = null,
            ImmutableArray<NativeCivilSpeedAction> actions = default) => new(matched, actions.IsDefaultOrEmpty ? null : actions.Min(row => row.MaximumSpeedMph), reason,
            Provenance, evaluated?.Evidence ?? [], actions.IsDefault ? [] : actions,
            evaluated is null ? [] : [evaluated.Invocation], budget.Used - start, admissionFacts, occupancyFacts);
    }

    /// <summary>
    /// Shared by hook validation and evaluation, so a row rejected in one is rejected in the other.
    /// Any non-empty AppliesToJson is refused outright.
    /// </summary>
    internal static NativeCivilSpeedParameters CompileParameters(NativeRule row)
    {
        if (!string.IsNullOrEmpty(row.AppliesToJson))
            throw new InvalidDataException("civil_speed_rule_parameters_unsupported");
        return NativeCivilSpeedParameterCompiler.Read(row.TriggerType, row.ActionType, row.ActionParamsJson);
    }
}
