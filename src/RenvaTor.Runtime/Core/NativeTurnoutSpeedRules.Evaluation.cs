using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

public sealed record NativeTurnoutSpeedParameters(
    string TraversalScope,
    decimal? MaximumSpeedMph,
    string SpeedClass,
    string Reason,
    ImmutableDictionary<decimal, decimal>? SpeedByFrogNumber = null,
    decimal? DefaultMaxSpeedMph = null,
    ImmutableDictionary<string, decimal>? SpeedByOperatingClassKmh = null);

/// <summary>
/// Looks up imported rulebooks for one organization and layout and turns firing turnout rules into
/// the lowest allowed speed, with its citation.
/// </summary>
internal sealed class NativeTurnoutSpeedRules
{
    private readonly NativeRulebookCatalog? catalog;
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly FrozenDictionary<Guid, NativeRule> rows;
    private readonly Guid organizationId, layoutId;
    private readonly string? refusal;

    internal NativeTrainMovementSourceProvenance Provenance { get; }

    internal NativeTurnoutSpeedRules(
        OrganizationRuntimeLayoutCapture? capture)
    {
        var classified = NativeOperatingRuleCaptureValidation.Classify(
            capture, Hook.RefusalPrefix);
        organizationId = capture?.OrganizationId ?? Guid.Empty;
        layoutId = capture?.Definition.LayoutId ?? Guid.Empty;
        Provenance = new(
            classified.Kind,
            classified.CatalogRevision,
            classified.Catalog?.SourceSha256,
            classified.Catalog?.SourceSha256);
        // Starts empty so a refused or catalog-less instance still has a non-null lookup.
        rows = FrozenDictionary<Guid, NativeRule>.Empty;
        if (classified.Kind == "refused")
        {
            refusal = classified.Reason
                ?? Hook.Reason("capture_required");
            return;
        }
        catalog = classified.Catalog;
        if (catalog is null)
        {
            return;
        }
        rows = catalog.DeclaredRules.ToFrozenDictionary(row => row.Id);
        evaluator = new(Hook, [new NativeOperatingRuleSource(
            "imported", catalog, null, null)]);
    }

    internal NativeTurnoutSpeedDecision Evaluate(
        NativeTurnoutSpeedFacts facts,
        DateTimeOffset at,
        NativeRuleScope? scope = null,
        NativeRuleEvaluationBudget? budget = null)
    {
        budget ??= new(1_000_000);
        // Recorded so the decision reports only the work this call used, even when a budget is
        // shared.
        var start = budget.Used;
        if (refusal is not null || facts.Refusal() is { } failed)
        {
            return Refuse(refusal ?? facts.Refusal());
        }
        // Only UTC instants are accepted, so the operating date below is always the UTC calendar
        // date.
        if (at.Offset != TimeSpan.Zero || at == DateTimeOffset.MinValue)
        {
            return Refuse(Hook.Reason("time_invalid"));
        }
        var operatingDate = DateOnly.FromDateTime(at.UtcDateTime);
        scope ??= new(organizationId, layoutId, operatingDate,
            elementInstanceId: facts.Point.NodeId);
        // The default scope is built from these same values and always passes. A caller's scope
        // must agree on organization, layout and UTC date, and may leave the element unset.
        if (scope.OrganizationId != organizationId
            || scope.LayoutId != layoutId
            || scope.OperatingDate != operatingDate
            || scope.ElementInstanceId is { } scopedPoint
                && scopedPoint != facts.Point.NodeId)
        {
            return Refuse(Hook.Reason("scope_changed"));
        }
        if (catalog is null || evaluator is null)
        {
            // A capture that was not refused but carries no catalog yields matched false with no
            // reason.
            return Refuse(null, matched: false);
        }
        var rulebooks = new HashSet<Guid>();
        // A rulebook counts only when both its binding to this layout and the rulebook itself are
        // effective on the operating date. The set drops rulebooks that are bound more than once,
        // and Order() below hands them over in ascending id order.
        foreach (var binding in catalog.Bindings.Where(
            row => row.LayoutId == layoutId))
        {
            // Each binding and each firing rule costs one unit. Running out refuses the whole
            // decision and never returns a partial speed.
            if (!budget.Charge(1))
            {
                return Refuse(Hook.Reason("work_limit"));
            }
            if (!NativeRuleScopeResolver.Effective(
                operatingDate, binding.EffectiveFrom,
                binding.EffectiveTo))
            {
                continue;
            }
            var source = catalog.Rulebooks.FirstOrDefault(
                row => row.Id == binding.SystemRulebookId);
            if (source is not null
                && NativeRuleScopeResolver.Effective(
                    operatingDate,
                    source.EffectiveFrom,
                    source.EffectiveTo))
            {
                rulebooks.Add(source.Id);
            }
        }
        var context = facts.ToContext(at);
        var invocation = new NativeOperatingRuleInvocation(
            Hook.TriggerType, "MaxSpeedStep", at,
            [new NativeOperatingRuleTarget(
            facts.Point.NodeId, scope, context,
            [new NativeOperatingRuleSourceSelection(
                "imported", rulebooks.Order())])]);
        var evaluated = evaluator.EvaluateEffects(invocation, budget);
        // A null or false match is passed on with the evaluator's own reason.
        if (evaluated.Matched is not true)
        {
            return Refuse(evaluated.Reason, evaluated,
                actions: default, matched: evaluated.Matched);
        }
        var actions = ImmutableArray.CreateBuilder<NativeTurnoutSpeedAction>();
        foreach (var value in evaluated.Evidence
            .Where(row => row.Value == true))
        {
            if (!budget.Charge(1))
            {
                return Refuse(Hook.Reason("work_limit"), evaluated,
                    actions: default);
            }
            // Every firing rule must be one of the catalog's declared rules.
            if (!rows.TryGetValue(value.RuleId, out var row))
            {
                return Refuse(Hook.Reason("source_required"),
                    evaluated, actions: default);
            }
            NativeTurnoutSpeedParameters parameters;
            // Parameters are compiled again here. A row that no longer compiles refuses with the
            // compiler's message.
            try
            {
                parameters = CompileParameters(row);
            }
            catch (InvalidDataException error)
            {
                return Refuse(error.Message, evaluated,
                    actions: default);
            }
            decimal speed;
            if (parameters.TraversalScope
                == "ManualSwitchAllDirections")
            {
                // A fact is demanded only when a firing rule needs it. An unknown control type
                // refuses, while a known non-manual one just skips the rule.
                if (facts.ControlType is null)
                {
                    return Refuse(Hook.Reason("control_type_required"),
                        evaluated, actions: default);
                }
                if (facts.ControlType != TurnoutControlType.Manual)
                {
                    continue;
                }
                speed = parameters.MaximumSpeedMph!.Value;
            }
            else
            {
                if (facts.GeometryReason is { } reason)
                {
                    return Refuse(reason, evaluated, actions: default);
                }
                if (facts.DivergingRoute is null)
                {
                    return Refuse(
                        Hook.Reason("diverging_route_required"),
                        evaluated, actions: default);
                }
                // A rule that is not manual-only applies only to the diverging route. The straight
                // route skips it.
                if (facts.DivergingRoute != true)
                {
                    continue;
                }
                if (parameters.TraversalScope
                    == "FacingPointDivergingRoute")
                {
                    if (facts.FacingPoint is null)
                    {
                        return Refuse(
                            Hook.Reason("facing_point_required"),
                            evaluated, actions: default);
                    }
                    if (facts.FacingPoint != true)
                    {
                        continue;
                    }
                }
                // An operating-class table takes precedence over frog numbers, so a rule with one
                // never consults the frog facts.
                if (parameters.SpeedByOperatingClassKmh is { } classKm)
                {
                    if (facts.OperatingClassReason is { } classReason)
                    {
                        return Refuse(classReason, evaluated,
                            actions: default);
                    }
                    if (!facts.OperatingClassKnown
                        || facts.OperatingClass is null)
                    {
                        return Refuse(Hook.Reason(
                            "operating_class_required"), evaluated,
                            actions: default);
                    }
                    if (!NativeTurnoutSpeedParameterCompiler
                        .ValidOperatingClass(facts.OperatingClass))
                    {
                        return Refuse(Hook.Reason(
                            "operating_class_invalid"), evaluated,
                            actions: default);
                    }
                    if (!classKm.TryGetValue(
                        facts.OperatingClass, out var kmHour))
                    {
                        return Refuse(Hook.Reason(
                            "operating_class_unmapped"), evaluated,
                            actions: default);
                    }
                    // Converts the class table's km/h into mph using the exact 1.609344 km per
                    // mile, so 80 km/h becomes about 49.71 mph.
                    speed = kmHour / 1.609344m;
                }
                else
                {
                    if (facts.FrogNumberReason is { } frogReason)
                    {
                        return Refuse(frogReason, evaluated,
                            actions: default);
                    }
                    if (!facts.FrogNumberKnown)
                    {
                        return Refuse(Hook.Reason(
                            "frog_number_required"), evaluated,
                            actions: default);
                    }
                    // Frog numbers must lie between 0.1 and 999.9 with at most one decimal place:
                    // 10.5 passes (105 is whole) but 10.25 is refused (102.5 is not). A known but
                    // null frog number skips this check and takes the default speed.
                    if (facts.FrogNumber is decimal frog
                        && (frog < 0.1m || frog > 999.9m
                            || decimal.Truncate(frog * 10m)
                                != frog * 10m))
                    {
                        return Refuse(Hook.Reason(
                            "frog_number_invalid"), evaluated,
                            actions: default);
                    }
                    // Decimal keys compare by value, so frog 10 and 10.0 find the same entry. An
                    // unlisted frog number falls back to DefaultMaxSpeedMph.
                    speed = facts.FrogNumber is decimal frogValue
                        && parameters.SpeedByFrogNumber!.TryGetValue(
                            frogValue, out var mapped)
                        ? mapped
                        : parameters.DefaultMaxSpeedMph!.Value;
                }
            }
            NativeRulebook? rulebook = value.RulebookId is { } identifier
                ? catalog.Rulebooks.FirstOrDefault(
                    item => item.Id == identifier)
                : null;
            // The row's own citation and jurisdiction take precedence over the rulebook's. Empty
            // strings stand in when neither is present.
            actions.Add(new(
                row.Id,
                value.RulebookId,
                row.RuleNumber,
                row.Name,
                row.TriggerType,
                row.ActionType,
                row.ActionParamsJson,
                speed,
                parameters.Reason,
                parameters.SpeedClass,
                row.SourceCitation?.Citation
                    ?? rulebook?.Citation
                    ?? "",
                rulebook?.Edition ?? "",
                rulebook?.Era ?? "",
                row.SourceCitation?.Jurisdiction
                    ?? rulebook?.Jurisdiction
                    ?? "",
                value, facts));
        }
        return Decide(actions.Count > 0, null, evaluated,
            actions.ToImmutable());

        NativeTurnoutSpeedDecision Refuse(
            string? reason,
            NativeOperatingRuleMatchDecision? evaluated = null,
            ImmutableArray<NativeTurnoutSpeedAction> actions = default,
            bool? matched = null)
        {
            return Decide(matched, reason, evaluated, actions);
        }

        NativeTurnoutSpeedDecision Decide(
            bool? matched, string? reason,
            NativeOperatingRuleMatchDecision? evaluated,
            ImmutableArray<NativeTurnoutSpeedAction> actions)
        {
            // When several rules fire, the lowest speed wins. With no actions the speed is null,
            // so a match where every rule was skipped reports matched false with no reason.
            return new(
                matched,
                actions.IsDefaultOrEmpty
                    ? null
                    : actions.Min(row => row.MaximumSpeedMph),
                reason,
                Provenance,
                evaluated?.Evidence
                    ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty,
                actions.IsDefault
                    ? ImmutableArray<NativeTurnoutSpeedAction>.Empty
                    : actions,
                evaluated is null
                    ? ImmutableArray<NativeOperatingRuleInvocation>.Empty
                    : [evaluated.Invocation],
                budget.Used - start,
                facts);
        }
    }

    /// <summary>
    /// Compiles each imported row's parameters at import time, so rows the engine cannot read are
    /// refused before evaluation. The binding passes the context through unchanged.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new(
        "Clamp",
        "TurnoutPositionChanged",
        ["MaxSpeedStep"],
        "turnout_speed_rule_",
        row =>
        {
            try
            {
                CompileParameters(row);
                return NativeOperatingRuleParameterCompilation.Bound(
                    new NativeOperatingRuleParameterBinding(context =>
                        context));
            }
            catch (InvalidDataException error)
            {
                return NativeOperatingRuleParameterCompilation.Refuse(
                    error.Message);
            }
        });

    internal static NativeTurnoutSpeedParameters CompileParameters(
        NativeRule row)
    {
        // Only TurnoutPositionChanged/ClampMaxSpeedStep rows with no AppliesToJson are supported.
        // The exception thrown here becomes a refusal both at import and in Evaluate.
        if (row.TriggerType != "TurnoutPositionChanged"
            || row.ActionType != "ClampMaxSpeedStep"
            || !string.IsNullOrEmpty(row.AppliesToJson))
        {
            throw new InvalidDataException(
                "turnout_speed_rule_parameters_unsupported");
        }
        return NativeTurnoutSpeedParameterCompiler.Read(
            row.ActionParamsJson);
    }
}
