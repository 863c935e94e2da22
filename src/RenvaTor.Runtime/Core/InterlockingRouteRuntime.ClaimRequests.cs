using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>Owns native interlocking selection, route claims, and command authority.</summary>
internal sealed partial class InterlockingRouteRuntime
{
    private readonly object gate = new();

    private readonly Dictionary<Guid, RouteAlignment> alignments = new();
    private readonly Dictionary<HardwareWriteUse, RouteAlignment> writeReservations = [];
    private readonly Dictionary<HardwareWriteUse, TurnoutIdentity> directPointReservations = [];
    private readonly HardwareWriteLifetime writes = new();
    private bool active = true;
    private bool Active() => active;
    /// <summary>
    /// The runtime starts under a movement hold. It stays until SetMovementHold is called with a
    /// different value, including null to clear it.
    /// </summary>
    private string movementHold = "route_runtime_not_started";

    private readonly Dictionary<Guid, RouteOperatingRuleRestrictionRecord> operatingRuleRestrictions = new();
    private readonly Dictionary<Guid, InterlockingDarkHold> darkHolds = [];
    private readonly HashSet<Guid> darkPermissiveRoutes = [];
    private readonly Dictionary<Guid, DirectionAdmission> directionAdmissions = [];
    private readonly Dictionary<Guid, DispatcherRouteClaim> dispatcherClaims = [];
    private readonly Dictionary<Guid, InterlockingPathHold> pathHolds = [];

    /// <summary>The block-end lock refusal for a route, or none while no block-end locks are in use.</summary>
    internal string? BlockEndLockReason(Guid routeId)
    {
        // Both the lock registry and the lock layout must be set. Otherwise no route is refused
        // here.
        if (blockEndLocks is not { } registry || blockEndLockLayout is not { } layout) return null;
        return BlockEndLockLayout.Refusal(registry.Snapshot(), layout.RouteSlots(routeId));
    }

    internal void UseConditionFacts(Func<RuleConditionContext> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        Volatile.Write(ref conditionFacts, facts);
    }

    internal void UseBlockSharing(Func<BlockSharingFacts> facts)
    {
        ArgumentNullException.ThrowIfNull(facts);
        Volatile.Write(ref blockSharing, facts);
    }

    /// <summary>One shared reservation test for every request path, automatic and dispatcher alike: stopped is
    /// a rule no one clears, then a block already held or occupied refuses the same way. `TrainId` may be
    /// blank (occupancy only, no movement authority); `ownBlocks` are what the train already holds, which
    /// neither standing test refuses.</summary>
    private string? BlockReservationRefusal(IReadOnlyList<Guid> blocks, string? trainId,
        IReadOnlySet<Guid> ownBlocks, IReadOnlySet<Guid>? stoodIn = null, IReadOnlySet<string>? beside = null)
    {
        // The condition context is read at most once per request, and only when the first block
        // carrying orders is reached. Later blocks reuse it. It stays null when no provider was
        // set through UseConditionFacts.
        RuleConditionContext? context = null;
        var contextRead = false;
        foreach (var block in blocks)
        {
            var orders = restrictions.ForBlock(block);
            if (!orders.IsDefaultOrEmpty && !contextRead)
            {
                context = Volatile.Read(ref conditionFacts)?.Invoke();
                contextRead = true;
            }
            /// <summary>Only blocks this train stood in when the request was made count as its own standing.</summary>
            (bool standing, bool otherOccupied) = Standing(block, trainId, ownBlocks, beside);
            // A block the train is standing in counts as its own only when it also appears in
            // `stoodIn`. When `stoodIn` is null, every standing block counts.
            standing &= stoodIn is null || stoodIn.Contains(block);
            var backReservation = new BlockReservationFacts
            {
                HeldByRequestingTrain =
                    pathHolds.Values.Any(row => row.TrainId == trainId && row.Blocks.Contains(block)) ||
                    (darkHolds.TryGetValue(block, out var dark) && dark.TrainId == trainId) ||
                    claims.Any(row =>
                        RouteClaimPolicy.ClaimsResources(row.Value.Phase) &&
                        row.Value.TrainId == trainId && definitions[row.Key].Blocks.Contains(block)),
                OccupiedByRequestingTrain = standing,
                OccupiedByOtherTrain = otherOccupied,
                DarkHeldByOtherTrain = darkHolds.TryGetValue(block, out var other) && other.TrainId != trainId,
                HeldByOtherTrain = pathHolds.Values.Any(row => row.TrainId != trainId && row.Blocks.Contains(block)),
                ClaimedByOtherRoute = claims.Any(row =>
                    RouteClaimPolicy.ClaimsResources(row.Value.Phase) &&
                    row.Value.TrainId != trainId && definitions[row.Key].Blocks.Contains(block)),
                Condition = NativeBlockReservationRules.ConditionFact(orders, context),
            };
            BlockReservationVerdict backVerdict = NativeBlockReservationRules.Decide(backReservation);
            // A null verdict admits the block. The first refused block ends the test, so blocks
            // after it are never evaluated.
            if (backVerdict is not null && !backVerdict.Admitted)
            {
                // The note table is capped at 4096 trains. Once it is full, only trains that
                // already have a note get it replaced, and new trains go unrecorded.
                if (reservationRefusals.Count < 4096 ||
                    reservationRefusals.ContainsKey(trainId!))
                {
                    reservationRefusals[trainId!] = new BlockReservationNote(
                        block, backVerdict.Gate, backVerdict.Reason, backVerdict.TcMessage);
                }
                // The stored note and the returned reason come from the same verdict.
                return backVerdict.Reason;
            }
        }
        /// <summary>Cleared once a request admits, so the station's rule answers for the train instead of a
        /// reason left over from the last refusal it made.</summary>
        reservationRefusals.Remove(trainId!);
        return null;
    }
    /// <summary>The live occupancy test for one block, shared by every path that asks whether a train may take
    /// it: whether the train stands in it, and whether another train that neither shares the block nor is
    /// cleared beside it occupies it.</summary>
    private (bool Standing, bool Competing) Standing(
        Guid block, string? trainId, IReadOnlySet<Guid>? ownBlocks, IReadOnlySet<string>? beside = null)
    {
        return occupancy.UseCurrentRouteView<(bool, bool)>(view =>
        {
            var own = ownBlocks?.Contains(block) ?? false;
            // An unknown or unoccupied block never competes. It counts as standing only when it is
            // in `ownBlocks`.
            if (!view.Blocks.TryGetValue(block, out var state) || !state.Known || !state.Occupied)
                return (own, false);
            var trains = view.OccupyingTrains.GetValueOrDefault(block);
            // Occupied with no train named: a block in `ownBlocks` stands and does not compete,
            // and any other block competes. For example, an occupied unnamed block outside
            // `ownBlocks` returns (false, true).
            if (trains.IsDefaultOrEmpty)
                return (own, !own);
            var mine = own || BlockTrains.Holds(trains, trainId);
            // Sharing facts and the `beside` set are consulted only when the train already holds
            // the block. A stranger's block never gets the sharing exemption.
            var sharing = mine ? Volatile.Read(ref blockSharing)?.Invoke() : null;
            var cleared = mine ? beside : null;
            var competing = sharing is null && cleared is null
                ? BlockTrains.Other(trains, trainId)
                : BlockTrains.Other(trains, trainId, other =>
                    (sharing?.MayShare(other) ?? false) || (cleared?.Contains(other) ?? false));
            // Standing requires the train's hold and no competitor. For example, the train plus
            // one train that may not share gives (false, true).
            return (mine && !competing, competing);
        });
    }

    /// <summary>The blocks of a span that `trainId` is standing in.</summary>
    private IEnumerable<Guid> StandingBlocks(
        IEnumerable<Guid> blocks, string trainId, IReadOnlySet<Guid>? ownBlocks,
        IReadOnlySet<string>? beside = null)
    {
        // Each block takes its own occupancy view read, so blocks in one span can be judged
        // against different views.
        return blocks.Where(block => Standing(block, trainId, ownBlocks, beside).Standing);
    }
    /// <summary>Runtime instance epoch. A new runtime instance must not inherit claims from another process.</summary>
    internal Guid RuntimeEpoch { get; }
    internal Guid LayoutId { get; }

    /// <summary>Definition-invalid authored routes remain replay history. A request explains the admitted epoch
    /// state; retained work names the exact refusal that preserved its claim.</summary>
    internal IReadOnlyDictionary<Guid, string?> DefinitionRefusals { get; }
    internal BlockReservationNote? ReservationRefusal(string trainId)
    {
        lock (gate) return reservationRefusals.GetValueOrDefault(trainId);
    }

    /// <summary>Native automation claims bind protected design intent to the caller's observed physical
    /// baseline. They share the route resource set, but never masquerade as dispatcher receipts.</summary>
    private readonly Dictionary<Guid, NativeAutomationRouteClaim> automationClaims = [];
    /// <summary>The answer native admission gave a train's last refused block reservation, kept until the
    /// next request so the car or shadow asking for a hand throw can be told *what* a free path needs — the
    /// refusing block and the station rule behind it — not merely that the route stayed idle.</summary>
    private readonly Dictionary<string, BlockReservationNote> reservationRefusals = new(StringComparer.Ordinal);

    private readonly Dictionary<Guid, FrozenSet<Guid>> firstAsks = [];
    private readonly Queue<Guid> firstAskOrder = new();
    private readonly Dictionary<Guid, HeldCompletion> heldCompletions = [];
    private readonly Dictionary<Guid, NativeScheduleOccupancy> nativeScheduleOccupancy = [];

    internal InterlockingRouteRuntime(
        LayoutRuntimeDefinition layout,
        Guid epoch,
        ManualTurnoutRuntime manual,
        BlockOccupancyEngine occupancy,
        IEnumerable<AdoptedRouteState>? adopted = null,
        PoweredTurnoutRuntime? powered = null,
        SimulationExecutionScope? approachScope = null,
        MovableApproachLimits? approachLimits = null,
        long maximumVersion = long.MaxValue,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Versions must leave room for at least one.
        if (maximumVersion < 1) throw new ArgumentOutOfRangeException(nameof(maximumVersion));
        // Every owner must share this epoch, be active and use this layout. The powered runtime is
        // optional, but when present it must also share the occupancy engine.
        if (epoch == Guid.Empty || manual.RuntimeEpoch != epoch || !manual.Snapshot().Active ||
            !manual.UsesDefinition(layout) ||
            (powered is not null && (powered.RuntimeEpoch != epoch || !powered.UsesDefinition(layout) ||
             !powered.UsesOccupancy(occupancy) || !powered.Snapshot().Active)))
            throw new InvalidDataException("Interlocking owners belong to different runtime definitions.");
        // The layout is captured once, and definitions, turnouts and occupancy agreement are all
        // checked against that capture.
        var liveLayout = MovableRuntimeDefinitionCapture.Capture(layout, cancellationToken);
        if (!occupancy.UsesSameBlocks(liveLayout))
            throw new InvalidDataException("Interlocking owners belong to different runtime definitions.");
        RuntimeEpoch = epoch;
        LayoutId = liveLayout.LayoutId;
        this.manual = manual;
        this.occupancy = occupancy;
        this.powered = powered;
        darkBlocks = layout.Blocks.Where(block => block.IsDarkTerritory).Select(block => block.BlockId)
            .ToFrozenSet();
        var layoutRestrictions = layout.ElementRestrictions;
        restrictions = layoutRestrictions;
        this.maximumVersion = maximumVersion;
        /// <summary>The commander's idea does not freeze the construction of a larger signed design value.
        /// Own a schema-stable snapshot and build every definition against that frozen value.</summary>
        definitions = PrepareMovableRouteDefinitions(liveLayout, cancellationToken);
        // Routes whose definition is valid map to null.
        DefinitionRefusals = definitions.ToFrozenDictionary(
            pair => pair.Key, pair => pair.Value.RefusalReason);
        turnouts = RuntimeTurnoutDefinitions.Build(liveLayout);
        machines = SharedTurnoutMachines.Build(turnouts);
        if (approachScope is not null &&
            (!approachScope.IsValid || approachScope.LayoutId != LayoutId))
            throw new InvalidDataException("movable_approach_scope_invalid");
        this.approachScope = approachScope;
        // These default limits apply only when the caller passes none.
        this.approachLimits = approachLimits ??
            new MovableApproachLimits(1024, 4096, 65536, 4194304L, long.MaxValue);
        approachBlockRoutes = BuildApproachBlockRoutes(liveLayout, definitions);
        approachState = EmptyApproachState();
        // Every definition starts Idle, including ones whose definition refuses, so refused routes
        // keep a claim slot.
        claims = definitions.Keys.ToDictionary(id => id, _ => RouteClaimState.Idle());
        if (adopted is not null)
        {
            var identities = new HashSet<Guid>();
            foreach (var state in adopted)
            {
                // Adoption refuses duplicates, unknown or refused routes, turnouts outside this
                // layout, and an allowed block that is off the route.
                if (!identities.Add(state.RouteId) ||
                    !definitions.TryGetValue(state.RouteId, out var definition) ||
                    definition.RefusalReason is not null ||
                    definition.Turnouts.Keys.Any(id => !turnouts.ContainsKey(id)) ||
                    state.AllowedOccupiedBlock is { } stood &&
                    !definition.Blocks.Contains(stood))
                    throw new InvalidDataException("Adopted route identity or definition is invalid.");
                // A pending release is restored as Pending with no further data. Every other phase
                // is restored live at its reported phase.
                RouteClaimState restored = state.Phase == SignalRoutePhase.ReleasePending
                    ? RouteClaimState.Pending(
                        state.TrainId, state.AllowedOccupiedBlock,
                        null, Array.Empty<string>())
                    : RouteClaimState.Live(
                        state.Phase, state.TrainId, state.AllowedOccupiedBlock);
                /// <summary>A post-adoption command is a new tenure, not a continuation of the reported claim.</summary>
                claims[state.RouteId] = restored.WithTenure(Guid.NewGuid());
            }
            // Conflicts are checked only after every adopted claim is in place, so two adopted
            // claims that overlap are caught against each other.
            foreach (var pair in claims.Where(pair => RouteClaimPolicy.ClaimsResources(pair.Value.Phase)))
            {
                if (Conflict(definitions[pair.Key], pair.Value.TrainId) is not null)
                    throw new InvalidDataException("Adopted route claims conflict.");
            }
        }
        this.manual.UseHeldWorldGuard(Active);
    }

    internal IReadOnlyList<Guid> OrderedBlocks(Guid routeId)
    {
        if (!definitions.TryGetValue(routeId, out var definition))
            throw new InvalidDataException("Route is not in this runtime.");
        /// <summary>The span the planner built: every trailing block ahead of the dispatcher's named entry,
        /// the entry itself, then the routed path. Already honours direction and occupancy stubs.</summary>
        return definition.OrderedBlocks;
    }

    /// <summary>Kept for the service's clients; the new door takes the optional operating-rule authority.</summary>
    internal RouteRuntimeResult Request(
        Guid epoch, Guid routeId, string? trainId, Guid? allowedOccupiedBlock,
        ManualSwitchActor actor, double fastClockMinutes = 5,
        double timeRatio = 1) => RequestCore(
        epoch, routeId, trainId, allowedOccupiedBlock, actor,
        fastClockMinutes, timeRatio, null, null);
    /// <summary>The same request as <see cref="Request"/>, admitted as dark-permissive.</summary>
    internal RouteRuntimeResult RequestAutomatic(
        Guid epoch, Guid routeId, string? trainId, Guid? allowedOccupiedBlock,
        ManualSwitchActor actor, double fastClockMinutes = 5,
        double timeRatio = 1) => RequestCore(
        epoch, routeId, trainId, allowedOccupiedBlock, actor,
        fastClockMinutes, timeRatio, null, null, darkPermissive: true);
    private RouteRuntimeResult RequestCore(
        Guid epoch, Guid routeId, string? trainId, Guid? allowedOccupiedBlock,
        ManualSwitchActor actor, double fastClockMinutes, double timeRatio,
        FrozenSet<Guid>? nativeOccupiedBlocks,
        NativeAutomationRouteCall? automation = null,
        bool darkPermissive = false)
    {
        lock (gate)
        {
            // The checks run cheapest and broadest first: staleness, hold, direction, definition,
            // authority, request shape, existing claim, then block-end locks. Point work starts
            // only inside ExecuteExclusive, after all of them pass.
            if (!Current(epoch)) return RouteRuntimeResult.Refuse("route_runtime_stale");
            if (HoldReason is { } stopped) return RouteRuntimeResult.Refuse(stopped);
            /// <summary>Direction is a locked phase of its own: while a route's opposite member is being retired or
            /// its successor held, a new request for it is refused before any geometry or point work.</summary>
            if (directionAdmissions.ContainsKey(routeId))
                return RouteRuntimeResult.Refuse("route_direction_in_progress");
            if (!definitions.TryGetValue(routeId, out var definition) ||
                definition.RefusalReason is not null)
                return RouteRuntimeResult.Refuse(DefinitionRefusal(definition));
            if (automation is not null)
            {
                if (actor.Dispatcher is not null)
                    return RouteRuntimeResult.Refuse("automation_route_authority_invalid");
                if (AutomationCallReason(automation, routeId, trainId) is { } callReason)
                    return RouteRuntimeResult.Refuse(callReason);
            }
            else if (DispatcherRequestReason(actor, epoch, definition) is { } authorityReason)
            {
                return RouteRuntimeResult.Refuse(authorityReason);
            }
            /// <summary>Named train with no authority leaves occupancy only; blank takes none.</summary>
            if (trainId is null ||
                trainId.Length > 0 && string.IsNullOrWhiteSpace(trainId) ||
                allowedOccupiedBlock == Guid.Empty ||
                allowedOccupiedBlock is { } allowedBlock &&
                (trainId.Length == 0 || !definition.Blocks.Contains(allowedBlock)))
                return RouteRuntimeResult.Refuse("route_request_invalid");
            /// <summary>A schedule's dated occupancy has no live train until programming. Only the native
            /// route-call path supplies this frozen body; every other caller keeps train authority admission.</summary>
            if (nativeOccupiedBlocks is not null &&
                (powered is not null || string.IsNullOrWhiteSpace(trainId) ||
                 nativeOccupiedBlocks.Any(block => !definition.Blocks.Contains(block))))
                return RouteRuntimeResult.Refuse("route_native_schedule_request_invalid");
            // A route holds at most one claim. Any phase other than Idle refuses a new request,
            // including ReleasePending.
            if (claims[routeId].Phase != SignalRoutePhase.Idle)
                return RouteRuntimeResult.Refuse("route_already_claimed");
            /// <summary>A route that would run out of room before a switch it needs answers with the exact
            /// block-end refusal rather than a vague no.</summary>
            if (BlockEndLockReason(routeId) is { } entered)
                return RouteRuntimeResult.Refuse(entered);
            // The manual runtime's exclusive section is entered while the gate is held. Other
            // paths here take the two in the same order.
            return manual.ExecuteExclusive(
                epoch, () => RequestLocked(
                    epoch, routeId, definition, trainId, allowedOccupiedBlock, actor,
                    fastClockMinutes, timeRatio, nativeOccupiedBlocks, automation,
                    darkPermissive));
        }
    }

    /// <summary>Settles a routed point's transition and, when the attestation is accepted, sweeps the routes.</summary>
    internal RouteAttestationResult Attest(
        Guid epoch, TurnoutIdentity id, TurnoutPosition position, ManualSwitchActor actor,
        Guid? requestId = null)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            return manual.ExecuteExclusive(epoch, () =>
            {
                var attestation = manual.Attest(epoch, id, position, actor, requestId);
                // A refused attestation returns an empty success without sweeping routes.
                var transitions = attestation.Accepted
                    ? SweepCore()
                    : new RouteRuntimeResult(
                        true, null, Array.Empty<RouteTransition>(),
                        Array.Empty<ManualSwitchRequest>(),
                        Array.Empty<RouteReleaseDispatch>());
                return new RouteAttestationResult(attestation, transitions);
            });
        }
    }

    /// <summary>Raises movement hold for the shared attestation and supervision wait path.</summary>
    internal RouteRuntimeResult SetMovementHold(Guid epoch, string? reason)
    {
        // Null clears the hold. A reason that is empty or only whitespace is rejected, because it
        // would read as a hold with no reason.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("Movement hold reason is empty.");
        /// <summary>A movement hold lowers protection. Publish it before rechecking committed programmed-points motion
        /// so one returned sweep reports both without encouraging release over motion we now know.</summary>
        lock (gate)
        {
            RequireCurrent(epoch);
            // Versions move only when the hold actually changes, but the sweep below runs either
            // way, so repeating the same reason still returns a fresh sweep and write checkpoint.
            if (movementHold != reason)
            {
                // Both new version numbers are computed before any field is assigned, so an
                // overflow from the checked increment or from NextLiveVersion throws with the
                // hold, version and movement version all unchanged.
                long nextVersion = NextLiveVersion();
                long nextMovementVersion = checked(movementVersion + 1);
                movementHold = reason;
                version = nextVersion;
                movementVersion = nextMovementVersion;
                /// <summary>A safety hold denies everything movement-bearing; a prepared yield must not outlive
                /// it. Refreshed on the next sweep once the hold clears, under fresh evidence.</summary>
                InvalidateApproachPreparation();
            }
            /// <summary>Return only a checkpoint no committed transfer precedes; otherwise the exact same `hold=false` move
            /// could be accepted before the new route sweep runs (hopping past a pending distant signal).</summary>
            return WithWriteDrain(SweepCore(), writes.Capture());
        }
    }

    /// <summary>Sets or clears the hard stop.</summary>
    internal RouteRuntimeResult SetHardStop(Guid epoch, bool stopped)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            if (hardStop != stopped)
            {
                long nextVersion = NextLiveVersion();
                long nextMovementVersion = checked(movementVersion + 1);
                hardStop = stopped;
                version = nextVersion;
                movementVersion = nextMovementVersion;
                InvalidateApproachPreparation();
            }
            return WithWriteDrain(SweepCore(), writes.Capture());
        }
    }

    /// <summary>Records that the selected train entered a claimed span and that held starts are allowed.</summary>
    internal RouteRuntimeResult Activate(Guid epoch, Guid routeId, string trainId) =>
        AdvanceClaim(epoch, routeId, trainId, SignalRoutePhase.Locked,
            SignalRoutePhase.Active);

    /// <summary>Advances a route's claim from active to retained.</summary>
    internal RouteRuntimeResult Retain(Guid epoch, Guid routeId, string trainId) =>
        AdvanceClaim(epoch, routeId, trainId, SignalRoutePhase.Active,
            SignalRoutePhase.Retained);

    /// <summary>Activate and Retain share one claimed-phase and points check before the phase advances.</summary>
    private RouteRuntimeResult AdvanceClaim(
        Guid epoch, Guid routeId, string trainId, SignalRoutePhase from,
        SignalRoutePhase to, DispatcherRouteClaim? receipt = null,
        NativeAutomationRouteClaim? automation = null)
    {
        lock (gate)
        {
            if (!Current(epoch)) return RouteRuntimeResult.Refuse("route_runtime_stale");
            // The claim must be in the exact `from` phase for the same train. A repeated Activate
            // or Retain refuses as a mismatch instead of advancing twice.
            if (!claims.TryGetValue(routeId, out var state) || state.Phase != from ||
                state.TrainId != trainId)
                return RouteRuntimeResult.Refuse("route_claim_mismatch");
            // A hold, unfinished output or unconfirmed points refuse only the step into Active.
            // Retain still advances under a hold.
            if (to == SignalRoutePhase.Active && HoldReason is { } holdReason)
                return RouteRuntimeResult.Refuse(holdReason);
            if (to == SignalRoutePhase.Active && IncompleteOutputOf(routeId) is { } blockedOutput)
                return RouteRuntimeResult.Refuse(blockedOutput);
            /// <summary>Someone else moving a routed point retroactively invalidates the one-time physical check this
            /// advancement uses, so the route refuses.</summary>
            if (to == SignalRoutePhase.Active &&
                !PointsConfirmedCore(routeId))
                return RouteRuntimeResult.Refuse(
                    MovedByAnotherDeviceOf(routeId) ?? RoutePointsMoving);
            /// <summary>On the dispatcher-owned path the receipt and the service assignment must still be one and
            /// the same: Activate and Retain leave thrown points in place, so a takeover between here and publishing
            /// must not dispatch a hold transition under another authority.</summary>
            if (dispatcherClaims.ContainsKey(routeId) &&
                (!ExactDispatcherClaim(receipt) ||
                 receipt!.Assignment.Refusal(
                     epoch, LayoutId, "route", routeId.ToString("D")) is not null))
                return RouteRuntimeResult.Refuse("dispatcher_route_claim_changed");
            if (automationClaims.ContainsKey(routeId) && !ExactAutomationClaim(automation))
                return RouteRuntimeResult.Refuse(
                    automation is null
                        ? "automation_route_takeover_required"
                        : "automation_route_claim_changed");
            return receipt is null
                ? Publish()
                : receipt.Assignment.Publish(Publish, () => RouteRuntimeResult.Refuse("dispatcher_assignment_changed"));
            /// <summary>Manual points and physical blocks are protection evidence in every path. Occupied
            /// reserve, selection, hold, or approach is refused here rather than published and recovered later.</summary>
            RouteRuntimeResult Publish()
            {
                /// <summary>Automation replaces the request-time confirmation only with an inspection frozen under the same
                /// origin, hardware-write and runtime-transition gate that routed the writes: a working point container
                /// mutated between admission and advancement must retire the claim, not be covered by a fresh read.</summary>
                if (automation is not null)
                    return Inspect();
                return occupancy.UseCurrentRouteView(view =>
                {
                    if (BlockedClaim(routeId, definitions[routeId], view, state))
                        return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
                    // A blank train and a named train differ only in which of the two reason
                    // arguments is supplied to Inspection.
                    return string.IsNullOrWhiteSpace(state.TrainId)
                        ? Inspection(routeId, state, "route_hold", null)
                        : Inspection(routeId, state, null, "route_hold_entered");
                });
            }
            /// <summary>Fresh facts are gathered under the hardware-write authority; the claim is re-read under
            /// the gate before publishing.</summary>
            RouteRuntimeResult Inspect()
            {
                return manual.ExecuteExclusive(epoch, () =>
                    occupancy.UseCurrentRouteView(view =>
                    {
                        RouteClaimState? current;
                        lock (gate)
                        {
                            // ReferenceEquals means any replacement of the claim state since it
                            // was read refuses, even one with the same phase and train. The claim
                            // must also still be in the phase it advances from and have a tenure.
                            if (!Current(epoch) || !claims.TryGetValue(routeId, out current) ||
                                !ReferenceEquals(current, state) || current.Phase != from ||
                                current.TenureId is null || current.TrainId != state.TrainId)
                                return RouteRuntimeResult.Refuse("route_claim_mismatch");
                            if (HoldReason is { } held)
                                return RouteRuntimeResult.Refuse(held);
                            var route = definitions[routeId];
                            if (route.RefusalReason is not null)
                                return RouteRuntimeResult.Refuse(DefinitionRefusal(route));
                            if (BlockedClaim(routeId, route, view, current))
                                return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
                            if (Conflict(route, current.TrainId) is { } reason)
                                return RouteRuntimeResult.Refuse(reason);
                            var positions = manual.Snapshot().Positions;
                            // Manual turnouts must be confirmed at the route's required position.
                            // Other control types pass here and are judged by PointsConfirmedCore.
                            if (!route.Turnouts.All(pair => turnouts.TryGetValue(pair.Key, out var turnout) &&
                                    (turnout.ControlType != TurnoutControlType.Manual ||
                                     Confirmed(positions, pair.Key, pair.Value))))
                                return RouteRuntimeResult.Refuse("route_claim_mismatch");
                            if (!PointsConfirmedCore(routeId))
                                return RouteRuntimeResult.Refuse(
                                    MovedByAnotherDeviceOf(routeId) ?? RoutePointsMoving);
                        }
                        lock (gate)
                            return string.IsNullOrWhiteSpace(current.TrainId)
                                ? Inspection(routeId, current, "route_hold", null)
                                : Inspection(routeId, current, null, "route_hold_entered");
                    }));
            }
            /// <summary>The advancement itself, on the claim the caller read: it must be free of
            /// conflicts and have its manual points confirmed, else it holds with the reason given for a
            /// blank or a named train.</summary>
            RouteRuntimeResult Inspection(Guid id, RouteClaimState claim, string? blankHold, string? namedHold)
            {
                var route = definitions[id];
                if (Conflict(route, claim.TrainId) is { } conflict)
                    return RouteRuntimeResult.Refuse(conflict);
                var positions = manual.Snapshot().Positions;
                if (!route.Turnouts.All(pair => turnouts.TryGetValue(pair.Key, out var turnout) &&
                        (turnout.ControlType != TurnoutControlType.Manual ||
                         Confirmed(positions, pair.Key, pair.Value))))
                    return RouteRuntimeResult.Refuse(blankHold ?? namedHold ?? "route_hold");
                var changes = new List<RouteTransition>();
                Change(id, RouteClaimState.Live(to, claim.TrainId, claim.AllowedOccupiedBlock, claim.TenureId), changes);
                return new RouteRuntimeResult(true, null, changes.AsReadOnly(),
                    Array.Empty<ManualSwitchRequest>(), Array.Empty<RouteReleaseDispatch>())
                {
                    DispatcherClaim = receipt,
                };
            }
        }
    }

    /// <summary>The live claim check: a detached occupancy read, then the confirmation against that fact,
    /// succeeding only when the claim is still the same live one the read described. A claim that changed
    /// in the meantime refuses and the caller retries.</summary>
    private RouteRuntimeResult ConfirmLiveClaim(
        Guid epoch, Guid routeId, RouteClaimState state) =>
        manual.ExecuteExclusive(epoch, () =>
            occupancy.UseCurrentRouteView(view =>
            {
                // The same rule applies: the state object read by the caller must still be the
                // stored one, Active, tenured and for the same train.
                if (!Current(epoch) || !claims.TryGetValue(routeId, out var current) ||
                    !ReferenceEquals(current, state) || current.Phase != SignalRoutePhase.Active ||
                    current.TenureId is null || current.TrainId != state.TrainId)
                    return RouteRuntimeResult.Refuse("route_claim_mismatch");
                if (HoldReason is { } stopped) return RouteRuntimeResult.Refuse(stopped);
                var route = definitions[routeId];
                if (route.RefusalReason is not null)
                    return RouteRuntimeResult.Refuse(DefinitionRefusal(route));
                if (BlockedClaim(routeId, route, view, current))
                    return RouteRuntimeResult.Refuse("route_blocks_occupied_or_unknown");
                if (Conflict(route, current.TrainId) is { } reason)
                    return RouteRuntimeResult.Refuse(reason);
                var positions = manual.Snapshot().Positions;
                if (!route.Turnouts.All(pair =>
                        turnouts.TryGetValue(pair.Key, out var turnout) &&
                        (turnout.ControlType != TurnoutControlType.Manual ||
                         Confirmed(positions, pair.Key, pair.Value))))
                    return RouteRuntimeResult.Refuse("route_claim_mismatch");
                if (!PointsConfirmedCore(routeId))
                    return RouteRuntimeResult.Refuse(
                        MovedByAnotherDeviceOf(routeId) ?? RoutePointsMoving);
                return new RouteRuntimeResult(
                    true, null, Array.Empty<RouteTransition>(),
                    Array.Empty<ManualSwitchRequest>(),
                    Array.Empty<RouteReleaseDispatch>()) { Completed = true };
            }));
}
