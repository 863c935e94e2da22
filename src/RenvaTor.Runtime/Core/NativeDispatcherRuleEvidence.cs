/*
 * Turns a simulation dispatch command into a validated rule-evaluation request. The builder
 * indexes a layout definition once: route plans, mast-to-node links, known turnout identities, and
 * the panel cell for each graph node. Capture then resolves the command's affected graph nodes and
 * builds one target per node. Each target carries the node's territory scope, the effective
 * rulebooks and the caller's observation, and the request constructor rechecks the command shape
 * and the target list. Every rejection throws InvalidDataException with a short code string.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One rule outcome for a target node; when only the leading fields are given, the defaults
/// describe a system-origin entry that is not an orphaned override.
/// </summary>
internal sealed record NativeDispatcherRuleEvidence(
    Guid TargetNodeId,
    Guid? RulebookId,
    Guid RuleId,
    Guid? OverrideId,
    int Specificity,
    bool? Value,
    string Reason,
    string Origin = "System",
    Guid? BaseSystemRuleId = null,
    Guid? PrimarySourceSectionId = null,
    NativeRuleSourceCitation SourceCitation = null,
    string OverrideReason = null,
    bool IsOrphanedOverride = false);

internal sealed class NativeDispatcherRuleRequest
{
    internal string Action { get; }
    internal string ResourceId { get; }
    internal Guid? TrainId { get; }
    internal string Position { get; }
    internal DateTimeOffset OperatingTimeUtc { get; }
    internal string TerritorySourceSha256 { get; }
    internal ImmutableArray<NativeDispatcherRuleTarget> Targets { get; }

    /// <summary>
    /// Validates everything before assigning, so a constructed request is always well formed.
    /// </summary>
    internal NativeDispatcherRuleRequest(
        string action, string resourceId, Guid? trainId, string position,
        DateTimeOffset operatingTimeUtc, string territorySourceSha256,
        IEnumerable<NativeDispatcherRuleTarget> targets)
    {
        ArgumentNullException.ThrowIfNull(targets);
        // Accepted shape: a 64-character lowercase hex hash, and a time with zero offset that is
        // not MinValue. A "turnout" needs a resource id that round-trips through TurnoutIdentity
        // and a command position. Every other action needs a non-empty lowercase "D"-format Guid
        // and no position. Only "route" needs a non-empty train id; every other action requires a
        // null one.
        if (!Supported(action) || territorySourceSha256 is null ||
            territorySourceSha256.Length != 64 ||
            territorySourceSha256.Any(c => !char.IsAsciiHexDigitLower(c)) ||
            operatingTimeUtc.Offset != TimeSpan.Zero ||
            operatingTimeUtc == DateTimeOffset.MinValue ||
            (action == "turnout"
                ? !TurnoutIdentity.TryParse(resourceId, out TurnoutIdentity identity)
                  || identity.ToString() != resourceId
                : !Guid.TryParseExact(resourceId, "D", out Guid parsed)
                  || parsed == Guid.Empty || parsed.ToString("D") != resourceId)
            || (action == "route"
                ? trainId is null || trainId == Guid.Empty
                : trainId is not null)
            || (action == "turnout"
                ? !ThreeWayTurnoutProtocol.IsCommandPosition(position)
                : position is not null))
            throw new InvalidDataException("dispatcher_rule_command_invalid");
        // The input order is kept; the HashSet only detects nodes that appear twice.
        var values = ImmutableArray.CreateBuilder<NativeDispatcherRuleTarget>();
        var seen = new HashSet<Guid>();
        foreach (var target in targets)
        {
            if (target is null || !seen.Add(target.NodeId))
                throw new InvalidDataException("dispatcher_rule_target_invalid");
            values.Add(target);
        }
        // An empty sequence is rejected separately, so callers can tell a missing target from a
        // bad one.
        if (values.Count == 0)
            throw new InvalidDataException("dispatcher_rule_target_required");
        Action = action; ResourceId = resourceId; TrainId = trainId;
        Position = position; OperatingTimeUtc = operatingTimeUtc;
        TerritorySourceSha256 = territorySourceSha256;
        Targets = values.ToImmutable();
    }

    /// <summary>
    /// These five actions are the only ones a request accepts.
    /// </summary>
    internal static bool Supported(string action)
        => action is "route" or "release-route" or "turnout"
            or "hold-signal" or "release-signal";
}

internal sealed class NativeDispatcherRuleRequestBuilder
{
    private readonly LayoutRuntimeDefinition definition;
    private readonly NativeRulebookCatalog catalog;
    private readonly FrozenDictionary<Guid, SignalRoutePlan> routes;
    private readonly FrozenDictionary<Guid, Guid> mastNodes;
    private readonly FrozenSet<TurnoutIdentity> points;
    /// <summary>
    /// Maps a graph node to its panel cell, or to null when the node appears on more than one cell.
    /// </summary>
    private readonly FrozenDictionary<Guid, Guid?> cellIds;

    internal NativeDispatcherRuleRequestBuilder(
        LayoutRuntimeDefinition definition, NativeRulebookCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(definition);
        ArgumentNullException.ThrowIfNull(catalog);
        // The definition and catalog must share the layout, and the territories must exist and
        // match both organization and layout; CaptureTargets later reads OperatingTerritories
        // without a null check.
        if (definition.LayoutId != catalog.LayoutId ||
            definition.OperatingTerritories is not { } territories ||
            territories.OrganizationId != catalog.OrganizationId ||
            territories.LayoutId != catalog.LayoutId)
            throw new InvalidDataException("dispatcher_rule_territory_unavailable");
        this.definition = definition; this.catalog = catalog;
        // Route plans are read against the set of declared block ids.
        var blockIds = definition.Blocks.Select(block => block.BlockId).ToFrozenSet();
        routes = definition.SignalInterlockingRoutes
            .Select(row => SignalRoutePlan.Read(row, blockIds))
            .ToFrozenDictionary(row => row.Id);
        mastNodes = definition.SignalMasts
            .ToFrozenDictionary(mast => mast.MastId, mast => mast.NodeId);
        points = RuntimeTurnoutDefinitions.Build(definition)
            .Keys.ToFrozenSet();
        cellIds = definition.PanelDocument.TopologyPanels
            .SelectMany(panel => panel.Cells)
            .Where(cell => cell.GraphNodeId.HasValue)
            .GroupBy(cell => cell.GraphNodeId!.Value)
            .ToFrozenDictionary(group => group.Key, group =>
            {
                // Two distinct values are enough to know the cell is ambiguous; for cells A, A, B
                // the result is null, and for A, A it is A.
                var values = group.Select(cell => cell.CellId).Distinct().Take(2)
                    .ToArray();
                return values.Length == 1 ? values[0] : (Guid?)null;
            });
    }

    /// <summary>
    /// Resolves the affected nodes first, then builds the request from them; both steps throw
    /// rather than return a partial result.
    /// </summary>
    internal NativeDispatcherRuleRequest Capture(
        SimulationDispatchCommand command, DateTimeOffset operatingTimeUtc,
        FrozenDictionary<Guid, NativeRuleExpressionContext> observations)
    {
        ArgumentNullException.ThrowIfNull(command);
        ArgumentNullException.ThrowIfNull(observations);
        var nodes = AffectedNodes(command);
        return CaptureTargets(
            command, operatingTimeUtc, observations, nodes);
    }

    /// <summary>
    /// Collects every graph node that the command touches, so that rules can be evaluated at each
    /// one.
    /// </summary>
    internal FrozenSet<Guid> AffectedNodes(SimulationDispatchCommand command)
    {
        var nodes = new HashSet<Guid>();
        switch (command.Action)
        {
            case "route" or "release-route":
                // Guid.TryParse accepts several formats here; the strict lowercase "D" check
                // happens later in the request constructor.
                if (!Guid.TryParse(command.ResourceId, out Guid routeId))
                    throw new InvalidDataException("dispatcher_rule_command_unresolved");
                // A route fails if it is unknown, or its plan carries a refusal reason. It also
                // fails if either mast has no node, or if any of its turnouts is not among the
                // layout's built turnouts.
                if (!routes.TryGetValue(routeId, out SignalRoutePlan route) ||
                    route.RefusalReason is not null ||
                    !mastNodes.TryGetValue(route.EntranceMastId, out Guid entranceNode) ||
                    !mastNodes.TryGetValue(route.ExitMastId, out Guid exitNode) ||
                    route.Turnouts.Keys.Any(point => !points.Contains(point)))
                    throw new InvalidDataException("dispatcher_rule_route_unresolved");
                // The set merges blocks, turnout nodes and both mast nodes, so a node shared by
                // several of them yields a single target.
                nodes.UnionWith(route.Blocks);
                nodes.UnionWith(route.Turnouts.Keys.Select(point => point.NodeId));
                nodes.Add(entranceNode); nodes.Add(exitNode);
                break;
            case "turnout":
                if (!TurnoutIdentity.TryParse(command.ResourceId, out TurnoutIdentity point) ||
                    !points.Contains(point))
                    throw new InvalidDataException("dispatcher_rule_command_unresolved");
                nodes.Add(point.NodeId);
                break;
            case "hold-signal" or "release-signal":
                // Signal commands resolve the mast through SignalIdentities rather than the
                // mastNodes index built above.
                if (!Guid.TryParse(command.ResourceId, out Guid mastId) ||
                    SignalIdentities.For(definition).MastOf(mastId) is not { } mast)
                    throw new InvalidDataException("dispatcher_rule_command_unresolved");
                nodes.Add(mast.NodeId);
                break;
            default:
                throw new InvalidDataException("dispatcher_rule_command_unresolved");
        }
        return nodes.ToFrozenSet();
    }

    private NativeDispatcherRuleRequest CaptureTargets(
        SimulationDispatchCommand command, DateTimeOffset operatingTimeUtc,
        FrozenDictionary<Guid, NativeRuleExpressionContext> observations,
        FrozenSet<Guid> nodes)
    {
        // A single calendar date, taken from the UTC time, drives both binding effectiveness and
        // each target's scope.
        var date = DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime);
        // The same distinct rulebook id array is shared by every target in the request.
        var rulebooks = catalog.Bindings
            .Where(row => row.LayoutId == definition.LayoutId &&
                NativeRuleScopeResolver.Effective(
                    date, row.EffectiveFrom, row.EffectiveTo, false))
            .Select(row => row.SystemRulebookId).Distinct().ToArray();
        var targets = new List<NativeDispatcherRuleTarget>();
        // Sorting the Guids makes the target order independent of hash-set iteration order.
        foreach (var nodeId in nodes.Order())
        {
            var selection = definition.OperatingTerritories.Resolve(
                nodeId, definition.DefaultSignalingSystemCode);
            // A territory refusal or a blank method-of-operation code stops the whole capture; no
            // target is skipped.
            if (selection.RefusalReason is not null ||
                string.IsNullOrWhiteSpace(selection.MethodOfOperationCode))
                throw new InvalidDataException("dispatcher_rule_territory_unresolved");
            // The caller must supply an observation for every affected node.
            if (!observations.TryGetValue(nodeId, out var observation))
                throw new InvalidDataException("dispatcher_rule_observation_missing");
            // The final flag records whether the catalog holds any layout rules at all.
            targets.Add(new NativeDispatcherRuleTarget(
                nodeId,
                new NativeRuleScope(
                    catalog.OrganizationId, definition.LayoutId, date,
                    selection.DivisionId, selection.SubdivisionId,
                    cellId: cellIds.GetValueOrDefault(nodeId),
                    elementInstanceId: nodeId),
                selection.MethodOfOperationCode, rulebooks, observation,
                !catalog.LayoutRules.IsEmpty));
        }
        // The constructor re-applies the action, id, train, position, time and hash checks to the
        // captured command.
        return new NativeDispatcherRuleRequest(
            command.Action, command.ResourceId, command.TrainId,
            command.Position, operatingTimeUtc,
            definition.OperatingTerritories.SourceSha256, targets);
    }
}
