/*
 * Tracks the positions of manually operated turnouts for one layout and one runtime epoch,
 * together with the switch requests that ask for those turnouts to be thrown. Requests are created
 * by DirectMany or DirectRouteMany, become TimedOut in Advance, are superseded or cancelled, and
 * are completed when a person or automation attests a position through AttestCore. Snapshots carry
 * a position version so other components can later prove that what they read has not changed. All
 * mutable state (positions, requests, positionVersion, active) is guarded by one gate monitor, and
 * several members require the caller to hold it already. Retirement clears positions, cancels live
 * requests and sets active to false, after which every epoch-checked call is refused as stale.
 */
using System.Collections.Frozen;
using System.Diagnostics.CodeAnalysis;
using System.Runtime;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

using RenvaTor.Runtime.Core.Organizations;

internal sealed class ManualTurnoutRuntime
{
    /// <summary>
    /// Attested or Cancelled requests whose creation timestamp is more than this old are dropped by
    /// pruning; Pending and TimedOut requests are never pruned by age.
    /// </summary>
    private static readonly TimeSpan Retention = TimeSpan.FromHours(1);
    private readonly TimeProvider clock;
    private readonly IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> definitions;
    private readonly LayoutRuntimeDefinition layout;
    /// <summary>
    /// The single monitor behind all state here. TryTrackAdmittedRouteWrite and the held retirement
    /// steps check Monitor.IsEntered instead of locking, so callers must already own it, for
    /// example through ExecuteExclusive or UseHeldWorldGuard.
    /// </summary>
    private readonly object gate = new();
    private readonly HardwareWriteLifetime writes = new();
    /// <summary>
    /// DirectRouteMany and retirement replace this list instead of editing it, and
    /// ValidateHeldRetirement compares it by reference to detect such a replacement.
    /// </summary>
    private List<ManualSwitchRequest> requests = [];
    /// <summary>
    /// Holds an entry for every manual turnout and never for any other control type.
    /// </summary>
    private Dictionary<TurnoutIdentity, ManualTurnoutPosition> positions;
    private bool active = true;
    /// <summary>
    /// Only Now updates this. It is used to reject clock regression, and DirectRouteMany uses it to
    /// see whether Now ran again during its callouts.
    /// </summary>
    private long lastTimestamp;
    /// <summary>
    /// Increases on every committed attestation and on retirement; snapshots record it so that
    /// older evidence can be refused.
    /// </summary>
    private long positionVersion;

    internal ManualTurnoutRuntime(LayoutRuntimeDefinition layout, Guid runtimeEpoch, TimeProvider? clock = null)
    {
        if (runtimeEpoch == Guid.Empty || layout.LayoutId == Guid.Empty) throw new InvalidDataException("Manual turnout runtime identity is invalid.");
        this.layout = layout;
        LayoutId = layout.LayoutId;
        RuntimeEpoch = runtimeEpoch;
        this.clock = clock ?? TimeProvider.System;
        if (this.clock.TimestampFrequency <= 0) throw new InvalidDataException("Manual turnout clock frequency is invalid.");
        lastTimestamp = this.clock.GetTimestamp();
        definitions = RuntimeTurnoutDefinitions.Build(layout);
        // Every manual turnout starts Unknown and unconfirmed, with no attesting subject and no
        // timestamp.
        positions = definitions.Values.Where(static definition => definition.ControlType == TurnoutControlType.Manual).ToDictionary(static definition => definition.Id, definition => new ManualTurnoutPosition(definition.Id, TurnoutPosition.Unknown, false, null, null));
    }

    /// <summary>
    /// The cap covers every request still held, including Attested and Cancelled ones that have not
    /// been pruned yet.
    /// </summary>
    internal const int MaximumRequests = 10_000;

    internal Guid RuntimeEpoch { get; }
    internal Guid LayoutId { get; }

    /// <summary>
    /// DirectMany creates exactly one request per target, so Single over the one-element list
    /// cannot fail once DirectMany returns.
    /// </summary>
    internal ManualSwitchRequest Direct(Guid epoch, TurnoutIdentity id, TurnoutPosition position, ManualSwitchActor actor, Guid? routeId, double fastClockMinutes, double timeRatio)
        => DirectMany(epoch, [new(id, position)], actor, routeId, fastClockMinutes, timeRatio).Single();

    internal bool UsesDefinition(LayoutRuntimeDefinition definition)
        => ReferenceEquals(layout, definition);

    /// <summary>
    /// Runs the action under the gate after the epoch check, so compound work such as admitting a
    /// route write sees state that cannot change underneath it; the monitor is reentrant, so the
    /// action may call locking members of this runtime.
    /// </summary>
    internal T ExecuteExclusive<T>(Guid epoch, Func<T> action)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            return action();
        }
    }

    internal IReadOnlyList<ManualSwitchRequest> DirectMany(Guid epoch, IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> targets, ManualSwitchActor actor, Guid? routeId, double fastClockMinutes, double timeRatio)
    {
        lock (gate)
        {
            // Actors bound to a dispatcher must direct through DirectRouteMany, which checks a
            // route admission and the dispatcher's assignments.
            if (actor.Dispatcher is not null) throw new InvalidOperationException("dispatcher_direction_requires_route_admission");
            var (now, ttl) = PrepareDirections(epoch, targets, actor, routeId, fastClockMinutes, timeRatio);
            var created = targets.Select(p => new ManualSwitchRequest(
                Guid.NewGuid(), p.Key, p.Value, routeId, actor.SubjectId, now, ttl, ManualSwitchRequestState.Pending)
            { SourceKind = actor.SourceKind, AutomationRuleId = actor.AutomationRuleId, AutomationClaimKey = actor.AutomationClaimKey }).ToArray();
            // Any earlier Pending or TimedOut request for a targeted turnout is marked Cancelled,
            // so this path leaves at most one live request per turnout; Attested requests are left
            // as they are.
            var targetIds = targets.Select(p => p.Key).ToHashSet();
            for (var i = 0; i < requests.Count; i++)
                if (targetIds.Contains(requests[i].TurnoutId) && requests[i].State is ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut)
                    requests[i] = requests[i] with { State = ManualSwitchRequestState.Cancelled };
            // New requests go at the end, so the FindLast searches in AttestCore prefer them over
            // older entries.
            requests.AddRange(created);
            return Array.AsReadOnly(created);
        }
    }

    /// <summary>
    /// Runs all the checks of DirectMany without creating requests; it still reads the clock and
    /// prunes, so it can retire the runtime if the clock fails.
    /// </summary>
    internal void ValidateDirections(Guid epoch, IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> targets, ManualSwitchActor actor, Guid? routeId, double fastClockMinutes, double timeRatio)
    {
        lock (gate)
            PrepareDirections(epoch, targets, actor, routeId, fastClockMinutes, timeRatio);
    }

    private (long Now, TimeSpan Ttl) PrepareDirections(Guid epoch, IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> targets, ManualSwitchActor actor, Guid? routeId, double fastClockMinutes, double timeRatio)
    {
        RequireCurrent(epoch); RequireActor(actor);
        // Duplicates are judged by turnout only, so two entries for one turnout with different
        // positions are refused.
        if (targets.Count == 0 || targets.Select(p => p.Key).Distinct().Count() != targets.Count)
            throw new InvalidDataException("Manual switch request targets are empty or duplicated.");
        foreach (var target in targets) { RequireManual(target.Key); RequirePosition(target.Value); }
        if (!actor.MayDirect) throw new InvalidOperationException("manual_switch_direction_not_permitted");
        // A null routeId is allowed but Guid.Empty is not; timeRatio may be zero or negative
        // because the next line clamps it.
        if (routeId == Guid.Empty || !double.IsFinite(fastClockMinutes) || fastClockMinutes <= 0 || !double.IsFinite(timeRatio)) throw new InvalidDataException("Manual switch request parameters are invalid.");
        // Real seconds are the fast-clock span divided by the ratio, with ratios below 0.25
        // treated as 0.25. Example: 5 fast minutes at ratio 4 gives 300 / 4 = 75 seconds; at ratio
        // 0.1 the clamp gives 300 / 0.25 = 1200 seconds.
        var seconds = fastClockMinutes * 60d / Math.Max(.25d, timeRatio);
        if (!double.IsFinite(seconds) || seconds > TimeSpan.MaxValue.TotalSeconds) throw new InvalidDataException("Manual switch request lifetime is invalid.");
        // Pruning runs before the capacity check, so expired terminal requests free room for the
        // new ones.
        var ttl = TimeSpan.FromSeconds(seconds); var now = Now(); RequireCurrent(epoch); Prune(now);
        // Compares against the remaining room instead of adding the counts.
        if (targets.Count > MaximumRequests - requests.Count) throw new InvalidOperationException("manual_switch_request_capacity");
        return (now, ttl);
    }

    /// <summary>
    /// General physical attestation: the position is timestamped with Now and any matching request
    /// is completed.
    /// </summary>
    internal ManualTurnoutResult Attest(Guid epoch, TurnoutIdentity id, TurnoutPosition position, ManualSwitchActor actor, Guid? requestId = null)
    {
        lock (gate)
            return AttestCore(epoch, id, position, actor, requestId, Now);
    }

    /// <summary>
    /// Shared attestation path. observe supplies the timestamp; virtualCompletion admits dispatcher
    /// actors; finalGuard runs last and any non-null reason refuses; finalCommit runs inside the
    /// commit; exactRequest disables the fallback match; standalone skips request matching.
    /// Refusals come back as results with reason codes, although RequireActor still throws.
    /// </summary>
    private ManualTurnoutResult AttestCore(Guid epoch, TurnoutIdentity id, TurnoutPosition position, ManualSwitchActor actor, Guid? requestId, Func<long> observe, bool virtualCompletion = false, Func<string?>? finalGuard = null, Action? finalCommit = null, bool exactRequest = false, ManualSwitchRequest? historicalDirection = null, bool standalone = false)
    {
        RequireActor(actor);
        if (actor.Dispatcher is not null && !virtualCompletion)
            return Result(false, "dispatcher_physical_attestation_forbidden");
        // Checked again after observe, because Now retires the runtime when the clock fails.
        if (!active || epoch != RuntimeEpoch) return Result(false, "turnout_runtime_stale");
        if (position is not (TurnoutPosition.Straight or TurnoutPosition.Diverging)) return Result(false, "invalid_position");
        if (!definitions.TryGetValue(id, out var definition)) return Result(false, "unknown_turnout");
        if (definition.ControlType != TurnoutControlType.Manual) return Result(false, "not_manual");
        var now = observe();
        if (!active || epoch != RuntimeEpoch) return Result(false, "turnout_runtime_stale");
        // standalone matches nothing. exactRequest uses historicalDirection or the newest directed
        // request with the same id, turnout and position. Otherwise that exact match is tried
        // first, then the newest directed request for the same turnout and position with any id.
        // Directed includes Attested, so an already completed request can match again.
        var matched = standalone ? null : exactRequest
            ? historicalDirection ?? requests.FindLast(r => r.RequestId == requestId && r.TurnoutId == id && r.TargetPosition == position && Directed(r.State))
            : requests.FindLast(r => r.RequestId == requestId && r.TurnoutId == id && r.TargetPosition == position && Directed(r.State))
              ?? requests.FindLast(r => r.TurnoutId == id && r.TargetPosition == position && Directed(r.State));
        // Non-local turnouts need either direction permission or a matching request; local
        // turnouts and standalone attestations do not.
        if (!standalone && definition.Ownership != TurnoutOwnership.Local && !actor.MayDirect && matched is null)
            return Result(false, "no_matching_request");
        var dispatcher = actor.Dispatcher;
        if (dispatcher is not null)
        {
            if (dispatcher.ActorReason(actor) is { } actorReason) return Result(false, actorReason);
            if (dispatcher.Refusal(epoch, LayoutId, "turnout", id.ToString()) is { } assignmentReason) return Result(false, assignmentReason);
            // When a request id is given, the match must be that same request, carry this same
            // dispatcher object and still be Pending or TimedOut.
            if (requestId.HasValue && (matched is null || matched.RequestId != requestId || !ReferenceEquals(matched.Dispatcher, dispatcher) || matched.State is not (ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut)))
                return Result(false, "dispatcher_manual_request_changed");
        }
        var finalReason = finalGuard?.Invoke(); if (finalReason is not null) return Result(false, finalReason);
        // The checked increment is computed before anything is written, so an overflow throws with
        // no state changed.
        var nextVersion = checked(positionVersion + 1);
        if (dispatcher is null) return Commit();
        // Commit runs only if the dispatcher's Publish invokes it; otherwise Publish can return
        // the refusal result instead.
        return dispatcher.Publish(Commit, () => Result(false, "dispatcher_assignment_changed"));

        ManualTurnoutResult Result(bool success, string? reason) => new(success, reason, actor, id, position);

        ManualTurnoutResult Commit()
        {
            positionVersion = nextVersion;
            // Attested positions are Confirmed and record who attested them and when.
            positions[id] = new(id, position, true, actor.SubjectId, now);
            Guid? completion = null;
            // Only a Pending or TimedOut match becomes Attested and is reported as completed; an
            // already Attested match is reported with its state but no completion id.
            if (matched is { State: ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut })
            {
                // Located by request id because matched is a separate record value, and the stored
                // row is replaced with an Attested copy.
                var index = requests.FindIndex(r => r.RequestId == matched.RequestId); requests[index] = matched with { State = ManualSwitchRequestState.Attested }; completion = matched.RequestId;
            }
            finalCommit?.Invoke();
            // matched still holds the request as it was before this commit, so the reported state
            // is the state before attestation.
            return new(true, null, actor, id, position, matched?.RequestId, matched?.State, completion);
        }
    }

    /// <summary>
    /// Moves Pending requests past their lifetime to TimedOut and returns only the ones changed by
    /// this call; TimedOut requests can still be attested or cancelled.
    /// </summary>
    internal IReadOnlyList<ManualSwitchRequest> Advance(Guid epoch)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            var now = Now(); List<ManualSwitchRequest> changed = [];
            for (var i = 0; i < requests.Count; i++)
            {
                var request = requests[i];
                // Example: a request with a 75-second lifetime checked 80 seconds after creation
                // becomes TimedOut; at exactly 75 seconds it also does, because the comparison is
                // >=.
                if (request.State is ManualSwitchRequestState.Pending && clock.GetElapsedTime(request.CreatedTimestamp, now) >= request.TimeToLive)
                { requests[i] = request with { State = ManualSwitchRequestState.TimedOut }; changed.Add(requests[i]); }
            }
            Prune(now); return changed.AsReadOnly();
        }
    }

    internal void CancelRoute(Guid epoch, Guid routeId)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            if (routeId == Guid.Empty) throw new InvalidDataException("Route identity is invalid.");
            // Attested requests on the route are kept; only live ones are cancelled.
            for (var i = 0; i < requests.Count; i++)
                if (requests[i].RouteId == routeId && requests[i].State is ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut)
                    requests[i] = requests[i] with { State = ManualSwitchRequestState.Cancelled };
        }
    }

    internal ManualTurnoutSnapshot Snapshot()
    {
        lock (gate)
        {
            List<SignalDeviceObservation> observations = [];
            if (active)
                foreach (var definition in definitions.Values.Where(static d => d.Id.Points == 1 && d.CellId is not null && d.ControlType == TurnoutControlType.Manual))
                {
                    var first = positions.GetValueOrDefault(definition.Id);
                    var second = positions.GetValueOrDefault(new TurnoutIdentity(definition.Id.NodeId, 2));
                    // A node appears only if at least one of its points is confirmed; an
                    // unconfirmed point is reported as null.
                    if (first?.Confirmed != true && second?.Confirmed != true) continue;
                    observations.Add(new(
                        definition.CellId!.Value, definition.ConfigurationSha256,
                        first?.Confirmed == true ? first.Position.ToString() : null,
                        null,
                        SignalPositionSource.Turnout,
                        SecondaryPosition: second?.Confirmed == true ? second.Position.ToString() : null));
                }

            // Positions and requests are copied into the snapshot so later changes do not alter
            // it, and positionVersion lets RequireSnapshotCurrent tell whether it still matches.
            return new ManualTurnoutSnapshot(
                this,
                positionVersion,
                RuntimeEpoch,
                LayoutId,
                active,
                positions.ToFrozenDictionary(),
                requests.ToArray().AsReadOnly(),
                observations.AsReadOnly());
        }
    }

    // Caller owns the manual gate; the write is admitted only for the current epoch.
    internal HardwareWriteUse? TryTrackAdmittedRouteWrite(Guid epoch)
    {
        // Monitor.IsEntered checks the calling thread, so another thread holding the gate does not
        // satisfy this.
        if (!Monitor.IsEntered(gate)) throw new InvalidOperationException("Manual write admission requires its owner gate.");
        RequireCurrent(epoch);
        return writes.TryEnter();
    }

    /// <summary>
    /// Captures the write drain without taking the gate.
    /// </summary>
    internal HardwareWriteDrain CaptureWriteDrain() => writes.Capture();

    /// <summary>
    /// Safe to repeat: once retired, RetireCore only captures the drain again.
    /// </summary>
    internal HardwareWriteDrain RetireAndCaptureDrain()
    {
        lock (gate)
            return RetireCore();
    }

    internal void Retire() => RetireAndCaptureDrain();

    /// <summary>
    /// read runs under the gate after the currency check, so the state it reads cannot change
    /// between the check and the read.
    /// </summary>
    internal T UseCurrentSnapshot<T>(ManualTurnoutSnapshot snapshot, Func<T> read)
    {
        lock (gate)
        {
            RequireSnapshotCurrent(snapshot);
            return read();
        }
    }

    internal void RequireSnapshotCurrent(ManualTurnoutSnapshot snapshot)
    {
        // Any committed attestation or a retirement changes positionVersion, so evidence taken
        // before it throws here.
        lock (gate)
            if (!ReferenceEquals(snapshot.Source, this) || !active || !snapshot.Active || snapshot.RuntimeEpoch != RuntimeEpoch || snapshot.LayoutId != LayoutId || snapshot.PositionVersion != positionVersion)
                throw new InvalidDataException("Manual turnout evidence is stale.");
    }

    private HardwareWriteDrain RetireCore()
    {
        // An already retired runtime is not changed again.
        if (!active) return writes.Capture();
        // Uses the same prepare, validate and commit steps that held callers use; all three run
        // under one hold of the gate here, so nothing can change between them.
        var plan = PrepareHeldRetirement();
        ValidateHeldRetirement(plan);
        CommitHeldRetirement(plan);
        return plan.Drain;
    }

    /// <summary>
    /// The timestamp never moves backwards. Any failure, including a regression or an exception
    /// from the clock provider, retires the runtime before rethrowing, so later epoch checks fail
    /// as stale.
    /// </summary>
    private long Now()
    {
        try
        {
            var now = clock.GetTimestamp();
            if (now < lastTimestamp) throw new InvalidOperationException("Manual turnout clock regressed.");
            lastTimestamp = now;
            return now;
        }
        catch { RetireCore(); throw; }
    }

    /// <summary>
    /// The state test and the age test both must hold, so live requests are never removed here.
    /// </summary>
    private void Prune(long now)
        => requests.RemoveAll(r => r.State is ManualSwitchRequestState.Attested or ManualSwitchRequestState.Cancelled && clock.GetElapsedTime(r.CreatedTimestamp, now) > Retention);

    /// <summary>
    /// Cancelled requests can never match an attestation by this test.
    /// </summary>
    private static bool Directed(ManualSwitchRequestState state)
        => state is ManualSwitchRequestState.Pending or ManualSwitchRequestState.Attested or ManualSwitchRequestState.TimedOut;

    private void RequireCurrent(Guid epoch) { if (!active || epoch != RuntimeEpoch) throw new InvalidOperationException("turnout_runtime_stale"); }
    private void RequireManual(TurnoutIdentity id) { if (!definitions.TryGetValue(id, out var definition)) throw new InvalidDataException("unknown_turnout"); if (definition.ControlType != TurnoutControlType.Manual) throw new InvalidOperationException("not_manual"); }
    private static void RequirePosition(TurnoutPosition position) { if (position is not (TurnoutPosition.Straight or TurnoutPosition.Diverging)) throw new InvalidDataException("invalid_position"); }
    /// <summary>
    /// SubjectId must be 1 to 64 non-whitespace-only characters; DisplayName must be non-null and
    /// at most 64 characters, and may be empty.
    /// </summary>
    private static void RequireActor(ManualSwitchActor actor) { ArgumentNullException.ThrowIfNull(actor); if (string.IsNullOrWhiteSpace(actor.SubjectId) || actor.SubjectId.Length > 64 || actor.DisplayName is null || actor.DisplayName.Length > 64) throw new InvalidDataException("Manual switch subject is invalid."); }

    /// <summary>
    /// Builds a complete replacement request list and swaps it in only inside Commit, so a refusal
    /// at any step, including the dispatcher's Publish, leaves the current requests unchanged.
    /// </summary>
    internal IReadOnlyList<ManualSwitchRequest> DirectRouteMany(Guid epoch, IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> targets, ManualSwitchActor actor, Guid routeId, double fastClockMinutes, double timeRatio, InterlockingRouteRuntime routeOwner, InterlockingRouteRuntime.DirectionAdmission admission)
    {
        ArgumentNullException.ThrowIfNull(routeOwner);
        lock (gate)
        {
            // The admission is checked first here and again after the clock is read, since the
            // route owner's state may change between the two checks.
            routeOwner.RequireDirectionAdmission(admission, this, epoch, routeId);
            RequireCurrent(epoch); RequireActor(actor);
            ArgumentNullException.ThrowIfNull(targets);
            var targetCount = targets.Count;
            // The count is bounded before the array is allocated.
            if (targetCount is < 1 or > MaximumRequests) throw new InvalidDataException("Manual switch request targets are empty or duplicated.");
            var normalized = new KeyValuePair<TurnoutIdentity, TurnoutPosition>[targetCount];
            var targetIds = new HashSet<TurnoutIdentity>();
            for (var i = 0; i < targetCount; i++)
            {
                var target = targets[i];
                if (!targetIds.Add(target.Key)) throw new InvalidDataException("Manual switch request targets are empty or duplicated.");
                RequireManual(target.Key); RequirePosition(target.Value);
                normalized[i] = target;
            }
            var dispatcher = actor.Dispatcher;
            if (dispatcher is not null)
            {
                // Dispatcher refusals are thrown as RouteDirectionRefusedException carrying the
                // dispatcher's reason.
                if (dispatcher.ActorReason(actor) is { } actorReason) throw new RouteDirectionRefusedException(actorReason);
                foreach (var target in normalized)
                    if (dispatcher.Refusal(epoch, LayoutId, "turnout", target.Key.ToString()) is { } assignmentReason)
                        throw new RouteDirectionRefusedException(assignmentReason);
            }
            if (!actor.MayDirect) throw new InvalidOperationException("manual_switch_direction_not_permitted");
            if (routeId == Guid.Empty || !double.IsFinite(fastClockMinutes) || fastClockMinutes <= 0 || !double.IsFinite(timeRatio)) throw new InvalidDataException("Manual switch request parameters are invalid.");
            var seconds = fastClockMinutes * 60d / Math.Max(.25d, timeRatio);
            if (!double.IsFinite(seconds) || seconds > TimeSpan.MaxValue.TotalSeconds) throw new InvalidDataException("Manual switch request lifetime is invalid.");
            var ttl = TimeSpan.FromSeconds(seconds);
            // The frequency is read again for the elapsed-time arithmetic below.
            var now = Now(); var frequency = clock.TimestampFrequency;
            if (frequency <= 0) throw new InvalidDataException("Manual turnout clock frequency is invalid.");
            if (!active || epoch != RuntimeEpoch) throw new RouteDirectionRefusedException("turnout_runtime_stale");
            routeOwner.RequireDirectionAdmission(admission, this, epoch, routeId);
            // Only Now writes lastTimestamp, so a different value means Now ran again during the
            // admission callout, and the direction is refused as cancelled.
            if (lastTimestamp != now) throw new RouteDirectionRefusedException("route_direction_cancelled");
            routeOwner.RequireDirectionPublication(admission, this, epoch, routeId);
            if (!active || epoch != RuntimeEpoch) throw new RouteDirectionRefusedException("turnout_runtime_stale");
            if (lastTimestamp != now) throw new RouteDirectionRefusedException("route_direction_cancelled");
            var retained = new List<ManualSwitchRequest>(requests.Count);
            foreach (var request in requests)
            {
                // Int128 prevents overflow when multiplying by ticks per second. Example: at
                // 1,000,000 timestamps per second, a difference of 3,600,000,000 gives
                // 36,000,000,000 ticks, exactly one hour, which is still kept.
                var elapsedTicks = ((Int128)now - request.CreatedTimestamp) * TimeSpan.TicksPerSecond / frequency;
                // Applies the same rule as Prune, with the same boundary, while writing into a new
                // list.
                if (request.State is not (ManualSwitchRequestState.Attested or ManualSwitchRequestState.Cancelled) || elapsedTicks <= Retention.Ticks) retained.Add(request);
            }
            // Capacity is checked against the count left after pruning.
            if (normalized.Length > MaximumRequests - retained.Count) throw new InvalidOperationException("manual_switch_request_capacity");
            var created = new ManualSwitchRequest[normalized.Length];
            for (var i = 0; i < normalized.Length; i++)
            {
                var target = normalized[i];
                created[i] = new(
                    Guid.NewGuid(), target.Key, target.Value, routeId, actor.SubjectId, now, ttl, ManualSwitchRequestState.Pending)
                { Dispatcher = actor.Dispatcher, AutomationRuleId = actor.AutomationRuleId, AutomationClaimKey = actor.AutomationClaimKey, SourceKind = actor.SourceKind };
            }
            var replacement = new List<ManualSwitchRequest>(retained.Count + created.Length);
            // Live requests for the targeted turnouts are superseded as Cancelled, as in
            // DirectMany.
            replacement.AddRange(retained.Select(request => (targetIds.Contains(request.TurnoutId) && request.State is (ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut))
                ? request with { State = ManualSwitchRequestState.Cancelled } : request));
            replacement.AddRange(created);
            var committed = Array.AsReadOnly(created);
            // A Publish refusal throws instead of returning, so nothing is committed.
            return dispatcher is null ? Commit() : dispatcher.Publish(Commit, () => throw new RouteDirectionRefusedException("dispatcher_assignment_changed"));

            IReadOnlyList<ManualSwitchRequest> Commit()
            {
                requests = replacement;
                return committed;
            }
        }
    }

    /// <summary>
    /// Dispatcher actors are admitted here only because virtualCompletion is set; the caller's
    /// guard and commit run at the end of AttestCore.
    /// </summary>
    internal ManualTurnoutResult CompleteDispatcherVirtualPoint(Guid epoch, TurnoutIdentity id, TurnoutPosition position, ManualSwitchActor actor, Guid? requestId, Func<string?> finalGuard, Action finalCommit)
    {
        ArgumentNullException.ThrowIfNull(finalGuard); ArgumentNullException.ThrowIfNull(finalCommit);
        if (actor.Dispatcher is null) throw new InvalidOperationException("dispatcher_assignment_required");
        lock (gate) return AttestCore(epoch, id, position, actor, requestId, Now, virtualCompletion: true, finalGuard: finalGuard, finalCommit: finalCommit);
    }

    /// <summary>
    /// Lets callers hold the gate while they run PrepareHeldRetirement, ValidateHeldRetirement and
    /// CommitHeldRetirement themselves.
    /// </summary>
    internal T UseHeldWorldGuard<T>(Func<T> action)
    {
        lock (gate) return action();
    }

    /// <summary>
    /// Computes the retired state without changing anything. When active, the version is raised by
    /// one, every position becomes Unknown and unconfirmed, and live requests become Cancelled;
    /// when already retired, the current collections and version are reused.
    /// </summary>
    internal ManualTurnoutRuntime.HeldRetirement PrepareHeldRetirement()
    {
        RequireHeldGuard();
        var version = active ? checked(positionVersion + 1) : positionVersion;
        var retiredPositions = active ? positions.Keys.ToDictionary(id => id, id => new ManualTurnoutPosition(id, TurnoutPosition.Unknown, false, null, null)) : positions;
        var retiredRequests = active ? requests.Select(request => request.State is ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut ? request with { State = ManualSwitchRequestState.Cancelled } : request).ToList() : requests;
        // The snapshot describes the state that commit will install: inactive and with no
        // observations.
        var snapshot = new ManualTurnoutSnapshot(this, version, RuntimeEpoch, LayoutId, false, retiredPositions.ToFrozenDictionary(), retiredRequests.ToArray().AsReadOnly(), Array.Empty<SignalDeviceObservation>());
        var drain = writes.Capture();
        return new(this, active, positionVersion, positions, requests, retiredPositions, retiredRequests, snapshot, drain);
    }

    /// <summary>
    /// Refuses a plan if the version, the active flag or the identity of either collection has
    /// changed since it was prepared.
    /// </summary>
    internal void ValidateHeldRetirement(ManualTurnoutRuntime.HeldRetirement plan)
    {
        RequireHeldGuard();
        if (!ReferenceEquals(plan.Source, this) || plan.WasActive != active || plan.PreviousVersion != positionVersion || !ReferenceEquals(plan.PreviousPositions, positions) || !ReferenceEquals(plan.PreviousRequests, requests))
            throw new InvalidOperationException("manual_retirement_preparation_stale");
    }

    /// <summary>
    /// Applies the plan without checking it; callers run ValidateHeldRetirement first under the
    /// same hold of the gate.
    /// </summary>
    internal void CommitHeldRetirement(ManualTurnoutRuntime.HeldRetirement plan)
    {
        positions = plan.Positions; requests = plan.Requests; positionVersion = plan.Snapshot.PositionVersion; active = false;
    }

    private void RequireHeldGuard()
    {
        if (!Monitor.IsEntered(gate)) throw new InvalidOperationException("Manual held operation requires its owner guard.");
    }

    internal string? MovementSnapshotRefusal(ManualTurnoutSnapshot snapshot, IReadOnlySet<TurnoutIdentity> points)
    {
        // Waits only a bounded time for the gate and reports busy instead of blocking.
        if (!Monitor.TryEnter(gate, TurnoutSpeedPointGate.Wait)) return "turnout_speed_point_busy";
        try
        {
            // Compares only the listed points, entry by entry with ==, with a missing entry read
            // as null. Unlike RequireSnapshotCurrent it ignores positionVersion, so changes to
            // other turnouts do not refuse.
            return ReferenceEquals(snapshot.Source, this) && active && snapshot.Active && snapshot.RuntimeEpoch == RuntimeEpoch && snapshot.LayoutId == LayoutId && points.All(id => snapshot.Positions.GetValueOrDefault(id) == positions.GetValueOrDefault(id))
                ? null : "turnout_speed_point_changed";
        }
        finally { Monitor.Exit(gate); }
    }

    internal ManualTurnoutResult AttestNativePoint(Guid epoch, TurnoutIdentity id, TurnoutPosition position, ManualSwitchActor actor, Guid? requestId, ManualSwitchRequest? historicalDirection, Func<string?> finalGuard, Action finalCommit)
    {
        if (actor.Dispatcher is not null) throw new InvalidOperationException("dispatcher_physical_attestation_forbidden");
        // A historical direction must be a Cancelled request for exactly this request id, turnout
        // and position, so a superseded direction can still be attested.
        if (historicalDirection is not null && (historicalDirection.State != ManualSwitchRequestState.Cancelled || historicalDirection.RequestId != requestId || historicalDirection.TurnoutId != id || historicalDirection.TargetPosition != position))
            throw new InvalidDataException("manual_switch_direction_invalid");
        lock (gate) return AttestCore(epoch, id, position, actor, requestId, Now, finalGuard: finalGuard, finalCommit: finalCommit, exactRequest: true, historicalDirection: historicalDirection);
    }

    /// <summary>
    /// Completes an automation point call with no request matching (standalone). Authority is
    /// checked before AttestCore, and the final guard then checks, in order: the call is still
    /// active, the point is physically current, the train placement guard passes, the call is still
    /// active, and the execution is not stale. The first non-null reason refuses.
    /// </summary>
    internal ManualTurnoutResult CompleteAutomationVirtualPoint(NativeAutomationVirtualPointCall call, TurnoutPosition previous)
    {
        ArgumentNullException.ThrowIfNull(call);
        lock (gate)
        {
            if (!ReferenceEquals(call.Points, this) || call.RuntimeEpoch != RuntimeEpoch || call.LayoutId != LayoutId || call.Actor.Dispatcher is not null)
                return Result(false, "automation_turnout_authority_invalid");
            var gateReason = call.Issuer.RequireActiveAutomationPointCall(call);
            if (gateReason is not null) return Result(false, gateReason);
            return AttestCore(call.RuntimeEpoch, call.Target, call.Position, call.Actor, null, Now, true,
                finalGuard: () => call.Issuer.RequireActiveAutomationPointCall(call) is { } activeReason ? activeReason : call.Issuer.ConfirmAutomationPointCurrent(call) is { } physicalReason ? physicalReason : call.Trains.GuardAutomationPointPlacement(call, previous) is { } reservationReason ? reservationReason : call.Issuer.RequireActiveAutomationPointCall(call) is { } consumptionReason ? consumptionReason : call.Issuer.AutomationPointExecutionStale(call),
                finalCommit: () => { call.Trains.AssignAutomationPoint(call); call.Consume(); },
                exactRequest: true, standalone: true);
        }

        ManualTurnoutResult Result(bool success, string? reason) => new(success, reason, call.Actor, call.Target, call.Position);
    }

    internal ManualTurnoutResult CompleteAutomationRouteVirtualPoint(NativeAutomationRouteCall call, ManualSwitchRequest request, TurnoutPosition previous)
    {
        ArgumentNullException.ThrowIfNull(call); ArgumentNullException.ThrowIfNull(request);
        lock (gate)
        {
            // The request must belong to this call's route, come from automation with the same
            // rule and claim key, and be directed by the rule id in "D" format.
            if (!ReferenceEquals(call.Manual, this) || call.RuntimeEpoch != RuntimeEpoch || call.LayoutId != LayoutId || call.Actor.Dispatcher is not null ||
                request.RouteId != call.RouteId || request.SourceKind != "Automation" || request.AutomationRuleId != call.RuleId || request.AutomationClaimKey != call.ClaimKey || request.DirectedBy != call.RuleId.ToString("D") ||
                request.TargetPosition is not (TurnoutPosition.Straight or TurnoutPosition.Diverging))
                return Result(false, "automation_route_authority_invalid");
            var gateReason = call.Issuer.RequireActiveAutomationRouteCall(call);
            if (gateReason is not null) return Result(false, gateReason);
            // The final guard also looks the request up again in the current list, so a request
            // that was cancelled, replaced or changed since the call started refuses as
            // automation_route_request_changed.
            return AttestCore(call.RuntimeEpoch, request.TurnoutId, request.TargetPosition, call.Actor, request.RequestId, Now, true,
                finalGuard: () => call.Issuer.RequireActiveAutomationRouteCall(call) is { } activeReason ? activeReason : call.Issuer.ConfirmAutomationRouteCurrent(call) is { } physicalReason ? physicalReason : requests.FindLast(row => row.RequestId == request.RequestId && row.TurnoutId == request.TurnoutId && row.TargetPosition == request.TargetPosition && row.State is ManualSwitchRequestState.Pending or ManualSwitchRequestState.TimedOut
                    && row.RouteId == call.RouteId && row.SourceKind == "Automation" && row.AutomationRuleId == call.RuleId && row.AutomationClaimKey == call.ClaimKey && row.DirectedBy == call.RuleId.ToString("D")) is null ? "automation_route_request_changed" : call.Trains.GuardAutomationRoutePlacement(call, request.TurnoutId, previous) is { } reservationReason ? reservationReason : call.Interlocking.AutomationRoutePointReason(call, request) is { } pointReason ? pointReason : call.Issuer.RequireActiveAutomationRouteCall(call) is { } consumptionReason ? consumptionReason : call.Issuer.AutomationRouteExecutionStale(call),
                finalCommit: () => call.Trains.AssignAutomationRoutePoint(request.TurnoutId, request.TargetPosition),
                exactRequest: true);
        }

        ManualTurnoutResult Result(bool success, string? reason) => new(success, reason, call.Actor, request.TurnoutId, request.TargetPosition);
    }

    /// <summary>
    /// Previous values let ValidateHeldRetirement detect changes; the new values, snapshot and
    /// drain are what commit installs and returns.
    /// </summary>
    internal sealed record HeldRetirement(
        ManualTurnoutRuntime Source,
        bool WasActive,
        long PreviousVersion,
        Dictionary<TurnoutIdentity, ManualTurnoutPosition> PreviousPositions,
        List<ManualSwitchRequest> PreviousRequests,
        Dictionary<TurnoutIdentity, ManualTurnoutPosition> Positions,
        List<ManualSwitchRequest> Requests,
        ManualTurnoutSnapshot Snapshot,
        HardwareWriteDrain Drain);

    /// <summary>
    /// Builds a fresh runtime and then replaces its positions with restored ones.
    /// </summary>
    internal static ManualTurnoutRuntime Restore(LayoutRuntimeDefinition layout, Guid runtimeEpoch, IReadOnlyDictionary<TurnoutIdentity, RestoredTurnoutPlacement> placements, TimeProvider? clock = null)
    {
        ArgumentNullException.ThrowIfNull(layout); ArgumentNullException.ThrowIfNull(placements);
        var restored = TurnoutRestoration.Validate(layout, placements);
        var runtime = new ManualTurnoutRuntime(layout, runtimeEpoch, clock);
        // The restored set must have exactly the same keys as every turnout definition, not only
        // the manual ones: equal counts plus every definition present means the key sets match.
        if (restored.Count != runtime.definitions.Count || runtime.definitions.Keys.Any(id => !restored.ContainsKey(id))) throw new InvalidDataException("turnout_restore_definition_changed");
        // Restored positions are left unconfirmed with no attester, so Snapshot emits no
        // observation for them until someone attests them.
        runtime.positions = runtime.positions.Keys.ToDictionary(id => id, id => new ManualTurnoutPosition(id, restored[id].Position, false, null, null));
        return runtime;
    }
}
