/*
 * Runs the dispatch side of the physical startup owner: opening a manual-control dispatch session,
 * routing each dispatch command to its handler, holding dispatch, tearing the control composition
 * down and capturing the durable dispatch state, plus dark-block passage tracking and
 * detector-settling text. Entry points take the `mutation` semaphore first, then
 * `worldObservation` for world changes, and take `gate` only for short checks and bookkeeping, so
 * no await runs inside the lock. Holding is split in two: `BeginDispatchHoldLocked` captures the
 * work under `gate`, and `JoinDispatchHoldAsync` awaits it after the lock is released.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Tracks a train through a dark block in two phases and returns true only once an exit is
    /// known and one of the out conditions is met. While no exit is known it searches for one,
    /// either through a watch left by a reversal or by the train reaching a detected border block.
    /// Once an exit is found it records the exit, the direction and a fresh travel baseline, and
    /// returns false for that call. After that, each call accumulates travel and tests the out
    /// conditions.
    /// </summary>
    private bool DarkRearOut(PhysicalTrainControl train, RestoredTrainPlacement placed,
        Guid blockId, DarkPassage passage, NativePhysicalWorldSnapshot state)
    {
        // Read once, because both phases use the same anchor and distance reading.
        var position = train.Position;
        if (passage.ExitBlockId is { } exitBlock)
        {
            // A direction change against the one recorded at the exit turns the exit into a watch.
            // WatchFrom keeps the block the train was in, so the search phase does not take that
            // block again as the exit.
            if (train.Forward != passage.ExitForward)
            {
                // Came back through the exit: the berth is behind it.
                passage.Watch = exitBlock;
                passage.WatchFrom = placed.CurrentBlockId;
                passage.WatchCleared = false;
                passage.ExitBlockId = null;
                return false;
            }
            // Travel is added only while the anchor is unchanged. With LastDistanceMm 120 and a
            // reading of 150 on the same anchor, TravelMm grows by 30. On a new anchor nothing is
            // added and the new reading becomes the baseline. Math.Max drops any backward step.
            if (position.AnchorId == passage.LastAnchorId)
            {
                passage.TravelMm += Math.Max(0,
                    position.DistanceSinceAnchorMm - passage.LastDistanceMm);
            }
            passage.LastAnchorId = position.AnchorId;
            passage.LastDistanceMm = position.DistanceSinceAnchorMm;
            // The train neither stands in the exit block nor occupies it.
            if (placed.CurrentBlockId != exitBlock && !placed.OccupiedBlockIds.Contains(exitBlock))
            {
                return true;
            }
            // Every exit recorded comes from this block's border map, directly or through the
            // watch, so the indexer finds it. With a 400 mm border distance and 700 mm travelled,
            // the sum of 1100 passes a 900 mm train when MinimumStallLegMm is at most 200. With no
            // measured length the result is false.
            if (NativePhysicalOperatingEquipment.MeasuredLengthMm(
                    input.Definition, state, train.Definition.TrainId) is { } length
                && DarkBorders(blockId)[exitBlock] + passage.TravelMm >= length + MinimumStallLegMm)
            {
                return true;
            }
            return false;
        }
        // Search phase: no exit is known yet.
        Guid? exit = null;
        if (passage.Watch is { } watch)
        {
            // Null when the snapshot has no row for the watched block; null counts as neither
            // clear nor occupied.
            var watchState = state.Blocks.GetValueOrDefault(watch);
            // The watch needs two steps. The watched block must first read clear on some call, and
            // only on a later call does occupied, together with this train occupying it, make it
            // the exit.
            if (!passage.WatchCleared)
            {
                passage.WatchCleared = watchState is not null && watchState.DetectorReadsClear;
            }
            else if (watchState is not null
                && watchState.DetectorReadsOccupied
                && placed.OccupiedBlockIds.Contains(watch))
            {
                // The watched leg read clear and is now occupied by this train again.
                exit = watch;
            }
            // Fallback while watching: the train has reached another border block that is neither
            // the watch nor the block it reversed in.
            if (exit is null && placed.CurrentBlockId != watch
                && placed.CurrentBlockId != passage.WatchFrom
                && DarkBorders(blockId).ContainsKey(placed.CurrentBlockId))
            {
                exit = placed.CurrentBlockId;
            }
        }
        else if (placed.CurrentBlockId != passage.EntryBlockId
            && DarkBorders(blockId).ContainsKey(placed.CurrentBlockId))
        {
            // Without a watch, any border block other than the entry block is the exit.
            exit = placed.CurrentBlockId;
        }
        if (exit is not { } exitFound)
        {
            return false;
        }
        // The travel baseline starts here, so TravelMm measures only movement past the point where
        // the exit was found.
        passage.ExitBlockId = exitFound;
        passage.ExitForward = train.Forward;
        passage.Watch = null;
        passage.WatchCleared = false;
        passage.TravelMm = 0;
        passage.LastAnchorId = position.AnchorId;
        passage.LastDistanceMm = position.DistanceSinceAnchorMm;
        return false;
    }

    // Measured per dark block: the shortest distance through dark territory
    // to each detected block that borders it.
    private FrozenDictionary<Guid, double> DarkBorders(Guid darkBlockId)
    {
        // Results are cached per dark block for the owner's lifetime and are never recomputed.
        darkBorders ??= [];
        if (darkBorders.TryGetValue(darkBlockId, out var sealed_))
        {
            return sealed_;
        }
        // ToDictionary throws if two block rows share an id.
        var blocks = input.Definition.Blocks.ToDictionary(row => row.BlockId);
        // Each edge is added in both directions, so the search treats the track as undirected.
        var edges = input.Definition.Edges.SelectMany(edge => new[]
            {
                (From: edge.SourceNodeId, To: edge.TargetNodeId, edge.LengthMm),
                (From: edge.TargetNodeId, To: edge.SourceNodeId, edge.LengthMm),
            })
            .ToLookup(row => row.From);
        // Dijkstra's algorithm with lazy deletion: a node can be queued more than once, and `done`
        // skips every later, longer entry for it.
        var distances = new Dictionary<Guid, double>();
        var done = new HashSet<Guid>();
        var work = new PriorityQueue<Guid, double>();
        work.Enqueue(darkBlockId, 0);
        while (work.TryDequeue(out var nodeId, out var distance))
        {
            if (!done.Add(nodeId))
            {
                continue;
            }
            // A non-dark block other than the start ends expansion along this path, whether or not
            // it is detected. Nodes that are not blocks, and dark blocks, are expanded through.
            if (nodeId != darkBlockId && blocks.TryGetValue(nodeId, out var block) && !block.IsDarkTerritory)
            {
                if (DetectedBlocks.Contains(nodeId))
                {
                    // A detected block ends the search along this path.
                    distances.TryAdd(nodeId, distance);
                }
                continue;
            }
            // The lookup yields an empty sequence for a node with no edges.
            foreach (var edge in edges[nodeId])
            {
                if (!done.Contains(edge.To))
                {
                    // Negative lengths count as zero, so distances never shrink along a path.
                    // Example: dark D to dark E is 300 mm, E to detected B is 200 mm, and D to B
                    // is 600 mm directly; B is dequeued first at 500 mm, and that value is kept.
                    work.Enqueue(edge.To, distance + Math.Max(0, edge.LengthMm));
                }
            }
        }
        // Stores and returns in one step, so the next call for this block takes the cache branch.
        return darkBorders[darkBlockId] = distances.ToFrozenDictionary();
    }

    private double? DescriptionSpeedKmhLocked(Guid trainId)
    {
        // A train without a control entry reads as applied 0 and forward.
        var applied = controls.TryGetValue(trainId, out var control) ? control.Applied : 0;
        var forward = control?.Forward ?? true;
        // The lead unit is the power unit with the lowest Position.
        var lead = ControlDefinition(trainId)?.PowerUnits
            .OrderBy(unit => unit.Position)
            .FirstOrDefault();
        // Direction passed is relative to the lead: a reverse control with a lead facing backward
        // counts as forward. With no lead, the control direction is passed as it stands.
        return TrainDescriptionSpeed.CurrentKmh(controlSpeeds, lead?.LocoId, applied,
            lead is null ? forward : lead.FacingForward == forward);
    }

    private string? DetectorSettlingRefusalLocked(NativePhysicalWorldSnapshot state)
    {
        // No refusal once settling is over.
        if (!hardware.CaptureDetectorSettling().Settling)
        {
            return null;
        }
        // Settling is tolerated when every sensed block already has a known state. With no sensed
        // blocks, All is true and there is no refusal.
        if (input.Definition.Blocks
            .Where(block => block.Detection == BlockDetection.Sensed)
            .All(block => state.Blocks.TryGetValue(block.BlockId, out var known) && known.Known))
        {
            return null;
        }
        return DetectorsSettling;
    }

    /// <summary>
    /// Checks run in order: no detector interface, then still settling, then a settled summary.
    /// </summary>
    internal string DetectorSettlingSentence()
    {
        var settling = hardware.CaptureDetectorSettling();
        if (settling.Interfaces == 0)
        {
            return "No detector bus is reporting on this layout.";
        }
        if (settling.Settling)
        {
            return $"Detectors settling, {settling.RemainingSeconds} s";
        }
        var sentence = $"Detectors settled, {settling.Reports} detector report(s) in "
            + settling.SettledAfterSeconds.ToString("0.0", CultureInfo.InvariantCulture) + " s";
        // IsDefaultOrEmpty also covers an uninitialised ImmutableArray.
        if (!settling.Silent.IsDefaultOrEmpty)
        {
            return sentence + $"; {settling.Silent.Length} interface(s) reported nothing.";
        }
        return sentence + ".";
    }

    /// <summary>
    /// Built once on first use and keyed by route id; ToDictionary throws if two routes share an
    /// id.
    /// </summary>
    private IReadOnlyDictionary<Guid, SignalRoutePlan> DispatchPlans => dispatchPlans ??= input.Definition.SignalInterlockingRoutes
        .Select(row => SignalRoutePlan.Read(row, input.Definition.Blocks.Select(block => block.BlockId).ToHashSet()))
        .ToDictionary(row => row.Id);

    private void InitializeDispatch()
    {
        // The publisher calls this delegate each time it asks whether it may publish, so the
        // answer follows the current control state.
        dispatchOutputs = new NativeSignalOutputPublisher(input.Definition, controlSignals!,
            hardware, lease, () =>
            {
                var refusal = controlAuthorization?.Invoke();
                if (refusal is not null)
                {
                    return refusal;
                }
                // Outputs are allowed only while control is active, not ending and not held.
                return controlActive && !controlEnding && controlHold is null
                    ? null : "native_physical_dispatch_held";
            });
        var durable = world.ReadDispatchState();
        // Pending work must not outlive the owner; it is kept as cancelled.
        dispatchRequests = [.. durable.Requests.Select(row => row.State is "Pending" or "TimedOut"
            ? row with { State = "Cancelled" } : row)];
        dispatchReports = durable.Reports;
        foreach (var hold in durable.Holds)
        {
            // A stored hold on a signal that no longer exists throws the exception built by
            // Invalid, which stops initialization.
            if (!controlSignals!.Snapshot().ContainsKey(hold.SignalNodeId))
            {
                throw Invalid("native_physical_signal_hold_definition_changed");
            }
            AddDispatchHold(hold.SignalNodeId, hold.OperatorId);
        }
        RestorePhysicalAutomationHolds(durable);
        // Rows whose ToInput is not a SignalAspectInput, including null results, are dropped.
        controlSignals!.RestoreAspectInputs(world.CaptureSignalAspects().Select(row => row.ToInput())
            .OfType<SignalAspectInput>());
        // Recorded after the restore, so the restored aspects themselves do not count as a new
        // change.
        recordedAspectRevision = controlSignals.CaptureAspectInputs().Revision;
        RestorePhysicalNpcHolds(durable);
        physicalDispatcherCommands = durable.DispatcherCommands;
        // Runs last, after the dispatcher commands it uses have been restored.
        InitializePhysicalDispatcher();
    }

    private void ComposeDispatchRoutes()
    {
        // The seam runs between creation and binding; the issuer must already exist, since it is
        // bound with a null-forgiving operator.
        dispatchRoutes = world.CreateControlRoutes(controlPoints!, controlScope!);
        ControlRoutesFaultSeam?.Invoke();
        dispatchRoutes.BindPhysicalRouteOperatingRules();
        dispatchRoutes.BindPhysicalDispatcherIssuer(physicalDispatcherIssuer!);
    }

    // Test seam: invoked inside ComposeDispatchRoutes after the routes are
    // created and before their rules and issuer are bound.
    internal Action? ControlRoutesFaultSeam { get; set; }

    // True while the dispatch routes still hold the world's active manual turnouts.
    private bool DispatchRoutesHoldWorldPoints()
        => dispatchRoutes is not null
            && ReferenceEquals(dispatchRoutes.Snapshot().ManualTurnouts.Source,
                world.ManualTurnouts)
            && world.ManualTurnouts.Snapshot().Active;

    /// <summary>
    /// Takes `mutation`, then `worldObservation`, then `gate`, and refuses on the first failing
    /// check: revision, ending, authorization, startup hold, catalog, then manual output. An
    /// InvalidDataException thrown by a Require call becomes a refusal carrying its message.
    /// </summary>
    internal async Task<PhysicalDispatchResult> BeginDispatchAsync(PhysicalDispatchRequest request,
        Guid actor, Func<string?> authorization, CancellationToken cancellation = default)
    {
        // Read before any wait, so quick start is decided by the request alone.
        var quickStart = request.Startup.QuickStart;
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Stays empty unless quick start is requested, and is filled under `gate`.
            var stopping = ImmutableArray<SoftwareConsistDefinition>.Empty;
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            PhysicalDispatchResult begun;
            PhysicalQuickStartReport? stopped;
            try
            {
                // Runs before the availability checks.
                await HoldSignalsOnConnectAsync().ConfigureAwait(false);
                RequireAvailable();
                RequireSource();
                RequireResetStopped();
                lock (gate)
                {
                    // A stale revision is refused before anything changes.
                    if (request.ExpectedRevision != DispatchSnapshot().Revision)
                    {
                        return DispatchRefused("physical_dispatch_revision_changed");
                    }
                    if (controlEnding || controlSafetyOperations != 0)
                    {
                        return DispatchRefused("native_physical_control_ending");
                    }
                    if (authorization() is { } authorizationRefusal)
                    {
                        return DispatchRefused(authorizationRefusal);
                    }
                    // A startup hold refuses the session.
                    if (world.Capture().StartupHoldReasons.FirstOrDefault() is { } startupHold)
                    {
                        return DispatchRefused(startupHold);
                    }
                    // Composition is reset and rebuilt before the manual output is opened. A later
                    // refusal leaves the rebuilt composition in place with control still inactive.
                    ResetControlComposition();
                    InitializeControl();
                    if (DispatchSnapshot().CatalogReason is { } refusal)
                    {
                        return DispatchRefused(refusal);
                    }
                    // Opens the manual output under the lease with the caller's authorization; a
                    // refusal falls back to a default reason when none is given.
                    var openingManual = hardware.TryBeginManualControl(lease!, cancellation,
                        authorization, quickStart, null);
                    if (!openingManual.Accepted)
                    {
                        return DispatchRefused(openingManual.Reason ?? "native_manual_output_held");
                    }
                    // The session state from here on is set only after the manual output was
                    // accepted.
                    RevokeAllHostedTurnoutGrantsLocked();
                    controlOperator = actor;
                    controlAuthorization = authorization;
                    // The begin opens the physical session as a claim does, so a begin after an
                    // end mints the new session's ids rather than saving the ended one's again.
                    OpenPhysicalSession();
                    controlActive = true;
                    RecordStopsByAnotherDeviceLocked();
                    controlHold = null;
                    automaticPending = false;
                    // The generation is bumped before phone bindings are invalidated.
                    controlGeneration++;
                    InvalidatePhoneBindingsLocked();
                    // Clears the movement holds and re-enables output on the points, routes and
                    // publisher.
                    ResumeDispatch();
                    phase = "manual_control";
                    reason = null;
                    revision++;
                    controlRevision++;
                    DispatchReceipt(request, "begin", actor, null, null);
                    // Lists world consists that have no control entry, sorted by name (ordinal)
                    // and then by id, so trains are stopped in a fixed order.
                    if (quickStart)
                    {
                        stopping = [.. world.Capture().Consists.Values.Select(row => row.Binding.Definition)
                            .Where(row => !controls.ContainsKey(row.TrainId))
                            .OrderBy(row => row.Name, StringComparer.Ordinal)
                            .ThenBy(row => row.TrainId)];
                    }
                }
                // The snapshot is taken after `gate` is released.
                begun = new PhysicalDispatchResult(true, DispatchSnapshot(), null);
            }
            finally
            {
                worldObservation.Release();
            }
            if (!quickStart)
            {
                return begun;
            }
            // Hardware writes never run under the observation gate.
            stopped = await StopTrainsForQuickStartAsync(stopping).ConfigureAwait(false);
            // The snapshot is retaken so it reflects the stops.
            return begun with { Dispatch = DispatchSnapshot(), QuickStart = stopped };
        }
        catch (InvalidDataException refusal)
        {
            return DispatchRefused(refusal.Message);
        }
        finally
        {
            mutation.Release();
        }
    }

    // Quick start sets each listed train to stop, one train at a time.
    private async Task<PhysicalQuickStartReport> StopTrainsForQuickStartAsync(
        ImmutableArray<SoftwareConsistDefinition> trains)
    {
        // One refusal check covers the whole list; an empty list skips it and reports 0 stopped, 0
        // not stopped, no reason.
        if (!trains.IsEmpty)
        {
            // A refused manual control refuses every train at once.
            var refusal = hardware.CaptureManualControlRefusal(lease!);
            if (refusal is not null)
            {
                // Every listed train is counted as not stopped.
                return new PhysicalQuickStartReport(0, trains.Length, refusal);
            }
        }
        var stopped = 0;
        var notStopped = 0;
        string? why = null;
        // Each train takes `gate` only to read state, then awaits the hardware outside the lock.
        // `why` keeps the first reason: if three trains are stopped, refused with reason X and
        // found inactive, the report is 1 stopped, 2 not stopped, reason X.
        foreach (var train in trains)
        {
            SpeedController? speeds;
            bool forward;
            lock (gate)
            {
                if (!controlActive || controlEnding)
                {
                    notStopped++;
                    why ??= "native_physical_control_inactive";
                    continue;
                }
                speeds = controlSpeeds;
                // Uses the commanded direction from the placement, or forward when the world has
                // no such train.
                forward = world.Capture().Trains
                    .GetValueOrDefault(train.TrainId)?.Placement.ForwardCommanded ?? true;
            }
            if (speeds is null)
            {
                notStopped++;
                why ??= "native_physical_control_inactive";
                continue;
            }
            // Speed 0 is sent in the train's current direction, so the stop does not reverse it.
            var result = await hardware.SetManualSpeedAsync(lease!, train, 0, forward, speeds).ConfigureAwait(false);
            if (result.Accepted)
            {
                stopped++;
            }
            else
            {
                notStopped++;
                why ??= result.Reason ?? "native_manual_output_held";
            }
        }
        return new PhysicalQuickStartReport(stopped, notStopped, why);
    }

    // Runs a change under the world observation gate.
    private async Task<string?> UnderObservationAsync(Func<string?> change, CancellationToken cancellation)
    {
        // The seam runs before the wait.
        ObservationWaitSeam?.Invoke();
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return change();
        }
        finally
        {
            worldObservation.Release();
        }
    }

    internal async Task<PhysicalDispatchResult> CommandDispatchAsync(PhysicalDispatchRequest request,
        string path, Guid actor, CancellationToken cancellation = default)
    {
        // `mutation` serializes commands with BeginDispatchAsync.
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            return await ExecuteDispatchCommandAsync(request, path, actor, cancellation).ConfigureAwait(false);
        }
        finally
        {
            mutation.Release();
        }
    }

    private void ResumeDispatch()
    {
        // Clears the movement holds and re-enables output; the dispatch revision bump marks the
        // change. Called under `gate` from BeginDispatchAsync.
        controlPoints!.SetPhysicalOutputEnabled(Scope.RuntimeId, true);
        controlPoints.SetMovementHold(Scope.RuntimeId, null);
        dispatchRoutes!.SetMovementHold(Scope.RuntimeId, null);
        dispatchOutputs!.Resume();
        dispatchReason = null;
        dispatchRevision++;
    }

    /// <summary>
    /// Runs one dispatch command; the caller holds the mutation. A read answers the snapshot. Any
    /// other command needs an active, not ending control; an operator's command must be valid for
    /// its path, name the current dispatch revision and come from the control operator while the
    /// control authorization holds, while a command carried by a hosted turnout grant was checked
    /// against that grant by its caller. The path picks the handler; the simple changes run under
    /// the world-observation gate, the ones that await hardware take it themselves. Every command
    /// but a read leaves a dispatch receipt, accepted or refused.
    /// </summary>
    private async Task<PhysicalDispatchResult> ExecuteDispatchCommandAsync(PhysicalDispatchRequest request,
        string path, Guid actor, CancellationToken cancellation, HostedTurnoutGrant? hostedGrant = null)
    {
        // Each InvalidDataException from the Require calls or the handlers becomes a refusal with
        // no receipt.
        try
        {
            RequireAvailable();
            RequireSource();
            // Reads are answered before RequireResetStopped, so a read still works when that check
            // would fail.
            if (path == PhysicalDispatchProtocol.ReadPath)
                return new PhysicalDispatchResult(true, DispatchSnapshot(), null);
            RequireResetStopped();
            lock (gate)
            {
                if (!controlActive || controlEnding)
                    return DispatchRefused("native_physical_control_inactive");
                // A hosted grant skips every operator check; only the active-control check applies
                // to it.
                if (hostedGrant is null)
                {
                    if (!PhysicalDispatchProtocol.ValidRequest(request, path))
                        return DispatchRefused("physical_dispatch_command_invalid");
                    if (request.ExpectedRevision != DispatchSnapshot().Revision)
                        return DispatchRefused("physical_dispatch_revision_changed");
                    if (actor != controlOperator)
                        return DispatchRefused("native_physical_control_claim_required");
                    if (controlAuthorization?.Invoke() is { } authorizationRefusal)
                        return DispatchRefused(authorizationRefusal);
                }
            }
            // Null means accepted; any string is the refusal reason.
            string? failure;
            try
            {
                // Each handler returns null or a reason, and an unknown path is refused as
                // invalid. For the train symbol, a missing symbol is set as an empty string.
                failure = path switch
                {
                    PhysicalDispatchProtocol.RoutePath =>
                        await RequestPhysicalRouteAsync(request, actor, cancellation).ConfigureAwait(false),
                    PhysicalDispatchProtocol.ReleaseRoutePath =>
                        await ReleasePhysicalRouteAsync(request, cancellation).ConfigureAwait(false),
                    PhysicalDispatchProtocol.TurnoutPath =>
                        await SetPhysicalPointAsync(request, cancellation, hostedGrant).ConfigureAwait(false),
                    PhysicalDispatchProtocol.AttestTurnoutPath =>
                        await ReportPhysicalPointAsync(request, actor, cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/clearance" =>
                        await SetDispatcherClearanceAsync(request, actor, cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/release-clearance" =>
                        await ReleaseDispatcherClearanceAsync(request).ConfigureAwait(false),
                    PhysicalDispatchProtocol.HoldSignalPath => await UnderObservationAsync(
                        () => ChangePhysicalHold(request, actor, true), cancellation).ConfigureAwait(false),
                    PhysicalDispatchProtocol.ReleaseSignalPath => await UnderObservationAsync(
                        () => ChangePhysicalHold(request, actor, false), cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/signal-aspect" => await UnderObservationAsync(
                        () => SetPhysicalSignalAspect(request, actor), cancellation).ConfigureAwait(false),
                    PhysicalDispatchProtocol.ControlPath => await UnderObservationAsync(
                        () => SetPhysicalControl(request), cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/flagman-reset" => await UnderObservationAsync(
                        () => ResetPhysicalFlagman(request), cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/block-end-lock" => await UnderObservationAsync(
                        () => ChangePhysicalBlockEndLock(request, actor, true), cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/block-end-unlock" => await UnderObservationAsync(
                        () => ChangePhysicalBlockEndLock(request, actor, false), cancellation).ConfigureAwait(false),
                    "/api/v1/organization-files/physical-dispatch/dark-block-clear" => await UnderObservationAsync(
                        () => ClearPhysicalDarkBlock(request), cancellation).ConfigureAwait(false),
                    // The resource is the train; the symbol rides beside it.
                    PhysicalDispatchProtocol.TrainSymbolPath => await UnderObservationAsync(
                        () => world.SetTrainSymbol(Guid.ParseExact(request.ResourceId!, "D"), request.Symbol ?? ""),
                        cancellation).ConfigureAwait(false),
                    _ => "physical_dispatch_command_invalid",
                };
            }
            catch (FormatException)
            {
                // A malformed id, such as a resource id that is not a "D"-format GUID, ends up
                // here.
                failure = "physical_dispatch_command_invalid";
            }
            // The receipt is written and the revision bumped for refusals too.
            lock (gate)
            {
                DispatchReceipt(request, PhysicalDispatchProtocol.Action(path), actor, failure, hostedGrant);
                revision++;
            }
            // The snapshot is taken after the receipt, so it includes it.
            return failure is null ? new PhysicalDispatchResult(true, DispatchSnapshot(), null) : DispatchRefused(failure);
        }
        catch (InvalidDataException refusal)
        {
            return DispatchRefused(refusal.Message);
        }
    }

    private async Task<NativeSignalOutputSnapshot?> HoldDispatchAsync(string hold, bool end = false)
    {
        // The hold is split so that nothing is awaited while `gate` is held.
        DispatchHoldWork work;
        lock (gate)
        {
            work = BeginDispatchHoldLocked(hold);
        }
        return await JoinDispatchHoldAsync(work, hold, end).ConfigureAwait(false);
    }

    private DispatchHoldWork BeginDispatchHoldLocked(string hold)
    {
        // Stops automation, revokes the dispatcher and cancels any dispatch stop before the
        // movement holds are set.
        RetirePhysicalAutomationInvocations();
        RevokePhysicalDispatcher();
        dispatchStop?.Cancel();
        var routes = dispatchRoutes?.SetMovementHold(Scope.RuntimeId, hold);
        var points = controlPoints?.SetMovementHold(Scope.RuntimeId, hold);
        // The publisher and pending task are captured under the lock, so later field changes do
        // not affect this hold.
        var output = dispatchOutputs;
        var pending = dispatchPending;
        dispatchRevision++;
        return new DispatchHoldWork(routes, points, output, pending);
    }

    private async Task<NativeSignalOutputSnapshot?> JoinDispatchHoldAsync(DispatchHoldWork work, string hold, bool end)
    {
        // The publisher's hold runs first, and its snapshot is returned; with no publisher the
        // result is null.
        NativeSignalOutputSnapshot? danger = work.Output is null
            ? null
            : await work.Output.HoldAsync(hold).ConfigureAwait(false);
        if (work.Routes is not null)
        {
            await DrainPhysicalRouteAsync(work.Routes).ConfigureAwait(false);
        }
        if (work.Points is not null)
        {
            // Waits for the points to finish, then, when ending, for the pending dispatch and
            // dispatcher work.
            await work.Points.Completion.ConfigureAwait(false);
        }
        if (end && work.Pending is not null)
        {
            await work.Pending.ConfigureAwait(false);
        }
        if (end)
        {
            Task? dispatcherPending;
            lock (gate)
            {
                // Read under `gate` because other code replaces this field.
                dispatcherPending = physicalDispatcherPending;
            }
            if (dispatcherPending is not null)
            {
                await dispatcherPending.ConfigureAwait(false);
            }
        }
        // When ending, every route claim whose phase claims resources is released one at a time;
        // the loop runs over a single snapshot of the claims.
        if (end && dispatchRoutes is not null)
        {
            foreach (var claim in dispatchRoutes.Snapshot().Claims
                .Where(row => RouteClaimPolicy.ClaimsResources(row.Value.Phase)))
            {
                await DrainPhysicalRouteAsync(dispatchRoutes.ReleaseByOperator(Scope.RuntimeId, claim.Key))
                    .ConfigureAwait(false);
            }
            lock (gate)
            {
                // The requests are synced once, after all releases.
                SyncDispatchRequests();
            }
        }
        return danger;
    }

    private void ResetControlComposition()
    {
        // Does nothing while control is active or when no composition was built.
        if (controlActive || controlSpeeds is null)
        {
            return;
        }
        RevokeAllCabLiveLocked();
        InvalidateUnfinishedBraking(null, "braking_capture_control_changed", true);
        controls.Clear();
        RevokeAllHostedTurnoutGrantsLocked();
        // While the routes still hold the world's active manual turnouts, the routes, points and
        // signals are kept; only cabs, braking, controls and grants are cleared.
        if (DispatchRoutesHoldWorldPoints())
        {
            return;
        }
        physicalDispatcherIssuer?.Retire();
        physicalDispatcherLease = null;
        physicalNpcHolds.Clear();
        dispatchRoutes?.Retire();
        dispatchRoutes = null;
        dispatchOutputs = null;
        dispatchHolds.Clear();
        controlProfileProof?.Retire();
        controlProfileProof = null;
        // Must come before the points are retired and set to null, since it reads their snapshot.
        world.RecordPoweredTurnouts(controlPoints?.Snapshot());
        controlSpeeds = null;
        controlSignals = null;
        controlPoints?.Retire();
        controlPoints = null;
        controlCalibration = null;
        controlCalibrationZones = ImmutableArray<NativeDynamicCalibrationZone>.Empty;
        calibrationDirty = false;
    }

    private NativePhysicalDispatchState CaptureDispatchState()
        => new(dispatchHolds
                .Select(row => new NativePhysicalSignalHold(row.Key, row.Value.Item1))
                .OrderBy(row => row.SignalNodeId)
                .ToImmutableArray(),
            dispatchRequests, dispatchReports)
        {
            AutomationSignalHolds = CapturePhysicalAutomationHolds(),
            NpcSignalHolds = physicalNpcHolds
                .Where(row => row.Tokens.Count != 0)
                .Select(row => row.State)
                .ToImmutableArray(),
            DispatcherCommands = physicalDispatcherCommands,
        };
}
