/*
 * Decides whether a ground work action may proceed by evaluating operating rules bound from an
 * organization layout capture. The constructor classifies the capture, binds its catalog together
 * with a compiled default ground-workflow source, and builds the evaluator; if either step
 * refuses, the reason is stored and no evaluator is created. Refusal checks the supplied facts and
 * resolves division and subdivision from the train's block when territories exist. It then packs
 * the facts into a rule expression record and asks the evaluator to authorize a single target. It
 * returns null when the action is allowed and a reason code otherwise.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

sealed class NativeGroundWorkRules
{
    /// <summary>
    /// Non-null only when both capture classification and product binding succeeded; Refusal treats
    /// a null evaluator as a refused construction.
    /// </summary>
    private readonly NativeOperatingRuleEvaluator? evaluator;
    private readonly NativeProductRuleSources? product;
    private readonly Guid organization;
    private readonly Guid layout;
    private readonly LayoutRuntimeDefinition? definition;
    /// <summary>
    /// Holds the reason from classification or binding; stays null when construction succeeds.
    /// </summary>
    private readonly string? refusal;

    internal NativeGroundWorkRules(
        Organizations.OrganizationRuntimeLayoutCapture capture)
    {
        var attachment = NativeOperatingRuleCaptureValidation.Classify(
            capture,
            "ground_rule_");
        // On refusal the remaining fields keep their defaults (empty Guids, nulls), so
        // construction stops here.
        if (attachment.Kind == "refused")
        {
            refusal = attachment.Reason;
            return;
        }
        organization = capture.OrganizationId;
        layout = capture.Definition.LayoutId;
        definition = capture.Definition;
        // The default ground-workflow source is compiled for this organization and layout and
        // bound alongside the capture's catalog.
        product = NativeProductRuleSources.Bind(
            attachment.Catalog,
            new NativeOperatingRuleSource(
                "ground-workflow",
                NativeGroundWorkDefaults.Compile(organization, layout)));
        var defaultBinding = product.Refusal;
        if (defaultBinding != null)
        {
            refusal = defaultBinding;
            return;
        }
        evaluator = new(
            NativeGroundWorkDefaults.Hook,
            product.Sources);
    }

    internal string? Refusal(
        NativeGroundWorkFacts facts,
        DateTimeOffset operatingUtc)
    {
        // A refused construction returns its stored reason, or the fallback code when no reason
        // was recorded.
        if (evaluator is null)
        {
            return refusal ?? "ground_rule_capture_required";
        }
        // Ids must be non-empty, the principal kind must be exactly Human or Npc, and the instant
        // must carry a zero offset; a valid instant expressed at +02:00 is still rejected.
        if (facts.JobId == Guid.Empty ||
            facts.TrainId == Guid.Empty ||
            facts.PrincipalId == Guid.Empty ||
            facts.PrincipalKind is not ("Human" or "Npc") ||
            operatingUtc == DateTimeOffset.MinValue ||
            operatingUtc.Offset != TimeSpan.Zero)
        {
            return "ground_rule_context_invalid";
        }

        // The service date is the UTC calendar day of the operating instant, so 23:30 UTC belongs
        // to that UTC day whatever the local time.
        var serviceDate = DateOnly.FromDateTime(operatingUtc.UtcDateTime);
        // Safe to dereference because a non-null evaluator implies binding succeeded.
        var sources = product!.Select(serviceDate);
        Guid? division = null, subdivision = null;
        var observedTerritory = false;
        // Territory lookup runs only for a non-empty block on a layout with territories; otherwise
        // division and subdivision stay null and are flagged unknown rather than known-absent.
        if (facts.BlockId is { } facilityBlock && facilityBlock != Guid.Empty &&
            definition?.OperatingTerritories is { } territories)
        {
            var resolved = territories.Resolve(
                facilityBlock,
                definition.DefaultSignalingSystemCode);
            // A territory resolution refusal becomes the result directly, before any rule is
            // evaluated.
            if (resolved.RefusalReason is not null)
            {
                return resolved.RefusalReason;
            }
            division = resolved.DivisionId;
            subdivision = resolved.SubdivisionId;
            observedTerritory = true;
        }

        // Absent order or block ids become explicit Null values rather than missing keys, so rule
        // expressions can test them; the block id appears both as train.currentBlock and block.id,
        // and the role under both work and worker.
        var context = NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
            {
                ["work"] = NativeRuleExpressionValue.Record(
                    new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["id"] = NativeRuleExpressionValue.String(facts.JobId.ToString("D")),
                        ["action"] = NativeRuleExpressionValue.String(facts.Action),
                        ["role"] = NativeRuleExpressionValue.String(facts.Role),
                        ["orderId"] = facts.OrderId is { } order
                            ? NativeRuleExpressionValue.String(order.ToString("D"))
                            : NativeRuleExpressionValue.Null
                    }),
                ["train"] = NativeRuleExpressionValue.Record(
                    new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["id"] = NativeRuleExpressionValue.String(facts.TrainId.ToString("D")),
                        ["stopped"] = NativeRuleExpressionValue.Boolean(facts.Stopped),
                        ["currentBlock"] = facts.BlockId is { } trainBlock
                            ? NativeRuleExpressionValue.String(trainBlock.ToString("D"))
                            : NativeRuleExpressionValue.Null
                    }),
                ["block"] = NativeRuleExpressionValue.Record(
                    new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["id"] = facts.BlockId is { } block
                            ? NativeRuleExpressionValue.String(block.ToString("D"))
                            : NativeRuleExpressionValue.Null
                    }),
                ["worker"] = NativeRuleExpressionValue.Record(
                    new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["id"] = NativeRuleExpressionValue.String(facts.PrincipalId.ToString("D")),
                        ["principalKind"] = NativeRuleExpressionValue.String(
                            facts.PrincipalKind),
                        ["role"] = NativeRuleExpressionValue.String(facts.Role)
                    }),
                ["crew"] = NativeRuleExpressionValue.Record(
                    new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["engineerAssigned"] = NativeRuleExpressionValue.Boolean(
                            facts.EngineerAssigned),
                        ["conductorAssigned"] = NativeRuleExpressionValue.Boolean(
                            facts.ConductorAssigned),
                        ["conductorHeld"] = NativeRuleExpressionValue.Boolean(
                            facts.ConductorHeld),
                        ["briefingReviewed"] = NativeRuleExpressionValue.Boolean(
                            facts.BriefingReviewed)
                    })
            }),
            operatingUtc);

        // The target is keyed by the job id and classed as GroundWork; divisionKnown and
        // subdivisionKnown follow whether territory resolution actually ran.
        var target = new NativeOperatingRuleTarget(
            facts.JobId,
            new(
                organization,
                layout,
                serviceDate,
                division,
                subdivision,
                null,
                null,
                facts.JobId,
                elementClasses: ["GroundWork"],
                divisionKnown: observedTerritory,
                subdivisionKnown: observedTerritory),
            context,
            sources);
        // Evaluates one authorize request under the default hook's trigger type, using the same
        // operating instant as the context.
        var decision = evaluator.Evaluate(new(
            NativeGroundWorkDefaults.Hook.TriggerType,
            "authorize",
            operatingUtc,
            [target]));
        // A denial without a reason falls back to a generic denial code.
        return decision.Allowed
            ? null
            : decision.Reason ?? "ground_rule_denied";
    }
}
