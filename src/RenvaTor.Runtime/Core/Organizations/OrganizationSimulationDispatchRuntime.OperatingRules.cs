/*
 * Manages one path hold per simulation run over schedule blocks in the route interlocking, and
 * binds and evaluates two rule sources: route operating rules and a dispatcher rulebook. The hold
 * methods take the gate, refuse once retired, refresh occupancy, and call the interlocking's
 * acquire, extend or shrink step. On a change they set the dirty flag, publish movement and
 * capture the core state. Each configure method binds its source once per instance, and a second
 * call throws. A dispatcher check builds one expression context per affected node from occupancy,
 * manual turnout, route, signal hold and train views, then hands it to the evaluator.
 */
using NorraTia.Domain.Enums.RenvaTor;
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationDispatchRuntime
{
    /// <summary>Acquires one path hold over a run's schedule blocks. Returns the refusal reason, or null once held; an existing hold for the same train counts as held.</summary>
    internal string? HoldScheduleBlocks(Guid runId, Guid trainId, IReadOnlyCollection<Guid> blocks)
    {
        // A null collection throws before the gate is taken. An empty collection returns null
        // without touching any hold, so a caller gets "held" while CaptureScheduleBlocks still
        // reports nothing.
        ArgumentNullException.ThrowIfNull(blocks);

        lock (this.gate)
        {
            // Retirement is checked before identity, so a retired runtime reports retirement even
            // for empty ids.
            if (this.retired)
            {
                return "simulation_dispatch_retired";
            }

            if (runId == Guid.Empty || trainId == Guid.Empty)
            {
                return "simulation_schedule_identity_invalid";
            }

            // This return sits before the try, so nothing is published or captured for an empty
            // request.
            if (blocks.Count == 0)
            {
                return null;
            }

            // The hold id comes from the run id alone, so each run has at most one schedule-block
            // hold. The owning train is stored on the hold as its "D" string.
            Guid holdId = ScheduleBlockHoldId(runId);
            try
            {
                // Occupancy is brought up to the current clock first, so the interlocking judges
                // the request against fresh occupancy.
                this.RefreshOccupancy(this.time.GetUtcNow());
                // A new hold is acquired only when none exists for this run. An existing hold is
                // never widened here; ExtendScheduleBlocks does that.
                if (!this.routes.CapturePathHolds().TryGetValue(holdId, out InterlockingPathHold? held))
                {
                    // Dark-territory block ids are rebuilt from the layout definition on every
                    // call and passed as the platform set.
                    HashSet<Guid> platform = [.. this.definition.Blocks.Where(block => block.IsDarkTerritory).Select(block => block.BlockId)];
                    // Footprint is null when the train has no run footprint.
                    ImmutableHashSet<Guid>? footprint = this.trains.CaptureRunToFootprint(trainId)?.Blocks;
                    // A coupling refusal short-circuits the ?? chain, so the interlocking is not
                    // asked at all.
                    string? couplingRefusal = this.trains.CouplingRouteRefusal(trainId, blocks, out IReadOnlySet<string>? couplingLanes);
                    string? refusal = couplingRefusal
                        ?? this.routes.AcquirePathHold(this.epoch, holdId, trainId.ToString("D"), [.. blocks.Distinct()], [], platform, footprint, dispatched: false, couplingLanes);
                    if (refusal is null)
                    {
                        // The dirty flag is set only when the hold was actually acquired.
                        this.dirty = true;
                    }

                    return refusal;
                }

                // A hold owned by another train is refused. For the same train, null is returned
                // without comparing blocks: if run R already holds {A,B} and the same train asks
                // for {C}, the result is null and C is not added.
                if (held is not null && held.TrainId != trainId.ToString("D"))
                {
                    return "route_path_hold_exists";
                }

                return null;
            }
            finally
            {
                // Publishing runs on success, refusal and exception alike, but only for requests
                // that reached the try block.
                this.PublishMovement();
                this.CaptureCore();
            }
        }
    }

    /// <summary>Extends the run's schedule-block hold, or acquires it when none exists. Returns the refusal reason, or null once held.</summary>
    internal string? ExtendScheduleBlocks(Guid runId, Guid trainId, IReadOnlyCollection<Guid> blocks)
    {
        ArgumentNullException.ThrowIfNull(blocks);

        lock (this.gate)
        {
            if (this.retired)
            {
                return "simulation_dispatch_retired";
            }

            if (runId == Guid.Empty || trainId == Guid.Empty)
            {
                return "simulation_schedule_identity_invalid";
            }

            if (blocks.Count == 0)
            {
                return null;
            }

            Guid holdId = ScheduleBlockHoldId(runId);
            try
            {
                this.RefreshOccupancy(this.time.GetUtcNow());
                HashSet<Guid> platform = [.. this.definition.Blocks.Where(block => block.IsDarkTerritory).Select(block => block.BlockId)];
                ImmutableHashSet<Guid>? footprint = this.trains.CaptureRunToFootprint(trainId)?.Blocks;
                string? couplingRefusal = this.trains.CouplingRouteRefusal(trainId, blocks, out IReadOnlySet<string>? couplingLanes);
                // Extends when a hold for this run exists and acquires otherwise. Unlike
                // HoldScheduleBlocks, no owner comparison is made here; the train id is only
                // forwarded.
                string? refusal = couplingRefusal ?? (this.routes.CapturePathHolds().ContainsKey(holdId)
                    ? this.routes.ExtendPathHold(this.epoch, holdId, trainId.ToString("D"), [.. blocks.Distinct()], [], platform, footprint, couplingLanes)
                    : this.routes.AcquirePathHold(this.epoch, holdId, trainId.ToString("D"), [.. blocks.Distinct()], [], platform, footprint, dispatched: false, couplingLanes));
                if (refusal is null)
                {
                    this.dirty = true;
                }

                return refusal;
            }
            finally
            {
                this.PublishMovement();
                this.CaptureCore();
            }
        }
    }

    /// <summary>Shrinks the run's schedule-block hold to <paramref name="keep"/>; the change is published only when blocks were actually released.</summary>
    internal void ShrinkScheduleBlocks(Guid runId, IReadOnlyCollection<Guid> keep)
    {
        // No occupancy refresh and no null check on keep happen here.
        lock (this.gate)
        {
            Guid holdId = ScheduleBlockHoldId(runId);
            // Retired runtimes and runs without a hold return silently, with no publish.
            if (this.retired || !this.routes.CapturePathHolds().TryGetValue(holdId, out InterlockingPathHold? held))
            {
                return;
            }

            // When the interlocking reports no shrink, nothing is marked or published.
            if (!this.routes.ShrinkPathHold(this.epoch, holdId, keep, []))
            {
                return;
            }

            // Publishing needs a real release, judged by block count. With held {A,B,C}, keep
            // {A,B,C,D} stays at 3 and returns early, while keep {A} drops to 1 and publishes. A
            // hold removed entirely (after is null) also publishes.
            InterlockingPathHold? after = this.routes.CapturePathHolds().GetValueOrDefault(holdId);
            if (after is not null && after.Blocks.Count == held.Blocks.Count)
            {
                return;
            }

            this.dirty = true;
            this.PublishMovement();
            this.CaptureCore();
        }
    }

    /// <summary>The blocks the run's hold currently holds (empty if none).</summary>
    internal IReadOnlySet<Guid> CaptureScheduleBlocks(Guid runId)
    {
        lock (this.gate)
        {
            // A retired runtime, or a run without a hold, gets a new empty set rather than null.
            return this.retired || !this.routes.CapturePathHolds().TryGetValue(ScheduleBlockHoldId(runId), out InterlockingPathHold? held)
                ? new HashSet<Guid>()
                : held.Blocks;
        }
    }

    /// <summary>
    /// Does not take the gate itself. When no hold is captured, ReleasePathHold is still called but
    /// dirty is left alone. A hold owned by another train is kept, and dirty is set only after
    /// releasing this train's hold.
    /// </summary>
    private void ReleaseScheduleBlocksLocked(Guid runId, Guid trainId)
    {
        Guid holdId = ScheduleBlockHoldId(runId);
        if (!this.routes.CapturePathHolds().TryGetValue(holdId, out InterlockingPathHold? held))
        {
            this.routes.ReleasePathHold(holdId);
            return;
        }

        if (held.TrainId != trainId.ToString("D"))
        {
            return;
        }

        this.routes.ReleasePathHold(holdId);
        this.dirty = true;
    }

    /// <summary>
    /// Binds the route rule source once; a second call throws even with identical arguments.
    /// </summary>
    internal void ConfigureRouteOperatingRules(
        OrganizationRuntimeLayoutCapture capture,
        Func<DateTimeOffset> operatingTime)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(operatingTime);
        lock (this.gate)
        {
            // routeOperatingTime serves as the bound marker, and the null checks above ensure it
            // is non-null after binding.
            if (this.routeOperatingTime is not null)
            {
                throw new InvalidOperationException("route_rule_source_already_bound");
            }
            this.routeOperatingTime = operatingTime;
            this.routeOperatingRules = new(capture);
        }
    }

    internal NativeRouteOperatingRules? RouteOperatingRules
    {
        get { lock (this.gate) { return this.routeOperatingRules; } }
    }

    /// <summary>
    /// Reads the rule fields without taking the gate. It returns a refusal string, or null when
    /// allowed, and exposes the decision when evaluation completed.
    /// </summary>
    private string? RouteOperatingRuleRefusal(
        Guid routeId,
        Guid trainId,
        string origin,
        NativeRuleEvaluationBudget budget,
        out NativeRouteOperatingRuleDecision? decision)
    {
        decision = null;
        if (this.routeOperatingRules is null || this.routeOperatingTime is null)
        {
            return "route_rule_capture_required";
        }
        // SingleOrDefault throws if two trains share this id.
        NativeSimulationTrain? train = this.trains.Capture().Trains.SingleOrDefault(row => row.TrainId == trainId);
        if (train is null)
        {
            return "simulation_train_unknown";
        }
        try
        {
            decision = this.routeOperatingRules.Evaluate(
                routeId,
                trainId,
                this.routeOperatingTime(),
                train.LengthMm > 0d ? train.LengthMm : null,
                origin,
                budget);
            // A denial without its own reason falls back to "route_rule_denied".
            return decision.Allowed ? null : decision.Reason ?? "route_rule_denied";
        }
        catch (InvalidDataException exception)
        {
            // The exception message becomes the refusal. decision stays null because Evaluate did
            // not return.
            return exception.Message;
        }
    }

    private void RestrictRoute(
        Guid routeId,
        Guid tenure,
        string reason,
        NativeRouteOperatingRuleDecision? decision)
    {
        // Dirty is set only when the interlocking returns no refusal and reports a change. With no
        // decision, provenance is null and evidence is empty.
        if (this.routes.SetOperatingRuleRestriction(
                this.epoch,
                routeId,
                tenure,
                reason,
                decision?.Provenance,
                decision?.Evidence ?? ImmutableArray<NativeOperatingRuleEvidence>.Empty,
                out bool changed) is null &&
            changed)
        {
            this.dirty = true;
        }
    }

    private void ClearReconciledRouteRestriction(Guid routeId, Guid tenure)
    {
        // Same pattern as RestrictRoute: dirty only on an accepted, actual change.
        if (this.routes.ClearOperatingRuleRestriction(this.epoch, routeId, tenure, out bool changed) is null &&
            changed)
        {
            this.dirty = true;
        }
    }

    /// <summary>
    /// Null when the route carries no operating-rule restriction.
    /// </summary>
    private static string? RestrictedReason(InterlockingRouteSnapshot snapshot, Guid routeId)
        => snapshot.OperatingRuleRestrictionReasons.GetValueOrDefault(routeId);

    internal void ConfigureDispatcherRules(
        OrganizationRulebookCapture source,
        Func<DateTimeOffset> operatingTime)
    {
        lock (this.gate)
        {
            // The source is bound even when it is unusable below, so a later call still throws and
            // the stored reason persists.
            if (this.dispatcherOperatingTime is not null)
            {
                throw new InvalidOperationException("dispatcher_rule_source_already_bound");
            }
            this.dispatcherOperatingTime = operatingTime;
            // A reason supplied by the source wins; the ??= below keeps it.
            this.dispatcherRulesReason = source?.Reason;
            NativeRulebookCatalog? catalog = source?.Catalog;
            // A null source or catalog, or a catalog whose hash differs from the scope's, leaves
            // the builder and evaluator unset.
            if (catalog is null || source!.Scope.SourceSha256 != catalog.SourceSha256)
            {
                this.dispatcherRulesReason ??= "dispatcher_rulebook_required";
                return;
            }
            this.dispatcherRuleCatalog = catalog;
            try
            {
                // A construction failure is recorded as the reason while the catalog stays
                // assigned.
                this.dispatcherRuleBuilder = new(this.definition, catalog);
                this.dispatcherRuleEvaluator = new(catalog);
            }
            catch (InvalidDataException exception)
            {
                this.dispatcherRulesReason = exception.Message;
            }
        }
    }

    private string? DispatcherRuleRefusal(
        DispatcherAssignmentLease assignment,
        SimulationDispatchCommand command)
    {
        // A stored configuration reason refuses every command before any other check.
        if (this.dispatcherRulesReason is not null)
        {
            return this.dispatcherRulesReason;
        }
        if (
            this.dispatcherRuleBuilder is null ||
            this.dispatcherRuleEvaluator is null ||
            this.dispatcherOperatingTime is null)
        {
            return "dispatcher_rulebook_required";
        }
        DispatcherAssignmentBinding binding = assignment.Binding;
        // The lease must match the bound catalog hash, the territory hash and the organization. A
        // lease taken against an older rulebook hash yields "dispatcher_rule_source_changed". The
        // null-forgiving catalog access holds because the builder is only built after the catalog
        // is assigned.
        if (
            binding.RulesSha256 != this.dispatcherRuleCatalog!.SourceSha256 ||
            binding.TerritorySourceSha256 != this.definition.OperatingTerritories.SourceSha256 ||
            binding.OrganizationId != this.dispatcherRuleCatalog.OrganizationId)
        {
            return "dispatcher_rule_source_changed";
        }

        try
        {
            // The operating time is read once and shared by the whole request.
            DateTimeOffset operatingTime = this.dispatcherOperatingTime();
            FrozenDictionary<Guid, NativeRuleExpressionContext> observations =
                this.CaptureDispatcherRuleObservations(
                    command,
                    this.dispatcherRuleBuilder.AffectedNodes(command));
            NativeDispatcherRuleRequest request = this.dispatcherRuleBuilder.Capture(
                command,
                operatingTime,
                observations);
            NativeDispatcherRuleDecision decision = this.dispatcherRuleEvaluator.Evaluate(request);
            return decision.Allowed ? null : decision.Reason;
        }
        catch (Exception exception)
            when (exception is InvalidDataException or OverflowException)
        {
            // InvalidDataException messages pass through. OverflowException, such as from the
            // decimal casts in TrainContext, maps to a fixed reason.
            return exception is InvalidDataException message
                ? message.Message
                : "dispatcher_rule_context_invalid";
        }
    }

    private FrozenDictionary<Guid, NativeRuleExpressionContext> CaptureDispatcherRuleObservations(
        SimulationDispatchCommand command,
        FrozenSet<Guid> affected)
    {
        // All views are captured once before the per-node lambda, so every node sees the same
        // moment.
        RouteOccupancyView occupied = this.occupancy.UseCurrentRouteView(view => view);
        ManualTurnoutSnapshot pointView = this.manual.Snapshot();
        InterlockingRouteSnapshot routeView = this.routes.Snapshot();
        SignalHoldSnapshot holdView = this.signals.Holds.Snapshot();
        NativeSimulationTrain? train = command.TrainId is { } trainId
            ? this.trains.Capture().Trains.SingleOrDefault(row => row.TrainId == trainId)
            : null;
        NativeRuleExpressionValue? trainContext = train is null ? null : this.TrainContext(train);
        // A route id exists only for "route" and "release-route" actions with a parseable resource
        // id. Otherwise no route field is emitted.
        Guid? routeId = command.Action is "route" or "release-route" &&
            Guid.TryParse(command.ResourceId, out Guid parsed)
                ? parsed
                : null;
        RouteClaimState? route = routeId is { } id && routeView.Claims.TryGetValue(id, out RouteClaimState? value)
            ? value
            : null;
        return affected.ToFrozenDictionary(node => node, node =>
        {
            // Root keys are matched case-insensitively.
            Dictionary<string, NativeRuleExpressionValue> root = new(StringComparer.OrdinalIgnoreCase);
            if (trainContext is not null)
            {
                root["train"] = trainContext;
            }
            // A block record is added only when occupancy has an entry for the node. Unknown
            // occupancy yields just Id and OccupancyKnown, and an occupied block with no occupant
            // entry has no Trains field.
            if (occupied.Blocks.TryGetValue(node, out BlockOccupancyState block))
            {
                Dictionary<string, NativeRuleExpressionValue> blockContext = new()
                {
                    ["Id"] = Id(node),
                    ["OccupancyKnown"] = NativeRuleExpressionValue.Boolean(block.Known),
                };
                if (block.Known)
                {
                    blockContext["IsOccupied"] = NativeRuleExpressionValue.Boolean(block.Occupied);
                    if (!block.Occupied)
                    {
                        blockContext["Trains"] = NativeRuleExpressionValue.List([]);
                    }
                    else if (occupied.OccupyingTrains.TryGetValue(node, out ImmutableArray<string> occupants))
                    {
                        blockContext["Trains"] = NativeRuleExpressionValue.List(
                            occupants.Select(owner => Record(("Id", NativeRuleExpressionValue.String(owner)))));
                    }
                }
                root["block"] = NativeRuleExpressionValue.Record(blockContext);
            }
            // Turnouts at this node are ordered by their ordinal id string, so list order is
            // stable between calls.
            ManualTurnoutPosition[] points = [.. pointView.Positions.Values
                .Where(row => row.TurnoutId.NodeId == node)
                .OrderBy(row => row.TurnoutId.ToString(), StringComparer.Ordinal)];
            if (points.Length > 0)
            {
                root["points"] = NativeRuleExpressionValue.List(points.Select(row =>
                {
                    Dictionary<string, NativeRuleExpressionValue> point = new()
                    {
                        ["Id"] = NativeRuleExpressionValue.String(row.TurnoutId.ToString()),
                        ["Confirmed"] = NativeRuleExpressionValue.Boolean(row.Confirmed),
                        ["Requested"] = NativeRuleExpressionValue.Boolean(
                            command.Action == "turnout" && command.ResourceId == row.TurnoutId.ToString()),
                        ["Pending"] = NativeRuleExpressionValue.List(
                            pointView.Requests
                                .Where(request => request.TurnoutId == row.TurnoutId)
                                .Select(request => Record(
                                    ("Id", Id(request.RequestId)),
                                    ("Position", NativeRuleExpressionValue.String(request.TargetPosition.ToString())),
                                    ("State", NativeRuleExpressionValue.String(request.State.ToString()))))),
                    };
                    // Position is exposed only when it is confirmed and not Unknown.
                    if (row.Confirmed && row.Position != TurnoutPosition.Unknown)
                    {
                        point["Position"] = NativeRuleExpressionValue.String(row.Position.ToString());
                    }
                    return NativeRuleExpressionValue.Record(point);
                }));
            }
            // The same route record is attached to every affected node.
            if (route is not null)
            {
                Dictionary<string, NativeRuleExpressionValue> routePoint = new()
                {
                    ["Id"] = Id(routeId!.Value),
                    ["Phase"] = NativeRuleExpressionValue.String(route.Phase.ToString()),
                    ["Withdrawn"] = NativeRuleExpressionValue.Boolean(
                        routeView.WithdrawnDispatcherRoutes.Contains(routeId.Value)),
                    ["MovementHoldReason"] = routeView.MovementHoldReason is { } hold
                        ? NativeRuleExpressionValue.String(hold)
                        : NativeRuleExpressionValue.Null,
                };
                if (route.TrainId.Length > 0)
                {
                    routePoint["TrainId"] = NativeRuleExpressionValue.String(route.TrainId);
                }
                root["route"] = NativeRuleExpressionValue.Record(routePoint);
            }
            // A signal record appears only for nodes with a binding while signal holds are active.
            if (this.bindings.ContainsKey(node) && holdView.Active)
            {
                root["signal"] = Record(
                    ("Id", Id(node)),
                    ("IsHeld", NativeRuleExpressionValue.Boolean(holdView.HeldSignals.Contains(node))),
                    ("Holds", NativeRuleExpressionValue.List(
                        holdView.Claims
                            .Where(row => row.SignalNodeId == node)
                            .Select(row => Record(
                                ("PrincipalId", Id(row.PrincipalId)),
                                ("AssignmentId", Id(row.AssignmentId)),
                                ("Generation", NativeRuleExpressionValue.Number(row.AssignmentGeneration)),
                                ("OwnerActive", NativeRuleExpressionValue.Boolean(row.OwnerActive)))))));
            }
            return NativeRuleExpressionContext.Create(NativeRuleExpressionValue.Record(root));
        });
    }

    /// <summary>
    /// Decimal casts of the train's double fields throw OverflowException for NaN, infinity or
    /// out-of-range values. DispatcherRuleRefusal catches this.
    /// </summary>
    private NativeRuleExpressionValue TrainContext(NativeSimulationTrain train)
    {
        Dictionary<string, NativeRuleExpressionValue> fields = new()
        {
            ["Id"] = Id(train.TrainId),
            ["IsPlaced"] = NativeRuleExpressionValue.Boolean(train.IsPlaced),
            ["RequestedStep"] = NativeRuleExpressionValue.Number(train.RequestedStep),
            ["EffectiveStep"] = NativeRuleExpressionValue.Number(train.EffectiveStep),
            ["RequestedForward"] = NativeRuleExpressionValue.Boolean(train.RequestedForward),
            ["Forward"] = NativeRuleExpressionValue.Boolean(train.Forward),
            ["SpeedMmPerSecond"] = NativeRuleExpressionValue.Number((decimal)train.SpeedMmPerSecond),
            ["OccupiedBlockIds"] = NativeRuleExpressionValue.List(train.OccupiedBlockIds.Select(Id)),
        };
        // LengthMm is omitted when non-positive, matching the null passed to route rules.
        if (train.LengthMm > 0d)
        {
            fields["LengthMm"] = NativeRuleExpressionValue.Number((decimal)train.LengthMm);
        }
        // Edge position fields appear only for a placed train that has an edge id.
        if (train.IsPlaced && train.EdgeId is { } edgeId)
        {
            fields["EdgeId"] = Id(edgeId);
            fields["OffsetMm"] = NativeRuleExpressionValue.Number((decimal)train.OffsetMm);
            fields["FacingAlongEdge"] = NativeRuleExpressionValue.Boolean(train.FacingAlongEdge);
        }
        // An empty Guid means no current block, so the field is left out.
        Guid currentBlock = this.trains.CaptureCurrentBlock(train.TrainId);
        if (currentBlock != Guid.Empty)
        {
            fields["CurrentBlockId"] = Id(currentBlock);
        }
        return NativeRuleExpressionValue.Record(fields);
    }

    /// <summary>
    /// The "D" format gives the hyphenated form, the same format used for hold owner train ids.
    /// </summary>
    private static NativeRuleExpressionValue Id(Guid id) => NativeRuleExpressionValue.String(id.ToString("D"));

    private static NativeRuleExpressionValue Record(
        params (string Name, NativeRuleExpressionValue Value)[] fields) => NativeRuleExpressionValue.Record(
            fields.Select(row => new KeyValuePair<string, NativeRuleExpressionValue>(row.Name, row.Value)));
}
