/*
 * Decides whether a dispatcher command on the physical layout is allowed by the organization's
 * rulebook, returning null to allow it or a reason string to refuse it. The constructor validates
 * the captured rulebook once and either builds the request builder and evaluator or records a
 * fixed refusal reason. Evaluate then refuses attestation commands, checks the lease, and checks
 * that the world, control, turnout, route and hold snapshots and the lease binding all share one
 * runtime, layout and revision scope. Only after that does it build per-node observation records
 * (train, block, points, route, signal) for the evaluator. The static helpers turn snapshot state
 * into NativeRuleExpressionValue records, writing GUIDs as "D"-format strings.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed class NativePhysicalDispatcherRules
{
    /// <summary>
    /// Supplies the layout id for scope comparisons and the signal identities looked up per node.
    /// </summary>
    private readonly LayoutRuntimeDefinition definition;
    private readonly OrganizationRulebookCapture? source;
    /// <summary>
    /// Builder and evaluator are assigned only when every constructor check passes; otherwise
    /// SourceReason is set and both stay null.
    /// </summary>
    private readonly NativeDispatcherRuleRequestBuilder? builder;
    private readonly NativeDispatcherRuleEvaluator? evaluator;

    /// <summary>
    /// When non-null, every Evaluate call returns this value unchanged before looking at the
    /// command.
    /// </summary>
    internal string? SourceReason { get; }

    internal NativePhysicalDispatcherRules(
        LayoutRuntimeDefinition definition,
        OrganizationRulebookCapture? source)
    {
        this.definition = definition;
        this.source = source;
        // A reason carried by the capture itself takes precedence, so the catalog is not inspected
        // at all.
        if (source?.Reason is { } reason)
        {
            SourceReason = reason;
            return;
        }

        NativeRulebookCatalog? catalog = source?.Catalog;
        // A catalog whose hash differs from the capture scope's hash is treated the same as a
        // missing rulebook; source cannot be null here because a non-null catalog came from it.
        if (catalog is null || source!.Scope.SourceSha256 != catalog.SourceSha256)
        {
            SourceReason = "dispatcher_rulebook_required";
            return;
        }

        // A capture taken for another layout, or a catalog for another organization, is reported
        // as a changed source rather than a missing one.
        if (source.Scope.LayoutId != definition.LayoutId ||
            source.Scope.OrganizationId != catalog.OrganizationId)
        {
            SourceReason = "dispatcher_rule_source_changed";
            return;
        }

        // Only InvalidDataException from construction becomes a refusal reason; any other
        // exception leaves the constructor.
        try
        {
            builder = new NativeDispatcherRuleRequestBuilder(definition, catalog);
            evaluator = new NativeDispatcherRuleEvaluator(catalog);
        }
        catch (InvalidDataException error)
        {
            SourceReason = error.Message;
        }
    }

    /// <summary>
    /// Checks run from cheapest to costliest, and the first failure wins: source reason,
    /// attestation ban, lease, snapshot scope, rule source, powered turnouts, then rule evaluation.
    /// </summary>
    internal string? Evaluate(
        DispatcherAssignmentLease lease,
        RenvaTor.Runtime.Contracts.SimulationDispatchCommand command,
        NativePhysicalWorldSnapshot world,
        RenvaTor.Runtime.Contracts.PhysicalControlSnapshot control,
        ManualTurnoutSnapshot points,
        InterlockingRouteSnapshot routes,
        SignalHoldSnapshot holds,
        DateTimeOffset operatingTimeUtc)
    {
        if (SourceReason is not null) return SourceReason;
        NativeRulebookCatalog? catalog = source?.Catalog;
        // Covers the case where the constructor returned without a reason and without building the
        // builder or evaluator.
        if (catalog is null || builder is null || evaluator is null)
        {
            return "dispatcher_rulebook_required";
        }

        // Manual reports and turnout attestation are refused before the lease is consulted, so
        // even a valid lease cannot authorize them.
        if (command.ManualReport is not null || command.Action == "attest-turnout")
        {
            return "dispatcher_physical_attestation_forbidden";
        }

        // The lease judges the command against this runtime, layout, action and resource; any
        // non-null answer is returned as the refusal.
        string? leaseStatus = lease.Refusal(
            world.Scope.RuntimeId,
            definition.LayoutId,
            command.Action,
            command.ResourceId);
        if (leaseStatus is not null) return leaseStatus;

        DispatcherAssignmentBinding binding = lease.Binding;
        NativeSessionScope scope = world.Scope;
        // All snapshots must describe the same runtime epoch, layout, session, mount, organization
        // and revisions, and each must be active; the hold snapshot must match the lease binding's
        // whole scope.
        if (world.Retired ||
            scope.LayoutId != definition.LayoutId ||
            binding.Scope.SessionId != control.SessionId ||
            command.SessionId != control.SessionId ||
            control.RuntimeId != scope.RuntimeId ||
            control.LayoutId != scope.LayoutId ||
            control.MountId != scope.MountId ||
            control.OrganizationId != scope.OrganizationId ||
            control.CatalogRevision != scope.CatalogRevision ||
            control.DefinitionRevision != scope.DefinitionRevision ||
            !points.Active ||
            points.RuntimeEpoch != scope.RuntimeId ||
            points.LayoutId != scope.LayoutId ||
            !routes.Active ||
            routes.RuntimeEpoch != scope.RuntimeId ||
            routes.LayoutId != scope.LayoutId ||
            !holds.Active ||
            holds.RuntimeEpoch != scope.RuntimeId ||
            holds.Scope != binding.Scope)
        {
            return "dispatcher_rule_scope_changed";
        }

        // Distinguishes a rulebook or territory change from a session change: the capture and the
        // lease binding must both match the current scope, and the binding's rule hash, rule
        // revision and territory hash must match what is loaded now.
        if (source!.Scope.OrganizationId != scope.OrganizationId ||
            source.Scope.MountId != scope.MountId ||
            source.Scope.LayoutId != scope.LayoutId ||
            source.Scope.CatalogRevision != scope.CatalogRevision ||
            source.Scope.DefinitionRevision != scope.DefinitionRevision ||
            binding.OrganizationId != scope.OrganizationId ||
            binding.MountId != scope.MountId ||
            binding.DefinitionRevision != scope.DefinitionRevision ||
            binding.RulesSha256 != catalog.SourceSha256 ||
            binding.RulesRevision != source.Scope.CatalogRevision ||
            binding.TerritorySourceSha256 != definition.OperatingTerritories?.SourceSha256)
        {
            return "dispatcher_rule_source_changed";
        }

        // Powered turnouts are optional, but when present they are held to the same active, layout
        // and epoch checks as the other snapshots.
        if (routes.PoweredTurnouts is { } extended &&
            (!extended.Active ||
                extended.LayoutId != scope.LayoutId ||
                extended.RuntimeEpoch != scope.RuntimeId))
        {
            return "dispatcher_rule_scope_changed";
        }

        try
        {
            // Builder.AffectedNodes fixes which nodes receive an observation context; nodes
            // outside that set are invisible to the rules.
            FrozenDictionary<Guid, NativeRuleExpressionContext> observations =
                Observations(command, builder.AffectedNodes(command), world, control, points, routes, holds);
            NativeDispatcherRuleDecision decision = evaluator.Evaluate(
                builder.Capture(command, operatingTimeUtc, observations), null);
            // The lease is read again after evaluation, so an allowed decision is not returned
            // once the assignment has stopped being current.
            if (!lease.IsCurrent) return "dispatcher_assignment_changed";
            return decision.Allowed ? null : decision.Reason;
        }
        catch (Exception error) when (error is InvalidDataException or OverflowException)
        {
            // InvalidDataException surfaces its own message, while OverflowException maps to a
            // single generic reason.
            return error is InvalidDataException reason ? reason.Message : "dispatcher_rule_context_invalid";
        }
    }

    /// <summary>
    /// Builds one expression context per affected node; train and route facts are computed once and
    /// repeated in every node's record.
    /// </summary>
    private FrozenDictionary<Guid, NativeRuleExpressionContext> Observations(
        RenvaTor.Runtime.Contracts.SimulationDispatchCommand command,
        FrozenSet<Guid> affected,
        NativePhysicalWorldSnapshot world,
        RenvaTor.Runtime.Contracts.PhysicalControlSnapshot control,
        ManualTurnoutSnapshot points,
        InterlockingRouteSnapshot routes,
        SignalHoldSnapshot holds)
    {
        // A copy of the manual positions, so the powered overlay below does not alter the
        // snapshot.
        Dictionary<TurnoutIdentity, ManualTurnoutPosition> pointPositions =
            points.Positions.ToDictionary();
        if (routes.PoweredTurnouts is { } turnouts)
        {
            foreach (PoweredTurnoutPosition position in turnouts.Positions.Values)
            {
                // A powered turnout overwrites any manual entry with the same id, carrying its
                // position and confirmation but null for the last two constructor arguments.
                pointPositions[position.Id] = new ManualTurnoutPosition(
                    position.Id,
                    position.Position,
                    position.Confirmed,
                    null,
                    null);
            }
        }

        NativeRuleExpressionValue? trainContext = command.TrainId is { } trainId
            ? TrainContext(trainId, world, control)
            : null;
        // A route id exists only for "route" and "release-route" actions whose resource id parses
        // as a GUID; other actions get no route facts.
        Guid? routeId = command.Action is "route" or "release-route" &&
                Guid.TryParse(command.ResourceId, out Guid resourceRoute)
            ? resourceRoute
            : null;
        RouteClaimState? route = routeId is { } routeKey &&
                routes.Claims.TryGetValue(routeKey, out RouteClaimState? state)
            ? state
            : null;

        return affected.ToFrozenDictionary(
            node => node,
            node =>
            {
                // Top-level keys such as "train" and "block" are matched case-insensitively; the
                // nested records built below use default dictionaries.
                var values = new Dictionary<string, NativeRuleExpressionValue>(
                    StringComparer.OrdinalIgnoreCase);
                if (trainContext is not null) values["train"] = trainContext;
                if (BlockFacts(world, node) is { } block) values["block"] = block;

                // Points are ordered by the ordinal text of their id so the list order does not
                // depend on dictionary order.
                ManualTurnoutPosition[] nodePoints = pointPositions.Values
                    .Where(row => row.TurnoutId.NodeId == node)
                    .OrderBy(row => row.TurnoutId.ToString(), StringComparer.Ordinal)
                    .ToArray();
                if (nodePoints.Length != 0)
                {
                    // Requested is true only for a "turnout" action whose resource id equals this
                    // turnout's id text; Pending lists every request for the turnout, whatever its
                    // state.
                    values["points"] = NativeRuleExpressionValue.List(nodePoints.Select(row =>
                    {
                        var item = new Dictionary<string, NativeRuleExpressionValue>
                        {
                            ["Id"] = NativeRuleExpressionValue.String(row.TurnoutId.ToString()),
                            ["Confirmed"] = NativeRuleExpressionValue.Boolean(row.Confirmed),
                            ["Requested"] = NativeRuleExpressionValue.Boolean(
                                command.Action == "turnout" &&
                                command.ResourceId == row.TurnoutId.ToString()),
                            ["Pending"] = NativeRuleExpressionValue.List(points.Requests
                                .Where(request => request.TurnoutId == row.TurnoutId)
                                .Select(request => Record(
                                    ("Id", Id(request.RequestId)),
                                    ("Position", NativeRuleExpressionValue.String(request.TargetPosition.ToString())),
                                    ("State", NativeRuleExpressionValue.String(request.State.ToString())))))
                        };
                        // Position is omitted, not set to null, when the turnout is unconfirmed or
                        // holds the default enum value.
                        if (row.Confirmed && row.Position != default)
                        {
                            item["Position"] = NativeRuleExpressionValue.String(row.Position.ToString());
                        }
                        return NativeRuleExpressionValue.Record(item);
                    }));
                }

                // Route facts appear only when the parsed route id has a claim in the route
                // snapshot.
                if (route is not null)
                {
                    var routeFacts = new Dictionary<string, NativeRuleExpressionValue>
                    {
                        ["Id"] = Id(routeId!.Value),
                        ["Phase"] = NativeRuleExpressionValue.String(route.Phase.ToString()),
                        ["Withdrawn"] = NativeRuleExpressionValue.Boolean(
                            routes.WithdrawnDispatcherRoutes.Contains(routeId.Value)),
                        ["MovementHoldReason"] = routes.MovementHoldReason is { } reason
                            ? NativeRuleExpressionValue.String(reason)
                            : NativeRuleExpressionValue.Null
                    };
                    // The claim's TrainId is parsed as a consist GUID; if it does not parse or the
                    // consist is not in the world, ConsistId and TrainId are absent.
                    if (Guid.TryParse(route.TrainId, out Guid consistId) &&
                        world.Consists.TryGetValue(consistId, out NativeWorldConsist? stationed))
                    {
                        routeFacts["ConsistId"] = Id(consistId);
                        routeFacts["TrainId"] = Id(stationed.Binding.Definition.TrainId);
                    }
                    values["route"] = NativeRuleExpressionValue.Record(routeFacts);
                }

                // Signal facts are keyed by the node: IsHeld is true when any signal on the node
                // is in the held set, and Holds lists every claim on any of those signals.
                ImmutableArray<Guid> signals = SignalIdentities.For(definition).KeysOnNode(node);
                if (!signals.IsEmpty)
                {
                    values["signal"] = Record(
                        ("Id", Id(node)),
                        ("IsHeld", NativeRuleExpressionValue.Boolean(signals.Any(holds.HeldSignals.Contains))),
                        ("Holds", NativeRuleExpressionValue.List(holds.Claims
                            .Where(row => signals.Contains(row.SignalNodeId))
                            .Select(row => Record(
                                ("PrincipalId", Id(row.PrincipalId)),
                                ("AssignmentId", Id(row.AssignmentId)),
                                ("Generation", NativeRuleExpressionValue.Number(row.AssignmentGeneration)),
                                ("OwnerActive", NativeRuleExpressionValue.Boolean(row.OwnerActive)))))));
                }

                return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(values));
            });
    }

    /// <summary>
    /// Returns null for nodes with no occupancy entry. Example: known and free gives Trains as an
    /// empty list; known and occupied with no recorded occupants leaves Trains absent; unknown
    /// gives only Id and OccupancyKnown.
    /// </summary>
    internal static NativeRuleExpressionValue? BlockFacts(
        NativePhysicalWorldSnapshot world,
        Guid node)
    {
        if (!world.Blocks.TryGetValue(node, out BlockOccupancyState? occupancy)) return null;
        var values = new Dictionary<string, NativeRuleExpressionValue>
        {
            ["Id"] = Id(node),
            ["OccupancyKnown"] = NativeRuleExpressionValue.Boolean(occupancy.Known)
        };
        if (occupancy.Known)
        {
            values["IsOccupied"] = NativeRuleExpressionValue.Boolean(occupancy.Occupied);
            if (!occupancy.Occupied)
            {
                values["Trains"] = NativeRuleExpressionValue.List([]);
            }
            else if (world.PhysicalOccupants.TryGetValue(node, out ImmutableArray<Guid> consists))
            {
                // Occupant ids with no matching consist in the world are dropped, and if none
                // remain Trains is left out.
                Guid[] stationed = consists.Where(world.Consists.ContainsKey).ToArray();
                if (stationed.Length > 0)
                {
                    values["Trains"] = NativeRuleExpressionValue.List(stationed.Select(consistId =>
                        Record(
                            ("Id", Id(world.Consists[consistId].Binding.Definition.TrainId)),
                            ("ConsistId", Id(consistId)))));
                }
            }
        }
        return NativeRuleExpressionValue.Record(values);
    }

    /// <summary>
    /// Returns null when no consist in the world is bound to the train id, so the "train" key is
    /// then missing from every node.
    /// </summary>
    private static NativeRuleExpressionValue? TrainContext(
        Guid trainId,
        NativePhysicalWorldSnapshot world,
        RenvaTor.Runtime.Contracts.PhysicalControlSnapshot control)
    {
        SoftwareConsistDefinition? consist = world.Consists.Values
            .SingleOrDefault(row => row.Binding.Definition.TrainId == trainId)
            ?.Binding.Definition;
        if (consist is null) return null;
        NativeWorldTrain? carrier = world.Trains.GetValueOrDefault(trainId);
        var values = new Dictionary<string, NativeRuleExpressionValue>
        {
            ["Id"] = Id(trainId),
            ["ConsistId"] = Id(consist.ConsistId),
            ["IsPlaced"] = NativeRuleExpressionValue.Boolean(carrier is not null),
            ["KnownOccupiedBlockIds"] = NativeRuleExpressionValue.List(
                world.PhysicalOccupants
                    .Where(row => row.Value.Contains(consist.ConsistId) &&
                        world.Blocks.TryGetValue(row.Key, out BlockOccupancyState? occupancy) &&
                        occupancy.Known &&
                        occupancy.Occupied)
                    .Select(row => Id(row.Key)))
        };
        if (carrier is not null)
        {
            // Placement comes from the placed train record and appears only when the train is
            // placed.
            values["Placement"] = Record(
                ("CurrentBlockId", Id(carrier.Placement.CurrentBlockId)),
                ("BlockIds", NativeRuleExpressionValue.List(carrier.Placement.OccupiedBlockIds.Select(Id))));
        }

        RenvaTor.Runtime.Contracts.PhysicalControlTrain? controlled = control.Trains
            .SingleOrDefault(row => row.TrainId == trainId);
        // Control fields are reported only for a train that has a controller user.
        if (controlled?.ControllerUserId is not null)
        {
            values["RequestedStep"] = NativeRuleExpressionValue.Number(controlled.RequestedSpeedStep);
            // AppliedStep is left out while the last dispatch status is "none".
            if (controlled.LastDispatchStatus != "none")
            {
                values["AppliedStep"] = NativeRuleExpressionValue.Number(controlled.AppliedSpeedStep);
            }
            values["Forward"] = NativeRuleExpressionValue.Boolean(controlled.Forward);
            values["DispatchStatus"] = NativeRuleExpressionValue.String(controlled.LastDispatchStatus);
            if (controlled.Position is { } position)
            {
                // The position estimate appears only when the control snapshot has one; the offset
                // goes through RuntimeDefinitionJson.ExactDecimal before it becomes a number.
                values["PositionEstimate"] = Record(
                    ("EdgeId", Id(position.EdgeId)),
                    ("OffsetMm", NativeRuleExpressionValue.Number(RuntimeDefinitionJson.ExactDecimal(position.OffsetMm))),
                    ("FacingAlongEdge", NativeRuleExpressionValue.Boolean(position.FacingIncreasing)),
                    ("Source", NativeRuleExpressionValue.String(position.Source)),
                    ("UpdatedAtUtc", NativeRuleExpressionValue.DateTime(position.UpdatedAtUtc)));
            }
        }
        return NativeRuleExpressionValue.Record(values);
    }

    /// <summary>
    /// The "D" format gives the hyphenated 36-character form, for example
    /// 00000000-0000-0000-0000-000000000000 for Guid.Empty, so rule expressions compare ids as
    /// text.
    /// </summary>
    private static NativeRuleExpressionValue Id(Guid id) =>
        NativeRuleExpressionValue.String(id.ToString("D"));

    /// <summary>
    /// Shorthand for building a record from name and value pairs in the order given.
    /// </summary>
    private static NativeRuleExpressionValue Record(
        params (string Name, NativeRuleExpressionValue Value)[] fields) =>
        NativeRuleExpressionValue.Record(fields.Select(row =>
            KeyValuePair.Create(row.Name, row.Value)));
}
