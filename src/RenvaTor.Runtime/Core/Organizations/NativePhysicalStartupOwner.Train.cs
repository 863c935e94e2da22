/*
 * Starts, serves lap control for, and releases the owner of one physical railroad session.
 * StartAsync checks its input, takes a hardware operating lease, builds the physical world,
 * requires a known source and power off, saves the world when needed, and only then starts the
 * observation and cab-input loops. DisposeAsync sends every caller to one ReleaseCoreAsync run,
 * which holds the mutation semaphore while it stops trains, retires hosted cabs and tears the
 * owner down. ProcessControlAsync changes lap counters under the worldObservation semaphore.
 * Flags, reports and revision counters are read and written under the gate lock.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Releases the startup. Idempotent: every call returns the same release task. Trains still
    /// under manual control are stopped through a layout hold, hosted cabs are retired, and the
    /// release report keeps what could not be confirmed; then the owner tears down in the reverse
    /// order of its start (cab input, cab executors, observation, reset) and gives back the
    /// hardware lease and the world.
    /// </summary>
    public ValueTask DisposeAsync()
    {
        lock (gate)
        {
            // The task is created at most once under gate, so concurrent or repeated disposes
            // share one teardown; Task.Run starts the release outside the lock.
            releaseTask ??= Task.Run(ReleaseCoreAsync);
            return new ValueTask(releaseTask);
        }
    }

    private async Task ReleaseCoreAsync()
    {
        // Waits for any other mutation holding the semaphore, so release never interleaves with
        // one.
        await mutation.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (gate)
                automaticPending = false;
            await HoldControlAsync("native_physical_startup_released").ConfigureAwait(false);
            var hosted = await RetireHostedAdmissionAsync().ConfigureAwait(false);
            lock (gate)
            {
                hostedReleaseFailures = hosted;
                // Trains the end report already names are not reported again for their cabs.
                var endedTrains = endReport is null
                    ? ImmutableHashSet<Guid>.Empty
                    : endReport.NotReleased.Where(row => row.TrainId is not null)
                        .Select(row => row.TrainId!.Value).ToImmutableHashSet();
                releaseReport = ComposeReleaseReport(endReport, endedTrains, hosted);
                // The revision bump lets readers that compare revisions notice the released state
                // and the new report.
                released = true;
                revision++;
            }
            // Each stage is cancelled and its task awaited before the next begins: cab input stops
            // before the cab executors, observation before the reset core, and the lease and world
            // are given back last.
            cabStop.Cancel();
            await cabCollector.ConfigureAwait(false);
            await StopCabExecutorsAsync().ConfigureAwait(false);
            observationStop.Cancel();
            await observation.ConfigureAwait(false);
            await StopResetCoreAsync().ConfigureAwait(false);
            await hardware.EndOperatingAsync(lease).ConfigureAwait(false);
            world.Retire();
        }
        finally
        {
            // Runs even when a stage throws; the release task then faults, and every later
            // DisposeAsync returns that same faulted task.
            _ = mutation.Release();
        }
    }

    public async Task<PhysicalControlResult> ProcessControlAsync(
        string path,
        PhysicalControlRequest request,
        CancellationToken cancellation)
    {
        // A request passes only if the path is a physical lap path, the request is valid for that
        // path, and it carries a TrainId; anything else falls through to
        // "physical_control_request_invalid".
        if (TrainLapProtocol.IsPhysicalPath(path) && PhysicalControlProtocol.ValidRequest(request, path) && request.TrainId is Guid trainId)
        {
            // The cancellation token only bounds this wait; once the semaphore is held, the action
            // and save run to the end.
            await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
            try
            {
                string? error;
                lock (gate)
                {
                    NativePhysicalWorldSnapshot snapshot = world.Capture();
                    TrainLapCounter laps = LapsLocked();
                    // A train is known only if some consist in the captured world is bound to its
                    // id.
                    error = snapshot.Consists.Values.Any(consist => consist.Binding.Definition.TrainId == trainId)
                        ? null : "lap_train_unknown";
                    if (error is null)
                    {
                        switch (TrainLapProtocol.ActionOf(path))
                        {
                            case "lap-start":
                                NativeWorldTrain? placed = snapshot.Trains.GetValueOrDefault(trainId);
                                // Guid.Empty stands for "no block": an unplaced train, or one with
                                // no current block, yields "lap_train_not_in_block" and Start is
                                // never called.
                                Guid block = placed?.Placement.CurrentBlockId ?? Guid.Empty;
                                error = block == Guid.Empty
                                    ? "lap_train_not_in_block" : laps.Start(trainId, block, LapDirectionLocked(trainId, block));
                                break;
                            case "lap-reset": error = laps.Reset(trainId); break;
                            // Any action other than lap-start and lap-reset is treated as a stop.
                            default: error = laps.Stop(trainId); break;
                        }
                    }
                    // Laps are recorded and controlRevision bumped only when the action succeeded.
                    if (error is null) { RecordLapsLocked(); controlRevision++; }
                }
                if (error is not null)
                {
                    return new PhysicalControlResult(
                        false,
                        ControlSnapshot(),
                        error);
                }
                // While UncommittedPhysicalFinal holds, success is returned without a save and
                // lapsDirty stays set.
                lock (gate)
                    if (UncommittedPhysicalFinal())
                        return new PhysicalControlResult(true, ControlSnapshot(), null);
                await SaveObservedWorldAsync().ConfigureAwait(false);
                // The dirty flag is cleared only after a successful save; if the save throws, it
                // stays set and the exception leaves after the semaphore is released.
                lock (gate) lapsDirty = false;
                return new PhysicalControlResult(true, ControlSnapshot(), null);
            }
            finally
            {
                worldObservation.Release();
            }
        }
        return new PhysicalControlResult(
            false,
            ControlSnapshot(),
            "physical_control_request_invalid");
    }

    public static async Task<NativePhysicalStartupOwner> StartAsync(
        NativePhysicalObservationOptions? observation,
        OrganizationRuntimeLayoutCapture input,
        NativeHardwareConnectionOwner hardware,
        OrganizationFileOwner files,
        SessionAuthority authority,
        Guid operatorId,
        NativePhysicalPowerAdmission powerAdmission,
        CancellationToken cancellation,
        Func<DesktopTrainSyncCapture, CancellationToken, Task>? saveDesktopTrains = null)
    {
        // A null options argument falls back to the production options.
        observation ??= NativePhysicalObservationOptions.Production;
        ArgumentNullException.ThrowIfNull(input);
        ArgumentNullException.ThrowIfNull(hardware);
        ArgumentNullException.ThrowIfNull(files);
        ArgumentNullException.ThrowIfNull(authority);
        // Rejects an empty operator id, hardware not bound to this authority, and power admission
        // values outside the enum.
        if (operatorId == Guid.Empty || !hardware.UsesAuthority(authority) ||
            !Enum.IsDefined(powerAdmission))
            throw Invalid("native_physical_startup_request_invalid");
        if (input.Definition.SimulationOnly) throw Invalid("physical_startup_simulation_only");
        // A confirmation exists only for OperatorConfirmedOff, with a fresh id, the operator and
        // the observation clock's current time.
        NativePhysicalPowerConfirmation? confirmation =
            powerAdmission == NativePhysicalPowerAdmission.OperatorConfirmedOff
                ? new NativePhysicalPowerConfirmation(
                    Guid.NewGuid(), operatorId, Stamp(observation.Clock.GetUtcNow()))
                : null;
        // The definition is copied with PhysicalRailroad forced to true; the caller's object is
        // not changed.
        input = input with { Definition = input.Definition with { PhysicalRailroad = true } };
        NativeHardwareOperatingLease lease =
            await hardware.BeginOperatingAsync(cancellation).ConfigureAwait(false);
        NativePhysicalWorld? owned = null;
        NativePhysicalStartupOwner? owner = null;
        try
        {
            owned = hardware.CreatePhysicalWorld(
                input, lease, observation.Clock.GetUtcNow());
            owner = new NativePhysicalStartupOwner(input, hardware, files, authority, lease, owned,
                powerAdmission, confirmation, observation, saveDesktopTrains);
            owner.RequireSource();
            await owner.RequireOffAsync(cancellation).ConfigureAwait(false);
            owner.generation = authority.Snapshot.LeaseGeneration;
            bool requestedPowerClosure = confirmation is not null;
            bool importedPowerClosure = owner.ApplyConfirmedImportedPlacements();
            // One save covers three triggers: the episode preparation returning true, a requested
            // power closure, or an imported one.
            if (owned.PrepareEpisode(new SimulationExecutionScope(
                    input.Definition.LayoutId, owner.SessionId, owner.generation,
                    1)) ||
                requestedPowerClosure || importedPowerClosure)
                await owner.SaveWorldAsync(null, cancellation).ConfigureAwait(false);
            // Under AsFound, an attestation hold reason causes a second save that carries the
            // operator id.
            if (powerAdmission == NativePhysicalPowerAdmission.AsFound &&
                owned.Capture().StartupHoldReasons
                    .Contains("operational_state_attestation_required"))
                await owner.SaveWorldAsync(operatorId, cancellation).ConfigureAwait(false);
            // Only the exact policy string enables the automatic reset, which puts the phase at
            // "awaiting_power".
            owner.automaticPending =
                input.Definition.DeviceResetStartupPolicy == "automatic-on-session-start";
            if (owner.automaticPending) owner.phase = "awaiting_power";
            owner.PublishRegisteredPhysicalRoutes();
            owner.hostedAttachment = hardware.AttachHostedOwner(lease, owner);
            owner.CreatedForTests();
            // The background loops start last, after every check and save has passed.
            owner.observation = owner.ObservationAsync();
            owner.cabCollector = owner.CollectCabInputAsync();
            return owner;
        }
        catch (Exception failure)
        {
            // The teardown runs in the same order as release, but only when the owner was
            // constructed.
            if (owner is not null)
            {
                owner.cabStop.Cancel();
                await owner.cabCollector.ConfigureAwait(false);
                await owner.StopCabExecutorsAsync().ConfigureAwait(false);
                owner.observationStop.Cancel();
                await owner.observation.ConfigureAwait(false);
                await owner.StopResetCoreAsync().ConfigureAwait(false);
            }
            await hardware.EndOperatingAsync(lease).ConfigureAwait(false);
            owned?.Retire();
            // Rethrows the original exception with its stack trace kept.
            System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
            throw;
        }
    }
}
