/*
 * Stops physical trains in two ways, both sharing the `gate` lock, the `controls` map and the
 * `controlSafetyOperations` and revision counters. Before track power comes on, one path picks the
 * consists whose manual speed targets belong to a connection, stops each one locally, waits for
 * its pending work, and then asks the hardware to stop each train in turn. The phone path instead
 * holds the whole layout, stops all manual trains, and drains signal, route and point work. Each
 * path raises `controlSafetyOperations` while it runs and lowers it in a `finally` block, so every
 * exit path restores the count.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Returns null when the lease is no longer current, control is inactive or ending, or the
    /// hardware refuses a manual stop. It also returns null when no consist has a target row owned
    /// by this connection. Otherwise it reports how many stops were accepted and how many were left
    /// unconfirmed.
    /// </summary>
    public async Task<TrackPowerOnStopReport> StopDisconnectedFacingModelsForPowerOnAsync(
        Guid connectionId,
        NativeHardwareOperatingLease heldLease,
        CancellationToken cancellation)
    {
        ArgumentNullException.ThrowIfNull(heldLease);
        var scope = new PowerOnDisconnectScope { ConnectionId = connectionId };
        var targets = new List<(
            SoftwareConsistDefinition Definition,
            bool Eastbound,
            PhysicalTrainControl? Control)>();
        Task[] completions;
        lock (gate)
        {
            // The caller's lease must be the same object as the current lease; an equal but
            // different lease is refused.
            if (released || !ReferenceEquals(heldLease, lease) || !controlActive
                || controlEnding || controlSpeeds == null
                || hardware.CaptureManualStopRefusal(lease) != null)
            {
                return null;
            }

            // Sorting by ordinal name and then TrainId makes the stop order the same on every run,
            // whatever order the dictionary yields.
            var snapshot = world.Capture();
            foreach (var definition in snapshot.Consists.Values
                .Select(row => row.Binding.Definition)
                .OrderBy(row => row.Name, StringComparer.Ordinal)
                .ThenBy(row => row.TrainId))
            {
                // A non-null return from the planner is a refusal and skips the consist. So does a
                // target set in which no row belongs to this connection's scope.
                if (NativeManualSpeedPlanner.Targets(definition, out var targetRows) != null
                    || !targetRows.Any(scope.Owns))
                {
                    continue;
                }

                controls.TryGetValue(definition.TrainId, out var control);
                if (control != null)
                {
                    // Marks the held control as stopping before any hardware call, so local state
                    // shows the stop at once.
                    StopOneTrainLocked(control, PowerOnStopReason, "stop", true);
                }
                // Direction comes from the live control, then from the snapshot's commanded
                // placement, and defaults to eastbound (true) when neither is known.
                var forward = control?.Forward
                    ?? snapshot.Trains.GetValueOrDefault(definition.TrainId)?.Placement.ForwardCommanded
                    ?? true;
                targets.Add((definition, forward, control));
            }
            if (targets.Count == 0)
            {
                return null;
            }
            // Both counters are raised only once targets exist, which means the early null returns
            // need no matching decrement.
            controlSafetyOperations++;
            controlRevision++;
            // Gathers each control's pending command and speed-limit reduction task, so that
            // hardware stops are issued only after that work has settled.
            completions = targets
                .Select(row => row.Control)
                .OfType<PhysicalTrainControl>()
                .SelectMany(row => new[] { row.Pending, row.SpeedLimitReductionTask })
                .OfType<Task>()
                .ToArray();
        }

        var requested = 0;
        var unconfirmed = 0;
        string? firstReason = null;
        var names = ImmutableArray.CreateBuilder<string>();
        try
        {
            await Task.WhenAll(completions).WaitAsync(cancellation).ConfigureAwait(false);
            foreach (var target in targets)
            {
                // Targets are stopped one at a time, in the sorted order, all using the lease held
                // at the start.
                var result = await hardware.StopBeforePowerOnAsync(
                        lease,
                        target.Definition,
                        scope.ConnectionId,
                        target.Eastbound,
                        cancellation)
                    .ConfigureAwait(false);
                // An accepted result whose effect is uncertain counts as unconfirmed, not as
                // requested.
                var accepted = result.Accepted && !result.EffectUncertain;
                lock (gate)
                {
                    // Only writes status back if the map still holds this exact control object. A
                    // control that was replaced or removed during the await is left alone.
                    if (target.Control != null
                        && controls.TryGetValue(target.Definition.TrainId, out var current)
                        && ReferenceEquals(current, target.Control))
                    {
                        target.Control.Status = accepted
                            ? "accepted" : result.EffectUncertain ? "uncertain" : "refused";
                        target.Control.Reason = accepted
                            ? null : result.Reason ?? "native_physical_stop_unconfirmed";
                        if (accepted)
                        {
                            // A confirmed stop sets the applied speed to zero and marks it as
                            // known, before the estimate is settled.
                            target.Control.Applied = 0;
                            target.Control.MotionUncertain = false;
                            target.Control.SpeedKnown = true;
                            SettleStoppedEstimate(target.Control);
                        }
                        else if (result.EffectUncertain)
                        {
                            target.Control.MotionUncertain = true;
                        }
                    }
                }
                if (accepted)
                {
                    requested++;
                }
                else
                {
                    unconfirmed++;
                    // Only the first failure reason is kept.
                    firstReason ??= NamedReason(result.Reason);
                    // At most eight names are listed; a blank name falls back to the TrainId in
                    // "D" format.
                    if (names.Count < 8)
                    {
                        names.Add(string.IsNullOrWhiteSpace(target.Definition.Name)
                            ? target.Definition.TrainId.ToString("D")
                            : target.Definition.Name);
                    }
                }
            }
        }
        finally
        {
            // This runs even after cancellation or a thrown stop, clearing Stopping and undoing
            // the increment made under the first lock.
            lock (gate)
            {
                foreach (var control in targets.Select(row => row.Control).OfType<PhysicalTrainControl>())
                {
                    control.Stopping = false;
                }
                controlSafetyOperations--;
                controlRevision++;
                revision++;
            }
        }
        return new TrackPowerOnStopReport(requested, unconfirmed, names.ToImmutable(), firstReason);
    }


    /// <summary>
    /// Runs the phone stop with no cancellation.
    /// </summary>
    public Task<NativePhoneCommandResult> StopPhoneAllAsync() => StopPhoneAllAsync(CancellationToken.None);

    /// <summary>
    /// Gives a confirmed result only when the hardware accepted the stop with a certain effect that
    /// did take effect, the signal hold is confirmed, and no step reported a failure.
    /// </summary>
    public async Task<NativePhoneCommandResult> StopPhoneAllAsync(CancellationToken cancellation)
    {
        PhysicalTrainControl[] controlSnapshot;
        DispatchHoldWork hold;
        lock (gate)
        {
            var lifetimeRefusal = HostedOwnerLifetimeRefusal();
            if (lifetimeRefusal != null)
            {
                return NativePhoneCommandResult.Operate(false, lifetimeRefusal, 0);
            }
            // The controls present now are the ones whose status this call updates, even if the
            // map changes later.
            controlSnapshot = controls.Values.ToArray();
            controlSafetyOperations++;
            // The layout hold is entered before the dispatch hold begins, and both happen inside
            // the same lock.
            EnterLayoutHoldLocked(PhoneStopped, LayoutHoldKind.Phone, controlSnapshot, "stop");
            hold = BeginDispatchHoldLocked(PhoneStopped);
        }
        NativeManualControlResult? controlResult = null;
        NativeSignalOutputSnapshot? signal = null;
        string? failure = null;
        try
        {
            // The layout hold must finish before the hardware stop-all is started.
            var holdFailure = await ObservePhoneSafetyAsync(CompleteLayoutHoldAsync(PhoneStopped))
                .ConfigureAwait(false);
            failure = Message(holdFailure);
            // The control stop, signal hold and route drain are all started before any of them is
            // awaited, so they run side by side.
            var controlStop = hardware.StopAllManualTrainsAsync(lease, explicitHumanStop: true);
            var signalHold = hold.Output is { } output
                ? output.HoldAsync(PhoneStopped) : null;
            var routeDrain = hold.Routes is { } routes
                ? DrainPhysicalRouteAsync(routes) : null;
            var pointDrain = hold.Points?.Completion;
            (NativeManualControlResult? Result, Exception? Failure) controlObservation =
                await ObservePhoneSafetyAsync(controlStop).ConfigureAwait(false);
            (NativeSignalOutputSnapshot? Snapshot, Exception? Failure) signalObservation = signalHold == null
                ? (null, null)
                : await ObservePhoneSafetyAsync(signalHold).ConfigureAwait(false);
            controlResult = controlObservation.Result;
            signal = signalObservation.Snapshot;
            // `??=` keeps the earliest failure; later messages only fill it if nothing was
            // recorded yet.
            failure ??= Message(controlObservation.Failure)
                ?? Message(signalObservation.Failure);
            if (routeDrain != null)
            {
                (string? Drained, Exception? Failure) routeObservation =
                    await ObservePhoneSafetyAsync(routeDrain).ConfigureAwait(false);
                // A route drain that returns a non-null string counts as a failure even when it
                // threw nothing.
                failure ??= Message(routeObservation.Failure) ?? routeObservation.Drained;
            }
            if (pointDrain != null)
            {
                var pointFailure = await ObservePhoneSafetyAsync(pointDrain).ConfigureAwait(false);
                failure ??= Message(pointFailure);
            }
            Task[] ownedControls;
            lock (gate)
            {
                // Pending tasks are read again after the stops, because the stop-all may have
                // replaced them.
                ownedControls = controlSnapshot
                    .Select(row => row.Pending)
                    .OfType<Task>()
                    .ToArray();
            }
            if (ownedControls.Length > 0)
            {
                var ownedFailure = await ObservePhoneSafetyAsync(Task.WhenAll(ownedControls))
                    .ConfigureAwait(false);
                failure ??= Message(ownedFailure);
            }
            lock (gate)
            {
                if (controlResult != null)
                {
                    ApplyControlStops(controlResult, null);
                    // Uncertain takes priority over accepted. An accepted stop with an uncertain
                    // effect is therefore reported as "uncertain", and its speed is not zeroed.
                    var status = controlResult.EffectUncertain
                        ? "uncertain" : controlResult.Accepted ? "accepted" : "refused";
                    foreach (var control in controlSnapshot)
                    {
                        control.Status = status;
                        control.Reason = controlResult.Reason;
                        control.Stopping = false;
                        if (controlResult.Accepted && !controlResult.EffectUncertain)
                        {
                            control.Applied = 0;
                            control.MotionUncertain = false;
                            control.SpeedKnown = true;
                            SettleStoppedEstimate(control);
                        }
                    }
                }
                // Drops back to the held manual-control phase only while control is still active;
                // otherwise the phase is kept.
                phase = controlActive ? "manual_control_held" : phase;
                revision++;
            }
        }
        finally
        {
            // Clears Stopping again on every exit and balances the earlier
            // `controlSafetyOperations` increment.
            lock (gate)
            {
                foreach (var control in controlSnapshot)
                {
                    control.Stopping = false;
                }
                controlSafetyOperations--;
            }
        }
        // An accepted, certain stop still fails to confirm when `HostedStopHasNoEffect` says it
        // changed nothing.
        var controlAccepted = controlResult != null
            && controlResult.Accepted
            && !controlResult.EffectUncertain
            && !HostedStopHasNoEffect(controlResult);
        var signalConfirmed = PhoneSignalHoldConfirmed(signal);
        var uncertain = controlResult?.EffectUncertain == true
            || PhoneSignalHoldUncertain(signal);
        var confirmed = controlAccepted && signalConfirmed && failure == null && !uncertain;
        // The reason is taken from the first available source: the control reason, then the signal
        // hold reason, then the first recorded failure, and finally a fixed unconfirmed code.
        return NativePhoneCommandResult.Operate(
            confirmed,
            confirmed
                ? null
                : controlResult?.Reason ?? PhoneSignalHoldReason(signal) ?? failure
                    ?? "native_physical_stop_unconfirmed",
            0,
            controlResult,
            null,
            false,
            uncertain);
    }
}
