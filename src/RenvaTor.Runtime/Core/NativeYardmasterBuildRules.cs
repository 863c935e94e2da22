/*
 * Evaluates yardmaster build plans for one captured layout. The constructor classifies the capture
 * and merges its catalog with the built-in yard defaults. If either step refuses, it keeps the
 * reason and creates no evaluator. Evaluate checks its inputs, picks the rule sources for the
 * operating day, and can resolve division and subdivision from an origin block. It then builds one
 * train target from the plan facts and evaluates it for the "authorize" action.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;
internal sealed partial class NativeYardmasterBuildRules
{
    /// <summary>
    /// A null evaluator means construction was refused, and refusal then holds the reason.
    /// </summary>
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly NativeProductRuleSources? product;
    private readonly Guid organization;
    private readonly Guid layout;
    private readonly string? refusal;
    private readonly LayoutRuntimeDefinition? definition;
    internal NativeYardmasterBuildRules(OrganizationRuntimeLayoutCapture capture)
    {
        NativeOperatingRuleCaptureValidation classified = NativeOperatingRuleCaptureValidation.Classify(capture, "yard_rule_");
        // Returning early leaves organization and layout as Guid.Empty and definition null.
        // Evaluate does not use them in that state, because it throws first.
        if (classified.Kind == "refused") { refusal = classified.Reason; return; }
        organization = capture.OrganizationId;
        layout = capture.Definition.LayoutId;
        definition = capture.Definition;
        // The defaults are compiled per instance for this organization and layout, and are added
        // as one more source beside the captured catalog.
        product = NativeProductRuleSources.Bind(classified.Catalog, new NativeOperatingRuleSource(NativeYardmasterBuildDefaults.SourceId,
            NativeYardmasterBuildDefaults.Compile(organization, layout)));
        string? productRefusal = product.Refusal;
        if (productRefusal is not null) { refusal = productRefusal; return; }
        evaluator = new(NativeYardmasterBuildDefaults.Hook, product.Sources);
    }
    internal NativeOperatingRuleDecision Evaluate(Guid trainId, SimulationYardmasterPlan plan,
        ImmutableArray<SimulationConductorEquipment> power, IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        DateTimeOffset operatingUtc, Guid? originBlockId = null)
    {
        // The offset must be exactly zero. For example, 12:00+01:00 throws even though it is the
        // same instant as 11:00Z.
        if (trainId == Guid.Empty || operatingUtc == DateTimeOffset.MinValue || operatingUtc.Offset != TimeSpan.Zero)
            throw new InvalidDataException("yard_rule_context_invalid");
        // Rethrows the stored construction refusal. The capture_required reason is used only when
        // no refusal was stored.
        if (evaluator is null) throw new InvalidDataException(refusal ?? "yard_rule_capture_required");
        // The rule day is the UTC calendar date. For example, 2026-03-01T23:30Z selects March 1.
        DateOnly day = DateOnly.FromDateTime(operatingUtc.UtcDateTime);
        // product is non-null here, because evaluator is only assigned after product was bound.
        ImmutableArray<NativeOperatingRuleSourceSelection> selections = product!.Select(day);
        Guid? division = null, subdivision = null;
        bool territory = false;
        // Without an origin block or territory data, division and subdivision stay null and are
        // marked unknown.
        if (originBlockId is not null && definition?.OperatingTerritories is { } territories)
        {
            OperatingTerritorySelection resolved = territories.Resolve(originBlockId.Value, definition.DefaultSignalingSystemCode);
            // A territory that fails to resolve stops evaluation instead of falling back to
            // unknown.
            if (resolved.RefusalReason is not null) throw new InvalidDataException(resolved.RefusalReason);
            division = resolved.DivisionId;
            subdivision = resolved.SubdivisionId;
            territory = true;
        }
        // The train id serves as both the target id and the element instance, with the single
        // class "Train".
        NativeOperatingRuleTarget target = new(trainId,
            new(organization, layout, day, division, subdivision, elementInstanceId: trainId,
                elementClasses: ["Train"], divisionKnown: territory, subdivisionKnown: territory),
            Facts(trainId, plan, power, inventory, operatingUtc), selections);
        // The request carries exactly one target, so the decision covers this train alone.
        return evaluator.Evaluate(new(NativeYardmasterBuildDefaults.Hook.TriggerType, "authorize", operatingUtc, [target]));
    }

    /// <summary>
    /// The facts a build rule reads under the "train" root: the train, its planned cars with their
    /// inventory type and length, and its power. A car missing from the inventory reads as an
    /// empty type with no length.
    /// </summary>
    private static NativeRuleExpressionContext Facts(Guid trainId, SimulationYardmasterPlan plan,
        ImmutableArray<SimulationConductorEquipment> power, IReadOnlyDictionary<Guid, RuntimeRollingStock> inventory,
        DateTimeOffset operatingUtc)
    {
        // Default arrays become empty, so Length returns 0 and Select does not throw.
        ImmutableArray<Guid> cars = plan.CarIds.IsDefault ? [] : plan.CarIds;
        ImmutableArray<SimulationConductorEquipment> units = power.IsDefault ? [] : power;
        NativeRuleExpressionValue train = NativeRuleExpressionValue.Record(
            ("id", NativeRuleExpressionValue.String(trainId.ToString("D"))),
            ("carCount", NativeRuleExpressionValue.Number(cars.Length)),
            ("lengthMm", NativeRuleExpressionValue.Number((decimal)plan.LengthMm)),
            ("powerCount", NativeRuleExpressionValue.Number(units.Length)),
            ("cars", NativeRuleExpressionValue.List(cars.Select(id => NativeRuleExpressionValue.Record(
                ("id", NativeRuleExpressionValue.String(id.ToString("D"))),
                ("type", NativeRuleExpressionValue.String(inventory.TryGetValue(id, out var stock) ? stock.RollingStockType ?? "" : "")),
                ("lengthMm", NativeRuleExpressionValue.Number(inventory.TryGetValue(id, out var sized) ? (decimal)sized.LengthMm : 0m)))))),
            ("power", NativeRuleExpressionValue.List(units.Select(unit => NativeRuleExpressionValue.Record(
                ("id", NativeRuleExpressionValue.String(unit.RollingStockId.ToString("D"))),
                ("type", NativeRuleExpressionValue.String(unit.RollingStockType ?? "")),
                ("locomotive", NativeRuleExpressionValue.Boolean(unit.IsLocomotive)))))));
        // The operating time is passed with the facts, so rule expressions evaluate at that
        // instant.
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(("train", train)), operatingUtc);
    }
}
