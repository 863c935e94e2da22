/*
 * Runs dispatcher authorization requests through the shared operating rule engine, with one
 * rulebook catalog as the only rule source. Evaluate maps each request target to an engine target
 * that selects that target's rulebook ids from the catalog source. Each engine target also carries
 * a factory that builds its expression context on demand. After one invocation under the request's
 * action, the engine's decision and evidence are copied into dispatcher records, with two reason
 * codes renamed, and the budget units spent are reported. Context lays dispatcher, territory,
 * target and operations records over the target's own observation roots.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Work is the budget consumed by this call alone, so a budget shared across several calls still
/// yields per-call figures.
/// </summary>
internal sealed record NativeDispatcherRuleDecision(
    bool Allowed,
    string? Reason,
    string SourceSha256,
    NativeDispatcherRuleRequest Request,
    ImmutableArray<NativeDispatcherRuleEvidence> Evidence,
    int Work);

internal sealed class NativeDispatcherRuleEvaluator
{
    internal const int MaximumEvidence = 4096;
    internal const string ActionPrefix = "dispatcher.authorize.";

    private readonly NativeRulebookCatalog catalog;
    private readonly NativeOperatingRuleSource source;
    private readonly NativeOperatingRuleEvaluator engine;

    internal NativeDispatcherRuleEvaluator(NativeRulebookCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(catalog);
        this.catalog = catalog;
        // This one source is built once per catalog, and its Id is what every target's selection
        // names.
        source = new NativeOperatingRuleSource(catalog.SourceSha256, catalog, null, null);
        engine = new NativeOperatingRuleEvaluator(Hook, [source]);
    }

    internal NativeDispatcherRuleDecision Evaluate(
        NativeDispatcherRuleRequest request,
        NativeRuleEvaluationBudget? budget = null)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Without a caller budget, each call gets a fresh one of 1,000,000 units. Recording Used
        // first lets a shared budget report only this call's share: 250 used before and 900 after
        // gives Work 650.
        budget ??= new NativeRuleEvaluationBudget(1000000);
        var before = budget.Used;
        var targets = ImmutableArray.CreateBuilder<NativeOperatingRuleTarget>();
        foreach (var rule in request.Targets)
        {
            var current = rule;
            // The context is passed as a factory, so Context runs only if the engine calls it for
            // this target.
            targets.Add(new NativeOperatingRuleTarget(
                current.NodeId,
                current.Scope,
                current.Observations,
                new[] { new NativeOperatingRuleSourceSelection(source.Id, current.RulebookIds) },
                () => Context(request, current)));
        }
        // The request's Action is passed straight to the engine as the invocation's action.
        var decision = engine.Evaluate(new NativeOperatingRuleInvocation(
            Hook.TriggerType,
            request.Action,
            request.OperatingTimeUtc,
            targets.ToImmutable()), budget);
        // The decision reports the catalog's hash, and both the top-level reason and each evidence
        // reason pass through MapReason.
        return new NativeDispatcherRuleDecision(
            decision.Allowed,
            MapReason(decision.Reason),
            catalog.SourceSha256,
            request,
            [.. decision.Evidence.Select(row => new NativeDispatcherRuleEvidence(
                row.TargetId,
                row.RulebookId,
                row.RuleId,
                row.OverrideId,
                row.Specificity,
                row.Value,
                MapReason(row.Reason),
                row.Origin,
                row.BaseSystemRuleId,
                row.PrimarySourceSectionId,
                row.SourceCitation,
                row.OverrideReason,
                row.IsOrphanedOverride))],
            budget.Used - before);
    }

    /// <summary>
    /// Renames the two rulebook codes that carry the engine's "dispatcher_rule_" prefix to their
    /// dispatcher names; every other value, null included, is returned unchanged.
    /// </summary>
    private static string? MapReason(string? reason) => reason switch
    {
        "dispatcher_rule_rulebook_unavailable" => "dispatcher_rulebook_unavailable",
        "dispatcher_rule_rulebook_not_bound" => "dispatcher_rulebook_not_bound",
        _ => reason
    };

    /// <summary>
    /// All keys compare case-insensitively. Optional request fields are left out when absent, while
    /// a known division or subdivision without an id becomes an explicit Null. An unknown one is
    /// omitted, so rules can tell "known to be none" from "not known".
    /// </summary>
    private static NativeRuleExpressionContext Context(
        NativeDispatcherRuleRequest request,
        NativeDispatcherRuleTarget target)
    {
        var root = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Action"] = NativeRuleExpressionValue.String(request.Action),
            ["ResourceId"] = NativeRuleExpressionValue.String(request.ResourceId)
        };
        if (request.TrainId is { } trainId)
            root["TrainId"] = NativeRuleExpressionValue.String(trainId.ToString("D"));
        if (request.Position is not null)
            root["Position"] = NativeRuleExpressionValue.String(request.Position);
        var territory = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["MethodOfOperation"] = NativeRuleExpressionValue.String(target.MethodOfOperation)
        };
        if (target.Scope.DivisionKnown)
            territory["DivisionId"] = target.Scope.DivisionId is { } division
                ? NativeRuleExpressionValue.String(division.ToString("D"))
                : NativeRuleExpressionValue.Null;
        if (target.Scope.SubdivisionKnown)
            territory["SubdivisionId"] = target.Scope.SubdivisionId is { } subdivision
                ? NativeRuleExpressionValue.String(subdivision.ToString("D"))
                : NativeRuleExpressionValue.Null;
        var element = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Id"] = NativeRuleExpressionValue.String(target.NodeId.ToString("D"))
        };
        // Classes are sorted ordinally so the list order does not depend on the order of the
        // scope's set.
        if (target.Scope.ElementClassesKnown)
            element["Classes"] = NativeRuleExpressionValue.List(
                target.Scope.ElementClasses.Order(StringComparer.Ordinal)
                    .Select(NativeRuleExpressionValue.String));
        var operations = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Date"] = NativeRuleExpressionValue.String(
                target.Scope.OperatingDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ["OperatingTime"] = NativeRuleExpressionValue.DateTime(request.OperatingTimeUtc)
        };
        // The four dispatcher records are added on top of the context built from the target's
        // observation roots and the request's operating time.
        return NativeRuleExpressionContext.Create(target.Observations.Roots, request.OperatingTimeUtc)
            .WithRoots(new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
            {
                ["dispatcher"] = NativeRuleExpressionValue.Record(root),
                ["territory"] = NativeRuleExpressionValue.Record(territory),
                ["target"] = NativeRuleExpressionValue.Record(element),
                ["operations"] = NativeRuleExpressionValue.Record(operations)
            });
    }

    /// <summary>
    /// The hook fixes the action prefix, the trigger name, the five action names and the
    /// "dispatcher_rule_" reason prefix that MapReason rewrites.
    /// </summary>
    private static readonly NativeOperatingRuleHook Hook = new(
        ActionPrefix,
        "BeforeDispatcherCommand",
        ["route", "release-route", "turnout", "hold-signal", "release-signal"],
        "dispatcher_rule_");
}
