/*
 * The constructor classifies the layout capture, binds its catalog with the product coupling-proof
 * defaults, and compiles each qualifying rule up front into a parameter table keyed by source and
 * rule id. A failure at any of these steps sets Refusal and leaves the sources, the evaluator and
 * the table unset. Decide then builds one invocation for the train on the UTC date of the given
 * instant and runs the evaluator over the sources selected for that date. It maps the first true
 * outcome back to its precompiled parameters.
 */
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Resolves the coupling-proof rule for one shunting step from the imported rulebook, falling back
/// to the product defaults. Any row that cannot be compiled refuses every proof.
/// </summary>
internal sealed class NativeCouplingProofRules
{
    /// <summary>
    /// Used when there is no capture or the layout id is empty, and when a refused classification
    /// gives no reason of its own.
    /// </summary>
    internal const string CaptureRequired = "coupling_proof_rule_capture_required";
    /// <summary>
    /// Stands in for the evaluator's hook-prefixed work-limit reason, so callers see this class's
    /// own code.
    /// </summary>
    internal const string WorkLimit = "coupling_proof_rule_work_limit";

    /// <summary>
    /// The single action name is StretchTest with Prefix cut off. The compiler only validates the
    /// row through Compile and binds the context unchanged, so a row that fails is refused with the
    /// exception message.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new(
        CouplingProofActions.Prefix, CouplingProofActions.Trigger,
        [CouplingProofActions.StretchTest[CouplingProofActions.Prefix.Length..]], "coupling_proof_rule_",
        row =>
        {
            try
            {
                Compile(row);
                return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
            }
            catch (InvalidDataException error)
            {
                return NativeOperatingRuleParameterCompilation.Refuse(error.Message);
            }
        });

    private readonly Guid organizationId;
    private readonly Guid layoutId;
    /// <summary>
    /// Null whenever Refusal is set; Decide checks both before it evaluates.
    /// </summary>
    private readonly NativeProductRuleSources? sources;
    private readonly NativeOperatingRuleEvaluator? evaluator;
    /// <summary>
    /// Starts empty and is replaced only after every qualifying row has compiled.
    /// </summary>
    private readonly FrozenDictionary<(string Source, Guid Rule), NativeCouplingProofParameters> values =
        FrozenDictionary<(string Source, Guid Rule), NativeCouplingProofParameters>.Empty;

    internal string? Refusal { get; }

    internal NativeCouplingProofRules(Organizations.OrganizationRuntimeLayoutCapture? capture)
    {
        var classification = capture is null
            ? null
            : NativeOperatingRuleCaptureValidation.Classify(capture, Hook.RefusalPrefix);
        organizationId = capture?.OrganizationId ?? NativeCouplingProofDefaults.ProductOrganization;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        // Each of these three cases stops here with no evaluation state.
        if (classification is null || classification.Kind == "refused" || layoutId == Guid.Empty)
        {
            Refusal = classification?.Reason ?? CaptureRequired;
            return;
        }
        var resolved = NativeProductRuleSources.Bind(classification.Catalog,
            new(NativeCouplingProofDefaults.SourceId, NativeCouplingProofDefaults.Compile(organizationId, layoutId)));
        if (resolved.Refusal is { } bindingRefusal)
        {
            Refusal = bindingRefusal;
            return;
        }
        var compiled = new Dictionary<(string Source, Guid Rule), NativeCouplingProofParameters>();
        // A row is taken when its source includes it and it has either a coupling-proof action or
        // this hook's trigger, so a row with the trigger but another action reaches Compile and
        // refuses.
        foreach (var source in resolved.Sources)
        foreach (var row in source.Catalog.DeclaredRules.Where(rule =>
            source.Includes(rule) && (CouplingProofActions.Family(rule.ActionType) || rule.TriggerType == Hook.TriggerType)))
        {
            string? error;
            try
            {
                // Parameters are stored before the condition check, but a condition refusal
                // returns before the table is published.
                compiled[(source.Id, row.Id)] = Compile(row);
                error = AutomationAuthoringAdmission.CouplingProofConditionRefusal(row.ConditionExpressionText);
            }
            catch (InvalidDataException exception)
            {
                error = exception.Message;
            }
            // The first failing row refuses the whole instance, and later rows are not examined.
            if (error is not null)
            {
                Refusal = error;
                RuntimeTrace.Write($"coupling proof rules refused: {RuntimeTrace.Bounded(row.RuleNumber)} {error}");
                return;
            }
        }
        sources = resolved;
        values = compiled.ToFrozenDictionary();
        evaluator = new NativeOperatingRuleEvaluator(Hook, resolved.Sources);
    }

    /// <summary>
    /// The first matching rule's parameters decide the proof. With no match the refusal is the
    /// first unresolved outcome's reason, or null when every rule evaluated false.
    /// </summary>
    internal NativeCouplingProofDecision Decide(NativeCouplingProofFacts facts, DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (Refusal is not null || sources is null || evaluator is null)
            return new(null, null, Refusal ?? CaptureRequired);
        // The operating date is the UTC calendar day, e.g. 23:30 at -02:00 becomes 01:30 UTC on
        // the next day.
        at = at.ToUniversalTime();
        var date = DateOnly.FromDateTime(at.UtcDateTime);
        var invocation = new NativeOperatingRuleInvocation(Hook.TriggerType,
            CouplingProofActions.StretchTest[CouplingProofActions.Prefix.Length..], at,
            [new NativeOperatingRuleTarget(facts.TrainId,
                new(organizationId, layoutId, date, elementInstanceId: facts.TrainId),
                Context(facts, at), sources.Select(date))]);
        var outcomes = evaluator.EvaluateOutcomes(invocation, budget);
        var reason = outcomes.Decision.Reason;
        // These reasons concern the evaluation as a whole, so they end the decision before any
        // rule outcome is read.
        if (reason == Hook.Reason("work_limit") || reason == Hook.Reason("evidence_limit") ||
            reason == Hook.Reason("scope_changed") || reason == Hook.Reason("context_invalid"))
            return new(null, null, reason == Hook.Reason("work_limit") ? WorkLimit : reason);
        // Outcome order decides the winner when several rules are true.
        var selected = outcomes.Rules.FirstOrDefault(outcome => outcome.Value == true);
        // A true outcome with no compiled parameters falls through to the refusal below.
        if (selected is not null && values.TryGetValue((selected.SourceId, selected.Row.Id), out var parameters))
            return new(parameters, selected.Row.RuleNumber, null);
        // When no outcome is unresolved, the hook's unmatched reason is returned.
        return new(null, null,
            outcomes.Rules.FirstOrDefault(outcome => outcome.Value is null)?.Reason ?? Hook.Reason("unmatched"));
    }

    /// <summary>
    /// Unknown car counts and missing or non-finite lengths become Null, and the train id uses the
    /// hyphenated D format.
    /// </summary>
    private static NativeRuleExpressionContext Context(NativeCouplingProofFacts facts, DateTimeOffset at) =>
        NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(
            ("proof", NativeRuleExpressionValue.Record(
                ("kind", NativeRuleExpressionValue.String(facts.Direction)))),
            ("train", NativeRuleExpressionValue.Record(
                ("id", NativeRuleExpressionValue.String(facts.TrainId.ToString("D"))),
                ("carCount", facts.UnitCount is { } cars ? NativeRuleExpressionValue.Number(cars) : NativeRuleExpressionValue.Null),
                ("locomotiveCount", NativeRuleExpressionValue.Number(facts.LocomotiveCount)),
                ("lengthMm", facts.MeasuredLengthMm is { } length && double.IsFinite(length)
                    ? NativeRuleExpressionValue.Number((decimal)length) : NativeRuleExpressionValue.Null)))), at);

    /// <summary>
    /// Throws for a trigger and action pair that is not a coupling-proof hook, or for a row with an
    /// applicability filter.
    /// </summary>
    private static NativeCouplingProofParameters Compile(NativeRule row)
    {
        if (!CouplingProofActions.Hook(row.TriggerType, row.ActionType) || !string.IsNullOrEmpty(row.AppliesToJson))
            throw new InvalidDataException("coupling_proof_rule_action_unsupported");
        return NativeCouplingProofParameterCompiler.Read(row.ActionParamsJson);
    }
}

/// <summary>
/// Decide returns either Value with its RuleNumber, or both null alongside a Refusal.
/// </summary>
internal sealed record NativeCouplingProofDecision(
    NativeCouplingProofParameters? Value,
    string? RuleNumber,
    string? Refusal);
