/*
 * Carries out one physical freight request (a read, begin-coupling, setout or pickup) against the
 * owner's live simulation world. Under the gate lock it first checks that the request's startup
 * identifiers still match the owner's scope, and answers reads straight from a snapshot. Other
 * requests then need an actor, authorization, no refusal and a matching control revision.
 * Begin-coupling is handed to its own method, while setout and pickup also take the world
 * observation semaphore, repeat the checks, change and save the world, and re-anchor the train's
 * control position. The mutation semaphore serializes every call past validation, and
 * freightWorkHold is cleared in the outer finally.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.IO;
using System.Runtime.ExceptionServices;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    public async Task<PhysicalFreightResult> ChangeFreightAsync(
        PhysicalFreightRequest request,
        string path,
        Guid actor,
        Func<string?> authorization,
        CancellationToken cancellation)
    {
        // An invalid request returns before any semaphore or lock is taken, so nothing needs
        // releasing.
        if (!PhysicalFreightProtocol.ValidRequest(request, path))
        {
            return new PhysicalFreightResult(false, null, "physical_freight_request_invalid");
        }

        // The wait sits before the try, so a cancelled wait throws without reaching the finally
        // that would release a semaphore it never got.
        await this.mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (this.gate)
            {
                this.RequireAvailable();
                this.RequireSource();
                var startup = request.Startup;
                // A mismatch in any of these six identifiers means the startup the caller worked
                // from is no longer current, so the request is rejected without a snapshot.
                if (startup.MountId != this.Scope.MountId
                    || startup.LayoutId != this.Scope.LayoutId
                    || startup.ExpectedRuntimeId != this.Scope.RuntimeId
                    || startup.ExpectedSessionId != this.SessionId
                    || startup.ExpectedCatalogRevision != this.Scope.CatalogRevision
                    || startup.ExpectedDefinitionRevision != this.Scope.DefinitionRevision)
                {
                    return new PhysicalFreightResult(false, null, "physical_startup_changed");
                }

                // Reads are answered here, before the actor and authorization checks, so a read
                // needs neither; an InvalidDataException from building the snapshot becomes a
                // failed result carrying its message.
                if (path == "/api/v1/organization-files/physical-freight/read")
                {
                    try
                    {
                        return this.FreightFrame(
                            true,
                            this.FreightSnapshot(request), null);
                    }
                    catch (InvalidDataException exception)
                    {
                        return new PhysicalFreightResult(false, null, exception.Message);
                    }
                }

                // Guid.Empty is taken as no actor, so every path below this needs an identified
                // caller.
                if (actor == Guid.Empty)
                {
                    return new PhysicalFreightResult(false, null, "auth_required");
                }

                // The delegate returns null to allow and an error code to deny; a null delegate
                // counts as allowed.
                var authorizationError = authorization?.Invoke();
                if (authorizationError is not null)
                {
                    return new PhysicalFreightResult(false, null, authorizationError);
                }

                var refusal = this.FreightMutationRefusal(request.TrainId, actor);
                if (refusal is not null)
                {
                    return new PhysicalFreightResult(
                        false,
                        this.FreightSnapshot(request, refusal),
                        refusal);
                }

                // Optimistic check: the caller must have seen the current admission revision for
                // this train, otherwise the current snapshot is returned so it can retry.
                if (request.ExpectedControlRevision
                    != this.FreightAdmissionRevision(request.TrainId))
                {
                    return new PhysicalFreightResult(
                        false,
                        this.FreightSnapshot(request),
                        "native_physical_freight_control_changed");
                }
            }

            // The gate lock is released before this await, but the mutation semaphore is still
            // held, so begin-coupling stays serialized with other freight changes.
            if (path
                == "/api/v1/organization-files/physical-freight/begin-coupling")
            {
                return await this.BeginFreightCouplingAsync(
                    request,
                    actor,
                    authorization,
                    cancellation).ConfigureAwait(false);
            }

            lock (this.gate)
            {
                // The hold is raised before waiting on worldObservation; the outer finally clears
                // it even if that wait is cancelled.
                this.freightWorkHold = true;
            }
            // Becomes true only after ChangeFreight returns, which lets the catch tell a rejected
            // change apart from a change that was applied but not saved.
            var heldObservation = false;
            await this.worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                lock (this.gate)
                {
                    // Every check is repeated because the gate was released while waiting for
                    // worldObservation, and authorization is invoked a second time for the same
                    // reason.
                    this.RequireAvailable();
                    this.RequireSource();
                    this.RequireResetStopped();
                    var deferredAuthorization = authorization?.Invoke();
                    if (deferredAuthorization is not null)
                    {
                        return new PhysicalFreightResult(
                            false,
                            null,
                            deferredAuthorization);
                    }
                    var deferredRefusal = this.FreightMutationRefusal(
                        request.TrainId,
                        actor);
                    if (deferredRefusal is not null)
                    {
                        return new PhysicalFreightResult(
                            false,
                            this.FreightSnapshot(request, deferredRefusal),
                            deferredRefusal);
                    }
                    if (request.ExpectedControlRevision
                        != this.FreightAdmissionRevision(request.TrainId))
                    {
                        return new PhysicalFreightResult(
                            false,
                            this.FreightSnapshot(request),
                            "native_physical_freight_control_changed");
                    }
                    // Both the world's freight revision and this train's formation revision from
                    // the live capture must equal what the caller expected.
                    var live = this.world.Capture();
                    if (request.Change.ExpectedRevision !=
                            live.FreightState.Revision
                        || request.Change.ExpectedFormationRevision !=
                            this.FreightFormationRevision(
                                request.TrainId,
                                live))
                    {
                        return new PhysicalFreightResult(
                            false,
                            this.FreightSnapshot(request),
                            "simulation_freight_revision_changed");
                    }
                    // Any path that reaches here other than setout is applied as pickup-cars.
                    var operation = path
                        == "/api/v1/organization-files/physical-freight/setout"
                        ? "setout-cars"
                        : "pickup-cars";
                    this.world.ChangeFreight(
                        this.SessionId,
                        request.TrainId,
                        operation,
                        request.Change,
                        request.Position,
                        actor,
                        this.OwnerNow(),
                        this.PointPositions(),
                        this.PhysicalRouteBlocks(request.TrainId));
                    heldObservation = true;
                }
                // The save runs outside the gate lock while worldObservation is still held.
                await this.SaveObservedWorldAsync().ConfigureAwait(false);
                lock (this.gate)
                {
                    // Skipped when the train has no control entry or no estimator is set;
                    // otherwise the position is re-anchored to the operator-reported spot, keeping
                    // the previous speed step and direction.
                    if (this.controls.TryGetValue(request.TrainId, out var control)
                        && this.controlEstimator is not null)
                    {
                        var position = control.Position;
                        control.Position = this.controlEstimator.Anchor(
                            position.TrainId,
                            position.LocomotiveId,
                            request.Position.EdgeId,
                            request.Position.OffsetMm,
                            request.Position.ForwardAlongEdge,
                            this.OwnerNow()) with
                        {
                            EstimatedSpeedStep = position.EstimatedSpeedStep,
                            EstimatedForward = position.EstimatedForward,
                        };
                        control.AnchorSource = "operator-report";
                        // The old anchor proof is retired and replaced, and the generation is
                        // bumped.
                        control.AnchorProof.Retire();
                        control.AnchorProof = new SourceTenureProof();
                        control.Generation++;
                    }
                    // Any pending coupling for the train is revoked and the hold is cleared before
                    // the success frame is built.
                    this.RevokeFreightCoupling(request.TrainId);
                    this.freightWorkHold = false;
                    return this.FreightFrame(
                        true,
                        this.FreightSnapshot(request), null);
                }
            }
            catch (Exception exception)
            {
                // The world was not changed, so a domain failure becomes a failed result with a
                // best-effort snapshot (null if that snapshot also fails), and any other exception
                // is rethrown with its original stack.
                if (!heldObservation)
                {
                    if (exception is InvalidDataException domainFailure)
                    {
                        lock (this.gate)
                        {
                            PhysicalFreightSnapshot? current = null;
                            try
                            {
                                current = this.FreightSnapshot(request);
                            }
                            catch (InvalidDataException)
                            {
                            }
                            return new PhysicalFreightResult(
                                false,
                                current,
                                domainFailure.Message);
                        }
                    }
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
                // The change was applied but the save or re-anchoring failed, so control is put on
                // hold before the failure is reported.
                await this.HoldControlAsync(
                    "native_physical_state_save_failed").ConfigureAwait(false);
                lock (this.gate)
                {
                    PhysicalFreightSnapshot? current = null;
                    try
                    {
                        current = this.FreightSnapshot(request);
                    }
                    catch (InvalidDataException)
                    {
                    }
                    // An InvalidDataException keeps its own message, and every other exception is
                    // reported as the save-failed code.
                    return new PhysicalFreightResult(
                        false,
                        current,
                        exception is InvalidDataException domain
                            ? domain.Message
                            : "native_physical_state_save_failed");
                }
            }
            finally
            {
                // This only runs once worldObservation was acquired, and it runs after the catch
                // has built its result or rethrown.
                this.worldObservation.Release();
            }
        }
        finally
        {
            // Clears the hold on every exit, including begin-coupling and early returns, then
            // releases the mutation semaphore that was taken at the start.
            lock (this.gate)
            {
                this.freightWorkHold = false;
            }
            this.mutation.Release();
        }
    }
}
