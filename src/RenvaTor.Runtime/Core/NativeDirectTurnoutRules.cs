/*
 * Decides whether one turnout command is allowed under the house default rules compiled for the
 * captured organization and layout, together with any catalog overrides aimed at those rules. The
 * constructor either records a refusal reason or builds an evaluator, and construction stops early
 * on any refusal. Refusal first returns that stored reason when no evaluator exists. Otherwise it
 * validates the call, selects rule sources for the operating date and packs turnout, command,
 * layout and control facts into one expression record. It then runs a single authorize invocation
 * and returns null when allowed or a reason code when denied.
 */
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeDirectTurnoutRules
{
    internal const string SwitchOccupied = "turnout_occupied";
    internal const string SwitchOccupancyUnknown = "turnout_occupancy_unknown";

    private readonly NativeOperatingRuleEvaluator evaluator;
    private readonly NativeProductRuleSources product;
    private readonly Guid organization;
    private readonly Guid layout;
    private readonly string refusal;

    internal NativeDirectTurnoutRules(OrganizationRuntimeLayoutCapture capture)
    {
        // A "refused" classification returns before organization, layout, product and evaluator
        // are set, so every later Refusal call answers with this reason.
        var mandatory = NativeOperatingRuleCaptureValidation.Classify(capture, NativeDirectTurnoutDefaults.Hook.RefusalPrefix);
        if (mandatory.Kind == "refused")
        {
            refusal = mandatory.Reason;
            return;
        }
        organization = capture.OrganizationId;
        layout = capture.Definition.LayoutId;
        var house = NativeDirectTurnoutDefaults.Compile(organization, layout);
        var catalog = mandatory.Catalog;
        // Only overrides whose RuleId names a compiled house rule are passed on; a null catalog
        // gives a null override sequence rather than an empty one.
        product = NativeProductRuleSources.Bind(catalog, new NativeOperatingRuleSource(
            house.SourceSha256,
            house,
            catalog?.Overrides.Where(row => house.Rules.Any(rule => rule.Id == row.RuleId)),
            null));
        var binding = product.Refusal;
        // A binding refusal also leaves the evaluator null, so no rules run.
        if (binding is not null) { refusal = binding; return; }
        evaluator = new NativeOperatingRuleEvaluator(
            NativeDirectTurnoutDefaults.Hook,
            product.Sources);
    }

    internal string? Refusal(
        TurnoutIdentity point,
        TurnoutControlType controlType,
        string commandKind,
        ImmutableArray<NativeDirectTurnoutControlFact> controls,
        DateTimeOffset operatingUtc,
        NativeRuleScope scope,
        string operatingStyle = "Operations",
        SwitchOccupancy switchOccupancy = default)
    {
        // The fallback code covers a refusal path whose reason is null.
        if (evaluator is null) return refusal ?? "direct_turnout_rule_capture_required";
        // Every check shares one generic code: command kind must be one of three literals,
        // controls at most 4096 with non-empty unique ids and speed steps 0 to 128, time a
        // non-default UTC instant, scope matching this organization, layout and turnout node, and
        // operating style already in canonical form.
        if (!point.IsValid || !Enum.IsDefined(controlType)
            || commandKind is not "powered" and not "manual-report" and not "manual-request"
            || controls.IsDefault || controls.Length > 4096
            || controls.Any(row => row.Id == Guid.Empty
                || row.AppliedSpeedStep is < 0 or > 128)
            || controls.Select(row => row.Id).Distinct().Count() != controls.Length
            || operatingUtc == default || operatingUtc.Offset != TimeSpan.Zero
            || scope.OrganizationId != organization || scope.LayoutId != layout
            || scope.ElementInstanceId != point.NodeId
            || LayoutOperatingStyleProtocol.Canonical(operatingStyle) != operatingStyle)
            return "direct_turnout_rule_context_invalid";
        // The date comes from the UTC instant, so a command issued just before UTC midnight
        // selects that day's sources whatever the local clock reads.
        var date = DateOnly.FromDateTime(operatingUtc.UtcDateTime);
        var selections = product.Select(date);
        var context = NativeRuleExpressionContext.Create(
            NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
            {
                ["turnout"] = NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
                {
                    ["id"] = NativeRuleExpressionValue.String(point.ToString()),
                    ["controlType"] = NativeRuleExpressionValue.String(controlType.ToString()),
                    ["hasDetector"] = NativeRuleExpressionValue.Boolean(switchOccupancy.HasDetector),
                    ["occupied"] = NativeRuleExpressionValue.Boolean(switchOccupancy.FailSafeOccupied),
                    ["occupancyKnown"] = NativeRuleExpressionValue.Boolean(switchOccupancy.OccupancyKnown)
                }),
                ["command"] = NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
                {
                    ["kind"] = NativeRuleExpressionValue.String(commandKind)
                }),
                ["layout"] = NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
                {
                    ["operatingStyle"] = NativeRuleExpressionValue.String(operatingStyle)
                }),
                ["controls"] = NativeRuleExpressionValue.List(controls.Select(
                    row => NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["id"] = NativeRuleExpressionValue.String(row.Id.ToString("D")),
                        ["appliedSpeedStep"] = NativeRuleExpressionValue.Number(row.AppliedSpeedStep),
                        ["pending"] = NativeRuleExpressionValue.Boolean(row.Pending),
                        ["motionUncertain"] = NativeRuleExpressionValue.Boolean(row.MotionUncertain)
                    })))
            }),
            operatingUtc);
        // Exactly one target is built, keyed by the turnout node, so the decision concerns this
        // turnout alone.
        var target = new NativeOperatingRuleTarget(
            point.NodeId, scope, context, selections);
        var decision = evaluator.Evaluate(new NativeOperatingRuleInvocation(
            NativeDirectTurnoutDefaults.Hook.TriggerType,
            "authorize",
            operatingUtc, new[] { target }));
        if (decision.Allowed) return null;
        // On denial, a false result from the detector rule takes precedence over the engine's
        // reason, and OccupancyKnown picks the code: known gives occupied, unknown gives the
        // occupancy-unknown code.
        if (decision.Evidence.Any(row => row.RuleId == NativeDirectTurnoutDefaults.SwitchDetectorRuleId
            && row.Value == false))
            return switchOccupancy.OccupancyKnown
                ? SwitchOccupied
                : SwitchOccupancyUnknown;
        // Any other denial passes the engine's reason through, with a fixed code when it is null.
        return decision.Reason ?? "direct_turnout_rule_denied";
    }
}
