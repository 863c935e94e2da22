/*
 * Works out turnout speed limits for physical trains and keeps their record of turnout crossings
 * in step with the world store. Saved traversals are loaded and checked against the topology once;
 * then crossings, body occupancy and approach paths update an in-memory set that is written back
 * only when it changes. Each train holds a digest and tenure proof for its current turnout
 * geometry. A change in the train's traversals, or a new digest, retires the old proof. Speed-step
 * selection tests candidate steps against the rule decision from the highest allowed step
 * downward. An uncouple automation step runs under the mutation and world-observation semaphores
 * and then saves the world.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Builds the rule scope for one turnout on the UTC calendar date of the operating time.
    /// Division and subdivision are filled, and both known flags set, only when territories exist
    /// and resolve the node without a refusal. Otherwise both stay null and unknown. The cell id
    /// comes from the turnout's definition if one is registered.
    /// </summary>
    private NativeRuleScope TurnoutRuleScope(
        TurnoutIdentity point,
        DateTimeOffset operatingTimeUtc)
    {
        Guid? division = null;
        Guid? subdivision = null;
        var hasSignalScope = false;
        var operatingTerritoryResolved = false;
        if (input.Definition.OperatingTerritories is { } territories)
        {
            var selected = territories.Resolve(
                point.NodeId,
                input.Definition.DefaultSignalingSystemCode);
            if (selected.RefusalReason is null)
            {
                division = selected.DivisionId;
                subdivision = selected.SubdivisionId;
                hasSignalScope = true;
                operatingTerritoryResolved = true;
            }
        }

        return new NativeRuleScope(
            input.OrganizationId,
            input.Definition.LayoutId,
            DateOnly.FromDateTime(operatingTimeUtc.UtcDateTime),
            division,
            subdivision,
            cellId: TurnoutDefinitions.TryGetValue(
                point,
                out var definition) ? definition.CellId : null,
            elementInstanceId: point.NodeId,
            divisionKnown: hasSignalScope,
            subdivisionKnown: operatingTerritoryResolved);
    }

    /// <summary>
    /// Flattens a movement decision into an observation record. With no facts, Point and
    /// RequestedPosition become empty strings, LockOwnerKnown becomes false, and the nullable
    /// fields stay null.
    /// </summary>
    private PhysicalTurnoutRuleObservation ObserveTurnoutRules(
        NativeTurnoutMovementDecision decision)
    {
        var facts = decision.Facts;
        return new PhysicalTurnoutRuleObservation(
            Rejected:     decision.Rejected,
            Reason:       decision.Reason,
            ProvenanceKind: decision.Provenance.Kind,
            CatalogRevision: decision.Provenance.CatalogRevision,
            CatalogDigest: decision.Provenance.SelectedCatalogDigest,
            Point:        facts?.Point.ToString() ?? "",
            RequestedPosition: facts?.Requested.ToString() ?? "",
            Locked:       facts?.Locked,
            LockOwnerKnown: facts?.LockOwnerKnown ?? false,
            LockedByRoute: facts?.LockedByRoute,
            Evidence:     decision.Evidence.Select(row =>
            {
                // Catalog text for each evidence row is looked up by rule id. Any empty
                // descriptive field below is reported as null rather than an empty string.
                turnoutMovementRules.TryDescribe(
                    row.RuleId,
                    out var number,
                    out var name,
                    out var citation,
                    out var edition,
                    out var jurisdiction,
                    out var era);
                return new PhysicalTurnoutRuleEvidence(
                    row.RuleId,
                    row.RulebookId,
                    row.OverrideId,
                    row.Value,
                    row.Reason,
                    number.Length == 0 ? null : number,
                    name.Length == 0 ? null : name,
                    citation.Length == 0 ? null : citation,
                    edition.Length == 0 ? null : edition,
                    jurisdiction.Length == 0 ? null : jurisdiction,
                    era.Length == 0 ? null : era);
            }).ToImmutableArray(),
            Actions:      decision.Actions.Select(row => new PhysicalTurnoutRuleAction(
                row.RuleId,
                row.RulebookId,
                row.OverrideId,
                row.RuleNumber,
                row.Name,
                row.Citation,
                row.Edition,
                row.Era,
                row.Jurisdiction,
                row.ActionParamsJson,
                row.AuthoredReason,
                row.Remediation)).ToImmutableArray());
    }

    /// <summary>
    /// Created on first use from the owner input and cached for later calls.
    /// </summary>
    private NativeTurnoutSpeedRules TurnoutSpeedRules =>
        physicalTurnoutSpeedRules ??= new NativeTurnoutSpeedRules(input);

    /// <summary>
    /// Runs once per owner. Every stored traversal must be reproduced exactly by recomputing the
    /// crossing for its train, node and edges. If one is not, the load throws and the loaded flag
    /// stays false.
    /// </summary>
    private void LoadTurnoutTraversals()
    {
        if (turnoutTraversalsLoaded) return;
        turnoutSpeedPath = new NativePhysicalTurnoutSpeedPath(input.Definition);
        foreach (var row in world.ReadTurnoutTraversals())
        {
            if (!turnoutSpeedPath.Crossing(
                    row.TrainId,
                    row.Point.NodeId,
                    row.IncomingEdgeId,
                    row.OutgoingEdgeId).Contains(row))
                throw new InvalidDataException("turnout_speed_history_topology_changed");
            turnoutTraversals.Add(row);
        }
        turnoutTraversalsLoaded = true;
    }

    /// <summary>
    /// Adds the turnout traversals produced by new position crossings to the shared set. A crossing
    /// the path cannot resolve is skipped, and that train's speed proof is retired.
    /// </summary>
    private void CaptureTurnoutCrossings(
        PhysicalTrainControl train,
        IEnumerable<NativePhysicalPositionCrossing> crossings)
    {
        LoadTurnoutTraversals();
        var next = turnoutTraversals.ToHashSet();
        foreach (var crossing in crossings)
        {
            ImmutableArray<NativePhysicalTurnoutTraversal> rows;
            try
            {
                rows = turnoutSpeedPath!.Crossing(
                    train.Definition.TrainId,
                    crossing.NodeId,
                    crossing.IncomingEdgeId,
                    crossing.OutgoingEdgeId);
            }
            catch (InvalidDataException)
            {
                if (turnoutSpeedGenerations.Remove(
                        train.Definition.TrainId,
                        out var retired))
                    retired.Proof.Retire();
                continue;
            }
            // When the train's estimated direction is not forward, incoming and outgoing edges are
            // swapped. The stored row then follows the train's actual direction of travel.
            next.UnionWith(train.Position.EstimatedForward
                ? rows
                : rows.Select(row => row with
                {
                    IncomingEdgeId = row.OutgoingEdgeId,
                    OutgoingEdgeId = row.IncomingEdgeId,
                }));
        }
        StoreTurnoutTraversals(next);
    }

    /// <summary>
    /// Replaces the traversal set and persists it, but only when the contents differ.
    /// </summary>
    private void StoreTurnoutTraversals(HashSet<NativePhysicalTurnoutTraversal> next)
    {
        if (next.SetEquals(turnoutTraversals)) return;
        // Rows are sorted by train, point text and edges so the same set is always written in the
        // same order.
        world.RecordTurnoutTraversals(
            next.OrderBy(row => row.TrainId)
                .ThenBy(row => row.Point.ToString())
                .ThenBy(row => row.IncomingEdgeId)
                .ThenBy(row => row.OutgoingEdgeId)
                .ToImmutableArray());
        // Each train with a row added or removed loses its current speed proof. The next speed
        // capture for that train therefore issues a fresh one.
        foreach (var train in next.Except(turnoutTraversals)
                     .Concat(turnoutTraversals.Except(next))
                     .Select(row => row.TrainId)
                     .Distinct())
        {
            if (turnoutSpeedGenerations.Remove(train, out var retired))
                retired.Proof.Retire();
        }
        turnoutTraversals.Clear();
        turnoutTraversals.UnionWith(next);
    }

    /// <summary>
    /// Gathers every turnout scope relevant to a train's speed and returns an admission bound to
    /// the train's current tenure proof. Scopes come from traversals retained under the body, from
    /// an uncertain rear and from the approach ahead. As a side effect, the shared traversal set is
    /// updated from the body.
    /// </summary>
    private NativePhysicalTurnoutSpeedAdmission CaptureTurnoutSpeed(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state,
        bool forward,
        decimal? projectedMph,
        NativeTurnoutSpeedProjectionPhase phase)
    {
        LoadTurnoutTraversals();
        var at = PhysicalOperatingTime(OwnerNow());
        var manual = world.ManualTurnouts.Snapshot();
        var powered = controlPoints!.Snapshot();
        // Manual turnout positions form the base map. A powered control point with the same id
        // overwrites the manual entry.
        var points = manual.Positions.ToDictionary();
        foreach (var row in powered.Positions.Values)
            points[row.Id] = new(row.Id, row.Position, row.Confirmed, null, null);
        var length = NativePhysicalOperatingEquipment.MeasuredLengthMm(
            input.Definition,
            state,
            train.Definition.TrainId);
        string? error = null;
        var body = turnoutSpeedPath!.Body(
            train.Definition.TrainId,
            train.Position,
            length,
            points,
            out var rearClear);
        var next = turnoutTraversals.ToHashSet();
        // Saved rows for this train that the body also reports, matched on point and edges, are
        // removed first. The union below then replaces them with the body's versions rather than
        // keeping both.
        next.RemoveWhere(twelve =>
            twelve.TrainId == train.Definition.TrainId &&
            body.Select(saved => (
                saved.Point,
                saved.IncomingEdgeId,
                saved.OutgoingEdgeId)).Contains(
                (twelve.Point,
                    twelve.IncomingEdgeId,
                    twelve.OutgoingEdgeId)));
        next.UnionWith(body);
        StoreTurnoutTraversals(next);
        var scopes = ImmutableArray.CreateBuilder<NativePhysicalTurnoutSpeedScope>();
        // Builds one scope from a traversal's geometry and the rule scope at the operating time,
        // and collects it.
        NativePhysicalTurnoutSpeedScope Add(
            NativePhysicalTurnoutTraversal row,
            NativeTurnoutSpeedPhase role)
        {
            var result = new NativePhysicalTurnoutSpeedScope(
                turnoutSpeedPath!.Geometry(new NativeTurnoutSpeedFacts(
                    row.TrainId,
                    row.Point,
                    row.IncomingEdgeId,
                    row.OutgoingEdgeId,
                    TurnoutDefinitions.GetValueOrDefault(row.Point)?.ControlType,
                    role,
                    projectedMph,
                    phase), points),
                TurnoutRuleScope(row.Point, at));
            scopes.Add(result);
            return result;
        }
        // This reads the set after StoreTurnoutTraversals, so it includes the body rows just
        // merged.
        foreach (var row in turnoutTraversals.Where(saved => saved.TrainId == train.Definition.TrainId))
            Add(row, NativeTurnoutSpeedPhase.Retained);
        var approach = ImmutableArray<NativePhysicalTurnoutTraversal>.Empty;
        try
        {
            if (!rearClear)
            {
                // With the rear not confirmed clear, any rear turnout not already saved in either
                // edge direction sets the rear-clearance error. It is still added as a retained
                // scope.
                foreach (var unknown in turnoutSpeedPath.UncertainRear(
                             train.Definition.TrainId,
                             train.Position,
                             points))
                {
                    if (turnoutTraversals.Any(saved =>
                            saved.TrainId == unknown.TrainId &&
                            saved.Point == unknown.Point &&
                            ((saved.IncomingEdgeId == unknown.IncomingEdgeId &&
                                saved.OutgoingEdgeId == unknown.OutgoingEdgeId) ||
                                (saved.IncomingEdgeId == unknown.OutgoingEdgeId &&
                                    saved.OutgoingEdgeId == unknown.IncomingEdgeId))))
                        continue;
                    error = "turnout_speed_rear_clearance_unknown";
                    Add(unknown, NativeTurnoutSpeedPhase.Retained);
                }
            }
            approach = turnoutSpeedPath.Approach(
                train.Definition.TrainId,
                train.Position,
                forward,
                length,
                points);
        }
        catch (InvalidDataException refusal)
        {
            // A refusal from the rear or approach path becomes the admission's error. If it is
            // thrown before Approach returns, no approach scopes are added.
            error = refusal.Message;
        }
        // Approach rows already retained in either edge direction are skipped, so one turnout is
        // not scored twice.
        foreach (var row in approach
                     .Where(approaching => !turnoutTraversals.Any(retained =>
                         retained.TrainId == approaching.TrainId &&
                         retained.Point == approaching.Point &&
                         ((retained.IncomingEdgeId == approaching.IncomingEdgeId &&
                             retained.OutgoingEdgeId == approaching.OutgoingEdgeId) ||
                             (retained.IncomingEdgeId == approaching.OutgoingEdgeId &&
                                 retained.OutgoingEdgeId == approaching.IncomingEdgeId)))))
            Add(row, NativeTurnoutSpeedPhase.Approach);
        var scopeRows = scopes.Distinct().ToImmutableArray();
        // The digest leaves out projected speed and projection phase. A change in speed alone
        // therefore keeps the same proof, while a change in geometry, phase or error makes a new
        // one. A null error adds nothing before the first separator.
        var generation = error + "|" + string.Join(
            "|",
            scopeRows.Select(row => row.Facts with
            {
                ProjectedSpeedMph = null,
                ProjectionPhase = NativeTurnoutSpeedProjectionPhase.Requested,
            }).OrderBy(row => row.Point.ToString())
             .ThenBy(row => row.IncomingEdgeId)
             .ThenBy(row => row.OutgoingEdgeId)
             .ThenBy(row => row.Phase));
        if (!turnoutSpeedGenerations.TryGetValue(
                train.Definition.TrainId,
                out var speedProof) ||
            speedProof.Digest != generation)
        {
            // When no entry existed, the tuple is default and its proof is null, so nothing is
            // retired.
            speedProof.Proof?.Retire();
            speedProof = (generation, new SourceTenureProof());
            turnoutSpeedGenerations[train.Definition.TrainId] = speedProof;
        }
        train.TurnoutSpeedPoints = scopeRows.Select(
            row => row.Facts.Point).ToHashSet();
        return new NativePhysicalTurnoutSpeedAdmission(
            TurnoutSpeedRules,
            scopeRows,
            speedProof.Proof!,
            null,
            error);
    }

    /// <summary>
    /// Projects the scale speed for a speed step. It returns null when there are no control speeds,
    /// the plan cannot dispatch, or the speed is unresolved.
    /// </summary>
    private decimal? TurnoutProjection(
        PhysicalTrainControl train,
        int step,
        bool forward)
    {
        if (controlSpeeds is null) return null;
        var plan = NativeManualSpeedPlanner.Plan(
            train.Definition,
            step,
            forward,
            controlSpeeds);
        if (!plan.CanDispatch) return null;
        var resolution = NativeTrainMotion.Project(
            plan,
            train.MotionContext,
            controlSpeeds);
        var mph = plan.ScaleMilesPerHour(resolution.Speed);
        // The upper bound is about the largest decimal value, so the cast cannot overflow. NaN,
        // infinities and negative speeds also yield null.
        return resolution.Speed.IsResolved && double.IsFinite(mph) &&
            mph is >= 0 and < 7.922816251426434E28
                ? (decimal)mph
                : null;
    }

    /// <summary>
    /// Limits a manual safety decision by turnout speed rules. Steps at or below 1 skip the check
    /// entirely. The decision and admission are attached to the result even when the step is left
    /// unchanged.
    /// </summary>
    private NativePhysicalManualSafetyDecision ApplyTurnoutSpeed(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state,
        NativePhysicalManualSafetyDecision safety,
        int step,
        bool forward,
        NativeTurnoutSpeedProjectionPhase phase,
        NativeRuleEvaluationBudget? budget)
    {
        if (step <= 1) return safety;
        var admission = CaptureTurnoutSpeed(
            train,
            state,
            forward,
            TurnoutProjection(train, step, forward),
            phase);
        var decision = admission.Evaluate(
            PhysicalOperatingTime(OwnerNow()),
            budget);
        safety = safety with
        {
            TurnoutSpeed = decision,
            TurnoutAdmission = admission,
        };
        if (decision is null) return safety;
        if (decision.Matched is null)
            return MovementStop(safety, decision.Reason);
        var chosen = safety.AllowedStep;
        // Walks down from the allowed step, re-projecting speed in the allowed direction at each
        // candidate. Only a speed-exceeded refusal moves to a lower step; any other refusal stops
        // the train. Example: with AllowedStep 8, steps 8 and 7 exceed, 6 passes, so AllowedStep
        // becomes 6 with reason turnout_speed_rule_applied.
        for (; chosen > 1; chosen--)
        {
            var refusal = decision.CandidateRefusal(
                chosen,
                TurnoutProjection(train, chosen, safety.AllowedForward));
            if (refusal is null) break;
            if (refusal != "turnout_speed_rule_speed_exceeded")
                return MovementStop(safety, refusal);
        }
        // No step above 1 passed. The train is stopped unless it was already at step 1 or below.
        if (chosen <= 1)
            return safety.AllowedStep <= 1
                ? safety
                : MovementStop(
                    safety,
                    "turnout_speed_rule_stopped");
        return safety with
        {
            AllowedStep = chosen,
            Reason = chosen < safety.AllowedStep
                ? "turnout_speed_rule_applied"
                : safety.Reason,
        };
    }

    /// <summary>
    /// Builds the turnout speed observation for a train. The retained capture always runs, with its
    /// traversal and proof side effects, even when the evaluation already carries a decision. A
    /// decision in the evaluation takes precedence over the retained one.
    /// </summary>
    private TurnoutSpeedObservation? CaptureTurnoutSpeedObservation(
        PhysicalTrainControl train,
        NativePhysicalWorldSnapshot state,
        NativePhysicalControlEvaluation? evaluation)
    {
        var requestedForEvidence = train.RetainedRequestPlan?.RequestedSpeedStep ??
            train.Requested;
        var retained = CaptureTurnoutSpeed(
                train,
                state,
                train.Forward,
                requestedForEvidence <= 1
                    ? null
                    : TurnoutProjection(train, requestedForEvidence, train.Forward),
                NativeTurnoutSpeedProjectionPhase.Retained).Evaluate(
                PhysicalOperatingTime(OwnerNow()),
                null);
        var decision = evaluation?.TurnoutSpeed ??
            evaluation?.Safety.TurnoutSpeed ??
            retained;
        if (decision is null) return null;
        // The first action after ordering by maximum speed in ascending order supplies the
        // location and geometry facts.
        var action = decision.Actions
            .OrderBy(row => row.MaximumSpeedMph)
            .FirstOrDefault();
        var facts = action?.Facts;
        var where = facts is null
            ? null
            : input.Definition.Nodes.FirstOrDefault(row =>
                row.Id == facts.Point.NodeId)?.Name;
        where = where is null ? null : CivilLabel(where, 512);
        // Citation labels list actions first, then evidence with a source citation keyed by the
        // rule id in D format. Empty and ordinally duplicate labels are dropped, and at most 256
        // are kept.
        return new TurnoutSpeedObservation(
            decision.Matched,
            decision.MaximumSpeedMph,
            decision.Reason,
            decision.Provenance.Kind,
            decision.Provenance.SelectedCatalogDigest,
            facts?.Point.ToString(),
            string.IsNullOrWhiteSpace(where) ? null : where,
            facts?.IncomingEdgeId,
            facts?.OutgoingEdgeId,
            facts?.Phase == NativeTurnoutSpeedPhase.Approach
                ? "approach"
                : facts is null ? null : "retained",
            decision.Actions.Select(row => CivilLabel(
                    row.RuleNumber + ": " + row.Name +
                    "; " + row.Citation,
                    4096))
                .Concat(decision.Evidence
                    .Where(row => row.SourceCitation is not null)
                    .Select(row => CivilLabel(
                        row.RuleId.ToString("D") +
                        ": " + row.SourceCitation!.Citation,
                        4096)))
                .Where(value => value.Length > 0)
                .Distinct(StringComparer.Ordinal)
                .Take(256)
                .ToImmutableArray())
        {
            FrogNumber = facts?.FrogNumber,
            FrogNumberKnown = facts?.FrogNumberKnown ?? false,
            DivergingRoute = facts?.DivergingRoute,
            FacingPoint = facts?.FacingPoint,
            OperatingClass = facts?.OperatingClass,
            OperatingClassKnown = facts?.OperatingClassKnown ?? false,
        };
    }

    /// <summary>
    /// Moves deferred uncouples onto the automation queue until it holds 128 items. The deferred
    /// list is then cleared, so items that did not fit are not kept. A worker is started only when
    /// none exists.
    /// </summary>
    private void RequeueDeferredUncouplesLocked()
    {
        if (deferredUncouples.Count == 0) return;

        foreach (var work in deferredUncouples)
        {
            if (automationWork.Count >= 128) break;
            automationWork.Enqueue(work);
        }
        deferredUncouples.Clear();
        if (automationWorker is null)
            automationWorker = Task.Run(RunPhysicalAutomationActionsAsync);
    }

    /// <summary>
    /// Runs an automation uncouple. The mutation semaphore is taken before the world-observation
    /// semaphore, and they are released in reverse order. Cancelling the observation token ends
    /// either wait with an exception.
    /// </summary>
    private async Task<NativeAutomationRuleActionOutcome>
        ExecutePhysicalAutomationUncoupleAsync(
            NativePhysicalAutomationActions.Request request,
            NativePhysicalAutomationInvocation invocation)
    {
        var action = request.Action;
        var trainId = action.TargetId;
        await mutation.WaitAsync(observationStop.Token)
            .ConfigureAwait(false);
        try
        {
            await worldObservation.WaitAsync(observationStop.Token)
                .ConfigureAwait(false);
            try
            {
                NativeAutomationRuleActionOutcome? refused;
                lock (gate)
                {
                    // A stale invocation is refused inside the gate before any change is made.
                    var stale = PhysicalAutomationInvocationRefusal(
                        invocation);
                    if (stale is not null)
                        return new NativeAutomationRuleActionOutcome(
                            "refused",
                            stale,
                            null);
                    refused = UncoupleLocked(action, trainId);
                }
                // A non-null result from the uncouple is returned as it is, and no save happens.
                // Otherwise the world is saved outside the gate while both semaphores are still
                // held.
                if (refused is not null) return refused;
                await SaveObservedWorldAsync(null, null, null, null, false, null)
                    .ConfigureAwait(false);
                return new NativeAutomationRuleActionOutcome(
                    "committed",
                    null,
                    null);
            }
            finally
            {
                worldObservation.Release();
            }
        }
        finally
        {
            mutation.Release();
        }
    }
}
