/*
 * Turns an organization's captured operating rules, or product defaults for a bare layout, into
 * frozen train-reversal parameters and an evaluator, then decides whether a given reversal may
 * proceed. The constructor classifies the capture, binds it over the product defaults and compiles
 * each matching rule. Any refusal along the way leaves the instance refused, and it then denies
 * every reversal. Decide builds a single-target invocation for the permit action, runs the
 * evaluator and maps its outcomes to a decision. Hook's per-rule compiler runs the same Compile
 * check that the constructor uses.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Admits organizational reversal-permission overrides before dispatch dereferences a
/// reversal.
/// </summary>
internal sealed class NativeTrainReversalRules
{
    internal const string CaptureRequired = "train_reversal_rule_capture_required";
    internal const string ActionUnsupported = "train_reversal_rule_action_unsupported";
    internal const string WorkLimit = "train_reversal_rule_work_limit";
    /// <summary>
    /// Set only when construction stops early; Decide returns it as the denial reason.
    /// </summary>
    internal string? Refusal { get; }
    internal string Kind { get; }
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    private readonly NativeProductRuleSources? sources;
    private readonly NativeOperatingRuleEvaluator? evaluator;
    /// <summary>
    /// Keyed by source id and rule id, so the same rule id under two sources stays distinct; stays
    /// empty unless construction finishes.
    /// </summary>
    private readonly FrozenDictionary<(string Source, Guid Rule), NativeTrainReversalParameters> values;

    internal NativeTrainReversalRules(
        Organizations.OrganizationRuntimeLayoutCapture? capture) : this(capture, null)
    {
    }

    private NativeTrainReversalRules(Organizations.OrganizationRuntimeLayoutCapture? capture,
        Guid? standaloneLayout)
    {
        values = FrozenDictionary<(string Source, Guid Rule), NativeTrainReversalParameters>.Empty;
        // Without a capture there is no classification, so Kind stays product-default and Bind
        // receives a null catalog alongside the product defaults.
        var classification = capture is null
            ? null
            : NativeOperatingRuleCaptureValidation.Classify(capture,
                "train_reversal_rule_");
        organizationId = capture?.OrganizationId
            ?? NativeTrainReversalDefaults.ProductOrganization;
        // A capture's layout wins over the standalone layout passed by ProductDefaults; when
        // neither supplies one, the instance is refused below.
        layoutId = capture?.Definition.LayoutId ?? standaloneLayout ?? Guid.Empty;
        Kind = classification?.Kind ?? "product-default";
        if (classification?.Kind == "refused" || layoutId == Guid.Empty)
        {
            Refusal = classification?.Reason ?? CaptureRequired;
            Kind = "refused";
            return;
        }
        var defaults = NativeTrainReversalDefaults.Compile(organizationId, layoutId);
        var resolved = NativeProductRuleSources.Bind(classification?.Catalog,
            new("product-train-reversal", defaults));
        var bindingRefusal = resolved.Refusal;
        if (bindingRefusal is not null)
        {
            Refusal = bindingRefusal;
            Kind = "refused";
            return;
        }
        var compiled = new Dictionary<(string Source, Guid Rule), NativeTrainReversalParameters>();
        // A rule is taken when its source includes it and either its action is in the reversal
        // family or it fires on this hook's trigger, so such rules reach Compile's trigger and
        // action check rather than being skipped.
        foreach (var source in resolved.Sources)
        foreach (var row in source.Catalog.DeclaredRules.Where(rule =>
            source.Includes(rule) && (TrainReversalActions.Family(rule.ActionType)
                || rule.TriggerType == Hook.TriggerType)))
        {
            string? bindingError;
            try
            {
                // Parameters are stored before the condition check, but a refusal returns before
                // values is assigned, so no partial set is kept.
                compiled[(source.Id, row.Id)] = Compile(row);
                bindingError =
                    AutomationAuthoringAdmission.TrainReversalConditionRefusal(
                        row.ConditionExpressionText);
            }
            catch (InvalidDataException error)
            {
                bindingError = error.Message;
            }
            if (bindingError is not null)
            {
                Refusal = bindingError;
                Kind = "refused";
                RuntimeTrace.Write(
                    $"train reversal rules refused: {RuntimeTrace.Bounded(row.RuleNumber)} " +
                    $"{bindingError}");
                // The first failing rule refuses the whole set, and later rules are not compiled.
                return;
            }
        }
        // These are assigned only after every rule compiled, so Decide's null checks deny after
        // any earlier return.
        sources = resolved;
        values = compiled.ToFrozenDictionary();
        evaluator = new NativeOperatingRuleEvaluator(Hook, resolved.Sources);
    }


    internal static NativeTrainReversalRules ProductDefaults(Guid layoutId)
        => new(null, layoutId);

    internal NativeTrainReversalDecision Decide(NativeTrainReversalFacts facts, DateTimeOffset at,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        if (!TrainReversalFactVocabulary.ReversalKinds.Contains(facts.Kind))
        {
            throw new ArgumentException(
                "The reversal's kind is not one the rules read.", nameof(facts));
        }
        // A refused instance denies without throwing, even before the time is validated.
        if (Refusal is not null || sources is null || evaluator is null)
        {
            return new(false, null, null, Refusal ?? CaptureRequired);
        }
        // Only a zero offset is accepted; a local time for the same instant still throws.
        if (at == DateTimeOffset.MinValue || at.Offset != TimeSpan.Zero)
        {
            throw new ArgumentException("A UTC time is required.", nameof(at));
        }
        // The UTC calendar date scopes the target and picks the sources in force through
        // sources.Select.
        var date = DateOnly.FromDateTime(at.UtcDateTime);
        // Slicing past the 9-character "reversal." prefix leaves "permit", the single action that
        // Hook declares.
        var invocation = new NativeOperatingRuleInvocation(Hook.TriggerType,
            "reversal.permit"["reversal.".Length..], at,
            [ new NativeOperatingRuleTarget(facts.TrainId, new(
                organizationId, layoutId, date, elementInstanceId: facts.TrainId),
                facts.ToContext(at),
                sources.Select(date)) ]);
        var outcomes = evaluator.EvaluateOutcomes(invocation, budget);
        // The authoritative operating-rule evaluator owns readiness failures; no reversal
        // may commence while its report has no admitted outcome.
        switch (outcomes.Decision.Reason)
        {
            // Evaluator readiness failures deny outright; work_limit is reported under this
            // class's own code, and other reasons pass through unchanged.
            case var _ when outcomes.Decision.Reason == Hook.Reason("work_limit")
                || outcomes.Decision.Reason == Hook.Reason("evidence_limit")
                || outcomes.Decision.Reason == Hook.Reason("scope_changed")
                || outcomes.Decision.Reason == Hook.Reason("context_invalid"):
                return new(false, null, null,
                    outcomes.Decision.Reason == Hook.Reason("work_limit")
                        ? WorkLimit
                        : outcomes.Decision.Reason);
        }
        // The first rule that evaluated true permits; its authored reason comes from the compiled
        // parameters when the key is present.
        var selected = outcomes.Rules.FirstOrDefault(outcome => outcome.Value == true);
        if (selected is not null)
        {
            return new(true, selected.Row.RuleNumber,
                values.TryGetValue((selected.SourceId, selected.Row.Id), out var parameters)
                    ? parameters.Reason
                    : null, null);
        }
        // With no true rule, the first unresolved rule's reason explains the denial; if every rule
        // evaluated false, the reason is null.
        var failure = outcomes.Rules.FirstOrDefault(outcome => outcome.Value is null) is { } unresolved
            ? unresolved.Reason
            : null;
        return new(false, null, null, failure);
    }

    /// <summary>
    /// The per-rule compiler calls Compile only to validate, binding an identity expression mapping
    /// on success and turning an InvalidDataException into a refusal.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new(
        "reversal.", "BeforeTrainReversal",
        [ "reversal.permit"["reversal.".Length..] ], "train_reversal_rule_",
        row =>
        {
            try
            {
                Compile(row);
                return NativeOperatingRuleParameterCompilation.Bound(new(expression => expression));
            }
            catch (InvalidDataException error)
            {
                return NativeOperatingRuleParameterCompilation.Refuse(error.Message);
            }
        });

    private static NativeTrainReversalParameters Compile(NativeRule row)
    {
        // Rejects any trigger and action pair that TrainReversalActions.Hook does not accept.
        if (!TrainReversalActions.Hook(row.TriggerType, row.ActionType))
        {
            throw new InvalidDataException(ActionUnsupported);
        }
        // Any non-empty AppliesToJson refuses the rule.
        if (!string.IsNullOrEmpty(row.AppliesToJson))
        {
            throw new InvalidDataException("train_reversal_rule_parameters_invalid");
        }
        return NativeTrainReversalParameterCompiler.Read(row.ActionParamsJson);
    }
}
