/*
 * Keeps the live hardware connections of one layout and routes hardware commands to them.
 * Reconciliation builds a plan from a configuration snapshot, stops entries whose plan changed or
 * vanished, then adds new entries and can start them. Starting opens a transport and publishes a
 * driver or a hosted listener; stopping retires the entry's proof and confirms that the transport
 * was released. An async semaphore serializes reconcile, connect, power inspection, native binding
 * and disposal, while a short lock guards the dictionaries and entry fields. Command paths capture
 * the entry and driver under the lock, call the driver outside it, and recheck that both are still
 * current before trusting the result.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using System.Net.Sockets;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed partial class HardwareConnectionRegistry : IAsyncDisposable
{
    /// <summary>
    /// Serializes the long operations (reconcile, connect or disconnect, power inspection, native
    /// binding, disposal). A semaphore is used because these hold it across awaits, which a lock
    /// statement cannot do.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// Short lock over entries, microNodeOutputs, disposed, the hosted owner fields and every
    /// entry's mutable fields. It is never held across an await, so command paths can read while a
    /// reconcile is in progress.
    /// </summary>
    private readonly object gate = new();
    private readonly Guid layout;
    private readonly SessionAuthority session;
    private readonly SensorFeedbackStore feedback;
    private readonly TimeProvider clock;
    /// <summary>
    /// Opens a transport for an endpoint. The constructor takes any delegate; without one it binds
    /// the factory to the serial ownership store.
    /// </summary>
    private readonly Func<HardwareTransportEndpoint,
        CancellationToken,
        Task<IHardwareTransport>> open;
    /// <summary>
    /// Live entries keyed by planned connection id. They are read and written only under gate, and
    /// other code iterates copies from CurrentEntries.
    /// </summary>
    private Dictionary<Guid, HardwareLiveConnection> entries = [];
    /// <summary>
    /// One relay shared by every driver built here; Start passes it into each driver context.
    /// </summary>
    internal RenvaTor.Runtime.Core.HardwareLearn
        .HardwareLearnObservationRelay Observations
    { get; } = new();
    /// <summary>
    /// Built from the layout, runtime epoch and session. Reconciliation puts it on hold when
    /// interrupted and disposal retires it.
    /// </summary>
    internal HardwareOutputAuthority OutputAuthority { get; }
    /// <summary>
    /// Compares by reference, so only the exact store instance given to the constructor matches,
    /// not an equal one.
    /// </summary>
    internal bool UsesFeedback(SensorFeedbackStore source)
        => ReferenceEquals(source, feedback);
    /// <summary>
    /// At most one micro-node output per sensor input. These live beside the connection entries and
    /// never pass through reconcile or Stop.
    /// </summary>
    private readonly Dictionary<SensorInputKey,
        RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputRuntime>
        microNodeOutputs = [];
    /// <summary>
    /// Set under gate by DisposeAsync. Every capture helper checks it, so no new command can reach
    /// a driver once it is set.
    /// </summary>
    private bool disposed;
    /// <summary>
    /// Owner attached to hosted listeners. Its identity is stored with it so that only the caller
    /// that published it can clear it.
    /// </summary>
    private IWiThrottleHostedOwner? hostedOwner;
    private Guid hostedOwnerIdentity;

    /// <summary>
    /// Needs either an open delegate or a serial ownership store, so that the default opener always
    /// has a store to bind to.
    /// </summary>
    internal HardwareConnectionRegistry(
        Guid layout, Guid epoch,
        SessionAuthority session, SensorFeedbackStore feedback,
        TimeProvider? clock = null,
        Func<HardwareTransportEndpoint, CancellationToken,
            Task<IHardwareTransport>>? open = null,
        HardwareTransportOwnershipStore? serialOwnership = null)
    {
        this.layout = layout;
        this.session = session;
        this.feedback = feedback;
        this.clock = clock ?? TimeProvider.System;
        OutputAuthority = new HardwareOutputAuthority(layout, epoch, session);
        // Both missing throws here. This is what makes the null-forgiving store reference in the
        // default opener below hold.
        if (open is null && serialOwnership is null)
            throw new InvalidDataException("hardware_ownership_store_required");
        this.open = open ?? ((endpoint, token) =>
            HardwareTransportFactory.OpenAsync(serialOwnership!, endpoint,
                token));
    }

    /// <summary>
    /// Reads a consistent view without holding the lock while driver and listener snapshots are
    /// taken. Raw fields are copied under the lock, the public rows are built outside it, and then
    /// it checks under the lock that nothing changed.
    /// </summary>
    internal
        IReadOnlyList<HardwareRegisteredConnection> Snapshot()
    {
        // Up to three attempts. For example, if Stop clears an entry's driver between the copy and
        // the check, the reference comparison fails and the loop tries again. Three changed
        // attempts in a row end in the exception below.
        for (var attempt = 0; attempt < 3; attempt++)
        {
            HardwareRegistryEntrySnapshot[] values;
            // Ordering by plan id gives callers a stable row order across calls.
            lock (gate) values = [.. entries.Values
                .OrderBy(entry => entry.Plan.Id)
                .Select(entry => new HardwareRegistryEntrySnapshot(
                    entry, entry.Plan, entry.Driver, entry.State,
                    entry.Reason, entry.LastRuntime, entry.Listener,
                    entry.LastListener))];
            var publishable = values.Select(entry =>
            {
                // Listener rows prefer the live listener snapshot and fall back to the last one
                // kept by Stop. They carry no driver runtime and no operations mask.
                var wifi = entry.Listener?.Snapshot() ?? entry.LastListener;
                if (wifi is not null)
                    return new HardwareRegisteredConnection(entry.Plan.Id,
                        entry.Plan.Configuration, wifi.Phase.ToString(),
                        entry.Reason ?? wifi.Reason, null) { Listener = wifi };
                var runtime = entry.Driver?.Snapshot();
                // Without a driver, the stored State string is shown instead of a runtime phase.
                var phase = runtime?.Phase.ToString() ?? entry.State;
                // A driver that has a snapshot but is not yet ready is reported as Connecting,
                // whatever phase its runtime reports.
                if (runtime is not null &&
                    (entry.Driver?.ReadinessPending(runtime) ?? false))
                    phase = LocoNetConnectionPhase.Connecting.ToString();
                // Builds a flags mask from every supported operation except None. For example, a
                // driver supporting Turnouts and Locomotives yields Turnouts | Locomotives, and an
                // entry without a driver yields None.
                var operations = HardwareDriverOperation.None;
                var current = entry.Driver;
                if (current is not null)
                    foreach (var operation in Enum.GetValues<
                                 HardwareDriverOperation>())
                        if (operation != HardwareDriverOperation.None &&
                            current.Supports(operation))
                            operations |= operation;
                return new HardwareRegisteredConnection(entry.Plan.Id,
                    entry.Plan.Configuration,
                    phase,
                    entry.Reason ?? runtime?.Reason, runtime) {
                        Operations = operations };
            }).ToArray();
            // The equal length check catches added or removed entries. The per-entry comparisons
            // catch a replaced entry, driver or listener and a changed state, reason or last
            // snapshot.
            lock (gate)
                if (values.Length == entries.Count && values.All(capture =>
                        entries.TryGetValue(capture.Plan.Id, out var current)
                        && ReferenceEquals(current, capture.Entry) &&
                        ReferenceEquals(current.Driver, capture.Driver) &&
                        ReferenceEquals(current.Listener, capture.Listener) &&
                        current.State == capture.State &&
                        current.Reason == capture.Reason &&
                        ReferenceEquals(current.LastRuntime, capture.LastRuntime)
                        && ReferenceEquals(current.LastListener,
                            capture.LastListener)))
                    return Array.AsReadOnly(publishable);
        }
        throw new InvalidDataException(
            "hardware_registry_snapshot_changed");
    }

    /// <summary>
    /// Returns the entry and driver only when the registry is open, the entry exists and holds a
    /// driver. The locomotive path also needs driver support for Locomotives and CanLocoControl;
    /// the turnout path checks only CanTurnoutControl in the configuration.
    /// </summary>
    private (HardwareLiveConnection Entry, IHardwareDriverRuntime Driver)?
        CaptureDriver(Guid connection, bool locomotive = false)
    {
        lock (gate)
            return !disposed && entries.TryGetValue(connection, out var entry) &&
                   entry.Driver is { } driver &&
                   (locomotive
                       ? driver.Supports(HardwareDriverOperation.Locomotives) &&
                         entry.Plan.Configuration.CanLocoControl
                       : entry.Plan.Configuration.CanTurnoutControl)
                ? (entry, driver) : null;
    }

    /// <summary>
    /// The recheck half of the capture, call, recheck pattern. It is true only if the same entry
    /// object still holds the same driver object and the registry is open.
    /// </summary>
    private bool DriverStillCurrent((HardwareLiveConnection Entry,
        IHardwareDriverRuntime Driver) captured)
    {
        lock (gate)
            return !disposed &&
                   entries.TryGetValue(captured.Entry.Plan.Id, out var entry) &&
                   ReferenceEquals(entry, captured.Entry) &&
                   ReferenceEquals(entry.Driver, captured.Driver);
    }

    /// <summary>
    /// The fence is captured from the driver outside the lock and is discarded (null) if the driver
    /// was replaced or stopped meanwhile.
    /// </summary>
    internal LocoNetTurnoutFence? CaptureTurnoutFence(
        Guid connection,
        HardwareCommandFence? admitted = null,
        int? address = null)
    {
        var captured = CaptureDriver(connection);
        if (captured is not { } pair) return null;
        var fence = pair.Driver.CaptureTurnoutFence(admitted, address);
        return DriverStillCurrent(pair) ? fence : null;
    }

    /// <summary>
    /// Answers from the plan alone. It does not check disposed or whether a driver runs, and an
    /// unknown connection gets the default settings.
    /// </summary>
    internal ConnectionTurnoutSettings
        TurnoutSettingsOf(Guid connection)
    {
        lock (gate)
            return entries.TryGetValue(connection, out var entry)
                ? entry.Plan.Endpoint.Turnouts
                : ConnectionTurnoutSettings.Default;
    }

    /// <summary>
    /// Captures and forwards without a recheck afterward. An unavailable connection yields a
    /// completed refusal rather than an exception.
    /// </summary>
    internal Task<LocoNetPulseDispatch> SetTurnoutAsync(
        Guid connection, int address, TurnoutPosition position,
        LocoNetTurnoutFence fence,
        CancellationToken cancellation = default,
        PoweredTurnoutCommand? device = null,
        TurnoutOutputSettings? settings = null)
        => CaptureDriver(connection) is var captured &&
           captured?.Driver is { } driver
            ? driver.SetTurnoutAsync(address, position, fence,
                cancellation, device, settings)
            : Task.FromResult(LocoNetPulseDispatch.Refuse(
                "hardware_turnout_connection_unavailable"));

    /// <summary>
    /// Same capture and forward as SetTurnoutAsync, for extended accessory packets and their
    /// expected feedback readings.
    /// </summary>
    internal Task<LocoNetPulseDispatch> SetExtendedAccessoryAsync(
        Guid connection, int address,
        NmraExtendedAccessory packet,
        IReadOnlyList<(TurnoutFeedbackAddress Address,
            TurnoutPosition Position)> readings,
        LocoNetTurnoutFence fence,
        CancellationToken cancellation = default,
        PoweredTurnoutCommand? device = null)
        => CaptureDriver(connection) is var captured &&
           captured?.Driver is { } driver
            ? driver.SetExtendedAccessoryAsync(address, packet, readings, fence,
                cancellation, device)
            : Task.FromResult(LocoNetPulseDispatch.Refuse(
                "hardware_turnout_connection_unavailable"));

    /// <summary>
    /// Applies the given snapshot with no extra validation and starts connections marked
    /// AutoConnect.
    /// </summary>
    internal Task<HardwareRegistryResult>
        ReconcileAsync(HardwareConfigurationSnapshot configuration,
            CancellationToken cancellation = default)
        => ReconcileCapturedAsync(() => configuration, static () => { },
            cancellation);

    /// <summary>
    /// Like ReconcileAsync, but openAutomatically is false, so entries are added or kept without
    /// being started.
    /// </summary>
    internal Task<HardwareRegistryResult>
        RegisterAsync(HardwareConfigurationSnapshot configuration,
            CancellationToken cancellation = default)
        => ReconcileCapturedAsync(() => configuration, static () => { },
            cancellation, openAutomatically: false);

    internal Task<ManagedHardwarePowerSnapshot>
        InspectPowerAsync(HardwareConfigurationSnapshot configuration,
            CancellationToken cancellation = default)
        => InspectCapturedPowerAsync(() => configuration, cancellation);

    /// <summary>
    /// Reads the hardware configuration from the mounted package definition at call time, inside
    /// the semaphore.
    /// </summary>
    internal Task<ManagedHardwarePowerSnapshot> InspectMountedPowerAsync(
        PackageWorkingStore package, PackageStageJournalStore stages,
        RSA issuer, LocalInstallIdentityStore install,
        TimeProvider? packageClock = null,
        CancellationToken cancellation = default)
        => InspectCapturedPowerAsync(() => package.ReadRuntimeDefinition(
                layout, stages, issuer, install, packageClock)
            .Definition.HardwareConfiguration, cancellation);

    /// <summary>
    /// Runs under the semaphore so that a reconcile cannot change entries while power is assessed.
    /// The assessment is still built when the registry is closed or capture fails, with a null
    /// configuration and an error text.
    /// </summary>
    private async Task<ManagedHardwarePowerSnapshot> InspectCapturedPowerAsync(
        Func<HardwareConfigurationSnapshot> capture,
        CancellationToken cancellation)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            HardwareConfigurationSnapshot? configuration = null;
            var error = disposed ? "hardware_registry_closed" : null;
            if (error is null)
            {
                // Only the listed exception kinds become an error; anything else propagates. An
                // InvalidDataException keeps its message as the code, and the other kinds map to a
                // generic code.
                try { configuration = capture(); }
                catch (Exception exception) when (exception is IOException or
                    InvalidDataException or ObjectDisposedException or
                    CryptographicException or UnauthorizedAccessException or
                    SqliteException
                    or System.Text.Json.JsonException)
                {
                    error = exception is InvalidDataException
                        ? exception.Message
                        : "hardware_configuration_unavailable";
                }
            }
            return ManagedHardwarePowerAssessment.Capture(
                layout, configuration, Snapshot(), error);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Reads the definition twice. The first read records the configuration hash, and the validate
    /// callback rereads it and compares. Because validation runs before the plan is applied and
    /// after each connection, a package change during reconcile throws and interrupts it.
    /// </summary>
    internal Task<HardwareRegistryResult>
        ReconcileMountedAsync(PackageWorkingStore package,
            PackageStageJournalStore stages, RSA issuer,
            LocalInstallIdentityStore install,
            TimeProvider? packageClock = null,
            CancellationToken cancellation = default)
    {
        // Written by the capture lambda and read by the validate lambda, which always runs later
        // within the same call.
        string? expected = null;
        return ReconcileCapturedAsync(() =>
        {
            var configuration = package.ReadRuntimeDefinition(
                layout, stages, issuer, install, packageClock)
                .Definition.HardwareConfiguration;
            expected = configuration.Sha256;
            return configuration;
        }, () =>
        {
            var configuration = package.ReadRuntimeDefinition(
                layout, stages, issuer, install, packageClock)
                .Definition.HardwareConfiguration;
            if (configuration.Sha256 != expected)
                throw new InvalidDataException(
                    "hardware_mounted_configuration_changed");
        }, cancellation);
    }

    /// <summary>
    /// Order matters: semaphore, closed check, setup token, plan build, then apply. The setup token
    /// is disposed at method end, so it covers the whole apply.
    /// </summary>
    private async Task<HardwareRegistryResult>
        ReconcileCapturedAsync(
            Func<HardwareConfigurationSnapshot> capture,
            Action validate,
            CancellationToken cancellation,
            bool openAutomatically = true)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (disposed)
                return Result("hardware_registry_closed", []);
            using var setup =
                session.TryBeginHardwareSetup();
            // A refused setup token means another hardware operation or setup holds the session,
            // and nothing is changed.
            if (setup is null) return Result(
                "hardware_operation_or_setup_active", []);
            HardwareConnectionPlan plan;
            try
            {
                plan = HardwareConnectionPlan
                    .Build(capture(), layout);
            }
            catch (Exception error) when (error is IOException or
                InvalidDataException or ObjectDisposedException or
                CryptographicException or UnauthorizedAccessException or
                SqliteException
                or System.Text.Json.JsonException)
            {
                return Result(error is InvalidDataException
                        ? error.Message
                        : "hardware_configuration_unavailable",
                    []);
            }
            return await ReconcilePlanAsync(plan, validate,
                    cancellation,
                    openAutomatically: openAutomatically)
                .ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Two passes. The first releases entries whose plan is gone or changed, and the second adds or
    /// keeps the desired ones. Issues collect per connection, and any issue makes the overall
    /// result fail without aborting other connections.
    /// </summary>
    private async Task<HardwareRegistryResult> ReconcilePlanAsync(
        HardwareConnectionPlan plan, Action validate,
        CancellationToken cancellation,
        bool retainOnFailure = false,
        bool openAutomatically = true)
    {
        try
        {
            // Validation runs first, so a configuration that changed since capture stops the
            // reconcile before anything is released.
            validate();
            var issues = plan.Issues.ToList();
            var desired = plan.Connections.ToDictionary(c => c.Id);
            // Plans are compared by value. For example, a connection whose port changed has an
            // unequal plan and is stopped here, then re-added as a fresh entry in the second pass.
            foreach (var old in CurrentEntries())
                if (!desired.TryGetValue(old.Plan.Id, out var next) ||
                    next != old.Plan)
                {
                    // Only a confirmed release removes the entry. An unconfirmed one stays so that
                    // a later Stop can retry, and because its plan differs it is reported again in
                    // the second pass.
                    if (await Stop(old).ConfigureAwait(false))
                    {
                        // A stop that released the transport but left pulse outputs without their
                        // off command is still removed, but it is reported.
                        if (old.LastRuntime?.FailedPulseOffs > 0)
                            issues.Add(new(-1, old.Plan.Id.ToString("D"),
                                "hardware_pulse_off_failed"));
                        lock (gate) entries.Remove(old.Plan.Id);
                    }
                    else
                        issues.Add(new(-1, old.Plan.Id.ToString("D"),
                            "hardware_connection_release_unconfirmed"));
                }

            foreach (var requested in plan.Connections)
            {
                cancellation.ThrowIfCancellationRequested();
                // Protocols missing from the driver table are skipped with an issue, and no entry
                // is created for them.
                if (HardwareDriverRuntimes.Find(
                        requested.Endpoint.Protocol) is null)
                { issues.Add(new(-1, requested.Id.ToString("D"),
                        "hardware_driver_not_implemented")); continue; }
                HardwareLiveConnection old;
                lock (gate)
                {
                    // Two different ids may not share one physical transport. An entry left behind
                    // by an unconfirmed release still counts as an owner here.
                    if (entries.Values.Any(entry =>
                            entry.Plan.Id != requested.Id &&
                            entry.Plan.Endpoint.SamePhysicalTransport(
                                requested.Endpoint)))
                    { issues.Add(new(-1, requested.Id.ToString("D"),
                            "hardware_transport_owned"));
                        continue; }
                    if (entries.TryGetValue(requested.Id,
                            out var existing))
                    {
                        // The id already exists with a different plan only when the first pass
                        // could not release it.
                        if (existing.Plan != requested)
                        {
                            issues.Add(new(-1,
                                requested.Id.ToString("D"),
                                "hardware_connection_release_unconfirmed"));
                            continue;
                        }
                        old = existing;
                    }
                    else
                    {
                        // The new entry is added before Start, because Start publishes a driver
                        // only if this exact entry is still in the dictionary.
                        old = new(requested);
                        entries.Add(requested.Id, old);
                    }
                }
                // Start runs only when automatic opening is requested and the connection's
                // configuration asks for it. A failed start reports the entry's reason when one is
                // set.
                if (openAutomatically && requested.Configuration.AutoConnect &&
                    !await Start(old, cancellation).ConfigureAwait(false))
                    issues.Add(new(-1, requested.Id.ToString("D"),
                        old.Reason ?? "hardware_connection_failed"));
                validate();
            }
            // Success is reported only with no issues at all, including issues carried over from
            // the plan itself.
            return Result(issues.Count == 0
                ? null : "hardware_reconcile_incomplete", issues);
        }
        catch (Exception error) when (error is IOException or
            InvalidDataException or ObjectDisposedException or
            CryptographicException or UnauthorizedAccessException or
            SqliteException or System.Text.Json.JsonException or
            OperationCanceledException)
        {
            // Output authority is held first, so drivers stop accepting outputs before entries are
            // stopped.
            OutputAuthority.SetHold("hardware_reconciliation_interrupted");
            // By default every current entry is stopped, not only the ones touched so far.
            // Cancellation is rethrown only after this cleanup.
            if (!retainOnFailure)
                foreach (var entry in CurrentEntries())
                    await Stop(entry).ConfigureAwait(false);
            if (error is OperationCanceledException) throw;
            return Result("hardware_reconciliation_interrupted", []);
        }
    }

    /// <summary>
    /// Starts or stops one existing connection under the semaphore and setup token, like reconcile,
    /// but leaves other entries untouched.
    /// </summary>
    internal async Task<HardwareRegistryResult>
        SetConnectedAsync(Guid id, bool connected,
            CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            if (disposed)
                return Result("hardware_registry_closed", []);
            using var setup =
                session.TryBeginHardwareSetup();
            if (setup is null) return Result(
                "hardware_operation_or_setup_active", []);
            HardwareLiveConnection? entry;
            lock (gate) entries.TryGetValue(id, out entry);
            if (entry is null)
                return Result("hardware_connection_missing", []);
            var success = connected
                ? await Start(entry, cancellation).ConfigureAwait(false)
                : await Stop(entry).ConfigureAwait(false);
            // A stop can succeed and still fail the result. For example, a released driver whose
            // last snapshot shows failed pulse-offs sets Reason to hardware_pulse_off_failed, and
            // that becomes the result's reason.
            var reason = !success || entry.Reason == "hardware_pulse_off_failed"
                ? entry.Reason ?? "hardware_connection_failed" : null;
            return Result(reason, []);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Opens one registered connection: a hosted listener runs its own socket, any other protocol
    /// opens its transport and builds its driver from the fixed driver table. The driver is
    /// published before it is ready (snapshots show it Connecting) and the start succeeds once its
    /// Ready task reports a live phase. A start that fails leaves nothing held: the transport of a
    /// driver that was never published is disposed here, and a published driver is stopped again.
    /// </summary>
    private async Task<bool> Start(HardwareLiveConnection entry, CancellationToken cancellation)
    {
        var plan = entry.Plan;
        lock (gate)
        {
            // A closed registry records its reason on the entry and opens nothing.
            if (disposed)
            {
                entry.Reason = "hardware_registry_closed";
                return false;
            }

            // A connection that is already running is left as it is.
            if (entry.Driver is not null && entry.Running is { IsCompleted: false }) return true;
            if (entry.Listener is not null && entry.ListenerRunning is { IsCompleted: false }) return true;
        }

        // A finished driver or listener still holds its proof and maybe its transport, so it is
        // released before a new one is opened.
        if ((entry.Driver is not null || entry.Listener is not null || entry.PendingTransport is not null)
            && !await Stop(entry).ConfigureAwait(false))
            return false;
        // Hosted listeners own their socket and bypass the transport opener and driver table
        // entirely.
        if (HardwareDriverRuntimes.IsHostedListener(plan.Endpoint.Protocol))
            return await StartListener(entry, cancellation).ConfigureAwait(false);
        var registration = HardwareDriverRuntimes.Find(plan.Endpoint.Protocol);
        // Only registrations admitted as connection runtimes and carrying a create step can build
        // a driver.
        if (registration is null || registration.Admission != HardwareDriverRuntimes.Admission.ConnectionRuntime
            || registration.Create is null)
        {
            SetState(entry, "Faulted", "hardware_driver_not_implemented");
            return false;
        }

        RuntimeTrace.Write("opening " + Describe(plan));
        // Opening is recorded before the await, so snapshots show progress while the transport
        // opens.
        SetState(entry, LocoNetConnectionPhase.Opening.ToString(), null);
        IHardwareTransport transport;
        try
        {
            transport = await open(plan.Endpoint, cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            // Cancellation by the caller's token is recorded as a cancelled disconnect and
            // rethrown. Cancellation from any other source falls to the general catch below as a
            // failure.
            SetState(entry, LocoNetConnectionPhase.Disconnected.ToString(), "hardware_connection_cancelled");
            throw;
        }
        catch (Exception error)
        {
            // A refusal from the opener keeps its own reason, and any other exception maps to a
            // generic open failure.
            var reason = error is HardwareTransportOpenException refused ? refused.Reason : "hardware_transport_open_failed";
            RuntimeTrace.Write($"{Describe(plan)} open failed: {reason} ({error.GetType().Name})");
            SetState(entry, "Faulted", reason);
            return false;
        }

        // Recorded as pending so that Stop can dispose the transport if building the driver fails
        // before any driver owns it.
        lock (gate) entry.PendingTransport = transport;
        IHardwareDriverRuntime driver;
        try
        {
            // The driver receives the transport, the shared feedback store, the output authority,
            // the endpoint, the clock and the observation relay.
            driver = registration.Build(new HardwareDriverRuntimeContext(plan.Id, transport, feedback, OutputAuthority,
                plan.Endpoint, clock, Observations));
        }
        catch (Exception error) when (error is InvalidDataException or InvalidOperationException or ArgumentException)
        {
            RuntimeTrace.Write($"{Describe(plan)} driver refused: {error.GetType().Name}");
            // No driver is published yet, so Stop takes its pending-transport branch and disposes
            // the transport.
            await Stop(entry).ConfigureAwait(false);
            SetState(entry, "Faulted", error is InvalidDataException ? error.Message : "hardware_driver_start_failed");
            return false;
        }

        Task<LocoNetConnectionSnapshot> running;
        lock (gate)
        {
            // A registry closed, or an entry replaced, while the transport opened never gets the
            // driver; its transport goes back below.
            if (disposed || !entries.TryGetValue(plan.Id, out var current) || !ReferenceEquals(current, entry))
            {
                driver.Close("hardware_registry_closed");
                // Null marks the path where the driver was closed without being published; it is
                // tested right after the lock.
                running = null!;
            }
            else
            {
                // Published as Connecting with its reason cleared; the phase is corrected once
                // Ready completes.
                entry.PublishDriver(driver);
                entry.State = LocoNetConnectionPhase.Connecting.ToString();
                entry.Reason = null;
                // The run loop gets no token, so it lasts until Stop closes the driver rather than
                // until this call's token ends.
                running = driver.RunAsync(CancellationToken.None);
                entry.Running = running;
            }
        }

        if (running is null)
        {
            // Disposes the transport only if closing the driver did not already release it, so it
            // is not disposed twice.
            if (!driver.Snapshot().TransportReleased) transport.Dispose();
            lock (gate) entry.PendingTransport = null;
            entry.Reason = "hardware_registry_closed";
            return false;
        }

        // Observes the run task so that a fault in it is consumed instead of left unobserved.
        _ = Observe(running);
        LocoNetConnectionSnapshot ready;
        try
        {
            // The caller's token bounds only this wait. If it fires, the published driver is
            // stopped before the cancellation is rethrown.
            ready = await driver.Ready.WaitAsync(cancellation).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (cancellation.IsCancellationRequested)
        {
            await Stop(entry).ConfigureAwait(false);
            throw;
        }

        // Only Connected or Running counts as up; every other phase goes to the release path
        // below.
        if (ready.Phase is LocoNetConnectionPhase.Connected or LocoNetConnectionPhase.Running)
        {
            lock (gate)
            {
                entry.State = ready.Phase.ToString();
                entry.Reason = null;
            }

            RuntimeTrace.Write($"{Describe(plan)} {ready.Phase}");
            return true;
        }

        // Ready completed on a terminal phase: the driver is released and its reason kept.
        RuntimeTrace.Write($"{Describe(plan)} did not come up: {RuntimeTrace.Bounded(ready.Reason ?? "")}");
        // Stop sets its own state and reason, so the ready phase and reason are written after it
        // to keep the real cause.
        await Stop(entry).ConfigureAwait(false);
        lock (gate)
        {
            entry.State = ready.Phase.ToString();
            entry.Reason = ready.Reason ?? "hardware_connection_failed";
        }

        return false;
    }

    /// <summary>
    /// Starts a hosted listener. It is published under the same entry check Start uses, the current
    /// hosted owner is attached, and the run loop is started; success requires the Listening phase
    /// right away.
    /// </summary>
    private async Task<bool> StartListener(HardwareLiveConnection entry, CancellationToken cancellation)
    {
        cancellation.ThrowIfCancellationRequested();
        var plan = entry.Plan;
        WiThrottleListenerRuntime listener;
        try
        {
            // Invalid listener options surface as an InvalidDataException whose message becomes
            // the fault reason.
            listener = new WiThrottleListenerRuntime(plan.Id,
                WiThrottleListenerOptions.FromEndpoint(plan.Endpoint) with { Clock = clock });
        }
        catch (InvalidDataException error)
        {
            SetState(entry, "Faulted", error.Message);
            return false;
        }

        IWiThrottleHostedOwner? owner;
        lock (gate)
        {
            // A closed registry or a replaced entry never gets the listener, and no socket was
            // opened yet.
            if (disposed || !entries.TryGetValue(plan.Id, out var current) || !ReferenceEquals(current, entry))
            {
                entry.Reason = "hardware_registry_closed";
                return false;
            }

            entry.PublishListener(listener);
            entry.State = WiThrottleListenerPhase.Disconnected.ToString();
            entry.Reason = null;
            // The owner is read under the same lock as the publish, so a concurrent
            // PublishHostedOwner either sees this listener or is seen here.
            owner = hostedOwner;
        }

        // The published owner, if any, is attached before clients can arrive.
        if (owner is not null) listener.AttachOwner(owner);
        // The listener lives until it is stopped, not until the caller's token ends.
        var running = listener.RunAsync(CancellationToken.None);
        lock (gate) entry.ListenerRunning = running;
        _ = ObserveListener(running);
        // The phase is read right after RunAsync returns its task, without awaiting it; any phase
        // other than Listening at this point counts as failure.
        var snapshot = listener.Snapshot();
        if (snapshot.Phase == WiThrottleListenerPhase.Listening)
        {
            SetState(entry, snapshot.Phase.ToString(), null);
            return true;
        }

        await Stop(entry).ConfigureAwait(false);
        // Stop resets state and reason, so the listener's failure phase and reason are written
        // after it.
        SetState(entry, snapshot.Phase.ToString(), snapshot.Reason ?? "withrottle_listener_failed");
        return false;
    }

    /// <summary>
    /// Releases one connection and reports whether the release is confirmed: a listener is closed
    /// and its socket released, a driver is closed and its transport released (retried once when
    /// the first dispose failed), and a transport opened for a driver that never ran is disposed.
    /// An unconfirmed release keeps the driver referenced, so a later stop can retry it.
    /// </summary>
    private async Task<bool> Stop(HardwareLiveConnection entry)
    {
        IHardwareDriverRuntime? driver;
        Task<LocoNetConnectionSnapshot>? running;
        WiThrottleListenerRuntime? listener;
        Task<WiThrottleListenerSnapshot>? listening;
        IHardwareTransport? pending;
        // All handles are copied under one lock, so the release below works on a consistent set
        // even if fields change meanwhile.
        lock (gate)
        {
            driver = entry.Driver;
            running = entry.Running;
            listener = entry.Listener;
            listening = entry.ListenerRunning;
            pending = entry.PendingTransport;
            // Captures of this connection fail from here on.
            entry.RetireConnectionProof();
        }

        // The listener branch returns here; the driver and pending transport handles are not
        // examined on this path.
        if (listener is not null)
        {
            // Close errors of these kinds are ignored; whether the release is confirmed comes from
            // the listener's snapshot instead.
            try { await listener.CloseAsync().ConfigureAwait(false); }
            catch (Exception error) when (error is IOException or ObjectDisposedException or InvalidOperationException)
            {
            }

            // Waits for the run loop to finish, with its faults swallowed, before reading the
            // final snapshot.
            if (listening is not null) await ObserveListener(listening).ConfigureAwait(false);
            var last = listener.Snapshot();
            lock (gate)
            {
                entry.LastListener = last;
                // The listener reference is cleared only on a confirmed release, so an unconfirmed
                // one can be closed again by a later Stop.
                if (last.ListenerReleased)
                {
                    entry.Listener = null;
                    entry.ListenerRunning = null;
                }

                entry.State = last.ListenerReleased ? WiThrottleListenerPhase.Disconnected.ToString() : "Faulted";
                entry.Reason = last.ListenerReleased ? null : last.Reason ?? "hardware_connection_release_unconfirmed";
            }

            return last.ListenerReleased;
        }

        if (driver is not null)
        {
            // Closed before awaiting the run task, so the run loop ends and the await below
            // returns.
            driver.Close("connection_closed");
            LocoNetConnectionSnapshot last;
            // Uses the run task's final snapshot, or the current one when there is no run task or
            // the task faulted.
            try { last = running is null ? driver.Snapshot() : await running.ConfigureAwait(false); }
            catch (Exception) { last = driver.Snapshot(); }
            // Tries three sources in order: the final run snapshot, the current snapshot, then a
            // single retry of the transport release. The retry runs only if both snapshots show
            // the transport still held.
            var released = last.TransportReleased || driver.Snapshot().TransportReleased
                || driver.RetryTerminalTransportRelease();
            lock (gate)
            {
                // LastRuntime is kept even after release, so Snapshot and reconcile can still read
                // the failed pulse-off count.
                entry.LastRuntime = driver.Snapshot();
                if (released)
                {
                    entry.Driver = null;
                    entry.Running = null;
                    entry.PendingTransport = null;
                }

                entry.State = released ? LocoNetConnectionPhase.Disconnected.ToString() : LocoNetConnectionPhase.Faulted.ToString();
                // For example, a released driver with two failed pulse-offs reports
                // hardware_pulse_off_failed; an unreleased one reports release_unconfirmed
                // whatever the count.
                entry.Reason = !released ? "hardware_connection_release_unconfirmed"
                    : entry.LastRuntime.FailedPulseOffs > 0 ? "hardware_pulse_off_failed" : null;
            }

            RuntimeTrace.Write($"{Describe(entry.Plan)} stopped released={released}");
            return released;
        }

        // A transport opened for a driver that was never published. A dispose that throws leaves
        // the handle set, so Stop can retry it.
        if (pending is not null)
        {
            try { pending.Dispose(); }
            catch (Exception)
            {
                SetState(entry, "Faulted", "hardware_connection_release_unconfirmed");
                return false;
            }

            lock (gate) entry.PendingTransport = null;
        }

        // Reached with nothing left to release. The earlier reason is kept while the state becomes
        // Disconnected.
        SetState(entry, LocoNetConnectionPhase.Disconnected.ToString(), entry.Reason);
        return true;
    }

    private void SetState(HardwareLiveConnection entry, string state, string? reason)
    {
        lock (gate)
        {
            entry.State = state;
            entry.Reason = reason;
        }
    }

    /// <summary>
    /// Trace text for a connection. Serial endpoints show device and baud, others show kind and
    /// port, and free-form strings pass through Bounded.
    /// </summary>
    private static string Describe(HardwarePlannedConnection plan)
        => $"hardware connection {plan.Id:D} protocol={RuntimeTrace.Bounded(
                plan.Endpoint.Protocol)} " + (plan.Endpoint.Kind == "Serial"
        ? $"serial {RuntimeTrace.Bounded(plan.Endpoint.SerialDevice)} baud {plan.Endpoint.BaudRate}"
        : $"{RuntimeTrace.Bounded(plan.Endpoint.Kind)} port {plan.Endpoint.Port}");

    /// <summary>
    /// Consumes the run task's outcome so that its faults are not left unobserved; callers read
    /// state from snapshots instead.
    /// </summary>
    private static async Task Observe(Task<LocoNetConnectionSnapshot> running)
    {
        try { await running.ConfigureAwait(false); }
        catch (Exception) { }
    }

    /// <summary>
    /// Returns a copy, so callers can iterate and call Stop, which changes entries, outside the
    /// lock.
    /// </summary>
    private HardwareLiveConnection[] CurrentEntries()
    { lock (gate) return [.. entries.Values]; }

    /// <summary>
    /// Success exactly when reason is null. The attached snapshot is taken now, so it can throw
    /// hardware_registry_snapshot_changed.
    /// </summary>
    private HardwareRegistryResult Result(
        string? reason,
        IReadOnlyList<HardwareConnectionIssue> issues)
        => new(reason is null, reason, Array.AsReadOnly(issues.ToArray()),
            Snapshot());

    /// <summary>
    /// Marks the registry closed, retires proofs and output authority, then stops every entry. It
    /// throws after all stops when any release was unconfirmed or left pulse-offs failed; the
    /// semaphore is still released.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await mutation.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // Setting disposed and retiring every proof in the same lock means no capture or
                // proof check passes once this block ends.
                disposed = true;
                foreach (var entry in entries.Values)
                    entry.RetireConnectionProof();
            }
            OutputAuthority.Retire();
            var released = true;
            // Every entry is stopped even after a failure, so one stuck connection does not keep
            // the others open.
            foreach (var entry in CurrentEntries())
                if (!await Stop(entry).ConfigureAwait(false) ||
                    entry.LastRuntime?.FailedPulseOffs > 0)
                    released = false;
            if (!released)
                throw new IOException(
                    "hardware_registry_release_incomplete");
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Unlike CaptureTurnoutFence, this also requires the driver to report Turnouts support. The
    /// fence is bound to the given lease, address and position.
    /// </summary>
    internal LocoNetTurnoutFence?
        CaptureDeviceResetTurnoutFence(
            NativeHardwareOperatingLease lease,
            Guid connectionId, int address,
            TurnoutPosition position)
    {
        var captured = CaptureDriver(connectionId);
        if (captured is not { } pair
            || !pair.Driver.Supports(HardwareDriverOperation.Turnouts))
            return null;
        var fence = pair.Driver.CaptureDeviceResetTurnoutFence(
            lease, address, position);
        return DriverStillCurrent(pair) ? fence : null;
    }

    /// <summary>
    /// Requires only StatusRequest support; it does not check any permission flag in the
    /// configuration.
    /// </summary>
    private (HardwareLiveConnection Entry,
        IHardwareDriverRuntime Driver)? CaptureInterrogateDriver(
            Guid connection)
    {
        lock (gate)
            return !disposed &&
                   entries.TryGetValue(connection, out var entry) &&
                   entry.Driver is { } driver &&
                   driver.Supports(HardwareDriverOperation.StatusRequest)
                ? (entry, driver) : null;
    }

    /// <summary>
    /// False when the registry is closed, the connection is unknown or it has no driver.
    /// </summary>
    internal bool Supports(Guid connection,
        HardwareDriverOperation operation)
    {
        lock (gate)
            return !disposed &&
                   entries.TryGetValue(connection, out var entry) &&
                   entry.Driver is { } driver &&
                   driver.Supports(operation);
    }

    /// <summary>
    /// A result obtained while the driver was replaced or stopped is turned into a refusal.
    /// </summary>
    internal HardwareWriteResult RequestStatus(Guid connection,
        CancellationToken cancellation = default)
    {
        var captured = CaptureInterrogateDriver(connection);
        if (captured is not { } pair)
            return HardwareWriteResult.Refuse(
                "hardware_status_request_unavailable");
        var result = pair.Driver.RequestStatus(cancellation);
        return DriverStillCurrent(pair)
            ? result
            : HardwareWriteResult.Refuse(
                "hardware_status_request_unavailable");
    }

    /// <summary>
    /// Locomotive capture with no recheck afterward; the commands below forward straight to the
    /// returned driver.
    /// </summary>
    private IHardwareDriverRuntime? LocomotiveDriver(Guid connection)
        => CaptureDriver(connection, true) is { } captured
            ? captured.Driver
            : null;

    /// <summary>
    /// Captured through the locomotive path, so it needs both driver support and CanLocoControl,
    /// and it is dropped if the driver changed.
    /// </summary>
    internal LocoNetLocomotiveFence?
        CaptureLocomotiveFence(
            Guid connection,
            HardwareCommandFence? admitted = null)
    {
        var captured = CaptureDriver(connection, true);
        if (captured is not { } pair) return null;
        var fence = pair.Driver.CaptureLocomotiveFence(admitted);
        return DriverStillCurrent(pair) ? fence : null;
    }

    internal LocoNetLocomotiveSafetyFence?
        CaptureLocomotiveSafetyFence(Guid connection,
            bool explicitHumanStop = false)
    {
        var captured = CaptureDriver(connection, true);
        if (captured is not { } pair) return null;
        var fence = pair.Driver.CaptureLocomotiveSafetyFence(
            explicitHumanStop);
        return DriverStillCurrent(pair) ? fence : null;
    }

    /// <summary>
    /// This and the following locomotive commands share one rule: an unavailable connection returns
    /// a refusal value rather than throwing.
    /// </summary>
    internal Task<LocoNetLocomotiveDispatch> SetSpeedAsync(
        Guid connection, int address,
        int speed, bool forward,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
        => LocomotiveDriver(connection) is { } driver
            ? driver.SetSpeedAsync(address, speed, forward, fence,
                cancellation)
            : Task.FromResult(LocoNetLocomotiveDispatch.Refuse(
                "hardware_locomotive_connection_unavailable"));

    internal Task<LocoNetLocomotiveDispatch> SetFunctionAsync(
        Guid connection, int address, int function, bool on,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
        => LocomotiveDriver(connection) is { } driver
            ? driver.SetFunctionAsync(address, function, on, fence,
                cancellation)
            : Task.FromResult(LocoNetLocomotiveDispatch.Refuse(
                "hardware_locomotive_connection_unavailable"));

    internal Task<LocoNetTakeoverResult> TakeoverAsync(
        Guid connection, int address,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
        => LocomotiveDriver(connection) is { } driver
            ? driver.TakeoverAsync(address, fence, cancellation)
            : Task.FromResult(LocoNetTakeoverResult.Refuse(
                "hardware_locomotive_connection_unavailable"));

    internal Task<LocoNetConsistUnlinkResult>
        UnlinkConsistAsync(
        Guid connection, int address,
        int? topSlot, LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
        => LocomotiveDriver(connection) is { } driver
            ? driver.UnlinkConsistAsync(address, topSlot, fence,
                cancellation)
            : Task.FromResult(
                LocoNetConsistUnlinkResult.Refuse(
                    "hardware_locomotive_connection_unavailable"));

    /// <summary>
    /// Reports false when the connection is unavailable.
    /// </summary>
    internal bool HasAcquiredLocomotiveMotion(Guid connection, int address)
        => LocomotiveDriver(connection)?.HasAcquiredMotion(
            address) == true;

    /// <summary>
    /// Reports true when the connection is unavailable, because null != false. An unknown state is
    /// treated as possibly still moving.
    /// </summary>
    internal bool MayHoldCommandedMotion(Guid connection, int address)
        => LocomotiveDriver(connection)?.MayHoldCommandedMotion(address)
           != false;

    internal HardwareWriteResult EmergencyStop(
        Guid connection, int address,
        LocoNetLocomotiveSafetyFence fence)
        => LocomotiveDriver(connection)?.EmergencyStop(address, fence)
            ?? HardwareWriteResult.Refuse(
                "hardware_locomotive_connection_unavailable");

    /// <summary>
    /// Null means the connection is unavailable.
    /// </summary>
    internal long? StationRefusalMark(Guid connection)
        => LocomotiveDriver(connection)?.StationRefusalMark();

    /// <summary>
    /// An unavailable connection completes at once with null.
    /// </summary>
    internal Task<long?> SettleStationAnswersAsync(Guid connection)
        => LocomotiveDriver(connection)?.SettleStationAnswersAsync()
           ?? Task.FromResult<long?>(null);

    internal HardwareWriteResult EmergencyStopAll(
        Guid connection, LocoNetLocomotiveSafetyFence fence)
        => LocomotiveDriver(connection)?.EmergencyStopAll(fence)
            ?? HardwareWriteResult.Refuse(
                "hardware_locomotive_connection_unavailable");

    /// <summary>
    /// Checks only the driver's inventory flag, while OpenLocoNetInventory additionally needs
    /// StatusRequest support.
    /// </summary>
    internal bool SupportsLocoNetInventory(Guid connection)
    {
        lock (gate)
            return !disposed &&
                entries.TryGetValue(connection, out var entry) &&
                entry.Driver is { } driver &&
                driver.SupportsLocoNetInventory;
    }

    /// <summary>
    /// Returns a bus, a close action and a refusal. On success the close action is the driver's
    /// close method; on every refusal it is a no-op and the bus is null.
    /// </summary>
    internal (RenvaTor.Runtime.Core.LocoNetInventory.ILocoNetInventoryBus?
        Bus,
        Action Close, string? Refusal) OpenLocoNetInventory(
        Guid connection,
        RenvaTor.Runtime.Core.LocoNetInventory.LocoNetInventoryTiming
            timing)
    {
        var captured = CaptureInterrogateDriver(connection);
        if (captured is not { } pair
            || !pair.Driver.SupportsLocoNetInventory)
            return (null, static () => { }, "loconet_inventory_connection_unavailable");
        var driver = pair.Driver;
        var bus = driver.OpenLocoNetInventoryBus(timing, out var refusal);
        if (bus is null)
            return (null, static () => { },
                refusal ?? "loconet_inventory_connection_unavailable");
        // A bus opened on a driver that is no longer current is closed at once before the refusal
        // is returned.
        if (!DriverStillCurrent(pair))
        {
            driver.CloseLocoNetInventoryBus();
            return (null, static () => { },
                "loconet_inventory_connection_unavailable");
        }
        return (bus, driver.CloseLocoNetInventoryBus, null);
    }

    /// <summary>
    /// Returns false for a closed registry or an input that already has an output; the first output
    /// for an input stays.
    /// </summary>
    internal bool AttachMicroNodeOutput(
        RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputRuntime output)
    {
        ArgumentNullException.ThrowIfNull(output);
        lock (gate)
        {
            if (disposed || microNodeOutputs.ContainsKey(output.Input))
                return false;
            microNodeOutputs.Add(output.Input, output);
            return true;
        }
    }

    /// <summary>
    /// Removes the output only if it is the same instance, so a stale output cannot detach its
    /// replacement.
    /// </summary>
    internal void DetachMicroNodeOutput(
        RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputRuntime output)
    {
        ArgumentNullException.ThrowIfNull(output);
        lock (gate)
            if (microNodeOutputs.TryGetValue(output.Input, out var current) &&
                ReferenceEquals(current, output))
                microNodeOutputs.Remove(output.Input);
    }

    private
        RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputRuntime?
        CaptureMicroNodeOutput(SensorInputKey input)
    {
        lock (gate)
            return !disposed && microNodeOutputs.TryGetValue(
                input, out var output)
                ? output
                : null;
    }

    /// <summary>
    /// The recheck half for micro-node outputs, matched by instance on the same input.
    /// </summary>
    private bool MicroNodeOutputStillCurrent(
        RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputRuntime output)
    {
        lock (gate)
            return !disposed &&
                   microNodeOutputs.TryGetValue(
                       output.Input,
                       out var current) &&
                   ReferenceEquals(current, output);
    }

    /// <summary>
    /// Distinguishes why an output was refused. With an output present, a refusal must come from
    /// connection or authority; with none, the node counts as offline.
    /// </summary>
    internal string MicroNodeOutputRefusal(SensorInputKey input)
        => CaptureMicroNodeOutput(input) is not null
            ? "hardware_turnout_connection_or_authority_unavailable"
            : "micro_node_offline";

    /// <summary>
    /// Same capture, call, recheck pattern as the driver fences, applied to the micro-node output
    /// for this input.
    /// </summary>
    internal LocoNetTurnoutFence?
        CaptureMicroNodeTurnoutFence(
            SensorInputKey input,
            HardwareCommandFence? admitted = null)
    {
        var output = CaptureMicroNodeOutput(input);
        if (output is null) return null;
        var fence = output.CaptureTurnoutFence(admitted);
        return MicroNodeOutputStillCurrent(output) ? fence : null;
    }

    /// <summary>
    /// Routed by the device's sensor input. The address argument is 0 and the device carries the
    /// real target; there is no recheck after the call.
    /// </summary>
    internal
        Task<LocoNetPulseDispatch> SetMicroNodeTurnoutAsync(
            PoweredTurnoutCommand device,
            LocoNetTurnoutFence fence,
            CancellationToken cancellation = default)
    {
        var output = CaptureMicroNodeOutput(device.Address.Input);
        return output is null
            ? Task.FromResult(LocoNetPulseDispatch.Refuse(
                "micro_node_offline"))
            : output.SetTurnoutAsync(0, device.Position,
                fence, cancellation, device);
    }

    /// <summary>
    /// Routed by the target's input, with the same offline refusal as the turnout path.
    /// </summary>
    internal Task<LocoNetPulseDispatch>
        SetMicroNodeAccessoryAsync(
            RenvaTor.Runtime.Core.MicroNodes.MicroNodeOutputTarget target,
            bool on,
            LocoNetTurnoutFence fence,
            CancellationToken cancellation = default)
    {
        var output = CaptureMicroNodeOutput(target.Input);
        return output is null
            ? Task.FromResult(LocoNetPulseDispatch.Refuse(
                "micro_node_offline"))
            : output.SetAccessoryAsync(target, on, fence, cancellation);
    }

    /// <summary>
    /// Binds a native session only while physical power is admitted. The lease and assessment are
    /// checked, every driver's startup guard is entered, then the assessment is repeated against
    /// current readings before the session is activated under held output authority.
    /// </summary>
    internal async Task<SessionAuthorityResult>
        BindNativeSessionWhileOffAsync(
            HardwareConfigurationSnapshot configuration,
            NativeHardwareOperatingLease lease,
            Guid sessionId, long expectedGeneration,
            Guid requestId,
            CancellationToken cancellation = default,
            NativePhysicalPowerAdmission admission =
                NativePhysicalPowerAdmission.RequireOff)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            // Unlike the other mutation paths, a closed registry throws here instead of returning
            // a result.
            ObjectDisposedException.ThrowIf(disposed, this);
            // The lease must come from this session and match this layout and runtime epoch, or
            // the binding is refused by exception.
            if (!ReferenceEquals(lease.Authority, session) ||
                lease.Scope.LayoutId != layout ||
                lease.Scope.RuntimeId != OutputAuthority.RuntimeEpoch)
                throw new InvalidOperationException(
                    "native_hardware_owner_changed");
            // The held stamp is taken before any assessment, and the binding below is executed
            // against it.
            var stamp = OutputAuthority.CaptureHeldStamp();
            var assessment = ManagedHardwarePowerAssessment.CaptureNative(
                layout, configuration, Snapshot(), null);
            var admissionRefusal = assessment.AdmissionRefusal(admission);
            if (admissionRefusal is not null)
                return new SessionAuthorityResult(
                    false, admissionRefusal, session.Snapshot);
            // Drivers are taken in connection id order, so their startup guards are always entered
            // in the same order.
            IHardwareDriverRuntime[] captured;
            lock (gate)
                captured = [.. entries.OrderBy(row => row.Key)
                    .Select(row => row.Value.Driver)
                    .OfType<IHardwareDriverRuntime>()];
            var coordinated = new List<IDisposable>(captured.Length);
            try
            {
                foreach (var driver in captured)
                    coordinated.Add(driver.EnterNativeStartupGuard());
                // The assessment is repeated inside the reading scope, because power may have
                // changed while the guards were entered.
                return feedback.UseCurrentReadings(
                    Array.Empty<SensorAddress>(), readings =>
                {
                    cancellation.ThrowIfCancellationRequested();
                    var current = ManagedHardwarePowerAssessment.CaptureNative(
                        layout, configuration, Snapshot(), null);
                    var refusal = current.AdmissionRefusal(admission);
                    if (refusal is not null)
                        return new SessionAuthorityResult(
                            false, refusal, session.Snapshot);
                    return OutputAuthority.ExecuteHeldBinding(
                        session, stamp, held =>
                        {
                            // The held authority is checked again just before activation.
                            held.RequireCurrent();
                            return session.ActivateNative(
                                lease, sessionId, expectedGeneration, requestId);
                        });
                });
            }
            finally
            {
                // Guards are released in reverse order of entry. If entering one throws, only
                // those already entered are disposed.
                for (var index = coordinated.Count - 1; index >= 0; index--)
                    coordinated[index].Dispose();
            }
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Signal output needs both driver support and the connection's CanSignalControl flag.
    /// </summary>
    private (HardwareLiveConnection Entry,
        IHardwareDriverRuntime Driver)? CaptureSignalDriver(
        Guid connectionId)
    {
        lock (gate)
            return !disposed &&
                   entries.TryGetValue(connectionId, out var entry) &&
                   entry.Driver is { } driver &&
                   driver.Supports(HardwareDriverOperation.SignalOutput) &&
                   entry.Plan.Configuration.CanSignalControl
                ? (entry, driver) : null;
    }

    /// <summary>
    /// The fence is bound to the lease, the command and the positive fence, and it is dropped if
    /// the driver changed meanwhile.
    /// </summary>
    internal LocoNetSignalOutputFence?
        CaptureSignalOutputFence(
            NativeHardwareOperatingLease lease,
            NativeSignalOutputCommand command,
            HardwareCommandFence positive)
    {
        var captured = CaptureSignalDriver(command.ConnectionId);
        if (captured is not { } pair) return null;
        var fence = pair.Driver.CaptureSignalOutputFence(
            lease, command, positive);
        return DriverStillCurrent(pair) ? fence : null;
    }

    /// <summary>
    /// Null means the signal driver is unavailable or was replaced during the read.
    /// </summary>
    internal Guid? CurrentSignalOutputEpoch(Guid connectionId)
    {
        var captured = CaptureSignalDriver(connectionId);
        if (captured is not { } pair) return null;
        var epoch = pair.Driver.CurrentSignalOutputEpoch();
        return DriverStillCurrent(pair) ? epoch : null;
    }

    /// <summary>
    /// No recheck here; writeWhileCurrent is passed to the driver, which decides when to invoke it.
    /// </summary>
    internal Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command,
        LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult>
            writeWhileCurrent,
        CancellationToken cancellation = default)
        => CaptureSignalDriver(command.ConnectionId) is { } captured
            ? captured.Driver.SetSignalOutputAsync(
                command,
                fence,
                writeWhileCurrent,
                cancellation)
            : Task.FromResult(HardwareWriteResult.Refuse(
                "hardware_signal_connection_unavailable"));

    /// <summary>
    /// Also captures the entry's connection proof, which must be valid. Stop retires that proof, so
    /// a later IsValid check reveals a release during the read.
    /// </summary>
    private (HardwareLiveConnection Entry,
        IHardwareDriverRuntime Driver,
        SourceTenureProof Proof)? CaptureThrottleInputDriver(Guid connection)
    {
        lock (gate)
            return !disposed && entries.TryGetValue(connection, out var entry)
                && entry.Driver is { } driver
                && driver.Supports(HardwareDriverOperation.CabInput)
                && entry.ConnectionProof is { IsValid: true } proof
                ? (entry, driver, proof) : null;
    }

    /// <summary>
    /// A read is discarded if the driver changed or the proof was retired. A successful batch
    /// carries the proof, so consumers can tell which connection tenure produced it.
    /// </summary>
    internal LocoNetInputBatch ReadThrottleInput(
        Guid connection, LocoNetInputCursor cursor)
    {
        if (CaptureThrottleInputDriver(connection) is not { } captured)
            return LocoNetInputBatch.Fail("loconet_input_unavailable");
        var result = captured.Driver.ReadThrottleInput(cursor);
        if (!DriverStillCurrent(
                (captured.Entry, captured.Driver)) ||
            !captured.Proof.IsValid)
            return LocoNetInputBatch.Fail("loconet_input_changed");
        return result.Success ? result with {
            ConnectionProof = captured.Proof } : result;
    }

    /// <summary>
    /// Hosted listeners answer cab input directly. Other connections read LocoNet throttle input
    /// through cursor and batch conversions.
    /// </summary>
    internal CabInputBatch ReadCabInput(Guid connection,
        CabInputCursor cursor)
    {
        if (CaptureHostedListener(connection) is { } hosted)
        {
            var result = hosted.Runtime.ReadCabInput(cursor);
            return ListenerStillCurrent(hosted)
                ? result
                : CabInputBatch.Fail("loconet_input_changed");
        }
        var batch = ReadThrottleInput(connection,
            LocoNetCabInput.Cursor(cursor));
        return LocoNetCabInput.Batch(batch);
    }

    /// <summary>
    /// Track power needs both driver support and the connection's CanTrackPower flag.
    /// </summary>
    private (HardwareLiveConnection Entry,
        IHardwareDriverRuntime Driver)?
        CaptureTrackPowerDriver(Guid connection)
    {
        lock (gate)
            return !disposed &&
                   entries.TryGetValue(connection, out var entry) &&
                   entry.Driver is { } driver &&
                   driver.Supports(HardwareDriverOperation.TrackPower) &&
                   entry.Plan.Configuration.CanTrackPower
                ? (entry, driver)
                : null;
    }

    /// <summary>
    /// An absent operator identity is refused before any capture. A driver that returns no fence is
    /// reported the same way as a replaced driver.
    /// </summary>
    internal (LocoNetTrackPowerFence? Fence, string? Refusal)
        CaptureTrackPowerTenure(Guid connection,
            HardwareOperatorIdentity operatorIdentity)
    {
        if (!operatorIdentity.IsPresent)
            return (null, "hardware_track_power_operator_unknown");
        var captured = CaptureTrackPowerDriver(connection);
        if (captured is not { } pair)
            return (null, "hardware_track_power_connection_unavailable");
        var fence = pair.Driver.CaptureTrackPowerTenure(operatorIdentity);
        if (fence is null || !DriverStillCurrent(pair))
            return (null, "hardware_connection_not_live");
        return (fence, null);
    }

    /// <summary>
    /// Captured through the track power path, but the fence is the driver's locomotive safety
    /// fence, which TrackPowerOff takes.
    /// </summary>
    internal LocoNetLocomotiveSafetyFence?
        CaptureTrackPowerSafetyFence(Guid connection,
            bool explicitHumanStop = false)
    {
        var captured = CaptureTrackPowerDriver(connection);
        if (captured is not { } pair) return null;
        var fence = pair.Driver.CaptureLocomotiveSafetyFence(
            explicitHumanStop);
        return DriverStillCurrent(pair) ? fence : null;
    }

    /// <summary>
    /// No recheck; an unavailable connection returns a refusal.
    /// </summary>
    internal HardwareWriteResult TrackPowerOn(
        Guid connection, LocoNetTrackPowerFence fence,
        CancellationToken cancellation = default)
        => CaptureTrackPowerDriver(connection)?.Driver
               .TrackPowerOn(fence, cancellation)
           ?? HardwareWriteResult.Refuse(
                "hardware_track_power_connection_unavailable");

    internal HardwareWriteResult TrackPowerOff(
        Guid connection,
        LocoNetLocomotiveSafetyFence fence,
        CancellationToken cancellation = default)
        => CaptureTrackPowerDriver(connection)?.Driver
               .TrackPowerOff(fence, cancellation)
           ?? HardwareWriteResult.Refuse(
                "hardware_track_power_connection_unavailable");

    /// <summary>
    /// Publishes the owner under the lock, then attaches it to listeners from a copy of the entries
    /// outside the lock. Listeners started later get it from StartListener.
    /// </summary>
    internal void PublishHostedOwner(
        IWiThrottleHostedOwner owner,
        Guid identity)
    {
        ArgumentNullException.ThrowIfNull(owner);
        // The empty identity is what Unpublish treats as "no owner", so it cannot be used for a
        // real one.
        if (identity == Guid.Empty) throw new InvalidDataException(
            "native_hosted_owner_identity_invalid");
        HardwareLiveConnection[] attached;
        lock (gate)
        {
            hostedOwner = owner;
            hostedOwnerIdentity = identity;
            attached = [.. entries.Values];
        }
        foreach (var entry in attached)
            if (entry.Listener is { } listener)
                listener.AttachOwner(owner);
    }

    internal void UnpublishHostedOwner(Guid identity)
    {
        HardwareLiveConnection[] attached;
        IWiThrottleHostedOwner? owner;
        lock (gate)
        {
            // A caller with a different identity changes nothing, so it cannot clear an owner it
            // did not publish.
            if (hostedOwnerIdentity != identity) return;
            owner = hostedOwner;
            hostedOwner = null;
            hostedOwnerIdentity = Guid.Empty;
            attached = [.. entries.Values];
        }
        if (owner is null) return;
        foreach (var entry in attached)
            if (entry.Listener is { } listener)
                listener.DetachOwner(owner);
    }

    /// <summary>
    /// Asks each current hosted listener to stop admitting clients; nothing is closed or removed.
    /// </summary>
    internal void QuiesceHostedListeners()
    {
        foreach (var entry in CurrentEntries())
            entry.Listener?.QuiesceAdmission();
    }

    /// <summary>
    /// Requires a listener, a hosted-listener protocol and a valid proof, and captures the proof so
    /// that retirement during a read is detected.
    /// </summary>
    private (HardwareLiveConnection Entry,
        WiThrottleListenerRuntime Runtime,
        SourceTenureProof Proof)? CaptureHostedListener(Guid connection)
    {
        lock (gate)
            return !disposed && entries.TryGetValue(connection, out var entry)
                && entry.Listener is { } runtime
                && HardwareDriverRuntimes.IsHostedListener(
                    entry.Plan.Endpoint.Protocol)
                && entry.ConnectionProof is { IsValid: true } proof
                ? (entry, runtime, proof) : null;
    }

    /// <summary>
    /// Current only if the same entry still holds the same listener and the captured proof is still
    /// valid.
    /// </summary>
    private bool ListenerStillCurrent(
        (HardwareLiveConnection Entry,
            WiThrottleListenerRuntime Runtime,
            SourceTenureProof Proof) captured)
    {
        lock (gate)
            return !disposed && entries.TryGetValue(
                    captured.Entry.Plan.Id, out var entry)
                && ReferenceEquals(entry, captured.Entry)
                && ReferenceEquals(entry.Listener, captured.Runtime)
                && captured.Proof.IsValid;
    }

    /// <summary>
    /// Consumes the listener run task's outcome, as Observe does for drivers; Stop also awaits it
    /// through this method so that a fault there cannot stop the release.
    /// </summary>
    private static async Task ObserveListener(
        Task<WiThrottleListenerSnapshot> running)
    {
        try { await running.ConfigureAwait(false); }
        catch (Exception) { }
    }
}
