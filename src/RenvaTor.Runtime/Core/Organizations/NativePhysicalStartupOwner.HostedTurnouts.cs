/*
 * Runs the hosted-cab side of physical control: registration-bound emergency stops, layout
 * power-off, turnout panel grants and single turnout commands from hosted clients. Shared state on
 * the owner, such as counters, the in-flight stop map, pending turnout requests and the turnout
 * fingerprint and revision, is changed inside lock (gate). Hardware calls, drains and dispatch are
 * awaited outside the lock. Because the state may change during those awaits, the code checks it
 * again under the lock before it reports success. Stops are split into a prepare step that arms
 * counters and a later execute step whose finally block always releases them.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Prepares a stop for one registered consist and returns null with a refusal reason when it
    /// cannot. On success it has raised the safety counter and, for a matching live train, its
    /// HostedStops count, and it has stored the context in hostedInFlightStops.
    /// ExecuteHostedRegistrationStopAsync must later release these through
    /// CompleteHostedInFlightStopLocked.
    /// </summary>
    private HostedRegistrationStopContext? TryPrepareHostedRegistrationStopLocked(
        Guid registrationId,
        SoftwareConsistDefinition definition,
        bool explicitHumanStop,
        HostedStopTenure tenure,
        out string? refusal)
    {
        refusal = HostedOwnerLifetimeRefusal();
        if (refusal is not null)
        {
            return null;
        }
        // A null definition or an empty registration id is rejected before the world capture is
        // consulted.
        if (definition is null || registrationId == Guid.Empty)
        {
            refusal = "consist_units_invalid";
            return null;
        }
        // The caller's definition must still be the one bound to this registration in the captured
        // world; otherwise the stop is refused instead of acting on a changed consist.
        refusal = HostedRequireCapturedRegistrationLocked(registrationId, definition);
        if (refusal is not null)
        {
            return null;
        }
        var context = new HostedRegistrationStopContext(
            registrationId,
            definition,
            explicitHumanStop,
            tenure);
        try
        {
            // The counter is raised before any other step, and SafetyArmed records it, so the
            // catch block and the release method know to lower it exactly once.
            controlSafetyOperations++;
            context.SafetyArmed = true;
            // Only a control whose Definition equals the registered definition is stopped and
            // counted. A train under another definition keeps running, and context.Train stays
            // null.
            if (controls.TryGetValue(definition.TrainId, out var control) && control.Definition == definition)
            {
                context.Train = control;
                control.HostedStops++;
                context.HostedArmed = true;
                StopTrainLocked(control, "stop", false, false);
                // Pending is read after StopTrainLocked so the execute step can await the work
                // that this stop started.
                context.Pending = control.Pending;
            }
            PausePhysicalSchedules(definition.TrainId, OperatorStopped, false);
            RevokeFreightCoupling(definition.TrainId);
            DropCabPositiveLocked(definition.TrainId);
            // The context is stored only after every stop step has returned without throwing, so a
            // half-prepared stop is never visible as in-flight.
            hostedInFlightStops[context.Id] = context;
            return context;
        }
        catch
        {
            // Undoes whatever was armed. Removing an id that was never added does nothing, and the
            // original exception is rethrown.
            ReleaseHostedRegistrationStopLocked(context);
            hostedInFlightStops.Remove(context.Id);
            throw;
        }
    }

    /// <summary>
    /// Sends the physical stop, waits for any pending train work and maps every failure into a
    /// refused result. It then reapplies the result to the train under the lock. The finally block
    /// completes the context with whatever result was reached, even when this method throws.
    /// </summary>
    private async Task<NativeManualControlResult> ExecuteHostedRegistrationStopAsync(
        HostedRegistrationStopContext context)
    {
        // The initial refusal is the result the finally block delivers if nothing later replaces
        // it.
        NativeManualControlResult result = NativeManualControlResult.Refuse("hosted_cab_stop_unresolved");
        NativeManualControlResult? hardwareResult = null;
        try
        {
            try
            {
                // Exception messages from InvalidDataException and InvalidOperationException
                // become the refusal reason. Any other exception uses the generic unresolved
                // reason, so a hardware fault never escapes this method.
                hardwareResult = await hardware.StopManualTrainAsync(
                    lease,
                    context.Definition,
                    context.ExplicitHumanStop).ConfigureAwait(false);
            }
            catch (InvalidDataException error)
            {
                result = NativeManualControlResult.Refuse(error.Message);
            }
            catch (InvalidOperationException error)
            {
                result = NativeManualControlResult.Refuse(error.Message);
            }
            catch (Exception)
            {
                result = NativeManualControlResult.Refuse("hosted_cab_stop_unresolved");
            }
            bool pendingFailed = false;
            // The pending train work is awaited even when the hardware call failed. A fault in it
            // is only recorded, so the hardware outcome is not lost.
            if (context.Pending is not null)
            {
                try
                {
                    await context.Pending.ConfigureAwait(false);
                }
                catch
                {
                    pendingFailed = true;
                }
            }
            // A returned hardware result replaces the exception-derived refusal. When the hardware
            // threw, hardwareResult stays null and the refusal from the catch is kept.
            if (hardwareResult is not null)
            {
                result = hardwareResult;
            }
            if (pendingFailed)
            {
                // A failed pending step turns the result into a refusal but keeps its reason,
                // uncertainty, units and stops. For example, an accepted result with reason null
                // becomes refused with "hosted_cab_stop_unresolved".
                result = new NativeManualControlResult(
                    false,
                    result.Reason ?? "hosted_cab_stop_unresolved",
                    result.EffectUncertain,
                    result.Units,
                    result.Stops);
            }
            // An accepted stop that reports no units and no stops is treated as a refusal. Its own
            // reason is kept if it has one, otherwise "hosted_cab_stop_empty" is used.
            if (result.Accepted && HostedStopHasNoEffect(result))
            {
                result = NativeManualControlResult.Refuse(result.Reason ?? "hosted_cab_stop_empty");
            }
            lock (gate)
            {
                // Stops are applied before the registration check, so a stop that reached hardware
                // is recorded even when the result is later refused.
                ApplyControlStops(result, null);
                // The lock was released during the awaits, so the registration is checked again. A
                // change turns the result into a refusal with the same effect data.
                var refusal = HostedRequireCapturedRegistrationLocked(
                    context.RegistrationId,
                    context.Definition);
                if (refusal is not null)
                {
                    result = new NativeManualControlResult(
                        false,
                        refusal,
                        result.EffectUncertain,
                        result.Units,
                        result.Stops);
                }
                else if (context.Train is not null &&
                    controls.TryGetValue(context.Train.Definition.TrainId, out var currentTrain) &&
                    ReferenceEquals(currentTrain, context.Train))
                {
                    // Uncertainty wins over acceptance. Accepted with EffectUncertain gives status
                    // "uncertain" and is not settled, so speed and motion flags stay as they were.
                    var settled = result.Accepted && !result.EffectUncertain;
                    context.Train.Status = result.EffectUncertain
                        ? "uncertain"
                        : result.Accepted ? "accepted" : "refused";
                    context.Train.Reason = result.Reason;
                    if (settled)
                    {
                        context.Train.Applied = 1;
                        context.Train.MotionUncertain = false;
                        context.Train.SpeedKnown = true;
                        SettleStoppedEstimate(context.Train);
                    }
                }
            }
            return result;
        }
        finally
        {
            // Runs on every exit path, including exceptions after the lock above, so counters and
            // the in-flight entry are always released.
            lock (gate)
            {
                CompleteHostedInFlightStopLocked(context, result);
            }
        }
    }

    /// <summary>
    /// Releases the armed counters, forgets the in-flight entry and hands the result to anyone
    /// awaiting Completion. TrySetResult does nothing if a result was already set.
    /// </summary>
    private void CompleteHostedInFlightStopLocked(
        HostedRegistrationStopContext context,
        NativeManualControlResult result)
    {
        ReleaseHostedRegistrationStopLocked(context);
        hostedInFlightStops.Remove(context.Id);
        context.Completion.TrySetResult(result);
    }

    /// <summary>
    /// The release is idempotent. The armed flags are cleared as each count is lowered, and
    /// HostedStops is never pushed below zero, so a second call changes nothing.
    /// </summary>
    private void ReleaseHostedRegistrationStopLocked(HostedRegistrationStopContext context)
    {
        if (context.HostedArmed && context.Train is not null)
        {
            if (context.Train.HostedStops > 0)
            {
                context.Train.HostedStops--;
            }
            context.HostedArmed = false;
        }
        if (context.SafetyArmed)
        {
            controlSafetyOperations--;
            context.SafetyArmed = false;
        }
    }

    /// <summary>
    /// True only when both Units and Stops are default or empty, meaning the hardware reported
    /// acting on nothing.
    /// </summary>
    private static bool HostedStopHasNoEffect(NativeManualControlResult result)
    {
        return (result.Units.IsDefaultOrEmpty || result.Units.Length == 0) &&
            (result.Stops.IsDefaultOrEmpty || result.Stops.Length == 0);
    }

    /// <summary>
    /// Success requires acceptance, certainty and at least one reported unit or stop. Every other
    /// case becomes a refusal that still carries the underlying result, with a default reason when
    /// it has none.
    /// </summary>
    private static HostedCabStopResult HostedStopOutcome(NativeManualControlResult result)
    {
        return result.Accepted && !result.EffectUncertain && !HostedStopHasNoEffect(result)
            ? new HostedCabStopResult(true, result)
            : HostedCabStopResult.Refuse(
                result.Reason ?? "native_physical_stop_unconfirmed",
                result);
    }

    /// <summary>
    /// Only lease addresses are looked up. Any other address, a missing row, a row with control
    /// problems, or a binding with an empty registration id yields
    /// "virtual_address_not_registered".
    /// </summary>
    private string? HostedRegisteredBindingLocked(int virtualAddress, out ConsistAddressBinding? binding)
    {
        var service = ConsistAddressRegistry.IsLease(virtualAddress);
        binding = service
            ? world.Capture().Consists.Values.FirstOrDefault(row =>
                row.Binding.Definition.VirtualAddress == virtualAddress &&
                row.ControlProblems.IsEmpty)?.Binding
            : null;
        return binding is null || binding.RegistrationId == Guid.Empty
            ? "virtual_address_not_registered"
            : null;
    }

    /// <summary>
    /// Returns null only when a problem-free world row for this registration exists and its
    /// definition equals the given one, including TrainId and VirtualAddress. Otherwise it returns
    /// the single "registration changed" reason.
    /// </summary>
    private string? HostedRequireCapturedRegistrationLocked(
        Guid registrationId,
        SoftwareConsistDefinition? definition)
    {
        if (definition is null || registrationId == Guid.Empty)
        {
            return "hosted_cab_registration_changed";
        }
        var capture = world.Capture();
        var row = capture.Consists.Values.FirstOrDefault(entry =>
            entry.Binding.RegistrationId == registrationId &&
            entry.ControlProblems.IsEmpty);
        return row is null ||
            row.Binding.Definition != definition ||
            row.Binding.Definition.TrainId != definition.TrainId ||
            row.Binding.Definition.VirtualAddress != definition.VirtualAddress
                ? "hosted_cab_registration_changed"
                : null;
    }

    /// <summary>
    /// Cuts track power from a hosted cab. Owner, source and client are checked under the lock,
    /// while the hardware snapshot and the power calls run without it.
    /// </summary>
    public async Task<HostedCabStopResult> PowerOffLayoutFromHostedCabAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client)
    {
        lock (gate)
        {
            var refusal = HostedOwnerLifetimeRefusal() ??
                HostedSourceRefusal(source, true) ??
                HostedClientRefusal(source, client, true);
            if (refusal is not null)
            {
                return HostedCabStopResult.Refuse(refusal);
            }
        }
        // Power-off succeeds only after every switchable command-station path
        // has succeeded. Dispatch/server controllers are non-hardware inputs;
        // this hosted-only boundary never falls back to another controller.
        var ids = hardware.Snapshot().Connections
            .Where(row => !HardwareDriverCodes.IsHostedThrottleInput(row.DriverType) &&
                row.Phase == "Connected" && row.CanSwitchTrackPower)
            .Select(row => row.ConnectionId).ToArray();
        // With no eligible connection the request is refused, because there is nothing whose
        // power-off could be confirmed.
        if (ids.Length == 0)
        {
            return HostedCabStopResult.Refuse("hosted_power_off_no_switchable_connection");
        }
        // Every connection is still switched off after a failure. Only the first failure reason is
        // kept: with three connections where the second and third fail, the second's message is
        // returned.
        string? refused = null;
        foreach (var id in ids)
        {
            var result = await hardware.SetTrackPowerAsync(id, false).ConfigureAwait(false);
            if (!result.Success && refused is null)
            {
                refused = result.ErrorMessage ?? "hardware_track_power_off_unconfirmed";
            }
        }
        return refused is null
            ? new HostedCabStopResult(true)
            : HostedCabStopResult.Refuse(refused);
    }

    /// <summary>
    /// Unlike the change path, a startup mismatch here throws the refusal instead of returning it.
    /// Require calls may also throw.
    /// </summary>
    internal PhysicalHostedTurnoutSnapshot HostedTurnoutSnapshot(PhysicalHostedTurnoutRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (gate)
        {
            RequireAvailable();
            RequireSource();
            var startupRefusal = HostedTurnoutStartupRefusal(request.Startup);
            if (startupRefusal is not null)
            {
                throw Invalid(startupRefusal);
            }
            return CaptureHostedTurnoutSnapshotLocked();
        }
    }

    /// <summary>
    /// Issues or revokes a turnout panel grant in two locked phases around an unlocked wait for the
    /// hardware write drain. Both phases check authority, control state, operator and client, and
    /// the result is a fresh snapshot only if the grant state still matches after the drain.
    /// </summary>
    internal async Task<PhysicalHostedTurnoutResult> ChangeHostedTurnoutsAsync(
        PhysicalHostedTurnoutRequest request,
        string path,
        Guid actor,
        Func<string?> authorization,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(request);
        ArgumentNullException.ThrowIfNull(authorization);
        cancellation.ThrowIfCancellationRequested();
        HardwareWriteDrain? drain = null;
        HostedTurnoutGrant? issued = null;
        Guid? revokedGrantId = null;
        // The path is classified once up front because the second phase needs to know which branch
        // ran.
        bool grantPath = path == "/api/v1/organization-files/physical-hosted-turnouts/grant";
        // A missing ClientId becomes Guid.Empty, which the client check below refuses as stale.
        var clientId = request.ClientId ?? Guid.Empty;
        try
        {
            lock (gate)
            {
                RequireAvailable();
                RequireSource();
                var startupRefusal = HostedTurnoutStartupRefusal(request.Startup);
                if (startupRefusal is not null)
                {
                    return HostedTurnoutRefusedLocked(startupRefusal);
                }
                // The projection is refreshed before the comparison, so a change not yet noted
                // still raises the revision. The caller's ExpectedRevision must then match the
                // current revision.
                NoteHostedTurnoutProjectionLocked();
                if (request.ExpectedRevision != hostedTurnoutRevision)
                {
                    return HostedTurnoutRefusedLocked("physical_hosted_turnout_revision_changed");
                }
                if (!hostedAdmissionOpen)
                {
                    return HostedTurnoutRefusedLocked("hosted_cab_admission_closed");
                }
                // A non-null string from either authorization delegate is a refusal reason and is
                // returned as is.
                if (authorization() is { } permissionRefusal)
                {
                    return HostedTurnoutRefusedLocked(permissionRefusal);
                }
                if (controlAuthorization?.Invoke() is { } authorityRefusal)
                {
                    return HostedTurnoutRefusedLocked(authorityRefusal);
                }
                if (!controlActive || dispatchRoutes is null)
                {
                    return HostedTurnoutRefusedLocked("native_physical_control_inactive");
                }
                if (controlEnding)
                {
                    return HostedTurnoutRefusedLocked("native_physical_control_ending");
                }
                if (controlHold is { } hold)
                {
                    return HostedTurnoutRefusedLocked(hold);
                }
                // Only the operator currently holding physical control may change grants.
                if (actor != controlOperator)
                {
                    return HostedTurnoutRefusedLocked("native_physical_dispatch_owner_changed");
                }
                if (clientId == Guid.Empty || !TryGetHostedClientLocked(clientId, out var source, out var receiver))
                {
                    return HostedTurnoutRefusedLocked("hosted_cab_client_stale");
                }
                var sourceProblem = HostedSourceRefusal(source.Handle, true);
                if (sourceProblem is not null)
                {
                    return HostedTurnoutRefusedLocked(sourceProblem);
                }
                var receiverProblem = HostedClientRefusal(source.Handle, receiver.Handle, true);
                if (receiverProblem is not null)
                {
                    return HostedTurnoutRefusedLocked(receiverProblem);
                }
                // A closed panel refuses both grant and revoke, while a suspended one only blocks
                // new grants.
                var panelGrant = receiver.Handle.PanelGrants.Snapshot();
                if (!panelGrant.Open)
                {
                    return HostedTurnoutRefusedLocked("hosted_turnout_grant_unavailable");
                }
                if (path == "/api/v1/organization-files/physical-hosted-turnouts/grant")
                {
                    if (panelGrant.Suspended)
                    {
                        return HostedTurnoutRefusedLocked("hosted_turnout_grant_unavailable");
                    }
                    if (!TryCollectGrantedPointsLocked(request.TurnoutIds, out var points, out var pointRefusal))
                    {
                        return HostedTurnoutRefusedLocked(pointRefusal!);
                    }
                    RuntimeSourceAdmission admission;
                    try
                    {
                        // A null tenure means the runtime source changed. A thrown
                        // InvalidOperationException is reported by its message.
                        if (files.CaptureRuntimeSourceTenure(input) is not { } captured)
                        {
                            return HostedTurnoutRefusedLocked("native_physical_source_changed");
                        }
                        admission = captured;
                    }
                    catch (InvalidOperationException error)
                    {
                        return HostedTurnoutRefusedLocked(error.Message);
                    }
                    HostedTurnoutGrant next;
                    try
                    {
                        // The grant constructor may reject its inputs with InvalidDataException,
                        // which becomes the refusal reason.
                        next = new HostedTurnoutGrant(actor, source.Handle, receiver.Handle, admission, points);
                    }
                    catch (InvalidDataException error)
                    {
                        return HostedTurnoutRefusedLocked(error.Message);
                    }
                    // If the panel will not take the new grant, it is retired before refusing so
                    // it does not remain live. TryIssue may still have set drain.
                    if (!receiver.Handle.PanelGrants.TryIssue(next, out drain))
                    {
                        next.Retire();
                        return HostedTurnoutRefusedLocked("hosted_turnout_grant_unavailable");
                    }
                    // The exact object is kept so the second phase can confirm the panel still
                    // holds this grant and not a later one.
                    issued = next;
                    NoteHostedTurnoutProjectionLocked();
                }
                else if (path == "/api/v1/organization-files/physical-hosted-turnouts/revoke")
                {
                    // A revoke must name the grant that is current now; any other id is stale.
                    if (panelGrant.Current is null || panelGrant.Current.Identity != request.GrantId)
                    {
                        return HostedTurnoutRefusedLocked("hosted_turnout_grant_stale");
                    }
                    revokedGrantId = request.GrantId;
                    drain = receiver.Handle.PanelGrants.Revoke(request.GrantId);
                    NoteHostedTurnoutProjectionLocked();
                }
                else
                {
                    return HostedTurnoutRefusedLocked("physical_hosted_turnout_request_invalid");
                }
            }
        }
        catch (InvalidDataException error)
        {
            return HostedTurnoutRefused(error.Message);
        }
        catch (InvalidOperationException error)
        {
            return HostedTurnoutRefused(error.Message);
        }
        // The drain is awaited without the gate, so other callers can use the owner meanwhile. The
        // cancellation token is not observed during this wait.
        if (drain is not null)
        {
            await drain.Completion.ConfigureAwait(false);
        }
        // The lock was released during the drain wait, so the same checks are repeated before
        // success is reported.
        lock (gate)
        {
            try
            {
                RequireAvailable();
                RequireSource();
                var startupRefusal = HostedTurnoutStartupRefusal(request.Startup);
                if (startupRefusal is not null)
                {
                    return HostedTurnoutRefusedLocked(startupRefusal);
                }
                NoteHostedTurnoutProjectionLocked();
                if (authorization() is { } permissionRefusal)
                {
                    return HostedTurnoutRefusedLocked(permissionRefusal);
                }
                if (controlAuthorization?.Invoke() is { } authorityRefusal)
                {
                    return HostedTurnoutRefusedLocked(authorityRefusal);
                }
                if (!controlActive || dispatchRoutes is null)
                {
                    return HostedTurnoutRefusedLocked("native_physical_control_inactive");
                }
                if (controlEnding)
                {
                    return HostedTurnoutRefusedLocked("native_physical_control_ending");
                }
                if (controlHold is { } hold)
                {
                    return HostedTurnoutRefusedLocked(hold);
                }
                if (actor != controlOperator)
                {
                    return HostedTurnoutRefusedLocked("native_physical_dispatch_owner_changed");
                }
                if (!TryGetHostedClientLocked(clientId, out var source, out var receiver))
                {
                    return HostedTurnoutRefusedLocked("hosted_cab_client_stale");
                }
                var sourceProblem = HostedSourceRefusal(source.Handle, true);
                if (sourceProblem is not null)
                {
                    return HostedTurnoutRefusedLocked(sourceProblem);
                }
                var receiverProblem = HostedClientRefusal(source.Handle, receiver.Handle, true);
                if (receiverProblem is not null)
                {
                    return HostedTurnoutRefusedLocked(receiverProblem);
                }
                var panelGrant = receiver.Handle.PanelGrants.Snapshot();
                // For a grant, the panel must still hold the very object issued above.
                if (grantPath)
                {
                    if (!ReferenceEquals(panelGrant.Current, issued))
                    {
                        return HostedTurnoutRefusedLocked("hosted_turnout_grant_stale");
                    }
                }
                else if (panelGrant.Current?.Identity == revokedGrantId ||
                    panelGrant.Current is not null)
                {
                    return HostedTurnoutRefusedLocked(
                        panelGrant.Current?.Identity == revokedGrantId
                            ? "hosted_turnout_grant_stale"
                            : "physical_hosted_turnout_revision_changed");
                }
                // The snapshot also updates the fingerprint, so the returned revision covers the
                // change just made.
                var result = CaptureHostedTurnoutSnapshotLocked();
                return new PhysicalHostedTurnoutResult(true, result, null);
            }
            catch (InvalidDataException error)
            {
                return HostedTurnoutRefusedLocked(error.Message);
            }
        }
    }

    /// <summary>
    /// Sends one turnout command from a hosted client under its panel grant. A pending marker is
    /// registered under the lock, the command runs under the mutation semaphore, and the marker is
    /// cleared in a finally block whatever the outcome.
    /// </summary>
    public async Task<PhysicalDispatchResult> CommandHostedTurnoutAsync(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        string resourceId,
        TurnoutPosition position,
        CancellationToken cancellation = default)
    {
        // The requested point and position are sent unchanged unless the three-way mapping below
        // replaces them.
        string? commandResource = resourceId;
        string? commandPosition = position.ToString();
        Guid pendingId;
        HostedTurnoutGrant? grant;
        lock (gate)
        {
            var problem = TryRegisterHostedTurnoutPendingLocked(
                source,
                client,
                resourceId,
                position,
                out grant,
                out pendingId);
            if (problem is not null)
            {
                return DispatchRefused(problem);
            }
            if (HostedThreeWayCommandLocked(resourceId, position) is { } threeWayCommand)
            {
                (commandResource, commandPosition) = threeWayCommand;
            }
        }
        try
        {
            // If this wait is cancelled, the inner try is never entered, so nothing is released.
            // The outer finally still clears the pending marker.
            await mutation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                var request = new PhysicalDispatchRequest(
                    new PhysicalStartupRequest(
                        Scope.MountId,
                        Scope.LayoutId,
                        Scope.CatalogRevision,
                        Scope.DefinitionRevision,
                        Scope.RuntimeId,
                        SessionId),
                    0,
                    commandResource!,
                    null,
                    commandPosition);
                // grant is non-null here because registration only returns null after a matching
                // grant was found. The grant's actor is used as the dispatching actor.
                return await ExecuteDispatchCommandAsync(
                    request,
                    "/api/v1/organization-files/physical-dispatch/turnout",
                    grant!.ActorId,
                    cancellation,
                    grant).ConfigureAwait(false);
            }
            finally
            {
                mutation.Release();
            }
        }
        finally
        {
            lock (gate)
            {
                // Clearing is keyed by pendingId, so a marker registered by a later command is
                // left in place.
                ClearHostedTurnoutPendingLocked(client, pendingId);
            }
        }
    }

    internal (string PointId, string Position)? HostedThreeWayCommand(
        string resourceId,
        TurnoutPosition position)
    {
        lock (gate)
        {
            return HostedThreeWayCommandLocked(resourceId, position);
        }
    }

    /// <summary>
    /// For a three-way turnout, a command on either point is rewritten as a command to the primary
    /// point (points 1), with a position derived from the selected point and the sibling's current
    /// position. Returns null when the id does not parse or the node is not three-way.
    /// </summary>
    private (string PointId, string Position)? HostedThreeWayCommandLocked(
        string resourceId,
        TurnoutPosition position)
    {
        if (!TurnoutIdentity.TryParse(resourceId, out var selected))
        {
            return null;
        }
        var primary = new TurnoutIdentity(selected.NodeId, 1);
        if (!ThreeWayTurnout.IsThreeWay(primary, TurnoutDefinitions.ContainsKey))
        {
            return null;
        }
        var sibling = ThreeWayTurnout.Sibling(selected);
        // The sibling's position comes from live control points first, then the manual turnout
        // state, and is Unknown when neither has it. Unknown is handled like any non-Reverse
        // position.
        var currentSibling = controlPoints?.Snapshot().Positions.GetValueOrDefault(sibling)?.Position ??
            world.ManualTurnouts.Snapshot().Positions.GetValueOrDefault(sibling)?.Position ??
            TurnoutPosition.Unknown;
        var siblingTruth = selected.Points == 1
            ? TurnoutPosition.Left
            : TurnoutPosition.Right;
        var otherTruth = selected.Points == 1
            ? TurnoutPosition.Right
            : TurnoutPosition.Left;
        // Worked cases with selected.Points == 1: Reverse gives Left. Normal with the sibling at
        // Reverse gives Right. Normal with the sibling at Normal or Unknown gives Normal. For any
        // other points value, Left and Right swap.
        var siblingCommand = position == TurnoutPosition.Reverse
            ? siblingTruth
            : currentSibling == TurnoutPosition.Reverse ? otherTruth : TurnoutPosition.Normal;
        return (primary.ToString(), siblingCommand.ToString());
    }

    /// <summary>
    /// The fingerprint is applied before the snapshot is built, so the revision it carries matches
    /// the client list it contains.
    /// </summary>
    private PhysicalHostedTurnoutSnapshot CaptureHostedTurnoutSnapshotLocked()
    {
        var clients = CaptureHostedTurnoutClientsLocked();
        ApplyHostedTurnoutFingerprintLocked(clients);
        return new PhysicalHostedTurnoutSnapshot(
            Scope.OrganizationId,
            Scope.MountId,
            Scope.LayoutId,
            Scope.CatalogRevision,
            Scope.DefinitionRevision,
            Scope.RuntimeId,
            SessionId,
            hostedTurnoutRevision,
            clients);
    }

    /// <summary>
    /// Sources and clients are ordered by identity, so the same state always serializes to the same
    /// text for the fingerprint comparison.
    /// </summary>
    private ImmutableArray<PhysicalHostedTurnoutClient> CaptureHostedTurnoutClientsLocked()
    {
        var builder = ImmutableArray.CreateBuilder<PhysicalHostedTurnoutClient>();
        foreach (var source in hostedSources.Values.OrderBy(row => row.Handle.Identity))
        {
            foreach (var receiver in source.Clients.Values.OrderBy(row => row.Handle.Identity))
            {
                var client = receiver.Handle;
                var snapshot = client.PanelGrants.Snapshot();
                var grant = snapshot.Current;
                // Precedence is closed, then suspended, then none, then granted, so a closed panel
                // reports "closed" even if it still holds a grant.
                var status = !snapshot.Open ? "closed"
                    : snapshot.Suspended ? "suspended"
                    : grant is null ? "none"
                    : "granted";
                var summary = new PhysicalHostedTurnoutClient(
                    client.Identity,
                    client.SourceIdentity,
                    source.Handle.ConnectionId,
                    client.Hu)
                {
                    Status = status,
                    PendingRequestId = receiver.PendingTurnoutRequestId,
                    PendingResourceId = receiver.PendingTurnoutResourceId,
                };
                if (grant is not null)
                {
                    // Allowed ids are sorted ordinally to keep the fingerprint independent of the
                    // order of the grant's set.
                    summary = summary with
                    {
                        GrantId = grant.Identity,
                        ActorId = grant.ActorId,
                        AllowedTurnoutIds = grant.AllowedPoints
                            .Select(point => point.ToString())
                            .OrderBy(id => id, StringComparer.Ordinal)
                            .ToImmutableArray(),
                    };
                }
                builder.Add(summary);
            }
        }
        return builder.ToImmutable();
    }

    private void NoteHostedTurnoutProjectionLocked()
    {
        ApplyHostedTurnoutFingerprintLocked(CaptureHostedTurnoutClientsLocked());
    }

    /// <summary>
    /// The revision rises only when the serialized client list differs from the last one seen. The
    /// first call only records a baseline. For example, revision 4 becomes 5 when a pending request
    /// is set and 6 when it is cleared.
    /// </summary>
    private void ApplyHostedTurnoutFingerprintLocked(
        ImmutableArray<PhysicalHostedTurnoutClient> clients)
    {
        var value = JsonSerializer.Serialize(clients, AccountProtocol.Json);
        if (hostedTurnoutFingerprint is null)
        {
            hostedTurnoutFingerprint = value;
            return;
        }
        if (hostedTurnoutFingerprint == value)
        {
            return;
        }
        hostedTurnoutFingerprint = value;
        hostedTurnoutRevision++;
    }

    /// <summary>
    /// Validates a hosted turnout command in order: lifetime, admission, source, client, position,
    /// point id, control state, hold and authority, then grant and receiver. On success it marks
    /// the receiver as pending under a new id. Any refusal leaves pendingId empty, so the later
    /// clear does nothing.
    /// </summary>
    private string? TryRegisterHostedTurnoutPendingLocked(
        HostedCabSourceHandle source,
        HostedCabClientHandle client,
        string resourceId,
        TurnoutPosition position,
        out HostedTurnoutGrant? grant,
        out Guid pendingId)
    {
        grant = null;
        pendingId = Guid.Empty;
        if (HostedOwnerGateRefusal() is { } lifetimeRefusal)
        {
            return lifetimeRefusal;
        }
        if (!hostedAdmissionOpen)
        {
            return "hosted_cab_admission_closed";
        }
        if (HostedSourceRefusal(source, true) is { } sourceRefusal)
        {
            return sourceRefusal;
        }
        if (HostedClientRefusal(source, client, true) is { } clientRefusal)
        {
            return clientRefusal;
        }
        // Only Normal and Reverse can be commanded. The three-way mapping supplies Left and Right
        // itself.
        if (position is not TurnoutPosition.Normal and not TurnoutPosition.Reverse)
        {
            return "physical_dispatch_command_invalid";
        }
        if (!TurnoutIdentity.TryParse(resourceId, out var point) || !point.IsValid)
        {
            return "native_physical_turnout_unknown";
        }
        if (!controlActive || dispatchRoutes is null || controlEnding)
        {
            return "native_physical_control_inactive";
        }
        if (controlHold is { } hold)
        {
            return hold;
        }
        if (controlAuthorization?.Invoke() is { } authorityRefusal)
        {
            return authorityRefusal;
        }
        var clientCapture = client.PanelGrants.Snapshot();
        grant = clientCapture.Current;
        // The current grant must be bound to these exact source and client objects, belong to the
        // current control operator, and list the parsed point.
        if (grant is null ||
            !ReferenceEquals(grant.Client, client) ||
            !ReferenceEquals(grant.Source, source) ||
            grant.ActorId != controlOperator ||
            !grant.AllowedPoints.Contains(point))
        {
            return "hosted_turnout_grant_stale";
        }
        if (!hostedSources.TryGetValue(source.Identity, out var sourceRow) ||
            !sourceRow.Clients.TryGetValue(client.Identity, out var receiver))
        {
            return "hosted_cab_client_stale";
        }
        // Each receiver may have at most one turnout command in flight; a second one is refused
        // until the first clears.
        if (receiver.PendingTurnoutRequestId is not null)
        {
            return "hosted_turnout_command_pending";
        }
        pendingId = Guid.NewGuid();
        receiver.PendingTurnoutRequestId = pendingId;
        receiver.PendingTurnoutResourceId = resourceId;
        NoteHostedTurnoutProjectionLocked();
        return null;
    }

    /// <summary>
    /// Clears the marker only if it still carries this pendingId on the same receiver. An empty id,
    /// a removed client or a newer marker all leave the state and revision unchanged.
    /// </summary>
    private void ClearHostedTurnoutPendingLocked(
        HostedCabClientHandle client,
        Guid pendingId)
    {
        if (pendingId == Guid.Empty ||
            !hostedSources.TryGetValue(client.SourceIdentity, out var source) ||
            !source.Clients.TryGetValue(client.Identity, out var receiver) ||
            receiver.PendingTurnoutRequestId != pendingId)
        {
            return;
        }
        receiver.PendingTurnoutRequestId = null;
        receiver.PendingTurnoutResourceId = null;
        NoteHostedTurnoutProjectionLocked();
    }
}
