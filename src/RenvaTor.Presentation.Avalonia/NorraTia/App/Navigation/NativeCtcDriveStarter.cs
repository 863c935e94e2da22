/*
 * Decides how the CTC board drives a layout, and gives the board its track power outlet and model
 * clock. StartAsync first reuses a running or paused simulation, or an active physical dispatch,
 * for the same layout. Otherwise it rereads the organization files. When the observed hardware
 * runtime owns a live command-station bus, it takes the physical path: read or prepare the
 * startup, accept the operational state if that is held, then run a begin loop that retries on
 * revision races. If not, it starts a simulation and places its first train. Most reads and sends
 * on the connections, startup and dispatch clients are wrapped so their drain runs in a finally
 * block. The driveWording flag chosen at construction selects one of two sets of operator wording
 * and, in places, the next step offered.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using RenvaTor.Presentation.Clock;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Navigation;

/// <summary>Starts the CTC board with the layout the operator has open, and reflects the track power outlet.</summary>
public sealed class NativeCtcDriveStarter :
    ICtcDriveStarter
{
    /// <summary>
    /// Source of the current simulation session and its context; both the start path and the model
    /// clock read it.
    /// </summary>
    private ISimulationSessionClient simulation;
    /// <summary>
    /// Capabilities are found by type tests on this one object. The physical dispatch, hardware
    /// runtime, connections, startup and operations interfaces are each checked before use, and a
    /// missing interface turns its feature into a refusal, an empty list or null.
    /// </summary>
    private IUserAccountClient account;
    /// <summary>
    /// May be null; SetTrackPowerAsync then refuses with hardware_runtime_unavailable before
    /// reading anything.
    /// </summary>
    private NativeTrackPowerControl trackPower;
    /// <summary>
    /// Selects the Run-centred wording; with it set, PhysicalRefused points to Hardware Setup for
    /// every code except runtime_internal_fault.
    /// </summary>
    private bool driveWording;

    // How many times the physical dispatch's reported revision may move under a Run before the start is refused
    // rather than tried again.
    private const int MaximumRevisionRaces = 3;

    /// <summary>Create the starter. A runner built without native track power passes <see langword="null"/>, and the
    /// outlet then reports the runtime as unavailable rather than pretending there is nothing to drive.</summary>
    public NativeCtcDriveStarter(ISimulationSessionClient simulation, IUserAccountClient account,
        NativeTrackPowerControl trackPower = null, bool driveWording = false)
    {
        this.simulation = simulation;
        this.account = account;
        this.trackPower = trackPower;
        this.driveWording = driveWording;
    }

    /// <inheritdoc />
    public Task<CtcDriveStart> StartAsync(Guid layoutId,
        CancellationToken cancellationToken = default) =>
        StartAsync(layoutId, connectFailure: null, cancellationToken);

    /// <inheritdoc />
    public async Task<CtcDriveStart> StartAsync(Guid layoutId, string connectFailure,
        CancellationToken cancellationToken = default)
    {
        // The simulation check comes first, so a running or paused simulation for this layout wins
        // even when a physical dispatch is also active.
        SimulationSessionSnapshot running = (await simulation.GetSimulationSessionAsync(cancellationToken)
            .ConfigureAwait(true)).Session;
        // Only running or paused count; any other status, or a session for another layout, falls
        // through to the physical checks. Found: true marks a session that already existed, unlike
        // the Found: false sessions created further down.
        if (running is { Status: "running" or "paused" } && running.LayoutId == layoutId)
        {
            return new CtcDriveStart(true, CtcDriveKind.Simulation, driveWording
                    ? "A simulation of your layout is running."
                    : "A simulation of this layout is already running, so the board shows it.",
                CtcDriveNextStep.None)
            {
                Session = new CtcDriveSession(CtcDriveKind.Simulation, running.SessionId, running.Profile,
                    Found: true)
            };
        }

        // Uses the client's cached dispatch snapshot with no new read; an active control for this
        // layout returns the already-running result at once.
        if (account is IPhysicalDispatchClient { CurrentPhysicalDispatch.Control: { Active: true } current }
            && current.LayoutId == layoutId)
        {
            return PhysicalAlreadyRunning(current.SessionId);
        }

        // The files are reread here so the start acts on the layout that is selected now, not the
        // one the caller had in mind.
        OrganizationFilesResult read = await account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(true);
        // Refused when the read failed, no mount is present, the selection has moved to another
        // layout, or the layout row is gone. The code is the read's error message when there is
        // one, otherwise organization_layout_selection_changed.
        if (!read.Success || read.Files.MountId is not { } mountId
            || read.Files.SelectedLayoutId != layoutId
            || read.Files.Layouts.FirstOrDefault(row => row.LayoutId == layoutId) is not { } selected)
        {
            return CtcDriveStart.Refused(read.ErrorMessage ?? "organization_layout_selection_changed",
                driveWording
                    ? "The open layout changed while starting. Choose Run to start it again."
                    : "The open layout changed while starting. Open the CTC Dispatcher again from the menu.",
                CtcDriveNextStep.None);
        }

        // Simulation-only layouts skip the hardware lookup entirely: no saved connections, no
        // connect failure, and the simulation-only wording.
        if (selected.SimulationOnly)
        {
            return await StartSimulationAsync(
                    layoutId, ImmutableArray<HardwareConnectionSettings>.Empty, null, cancellationToken,
                    simulationOnly: true)
                .ConfigureAwait(true);
        }

        // The scope pins the mount, the layout and both expected revisions; the same scope feeds
        // the connection read, the runtime observation and the physical startup request.
        HardwareRuntimeRequest scope = new(
            mountId, layoutId, read.Files.CatalogRevision, selected.DefinitionRevision);
        // Saved connections are read before the runtime is observed, so they are at hand if the
        // start falls back to simulation.
        ImmutableArray<HardwareConnectionSettings> saved =
            await SavedConnectionsAsync(scope, cancellationToken).ConfigureAwait(true);

        // Stays null when the client cannot observe runtimes or the observation fails, and the
        // start then goes to simulation.
        HardwareRuntimeSnapshot hardware = null;
        if (account is IHardwareRuntimeClient runtimes)
        {
            HardwareRuntimeResult observed = await runtimes.ObserveHardwareRuntimeAsync(scope, cancellationToken)
                .ConfigureAwait(true);
            if (observed.Success)
            {
                hardware = observed.Runtime;
            }
        }

        // One physical target, never one per driver. The live command-station bus is the named connection or
        // nothing.
        if (hardware is { OwnsConnections: true }
            && hardware.Connections.Select(row => new HardwareRuntimeConnectionChoice(row))
                .FirstOrDefault(row => row.IsLive && row.IsCommandStationBus)
                is { } station)
        {
            // Only the connection's source record is passed on; the physical path takes its driver
            // type for the wording.
            return await StartPhysicalAsync(scope, hardware, station.Source, cancellationToken).ConfigureAwait(true);
        }

        // Reached when no owned runtime has a live command-station bus; connectFailure is passed
        // through for the Run wording.
        return await StartSimulationAsync(layoutId, saved, connectFailure, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Read the saved connections the operator declared that name a driver and are enabled, for whichever
    /// driver starts next.</summary>
    private async Task<ImmutableArray<HardwareConnectionSettings>> SavedConnectionsAsync(
        HardwareRuntimeRequest scope, CancellationToken cancellationToken)
    {
        // A client without the connections capability yields an empty list, which leaves the
        // simulation wording without a driver.
        if (account is not IHardwareConnectionsClient connections)
        {
            return ImmutableArray<HardwareConnectionSettings>.Empty;
        }

        // The drain is in finally so it runs even when the read throws or is cancelled.
        try
        {
            HardwareConnectionsResult read = await connections.ReadHardwareConnectionsAsync(
                    new ReadHardwareConnectionsRequest(
                        scope.MountId, scope.LayoutId, scope.ExpectedCatalogRevision,
                        scope.ExpectedDefinitionRevision),
                    cancellationToken)
                .ConfigureAwait(true);

            // Example: of three saved rows, one with a blank DriverType and one disabled, only the
            // third is returned. A failed read or a missing catalog gives an empty list rather
            // than an error.
            return read is { Success: true, Catalog: { } catalog }
                ? [.. catalog.Connections.Where(row => !string.IsNullOrWhiteSpace(row.DriverType) && row.IsEnabled)]
                : ImmutableArray<HardwareConnectionSettings>.Empty;
        }
        finally
        {
            await connections.DrainHardwareConnectionsAsync().ConfigureAwait(true);
        }
    }

    /// <summary>Read the physical startup for the live command-station bus, prepare it when no startup owns the
    /// runtime, accept its operational state when it is held for that, then begin dispatch.</summary>
    private async Task<CtcDriveStart> StartPhysicalAsync(
        HardwareRuntimeRequest scope, HardwareRuntimeSnapshot hardware,
        HardwareRuntimeConnection station, CancellationToken cancellationToken)
    {
        // Both the startup and the dispatch interfaces are required. If either is missing, the
        // start is refused, and driveWording decides the text and whether Hardware Setup or the
        // Run page is offered.
        if (account is not IPhysicalStartupClient startupClient
            || account is not IPhysicalDispatchClient dispatchClient)
        {
            return CtcDriveStart.Refused("physical_dispatch_unavailable",
                driveWording
                    ? "This computer cannot drive the real railroad. Open Hardware Setup to see what the layout needs."
                    : "This computer cannot run physical dispatch. Open the Run page to see what the layout needs.",
                driveWording ? CtcDriveNextStep.OpenHardwareSetup : CtcDriveNextStep.OpenRunPage);
        }

        string driver = CtcDriveCopy.DriverWord(station.DriverType);
        // The startup request adds the observed runtime id to the revision scope, so the startup
        // is read for that exact runtime.
        PhysicalStartupRequest startupScope = new(
            scope.MountId, scope.LayoutId, scope.ExpectedCatalogRevision, scope.ExpectedDefinitionRevision,
            hardware.RuntimeId);

        PhysicalStartupResult read;
        try
        {
            read = await startupClient.ReadPhysicalStartupAsync(startupScope, cancellationToken).ConfigureAwait(true);
        }
        finally
        {
            await startupClient.DrainPhysicalStartupAsync().ConfigureAwait(true);
        }

        // A startup that exists but does not own the runtime counts as no startup at all, so a
        // fresh one is prepared.
        PhysicalStartupSnapshot startup = read.Startup is { OwnsRuntime: true } live ? live : null;
        if (startup is null)
        {
            PhysicalStartupResult prepare;
            try
            {
                prepare = await startupClient.PreparePhysicalStartupAsync(startupScope with { QuickStart = true },
                    cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                await startupClient.DrainPhysicalStartupAsync().ConfigureAwait(true);
            }

            // Success alone is not enough: the prepared startup must also own the runtime. The
            // reason prefers the prepare error, then the startup's reason, then the earlier read's
            // error; PhysicalRefused turns an all-null chain into physical_dispatch_unavailable.
            if (prepare is not { Success: true, Startup.OwnsRuntime: true } prepared)
            {
                return PhysicalRefused(prepare.ErrorMessage ?? prepare.Startup?.Reason ?? read.ErrorMessage, driver);
            }

            startup = prepared.Startup;
        }

        // From here on every request names the startup's session id, so the begin acts on that
        // session and no other.
        PhysicalStartupRequest sessionScope = startupScope with { ExpectedSessionId = startup.SessionId };
        // Only this hold reason is answered here; other hold reasons are not checked, and the
        // start goes on to begin.
        if (startup.HoldReasons.Contains("operational_state_attestation_required"))
        {
            PhysicalStartupResult accepted;
            try
            {
                accepted = await startupClient.AcceptPhysicalStartupStateAsync(sessionScope with { QuickStart = true },
                    cancellationToken).ConfigureAwait(true);
            }
            finally
            {
                await startupClient.DrainPhysicalStartupAsync().ConfigureAwait(true);
            }

            if (!accepted.Success)
            {
                // With no error message, the hold reason itself becomes the refusal code.
                return PhysicalRefused(accepted.ErrorMessage ?? "operational_state_attestation_required", driver);
            }
        }

        return await BeginAsync(dispatchClient, sessionScope, driver, cancellationToken).ConfigureAwait(true);
    }

    /// <summary>Begin against the exact session read above: the runtime's reported revision may move while slow
    /// hardware delivers feedback, and only that case is repeated. Refusals are spelled out, so nothing
    /// forwards a raw error code unread.</summary>
    private async Task<CtcDriveStart> BeginAsync(IPhysicalDispatchClient dispatchClient,
        PhysicalStartupRequest scope, string driver, CancellationToken cancellationToken)
    {
        // The loop has no exit test of its own: each pass returns unless begin failed with a
        // revision race and the count allows another try. With MaximumRevisionRaces at 3, races on
        // passes 0, 1 and 2 retry and a race on pass 3 is refused, so begin is sent at most four
        // times.
        for (int revisionRaces = 0; ; revisionRaces++)
        {
            PhysicalDispatchResult board;
            try
            {
                // Each pass rereads the dispatch to get its current revision, which the begin
                // request then carries.
                board = await dispatchClient
                    .ReadPhysicalDispatchAsync(new PhysicalDispatchRequest(scope), cancellationToken)
                    .ConfigureAwait(true);
            }
            finally
            {
                await dispatchClient.DrainPhysicalDispatchAsync().ConfigureAwait(true);
            }

            // A failed read is refused at once and never retried, whatever its error says.
            if (board is not { Success: true, Dispatch: { } dispatch })
            {
                return PhysicalRefused(board.ErrorMessage, driver);
            }

            // Another begin may have won the race; an active control is reported as already
            // running rather than begun twice.
            if (dispatch.Control.Active)
            {
                return PhysicalAlreadyRunning(dispatch.Control.SessionId);
            }

            PhysicalDispatchResult begun;
            try
            {
                begun = await dispatchClient.SendPhysicalDispatchAsync(
                        "/api/v1/organization-files/physical-dispatch/begin", new PhysicalDispatchRequest(
                            scope with { QuickStart = true }, dispatch.Revision),
                        cancellationToken)
                    .ConfigureAwait(true);
            }
            finally
            {
                await dispatchClient.DrainPhysicalDispatchAsync().ConfigureAwait(true);
            }

            // Track power is read after the begin, so the wording reflects the bus at that moment.
            // The power may be null, and then power?.On is null too.
            if (begun.Success)
            {
                CtcTrackPower power = await ReadTrackPowerAsync(scope.LayoutId, cancellationToken).ConfigureAwait(true);
                // Prefers the session id from the begin reply and falls back to the one read
                // before the begin.
                Guid sessionId = begun.Dispatch?.Control.SessionId ?? dispatch.Control.SessionId;
                return new CtcDriveStart(true, CtcDriveKind.Physical,
                    driveWording
                        ? DriveCopy.Physical(driver, power?.On, Reports(power), begun.QuickStart)
                        : CtcDriveCopy.Physical(driver, power?.On, Reports(power), begun.QuickStart),
                    CtcDriveNextStep.None)
                {
                    // Found: false marks a session that this call has just begun.
                    Session = new CtcDriveSession(
                        CtcDriveKind.Physical, sessionId, PhysicalProfile(sessionId), Found: false)
                };
            }

            // Only these two codes count as a race; any other failure ends the loop at once.
            bool raced = begun.ErrorMessage is "physical_dispatch_revision_changed" or "physical_dispatch_changed";
            if (!raced || revisionRaces >= MaximumRevisionRaces)
            {
                return PhysicalRefused(begun.ErrorMessage, driver);
            }
        }
    }

    /// <summary>
    /// Success result for a dispatch that is already active, whether found in the cached snapshot
    /// or on the reread before begin.
    /// </summary>
    private CtcDriveStart PhysicalAlreadyRunning(Guid sessionId)
    {
        return new CtcDriveStart(true, CtcDriveKind.Physical,
            driveWording
                    ? "You are driving the real railroad."
                    : "Physical dispatch is already running on this layout, so the board shows the real railroad.",
                CtcDriveNextStep.None)
        {
            Session = new CtcDriveSession(
                CtcDriveKind.Physical, sessionId, PhysicalProfile(sessionId), Found: true)
        };
    }

    /// <summary>
    /// Returns a profile only when the client's operations snapshot has not ended and belongs to
    /// the same session. Otherwise it returns null, so another session's snapshot never supplies
    /// the profile.
    /// </summary>
    private string PhysicalProfile(Guid sessionId)
    {
        return account is IPhysicalOperationsClient operations
            && operations.CurrentPhysicalOperations is { Status: not "ended" } snapshot
            && snapshot.Control.SessionId == sessionId
            ? SimulationOperationsProtocol.KnownProfile(snapshot.Profile)
            : null;
    }

    /// <summary>The layout's live command-station bus and what it last reported, or
    /// <see langword="null"/> when there is no such connection or the account client holds no hardware
    /// runtime for the layout.</summary>
    public async Task<CtcTrackPower> ReadTrackPowerAsync(Guid layoutId,
        CancellationToken cancellationToken = default)
    {
        // The cached runtime supplies the scope for the fresh read. It must own connections and
        // belong to the requested layout, or no outlet is offered.
        if (account is not IHardwareRuntimeClient { CurrentHardwareRuntime: { OwnsConnections: true } held } runtimes
            || held.LayoutId != layoutId)
        {
            return null;
        }

        // Read what the runtime is doing now; the last ownership snapshot is the fallback when the read fails.
        HardwareRuntimeResult observed = await runtimes.ObserveHardwareRuntimeAsync(
                new HardwareRuntimeRequest(
                    held.MountId, held.LayoutId,
                    held.CatalogRevision, held.DefinitionRevision),
                cancellationToken)
            .ConfigureAwait(true);

        // The fresh snapshot is used only when the read succeeded, it still owns connections and
        // it is for this layout; otherwise the cached one stands.
        HardwareRuntimeSnapshot runtime = observed is { Success: true, Runtime: { OwnsConnections: true } live }
                                          && live.LayoutId == layoutId
            ? live
            : held;

        // The target is the operator's connection, by id, never the driver type inside its settings JSON.
        HardwareRuntimeConnectionChoice station = runtime.Connections
            .Select(row => new HardwareRuntimeConnectionChoice(row))
            .FirstOrDefault(row => row.IsLive && row.IsCommandStationBus);
        // The reported power state is preferred; when the bus has not reported, the commanded
        // state is shown instead, and both may be null.
        return station is null
            ? null
            : new CtcTrackPower(station.ConnectionId, station.TrackPowerLabel,
                station.Source.TrackPowerOn ?? station.Source.TrackPowerCommandedOn);
    }

    /// <summary>Send the outlet's decision to the runtime that owns the bus. The operator's click is the authority;
    /// nothing automatic has done this.</summary>
    public async Task<CtcTrackPowerChange> SetTrackPowerAsync(Guid layoutId, bool on,
        CancellationToken cancellationToken = default)
    {
        if (trackPower is null)
        {
            return new CtcTrackPowerChange(false,
                NativeTrackPowerControl.Describe("hardware_runtime_unavailable"));
        }

        // The target connection is resolved again on every change, so the command goes to the bus
        // that is live now.
        CtcTrackPower power = await ReadTrackPowerAsync(layoutId, cancellationToken).ConfigureAwait(true);
        if (power is null)
        {
            return new CtcTrackPowerChange(false,
                NativeTrackPowerControl.Describe("hardware_track_power_connection_unavailable"));
        }

        TrackPowerCommandResult result =
            await trackPower.SetPowerAsync(power.ConnectionId, on, cancellationToken).ConfigureAwait(true);
        // Dispatched succeeds with an empty message, and Pending succeeds with an
        // unconfirmed-power message. Any other outcome fails with a message built from the result.
        return result.Outcome switch
        {
            TrackPowerDispatchOutcome.Dispatched => new CtcTrackPowerChange(true, ""),
            TrackPowerDispatchOutcome.Pending => new CtcTrackPowerChange(true, CtcDriveCopy.PowerUnconfirmed(on)),
            _ => new CtcTrackPowerChange(false, NativeTrackPowerControl.Describe(result)),
        };
    }

    /// <summary>The running clock and which slot is running it: the whole-model simulation first, or the layout
    /// physical dispatch when that is what is running. <see langword="null"/> when neither is running for
    /// <paramref name="layoutId"/>, or when no clock section is recorded.</summary>
    public async Task<CtcModelClock> ReadModelClockAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        SimulationSessionSnapshot running = (await simulation.GetSimulationSessionAsync(cancellationToken)
            .ConfigureAwait(true)).Session;
        // The simulation is checked first, matching StartAsync. A running simulation without a
        // clock section falls through to the physical check rather than returning null.
        if (running is { Status: "running" or "paused", Clock: { } clock } && running.LayoutId == layoutId)
        {
            return new CtcModelClock(layoutId, running.SessionId, Physical: false, clock);
        }

        // The cached dispatch must have both an active control and a clock section, and the
        // control must be for this layout.
        if (account is IPhysicalDispatchClient { CurrentPhysicalDispatch.Control: { Active: true } active,
                CurrentPhysicalDispatch.Clock: { } physicalClock }
            && active.LayoutId == layoutId)
        {
            return new CtcModelClock(layoutId, active.SessionId, Physical: true, physicalClock);
        }

        return null;
    }

    /// <summary>Send one clock command to whichever runtime owns the basis process, and read back what it declared.
    /// The operator's click is the only authority: an open board submits nothing on its own.</summary>
    public async Task<CtcModelClockChange> CommandModelClockAsync(CtcModelClock basis, string action,
        DateTimeOffset? time, float? ratio, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(basis);
        // The command carries the session id and clock revision held in basis, tying it to the
        // clock state the board last read.
        SimulationClockCommand request = new(basis.SessionId, basis.Clock.Revision, action, time, ratio);

        if (!basis.Physical)
        {
            SimulationSessionResult sent = await simulation.SendSimulationClockAsync(request, cancellationToken)
                .ConfigureAwait(true);
            return sent.Success
                ? new CtcModelClockChange(true, "")
                : new CtcModelClockChange(false, ModelClockText.Refusal(sent.ErrorMessage));
        }

        // The request's scope comes from the control of the physical dispatch this client holds; without one for
        // the same session there is no clock to command.
        if (account is not IPhysicalStartupClient startupClient
            || account is not IPhysicalDispatchClient { CurrentPhysicalDispatch.Control: { } control }
            || control.SessionId != basis.SessionId)
        {
            // Refused when either interface is missing, the client holds no control, or the held
            // control belongs to a different session than basis.
            return new CtcModelClockChange(false, ModelClockText.Refusal("model_clock_unavailable"));
        }

        PhysicalStartupResult sentPhysical;
        try
        {
            // The scope is rebuilt from the held control, including its runtime and session ids,
            // and the clock command rides on that scope.
            sentPhysical = await startupClient.SendPhysicalClockAsync(
                    new PhysicalStartupRequest(
                        control.MountId, control.LayoutId, control.CatalogRevision, control.DefinitionRevision,
                        control.RuntimeId, control.SessionId) with
                    {
                        ClockCommand = request,
                    },
                    cancellationToken)
                .ConfigureAwait(true);
        }
        finally
        {
            await startupClient.DrainPhysicalStartupAsync().ConfigureAwait(true);
        }

        // Once the command landed, read the physical snapshot back so what the runtime holds is republished.
        // The read's own result is not inspected here.
        if (sentPhysical.Success && account is IPhysicalDispatchClient dispatch)
        {
            await dispatch.ObservePhysicalDispatchAsync(
                    new PhysicalDispatchRequest(new PhysicalStartupRequest(
                        control.MountId, control.LayoutId, control.CatalogRevision, control.DefinitionRevision,
                        control.RuntimeId, control.SessionId)),
                    cancellationToken)
                .ConfigureAwait(true);
        }

        // The failure text is built from the error message, falling back to the startup's reason;
        // ModelClockText.Refusal receives null when both are missing.
        return sentPhysical.Success
            ? new CtcModelClockChange(true, "")
            : new CtcModelClockChange(false,
                ModelClockText.Refusal(sentPhysical.ErrorMessage ?? sentPhysical.Startup?.Reason));
    }

    /// <summary>
    /// Looks up the outlet's connection in the cached runtime. When the client, the runtime or the
    /// connection is missing, or ReportsTrackPower is null, the bus is taken to report power.
    /// </summary>
    private bool Reports(CtcTrackPower power)
    {
        bool? reports = (account as IHardwareRuntimeClient)?.CurrentHardwareRuntime?.Connections
            .FirstOrDefault(row => row.ConnectionId == power?.ConnectionId)?.ReportsTrackPower;
        return reports ?? true;
    }

    /// <summary>
    /// runtime_internal_fault never offers a next step. Otherwise driveWording, or one of three
    /// hardware codes, leads to Hardware Setup, and the rest lead to the Run page. Example without
    /// driveWording: hardware_connection_not_live gives OpenHardwareSetup, while
    /// physical_dispatch_unavailable gives OpenRunPage.
    /// </summary>
    private CtcDriveStart PhysicalRefused(string reason, string driver)
    {
        string code = reason ?? "physical_dispatch_unavailable";
        CtcDriveNextStep next = code == "runtime_internal_fault"
            ? CtcDriveNextStep.None
            : (driveWording
               || string.Equals(code, "hardware_runtime_changed", StringComparison.Ordinal)
               || string.Equals(code, "hardware_connection_not_live", StringComparison.Ordinal)
               || string.Equals(code, "hardware_runtime_unavailable", StringComparison.Ordinal)
                ? CtcDriveNextStep.OpenHardwareSetup
                : CtcDriveNextStep.OpenRunPage);
        return CtcDriveStart.Refused(
            code,
            CtcDriveCopy.PhysicalRefused(code, driver), next);
    }

    private async Task<CtcDriveStart> StartSimulationAsync(Guid layoutId,
        ImmutableArray<HardwareConnectionSettings> saved, string connectFailure,
        CancellationToken cancellationToken, bool simulationOnly = false)
    {
        // The context must already be loaded for this exact layout, because the start request is
        // built from it; otherwise the start is refused without contacting the simulation.
        NativeSimulationContext context = simulation.SimulationContext;
        if (context is null || context.LayoutId != layoutId)
        {
            return driveWording
                ? CtcDriveStart.Refused("simulation_context_unavailable",
                    "Your layout is still opening. Choose Run in a moment to start it.", CtcDriveNextStep.None)
                : CtcDriveStart.Refused("simulation_context_unavailable",
                    "The simulation is not ready for this layout yet. Open Start Session from the menu to start one.",
                    CtcDriveNextStep.OpenSimulation);
        }

        // Every simulation started here uses the Arcade profile.
        SimulationSessionResult started = await simulation.StartSimulationSessionAsync(
                new StartSimulationSessionRequest(
                    context.OrganizationId, context.MountId, context.LayoutId, context.DefinitionRevision)
                {
                    Profile = "Arcade",
                },
                cancellationToken)
            .ConfigureAwait(true);
        // The drain follows the start before its result is examined, and again after the train
        // placement below.
        await simulation.DrainSimulationAsync(false).ConfigureAwait(true);
        // Success alone is not enough: the returned session must also be running or paused.
        bool running = started.Success && started.Session is { Status: "running" or "paused" };
        if (!running)
        {
            // The code prefers the start's error, then the session's reason, then the generic
            // simulation_start_failed.
            string code = started.ErrorMessage ?? started.Session?.Reason ?? "simulation_start_failed";
            return driveWording
                ? CtcDriveStart.Refused(code, DriveCopy.SimulationRefused(code), CtcDriveNextStep.None)
                : CtcDriveStart.Refused(code, CtcDriveCopy.SimulationRefused(code),
                    CtcDriveNextStep.OpenSimulation);
        }

        // Chooses the driver named in the wording: primary rows first, then by SortOrder, skipping
        // listener or feedback drivers. Example: a primary feedback row and a non-primary command
        // row yield the command row's driver. Null when none remains.
        string driver = saved.OrderByDescending(row => row.IsPrimary).ThenBy(row => row.SortOrder)
            .Select(row => row.DriverType)
            .Where(code => !CtcDriveCopy.IsListenerOrFeedback(code))
            .FirstOrDefault();
        string why = simulationOnly
            ? driveWording
                ? "This layout runs in simulation only. Its command station is simulated, so no hardware is " +
                  "needed and no real trains move."
                : "This layout runs in simulation only. Its command station is simulated, so no hardware is " +
                  "needed and no real trains move."
            : driveWording
                ? DriveCopy.SimulationBecause(driver, connectFailure)
                : CtcDriveCopy.SimulationBecause(driver);
        // The new session gets a first train. The placement reply only shapes the wording, and its
        // report may be null.
        SimulationSessionResult placed = await simulation.SendSimulationCommandAsync(
                new SimulationSessionCommand(started.Session.SessionId, "place-first-train"), cancellationToken)
            .ConfigureAwait(true);
        await simulation.DrainSimulationAsync(false).ConfigureAwait(true);
        SimulationFirstTrainReport placement = placed.Session?.FirstTrain;
        // Excluded trains come from the placement reply when it carries a session, otherwise from
        // the start reply; each becomes a sentence preceded by a space.
        string entered = string.Concat((placed.Session ?? started.Session).ExcludedTrains.Select(
            row => " " + SimulationSessionViewModel.ExcludedSentence(row)));
        // The message joins the reason, the first-train sentence and the excluded-train sentences;
        // the session id and profile come from the start reply.
        return new CtcDriveStart(true, CtcDriveKind.Simulation,
            why + CtcDriveCopy.FirstTrain(placement) + entered, CtcDriveNextStep.None)
        {
            Session = new CtcDriveSession(
                CtcDriveKind.Simulation, started.Session.SessionId, started.Session.Profile,
                Found: false)
        };
    }
}
