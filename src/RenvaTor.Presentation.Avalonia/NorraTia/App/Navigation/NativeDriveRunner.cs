/*
 * Keeps the home Run/Stop drive state in memory and drives a layout start or stop across a
 * simulation client, an account client that may also expose physical control, dispatch and saved
 * hardware connections, a drive starter and a hardware connection runtime. StartAsync and
 * ConnectAsync both end in RunAsync, which finds the saved station, may open its link, calls the
 * starter and publishes the outcome. StopAsync goes through StopCoreAsync to stop and end the
 * owned simulation session and to end matching physical control. A semaphore runs these operations
 * one at a time, while a separate lock guards the fields the property getters read. Each change
 * goes through Publish, which raises Changed after leaving the lock.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// Process-local state for the Conductor-first Run/Stop home command.
/// RAM only — no sidecar, no cache, no mount/file/connection save.
/// </summary>
public sealed class NativeDriveRunner : IDriveRunner
{
    /// <summary>How long Run waits for the selected hardware link to report live before the backend call.</summary>
    public static readonly TimeSpan DefaultConnectWait = TimeSpan.FromSeconds(8);

    /// <summary>
    /// Interval between observations while OpenAsync waits for a link; with the default 8 second
    /// wait that allows about 32 polls.
    /// </summary>
    private static readonly TimeSpan ConnectPoll = TimeSpan.FromMilliseconds(250);

    private readonly ISimulationSessionClient simulation;
    private readonly IUserAccountClient account;
    private readonly NativeCtcDriveStarter starter;
    private readonly IHardwareConnectionRuntime connections;
    private readonly TimeSpan connectWait;
    /// <summary>
    /// Optional; when its IsHome is true, a session the starter reports as found is adopted as
    /// owned instead of being shown as a session this runner is inside.
    /// </summary>
    private readonly ILayoutOperatingStyleContext? style;

    /// <summary>
    /// These fields are read and written only under gate; most are written only by Publish, while
    /// simulationOnly and owned are also set directly in RunAsync and StopAsync.
    /// </summary>
    private DriveRunState state = DriveRunState.NotRunning;
    private CtcDriveKind kind = CtcDriveKind.None;
    private Guid? layoutId;
    private string message = "";
    private bool refused;
    private bool canConnect;
    private CtcDriveNextStep nextStep = CtcDriveNextStep.None;
    private bool simulationOnly;
    private bool stationConnected;
    private string? stationName;
    /// <summary>
    /// Session id this runner started or adopted; StopCoreAsync only stops a simulation session, or
    /// ends physical control, whose session id equals it.
    /// </summary>
    private Guid? owned;
    /// <summary>
    /// A found session that was not adopted; it is exposed through Session and makes the next Stop
    /// leave it running.
    /// </summary>
    private CtcDriveSession? inside;
    /// <summary>
    /// Set only by StopAsync when it leaves a found session alone; any other Publish clears it
    /// because Left defaults to null.
    /// </summary>
    private CtcDriveSession? leftRunning;

    // Run, Connect, Stop and End each re-enter authority. Never interleave them.
    private readonly SemaphoreSlim serial = new(1, 1);
    /// <summary>
    /// Held only briefly and never across an await, whereas serial stays held for a whole Run or
    /// Stop.
    /// </summary>
    private readonly object gate = new();

    public NativeDriveRunner(
        ISimulationSessionClient simulation,
        IUserAccountClient account,
        NativeCtcDriveStarter starter,
        IHardwareConnectionRuntime connections,
        TimeSpan? connectWait = null,
        ILayoutOperatingStyleContext? style = null)
    {
        this.simulation = simulation ?? throw new ArgumentNullException(nameof(simulation));
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        this.starter = starter ?? throw new ArgumentNullException(nameof(starter));
        this.connections = connections ?? throw new ArgumentNullException(nameof(connections));
        // A null wait falls back to DefaultConnectWait.
        this.connectWait = connectWait ?? DefaultConnectWait;
        this.style = style;
    }

    /// <summary>
    /// Raised after each Publish, outside the lock, on whichever thread called Publish.
    /// </summary>
    public event EventHandler? Changed;

    /// <summary>
    /// Each getter locks on its own, so reading two properties in a row can see values from two
    /// different publishes.
    /// </summary>
    public DriveRunState State { get { lock (gate) return state; } }
    public CtcDriveKind Kind { get { lock (gate) return kind; } }
    public Guid? LayoutId { get { lock (gate) return layoutId; } }
    public string Message { get { lock (gate) return message; } }
    public bool Refused { get { lock (gate) return refused; } }
    public CtcDriveNextStep NextStep { get { lock (gate) return nextStep; } }
    public bool CanConnect { get { lock (gate) return canConnect; } }
    public string? StationName { get { lock (gate) return stationName; } }
    public bool SimulationOnly { get { lock (gate) return simulationOnly; } }
    public bool StationConnected { get { lock (gate) return stationConnected; } }
    public CtcDriveSession? Session { get { lock (gate) return inside; } }
    public CtcDriveSession? LeftRunning { get { lock (gate) return leftRunning; } }

    /// <summary>Run: Connect is not a drive request. Only Run or Connect may start from stopped.</summary>
    public Task<CtcDriveStart> StartAsync(Guid layoutId, CancellationToken cancellationToken = default)
        => RunAsync(layoutId, connectFirst: true, cancellationToken);

    /// <summary>Connect may replace communication but never starts, pauses, stops or ends motion. Stop and await first. An empty station still opens through the simulation absent detail.</summary>
    public async Task<CtcDriveStart> ConnectAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // StopAsync takes and releases serial before RunAsync takes it again, so the stop and the
        // run are two separate serialized steps.
        var stop = await StopAsync(cancellationToken).ConfigureAwait(false);
        // A refused stop means no run is attempted; the reason is passed on and the message falls
        // back to the stop-refused copy.
        if (!stop.Stopped)
            return CtcDriveStart.Refused(stop.Reason!, stop.Message ?? DriveCopy.StopRefused(stop.Reason ?? "drive_stop_refused"),
                CtcDriveNextStep.None);
        return await RunAsync(layoutId, connectFirst: true, cancellationToken).ConfigureAwait(false);
    }

    private async Task<CtcDriveStart> RunAsync(Guid layout, bool connectFirst, CancellationToken cancellationToken)
    {
        // Acquired before the try so Release only runs after a successful wait; cancelling here
        // throws without publishing anything.
        await serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Starting clears kind, session, left-running and CanConnect; the station name stays
            // because no name is passed and the state is not Running.
            Publish(DriveRunState.Starting, CtcDriveKind.None, layout, "Starting your layout...", false, CtcDriveNextStep.None, false);
            Saved? station = null;
            bool onlySimulation = false;
            CtcDriveStart result;
            try
            {
                (station, onlySimulation) = await SavedStationAsync(layout, cancellationToken).ConfigureAwait(false);
                // Written before any connect attempt, so SimulationOnly reflects the layout while
                // the start is still in progress.
                lock (gate) simulationOnly = onlySimulation;
                string? connectFailure = null;
                Saved? saved;
                // The link step runs only when connecting first, the layout is not simulation-only
                // and a usable saved station was found.
                if (connectFirst && !onlySimulation && station is not null)
                {
                    saved = station;
                    // A link already live is not reopened; otherwise OpenAsync's text, or null on
                    // success, reaches the starter as connectFailure.
                    if (!await IsLiveAsync(layout, saved.ConnectionId, cancellationToken).ConfigureAwait(false))
                        connectFailure = await OpenAsync(layout, saved.ConnectionId, cancellationToken).ConfigureAwait(false);
                }
                else
                    saved = null;
                result = await starter.StartAsync(layout, connectFailure, cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation publishes a refused NotRunning state and rethrows; the outer
                // finally still releases serial.
                Publish(DriveRunState.NotRunning, CtcDriveKind.None, layout,
                    "Your layout did not finish starting, so RenvaTor cannot say what is running. Choose Run to start it again.",
                    true, CtcDriveNextStep.None, false);
                throw;
            }
            catch (Exception)
            {
                // Any other failure becomes a refused drive_start_uncertain result, so the code
                // below still publishes and returns it.
                result = CtcDriveStart.Refused("drive_start_uncertain",
                    "Your layout did not finish starting, so RenvaTor cannot say what is running. Choose Run to start it again.",
                    CtcDriveNextStep.None);
            }

            bool running = result.Started;
            CtcDriveSession? found = null;
            if (running && result.Session is { } drive)
            {
                lock (gate)
                {
                    // The session is adopted unless it was found, carries an id other than owned,
                    // and the style is not home. Example: Found true, a new id and no style sets
                    // found; the same with IsHome true sets owned; Found false always sets owned.
                    if (!(drive.Found && drive.SessionId != owned && !(style?.IsHome ?? false)))
                        owned = drive.SessionId;
                    else
                        found = drive;
                }
            }
            bool connected = false;
            // After a start that did not run, the station link is checked again only to report
            // StationConnected; errors count as not connected, while cancellation publishes and
            // rethrows.
            if (!running && !onlySimulation && station is not null)
            {
                var saved = station;
                try { connected = await IsLiveAsync(layout, saved.ConnectionId, cancellationToken).ConfigureAwait(false); }
                catch (OperationCanceledException)
                {
                    Publish(DriveRunState.NotRunning, result.Kind, layout, result.Message, true, result.NextStep, false,
                        StationName: station.Word);
                    throw;
                }
                catch (Exception) { connected = false; }
            }
            // ConnectAfter is true only when a simulation drive started fresh while the layout has
            // a saved station and is not simulation-only. A simulation-only layout gets a fixed
            // station label; otherwise the station word, or null, which keeps the old name unless
            // the state is Running.
            Publish(running ? DriveRunState.Running : DriveRunState.NotRunning, result.Kind, layout,
                found is null ? result.Message : DriveCopy.InsideSession(found),
                Refusal: !result.Started, result.NextStep,
                ConnectAfter: running && found is null && result.Kind == CtcDriveKind.Simulation && station is not null && !onlySimulation,
                StationName: onlySimulation ? "Simulated command station" : station?.Word,
                Session: found, StationConnected: connected);
            return result;
        }
        finally
        {
            serial.Release();
        }
    }

    public async Task<DriveStop> StopAsync(CancellationToken cancellationToken = default)
    {
        await serial.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // Read under serial, so no other Run or Stop can change these values until this call
            // ends.
            var (preState, before, layout, outside) = Snapshot();
            // A found session that this runner does not own is never stopped here; Stop only
            // publishes NotRunning with it as LeftRunning and reports a clean stop.
            if (outside is not null)
            {
                Publish(DriveRunState.NotRunning, CtcDriveKind.None, layout, DriveCopy.LeftRunning(outside),false,CtcDriveNextStep.None,false,null,null,outside);
                return DriveStop.Clean;
            }
            // The previous kind is kept while stopping so the display still shows what is being
            // stopped.
            Publish(DriveRunState.Stopping, before, layout, "Stopping your trains...", false, CtcDriveNextStep.None, false);
            DriveStop result;
            try
            {
                result = await StopCoreAsync(cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception)
            {
                // Non-cancellation errors become a not-stopped drive_stop_uncertain result rather
                // than escaping.
                result = new DriveStop(false, "drive_stop_uncertain",
                    DriveCopy.StopRefused("drive_stop_uncertain"));
            }
            // Ownership is cleared only on a confirmed stop; on refusal the state returns to
            // Running, or to NotRunning when the stop interrupted a start, with refused set.
            if (result.Stopped)
            {
                lock (gate) owned = null;
                Publish(DriveRunState.NotRunning, CtcDriveKind.None, layout, result.Message ?? "Not running. Choose Run to start your layout again.", false, CtcDriveNextStep.None, false);
            }
            else
                Publish((preState == DriveRunState.Starting ? DriveRunState.NotRunning : DriveRunState.Running),
                    before, layout,
                    result.Message ?? DriveCopy.StopRefused(result.Reason ?? "drive_stop_refused"),
                    Refusal: true, CtcDriveNextStep.None, false);
            return result;
        }
        finally
        {
            serial.Release();
        }
    }

    private async Task<DriveStop> StopCoreAsync(CancellationToken cancellationToken)
    {
        DriveStop? end = null;
        Guid? ownedBefore;
        // Read once so both the simulation and the physical checks compare against the owner at
        // the moment Stop began.
        lock (gate) ownedBefore = owned;
        var session = await simulation.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false);
        // Only a running, paused or faulted session owned by this runner is stopped and ended; any
        // other session is left untouched.
        if (session.Session is { } drive &&
            drive.Status is "running" or "paused" or "faulted" &&
            drive.SessionId == ownedBefore)
        {
            // The stop reply's success is not checked; only its error message is kept as a
            // fallback reason for a refused end.
            var stop = await simulation.SendSimulationCommandAsync(new(drive.SessionId, "stop"), cancellationToken).ConfigureAwait(false);
            // Stop is one despatch round, not settled. Drain before End.
            await simulation.DrainSimulationAsync(false).ConfigureAwait(false);
            // End is sent regardless of the stop reply, after the drain.
            var ended = await simulation.SendSimulationCommandAsync(new(drive.SessionId, "end"), cancellationToken).ConfigureAwait(false);
            await simulation.DrainSimulationAsync(false).ConfigureAwait(false);
            // Counts as refused only when End failed and the returned session is not shown as
            // ended; Success false with Status ended still counts as ended.
            if (!ended.Success && ended.Session?.Status != "ended")
            {
                var reason = ended.ErrorMessage ?? stop.ErrorMessage ?? "simulation_end_refused";
                end = new DriveStop(false, reason, DriveCopy.StopRefused(reason));
            }
        }
        // The dispatch row is preferred over the control client when building the scope to end.
        var scope = ControlScope();
        // Physical control is ended only when the account supports it and the active scope expects
        // the same session this runner owned.
        if (account is IPhysicalControlClient control && scope is not null && scope.ExpectedSessionId == ownedBefore)
        {
            PhysicalControlResult report;
            try
            {
                report = await control.EndPhysicalControlAsync(new(scope), cancellationToken).ConfigureAwait(false);
            }
            finally
            {
                // The drain runs even when the end call throws, and that exception still
                // propagates.
                await control.DrainPhysicalControlAsync().ConfigureAwait(false);
            }
            // Refused unless the end succeeded or the control is confirmed inactive; a null
            // Control counts as not inactive. On success a simulation refusal wins, then an end
            // report listing unreleased items, then a clean stop.
            if (!report.Success && report.Control?.Active != false)
            {
                string reason = report.ErrorMessage ?? "physical_control_end_refused";
                return new DriveStop(false, reason, DriveCopy.StopRefused(reason));
            }
            // A prior simulation end refusal must stay refused even when the authority snapshot now
            // says inactive because a later End/Cull/Shutdown had another path.
            return end ?? (report.Control?.EndReport is { } closure && !closure.NotReleased.IsDefaultOrEmpty
                ? new DriveStop(true, null, DriveCopy.Ended("Not running. Choose Run to start your layout again.", closure))
                : DriveStop.Clean);
        }
        // Without a matching physical scope, only a simulation refusal can make the stop fail.
        return end ?? DriveStop.Clean;
    }

    /// <summary>
    /// Builds the request from the active dispatch control first, then from the active physical
    /// control; null when neither is active.
    /// </summary>
    private PhysicalStartupRequest? ControlScope()
    {
        if (account is IPhysicalDispatchClient dispatchClient &&
            dispatchClient.CurrentPhysicalDispatch is { Control.Active: true } row)
        {
            return new(row.Control.MountId, row.Control.LayoutId, row.Control.CatalogRevision,
                row.Control.DefinitionRevision, row.Control.RuntimeId, row.Control.SessionId);
        }
        if (account is IPhysicalControlClient controlClient && controlClient.CurrentPhysicalControl is { Active: true } control)
            return new(control.MountId, control.LayoutId, control.CatalogRevision,
                control.DefinitionRevision, control.RuntimeId, control.SessionId);
        return null;
    }

    /// <summary>
    /// Counts trains whose step is above 1 or, in simulation, whose speed is nonzero; step 1 is not
    /// counted. Only a running or paused simulation and an active dispatch contribute, and their
    /// counts are added.
    /// </summary>
    public async Task<int> CountMovingTrainsAsync(CancellationToken cancellationToken = default)
    {
        int moving = 0;
        var session = await simulation.GetSimulationSessionAsync(cancellationToken).ConfigureAwait(false);
        if (session.Session is { } drive && drive.Status is "running" or "paused")
            moving += drive.Trains.Count(row => row.EffectiveStep > 1 || row.RequestedStep > 1 ||
                Math.Abs(row.SpeedMmPerSecond) > 0);
        if (account is IPhysicalDispatchClient dispatchClient && dispatchClient.CurrentPhysicalDispatch is { Control.Active: true } control)
            moving += control.Control.Trains.Count(row => row.AppliedSpeedStep > 1 || row.RequestedSpeedStep > 1);
        return moving;
    }

    private async Task<(Saved? Station, bool SimulationOnly)> SavedStationAsync(Guid layout, CancellationToken cancellationToken)
    {
        // The layout must be the selected one in a successful read with a mount; otherwise there
        // is no station and SimulationOnly is false.
        var files = await account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(false);
        // Expected revisions are exact CAS. Do not resolve a different mount catalog on retry.
        if (!files.Success || files.Files.MountId is not { } mountId || files.Files.SelectedLayoutId != layout ||
            files.Files.Layouts.FirstOrDefault(a => a.LayoutId == layout) is not { } row)
            return (null, false);
        // Without saved hardware connections there is no station, but the layout's simulation-only
        // flag still applies.
        if (account is not IHardwareConnectionsClient saved)
            return (null, row.SimulationOnly);
        ImmutableArray<HardwareConnectionSettings> rows;
        try
        {
            var read = await saved.ReadHardwareConnectionsAsync(new(
                    mountId, layout, files.Files.CatalogRevision, row.DefinitionRevision), cancellationToken)
                .ConfigureAwait(false);
            // A failed read or missing catalog yields an empty list, which later yields no
            // station.
            rows = read?.Success == true && read.Catalog is { } catalog
                ? catalog.Connections
                : ImmutableArray<HardwareConnectionSettings>.Empty;
        }
        finally { await saved.DrainHardwareConnectionsAsync().ConfigureAwait(false); }
        // Keeps enabled drive links with a driver type and a Guid id, primary first, then lowest
        // SortOrder. Example: a primary row with order 5 is picked over a non-primary row with
        // order 1.
        return (rows
            .Where(item => item.IsEnabled
                && !string.IsNullOrWhiteSpace(item.DriverType)
                && !CtcDriveCopy.IsListenerOrFeedback(item.DriverType)
                && Guid.TryParse(item.ConnectionId, out _))
            .OrderByDescending(item => item.IsPrimary)
            .ThenBy(item => item.SortOrder)
            .FirstOrDefault() is { } first
                ? new Saved(Guid.Parse(first.ConnectionId), CtcDriveCopy.DriverWord(first.DriverType))
                : null, row.SimulationOnly);
    }

    private async Task<bool> IsLiveAsync(Guid layout, Guid connectionId, CancellationToken cancellationToken)
    {
        var read = await connections.ObserveAsync(layout, cancellationToken).ConfigureAwait(false);
        // A connection missing from the observation counts as not live.
        return read.Rows.TryGetValue(connectionId, out var row) && row.IsLive;
    }

    /// <returns>null after the runtime reports that selected link live within the wait.</returns>
    private async Task<string?> OpenAsync(Guid layout, Guid connectionId, CancellationToken cancellationToken)
    {
        var connect = await connections.ConnectAsync(layout, connectionId, cancellationToken).ConfigureAwait(false);
        // The fallback chain returns message, then reason, then fixed copy.
        if (!connect.Success)
            return connect.Message ?? connect.Reason ?? "it did not open";
        // A link already live in the connect reply returns at once; otherwise the reply's row,
        // possibly absent, seeds last.
        if (connect.Rows.TryGetValue(connectionId, out var row) && row.IsLive) return null;
        var deadline = DateTimeOffset.UtcNow + connectWait;
        var last = row;
        // An observation missing the row is skipped; a settled row with a detail ends the wait
        // early with that detail, and cancellation ends the delay by throwing.
        while (DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(ConnectPoll, cancellationToken).ConfigureAwait(false);
            var observed = await connections.ObserveAsync(layout, cancellationToken).ConfigureAwait(false);
            if (!observed.Rows.TryGetValue(connectionId, out var state)) continue;
            last = state;
            if (state.IsLive) return null;
            if (!state.IsInFlight && !string.IsNullOrEmpty(state.Detail)) return state.Detail;
        }
        // After the deadline, the last observed detail is used when there is one.
        return last?.Detail ?? "it did not answer within a few seconds";
    }

    private (DriveRunState State, CtcDriveKind Kind, Guid? LayoutId, CtcDriveSession? Session) Snapshot()
    {
        lock (gate) return (state, kind, layoutId, inside);
    }

    /// <summary>
    /// Each call overwrites every field, so optional session and left-running values not passed are
    /// cleared.
    /// </summary>
    private void Publish(DriveRunState next, CtcDriveKind running, Guid? layout, string text, bool Refusal,
        CtcDriveNextStep Next, bool ConnectAfter, string? StationName = null, CtcDriveSession? Session = null,
        CtcDriveSession? Left = null, bool StationConnected = false)
    {
        lock (gate)
        {
            state = next; kind = running; layoutId = layout; message = text; refused = Refusal;
            nextStep = Next; canConnect = ConnectAfter; inside = Session; leftRunning = Left;
            // The station is also shown connected whenever a physical drive is running, whatever
            // the caller passed.
            stationConnected = StationConnected ||
                (next == DriveRunState.Running && running == CtcDriveKind.Physical);
            // A running publish always sets the name, even to null; other publishes keep the old
            // name unless a new one is given.
            if (StationName is not null || next == DriveRunState.Running)
                stationName = StationName;
        }
        Changed?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The chosen saved link: its parsed id and the display word for its driver type.
    /// </summary>
    private sealed record Saved(Guid ConnectionId, string Word);
}
