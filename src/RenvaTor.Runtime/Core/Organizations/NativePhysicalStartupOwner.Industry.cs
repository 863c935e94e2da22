/*
 * Applies one operator industry change to the physical world, which is a container place, a
 * container remove, or an industry load or unload, or returns a read-only snapshot. The mutation
 * semaphore serializes whole changes. A first pass under gate checks startup identity,
 * authorization, mutation refusal and control revision, then raises freightWorkHold before waiting
 * on worldObservation. Once the observation is held, every check is repeated because owner state
 * can move during that wait, and the world is changed with observation skipped and then saved. A
 * failure after the change is applied holds control, and the outer finally clears the work hold
 * and releases mutation.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System.Collections.Immutable;
using System.IO;
using System.Runtime.ExceptionServices;
using RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    // Industry change written against another version of PhysicalIndustryRequest/PhysicalIndustryProtocol;
    // the current form of ChangeIndustryAsync stands in NativePhysicalStartupOwner.IndustryInspection.cs. Kept out of the build by rule.
    public async Task<PhysicalIndustryResult> ChangeIndustryAsync(
        PhysicalIndustryRequest request,
        string path,
        Guid actor,
        Func<string?> authorization,
        CancellationToken cancellation)
    {
        // Released in the outer finally on every exit after this wait, including the early refusal
        // returns inside the lock.
        await this.mutation.WaitAsync(cancellation).ConfigureAwait(false);
        // enteredWorkHold records that this call raised freightWorkHold so the outer finally
        // lowers it; heldObservation marks that the world change was applied, which decides in the
        // catch between rethrowing and holding control.
        var enteredWorkHold = false;
        var heldObservation = false;
        try
        {
            lock (this.gate)
            {
                this.RequireAvailable();
                this.RequireSource();
                var startup = request.Startup;
                // Any mismatch of mount, layout, runtime, session, catalog revision or definition
                // revision against the current scope refuses without a snapshot, because the
                // request names a startup other than the current one.
                if (startup.MountId != this.Scope.MountId ||
                    startup.LayoutId != this.Scope.LayoutId ||
                    startup.ExpectedRuntimeId != this.Scope.RuntimeId ||
                    startup.ExpectedSessionId != this.SessionId ||
                    startup.ExpectedCatalogRevision !=
                        this.Scope.CatalogRevision ||
                    startup.ExpectedDefinitionRevision !=
                        this.Scope.DefinitionRevision)
                {
                    return new PhysicalIndustryResult(
                        false,
                        null,
                        "physical_startup_changed");
                }
                // Reads return before the actor and authorization checks, so an empty actor can
                // still read.
                if (path == PhysicalIndustryProtocol.Read)
                {
                    return this.IndustryFrame(
                        true,
                        this.IndustrySnapshot(request), null);
                }
                if (actor == Guid.Empty)
                {
                    return new PhysicalIndustryResult(
                        false,
                        null,
                        "auth_required");
                }
                // The delegate is invoked here and again after the observation wait; a non-null
                // string is returned as the refusal code unchanged.
                var authorizationError = authorization?.Invoke();
                if (authorizationError is not null)
                {
                    return new PhysicalIndustryResult(
                        false,
                        null,
                        authorizationError);
                }
                var refusal = this.IndustryMutationRefusal(
                    request.Industry?.TrainId,
                    actor);
                if (refusal is not null)
                {
                    return new PhysicalIndustryResult(
                        false,
                        this.IndustrySnapshot(request, refusal),
                        refusal);
                }
                // For example, a request carrying control revision 7 when the admission revision
                // is now 8 is refused with a current snapshot.
                if (request.ExpectedControlRevision !=
                    this.IndustryAdmissionRevision())
                {
                    return new PhysicalIndustryResult(
                        false,
                        this.IndustrySnapshot(request),
                        "native_physical_freight_control_changed");
                }

                // The hold is raised while still under the gate, before the observation wait, and
                // is lowered only on success or in the outer finally.
                this.freightWorkHold = true;
                enteredWorkHold = true;
            }
            // If this wait is cancelled, the inner try is never entered, so worldObservation is
            // not released; the outer finally still clears the hold and releases mutation.
            await this.worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                lock (this.gate)
                {
                    this.RequireAvailable();
                    this.RequireSource();
                    // This second pass repeats every admission check because state can change
                    // between leaving the gate and getting the observation, and it adds the
                    // reset-stopped requirement.
                    this.RequireResetStopped();
                    var deferredAuthorization = authorization?.Invoke();
                    if (deferredAuthorization is not null)
                        return new PhysicalIndustryResult(false, null, deferredAuthorization);
                    var deferredRefusal = this.IndustryMutationRefusal(
                        request.Industry?.TrainId,
                        actor);
                    if (deferredRefusal is not null)
                        return new PhysicalIndustryResult(
                            false,
                            this.IndustrySnapshot(request, deferredRefusal),
                            deferredRefusal);
                    if (request.ExpectedControlRevision !=
                        this.IndustryAdmissionRevision())
                        return new PhysicalIndustryResult(
                            false,
                            this.IndustrySnapshot(request),
                            "native_physical_freight_control_changed");
                    // The live capture supplies both the freight revision and the formation
                    // revision of the named train; a request without Industry skips this
                    // comparison.
                    var live = this.world.Capture();
                    if (request.Industry is not null &&
                        (request.Industry.ExpectedRevision !=
                            live.FreightState.Revision ||
                            request.Industry.ExpectedFormationRevision !=
                                this.FreightFormationRevision(
                                    request.Industry.TrainId,
                                    live)))
                        return new PhysicalIndustryResult(
                            false,
                            this.IndustrySnapshot(request),
                            "simulation_freight_revision_changed");
                    // Each world call passes skipObservation: true, since this call already holds
                    // worldObservation and saves the world itself afterward.
                    if (path == PhysicalIndustryProtocol.Place)
                    {
                        this.world.PlaceIntermodalContainer(
                            this.SessionId,
                            request.Place!,
                            actor,
                            this.OwnerNow(),
                            this.PointPositions(),
                            this.PhysicalRouteBlocks(
                                request.Industry?.TrainId),
                            skipObservation: true);
                    }
                    else if (path == PhysicalIndustryProtocol.Remove)
                    {
                        this.world.RemoveIntermodalContainer(
                            this.SessionId,
                            request.Remove!,
                            actor,
                            this.OwnerNow(),
                            this.PointPositions(),
                            this.PhysicalRouteBlocks(
                                request.Industry?.TrainId),
                            skipObservation: true);
                    }
                    else
                    {
                        // Any path other than Place and Remove lands here, and any path other than
                        // Load is treated as unload.
                        var identity = request.Industry!;
                        this.world.ChangeIndustry(
                            this.SessionId,
                            identity.TrainId,
                            identity.IndustryId,
                            path == PhysicalIndustryProtocol.Load
                                ? PhysicalFreightProtocol.OperationLoadIndustry
                                : PhysicalFreightProtocol.OperationUnloadIndustry,
                            identity,
                            request.Position!,
                            actor,
                            this.OwnerNow(),
                            this.PointPositions(),
                            this.PhysicalRouteBlocks(identity.TrainId),
                            skipObservation: true);
                    }
                    // This flag is set only after the world call returns, so a later failure means
                    // the change was already applied in memory.
                    heldObservation = true;
                }
                // The save runs outside the gate, and worldObservation stays held across it.
                await this.SaveObservedWorldAsync().ConfigureAwait(false);
                lock (this.gate)
                {
                    var trainId = request.Industry?.TrainId;
                    // A train is re-anchored only when it has a control entry and an estimator
                    // exists.
                    if (trainId is { } heldTrain &&
                        this.controls.TryGetValue(heldTrain, out var control) &&
                        this.controlEstimator is not null)
                    {
                        var position = request.Position!;
                        var start = control.Position;
                        // The control is re-anchored at the reported position but keeps the
                        // estimated speed step and direction it had before.
                        control.Position = this.controlEstimator.Anchor(
                            start.TrainId,
                            start.LocomotiveId,
                            position.EdgeId,
                            position.OffsetMm,
                            position.ForwardAlongEdge,
                            this.OwnerNow())
                            with
                            {
                                EstimatedSpeedStep = start.EstimatedSpeedStep,
                                EstimatedForward = start.EstimatedForward,
                            };
                        control.AnchorSource = "operator-report";
                        // The old anchor proof is retired and replaced, and Generation is
                        // incremented so state read at the previous generation can be told apart
                        // from the new anchor.
                        control.AnchorProof.Retire();
                        control.AnchorProof = new SourceTenureProof();
                        control.Generation++;
                    }
                    // The hold is lowered here on success; the outer finally lowers it again
                    // without effect.
                    this.freightWorkHold = false;
                    return this.IndustryFrame(
                        true,
                        this.IndustrySnapshot(request), null);
                }
            }
            catch (Exception exception)
            {
                // Before the change is applied, a domain failure becomes a refused result and any
                // other exception is rethrown with its original stack.
                if (!heldObservation)
                {
                    if (exception is InvalidDataException domainFailure)
                    {
                        lock (this.gate)
                        {
                            PhysicalIndustrySnapshot? current = null;
                            // The snapshot itself may throw InvalidDataException, in which case
                            // the result carries no snapshot.
                            try { current = this.IndustrySnapshot(request); }
                            catch (InvalidDataException) { }
                            return new PhysicalIndustryResult(
                                false,
                                current,
                                domainFailure.Message);
                        }
                    }
                    ExceptionDispatchInfo.Capture(exception).Throw();
                }
                // After the change is applied, any failure holds control with the save-failed code
                // before the refused result is built.
                await this.HoldControlAsync(
                    "native_physical_state_save_failed").ConfigureAwait(false);
                lock (this.gate)
                {
                    PhysicalIndustrySnapshot? current = null;
                    try { current = this.IndustrySnapshot(request); }
                    catch (InvalidDataException) { }
                    return new PhysicalIndustryResult(
                        false,
                        current,
                        exception is InvalidDataException domain
                            ? domain.Message
                            : "native_physical_state_save_failed");
                }
            }
            finally
            {
                // Released only when the observation wait completed, since this finally belongs to
                // the try entered after that wait.
                this.worldObservation.Release();
            }
        }
        finally
        {
            // Runs on every exit, so a refusal, rethrow or failure after the hold was raised never
            // leaves freightWorkHold set.
            lock (this.gate)
            {
                if (enteredWorkHold)
                    this.freightWorkHold = false;
            }
            this.mutation.Release();
        }
    }
}
