/*
 * Builds the saved and exported views of a physical operating session. CapturePhysicalFinalSession
 * pins every identifier and timestamp into final* fields on first use, so the package and
 * cloud-save request stay stable across repeated captures. PhysicalOperationsState picks a schema
 * version from the content of the conductor, hostler, yardmaster, ground and crew-duty state.
 * SaveOperationsAsync records that state into the world under `gate` and saves it while holding
 * the `worldObservation` semaphore, tracking revisions so failed saves retry. Crew paperwork is
 * captured under `gate` only after scope and session checks, with a catalog trimmed to the rolling
 * stock the packet mentions.
 */
namespace RenvaTor.Runtime.Core.Organizations;

using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RuntimeContracts = RenvaTor.Runtime.Contracts;

internal sealed partial class NativePhysicalStartupOwner
    : IWiThrottleHostedOwner
{
    private (OrganizationFinalSession, OrganizationCloudSaveRequest)
        CapturePhysicalFinalSession()
    {
        // Each value falls back through final, live and startup sources, then is written back into
        // its final* field, so a second call reuses the same ids and times instead of minting new
        // Guids.
        var operationsSessionId = finalOpsSessionId ??
            liveOperatingSessionId ?? livePhysicalSessionId ?? SessionId;
        finalOpsSessionId = operationsSessionId;
        var creationRequestId = finalCreationRequestId ??
            liveCreationRequestId ?? Guid.NewGuid();
        finalCreationRequestId = creationRequestId;
        var gameplaySessionId = finalGameplaySessionId ??
            liveGameplaySessionId ?? Guid.NewGuid();
        finalGameplaySessionId = gameplaySessionId;
        var createdAt = finalCreatedAt ??
            liveOperatingStartedAt ?? controlStartedAt ?? startedAt;
        finalCreatedAt = createdAt;
        // completedAt is stamped from the owner clock only on the first capture and then stays
        // fixed.
        var completedAt = finalCompletedAt ?? Stamp(OwnerNow());
        finalCompletedAt = completedAt;
        var cloudSaveId = finalCloudSaveId ?? Guid.NewGuid();
        finalCloudSaveId = cloudSaveId;
        // With no live operating profile the session is treated as "Arcade", which also selects
        // the labels below.
        var profile = liveOperatingProfile ?? "Arcade";
        // True only while an operating session is live and some engineer job is not terminal, some
        // hostler job is not "handed-off", or some conductor job is not terminal; with no
        // conductor set, that last test counts as false.
        var engineerHeld = liveOperatingSessionId is { } &&
            (physicalJobs.Values.Any(row => !JobTerminal(row.State.Stage)) ||
             physicalHostlers.Values.Any(
                 row => row.State.Stage != "handed-off") ||
             (physicalConductors?.CaptureState().Any(
                 row => !JobTerminal(row.Stage)) ?? false));
        // Only conductorHeld reaches the JSON summary, and it always equals engineerHeld.
        var conductorHeld = engineerHeld;
        var world = this.world.Capture();
        // "Arcade" yields the "Arcade physical" label with an empty role; any other profile yields
        // "Operating session" with "Engineer". The era comes from the captured episode if there is
        // one, otherwise from the definition's primary era, and completedAt fills both end-time
        // slots.
        var source = new LocalPackageSession(
            creationRequestId,
            gameplaySessionId,
            operationsSessionId,
            Scope.LayoutId,
            profile == "Arcade"
                ? "Arcade physical" : "Operating session",
            profile == "Arcade" ? string.Empty : "Engineer",
            world.Episode?.Context.Episode.EraCode ?? input.Definition.PrimaryEra,
            "completed",
            createdAt,
            completedAt,
            completedAt,
            null,
            profile);
        // The summary is serialized with the account protocol's JSON options, so its property
        // naming follows that contract.
        var summary = JsonSerializer.Serialize(
            new
            {
                source = "Physical",
                profile,
                completedTick = world.LastCompletedTick,
                conductorHeld,
            },
            RuntimeContracts.AccountProtocol.Json);
        // The cloud-save request carries the pinned cloudSaveId, so retrying the capture targets
        // the same save.
        return (
            new OrganizationFinalSession(source, null, summary),
            new OrganizationCloudSaveRequest(cloudSaveId, null));
    }

    private NativePhysicalOperatingState PhysicalOperationsState()
    {
        var conductorJobs = physicalConductors.CaptureState();
        var hostlerJobs = ImmutableArray.ToImmutableArray(
            physicalHostlers.Values.Select(row => row.State)
                .OrderBy(row => row.HostlerJobId));
        var yardmasterJobs = ImmutableArray.ToImmutableArray(
            physicalYardmasters.Values.Select(row => row.State)
                .OrderBy(row => row.YardmasterJobId));
        // The ladder takes the highest conductor feature found. For example, a conductor with
        // Freight but none of the cargo, baggage, ticket, station-passenger or allocation schemas
        // gives 4, and conductors with only GroundWork give 2.
        var version = RequiresCargoSchema(conductorJobs) ? 9 :
            RequiresBaggageSchema(conductorJobs) ? 8 :
            RequiresTicketSchema(conductorJobs) ? 7 :
            RequiresStationPassengerSchema(conductorJobs) ? 6 :
            RequiresPassengerAllocationSchema(conductorJobs) ? 5 :
            conductorJobs.Any(row => row.Freight is not null) ? 4 :
            conductorJobs.Any(row => row.Passenger is not null) ? 3 :
            conductorJobs.Any(row => row.GroundWork is not null) ? 2 : 1;
        // The following checks only raise the version through Math.Max and never lower it.
        if (!hostlerJobs.IsDefaultOrEmpty)
        {
            version = Math.Max(
                version,
                PhysicalQueueCadence);
        }
        if (!yardmasterJobs.IsDefaultOrEmpty)
        {
            version = Math.Max(
                version,
                11);
        }
        // Ground work on any conductor, or any ground coordinator, forces at least 14. For
        // example, a Passenger conductor (3) with a yardmaster job (11) and crew duty (13) ends at
        // 13, but adding a ground coordinator makes it 14.
        if (physicalConductors.CaptureState().Any(
                row => row.GroundWork is not null) ||
            groundCoordinators.Count > 0)
        {
            version = Math.Max(
                version,
                14);
        }
        if (OrganizationYardmasterBuild.ContainsBuild(yardmasterJobs))
        {
            version = Math.Max(
                version,
                12);
        }
        var crewDuty = ProjectPhysicalDuty();
        if (!crewDuty.IsDefaultOrEmpty)
        {
            version = Math.Max(
                version,
                13);
        }
        // Ground coordinators are ordered by GroundJobId and their events by Sequence, so equal
        // state serializes the same way; default event arrays pass through unchanged.
        var state = new NativePhysicalOperatingState(
            version,
            Scope.LayoutId,
            operatingSessionId!.Value,
            operatingProfile,
            operatingStatus,
            operatingRevision,
            ImmutableArray.ToImmutableArray(
                physicalJobs.Values.Select(row => row.State)),
            conductorJobs) with
        {
            Dispatcher = physicalDispatcherAssignment,
            CompletedTick = ProjectedCompletedTick(),
            CrewDuty = crewDuty,
            GroundCoordinators = ImmutableArray.ToImmutableArray(
                groundCoordinators.Values.OrderBy(row => row.GroundJobId)
                    .Select(row => row with
                    {
                        Events = row.Events.IsDefault ? row.Events
                            : row.Events.OrderBy(entry => entry.Sequence).ToImmutableArray(),
                    })),
        };
        // Hostler and yardmaster lists are attached only at or above the version that introduced
        // them. A non-empty list always forces that version, and a default array is swapped for
        // Empty so serialization never sees a default ImmutableArray.
        if (version >= PhysicalQueueCadence)
        {
            state = state with
            {
                HostlerJobs = hostlerJobs.IsDefault
                    ? ImmutableArray<OrganizationHostlerJobState>.Empty
                    : hostlerJobs,
            };
        }
        if (version >= 11)
        {
            state = state with
            {
                YardmasterJobs = yardmasterJobs.IsDefault
                    ? ImmutableArray<OrganizationYardmasterJobState>.Empty
                    : yardmasterJobs,
            };
        }
        return state;
    }

    /// <summary>
    /// While the session is active the completed tick is read live from the world; otherwise the
    /// stored operatingCompletedTick is used.
    /// </summary>
    private long ProjectedCompletedTick() => operatingStatus == "active"
        ? world.Capture().LastCompletedTick
        : operatingCompletedTick;

    /// <summary>
    /// Optional test hooks: Waiting runs before the semaphore is taken, and Captured receives the
    /// revision once the state has been recorded.
    /// </summary>
    internal OperationsSaveSeamHooks? OperationsSaveSeam { get; set; }

    private async Task SaveOperationsAsync(CancellationToken cancellation)
    {
        // Quick exit when there is no session or an uncommitted final exists. Since && binds
        // tighter than ||, a clean owner also exits when the saved revision has already reached
        // operatingRevision.
        lock (gate)
        {
            if (operatingSessionId is null ||
                UncommittedPhysicalFinal() ||
                !operatingDirty && savedOperatingRevision >= operatingRevision)
            {
                return;
            }
        }
        var observedWaiting = OperationsSaveSeam?.Waiting;
        if (observedWaiting is not null)
        {
            await observedWaiting().ConfigureAwait(false);
        }
        // `worldObservation` allows only one record-and-save at a time; it is always released in
        // the finally block.
        await worldObservation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            long captured;
            lock (gate)
            {
                // Conditions are checked again after waiting, because another save may have
                // cleared the dirty flag or the session may have ended. Here only the dirty flag
                // counts, not the revision.
                if (!operatingDirty ||
                    operatingSessionId is not { } ||
                    UncommittedPhysicalFinal())
                {
                    return;
                }
                // The revision is read in the same locked step as the recording, so it names
                // exactly the state that is saved.
                captured = operatingRevision;
                world.RecordPhysicalOperations(
                    PhysicalOperationsState(),
                    LivePassengerConductorsForRecord(),
                    ConsumedLegacyHostlerStates());
                if (dispatchRoutes is not null)
                {
                    world.RecordDispatchState(CaptureDispatchState());
                }
                // Dirty is cleared before the slow save; any failure below sets it again.
                operatingDirty = false;
            }
            var observedCaptured = OperationsSaveSeam?.Captured;
            if (observedCaptured is not null)
            {
                await observedCaptured(captured).ConfigureAwait(false);
            }
            // The world save runs outside `gate`, so other owner work is not blocked during I/O.
            await SaveObservedWorldAsync().ConfigureAwait(false);
            lock (gate)
            {
                // Math.Max keeps savedOperatingRevision from ever moving backwards.
                savedOperatingRevision = Math.Max(
                    savedOperatingRevision,
                    captured);
            }
        }
        catch
        {
            // A failed save marks the state dirty again so the next call retries it, then rethrows
            // to the caller.
            lock (gate)
            {
                operatingDirty = true;
            }
            throw;
        }
        finally
        {
            worldObservation.Release();
        }
    }

    /// <summary>
    /// Interlocked.Read gives an atomic 64-bit read of the busy-wait counter.
    /// </summary>
    internal long DirectTurnoutOwnerBusyWaits =>
        Interlocked.Read(ref directTurnoutOwnerBusyWaits);

    /// <summary>
    /// Both seams are written with Volatile.Write and read with Volatile.Read in the turnout write
    /// path, so a seam set on another thread is seen.
    /// </summary>
    internal void SetDirectTurnoutOwnerBusySeam(Func<bool>? seam) =>
        Volatile.Write(ref directTurnoutOwnerBusySeam, seam);

    internal void SetDirectTurnoutDriverSeam(
        Func<Func<Task<LocoNetPulseDispatch>>, Task<LocoNetPulseDispatch>>? seam) =>
        Volatile.Write(ref directTurnoutDriverSeam, seam);

    internal Func<Guid?, IDisposable>? ControlCompletionSeam { get; set; }
    internal Action? ControlBoardSeam { get; set; }

    /// <summary>
    /// A Monitor lock belongs to the thread that takes it, so a dedicated background thread
    /// acquires `gate`, signals `held`, and blocks until `release` is set.
    /// RunContinuationsAsynchronously keeps the awaiting caller from resuming on that holder thread
    /// while it still holds the lock. The returned GateHold carries the event and the thread.
    /// </summary>
    internal async Task<IDisposable> HoldGateForTestsAsync()
    {
        var held = new TaskCompletionSource(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var release = new ManualResetEventSlim();
        var holder = new Thread(
            () =>
            {
                lock (gate)
                {
                    held.SetResult();
                    release.Wait();
                }
            })
        {
            IsBackground = true,
            Name = "RenvaTor replay owner-gate holder",
        };
        holder.Start();
        await held.Task.ConfigureAwait(false);
        return new GateHold(release, holder);
    }

    /// <summary>
    /// Reads the hardware's manual-control refusal for the current lease while holding `gate`.
    /// </summary>
    internal string ReadHardwareInsideGateForTests()
    {
        lock (gate)
        {
            return hardware.CaptureManualControlRefusal(lease);
        }
    }

    private HardwareWriteResult WriteDirectTurnoutWhilePolicyCurrent(
        TurnoutIdentity point,
        Guid commandId,
        long ownerGeneration,
        Func<DateTimeOffset> operatingClock,
        Func<HardwareWriteResult> write)
    {
        // A test seam returning true refuses at once with DirectTurnoutOwnerBusy, before the guard
        // is entered.
        if (Volatile.Read(ref directTurnoutOwnerBusySeam)?.Invoke() ?? false)
        {
            return HardwareWriteResult.Refuse(DirectTurnoutOwnerBusy);
        }
        return NativeDirectTurnoutPolicyGuard.Write(
            gate,
            () =>
            {
                // The write is refused as an authority change if control has stopped, is ending or
                // on hold, the generation has moved on, or the dispatch point or command id no
                // longer matches the request. Otherwise DirectTurnoutPolicyRefusal decides, using
                // the caller's clock or the owner clock.
                if (!controlActive ||
                    controlEnding ||
                    controlHold is not null ||
                    controlGeneration != ownerGeneration ||
                    dispatchDirectPoint != point ||
                    dispatchTurnoutCommandId != commandId)
                {
                    return "native_physical_authority_changed";
                }
                return DirectTurnoutPolicyRefusal(
                    point,
                    PhonePoweredTurnout,
                    operatingClock?.Invoke() ?? OwnerNow());
            },
            write);
    }

    internal (
        RuntimeContracts.CrewPaperworkDocument? Document,
        string? Reason) CapturePaperwork(
            RuntimeContracts.CrewPaperworkExportRequest request)
    {
        try
        {
            lock (gate)
            {
                // A released owner reports a session change, not a scope mismatch.
                if (released)
                {
                    return (null, "paperwork_session_changed");
                }
                var startup = request.Startup;
                // The request, its startup block and the owner's input must all agree with Scope
                // and this runtime SessionId; any single difference rejects the export.
                if (startup is null ||
                    request.OrganizationId != Scope.OrganizationId ||
                    request.MountId != Scope.MountId ||
                    request.LayoutId != Scope.LayoutId ||
                    startup.MountId != Scope.MountId ||
                    startup.LayoutId != Scope.LayoutId ||
                    startup.ExpectedRuntimeId != Scope.RuntimeId ||
                    startup.ExpectedCatalogRevision != Scope.CatalogRevision ||
                    startup.ExpectedDefinitionRevision != Scope.DefinitionRevision ||
                    startup.ExpectedSessionId != SessionId ||
                    input.OrganizationId != Scope.OrganizationId ||
                    input.MountId != Scope.MountId ||
                    input.Definition.LayoutId != Scope.LayoutId ||
                    input.DefinitionRevision != Scope.DefinitionRevision)
                {
                    return (null, "paperwork_scope_changed");
                }
                // Operations are loaded before the session id is read, so the check below sees
                // current state.
                LoadPhysicalOperations();
                // An empty Guid is treated the same as no operating session.
                if (operatingSessionId is not { } activeOperatingSessionId ||
                    activeOperatingSessionId == Guid.Empty)
                {
                    return (null, "paperwork_session_changed");
                }
                if (request.SessionId != activeOperatingSessionId)
                {
                    return (
                        null,
                        "paperwork_session_changed");
                }
                if (!physicalJobs.TryGetValue(
                    request.EngineerJobId,
                    out var job))
                {
                    return (
                        null,
                        "paperwork_job_unknown");
                }
                // The engineer snapshot converts its leg to the Run page's count. For example,
                // LegIndex 0 of LegCount 3 becomes 1, and a LegIndex of 3 stays 3 because of the
                // Math.Min clamp.
                var engineer = PhysicalJobSnapshot(job);
                // The packet's leg is counted as the Run page counts it: the current leg from 1.
                engineer = engineer with { LegIndex = Math.Min(engineer.LegIndex + 1, engineer.LegCount) };
                // Conductor and yardmaster are matched by engineer job id and may each be null.
                var conductor = physicalConductors.Capture()
                    .FirstOrDefault(row => row.EngineerJobId == engineer.JobId);
                var yardmaster = CapturePhysicalYardmasters(Guid.Empty)
                    .FirstOrDefault(row => row.EngineerJobId == engineer.JobId);
                var equipment = NativePhysicalOperatingEquipment.Capture(
                    input.Definition,
                    world.Capture(),
                    engineer.TrainId);
                // If the train's consist cannot be resolved from the world, or comes back empty,
                // no packet is produced.
                if (equipment.Reason is not null || equipment.Equipment.IsDefaultOrEmpty)
                {
                    return (
                        null,
                        "paperwork_consist_unresolved");
                }
                var catalog = RelevantCatalog(
                    input.Definition,
                    equipment.Equipment,
                    conductor,
                    yardmaster);
                // Each export gets a new document id and the current UTC time, and the schema
                // number is 1.
                var document = new RuntimeContracts.CrewPaperworkDocument(
                    1,
                    Guid.NewGuid(),
                    OwnerNow().UtcDateTime,
                    "physical",
                    Scope.OrganizationId,
                    Scope.MountId,
                    Scope.LayoutId,
                    Name(input.Definition.Name),
                    SessionId,
                    activeOperatingSessionId,
                    Scope.DefinitionRevision,
                    operatingRevision,
                    ProjectedCompletedTick(),
                    RuntimeContracts.CrewPaperworkProtocol.HistoricalStatus(
                        operatingStatus),
                    engineer,
                    conductor,
                    yardmaster,
                    equipment.Equipment,
                    catalog);
                // An oversized document is refused as a whole rather than cut down.
                return RuntimeContracts.CrewPaperworkProtocol.ExceedsDocumentBounds(
                    document)
                    ? (
                        null,
                        "paperwork_capacity")
                    : (document, null);
            }
        }
        catch (InvalidDataException)
        {
            // Only InvalidDataException becomes "paperwork_unavailable"; any other exception
            // reaches the caller.
            return (null, "paperwork_unavailable");
        }
    }

    internal bool MatchesCapturedPaperwork(
        RuntimeContracts.CrewPaperworkDocument document)
    {
        lock (gate)
        {
            // A captured packet still matches only while the owner is not released and its mode,
            // runtime and operating session, organization, mount, layout and definition revision
            // all equal current values.
            return !released &&
                   document.Mode == "physical" &&
                   document.RuntimeSessionId == SessionId &&
                   document.OperatingSessionId == operatingSessionId &&
                   document.OrganizationId == Scope.OrganizationId &&
                   document.MountId == Scope.MountId &&
                   document.LayoutId == Scope.LayoutId &&
                   document.DefinitionRevision == Scope.DefinitionRevision;
        }
    }

    /// <summary>
    /// Collects rolling-stock ids from the actual consist, the conductor's equipment, freight order
    /// cars and ground-work order equipment, and the yardmaster's target, actual, plan and build
    /// blocks. It then returns the roster items with those ids.
    /// </summary>
    private static ImmutableArray<RuntimeContracts.SimulationConductorEquipment>
        RelevantCatalog(
            LayoutRuntimeDefinition definition,
            ImmutableArray<RuntimeContracts.SimulationConductorEquipment> actual,
            RuntimeContracts.SimulationConductorJobObservation? conductor,
            RuntimeContracts.SimulationYardmasterJobObservation? yardmaster)
    {
        // The HashSet collapses ids that occur in several sources into one catalog row.
        var ids = new HashSet<Guid>();
        void Include(
            ImmutableArray<RuntimeContracts.SimulationConductorEquipment> rows)
        {
            // Default arrays are skipped, so absent equipment lists add nothing.
            if (rows.IsDefault)
            {
                return;
            }
            foreach (var equipment in rows)
            {
                ids.Add(equipment.RollingStockId);
            }
        }
        Include(actual);
        if (conductor is not null)
        {
            Include(conductor.Equipment);
            if (conductor.Freight?.Orders is { IsDefault: false } orders)
            {
                foreach (var progress in conductor.Freight.Orders)
                {
                    foreach (var id in progress.Order.CarIds)
                    {
                        ids.Add(id);
                    }
                }
            }
            if (conductor.GroundWork is { } ground)
            {
                if (!ground.Orders.IsDefault)
                {
                    foreach (var progress in conductor.GroundWork.Orders)
                    {
                        Include(progress.Equipment);
                    }
                }
            }
        }
        if (yardmaster is not null)
        {
            Include(yardmaster.TargetEquipment);
            Include(yardmaster.ActualEquipment);
            foreach (var id in yardmaster.Plan.CarIds)
            {
                ids.Add(id);
            }
            if (yardmaster.Plan.Build is not null &&
                !yardmaster.Plan.Build.Blocks.IsDefault)
            {
                foreach (var block in yardmaster.Plan.Build.Blocks)
                {
                    foreach (var id in block.CarIds)
                    {
                        ids.Add(id);
                    }
                }
            }
        }
        // Output follows roster order; ids missing from the roster are dropped, and the last
        // equipment field is always null.
        return
        [
            .. definition.Roster.Inventory
                .Where(item => ids.Contains(item.Id))
                .Select(item => new RuntimeContracts.SimulationConductorEquipment(
                    item.Id,
                    item.Name,
                    item.RoadName,
                    item.RoadNumber,
                    item.RollingStockType,
                    item.IsLocomotive,
                    null))
        ];
    }
}
