/*
 * Decides which imported restricted-speed rules apply to a train-movement trigger, then checks
 * whether a movement's evidence satisfies them. The constructor classifies a layout capture once.
 * For an imported catalog it keeps the RequireRestrictedSpeed rows and one evaluator per supported
 * trigger; any other outcome leaves either a refusal reason or no catalog. Evaluate validates time
 * and scope, picks the rulebooks bound to the layout on the operating date, runs the trigger's
 * evaluator, and turns each true evidence item into a requirement carrying compiled parameters and
 * citation details. The static Check folds those requirements and the movement evidence into the
 * tightest step and speed limits and a list of unmet conditions.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Every field is readonly and the dictionaries are frozen, so an instance does not change after
/// the constructor finishes.
/// </summary>
internal sealed class NativeRestrictedSpeedRules
{
    /// <summary>
    /// The four trigger types this rule family handles; the same list keys the evaluators, gates
    /// CompileParameters and rejects unsupported facts in Evaluate.
    /// </summary>
    private static readonly string[] Triggers = { "SignalAspectChanged", "TrainSpeedChanged", "TrainEnteredBlock", "TurnoutPositionChanged" };
    private readonly Guid organizationId;
    private readonly Guid layoutId;
    /// <summary>
    /// Set only when the capture was classified as imported with a catalog; Evaluate reads null as
    /// "no rules apply".
    /// </summary>
    private readonly NativeRulebookCatalog? catalog;
    private readonly FrozenDictionary<string, NativeOperatingRuleEvaluator> evaluators;
    private readonly FrozenDictionary<Guid, NativeRule> rows;
    /// <summary>
    /// When set, every Evaluate call returns an undecided result carrying this reason before
    /// looking at its inputs' content.
    /// </summary>
    private readonly string? refusal;
    /// <summary>
    /// Checks every requirement against one set of evidence and collects reasons rather than
    /// stopping at the first failure, so a caller sees all unmet conditions at once.
    /// </summary>
    internal static NativeRestrictedMovementEvaluation Check(
        ImmutableArray<NativeRestrictedRequirement> requirements,
        NativeRestrictedMovementEvidence evidence)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        List<string> missing = new();
        // Keeps reasons unique in first-seen order; for example, the braking reason can be raised
        // by both the visibility and the stopping branches but is listed once.
        void Need(string reason)
        {
            if (!missing.Contains(reason, StringComparer.Ordinal))
            {
                missing.Add(reason);
            }
        }
        // Null means no limit has been seen yet, so a requirement that sets no step or speed
        // leaves the combined limit untouched.
        int? step = null;
        decimal? speed = null;
        string? permission = null;
        // Each distance may be absent, but a present one must be finite and non-negative; a NaN or
        // negative value marks the evidence invalid without stopping the per-requirement checks.
        if (!Distance(evidence.RemainingVisibleDistanceMm) ||
            !Distance(evidence.ProjectedStoppingDistanceMm) ||
            !Distance(evidence.AvailableStoppingDistanceMm))
        {
            Need("restricted_speed_evidence_invalid");
        }
        // A default (uninitialized) array is treated as empty, giving a passing result with no
        // limits when the evidence distances are valid.
        foreach (NativeRestrictedRequirement requirement in requirements.IsDefault ? ImmutableArray<NativeRestrictedRequirement>.Empty : requirements)
        {
            NativeRestrictedSpeedParameters p = requirement.Parameters;
            foreach (string gap in NativeRestrictedSpeedParameterCompiler.PolicyGaps(p))
            {
                Need(gap);
            }
            // The strictest limit wins: maximum speeds of 15 and 10 mph from two requirements give
            // 10.
            step = Minimum(step, p.MaximumStep);
            speed = Minimum(speed, p.MaximumSpeedMph);
            if (p.StopFirst == true && evidence.StopCompleted != true)
            {
                Need("restricted_speed_stop_required");
            }
            if (p.VisibleDistanceFraction is { } fraction)
            {
                if (evidence.RemainingVisibleDistanceMm is null)
                {
                    Need("restricted_speed_visibility_required");
                }
                if (evidence.ProjectedStoppingDistanceMm is null)
                {
                    Need("restricted_speed_braking_required");
                }
                // Stopping distance must fit within the fraction of what is visible: with 1000 mm
                // visible and a fraction of 0.5, a projected 600 mm exceeds 500 mm and fails.
                if (evidence.RemainingVisibleDistanceMm is { } visible && evidence.ProjectedStoppingDistanceMm is { } stopping &&
                    stopping > visible * (double)fraction)
                {
                    Need("restricted_speed_visibility_insufficient");
                }
            }
            // Stopping-envelope checks apply when the rule says prepare to stop, or when it names
            // an expected next signal and the evidence does not confirm that signal permits
            // passage.
            if (p.PrepareToStop || (p.ExpectedNextSignal is not null && evidence.ExpectedNextSignalPermitsPassage != true))
            {
                if (evidence.ProjectedStoppingDistanceMm is null)
                {
                    Need("restricted_speed_braking_required");
                }
                if (evidence.AvailableStoppingDistanceMm is null)
                {
                    Need("restricted_speed_stopping_envelope_required");
                }
                if (evidence.AvailableStoppingDistanceMm is { } available &&
                    evidence.ProjectedStoppingDistanceMm is { } projected && projected > available)
                {
                    Need("restricted_speed_stopping_distance_insufficient");
                }
            }
            if (p.ExpectedNextSignal is not null && evidence.NextSignalKnown != true)
            {
                Need("restricted_speed_next_signal_required");
            }
            // For NextSignalOrDesignatedTarget, knowing either the designated target or the next
            // signal is enough.
            if ((p.ReleaseAt == "DesignatedTarget" && evidence.DesignatedTargetKnown != true) ||
                (p.ReleaseAt == "NextSignalOrDesignatedTarget" && evidence.DesignatedTargetKnown != true &&
                 evidence.NextSignalKnown != true))
            {
                Need("restricted_speed_release_target_required");
            }
            if (p.PzbMagnetFrequency is not null && evidence.PzbEvidencePresent != true)
            {
                Need("restricted_speed_pzb_provider_required");
            }
            if (!p.AllowedMovementPurposes.IsDefaultOrEmpty &&
                (evidence.ActualPurpose is null ||
                 !p.AllowedMovementPurposes.Contains(evidence.ActualPurpose, StringComparer.Ordinal)))
            {
                Need("restricted_speed_movement_purpose_required");
            }
            // A missing MainlineAuthorityRequested counts as a request, so only an explicit false
            // passes; null and true produce different reasons.
            if (p.NoMainlineAuthority == true &&
                (evidence.MainlineAuthorityRequested ?? true) is not false)
            {
                Need(evidence.MainlineAuthorityRequested is null
                    ? "restricted_speed_mainline_scope_required"
                    : "restricted_speed_no_mainline_authority");
            }
            if (p.PassagePermission is { } scope)
            {
                if (evidence.PassageEnvelopeAvailable != true)
                {
                    Need("restricted_speed_passage_envelope_required");
                }
                // The first scope seen is kept while later requirements agree; two different
                // scopes, such as A then B, collapse to SignalPassage.
                permission = permission is null || permission == scope ? scope : "SignalPassage";
            }
        }
        // Passes only with no reasons; the first reason is the headline, and the permission is
        // withheld whenever anything is missing.
        return new NativeRestrictedMovementEvaluation(
            missing.Count == 0,
            missing.FirstOrDefault(),
            step,
            speed,
            missing.ToImmutableArray(),
            missing.Count == 0 ? permission : null);
    }
    private static bool Distance(double? value) => value is null || (double.IsFinite(value.Value) && value.Value >= 0);
    /// <summary>
    /// Either side being null yields the other side, so null acts as "no limit" rather than as
    /// zero.
    /// </summary>
    private static int? Minimum(int? left, int? right) => left is null ? right : right is null ? left : Math.Min(left.Value, right.Value);
    private static decimal? Minimum(decimal? left, decimal? right) => left is null ? right : right is null ? left : Math.Min(left.Value, right.Value);
    internal NativeTrainMovementSourceProvenance Provenance { get; }
    /// <summary>
    /// Any capture outcome leaves a usable instance; failures are recorded in refusal instead of
    /// thrown, and a null capture uses empty ids.
    /// </summary>
    internal NativeRestrictedSpeedRules(OrganizationRuntimeLayoutCapture? capture)
    {
        NativeOperatingRuleCaptureValidation selection = NativeOperatingRuleCaptureValidation.Classify(capture, "restricted_speed_rule_");
        organizationId = capture?.OrganizationId ?? Guid.Empty;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        Provenance = new(selection.Kind, selection.CatalogRevision, selection.Catalog?.SourceSha256, selection.Catalog?.SourceSha256);
        // Both dictionaries start empty so the early returns below leave no stale rules.
        evaluators = FrozenDictionary<string, NativeOperatingRuleEvaluator>.Empty;
        rows = FrozenDictionary<Guid, NativeRule>.Empty;
        if (selection.Kind == "refused")
        {
            refusal = selection.Reason ?? "restricted_speed_rule_capture_required";
            return;
        }
        // Native-origin and absent captures are not refusals: catalog stays null and Evaluate
        // later reports no match.
        if (selection.Kind is "native-origin" or "absent")
        {
            return;
        }
        if (selection.Kind != "imported" || selection.Catalog is null)
        {
            refusal = "restricted_speed_rule_capture_required";
            return;
        }
        catalog = selection.Catalog;
        // Only RequireRestrictedSpeed rows are indexed, keyed by Id, so evidence pointing at any
        // other row is later reported as source unavailable.
        rows = catalog.DeclaredRules.Where(row => row.ActionType == "RequireRestrictedSpeed").ToFrozenDictionary(row => row.Id);
        evaluators = Triggers.ToFrozenDictionary(trigger => trigger, trigger => new NativeOperatingRuleEvaluator(
            Hook(trigger), [new("imported", catalog, null, null)]), StringComparer.Ordinal);
    }
    /// <summary>
    /// Throws InvalidDataException, with a reason code as its message, for rows outside this family
    /// or with an AppliesToJson filter; callers turn that message into a refusal reason.
    /// </summary>
    internal static NativeRestrictedSpeedParameters CompileParameters(NativeRule row)
    {
        if (row.ActionType != "RequireRestrictedSpeed" ||
            !Triggers.Contains(row.TriggerType, StringComparer.Ordinal) ||
            !string.IsNullOrEmpty(row.AppliesToJson))
        {
            throw new InvalidDataException("restricted_speed_rule_parameters_unsupported");
        }
        return NativeRestrictedSpeedParameterCompiler.Read(row.ActionParamsJson);
    }
    /// <summary>
    /// The hook's compile step only validates a row by compiling it and discards the result,
    /// binding an identity function over the context; a row that fails is refused with the
    /// exception's reason code.
    /// </summary>
    private static NativeOperatingRuleHook Hook(string trigger) =>
        new("Require", trigger, ["RestrictedSpeed"], "restricted_speed_rule_", row =>
        {
            try
            {
                CompileParameters(row);
                return NativeOperatingRuleParameterCompilation.Bound(new(context => context));
            }
            catch (InvalidDataException ex)
            {
                return NativeOperatingRuleParameterCompilation.Refuse(ex.Message);
            }
        }, true, false);
    /// <summary>
    /// Returns matched as true, false, or null for undecided, with a reason for null and with the
    /// work charged to the budget during this call.
    /// </summary>
    internal NativeRestrictedSpeedDecision Evaluate(
        NativeRestrictedRuleFacts facts,
        DateTimeOffset at,
        NativeRuleScope scope,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(facts);
        ArgumentNullException.ThrowIfNull(scope);
        // Rejects any non-zero offset and the minimum value, so the operating date derived below
        // is a real UTC date.
        if (at.Offset != TimeSpan.Zero || at == DateTimeOffset.MinValue)
        {
            throw new ArgumentException("Operating time must be UTC.", nameof(at));
        }
        // A caller-supplied budget may already be partly spent, so the work reported is the
        // difference from this starting count.
        budget ??= new(1_000_000);
        int start = budget.Used;
        // Builds every result, turning default arrays into empty ones and attaching the
        // evaluator's evidence and invocation only when the evaluator has run.
        NativeRestrictedSpeedDecision Decision(
            bool? matched,
            string? reason,
            ImmutableArray<NativeRestrictedRequirement> requirements = default,
            NativeOperatingRuleMatchDecision? evaluated = null) =>
            new(
                matched,
                reason,
                Provenance,
                requirements.IsDefault ? ImmutableArray<NativeRestrictedRequirement>.Empty : requirements,
                evaluated?.Evidence ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty,
                evaluated is null ? ImmutableArray<NativeOperatingRuleInvocation>.Empty : ImmutableArray.Create(evaluated.Invocation),
                budget.Used - start);
        if (refusal is not null)
        {
            return Decision(null, refusal);
        }
        // An empty target id is rejected together with unknown triggers, so a requirement never
        // refers to an unset element.
        if (!Triggers.Contains(facts.TriggerType, StringComparer.Ordinal) ||
            facts.TargetId == Guid.Empty)
        {
            return Decision(null, "restricted_speed_rule_trigger_unsupported");
        }
        // The scope must match this instance's organization and layout, the UTC date of at, and
        // the target if it names an element, and the context time must equal at exactly.
        if (scope.OrganizationId != organizationId ||
            scope.LayoutId != layoutId ||
            scope.OperatingDate != DateOnly.FromDateTime(at.UtcDateTime) ||
            (scope.ElementInstanceId is { } element && element != facts.TargetId) ||
            facts.Context.OperatingTimeUtc != at)
        {
            return Decision(null, "restricted_speed_rule_scope_changed");
        }
        // With no imported catalog the answer is a definite no-match with no reason, not a
        // refusal.
        if (catalog is null)
        {
            return Decision(false, null);
        }
        List<Guid> selected = new();
        // Each rulebook costs one unit and each binding inspected another, so 3 rulebooks and 4
        // bindings cost at most 15 units before the evaluator runs.
        foreach (NativeRulebook rulebook in catalog.Rulebooks)
        {
            if (!budget.Charge(1)) { return Decision(null, "restricted_speed_rule_work_limit"); }
            if (!NativeRuleScopeResolver.Effective(
                scope.OperatingDate,
                rulebook.EffectiveFrom,
                rulebook.EffectiveTo,
                false))
            {
                continue;
            }
            foreach (NativeRuleBinding binding in catalog.Bindings)
            {
                if (!budget.Charge(1)) { return Decision(null, "restricted_speed_rule_work_limit"); }
                if (binding.LayoutId != layoutId ||
                    binding.SystemRulebookId != rulebook.Id ||
                    !NativeRuleScopeResolver.Effective(
                        scope.OperatingDate,
                        binding.EffectiveFrom,
                        binding.EffectiveTo,
                        false))
                {
                    continue;
                }
                // The break stops at the first qualifying binding, so a rulebook is selected once
                // however many bindings match it.
                selected.Add(rulebook.Id);
                break;
            }
        }
        // Builds a single-target invocation whose imported source lists only the rulebooks
        // selected above.
        NativeOperatingRuleInvocation invocation = new(
            facts.TriggerType,
            "RestrictedSpeed",
            at,
            [new(
                facts.TargetId,
                scope,
                facts.Context,
                [new("imported", selected)],
                null)]);
        // The indexer is reached only after the trigger was checked and a catalog exists, so the
        // evaluator for it is present.
        NativeOperatingRuleMatchDecision evaluated = evaluators[facts.TriggerType].EvaluateEffects(invocation, budget);
        if (evaluated.Matched != true)
        {
            // A false or undecided outcome from the evaluator is passed through with its reason
            // and evidence.
            return Decision(evaluated.Matched, evaluated.Reason, evaluated: evaluated);
        }
        ImmutableArray<NativeRestrictedRequirement>.Builder output = ImmutableArray.CreateBuilder<NativeRestrictedRequirement>();
        // Only evidence items whose value is true become requirements; the rest stay visible only
        // in the returned evidence.
        foreach (NativeOperatingRuleEvidence evidence in evaluated.Evidence.Where(item => item.Value == true))
        {
            if (!budget.Charge(1)) { return Decision(null, "restricted_speed_rule_work_limit", evaluated: evaluated); }
            // A rule id missing from the indexed rows stops the whole evaluation rather than
            // skipping that item.
            if (!rows.TryGetValue(evidence.RuleId, out NativeRule? row)) { return Decision(null, "restricted_speed_rule_source_unavailable", evaluated: evaluated); }
            NativeRestrictedSpeedParameters compiled;
            try { compiled = CompileParameters(row); }
            catch (InvalidDataException error) { return Decision(null, error.Message, evaluated: evaluated); }
            // The rulebook lookup supplies fallbacks; the row's own source citation and
            // jurisdiction take precedence, and empty strings are used when neither is available.
            NativeRulebook? rulebook = catalog.Rulebooks.FirstOrDefault(item => item.Id == evidence.RulebookId);
            output.Add(new(
                row.Id,
                evidence.RulebookId,
                evidence.OverrideId,
                row.TriggerType,
                compiled,
                row.ActionParamsJson,
                evidence,
                invocation,
                row.RuleNumber,
                row.Name,
                row.SourceCitation?.Citation ?? rulebook?.Citation ?? string.Empty,
                rulebook?.Edition ?? string.Empty,
                rulebook?.Era ?? string.Empty,
                row.SourceCitation?.Jurisdiction ?? rulebook?.Jurisdiction ?? string.Empty));
        }
        // The evaluator can match yet yield no true evidence, in which case the result is false
        // with no reason.
        return Decision(output.Count > 0, null, output.ToImmutable(), evaluated);
    }
}
