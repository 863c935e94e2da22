/*
 * Turns a route authorization request into a native operating-rule invocation and maps the
 * evaluator's verdict to a route decision. NativeRouteOperatingRules binds rule sources from an
 * organization layout capture and, when they bind, builds a request builder that precomputes
 * frozen lookups for routes, masts, turnouts, edges and panel cells. Evaluate passes each request
 * through the builder's Capture, which gathers the nodes the route touches and creates one target
 * per node with its scope, expression context and shared source selections. Switch occupancy is
 * read through a per-call memo, so the reason given for a failed switch-detector rule uses the
 * reading captured for that target.
 */
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Channels;
using Microsoft.Data.Sqlite;
using Microsoft.Extensions.DependencyInjection;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Authentication;
using RenvaTor.Runtime.Core.Organizations;
using RenvaTor.Runtime.Core.Realtime;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Builds the native operating-rule invocation for a route authorization
/// request, with one target per node the route touches.
/// </summary>
internal sealed class NativeRouteOperatingRuleRequestBuilder
{
    private readonly LayoutRuntimeDefinition definition;
    private readonly Guid organizationId;
    private readonly NativeRouteOperatingRuleSources sources;
    /// <summary>
    /// Route plans keyed by route id, read against the layout's block ids. A plan that carries a
    /// refusal reason is kept here but rejected by Capture.
    /// </summary>
    private readonly FrozenDictionary<Guid, SignalRoutePlan> routes;
    private readonly FrozenDictionary<Guid, Guid> mastNodes;
    private readonly FrozenSet<TurnoutIdentity> points;
    private readonly FrozenDictionary<Guid, RuntimeGraphEdge> edges;
    /// <summary>
    /// Panel cell per graph node, non-null only when exactly one distinct cell id maps to that
    /// node.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid?> cellIds;
    private readonly FrozenDictionary<Guid, ImmutableArray<RuntimePanelCell>> cellsByNode;
    private readonly BlockDesignations designations;

    /// <summary>
    /// Resolves every lookup once, so each Capture only reads frozen collections; malformed data
    /// surfaces here as InvalidDataException, which NativeRouteOperatingRules turns into failed
    /// sources.
    /// </summary>
    internal NativeRouteOperatingRuleRequestBuilder(
        LayoutRuntimeDefinition definition,
        Guid organizationId,
        NativeRouteOperatingRuleSources sources)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(sources);
        // An empty organization id cannot scope rules, so construction is refused rather than
        // producing scopes for no organization.
        if (organizationId == Guid.Empty) throw new InvalidDataException("route_rule_scope_changed");
        this.definition = definition;
        this.organizationId = organizationId;
        this.sources = sources;
        designations = BlockDesignations.For(definition);
        var blockIds = definition.Blocks.Select(block => block.BlockId)
            .ToFrozenSet();
        routes = definition.SignalInterlockingRoutes
            .Select(row => SignalRoutePlan.Read(row, blockIds))
            .ToFrozenDictionary(row => row.Id);
        mastNodes = definition.SignalMasts.ToFrozenDictionary(mast => mast.MastId, mast => mast.NodeId);
        points = RuntimeTurnoutDefinitions.Build(definition).Keys.ToFrozenSet();
        edges = definition.Edges.ToFrozenDictionary(row => row.Id);
        var cells = definition.PanelDocument.TopologyPanels.SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId != null).ToArray();
        cellsByNode = cells.GroupBy(cell => cell.GraphNodeId!.Value)
            .ToFrozenDictionary(group => group.Key, group => group.ToImmutableArray());
        // Take(2) is enough to tell one distinct cell from many: a node with cell ids A, A maps to
        // A, while A, B or no cells map to null.
        cellIds = cellsByNode.ToFrozenDictionary(
            group => group.Key,
            group => group.Value.Select(cell => cell.CellId).Distinct().Take(2).ToArray() is [var only]
                ? only
                : (Guid?)null);
    }

    internal NativeOperatingRuleInvocation Capture(
        Guid routeId,
        Guid trainId,
        DateTimeOffset operatingTimeUtc,
        double? trainLengthMm,
        string origin)
    {
        if (origin is not ("Human" or "Npc" or "Schedule" or "Automation"))
            throw new InvalidDataException("route_rule_origin_invalid");
        if (routeId == Guid.Empty || trainId == Guid.Empty)
            throw new InvalidDataException("route_rule_route_unresolved");
        // This overload passes no switch callback, so every target reports SwitchOccupancy.None.
        return Capture(routeId, NativePhysicalRouteSubject.Bound(trainId), operatingTimeUtc, trainLengthMm, origin);
    }

    internal NativeOperatingRuleInvocation Capture(
        Guid routeId,
        NativePhysicalRouteSubject subject,
        DateTimeOffset operatingTimeUtc,
        double? trainLengthMm,
        string origin,
        Func<Guid, SwitchOccupancy>? switches = null)
    {
        if (origin is not ("Human" or "Npc" or "Schedule" or "Automation"))
            throw new InvalidDataException("route_rule_origin_invalid");
        // The subject must be in one of its two defined states; any other value is treated like an
        // unresolved route.
        if (routeId == Guid.Empty || (!subject.IsUnbound && !subject.IsBound))
            throw new InvalidDataException("route_rule_route_unresolved");
        // The route must be known, unrefused, have both masts placed on nodes, and use only
        // turnouts the layout defines; any miss rejects the whole request instead of producing
        // partial targets.
        if (!routes.TryGetValue(routeId, out var route)
            || route.RefusalReason != null
            || !mastNodes.TryGetValue(route.EntranceMastId, out var entranceNode)
            || !mastNodes.TryGetValue(route.ExitMastId, out var exitNode)
            || route.Turnouts.Keys.Any(point => !points.Contains(point)))
            throw new InvalidDataException("route_rule_route_unresolved");
        // The set removes duplicates, so a node that is both a block and a mast node yields a
        // single target.
        var nodes = new HashSet<Guid>(route.Blocks);
        nodes.UnionWith(route.Turnouts.Keys.Select(point => point.NodeId));
        nodes.Add(entranceNode);
        nodes.Add(exitNode);
        if (nodes.Count == 0) throw new InvalidDataException("route_rule_route_unresolved");
        // The rule date is the UTC calendar date, so a time of 23:30 at -02:00 counts as the next
        // day.
        var date = DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime);
        // Selections are computed once and shared by every target, so all nodes are judged against
        // the same rule sources for this date.
        var selections = Selections(date);
        var targets = new List<NativeOperatingRuleTarget>();
        // Sorting the node ids makes target order stable for equal requests, whatever the set's
        // iteration order.
        foreach (var node in nodes.Order())
        {
            // The switch callback, when given, is called once per node here while building that
            // node's context.
            var context = Context(routeId, subject, node, trainLengthMm, date, operatingTimeUtc, origin,
                switches is null ? SwitchOccupancy.None : switches(node));
            targets.Add(new NativeOperatingRuleTarget(node, Scope(node, date), context, selections));
        }
        return new NativeOperatingRuleInvocation(
            NativeRouteOperatingRuleDefaults.Hook.TriggerType,
            "authorize",
            operatingTimeUtc,
            targets);
    }

    /// <summary>
    /// Without a product there is nothing to select rules from, so capture fails rather than
    /// evaluating an empty rule set.
    /// </summary>
    private NativeOperatingRuleSourceSelection[] Selections(DateOnly date) =>
        sources.Product?.Select(date).ToArray() ?? throw new InvalidDataException("route_rule_capture_required");

    internal NativeRuleScope ScopeFor(Guid node, DateOnly date) => Scope(node, date);

    /// <summary>
    /// Both known flags are set only when a territory catalog exists and resolves the node without
    /// refusal; otherwise division and subdivision stay null and unknown.
    /// </summary>
    private NativeRuleScope Scope(Guid node, DateOnly date)
    {
        Guid? division = null, subdivision = null;
        var complete = false;
        var geographic = false;
        var catalog = definition.OperatingTerritories;
        if (catalog is not null)
        {
            var resolved = catalog.Resolve(node, definition.DefaultSignalingSystemCode);
            if (resolved.RefusalReason is null)
            {
                division = resolved.DivisionId;
                subdivision = resolved.SubdivisionId;
                complete = true;
                geographic = true;
            }
        }
        return new NativeRuleScope(
            organizationId,
            definition.LayoutId,
            date,
            division,
            subdivision,
            cellId: cellIds.GetValueOrDefault(node),
            elementInstanceId: node,
            divisionKnown: complete,
            subdivisionKnown: geographic);
    }

    /// <summary>
    /// Builds the five roots rules can reference: train, target, route, operations and request.
    /// Keys in each root except route are case-insensitive.
    /// </summary>
    private NativeRuleExpressionContext Context(
        Guid routeId,
        NativePhysicalRouteSubject subject,
        Guid node,
        double? trainLengthMm,
        DateOnly date,
        DateTimeOffset operatingTimeUtc,
        string origin,
        SwitchOccupancy switchOccupancy)
    {
        var train = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase);
        // An unbound subject has no train id, so the train root stays empty and length is never
        // exposed.
        if (subject.TrainId is { } trainId)
        {
            train["Id"] = NativeRuleExpressionValue.String(trainId.ToString("D"));
            // Only a positive length is published; null, zero or negative lengths leave LengthMm
            // absent.
            if (trainLengthMm is > 0d) train["LengthMm"] = NativeRuleExpressionValue.Number((decimal)trainLengthMm.Value);
        }
        var target = new Dictionary<string, NativeRuleExpressionValue>(StringComparer.OrdinalIgnoreCase)
        {
            ["Id"] = NativeRuleExpressionValue.String(node.ToString("D")),
            ["SwitchOccupied"] = NativeRuleExpressionValue.Boolean(switchOccupancy.FailSafeOccupied),
            ["SwitchHasDetector"] = NativeRuleExpressionValue.Boolean(switchOccupancy.HasDetector),
            ["SwitchOccupancyKnown"] = NativeRuleExpressionValue.Boolean(
                switchOccupancy.OccupancyKnown)
        };
        // TrackClass and the mapped edge fields are added only when a value resolves, so rules
        // must allow for them being missing.
        if (TrackClass(node) is { } trackClass)
            target["TrackClass"] = NativeRuleExpressionValue.String(trackClass);
        if (MappedEdge(node) is { } measuredEdge)
        {
            target["MappedEdgeId"] = NativeRuleExpressionValue.String(measuredEdge.Edge.ToString("D"));
            target["MappedEdgeLengthMm"] = NativeRuleExpressionValue.Number(RuntimeDefinitionJson.ExactDecimal(measuredEdge.LengthMm));
        }
        var operations = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Date"] = NativeRuleExpressionValue.String(date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)),
            ["OperatingTime"] = NativeRuleExpressionValue.DateTime(operatingTimeUtc)
        };
        var request = new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["Origin"] = NativeRuleExpressionValue.String(origin)
        };
        return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record([]),
            operatingTimeUtc).WithRoots(new Dictionary<string, NativeRuleExpressionValue>(
            StringComparer.OrdinalIgnoreCase)
        {
            ["train"] = NativeRuleExpressionValue.Record(train),
            ["target"] = NativeRuleExpressionValue.Record(target),
            ["route"] = NativeRuleExpressionValue.Record(new Dictionary<string, NativeRuleExpressionValue>
            {
                ["Id"] = NativeRuleExpressionValue.String(routeId.ToString("D"))
            }),
            ["operations"] = NativeRuleExpressionValue.Record(operations),
            ["request"] = NativeRuleExpressionValue.Record(request)
        });
    }

    private string? TrackClass(Guid nodeId) => designations.ResourceClass(nodeId).Value;

    /// <summary>
    /// Finds the single measured edge drawn in this node's panel cells and returns it only if it is
    /// reachable from the node through unmeasured edges in those cells; two different candidates,
    /// no candidate, or an unknown edge id give null.
    /// </summary>
    private (Guid Edge, double LengthMm)? MappedEdge(Guid nodeId)
    {
        Guid? candidate = null;
        var graph = new List<RuntimeGraphEdge>();
        foreach (var cell in cellsByNode.GetValueOrDefault(nodeId, ImmutableArray<RuntimePanelCell>.Empty))
        {
            if (cell.GraphEdgeId is not { } edgeId) continue;
            // Unmeasured edges are collected, without duplicates, as connectors; any other edge
            // id, including one not in the layout, competes as the candidate.
            if (edges.TryGetValue(edgeId, out var piece) && !piece.IsMeasured)
            {
                if (graph.All(row => row.Id != piece.Id)) graph.Add(piece);
                continue;
            }
            if (candidate is null) candidate = edgeId;
            else if (candidate.Value != edgeId) return null;
        }
        if (candidate is not { } mappedId || !edges.TryGetValue(mappedId, out var mapped)) return null;
        // Grows the connected set to a fixed point: an edge is taken only when exactly one end is
        // already connected. For node N with unmeasured N-A and measured A-B, the set becomes N, A
        // and the A-B edge is returned.
        var connected = new HashSet<Guid> { nodeId };
        var changed = true;
        while (changed)
        {
            changed = false;
            foreach (var piece in graph)
            {
                if (connected.Contains(piece.SourceNodeId) == connected.Contains(piece.TargetNodeId)) continue;
                connected.Add(piece.SourceNodeId);
                connected.Add(piece.TargetNodeId);
                changed = true;
            }
        }
        return connected.Contains(mapped.SourceNodeId) || connected.Contains(mapped.TargetNodeId)
            ? (mapped.Id, mapped.LengthMm) : null;
    }
}

/// <summary>
/// Holds either bound sources with a request builder, or sources whose refusal explains why
/// evaluation is denied.
/// </summary>
internal sealed class NativeRouteOperatingRules
{
    private readonly NativeRouteOperatingRuleRequestBuilder? builder;

    internal NativeRouteOperatingRuleSources Sources { get; }
    internal NativeRouteOperatingRuleRequestBuilder? RequestBuilder => builder;
    internal const string SwitchOccupied = "route_switch_occupied";
    internal const string SwitchOccupancyUnknown = "route_switch_occupancy_unknown";

    internal NativeRouteOperatingRules(OrganizationRuntimeLayoutCapture capture)
    {
        var sources = NativeRouteOperatingRuleSources.Bind(capture);
        NativeRouteOperatingRuleRequestBuilder? requestBuilder = null;
        if (sources.Refusal is null)
        {
            // A builder failure is not thrown to the caller; its message becomes the refusal,
            // keeping the catalog revision or 0 when none is present.
            try { requestBuilder = new NativeRouteOperatingRuleRequestBuilder(capture.Definition, capture.OrganizationId, sources); }
            catch (InvalidDataException error)
            {
                sources = NativeRouteOperatingRuleSources.Fail(error.Message,
                    capture.Rulebooks?.Scope.CatalogRevision ?? 0);
            }
        }
        Sources = sources;
        builder = requestBuilder;
    }

    /// <summary>
    /// Returns null when the builder could not be built, so callers must handle a missing
    /// geographic scope.
    /// </summary>
    internal NativeRuleScope? GeographicScope(Guid node, DateOnly date) =>
        builder?.ScopeFor(node, date);

    internal NativeRouteOperatingRuleDecision Evaluate(
        Guid routeId,
        Guid trainId,
        DateTimeOffset operatingTimeUtc,
        double? trainLengthMm,
        string origin,
        NativeRuleEvaluationBudget? budget = null) =>
            Evaluate(routeId, NativePhysicalRouteSubject.Bound(trainId), operatingTimeUtc, trainLengthMm,
                origin, budget);

    internal NativeRouteOperatingRuleDecision Evaluate(
        Guid routeId,
        NativePhysicalRouteSubject subject,
        DateTimeOffset operatingTimeUtc,
        double? trainLengthMm,
        string origin,
        NativeRuleEvaluationBudget? budget = null,
        Func<Guid, SwitchOccupancy>? switches = null)
    {
        // A bound refusal denies every request without evaluating and reports zero work.
        if (Sources.Refusal is { } refusal)
            return new NativeRouteOperatingRuleDecision(false, refusal, Sources.Provenance,
                ImmutableArray<NativeOperatingRuleEvidence>.Empty, 0);
        if (builder is null || Sources.Evaluator is null)
            return new NativeRouteOperatingRuleDecision(false, "route_rule_capture_required",
                Sources.Provenance, ImmutableArray<NativeOperatingRuleEvidence>.Empty, 0);
        // Memoizes each node's switch reading so the callback runs at most once per node and the
        // reason lookup below sees the same value used in the target context.
        var switchReads = new Dictionary<Guid, SwitchOccupancy>();
        var targetObserver = switches is null ? null : new Func<Guid, SwitchOccupancy>(node =>
            switchReads.TryGetValue(node, out var current) ? current
                : switchReads[node] = switches(node));
        var decision = Sources.Evaluator.Evaluate(builder.Capture(routeId, subject, operatingTimeUtc,
            trainLengthMm, origin, targetObserver), budget);
        // A denial caused by the switch-detector rule is reworded by whether occupancy was known
        // for the first failing target; without a reading, SwitchOccupancy.None decides. Other
        // denials and all allowed decisions keep the evaluator's reason.
        var reason = decision.Allowed ? decision.Reason
            : decision.Evidence.FirstOrDefault(row =>
                row.RuleId == NativeRouteOperatingRuleDefaults.SwitchDetectorRuleId
                    && row.Value == false) is { } occupancy
                ? switchReads.GetValueOrDefault(occupancy.TargetId, SwitchOccupancy.None).OccupancyKnown
                    ? SwitchOccupied
                    : SwitchOccupancyUnknown
                : decision.Reason;
        return new NativeRouteOperatingRuleDecision(decision.Allowed, reason,
            Sources.Provenance, decision.Evidence, decision.Work);
    }
}
