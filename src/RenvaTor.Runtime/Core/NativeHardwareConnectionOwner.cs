/*
 * Owns the hardware side of one mounted organization's layout. The constructor only validates the
 * capture, builds the configuration snapshot and the connection registry, and opens nothing.
 * InitializeAsync registers the connections, and BeginOperatingAsync hands out the single
 * operating lease that the manual, route, signal and reset commands check by reference. Lifecycle
 * flags, version, lease and inventories sit under gate. In-flight manual operations, owed function
 * offs and the stored authorization sit under manualGate. The mutation semaphore orders lifecycle,
 * connect, track-power, status and reset calls. Snapshot and the phone telemetry reread until
 * version is unchanged, and DisposeAsync drains everything in a fixed order.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.MicroNodes;
using RenvaTor.Runtime.Core.LocoNetInventory;
using System.Collections.Immutable;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The Runtime Core owner of one mounted organization's hardware boundary. It is
/// dormant at construction: nothing opens a transport until it is initialized.
/// </summary>
internal sealed partial class NativeHardwareConnectionOwner : IAsyncDisposable
{
    /// <summary>
    /// How long a station-refusal check waits for a connection's station answers.
    /// </summary>
    internal static readonly TimeSpan StationAnswerBound = TimeSpan.FromSeconds(5);
    /// <summary>
    /// Every transport, fence, dispatch and power call goes through this registry. It is built last
    /// in the constructor so that it receives the fully wrapped transport opener.
    /// </summary>
    private readonly HardwareConnectionRegistry registry;
    private readonly SessionAuthority authority;
    private readonly SensorFeedbackStore feedback;
    /// <summary>
    /// Guards initialized, closing, released, version, operatingLease, hostedAttachment,
    /// layoutFeedback, the inventory jobs and timing, and the signal-danger map. Registry calls are
    /// mostly made after leaving it.
    /// </summary>
    private readonly object gate = new();
    /// <summary>
    /// One permit, so InitializeAsync, SetConnectedAsync, the track-power and status requests,
    /// Begin/Bind/End operating, device-reset turnouts and DisposeAsync never overlap. WaitAsync is
    /// awaited before each try, so a cancelled wait never reaches the Release.
    /// </summary>
    private readonly SemaphoreSlim mutation = new(1, 1);
    /// <summary>
    /// One job per connection id. A finished job stays in the map so that ObserveLocoNetInventory
    /// can still return its outcome, and a new start replaces it.
    /// </summary>
    private readonly Dictionary<Guid, NativeHardwareConnectionOwner.LocoNetInventoryJob> locoNetInventories
        = new();
    /// <summary>
    /// Identity object that the output authority uses to recognise this owner's native manual
    /// output. It is handed over at construction and then to Open/CloseNativeManual and
    /// NativeManualOpen.
    /// </summary>
    private readonly object manualOutputOwner = new();
    private readonly object manualGate = new();
    /// <summary>
    /// At most one in-flight manual command per train id, with a ceiling of 1024 entries. Stop
    /// paths look an entry up, cancel it, and await its Completion before or after issuing their
    /// own writes.
    /// </summary>
    private readonly Dictionary<Guid, ManualDispatchOperation> manualOperations = new();
    /// <summary>
    /// Signal heads reported as not at stop, tagged with the signal-output epoch they were recorded
    /// under. SignalDangerUnset shows them only while the registry still reports that same epoch.
    /// </summary>
    private readonly Dictionary<Guid, (Guid Epoch, ImmutableArray<string> Heads)> signalDangerUnset = new();
    private NativeHardwareLayoutFeedback? layoutFeedback;
    private readonly HardwareConfigurationSnapshot configuration;
    private readonly TimeProvider hardwareClock;
    /// <summary>
    /// Function OFFs still owed, keyed by connection, address and function. The stored command is
    /// what RetryOwedFunctionOffsAsync resends, and a newer command for the same key overwrites it.
    /// </summary>
    private readonly Dictionary<(Guid ConnectionId, int Address, int Function), NativeManualUnitCommand> owedFunctionOffs
        = new();
    /// <summary>
    /// Incremented on initialization, closing, release and signal-danger changes. Snapshot and
    /// SnapshotPhoneTelemetry compare it before and after building their view and rebuild if it
    /// moved.
    /// </summary>
    private long version;
    /// <summary>
    /// Seeded from the connection plan in the constructor, so Snapshot can show a refusal reason
    /// before registration, and replaced by the registration's issues in InitializeAsync.
    /// </summary>
    private ImmutableArray<HardwareConnectionIssue> issues = [];
    private bool initialized;
    private bool closing;
    private bool released;
    private readonly MicroNodeHost? microNodes;
    private MicroNodeWorld? microNodeWorld;
    private NativeHostedOwnerAttachmentToken? hostedAttachment;
    private LocoNetInventoryTiming? locoNetInventoryTiming;
    /// <summary>
    /// Authorization delegate published by TryBeginManualControl when manual output opens and
    /// cleared when operating ends. It is read and written with Volatile, so ManualRefusal can read
    /// it without taking manualGate.
    /// </summary>
    private Func<string?>? manualAuthorization;
    /// <summary>
    /// The one outstanding operating lease, or null. Most command paths compare the caller's lease
    /// to it by reference, so a lease from an earlier operating period is refused.
    /// </summary>
    private NativeHardwareOperatingLease? operatingLease;
    /// <summary>
    /// The layout definition given at construction. It is needed to attach a micro-node world
    /// during initialization and to rebuild the device-reset plan, and when it is null both are
    /// unavailable.
    /// </summary>
    private readonly LayoutRuntimeDefinition? resetLayoutDefinition;

    internal Organizations.OrganizationHardwareConnectionsCapture Capture { get; }

    internal Guid RuntimeId { get; } = Guid.NewGuid();

    internal int OwedFunctionOffCount
    {
        // The count is read under manualGate because SetAutomationFunctionAsync and the retry path
        // change the map from other threads.
        get { lock (manualGate) return owedFunctionOffs.Count; }
    }

    /// <summary>
    /// Builds the opener chain from the inside out: the given open delegate, or the ownership-store
    /// factory, is wrapped first for micro nodes and then by countUsage. With both present, the
    /// registry calls countUsage(mqttWrapper(inner)), so Mqtt broker opens are counted as well.
    /// Without a usable inner opener, either wrapper throws hardware_ownership_store_required.
    /// </summary>
    internal NativeHardwareConnectionOwner(
        Organizations.OrganizationHardwareConnectionsCapture capture,
        SessionAuthority session,
        Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>? open = null,
        HardwareTransportOwnershipStore? ownership = null,
        LayoutRuntimeDefinition? layoutDefinition = null,
        TimeProvider? feedbackClock = null,
        TimeProvider? hardwareClock = null,
        MicroNodeHost? microNodes = null,
        Func<Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>,
            Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>>? countUsage = null)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(session);
        authority = session;
        this.hardwareClock = hardwareClock ?? TimeProvider.System;
        resetLayoutDefinition = layoutDefinition;
        feedback = new SensorFeedbackStore(feedbackClock);
        // Any empty mount, organization or layout id, a revision of zero or less, or a default
        // (uninitialised) Connections array rejects the whole capture before any other state is
        // built.
        if (capture.MountId == Guid.Empty || capture.OrganizationId == Guid.Empty
            || capture.LayoutId == Guid.Empty || capture.CatalogRevision <= 0
            || capture.DefinitionRevision <= 0 || capture.Connections.IsDefault)
            throw new InvalidDataException("hardware_configuration_unavailable");
        Capture = capture;
        // The stored rows are converted to configuration entries and snapshotted for this layout.
        // RequireExact is given the same reason code that the capture check uses.
        configuration = HardwareConfigurationJson.Snapshot(
            capture.LayoutId,
            capture.StoredRows.Select(
                row => Organizations.OrganizationHardwareConnections.ToConfiguration(row)),
            true);
        HardwareConfigurationDatabase.RequireExact(configuration, "hardware_configuration_unavailable");
        issues = [.. HardwareConnectionPlan.Build(configuration, capture.LayoutId).Issues];
        // The feedback view is only constructed here. InitializeAsync starts it once registration
        // succeeds, and CreatePhysicalWorld builds one later if no definition was supplied.
        if (layoutDefinition is not null)
            layoutFeedback = new NativeHardwareLayoutFeedback(
                capture, RuntimeId, layoutDefinition, feedback, null);
        this.microNodes = microNodes;
        if (microNodes is not null)
        {
            // The inner opener is the caller's open delegate when given. Otherwise it is the
            // transport factory bound to the ownership store, and when neither exists construction
            // fails.
            var inner = open ?? (ownership is null ? null
                : new Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>(
                    (endpoint, cancellation) => HardwareTransportFactory.OpenAsync(
                        ownership, endpoint, cancellation)));
            if (inner is null)
                throw new InvalidDataException("hardware_ownership_store_required");
            open = (endpoint, cancellation) =>
            {
                // Only endpoints whose Kind is "Mqtt" are diverted to the micro-node host. Every
                // other kind reaches the inner opener unchanged.
                if (endpoint.Kind != "Mqtt") return inner(endpoint, cancellation);
                try
                {
                    return Task.FromResult<IHardwareTransport>(
                        microNodes.OpenBrokerFeedbackTransport(endpoint));
                }
                catch (Exception failure) when (failure is IOException
                    or InvalidDataException or ObjectDisposedException)
                {
                    // The host opens synchronously. These exception types are returned as a
                    // faulted task so the registry sees them when it awaits, instead of as a throw
                    // from the delegate call. Other exception types still propagate directly.
                    return Task.FromException<IHardwareTransport>(failure);
                }
            };
        }
        if (countUsage is not null)
        {
            // Wraps whatever opener exists at this point, which is already the micro-node wrapper
            // when micro nodes are present. Counting therefore sees every open the registry makes.
            var counted = open ?? (ownership is null ? null
                : new Func<HardwareTransportEndpoint, CancellationToken, Task<IHardwareTransport>>(
                    (endpoint, cancellation) => HardwareTransportFactory.OpenAsync(
                        ownership, endpoint, cancellation)));
            if (counted is null)
                throw new InvalidDataException("hardware_ownership_store_required");
            open = countUsage(counted);
        }
        registry = new HardwareConnectionRegistry(
            capture.LayoutId, RuntimeId, session, feedback, null, open, ownership);
        // Registers manualOutputOwner as the holder of native manual output before any command can
        // run. Later open and close calls name the same object.
        registry.OutputAuthority.InitializeNativeManualHold(manualOutputOwner);
    }

    /// <summary>
    /// Sends one consist function through DispatchFunctionsAsync and then updates the owed-OFF map.
    /// With owe or release set, a failed or uncertain OFF is stored for later retry. For example,
    /// an OFF of F3 that is accepted but EffectUncertain stays owed, and an OFF accepted with
    /// certainty clears it. Functions 0 to 68 are allowed here, wider than the 0 to 28 of
    /// SetManualFunctionAsync.
    /// </summary>
    internal async Task<NativeManualControlResult> SetAutomationFunctionAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        int function,
        bool on,
        CancellationToken cancellation = default,
        Func<string?>? commandProtection = null,
        bool release = false,
        bool owe = false,
        ImmutableArray<int>? positions = null)
    {
        // Owing or releasing only makes sense for an OFF, because the map records OFFs to resend.
        // A request to owe an ON is refused before anything is planned.
        if ((release || owe) && on)
            return NativeManualControlResult.Refuse("invalid_locomotive_value");
        if (function is < 0 or > 68)
            return NativeManualControlResult.Refuse("invalid_locomotive_value");
        var refusal = NativeManualSpeedPlanner.Targets(definition, out var targets);
        if (refusal is not null) return NativeManualControlResult.Refuse(refusal);
        var plan = SoftwareConsistFunctionPlanner.Plan(definition, function, on, positions);
        if (plan.Reason is not null) return NativeManualControlResult.Refuse(plan.Reason);
        if (plan.Commands.IsEmpty)
            return NativeManualControlResult.Refuse("consist_function_route_empty");
        // Each planned row must match exactly one consist target by connection and real DCC
        // address. Single throws if none or several match, and the target copy takes the function
        // and the on/off state.
        var commands = plan.Commands.Select(row => targets.Single(target =>
            target.ConnectionId == row.ConnectionId
            && target.Address == row.RealDccAddress) with
                { Function = function, On = on }).ToImmutableArray();
        // When releasing or owing, the authorization check is skipped and the fence carries no
        // authorization, so an OFF can still go out after the operator's authorization has lapsed.
        // Track power is still required.
        var result = await DispatchFunctionsAsync(
            lease, commands, cancellation, commandProtection,
            admitWithoutPower: release || owe).ConfigureAwait(false);
        lock (manualGate)
        {
            foreach (var command in commands)
            {
                var outcome = (command.ConnectionId, command.Address,
                    command.Function!.Value);
                // Units are matched by record equality with the command sent. A command that was
                // never reached because an earlier unit failed finds no unit and counts as not
                // answered.
                var unit = result.Units.FirstOrDefault(
                    row => row.Command == command);
                // An ON only needs acceptance to clear an owed OFF. An OFF clears only if it was
                // accepted and its effect is certain, and anything else is recorded as owed when
                // owe or release is set.
                if (on && unit is { Result: { Accepted: true } }
                    || !on && unit is { Result.Accepted: true,
                        Result.EffectUncertain: false })
                {
                    owedFunctionOffs.Remove(outcome);
                }
                else if (owe || release)
                {
                    owedFunctionOffs[outcome] = command;
                }
            }
        }
        return result;
    }

    /// <summary>
    /// Single-locomotive function command. It only removes owed OFFs after a confirmed result and
    /// never adds one, so a failed vehicle OFF is not retried later.
    /// </summary>
    internal async Task<NativeManualControlResult> SetVehicleFunctionAsync(
        NativeHardwareOperatingLease lease, Guid vehicleId, Guid connection,
        int address, int function, bool on,
        CancellationToken cancellation = default,
        Func<string?>? commandProtection = null)
    {
        if (function is < 0 or > 68
            || vehicleId == Guid.Empty || connection == Guid.Empty
            || !LocoNetSlotReceiver.IsLocoAddress(address))
            return NativeManualControlResult.Refuse("invalid_locomotive_value");
        var command = new NativeManualUnitCommand(
            vehicleId, connection, address, null, null, function, on);
        var result = await DispatchFunctionsAsync(
            lease, ImmutableCollectionsMarshal.AsImmutableArray([command]),
            cancellation, commandProtection,
            admitWithoutPower: false).ConfigureAwait(false);
        lock (manualGate)
        {
            // Same clearing rule as the consist path: an ON needs acceptance, and an OFF also
            // needs EffectUncertain false.
            if (result.Units.Any(row => row.Command == command
                && row.Result.Accepted
                && (on || !row.Result.EffectUncertain)))
            {
                owedFunctionOffs.Remove((connection, address, function));
            }
        }
        return result;
    }

    /// <summary>
    /// Re-send the OFF of every function whose opposite is owed, as a stable
    /// snapshot. Answered ones leave the set unless a newer command has since
    /// replaced their entry; a still-failing one keeps its owed entry.
    /// </summary>
    internal async Task<ImmutableArray<NativeManualUnitCommand>> RetryOwedFunctionOffsAsync(
        NativeHardwareOperatingLease lease, CancellationToken cancellation = default)
    {
        NativeManualUnitCommand[] owed;
        // The values are copied under manualGate so the awaits below run without the lock, and
        // concurrent function commands can still change the live map.
        lock (manualGate) owed = [.. owedFunctionOffs.Values];
        if (owed.Length == 0) return ImmutableArray<NativeManualUnitCommand>.Empty;
        var sent = ImmutableArray.CreateBuilder<NativeManualUnitCommand>();
        foreach (var command in owed)
        {
            // Each OFF is dispatched alone with admitWithoutPower, so authorization is not
            // required but open output and track power still are.
            var result = await DispatchFunctionsAsync(lease,
                ImmutableCollectionsMarshal.AsImmutableArray([command]), cancellation,
                commandProtection: null, admitWithoutPower: true).ConfigureAwait(false);
            // A refused or uncertain resend leaves the entry in place for the next retry and is
            // not reported as sent.
            if (!result.Accepted || result.EffectUncertain) continue;
            lock (manualGate)
            {
                var outcome = (command.ConnectionId, command.Address, command.Function!.Value);
                // The entry is removed only if it is still the exact command that was resent. For
                // example, if an ON for the same function arrived during the await and replaced
                // the entry, that entry survives.
                if (owedFunctionOffs.TryGetValue(outcome, out var current) && current == command)
                    owedFunctionOffs.Remove(outcome);
            }
            sent.Add(command);
        }
        return sent.ToImmutable();
    }
    /// <summary>
    /// Shared by both function paths. Under manualGate it checks the lease, open output, track
    /// power and optionally authorization, then captures one locomotive fence per distinct
    /// connection from a single authority capture. Outside the lock it dispatches units in order,
    /// rechecking before each one, and stops at the first unaccepted unit. Unlike
    /// DispatchManualAsync, it neither reserves a train slot nor falls back to emergency stops.
    /// </summary>
    private async Task<NativeManualControlResult> DispatchFunctionsAsync(
        NativeHardwareOperatingLease lease,
        ImmutableArray<NativeManualUnitCommand> commands,
        CancellationToken cancellation,
        Func<string?>? commandProtection,
        bool admitWithoutPower)
    {
        var fences = new Dictionary<Guid, LocoNetLocomotiveFence>();
        lock (manualGate)
        {
            var refusal = ManualRefusal(
                lease, requireOpen: true, requireTrackPower: true,
                requireAuthorization: !admitWithoutPower);
            if (refusal is not null) return NativeManualControlResult.Refuse(refusal);
            if (cancellation.IsCancellationRequested)
                return NativeManualControlResult.Refuse("hardware_command_cancelled");
            // A null capture means the output authority holds no current command tenure, so
            // nothing is dispatched.
            var fence = registry.OutputAuthority.Capture();
            if (fence is null) return NativeManualControlResult.Refuse("hardware_authority_stale");
            // The lease is stamped onto the fence. When admitted without power, the authorization
            // is left null so the registry does not check it.
            fence = fence with
            {
                NativeManualLease = lease,
                NativeManualAuthorization = admitWithoutPower
                    ? null : HardwareCommandFence.ComposeNativeManualAuthorization(
                        manualAuthorization, commandProtection)
            };
            // All connection fences derive from the same captured authority fence while manualGate
            // is held. A connection without a locomotive fence refuses the whole batch before
            // anything is sent.
            foreach (var connection in commands.Select(row => row.ConnectionId).Distinct())
            {
                var captured = registry.CaptureLocomotiveFence(connection, fence);
                if (captured is null) return NativeManualControlResult.Refuse("hardware_locomotive_connection_unavailable");
                fences.Add(connection, captured);
            }
        }

        var results = ImmutableArray.CreateBuilder<NativeManualUnitResult>(commands.Length);
        foreach (var command in commands)
        {
            LocoNetLocomotiveDispatch dispatch;
            if (cancellation.IsCancellationRequested)
                dispatch = LocoNetLocomotiveDispatch.Refuse("hardware_command_cancelled", false);
            else
            {
                // Rechecked before every unit because the lease, binding, output or power can
                // change during the previous unit's await.
                var refusal = ManualRefusal(
                    lease, requireOpen: true, requireTrackPower: true,
                    requireAuthorization: !admitWithoutPower);
                dispatch = (refusal is null)
                    ? await registry.SetFunctionAsync(command.ConnectionId, command.Address,
                          command.Function!.Value, command.On!.Value,
                          fences[command.ConnectionId], cancellation).ConfigureAwait(false)
                    : LocoNetLocomotiveDispatch.Refuse(refusal, false);
            }
            results.Add(new NativeManualUnitResult(
                command, dispatch.Result, dispatch.StateConfirmed,
                dispatch.AlreadySatisfied));
            if (dispatch.Result.Accepted) continue;
            // A failure is marked uncertain when any earlier unit was accepted or uncertain, or
            // the failing unit itself is uncertain. For example, units A accepted and B refused
            // return Accepted false, EffectUncertain true, and both unit results.
            var earlier = results.Any(row => row.Result.Accepted
                || row.Result.EffectUncertain);
            return new NativeManualControlResult(false, dispatch.Result.Reason,
                earlier || dispatch.Result.EffectUncertain, results.ToImmutable(),
                ImmutableArray<NativeManualUnitResult>.Empty);
        }
        return new NativeManualControlResult(true, null, false, results.ToImmutable(),
            ImmutableArray<NativeManualUnitResult>.Empty);
    }

    /// <summary>
    /// Consist links read from the locomotive slots of every connected receiver.
    /// Nothing is prepared or commanded.
    /// </summary>
    internal ImmutableArray<LocoNetConsistLink> CaptureConsistLinks()
    {
        var builder = ImmutableArray.CreateBuilder<LocoNetConsistLink>();
        foreach (var connection in registry.Snapshot())
        {
            var snapshot = connection.Runtime;
            // Only connections whose runtime phase is Connected contribute. Registered but
            // disconnected receivers and rows without runtime state are skipped.
            if (snapshot is null || snapshot.Phase != LocoNetConnectionPhase.Connected)
                continue;
            if (!snapshot.LocomotiveSlots.IsDefaultOrEmpty)
            {
                builder.AddRange(LocoNetConsistLink.Read(
                    connection.ConnectionId,
                    snapshot.LocomotiveSlots.Select(observation => observation.Slot)));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Slot notices read from every connected receiver's locomotive slots,
    /// ordered by connection display name, then connection id. Nothing here writes.
    /// </summary>
    internal ImmutableArray<RenvaTor.Runtime.Contracts.LayoutSlotNotice> CaptureSlotNotices()
    {
        var builder = ImmutableArray.CreateBuilder<RenvaTor.Runtime.Contracts.LayoutSlotNotice>();
        foreach (var connection in registry.Snapshot().OrderBy(
            row => row.Configuration.DisplayName,
            StringComparer.OrdinalIgnoreCase).ThenBy(row => row.ConnectionId))
        {
            var snapshot = connection.Runtime;
            // The same Connected-only filter as CaptureConsistLinks. The display name is passed
            // along so each notice can name its receiver.
            if (snapshot is null || snapshot.Phase != LocoNetConnectionPhase.Connected)
                continue;
            if (!snapshot.LocomotiveSlots.IsDefaultOrEmpty)
            {
                builder.AddRange(LocoNetSlotNotices.Read(
                    connection.ConnectionId,
                    connection.Configuration.DisplayName,
                    snapshot.LocomotiveSlots.Select(observation => observation.Slot)));
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>
    /// Release one consist's address on a connection under the native-manual
    /// output fence, held as the train's single pending manual operation.
    /// </summary>
    internal async Task<LocoNetConsistUnlinkResult> UnlinkConsistAsync(
        NativeHardwareOperatingLease lease, Guid trainId, Guid connectionId,
        int address, int topSlot,
        CancellationToken cancellation = default, Func<string?>? commandProtection = null)
    {
        // The address is checked before any lock or fence work, and the result is not marked
        // uncertain because nothing was sent.
        if (!LocoNetSlotReceiver.IsLocoAddress(address))
            return LocoNetConsistUnlinkResult.Refuse("invalid_locomotive_address", false);
        LocoNetLocomotiveFence fence;
        ManualDispatchOperation operation;
        lock (manualGate)
        {
            // Track power is not required for an unlink, but open manual output and authorization
            // are.
            var refusal = ManualRefusal(
                lease, requireOpen: true, requireTrackPower: false,
                requireAuthorization: true);
            if (refusal is not null)
                return LocoNetConsistUnlinkResult.Refuse(refusal, false);
            if (cancellation.IsCancellationRequested)
                return LocoNetConsistUnlinkResult.Refuse("hardware_command_cancelled", false);
            // The train's single slot must be free, and the table is capped at 1024 pending
            // operations across all trains.
            if (manualOperations.ContainsKey(trainId))
                return LocoNetConsistUnlinkResult.Refuse(
                    "native_manual_train_command_pending", false);
            if (manualOperations.Count >= 1024)
                return LocoNetConsistUnlinkResult.Refuse(
                    "hardware_command_queue_full", false);
            var commandFence = registry.OutputAuthority.Capture();
            if (commandFence is null)
                return LocoNetConsistUnlinkResult.Refuse("hardware_authority_stale", false);
            commandFence = commandFence with
            {
                NativeManualLease = lease,
                NativeManualAuthorization = HardwareCommandFence
                    .ComposeNativeManualAuthorization(
                        manualAuthorization, commandProtection)
            };
            var captured = registry.CaptureLocomotiveFence(connectionId, commandFence);
            if (captured is null)
                return LocoNetConsistUnlinkResult.Refuse(
                    "hardware_locomotive_connection_unavailable", false);
            fence = captured;
            // The linked token lets a stop path cancel this unlink through manualOperations while
            // the caller's own token still works.
            operation = new ManualDispatchOperation(
                CancellationTokenSource.CreateLinkedTokenSource(cancellation));
            manualOperations.Add(trainId, operation);
        }
        try
        {
            return await registry.UnlinkConsistAsync(
                connectionId, address, topSlot, fence,
                operation.Cancellation.Token).ConfigureAwait(false);
        }
        finally
        {
            // Always runs, so waiters holding the Completion task are released even when the
            // registry throws. The token source is disposed inside manualGate after removal, so a
            // stop path that cancels under the same lock never reaches a disposed source.
            lock (manualGate)
            {
                manualOperations.Remove(trainId);
                operation.Completion.TrySetResult();
                operation.Cancellation.Dispose();
            }
        }
    }

    internal TurnoutFeedbackReading TurnoutReadingForTests(TurnoutFeedbackAddress address)
    {
        // Test hook. A missing reading yields the default value rather than an exception.
        return feedback.CaptureTurnouts([address]).GetValueOrDefault(address);
    }

    internal SensorReading SensorReadingForTests(SensorAddress address)
    {
        return feedback.Read(address);
    }

    internal void PublishContestedDecoderRoutes(ImmutableArray<(Guid, int)> routes)
    {
        // Passed straight to the output authority, which decides how contested routes affect later
        // fences.
        registry.OutputAuthority.PublishContestedRoutes(routes);
    }

    internal void PublishPhysicalDecoderRoutes(ImmutableArray<(Guid, int)> routes)
    {
        registry.OutputAuthority.PublishPhysicalDecoderRoutes(routes);
    }

    internal bool OutputHeld
    {
        // Read from the output authority on each access, not cached.
        get { return registry.OutputAuthority.OutputHeld; }
    }

    /// <summary>
    /// Replace the LocoNet inventory timing used by later inventories. Tests only.
    /// </summary>
    internal void UseLocoNetInventoryTimingForTest(LocoNetInventoryTiming timing)
    {
        lock (gate) locoNetInventoryTiming = timing;
    }

    /// <summary>
    /// Start one bounded, read-only LocoNet inventory of a connected receiver.
    /// Only one inventory per connection runs at a time; later starts are
    /// refused until it has finished.
    /// </summary>
    internal LocoNetInventoryResult StartLocoNetInventory(Guid connectionId)
    {
        // Runs in four steps: refuse if the runtime is not live, refuse if this connection's job
        // has no outcome yet, open the inventory bus outside the gate, then reserve and launch
        // under the gate after rechecking closing and released.
        NativeHardwareConnectionOwner.LocoNetInventoryJob job;
        LocoNetInventoryTiming timing;
        {
            var refusal = LiveRefusal();
            if (refusal is not null) return InventoryRefused(refusal);
        }
        lock (gate)
        {
            // A job with an Outcome is finished, so a new start may replace it. Only a job still
            // without one blocks the start.
            if (locoNetInventories.TryGetValue(connectionId, out var current)
                && current.Outcome is null)
            {
                return InventoryRefused("loconet_inventory_busy");
            }
            timing = locoNetInventoryTiming ?? LocoNetInventoryTiming.Default;
        }
        // The registry open runs outside gate. The bus and its close action are owned here until
        // the job takes them over.
        var (bus, close, reason) = registry.OpenLocoNetInventory(connectionId, timing);
        if (bus is null)
            return InventoryRefused(reason ?? "loconet_inventory_connection_unavailable");
        // The display name comes from the current registry snapshot, with the connection id's "D"
        // text used when the row is gone.
        var name = registry.Snapshot().FirstOrDefault(
            row => row.ConnectionId == connectionId)?.Configuration.DisplayName
            ?? connectionId.ToString("D");
        lock (gate)
        {
            // Disposal may have begun while the bus was opening. The just-opened bus is closed
            // here because no job will own it.
            if (closing || released)
            {
                close();
                return InventoryRefused("hardware_runtime_changed");
            }
            job = new NativeHardwareConnectionOwner.LocoNetInventoryJob(new CancellationTokenSource());
            locoNetInventories[connectionId] = job;
            // Run is assigned while the gate is held, so DrainLocoNetInventoryAsync cannot see the
            // job without its task.
            job.Run = Task.Run(() => RunLocoNetInventoryAsync(
                job, bus, close, connectionId, name, timing));
        }
        // Accepted with the in-flight flag set and no report, the same shape that
        // ObserveLocoNetInventory returns while a job runs.
        return new LocoNetInventoryResult(true, true, null, null);
    }

    /// <summary>Deliver the finished inventory result, or the in-flight marker.</summary>
    internal LocoNetInventoryResult ObserveLocoNetInventory(Guid connectionId)
    {
        lock (gate)
        {
            // With no job at all, the answer is refused with loconet_inventory_none. With a
            // running job, it is the in-flight marker, and with a finished one, the stored
            // outcome.
            return !locoNetInventories.TryGetValue(connectionId, out var job)
                ? InventoryRefused("loconet_inventory_none")
                : job.Outcome ?? new LocoNetInventoryResult(true, true, null, null);
        }
    }

    /// <summary>The in-flight inventory's completion, for a quiescing host.</summary>
    internal Task<LocoNetInventoryResult> DrainLocoNetInventoryAsync(Guid connectionId)
    {
        lock (gate)
        {
            // Returns the job's own task, so the host awaits the same outcome the job stores. With
            // no started job, an already completed refused result is returned.
            return locoNetInventories.TryGetValue(connectionId, out var job) && job.Run is not null
                ? job.Run
                : Task.FromResult(InventoryRefused("loconet_inventory_none"));
        }
    }

    /// <summary>Cancel any in-flight inventory.</summary>
    private void StopLocoNetInventories()
    {
        NativeHardwareConnectionOwner.LocoNetInventoryJob[] jobs;
        // Jobs are copied under the gate and cancelled outside it. A finished job has already
        // disposed its source, which is why ObjectDisposedException is ignored.
        lock (gate) jobs = [.. locoNetInventories.Values];
        foreach (var job in jobs)
        {
            try { job.Stop.Cancel(); }
            catch (ObjectDisposedException) { }
        }
    }

    /// <summary>
    /// Whether an operating lease, a hosted owner, or the output authority
    /// currently holds output.
    /// </summary>
    private bool OutputHeldBySession()
    {
        lock (gate)
        {
            // A lease or an attached hosted owner counts as holding output even before the output
            // authority reports it.
            if (operatingLease is not null || hostedAttachment is not null) return true;
        }
        // Otherwise output is held when the output authority yields a current fence.
        return registry.OutputAuthority.Capture() is not null;
    }

    private async Task<LocoNetInventoryResult> RunLocoNetInventoryAsync(
        NativeHardwareConnectionOwner.LocoNetInventoryJob job, ILocoNetInventoryBus bus,
        Action close, Guid connectionId, string name, LocoNetInventoryTiming timing)
    {
        LocoNetInventoryResult outcome;
        try
        {
            // The runner gets two continuation predicates: the job not cancelled, and no session
            // holding output. An inventory therefore yields as soon as operation begins.
            var runner = new LocoNetInventoryRunner(
                bus, () => !job.Stop.IsCancellationRequested,
                timing, () => !OutputHeldBySession());
            var (report, reason) = await runner.RunAsync(
                connectionId, name, job.Stop.Token).ConfigureAwait(false);
            // A null report means the runner stopped early. Its reason is used, or
            // loconet_inventory_interrupted when it gave none.
            outcome = report is null
                ? InventoryRefused(reason ?? "loconet_inventory_interrupted")
                : new LocoNetInventoryResult(true, false, LocoNetInventoryWire.From(
                    report, name) with { ConnectionId = connectionId }, null);
        }
        catch (OperationCanceledException) when (job.Stop.IsCancellationRequested)
        {
            outcome = InventoryRefused("loconet_inventory_cancelled");
        }
        catch (Exception failure)
        {
            // No transport literal, cab payload, or operator text; logged by type.
            RuntimeTrace.Write(
                $"loconet inventory failed connection={connectionId:D}: {failure.GetType().Name}");
            outcome = InventoryRefused("loconet_inventory_failed");
        }
        finally
        {
            // The bus is closed on every path, including failure and cancellation.
            close();
        }
        // The outcome is published under the gate so Observe and Start see a consistent finished
        // state. Stop is disposed only after that, and a later Cancel on it is caught in
        // StopLocoNetInventories.
        lock (gate) job.Outcome = outcome;
        job.Stop.Dispose();
        return outcome;
    }

    private static LocoNetInventoryResult InventoryRefused(string reason)
    {
        return new LocoNetInventoryResult(false, false, null, reason);
    }

    /// <summary>
    /// The first time a connection epoch was seen at its current interrogation
    /// count. A higher count restarts the stamp; past 256 entries the oldest
    /// stamps of other connections are pruned.
    /// </summary>
    private readonly object settleGate = new();
    /// <summary>
    /// Keyed by connection and connection epoch, with the interrogation count and the first-seen
    /// timestamp from hardwareClock.
    /// </summary>
    private readonly Dictionary<(Guid ConnectionId, Guid Epoch), (
        long Interrogations, long FirstSeen)> settleStamps = [];

    /// <summary>
    /// Returns the first-seen timestamp for this epoch at this interrogation count, or null for a
    /// count of zero or less or a failing clock. For example, count 1 first seen at t0 returns t0
    /// on each repeat, while count 2 replaces the stamp with now. Snapshot calls this too, so
    /// taking a snapshot also records stamps.
    /// </summary>
    private long? ObserveSettleStamp(
        Guid connection, Guid epoch, long interrogations)
    {
        if (interrogations <= 0) return null;
        long now;
        try { now = hardwareClock.GetTimestamp(); }
        catch (Exception) { return null; }
        lock (settleGate)
        {
            var key = (connection, epoch);
            if (!settleStamps.TryGetValue(key, out var stamp)
                || stamp.Interrogations < interrogations)
            {
                stamp = (interrogations, now);
                settleStamps[key] = stamp;
            }
            // Past 256 entries, up to half the current count of the oldest entries on other
            // connections is removed: at 257 entries, 128 go. The calling connection's own entries
            // are never pruned, so the map can stay above 256.
            if (settleStamps.Count > 256)
            {
                foreach (var old in settleStamps
                    .Where(row => row.Key.ConnectionId != connection)
                    .OrderBy(row => row.Value.FirstSeen)
                    .Take(settleStamps.Count / 2)
                    .Select(row => row.Key).ToArray())
                    settleStamps.Remove(old);
            }
            return stamp.FirstSeen;
        }
    }

    /// <summary>
    /// The elapsed time since first seen is clamped at zero if the clock runs backwards. Any
    /// failure yields null, which callers treat as no settle evidence.
    /// </summary>
    private TimeSpan? SettleAge(
        Guid connection, Guid epoch, long interrogations)
    {
        var stamp = ObserveSettleStamp(connection, epoch, interrogations);
        if (stamp is not long firstSeen) return null;
        try
        {
            var elapsed = hardwareClock.GetElapsedTime(firstSeen);
            return elapsed < TimeSpan.Zero ? TimeSpan.Zero : elapsed;
        }
        catch (Exception) { return null; }
    }

    /// <summary>
    /// Remaining settle time in whole seconds, rounded up. For example, a bound of 3 s and an age
    /// of 1.2 s leave 1.8 s, reported as 2, and an age past the bound or no age reports 0.
    /// </summary>
    private int SettleRemaining(TimeSpan? age)
    {
        if (age is not { } settled) return 0;
        var remaining = SettleBound() - settled;
        return remaining > TimeSpan.Zero
            ? (int)Math.Ceiling(remaining.TotalSeconds) : 0;
    }

    /// <summary>
    /// The age is capped at the bound and rounded to one decimal, with midpoints away from zero.
    /// For example, 1.25 s gives 1.3, while 5 s against a 3 s bound gives 3.0.
    /// </summary>
    private double SettleElapsed(TimeSpan? age)
    {
        var bound = SettleBound();
        return age is { } settled
            ? Math.Round((settled < bound ? settled : bound).TotalSeconds, 1,
                MidpointRounding.AwayFromZero)
            : 0;
    }

    /// <summary>
    /// The bound this runtime's detector settling uses: the bound layout's own
    /// detector debounce, or the timer floor while no layout is supplied.
    /// </summary>
    private TimeSpan SettleBound()
    {
        NativeHardwareLayoutFeedback? feedback;
        // The reference is copied under the gate because CreatePhysicalWorld may set it later.
        lock (gate) feedback = layoutFeedback;
        return feedback is null
            ? HardwareDetectorSettling.Bound
            : HardwareDetectorSettling.BoundFor(
                feedback.Occupancy.LongestDetectorDebounceSteps);
    }

    /// <summary>
    /// Detector-settling evidence across live, interrogated connections: the
    /// youngest settle age, the report count, and connections with no report yet.
    /// </summary>
    internal HardwareDetectorSettling CaptureDetectorSettling()
    {
        lock (gate)
        {
            // Before initialization or after release, there is no evidence to report.
            if (released || !initialized) return HardwareDetectorSettling.Nothing;
        }
        var youngest = TimeSpan.MaxValue;
        var reports = 0L;
        var stampedLinks = 0;
        var unanswered = ImmutableArray.CreateBuilder<Guid>();
        foreach (var entry in registry.Snapshot())
        {
            // Listener rows and rows not in the Connected state are skipped, as are links not yet
            // interrogated or whose transport was released.
            if (entry.Listener is not null || entry.State != "Connected") continue;
            var runtime = entry.Runtime;
            if (runtime is null || runtime.Interrogations <= 0 || runtime.TransportReleased)
                continue;
            var age = SettleAge(entry.ConnectionId, runtime.ConnectionEpoch,
                runtime.Interrogations);
            if (age is not TimeSpan settled) continue;
            stampedLinks++;
            // Report counts are summed with overflow checking, so an overflow throws rather than
            // wrapping.
            reports = checked(reports + runtime.InterrogationReports);
            if (runtime.InterrogationReports == 0) unanswered.Add(entry.ConnectionId);
            if (settled < youngest) youngest = settled;
        }
        // For example, two links aged 4 s and 1 s against a 3 s bound give youngest 1 s and 2 s
        // remaining, so settling is still in progress. With no link stamped, Nothing is returned.
        if (stampedLinks == 0) return HardwareDetectorSettling.Nothing;
        var bound = SettleBound();
        var remaining = bound - youngest;
        if (remaining < TimeSpan.Zero) remaining = TimeSpan.Zero;
        return new HardwareDetectorSettling(
            remaining > TimeSpan.Zero, remaining, youngest, reports, stampedLinks,
            unanswered.ToImmutable()) { Window = bound };
    }

    /// <summary>
    /// Connections on which some address of these consist definitions is
    /// contended by another holder.
    /// </summary>
    internal ImmutableHashSet<Guid> ContestedConnections(
        IEnumerable<SoftwareConsistDefinition> definitions)
    {
        var contested = ImmutableHashSet.CreateBuilder<Guid>();
        foreach (var definition in definitions)
        {
            // A definition whose targets cannot be resolved is skipped silently instead of failing
            // the whole query.
            if (NativeManualSpeedPlanner.Targets(definition, out var targets) is not null)
                continue;
            foreach (var target in targets)
            {
                if (registry.OutputAuthority.ContendedAddress(
                    target.ConnectionId, target.Address) is not null)
                    contested.Add(target.ConnectionId);
            }
        }
        return contested.ToImmutable();
    }

    /// <summary>
    /// Stop a train's units on the given connections at an end stop: contended
    /// units are reported as held elsewhere, standing units are left alone, the
    /// rest get a speed-0 stop, and those that fail fall back to an emergency stop.
    /// </summary>
    internal async Task<ImmutableArray<NativeEndStopUnit>> EndStopTrainAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        bool forward,
        IReadOnlySet<Guid> connections,
        bool explicitHumanStop)
    {
        // Throws unless the lease is the current owner. It first cancels and awaits the train's
        // in-flight operation so its writes cannot follow the stop. A consist that resolves no
        // targets returns an empty list.
        RequireManualOwner(lease);
        if (NativeManualSpeedPlanner.Targets(definition, out var targets) is not null)
            return ImmutableArray<NativeEndStopUnit>.Empty;
        Task pending;
        lock (manualGate)
        {
            manualOperations.TryGetValue(definition.TrainId, out var operation);
            operation?.Cancellation.Cancel();
            pending = operation?.Completion.Task ?? Task.CompletedTask;
        }
        await pending.ConfigureAwait(false);
        var units = new List<NativeEndStopUnit>();
        var owed = new List<NativeManualUnitCommand>();
        // Only targets on the given connections are considered. Each one is sorted as held by
        // another contender, standing (no acquired or commanded motion), or owed a stop.
        foreach (var target in targets.Where(row => connections.Contains(row.ConnectionId)))
        {
            var contender = registry.OutputAuthority.ContendedAddress(
                target.ConnectionId, target.Address);
            if (contender is not null)
                units.Add(new NativeEndStopUnit(target, NativeEndStopOutcome.HeldElsewhere,
                    contender, false));
            else if (!registry.HasAcquiredLocomotiveMotion(target.ConnectionId, target.Address)
                && !registry.MayHoldCommandedMotion(target.ConnectionId, target.Address))
                units.Add(new NativeEndStopUnit(target, NativeEndStopOutcome.Standing, null, false));
            else
                owed.Add(target);
        }
        if (owed.Count == 0) return [.. units];
        var commands = owed.Select(row => row with
        {
            SpeedStep = 0,
            Forward = NativeManualSpeedPlanner.UnitForward(definition, row.LocomotiveId, forward)
        }).ToImmutableArray();
        // endStop relaxes the track-power and authorization requirements and uses no cancellation
        // token, so the stop is not abandoned. The consist-wide emergency-stop fallback is also
        // skipped; the retry pass below handles failures per unit.
        var result = await DispatchManualAsync(
            lease, definition, commands, CancellationToken.None,
            endStop: true).ConfigureAwait(false);
        var retry = new List<(NativeManualUnitCommand Target, string Reason)>();
        foreach (var target in owed)
        {
            // A refused dispatch can leave Units default or shorter than owed. The IsDefault guard
            // and the per-unit lookup send any unanswered unit to the retry pass.
            var pass = result.Units.IsDefault ? null
                : result.Units.FirstOrDefault(row => row.Command.ConnectionId == target.ConnectionId
                    && row.Command.Address == target.Address);
            if (pass is { Result: { Accepted: true, EffectUncertain: false } })
            {
                units.Add(new NativeEndStopUnit(target, NativeEndStopOutcome.Stopped, null, false));
            }
            else
            {
                // The reason used is, in order: the unit's own refusal, the dispatch reason,
                // unconfirmed when the dispatch was uncertain, else superseded.
                retry.Add((target, pass?.Result.Reason
                    ?? result.Reason ?? (result.EffectUncertain
                        ? "native_physical_stop_unconfirmed"
                        : "native_manual_command_superseded")));
            }
        }
        foreach (var entry in retry)
        {
            var target = entry.Target;
            // The retry uses the locomotive safety fence and an emergency stop of that address.
            // Only an explicit human stop may widen to stopping every locomotive on the
            // connection.
            var fence = registry.CaptureLocomotiveSafetyFence(target.ConnectionId, explicitHumanStop);
            var stop = fence is null
                ? HardwareWriteResult.Refuse("hardware_locomotive_connection_unavailable")
                : registry.EmergencyStop(target.ConnectionId, target.Address, fence);
            if (!stop.Accepted && fence is not null && explicitHumanStop)
                stop = registry.EmergencyStopAll(target.ConnectionId, fence);
            // A retry that succeeds is reported Stopped with the original reason and the final
            // flag set. Otherwise the unit is Failed, with unavailable when no fence existed.
            units.Add(stop.Accepted && !stop.EffectUncertain
                ? new NativeEndStopUnit(target, NativeEndStopOutcome.Stopped, entry.Reason, true)
                : new NativeEndStopUnit(target, NativeEndStopOutcome.Failed,
                    fence is null ? "hardware_locomotive_connection_unavailable"
                        : stop.Reason ?? entry.Reason, false));
        }
        return [.. units];
    }

    /// <summary>
    /// The current station-refusal mark of each given connection that has one.
    /// </summary>
    internal ImmutableDictionary<Guid, long> StationRefusalMarks(
        IEnumerable<Guid> connections)
    {
        var marks = ImmutableDictionary.CreateBuilder<Guid, long>();
        // Connections are de-duplicated, and those without a current mark are left out, so
        // StationRefusalsSinceAsync never checks them.
        foreach (var connection in connections.Distinct())
        {
            if (registry.StationRefusalMark(connection) is { } mark)
                marks[connection] = mark;
        }
        return marks.ToImmutable();
    }

    /// <summary>
    /// Connections whose station refused a command since the given marks, or
    /// whose station answers did not settle within <see cref="StationAnswerBound"/>.
    /// </summary>
    internal async Task<ImmutableDictionary<Guid, string>>
        StationRefusalsSinceAsync(ImmutableDictionary<Guid, long> marks)
    {
        var refused = ImmutableDictionary.CreateBuilder<Guid, string>();
        foreach (var (connection, mark) in marks)
        {
            // Connections are handled one after another, each waiting up to StationAnswerBound, so
            // the worst case is five seconds per connection. The delay is not cancelled when
            // settling wins, and a settling task that loses keeps running.
            var settling = registry.SettleStationAnswersAsync(connection);
            var settled = await Task.WhenAny(settling, Task.Delay(StationAnswerBound))
                .ConfigureAwait(false) == settling
                    ? await settling.ConfigureAwait(false) : null;
            // No settled answer within the bound is reported as station_answer_not_received. A
            // settled mark above the baseline means a refusal arrived, and an equal or lower mark
            // means none.
            if (settled is null)
                refused[connection] = "station_answer_not_received";
            else if (settled > mark)
                refused[connection] = "station_refused_command";
        }
        return refused.ToImmutable();
    }

    /// <summary>
    /// Whether a locomotive may hold commanded motion: either its acquired
    /// motion on this runtime or the registry's commanded-motion record says so.
    /// </summary>
    internal bool MayHoldCommandedMotion(Guid connectionId, int address)
    {
        return registry.HasAcquiredLocomotiveMotion(connectionId, address)
            || registry.MayHoldCommandedMotion(connectionId, address);
    }

    /// <summary>Whether a connection's current phase is Connected.</summary>
    internal bool ConnectionLive(Guid connectionId)
    {
        // Goes through the full Snapshot, so it can throw when the runtime keeps changing across
        // three attempts.
        return Snapshot().Connections.FirstOrDefault(
            value => value.ConnectionId == connectionId)?.Phase
                == nameof(LocoNetConnectionPhase.Connected);
    }

    /// <summary>A connection's display name; else a fixed label.</summary>
    internal string ConnectionName(Guid connectionId)
    {
        var connection = Snapshot().Connections.FirstOrDefault(
            value => value.ConnectionId == connectionId);
        return string.IsNullOrWhiteSpace(connection?.DisplayName)
            ? "the command station" : connection.DisplayName;
    }

    /// <summary>
    /// The checks run from cheapest to broadest: owner and lease identity, the authority binding,
    /// then the power assessment. A candidate_track_power_on refusal becomes
    /// native_physical_power_off_required, and any other refusal passes through unchanged.
    /// </summary>
    internal string? CapturePhysicalPreparationRefusal(
        NativeHardwareOperatingLease lease,
        NativePhysicalPowerAdmission admission = NativePhysicalPowerAdmission.RequireOff)
    {
        lock (gate)
        {
            if (closing || released || !initialized || !ReferenceEquals(operatingLease, lease))
                return "native_hardware_owner_changed";
        }
        if (!authority.IsCurrentNativeBinding(lease, RuntimeId, Capture.LayoutId))
            return "native_physical_authority_changed";
        var assessment = ManagedHardwarePowerAssessment.CaptureNative(
            Capture.LayoutId, configuration, registry.Snapshot(), null);
        var refusal = assessment.AdmissionRefusal(admission);
        return refusal is null ? null
            : refusal is "candidate_track_power_on"
                ? "native_physical_power_off_required" : refusal;
    }

    /// <summary>
    /// Demands that the lease is current, belongs to this owner and authority, and is scoped to
    /// this runtime. Only one hosted owner may be attached at a time, and it is published to the
    /// registry outside the gate.
    /// </summary>
    internal NativeHostedOwnerAttachmentToken AttachHostedOwner(
        NativeHardwareOperatingLease lease,
        Organizations.NativePhysicalStartupOwner owner)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(owner);
        NativeHostedOwnerAttachmentToken attachment;
        lock (gate)
        {
            if (closing || released || !initialized
                || !ReferenceEquals(operatingLease, lease)
                || !ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(lease.Authority, authority)
                || lease.Scope.RuntimeId != RuntimeId)
                throw new InvalidOperationException("native_hardware_owner_changed");
            if (hostedAttachment is not null)
                throw new InvalidOperationException("native_hosted_owner_already_attached");
            attachment = new NativeHostedOwnerAttachmentToken(owner, lease);
            hostedAttachment = attachment;
        }
        registry.PublishHostedOwner(owner, attachment.Identity);
        return attachment;
    }

    internal void DetachHostedOwner(NativeHostedOwnerAttachmentToken token)
    {
        ArgumentNullException.ThrowIfNull(token);
        lock (gate)
        {
            // A token whose identity no longer matches is ignored, so a late detach cannot remove
            // a newer attachment.
            if (hostedAttachment is null
                || hostedAttachment.Identity != token.Identity)
                return;
            hostedAttachment = null;
        }
        registry.UnpublishHostedOwner(token.Identity);
    }

    internal void QuiesceHostedListeners() => registry.QuiesceHostedListeners();

    /// <summary>
    /// Any connection reporting power on gives On. Off needs a Connected connection reporting
    /// false, and hosted throttle inputs are ignored. For example, one station off and another with
    /// unknown power gives Off, and no reports at all give Unknown.
    /// </summary>
    internal WiThrottlePowerWireState CaptureObservedTrackPower()
    {
        var sawOn = false;
        var sawOff = false;
        var runtime = Snapshot();
        foreach (var connection in runtime.Connections)
        {
            if (HardwareDriverCodes.IsHostedThrottleInput(connection.DriverType)) continue;
            if (connection.TrackPowerOn == true) sawOn = true;
            else if (connection.Phase == nameof(LocoNetConnectionPhase.Connected)
                && connection.TrackPowerOn == false) sawOff = true;
        }
        return sawOn ? WiThrottlePowerWireState.On
            : sawOff ? WiThrottlePowerWireState.Off : WiThrottlePowerWireState.Unknown;
    }

    /// <summary>
    /// The order matters: hosted listeners are quiesced before the hosted owner drains its
    /// admission, and only then is the attachment detached.
    /// </summary>
    private async Task DrainHostedAttachmentAsync()
    {
        NativeHostedOwnerAttachmentToken? attachment;
        lock (gate) attachment = hostedAttachment;
        if (attachment is null) return;
        registry.QuiesceHostedListeners();
        await attachment.Owner.DrainHostedAdmissionFromHardwareAsync()
            .ConfigureAwait(false);
        DetachHostedOwner(attachment);
    }

    internal async Task<HardwareRuntimeResult> RequestStatusAsync(
        Guid connectionId,
        CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var refusal = LiveRefusal();
            if (refusal is not null) return Result(false, refusal);
            // The registry call is synchronous. Its result is wrapped with a fresh snapshot
            // through Result.
            var result = registry.RequestStatus(connectionId, cancellation);
            return Result(result.Accepted, result.Reason);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Power off needs only a safety fence and no hosted-owner step. Power on needs the operator's
    /// tenure fence and, with a hosted owner attached and power not already known on, first stops
    /// disconnected facing models. If even one train is not stopped, power stays off and the stop
    /// report is returned.
    /// </summary>
    internal async Task<HardwareRuntimeResult> SetTrackPowerAsync(
        Guid connectionId,
        bool on,
        HardwareOperatorIdentity operatorIdentity = default,
        CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var refusal = LiveRefusal();
            if (refusal is not null) return Result(false, refusal);
            if (!on)
            {
                var safety = registry.CaptureTrackPowerSafetyFence(connectionId, true);
                if (safety is null)
                    return Result(false, "hardware_track_power_connection_unavailable");
                var off = registry.TrackPowerOff(connectionId, safety, cancellation);
                return Result(off.Accepted, off.Reason);
            }

            var (fence, fenceRefusal) = registry.CaptureTrackPowerTenure(connectionId, operatorIdentity);
            if (fence is null) return Result(false, fenceRefusal);
            NativeHostedOwnerAttachmentToken? attachment;
            lock (gate) attachment = hostedAttachment;
            TrackPowerOnStopReport? stops = null;
            if (attachment is not null && !PowerKnownOn(connectionId))
            {
                stops = await attachment.Owner.StopDisconnectedFacingModelsForPowerOnAsync(
                    connectionId, attachment.Lease, cancellation).ConfigureAwait(false);
                if (stops is not null && stops.TrainsNotStopped > 0)
                    return Result(false, "hardware_track_power_trains_not_stopped")
                        with { PowerOnStops = stops };
            }
            var turnedOn = registry.TrackPowerOn(connectionId, fence, cancellation);
            return Result(turnedOn.Accepted, turnedOn.Reason) with { PowerOnStops = stops };
        }
        finally { mutation.Release(); }
    }

    private bool PowerKnownOn(Guid connectionId)
    {
        var connection = Snapshot().Connections.FirstOrDefault(
            row => row.ConnectionId == connectionId);
        // The observed state wins, with the commanded state used when nothing was observed. Both
        // unknown counts as not on, so the pre-power-on stop runs.
        return connection is not null
            && (connection.TrackPowerOn ?? connection.TrackPowerCommandedOn).GetValueOrDefault();
    }

    private string? LiveRefusal()
    {
        // Closing or released takes precedence over not initialized, so a runtime being disposed
        // reports hardware_runtime_changed.
        lock (gate)
            return closing || released ? "hardware_runtime_changed"
                : !initialized ? "hardware_runtime_unavailable" : null;
    }

    /// <summary>The registry's hardware-learn observation relay.</summary>
    internal RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnObservationRelay Observations
    {
        get { return registry.Observations; }
    }

    /// <summary>
    /// Learn facts for each enabled saved connection with a valid id.
    /// </summary>
    internal ImmutableArray<RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnConnectionFact>
        LearnConnections()
    {
        // Only enabled saved connections with a parseable, non-empty id are listed. ToDictionary
        // throws if the registry snapshot repeats a connection id.
        var live = registry.Snapshot().ToDictionary(row => row.ConnectionId);
        return ImmutableCollectionsMarshal.AsImmutableArray(
            Capture.Connections
            .Where(saved => saved.IsEnabled && Guid.TryParse(saved.ConnectionId, out var id)
                && id != Guid.Empty)
            .Select(saved =>
            {
                var id = Guid.Parse(saved.ConnectionId);
                live.TryGetValue(id, out var connection);
                var candidate = connection?.Listener;
                // The status is the listener phase when a listener exists, else the registry
                // state, else "Unavailable" for connections the registry does not know.
                var status = candidate?.Phase.ToString() ?? connection?.State ?? "Unavailable";
                return new RenvaTor.Runtime.Core.HardwareLearn.HardwareLearnConnectionFact(
                    id, saved.DriverType, status, saved.SlotNumber ?? 0,
                    CandidateLinkAvailable: candidate is not null
                        || saved.DriverType.Equals("WITHROTTLE", StringComparison.OrdinalIgnoreCase),
                    DtrLineAvailable: saved.DriverType.Equals("HSI88", StringComparison.OrdinalIgnoreCase)
                        || saved.DriverType.Equals("LOCONET_BDL", StringComparison.OrdinalIgnoreCase)
                        || saved.DriverType.Equals("BIDIB_FEEDBACK", StringComparison.OrdinalIgnoreCase));
            }).ToArray());
    }

    /// <summary>
    /// Idempotent. A second call re-registers nothing and reports success only when the stored
    /// issue list is empty. The first call counts as initialized when registration is accepted or
    /// only reconcile-incomplete, bumps version, starts layout feedback, and attaches a micro-node
    /// world once.
    /// </summary>
    internal async Task<RenvaTor.Runtime.Contracts.HardwareRuntimeResult> InitializeAsync(
        CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            bool shuttingDown, done;
            lock (gate)
            {
                shuttingDown = closing || released;
                done = initialized;
            }
            if (shuttingDown) return Result(false, "hardware_runtime_changed");
            if (done) return Result(issues.IsEmpty,
                issues.IsEmpty ? null : "hardware_reconcile_incomplete");

            // Registration runs outside the gate but inside the mutation semaphore, so no other
            // lifecycle call can interleave.
            var registered = await registry.RegisterAsync(configuration, cancellation).ConfigureAwait(false);
            lock (gate)
            {
                issues = [.. registered.Issues];
                initialized = registered.Accepted
                    || registered.Reason == "hardware_reconcile_incomplete";
                version++;
                if (initialized) layoutFeedback?.Start();
                // The world needs both a micro-node host and the constructor's layout definition.
                // The null check prevents a second attach.
                if (initialized && microNodes is not null && resetLayoutDefinition is not null
                    && microNodeWorld is null)
                {
                    microNodeWorld = new(
                        Capture.OrganizationId, resetLayoutDefinition,
                        registry, feedback, authority);
                    microNodes.Attach(microNodeWorld);
                }
            }
            return Result(registered.Accepted, registered.Reason);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Connect and disconnect are refused while an operating lease exists, so a running session
    /// cannot lose or gain a link underneath it.
    /// </summary>
    internal async Task<HardwareRuntimeResult> SetConnectedAsync(
        Guid connectionId,
        bool connected,
        CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            string? dangerous;
            lock (gate)
            {
                dangerous = closing || released ? "hardware_runtime_changed"
                    : !initialized ? "hardware_runtime_unavailable"
                    : operatingLease is null ? null : "hardware_operation_or_setup_active";
            }
            if (dangerous is not null) return Result(false, dangerous);
            // The stored id is parsed with Guid.Parse, which throws for an unparsable value.
            var saved = Capture.Connections.FirstOrDefault(
                row => Guid.Parse(row.ConnectionId) == connectionId);
            if (saved is null) return Result(false, "hardware_connection_missing");
            if (!saved.IsEnabled) return Result(false, "hardware_connection_disabled");
            // A saved, enabled connection absent from the registry reports its plan issue reason,
            // or hardware_driver_not_implemented when it has none.
            if (registry.Snapshot().FirstOrDefault(row => row.ConnectionId == connectionId) is null)
            {
                var refused = issues.FirstOrDefault(row =>
                    Guid.TryParse(row.ConnectionId, out var id) && id == connectionId);
                return Result(false, refused?.Reason ?? "hardware_driver_not_implemented");
            }
            var result = await registry.SetConnectedAsync(
                connectionId, connected, cancellation).ConfigureAwait(false);
            return Result(result.Accepted, result.Reason);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// Optimistic read: it records version, builds every row from the registry and the saved rows,
    /// then returns only if version is unchanged. After three moved attempts it throws. Building a
    /// row also records settle stamps through SettleAge, and every Result call goes through here,
    /// so command results can throw the same way.
    /// </summary>
    internal HardwareRuntimeSnapshot Snapshot()
    {
        for (var attempt = 0; attempt < 3; attempt++)
        {
            long first;
            Dictionary<Guid, HardwareRegisteredConnection> live;
            ImmutableArray<HardwareConnectionIssue> observedIssues;
            bool observedRelease;
            lock (gate)
            {
                first = version; observedRelease = released; observedIssues = issues;
            }
            live = registry.Snapshot().ToDictionary(row => row.ConnectionId);
            var items = ImmutableCollectionsMarshal.AsImmutableArray(
                Capture.Connections.Select(saved =>
                {
                    var id = Guid.Parse(saved.ConnectionId);
                    live.TryGetValue(id, out var connection);
                    var runtime = connection?.Runtime;
                    var listener = connection?.Listener;
                    var refused = observedIssues.FirstOrDefault(row =>
                        Guid.TryParse(row.ConnectionId, out var parsed) && parsed == id);
                    // A disabled connection always shows "Disabled" with
                    // hardware_connection_disabled. Otherwise the listener phase wins over the
                    // registry state, and a connection missing from the registry shows
                    // "Unavailable".
                    var phase = saved.IsEnabled
                        ? (listener?.Phase.ToString() ?? connection?.State ?? "Unavailable")
                        : "Disabled";
                    var reason = saved.IsEnabled
                        ? connection?.Reason ?? listener?.Reason ?? refused?.Reason
                            ?? (connection is null ? "hardware_runtime_unavailable" : null)
                        : "hardware_connection_disabled";
                    // Finished means the listener or transport reports release. Without either, it
                    // means the phase is not an active one and release was not left unconfirmed.
                    // For example, "Faulted" with no runtime counts as finished, while
                    // "Connecting" does not.
                    var finished = listener?.ListenerReleased ?? runtime?.TransportReleased
                        ?? (phase is not ("Opening" or "Connecting" or "Connected" or "Listening")
                            && reason != "hardware_connection_release_unconfirmed");
                    // Power is shown only for a live non-listener row whose last power reading has
                    // a positive sequence and an input epoch, and belongs to the current
                    // connection epoch. A stale reading therefore shows null, not an old value.
                    var trackPowerFresh = listener is null && !observedRelease && phase == "Connected"
                        && !finished && runtime?.TrackPower is { } observed
                            && observed.Sequence > 0 && observed.InputEpoch != Guid.Empty
                            && observed.ConnectionEpoch == runtime.ConnectionEpoch;
                    var probed = listener is null && !observedRelease && phase == "Connected"
                        && !finished && runtime is not null;
                    TimeSpan? probeAge, settleAge;
                    // Unprobed rows or rows with no interrogation yet have no settle age, so both
                    // settle fields read 0.
                    if (!probed || runtime!.Interrogations <= 0)
                    {
                        probeAge = null;
                        settleAge = null;
                    }
                    else
                    {
                        probeAge = SettleAge(
                            id, runtime.ConnectionEpoch, runtime.Interrogations);
                        settleAge = probeAge;
                    }
                    // The operator wording is built from the filtered phase and reason, so it
                    // never sees a raw code that the filters would replace.
                    var operatorState = HardwareConnectionStateCopy.Describe(saved,
                        SafePhase(phase), SafeReason(reason));
                    return new HardwareRuntimeConnection(
                        id, saved.DisplayName, saved.DriverType,
                        SafePhase(phase), SafeReason(reason), finished,
                        trackPowerFresh ? runtime!.TrackPower!.IsOn : null,
                        listener?.LinesWritten ?? runtime?.PacketsWritten ?? 0,
                        runtime?.SensorReports ?? 0,
                        runtime?.TurnoutReports ?? 0)
                    {
                        BindAddress = listener?.ConfiguredBindAddress,
                        BoundPort = listener is null || listener.BoundPort <= 0 ? null : listener.BoundPort,
                        ReachableEndpoints = listener?.ReachableEndpoints ?? [],
                        DiscoveryAdvertised = listener?.DiscoveryAdvertised ?? false,
                        ConnectedClients = listener?.ConnectedClients ?? 0,
                        DiscoveryStatus = listener?.Discovery?.Phase.ToString(),
                        DiscoveryReason = SafeReason(listener?.Discovery?.Reason),
                        DiscoveryInstance = listener?.Discovery?.Instance,
                        AdvertisedEndpoints = listener?.Discovery?.AdvertisedEndpoints ?? [],
                        SignalsNotAtStop = SignalDangerUnset(id),
                        TrackPowerIdle = trackPowerFresh ? runtime!.TrackPower!.Idle : null,
                        TrackPowerStopByAnotherDevice = (trackPowerFresh ? runtime!.TrackPowerStoppedByAnotherDevice : null)?.Kind,
                        TrackPowerStopByAnotherDeviceId = (trackPowerFresh ? runtime!.TrackPowerStoppedByAnotherDevice : null)?.Id,
                        DiscoveryPacketsSent = listener?.Discovery?.PacketsSent ?? 0,
                        DiscoveryResponsesSent = listener?.Discovery?.ResponsesSent ?? 0,
                        DiscoveryWithdrawn = listener?.Discovery?.Withdrawn ?? false,
                        StatusRequestedAtUtc = probed ? runtime!.InterrogatedAtUtc : null,
                        StatusRequests = probed ? runtime!.Interrogations : 0L,
                        StatusReports = probed ? runtime!.InterrogationReports : 0L,
                        SettlingSecondsRemaining = SettleRemaining(settleAge),
                        SettledAfterSeconds = SettleElapsed(settleAge),
                        CanRequestStatus = Declares(saved.DriverType, connection, probed,
                            HardwareDriverOperation.StatusRequest),
                        CanInventoryLocoNet = probed && registry.SupportsLocoNetInventory(id),
                        CanSwitchTrackPower = Declares(saved.DriverType, connection, probed,
                            HardwareDriverOperation.TrackPower),
                        ReportsTrackPower = ManagedHardwarePowerAssessment.ReportsTrackPowerState(saved.DriverType),
                        TrackPowerCommandedOn = probed && !ManagedHardwarePowerAssessment.ReportsTrackPowerState(saved.DriverType)
                            ? runtime!.CommandedTrackPowerOn : null,
                        Simulated = probed ? runtime!.Simulated : null,
                        CanReadCabInput = Declares(saved.DriverType, connection, probed,
                            HardwareDriverOperation.CabInput),
                        Nce = probed ? runtime!.Nce : null,
                        DccEx = probed ? runtime!.DccEx : null,
                        Z21 = probed ? runtime!.Z21 : null,
                        XpressNet = probed ? runtime!.XpressNet : null,
                        Ecos = probed ? runtime!.Ecos : null,
                        Jmri = probed ? runtime!.Jmri : null,
                        Marklin = probed ? runtime!.Marklin : null,
                        Hsi88 = probed ? runtime!.Hsi88 : null,
                        OperatorState = operatorState.State,
                        OperatorDetail = operatorState.Detail
                    };
                }).ToArray());
            lock (gate)
            {
                // Output holding is read at this final check, so it reflects the moment the
                // snapshot is accepted.
                if (first == version)
                    return new HardwareRuntimeSnapshot(
                        RuntimeId, Capture.MountId, Capture.OrganizationId, Capture.LayoutId,
                        Capture.CatalogRevision, Capture.DefinitionRevision,
                        !observedRelease, registry.OutputAuthority.OutputHeld, items);
            }
        }
        throw new InvalidDataException("hardware_runtime_unavailable");
    }

    internal HardwareLayoutFeedbackResult ReadLayoutFeedback(int offset, string? filter)
    {
        lock (gate)
        {
            // Released is checked first, so a disposed runtime reports changed rather than
            // unavailable.
            if (released)
                return new HardwareLayoutFeedbackResult(
                    false, null, "hardware_runtime_changed");
            if (!initialized || layoutFeedback is null)
                return new HardwareLayoutFeedbackResult(
                    false, null, "hardware_layout_feedback_unavailable");
            // The capture runs while the gate is held, so layoutFeedback cannot be swapped during
            // it.
            return layoutFeedback.Capture(offset, filter);
        }
    }

    private HardwareRuntimeResult Result(bool success, string? reason = null)
    {
        return new HardwareRuntimeResult(success, Snapshot(), SafeReason(reason));
    }

    /// <summary>
    /// Whether a connection's driver declares the operation. When asking with a
    /// live row, the row's own operations decide; when asking without one, it
    /// does not; otherwise the driver's declaration decides.
    /// </summary>
    private static bool Declares(string driverType, HardwareRegisteredConnection? live,
        bool asking, HardwareDriverOperation operation)
    {
        // A live row's Operations flags must contain every bit of the operation. For example,
        // flags StatusRequest|TrackPower asking for TrackPower give true, while asking for
        // CabInput gives false.
        if (asking && live is not null)
            return (live.Operations & operation) == operation;
        if (asking) return false;
        // Without a probed row, the static driver declaration decides. A driver code that cannot
        // be normalised counts as not declaring.
        try
        {
            return HardwareDriverRuntimes.Declares(
                HardwareDriverCodes.Normalize(driverType), operation);
        }
        catch (InvalidDataException) { return false; }
    }

    /// <summary>
    /// A host may observe only the owner's bounded lifecycle vocabulary. An
    /// exception, component name, endpoint, path, driver field, or imported
    /// identity is never copied across the lower-layer boundary.
    /// </summary>
    private static string SafePhase(string phase) => phase is
        "Disabled" or "Unavailable" or "Registered" or "Connecting"
        or "Opening" or "Created" or "Faulted" or "Connected" or "Listening"
        or "Disconnected" or "Closed" ? phase : "Unavailable";
    /// <summary>
    /// Reason prefixes that SafeReason accepts beyond its fixed list, under the same length and
    /// character limits.
    /// </summary>
    private static readonly string[] DriverReasonPrefixes = [
        "nce_", "dccex_", "z21_", "xpressnet_", "ecos_", "jmri_", "marklin_",
        "micro_node_", "mqtt_feedback_"];
    /// <summary>
    /// Reasons on the fixed list pass as they are. A reason with a known prefix passes only when it
    /// is at most 64 characters of lowercase letters, digits and underscores. For example,
    /// "z21_timeout" passes, while "z21_Timeout" or anything unlisted becomes
    /// hardware_runtime_unavailable.
    /// </summary>
    private static string? SafeReason(string? reason)
    {
        return reason switch
        {
            null => null,
            "connection_cancelled" or "connection_closed" or "connection_runtime_failed"
            or "connection_not_actuating" or "connection_tenure_lost_after_write"
            or "connection_tenure_mismatch" or "connection_verification_denied"
            or "duplicate_follow_on_echo" or "follow_on_ack_opcode_mismatch"
            or "follow_on_timeout" or "handshake_timeout"
            or "hardware_authority_stale" or "hardware_baud_invalid"
            or "hardware_command_cancelled" or "hardware_connection_ambiguous"
            or "hardware_connection_cancelled" or "hardware_connection_disabled"
            or "hardware_connection_failed" or "hardware_connection_identity_invalid"
            or "hardware_connection_missing" or "hardware_connection_not_live"
            or "hardware_connection_release_unconfirmed" or "hardware_connection_stop_incomplete"
            or "hardware_driver_not_implemented" or "hardware_endpoint_invalid"
            or "hardware_port_invalid" or "hardware_pulse_off_failed"
            or "hardware_reconcile_incomplete" or "hardware_reconciliation_interrupted"
            or "hardware_registry_closed" or "hardware_runtime_changed"
            or "hardware_runtime_unavailable" or "hardware_serial_device_invalid"
            or "hardware_serial_port_access_denied" or "hardware_serial_port_held_by_renvator"
            or "hardware_serial_port_in_use" or "hardware_serial_port_not_found"
            or "hardware_operation_or_setup_active"
            or "hardware_status_request_unavailable"
            or "hardware_track_power_connection_unavailable"
            or "hardware_track_power_operator_unknown" or "hardware_track_power_trains_not_stopped"
            or "hardware_transport_invalid" or "hardware_transport_kind_invalid"
            or "hardware_transport_not_implemented" or "hardware_transport_open_failed"
            or "hardware_transport_owned" or "input_worker_failed" or "loconet_clock_failed"
            or "loconet_input_changed" or "loconet_input_cursor_invalid"
            or "loconet_input_history_gap" or "loconet_input_unavailable"
            or "loconet_reply_lane_busy"
            or "loconet_switch_request_refused" or "maintenance_worker_failed"
            or "output_worker_failed" or "sensor_input_tenure_lost"
            or "transport_dispose_failed"
            or "transport_eof" or "transport_read_failed" or "transport_write_failed"
            or "transport_write_incomplete" or "turnout_pulse_off_failed"
                => reason,
            _ when (reason.StartsWith("withrottle_", StringComparison.Ordinal)
                    || reason.StartsWith("hosted_cab_", StringComparison.Ordinal)
                    || reason.StartsWith("hsi88_", StringComparison.Ordinal)
                    || DriverReasonPrefixes.Any(prefix =>
                        reason.StartsWith(prefix, StringComparison.Ordinal)))
                && reason.Length <= 64
                && reason.All(c => c is >= 'a' and <= 'z' or >= '0' and <= '9' or '_')
                    => reason,
            _ => "hardware_runtime_unavailable"
        };
    }

    /// <summary>
    /// Closing is set first, so LiveRefusal and inventory starts refuse from here on. The steps
    /// then run in order: cancel inventories, end the operating lease, detach micro nodes, dispose
    /// the registry and layout feedback. Released is set only after all of them, so if a step
    /// throws, a later call runs them again.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await mutation.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                if (released) return;
                // The version bump makes any Snapshot already in progress rebuild with closing in
                // effect.
                if (!closing) { closing = true; version++; }
            }
            // Cancel running inventories before the operating core ends.
            StopLocoNetInventories();
            await EndOperatingCoreAsync().ConfigureAwait(false);
            if (microNodes is not null && microNodeWorld is not null)
                await microNodes.DetachAsync(microNodeWorld).ConfigureAwait(false);
            await registry.DisposeAsync().ConfigureAwait(false);
            if (layoutFeedback is not null) await layoutFeedback.DisposeAsync().ConfigureAwait(false);
            lock (gate) { released = true; version++; }
        }
        finally { mutation.Release(); }
    }

    internal SensorFeedbackCapture BeginSensorCalibrationCapture(
        NativeHardwareOperatingLease lease,
        SensorAddress first,
        SensorAddress second)
    {
        ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(first);
        ArgumentNullException.ThrowIfNull(second);

        lock (gate)
        {
            // The same owner, lease and authority identity test as AttachHostedOwner, without the
            // runtime-scope check. A mismatch throws rather than returning a reason.
            if (closing || released || !initialized
                || !ReferenceEquals(operatingLease, lease)
                || !ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(lease.Authority, authority))
                throw new InvalidOperationException("native_hardware_owner_changed");
            return feedback.BeginCapture(first, second);
        }
    }

    internal string? CaptureManualControlRefusal(NativeHardwareOperatingLease lease)
    {
        // All three requirements apply: open output, track power on, and valid authorization.
        return ManualRefusal(lease, requireOpen: true, requireTrackPower: true,
            requireAuthorization: true);
    }

    internal string? CaptureManualControlRefusal(
        NativeHardwareOperatingLease lease, out bool onlyPowerWithheld)
    {
        return ManualRefusal(lease, true, true, true, out onlyPowerWithheld);
    }

    internal string? CaptureManualControlRefusal(
        NativeHardwareOperatingLease lease, out bool onlyPowerWithheld,
        IReadOnlySet<Guid>? powerScope)
    {
        // The power scope narrows which connections' power state is considered. See ManualRefusal
        // for how it combines with connections that ran this tenure.
        return ManualRefusal(lease, true, true, true, out onlyPowerWithheld, powerScope);
    }

    internal Task<HardwareWriteResult> BeginManualControlAsync(
        NativeHardwareOperatingLease lease, CancellationToken cancellation = default,
        Func<string?>? currentAuthorization = null, Guid? trainId = null)
    {
        // Synchronous underneath, and it never allows power-off preparation.
        return Task.FromResult(TryBeginManualControl(
            lease, cancellation, currentAuthorization, false, trainId));
    }

    /// <summary>
    /// Opens native manual output for this owner. Open output is not required, since that is what
    /// this call creates, and with allowPowerOffPreparation set, track power is not required
    /// either. The authorization is checked before opening and published only when the output
    /// authority actually opened.
    /// </summary>
    internal HardwareWriteResult TryBeginManualControl(
        NativeHardwareOperatingLease lease, CancellationToken cancellation = default,
        Func<string?>? currentAuthorization = null, bool allowPowerOffPreparation = false,
        Guid? trainId = null)
    {
        lock (manualGate)
        {
            if (cancellation.IsCancellationRequested)
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            var refusal = ManualRefusal(
                lease, requireOpen: false, requireTrackPower: !allowPowerOffPreparation,
                requireAuthorization: true);
            if (refusal is not null) return HardwareWriteResult.Refuse(refusal);
            var pending = BeginPendingRefusalLocked(trainId);
            if (pending is not null) return HardwareWriteResult.Refuse(pending);
            // A supplied authorization replaces the stored one. Otherwise the previously published
            // delegate is checked again.
            var authorization = currentAuthorization ?? manualAuthorization;
            var authorizationRefusal = HardwareCommandFence.ReadNativeManualAuthorization(authorization);
            if (authorizationRefusal is not null) return HardwareWriteResult.Refuse(authorizationRefusal);
            var opened = registry.OutputAuthority.OpenNativeManual(manualOutputOwner, lease);
            // Written under manualGate and with Volatile, so ManualRefusal's unlocked read sees
            // the new delegate once output is open.
            if (opened) Volatile.Write(ref manualAuthorization, authorization);
            return opened
                ? new HardwareWriteResult(true, null, false)
                : HardwareWriteResult.Refuse("native_manual_output_held");
        }
    }

    /// <summary>
    /// Caller must hold manualGate. The train's own pending command always refuses. With output
    /// already open, other trains' commands may run alongside. With output closed, any
    /// still-draining command blocks reopening, for example one operation left over after a hold.
    /// </summary>
    private string? BeginPendingRefusalLocked(Guid? trainId)
    {
        if (trainId is Guid train && manualOperations.ContainsKey(train))
            return "native_manual_train_command_pending";
        if (ManualOutputOpen) return null;
        return manualOperations.Count == 0 ? null : "native_manual_commands_pending";
    }

    internal bool ManualOutputOpen
    {
        get { return registry.OutputAuthority.NativeManualOpen(manualOutputOwner); }
    }

    internal Task HoldManualControlAsync(NativeHardwareOperatingLease lease, string reason)
    {
        RequireManualOwner(lease);
        // Owner identity is checked first and throws on mismatch.
        return HoldManualOperationsAsync(reason);
    }

    /// <summary>
    /// Closes native output and cancels every pending operation in one manualGate section.
    /// In-flight loops then fail their next ManualRefusal with output held, even before their token
    /// is observed. The returned task completes when every operation and the output write drain
    /// have finished.
    /// </summary>
    private Task HoldManualOperationsAsync(string reason)
    {
        ManualDispatchOperation[] operations;
        HardwareWriteDrain drain;
        lock (manualGate)
        {
            drain = registry.OutputAuthority.CloseNativeManual(manualOutputOwner, reason);
            operations = [.. manualOperations.Values];
            foreach (var operation in operations) operation.Cancellation.Cancel();
        }
        return Task.WhenAll(operations.Select(row => row.Completion.Task)
            .Append(drain.Completion));
    }

    /// <summary>
    /// 0 to 128 are accepted. Step 1 is an emergency stop, step 0 a normal speed-0 stop to every
    /// unit, and 2 or more goes through the speed planner. For a consist with no commandable power
    /// units, steps 0 and 1 succeed as standing, while higher steps are refused.
    /// </summary>
    internal Task<NativeManualControlResult> SetManualSpeedAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        int speedStep,
        bool forward,
        SpeedController speeds,
        CancellationToken cancellation = default,
        Func<string?>? commandProtection = null,
        RuntimeSourceAdmission? runtimeSource = null,
        SourceTenureProof? runtimeSourceProof = null)
    {
        if (speedStep is < 0 or > 128 || speeds is null)
            return Task.FromResult(NativeManualControlResult.Refuse("speed_step_invalid"));
        var refusal = NativeManualSpeedPlanner.Targets(definition, out var targets);
        if (refusal is not null)
            return Task.FromResult(speedStep <= 1 && NothingToStop(refusal)
                ? Standing() : NativeManualControlResult.Refuse(refusal));
        if (speedStep == 1) return StopManualTrainAsync(lease, definition);
        if (speedStep == 0)
        {
            var stops = targets.Select(row => row with
            {
                SpeedStep = 0,
                Forward = NativeManualSpeedPlanner.UnitForward(definition, row.LocomotiveId, forward)
            }).ToImmutableArray();
            return DispatchManualAsync(lease, definition, stops, cancellation,
                commandProtection, runtimeSource, runtimeSourceProof);
        }
        return SetManualSpeedAsync(lease,
            NativeManualSpeedPlanner.Plan(definition, speedStep, forward, speeds),
            cancellation, commandProtection, runtimeSource, runtimeSourceProof);
    }

    /// <summary>
    /// The plan must still line up with the consist: the same count and, position by position, the
    /// same locomotive, connection and address, a step of 2 to 128 and a direction. For example, a
    /// two-command plan for a three-unit consist is refused as consist_units_invalid.
    /// </summary>
    internal Task<NativeManualControlResult> SetManualSpeedAsync(
        NativeHardwareOperatingLease lease,
        NativeManualSpeedPlan plan,
        CancellationToken cancellation = default,
        Func<string?>? commandProtection = null,
        RuntimeSourceAdmission? runtimeSource = null,
        SourceTenureProof? runtimeSourceProof = null)
    {
        if (plan is null || plan.RequestedSpeedStep is < 2 or > 128)
            return Task.FromResult(NativeManualControlResult.Refuse("speed_step_invalid"));
        if (plan.Reason is not null)
            return Task.FromResult(NativeManualControlResult.Refuse(plan.Reason));
        if (!plan.CanDispatch)
            return Task.FromResult(NativeManualControlResult.Refuse("target_speed_unresolved"));
        var refusal = NativeManualSpeedPlanner.Targets(plan.Definition, out var targets);
        if (refusal is not null)
            return Task.FromResult(NativeManualControlResult.Refuse(refusal));
        var commands = plan.Commands;
        if (commands.Length != targets.Length || commands.Where((row, index) =>
                row.LocomotiveId != targets[index].LocomotiveId
                || row.ConnectionId != targets[index].ConnectionId
                || row.Address != targets[index].Address
                || row.SpeedStep is not (>= 2 and <= 128)
                || row.Forward is null).Any())
            return Task.FromResult(NativeManualControlResult.Refuse("consist_units_invalid"));
        return DispatchManualAsync(lease, plan.Definition, commands, cancellation,
            commandProtection, runtimeSource, runtimeSourceProof);
    }

    internal Task<NativeManualControlResult> SetManualFunctionAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        int function,
        bool on,
        CancellationToken cancellation = default,
        Func<string?>? commandProtection = null,
        RuntimeSourceAdmission? runtimeSource = null,
        SourceTenureProof? runtimeSourceProof = null)
    {
        // The range here is 0 to 28, narrower than the 0 to 68 of the automation and vehicle
        // paths.
        if (function is < 0 or > 28)
            return Task.FromResult(NativeManualControlResult.Refuse("invalid_locomotive_value"));
        var refusal = NativeManualSpeedPlanner.Targets(definition, out var targets);
        if (refusal is not null)
            return Task.FromResult(NativeManualControlResult.Refuse(refusal));
        var plan = SoftwareConsistFunctionPlanner.Plan(definition, function, on);
        if (plan.Reason is not null)
            return Task.FromResult(NativeManualControlResult.Refuse(plan.Reason));
        var commands = plan.Commands.Select(row => targets.Single(target =>
            target.ConnectionId == row.ConnectionId
            && target.Address == row.RealDccAddress) with
                { Function = function, On = on }).ToImmutableArray();
        return DispatchManualAsync(lease, definition, commands, cancellation,
            commandProtection, runtimeSource, runtimeSourceProof);
    }

    /// <summary>
    /// The main consist dispatcher. Power-on and end stops skip the track-power check, end stops
    /// also skip authorization, and every stop kind must carry only speed step 0. Under manualGate
    /// it checks refusals, the per-train slot and the 1024 cap. It then captures a certified fence
    /// and one locomotive fence per connection before reserving the train slot. The units are sent
    /// in order with a recheck before each, and a partial failure, supersession or lost admission
    /// triggers emergency stops unless this is a power-on or end stop.
    /// </summary>
    private async Task<NativeManualControlResult> DispatchManualAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        ImmutableArray<NativeManualUnitCommand> commands,
        CancellationToken cancellation,
        Func<string?>? commandProtection = null,
        RuntimeSourceAdmission? runtimeSource = null,
        SourceTenureProof? runtimeSourceProof = null,
        bool powerOnStop = false,
        bool endStop = false,
        bool serviceStop = false)
    {
        var fences = new Dictionary<Guid, LocoNetLocomotiveFence>();
        var requirePower = !powerOnStop && !endStop;
        // The train's own connections become the power scope, so power is judged on the buses this
        // train uses.
        IReadOnlySet<Guid> trainBuses = commands.Select(row => row.ConnectionId).ToHashSet();
        var requireAuthorization = !endStop;
        var stopOnly = powerOnStop || endStop || serviceStop;
        // An ArgumentException is thrown here, not a refusal, because a stop request carrying
        // motion is a caller error.
        if (stopOnly && commands.Any(row => row.SpeedStep != 0))
            throw new ArgumentException("A stop dispatch carries only speed step 0.", nameof(commands));
        ManualDispatchOperation operation;
        lock (manualGate)
        {
            var refusal = ManualRefusal(lease, true, requirePower, requireAuthorization, trainBuses);
            if (refusal is not null) return NativeManualControlResult.Refuse(refusal);
            if (cancellation.IsCancellationRequested)
                return NativeManualControlResult.Refuse("hardware_command_cancelled");
            if (manualOperations.ContainsKey(definition.TrainId))
                return NativeManualControlResult.Refuse("native_manual_train_command_pending");
            if (manualOperations.Count >= 1024)
                return NativeManualControlResult.Refuse("hardware_command_queue_full");
            var fence = registry.OutputAuthority.Capture();
            if (fence is null) return NativeManualControlResult.Refuse("hardware_authority_stale");
            fence = fence with
            {
                NativeManualLease = lease,
                NativeManualAuthorization = endStop
                    ? null : HardwareCommandFence.ComposeNativeManualAuthorization(
                        manualAuthorization, commandProtection),
                RuntimeSource = runtimeSource,
                RuntimeSourceProof = runtimeSourceProof,
                StopOnly = stopOnly
            };
            // The output authority may reject the runtime-source certificate. That happens before
            // any connection fence is captured or the slot is taken.
            var certificateRefusal = registry.OutputAuthority.CertificateRefusal(fence);
            if (certificateRefusal is not null)
                return NativeManualControlResult.Refuse(certificateRefusal);
            foreach (var connection in commands.Select(row => row.ConnectionId).Distinct())
            {
                var captured = registry.CaptureLocomotiveFence(connection, fence);
                if (captured is null)
                    return NativeManualControlResult.Refuse(LocomotiveConnectionRefusal(connection));
                fences.Add(connection, captured);
            }
            operation = new ManualDispatchOperation(
                CancellationTokenSource.CreateLinkedTokenSource(cancellation));
            manualOperations.Add(definition.TrainId, operation);
        }

        var results = ImmutableArray.CreateBuilder<NativeManualUnitResult>();
        try
        {
            foreach (var command in commands)
            {
                LocoNetLocomotiveDispatch dispatch;
                // The operation token is linked to the caller's token and can also be cancelled by
                // stop paths. Once cancelled, the remaining units are recorded as cancelled
                // without sending.
                if (operation.Cancellation.IsCancellationRequested)
                    dispatch = LocoNetLocomotiveDispatch.Refuse("hardware_command_cancelled", false);
                else
                {
                    var refusal = ManualRefusal(lease, true, requirePower, requireAuthorization, trainBuses);
                    if (refusal is not null)
                        dispatch = LocoNetLocomotiveDispatch.Refuse(refusal, false);
                    else if (command.SpeedStep is int speedStep)
                        dispatch = await registry.SetSpeedAsync(command.ConnectionId, command.Address,
                            speedStep, command.Forward!.Value, fences[command.ConnectionId],
                            operation.Cancellation.Token).ConfigureAwait(false);
                    else
                        dispatch = await registry.SetFunctionAsync(command.ConnectionId, command.Address,
                            command.Function!.Value, command.On!.Value, fences[command.ConnectionId],
                            operation.Cancellation.Token).ConfigureAwait(false);
                }
                results.Add(new NativeManualUnitResult(
                    command, dispatch.Result, dispatch.StateConfirmed,
                    dispatch.AlreadySatisfied));
                if (dispatch.Result.Accepted) continue;
                var uncertain = results.Any(row => row.Result.Accepted
                    || row.Result.EffectUncertain);
                // If anything may already have reached the track, the whole consist is
                // emergency-stopped so no unit keeps moving alone.
                var stops = uncertain && !powerOnStop && !endStop
                    ? StopManualTargets(definition)
                    : ImmutableArray<NativeManualUnitResult>.Empty;
                return new NativeManualControlResult(false, dispatch.Result.Reason,
                    uncertain, results.ToImmutable(), stops);
            }
            // Checked again after the last unit, because a supersession or lost admission during
            // the final await must still stop the train. For example, all units accepted but the
            // lease revoked mid-write returns failure with stops attached.
            if (operation.Cancellation.IsCancellationRequested
                || ManualRefusal(lease, true, requirePower, requireAuthorization, trainBuses) is not null)
            {
                var reason = operation.Cancellation.IsCancellationRequested
                    ? "native_manual_command_superseded"
                    : ManualRefusal(lease, true, requirePower, requireAuthorization, trainBuses);
                var stops = powerOnStop || endStop
                    ? ImmutableArray<NativeManualUnitResult>.Empty
                    : StopManualTargets(definition);
                // Here EffectUncertain is true whenever any unit result was recorded at all.
                return new NativeManualControlResult(false, reason, results.Count != 0,
                    results.ToImmutable(), stops);
            }
            return new NativeManualControlResult(true, null, false, results.ToImmutable(),
                ImmutableArray<NativeManualUnitResult>.Empty);
        }
        finally
        {
            lock (manualGate)
            {
                // Always releases the train slot and completes the operation, so stop paths
                // awaiting Completion cannot hang. The token source is disposed under the lock
                // after removal.
                manualOperations.Remove(definition.TrainId);
                operation.Completion.TrySetResult();
                operation.Cancellation.Dispose();
            }
        }
    }

    internal string? CaptureManualStopRefusal(NativeHardwareOperatingLease lease)
    {
        // Like manual control, but without requiring track power.
        return ManualRefusal(lease, requireOpen: true, requireTrackPower: false,
            requireAuthorization: true);
    }

    /// <summary>
    /// A device reset needs the current owner, binding and open manual output; the driver itself
    /// refuses a reset pulse while track power is not on.
    /// </summary>
    private string? CaptureDeviceResetRefusal(NativeHardwareOperatingLease lease)
    {
        return ManualRefusal(lease, requireOpen: true, requireTrackPower: false,
            requireAuthorization: false);
    }

    internal Task<NativeManualControlResult> StopBeforePowerOnAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        Guid connectionId,
        bool forward,
        CancellationToken cancellation = default)
    {
        // Only the consist's units on the connection about to be powered get a speed-0 stop. A
        // consist with none there succeeds without dispatch.
        var refusal = NativeManualSpeedPlanner.Targets(definition, out var targets);
        if (refusal is not null)
            return Task.FromResult(NothingToStop(refusal)
                ? Standing() : NativeManualControlResult.Refuse(refusal));
        var commands = targets.Where(row => row.ConnectionId == connectionId)
            .Select(row => row with
            {
                SpeedStep = 0,
                Forward = NativeManualSpeedPlanner.UnitForward(definition, row.LocomotiveId, forward)
            }).ToImmutableArray();
        if (commands.IsEmpty)
            return Task.FromResult(new NativeManualControlResult(true, null, false,
                ImmutableArray<NativeManualUnitResult>.Empty,
                ImmutableArray<NativeManualUnitResult>.Empty));
        // powerOnStop drops the power requirement, because power is still off at this point.
        return DispatchManualAsync(lease, definition, commands, cancellation, powerOnStop: true);
    }

    /// <summary>
    /// Emergency-stops the consist right away while manualGate is held, without waiting for the
    /// superseded operation. The returned task completes only after that operation has finished
    /// too. CompleteStopAsync puts the stop results in the stops list, not in Units.
    /// </summary>
    internal Task<NativeManualControlResult> StopManualTrainAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        bool explicitHumanStop = false)
    {
        RequireManualOwner(lease);
        var refusal = NativeManualSpeedPlanner.Targets(definition, out _);
        if (refusal is not null)
            return Task.FromResult(NothingToStop(refusal)
                ? Standing() : NativeManualControlResult.Refuse(refusal));
        Task pending;
        ImmutableArray<NativeManualUnitResult> stops;
        lock (manualGate)
        {
            manualOperations.TryGetValue(definition.TrainId, out var operation);
            operation?.Cancellation.Cancel();
            pending = operation?.Completion.Task ?? Task.CompletedTask;
            stops = StopManualTargets(definition, explicitHumanStop);
        }
        return CompleteStopAsync(pending, stops);
    }

    /// <summary>
    /// Tries a gentle stop first: units with acquired motion get speed 0, and units with neither
    /// acquired nor commanded motion are reported as already stopped. If any unit fits neither
    /// group, or the dispatch is not fully confirmed, it escalates to StopManualTrainAsync. For
    /// example, with three units, two moving and one standing, two speed-0 writes go out and one
    /// synthesized result is appended.
    /// </summary>
    internal async Task<NativeManualControlResult> ServiceStopManualTrainAsync(
        NativeHardwareOperatingLease lease,
        SoftwareConsistDefinition definition,
        bool forward,
        CancellationToken cancellation = default)
    {
        RequireManualOwner(lease);
        var refusal = NativeManualSpeedPlanner.Targets(definition, out var targets);
        if (refusal is not null)
            return NothingToStop(refusal) ? Standing() : NativeManualControlResult.Refuse(refusal);
        var writable = targets.Where(row =>
            registry.HasAcquiredLocomotiveMotion(row.ConnectionId, row.Address)).ToImmutableArray();
        var standing = targets.Where(row =>
            !registry.HasAcquiredLocomotiveMotion(row.ConnectionId, row.Address)
            && !registry.MayHoldCommandedMotion(row.ConnectionId, row.Address)).ToImmutableArray();
        if (writable.Length + standing.Length != targets.Length)
            return await StopManualTrainAsync(lease, definition).ConfigureAwait(false);
        // Standing units get an accepted result flagged as already satisfied but not
        // state-confirmed, since nothing was written to them.
        var stood = standing.Select(row => new NativeManualUnitResult(
            row with { SpeedStep = 0 }, new HardwareWriteResult(true, null, false),
            false, true)).ToImmutableArray();
        Task pending;
        lock (manualGate)
        {
            manualOperations.TryGetValue(definition.TrainId, out var operation);
            operation?.Cancellation.Cancel();
            pending = operation?.Completion.Task ?? Task.CompletedTask;
        }
        await pending.ConfigureAwait(false);
        if (writable.IsEmpty)
        {
            // With nothing to write, the shorter ManualRefusal overload still requires open
            // output, track power and authorization. Any refusal escalates to an emergency stop
            // instead of reporting success.
            if (ManualRefusal(lease, requireOpen: true) is not null)
                return await StopManualTrainAsync(lease, definition).ConfigureAwait(false);
            return new NativeManualControlResult(true, null, false, stood,
                ImmutableArray<NativeManualUnitResult>.Empty);
        }
        var commands = writable.Select(row => row with
        {
            SpeedStep = 0,
            Forward = NativeManualSpeedPlanner.UnitForward(definition, row.LocomotiveId, forward)
        }).ToImmutableArray();
        var result = await DispatchManualAsync(
            lease, definition, commands, cancellation, serviceStop: true).ConfigureAwait(false);
        // Success requires every written unit to be accepted and certain, with exactly one result
        // per command. A partial answer escalates.
        if (result.Accepted && !result.EffectUncertain
            && !result.Units.IsDefaultOrEmpty && result.Units.Length == commands.Length
            && result.Units.All(row => row.Result.Accepted && !row.Result.EffectUncertain))
            return result with { Units = result.Units.AddRange(stood) };
        return await StopManualTrainAsync(lease, definition).ConfigureAwait(false);
    }

    /// <summary>
    /// Uses the same per-train reservation as UnlinkConsistAsync: no track power required, the slot
    /// taken under manualGate, and released in finally. The registry's takeover details are copied
    /// into the result field by field.
    /// </summary>
    internal async Task<NativeDecoderTakeoverResult> TakeoverDecoderAsync(
        NativeHardwareOperatingLease lease, Guid trainId, Guid connectionId, int address,
        CancellationToken cancellation = default, Func<string?>? commandProtection = null)
    {
        if (!LocoNetSlotReceiver.IsLocoAddress(address))
            return NativeDecoderTakeoverResult.Refuse("invalid_locomotive_address");
        LocoNetLocomotiveFence fence;
        ManualDispatchOperation operation;
        lock (manualGate)
        {
            var refusal = ManualRefusal(
                lease, requireOpen: true, requireTrackPower: false,
                requireAuthorization: true);
            if (refusal is not null) return NativeDecoderTakeoverResult.Refuse(refusal);
            if (cancellation.IsCancellationRequested)
                return NativeDecoderTakeoverResult.Refuse("hardware_command_cancelled");
            if (manualOperations.ContainsKey(trainId))
                return NativeDecoderTakeoverResult.Refuse("native_manual_train_command_pending");
            if (manualOperations.Count >= 1024)
                return NativeDecoderTakeoverResult.Refuse("hardware_command_queue_full");
            var commandFence = registry.OutputAuthority.Capture();
            if (commandFence is null)
                return NativeDecoderTakeoverResult.Refuse("hardware_authority_stale");
            commandFence = commandFence with
            {
                NativeManualLease = lease,
                NativeManualAuthorization = HardwareCommandFence
                    .ComposeNativeManualAuthorization(
                        manualAuthorization, commandProtection)
            };
            var captured = registry.CaptureLocomotiveFence(connectionId, commandFence);
            if (captured is null)
                return NativeDecoderTakeoverResult.Refuse(LocomotiveConnectionRefusal(connectionId));
            fence = captured;
            operation = new ManualDispatchOperation(
                CancellationTokenSource.CreateLinkedTokenSource(cancellation));
            manualOperations.Add(trainId, operation);
        }
        try
        {
            var taken = await registry.TakeoverAsync(
                connectionId, address, fence, operation.Cancellation.Token).ConfigureAwait(false);
            return new NativeDecoderTakeoverResult(
                taken.Result.Accepted, taken.Result.Reason, taken.Result.EffectUncertain,
                taken.Exclusive, taken.SlotNumber, taken.PreviousControllerId,
                taken.ObservedSpeed128, taken.RampWrites);
        }
        finally
        {
            lock (manualGate)
            {
                manualOperations.Remove(trainId);
                operation.Completion.TrySetResult();
                operation.Cancellation.Dispose();
            }
        }
    }

    internal Task<NativeManualControlResult> StopAllManualTrainsAsync(
        NativeHardwareOperatingLease lease, bool explicitHumanStop = false,
        IReadOnlySet<Guid>? skipConnections = null)
    {
        // Stops every locomotive on each capable connection, optionally skipping some, without
        // turning track power off.
        return StopManualConnectionsAsync(lease, false, explicitHumanStop, skipConnections);
    }

    internal Task<NativeManualControlResult> PowerOffManualAsync(NativeHardwareOperatingLease lease)
    {
        // Turns track power off on every power-capable connection instead of stopping locomotives.
        return StopManualConnectionsAsync(lease, true);
    }

    /// <summary>
    /// The manual hold starts first, closing output and cancelling pending operations. The stop
    /// writes are then issued at once with safety fences, before those operations have drained.
    /// Each connection's result is recorded as a synthetic command with an empty vehicle id and
    /// address 0, with speed step 1 for a stop or On false for power off.
    /// </summary>
    private Task<NativeManualControlResult> StopManualConnectionsAsync(
        NativeHardwareOperatingLease lease, bool powerOff, bool explicitHumanStop = false,
        IReadOnlySet<Guid>? skipConnections = null)
    {
        RequireManualOwner(lease);
        var held = HoldManualOperationsAsync(
            powerOff ? "native_manual_power_off" : "native_manual_all_stopped");
        var results = ImmutableArray.CreateBuilder<NativeManualUnitResult>();
        foreach (var connection in registry.Snapshot().Where(row =>
            !HardwareDriverCodes.IsHostedThrottleInput(row.Configuration.DriverType)
            && (powerOff ? row.Configuration.CanTrackPower : row.Configuration.CanLocoControl)
            && skipConnections?.Contains(row.ConnectionId) != true))
        {
            var fence = powerOff
                ? registry.CaptureTrackPowerSafetyFence(connection.ConnectionId, false)
                : registry.CaptureLocomotiveSafetyFence(connection.ConnectionId, explicitHumanStop);
            var stop = fence is null
                ? HardwareWriteResult.Refuse("hardware_locomotive_connection_unavailable")
                : powerOff
                    ? registry.TrackPowerOff(connection.ConnectionId, fence, default)
                    : registry.EmergencyStopAll(connection.ConnectionId, fence);
            results.Add(new NativeManualUnitResult(
                new NativeManualUnitCommand(Guid.Empty, connection.ConnectionId, 0,
                    powerOff ? null : 1, null, null, powerOff ? false : null),
                stop, false, false));
        }
        return CompleteStopAsync(held, results.ToImmutable());
    }

    /// <summary>
    /// A failed row is excused when the same connection also has an accepted row at address 0,
    /// meaning an emergency stop of everything there succeeded. For example, a refused stop at
    /// address 3 followed by an accepted stop-all on that connection is not a failure.
    /// </summary>
    private static async Task<NativeManualControlResult> CompleteStopAsync(
        Task pending, ImmutableArray<NativeManualUnitResult> results)
    {
        await pending.ConfigureAwait(false);
        var failed = results.FirstOrDefault(row => !row.Result.Accepted
            && !results.Any(other => other.Command.ConnectionId == row.Command.ConnectionId
                && other.Command.Address == 0 && other.Result.Accepted));
        return new NativeManualControlResult(failed is null, failed?.Result.Reason,
            results.Any(row => row.Result.EffectUncertain),
            ImmutableArray<NativeManualUnitResult>.Empty, results);
    }

    /// <summary>
    /// Emergency-stops each target with a safety fence. A refused stop with a fence falls back to
    /// stopping every locomotive on that connection. Once a stop-all succeeds, the remaining
    /// targets on that connection are skipped. Each unit result carries speed step 1, marking an
    /// emergency stop.
    /// </summary>
    private ImmutableArray<NativeManualUnitResult> StopManualTargets(
        SoftwareConsistDefinition definition, bool explicitHumanStop = false)
    {
        if (NativeManualSpeedPlanner.Targets(definition, out var targets) is not null)
            return ImmutableArray<NativeManualUnitResult>.Empty;
        var results = ImmutableArray.CreateBuilder<NativeManualUnitResult>();
        var stoppedAll = new HashSet<Guid>();
        foreach (var target in targets)
        {
            if (stoppedAll.Contains(target.ConnectionId)) continue;
            // explicitHumanStop is passed to the safety-fence capture. A missing fence yields a
            // refusal with no stop-all attempt.
            var fence = registry.CaptureLocomotiveSafetyFence(target.ConnectionId, explicitHumanStop);
            var stop = fence is null
                ? HardwareWriteResult.Refuse(LocomotiveConnectionRefusal(target.ConnectionId))
                : registry.EmergencyStop(target.ConnectionId, target.Address, fence);
            results.Add(new NativeManualUnitResult(target with { SpeedStep = 1 }, stop, false, false));
            if (stop.Accepted || fence is null) continue;
            var all = registry.EmergencyStopAll(target.ConnectionId, fence);
            results.Add(new NativeManualUnitResult(
                new NativeManualUnitCommand(Guid.Empty, target.ConnectionId, 0, 1, null, null, null),
                all, false, false));
            if (all.Accepted) stoppedAll.Add(target.ConnectionId);
        }
        return results.ToImmutable();
    }

    /// <summary>
    /// Only this exact refusal means the consist has nothing to stop. Every other targeting refusal
    /// is returned as a refusal.
    /// </summary>
    private static bool NothingToStop(string refusal) => refusal == "no_commandable_power_units";

    private static NativeManualControlResult Standing()
    {
        return new NativeManualControlResult(true, null, false,
            ImmutableArray<NativeManualUnitResult>.Empty,
            ImmutableArray<NativeManualUnitResult>.Empty);
    }

    private string? ManualRefusal(
        NativeHardwareOperatingLease lease, bool requireOpen, bool requireTrackPower = true,
        bool requireAuthorization = true, IReadOnlySet<Guid>? powerScope = null)
    {
        return ManualRefusal(lease, requireOpen, requireTrackPower, requireAuthorization,
            out _, powerScope);
    }

    /// <summary>
    /// Checks run in a fixed order, and the first failure wins: owner and lease identity, the
    /// authority binding, open output, authorization (only with both requireOpen and
    /// requireAuthorization), power assessment issues, scoped links not connected, then power off.
    /// onlyPowerWithheld is set only on the power-related returns.
    /// </summary>
    private string? ManualRefusal(
        NativeHardwareOperatingLease lease, bool requireOpen, bool requireTrackPower,
        bool requireAuthorization, out bool onlyPowerWithheld,
        IReadOnlySet<Guid>? powerScope = null)
    {
        onlyPowerWithheld = false;
        lock (gate)
        {
            if (closing || released || !initialized || lease is null
                || !ReferenceEquals(operatingLease, lease)
                || !ReferenceEquals(lease.Owner, this))
                return "native_hardware_owner_changed";
        }
        if (!authority.IsCurrentNativeBinding(lease, RuntimeId, Capture.LayoutId))
            return "native_manual_authority_lost";
        if (requireOpen && !registry.OutputAuthority.NativeManualOpen(manualOutputOwner))
            return "native_manual_output_held";
        if (requireOpen && requireAuthorization)
        {
            var authorization = HardwareCommandFence.ReadNativeManualAuthorization(
                Volatile.Read(ref manualAuthorization));
            if (authorization is not null) return authorization;
        }
        var registered = registry.Snapshot();
        // With a scope, the assessment covers connections that ran this tenure plus the scope.
        // Without one, null is passed to the assessment.
        var power = ManagedHardwarePowerAssessment.CaptureNative(
            Capture.LayoutId, configuration, registered,
            powerScope is null ? null : registered
                .Where(row => row.RanThisTenure)
                .Select(row => row.ConnectionId)
                .Concat(powerScope).ToHashSet());
        // Without a track-power requirement, a readback-unsupported issue is ignored. Every other
        // issue still refuses.
        var issue = power.Issues.FirstOrDefault(row => requireTrackPower
            || row.Reason != "candidate_track_power_readback_unsupported");
        if (issue is not null)
        {
            onlyPowerWithheld = requireTrackPower && power.OnlyPowerWithheld;
            return issue.Reason;
        }
        // A scoped connection that is not connected or missing, and never ran this tenure, refuses
        // as not connected before power is judged.
        if (requireTrackPower && powerScope is not null && power.Scoped.Any(row =>
            powerScope.Contains(row.ConnectionId)
            && row.State is HardwareConnectionPowerState.NotConnected
                or HardwareConnectionPowerState.Missing
            && !registered.Any(entry => entry.ConnectionId == row.ConnectionId
                && entry.RanThisTenure)))
            return "hardware_connection_not_connected";
        // Power is off on a relevant connection that is in scope, or counts when there is no scope
        // at all. An out-of-scope connection counts too while it is not connected or missing.
        if (requireTrackPower && power.Scoped.Any(row =>
            row.PowerRelevant && !row.PowerIsOn
            && (powerScope is null || powerScope.Contains(row.ConnectionId)
                || row.State is HardwareConnectionPowerState.NotConnected
                    or HardwareConnectionPowerState.Missing)))
        {
            onlyPowerWithheld = power.OnlyPowerWithheld;
            return "native_manual_track_power_not_on";
        }
        return null;
    }

    private string LocomotiveConnectionRefusal(Guid connection)
    {
        // Distinguishes a link that ran during this tenure and is now unavailable from one that
        // was never connected.
        return registry.Snapshot().Any(row => row.ConnectionId == connection && row.RanThisTenure)
            ? "hardware_locomotive_connection_unavailable"
            : "hardware_connection_not_connected";
    }

    private void RequireManualOwner(NativeHardwareOperatingLease lease)
    {
        lock (gate)
        {
            // Closing is not checked here, unlike ManualRefusal. Stop paths that only call this
            // therefore still run while disposal is ending the lease.
            if (released || !initialized || lease is null
                || !ReferenceEquals(operatingLease, lease)
                || !ReferenceEquals(lease.Owner, this))
                throw new InvalidOperationException("native_hardware_owner_changed");
        }
    }

    internal bool UsesAuthority(SessionAuthority expected) => ReferenceEquals(authority, expected);

    /// <summary>
    /// Hands out at most one lease. A second call throws while one is active, and the authority
    /// issues the lease against this runtime's scope.
    /// </summary>
    internal async Task<NativeHardwareOperatingLease> BeginOperatingAsync(
        CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                if (closing || released || !initialized)
                    throw new InvalidOperationException("hardware_runtime_unavailable");
                if (operatingLease is not null)
                    throw new InvalidOperationException("hardware_operation_or_setup_active");
            }
            var scope = new NativeSessionScope(
                Capture.MountId, Capture.OrganizationId, Capture.LayoutId,
                Capture.CatalogRevision, Capture.DefinitionRevision, RuntimeId);
            var lease = authority.BeginNativeHardwareOperation(this, scope);
            lock (gate) operatingLease = lease;
            return lease;
        }
        finally { mutation.Release(); }
    }

    internal async Task<SessionAuthorityResult> BindOperatingSessionAsync(
        NativeHardwareOperatingLease lease, Guid sessionId, long expectedGeneration,
        Guid requestId, CancellationToken cancellation = default,
        NativePhysicalPowerAdmission admission = NativePhysicalPowerAdmission.RequireOff)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // Binding is done while power is off, as requested by the admission mode, and
                // serialized with every other mutation.
                if (closing || released || !ReferenceEquals(operatingLease, lease))
                    throw new InvalidOperationException("native_hardware_owner_changed");
            }
            return await registry.BindNativeSessionWhileOffAsync(
                configuration, lease, sessionId, expectedGeneration, requestId,
                cancellation, admission).ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    internal async Task EndOperatingAsync(NativeHardwareOperatingLease lease)
    {
        await mutation.WaitAsync().ConfigureAwait(false);
        try
        {
            lock (gate)
            {
                // Throws for a lease other than the current one, so an old caller cannot end a
                // newer operating period.
                if (!ReferenceEquals(operatingLease, lease))
                    throw new InvalidOperationException("native_hardware_owner_changed");
            }
            await EndOperatingCoreAsync().ConfigureAwait(false);
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// The hosted owner drains first. Then manual operations are held, the output write drain
    /// captured and the authority revoked, and all three awaited together. Only after that is the
    /// route catalog retired and the operation ended. The lease field is cleared last, so
    /// RequireManualOwner keeps admitting stop calls while the drain runs.
    /// </summary>
    private async Task EndOperatingCoreAsync()
    {
        NativeHardwareOperatingLease? lease;
        lock (gate) lease = operatingLease;
        if (lease is null) return;
        await DrainHostedAttachmentAsync().ConfigureAwait(false);
        var held = HoldManualOperationsAsync("native_hardware_observation_only");
        var writes = registry.OutputAuthority.CaptureWriteDrain();
        var revoked = authority.RevokeNative(lease);
        await Task.WhenAll(held, writes.Completion, revoked.Completion).ConfigureAwait(false);
        registry.OutputAuthority.RetirePhysicalRouteCatalog();
        authority.EndNativeHardwareOperation(lease);
        lock (manualGate) Volatile.Write(ref manualAuthorization, null);
        lock (gate) operatingLease = null;
    }

    /// <summary>
    /// Version-checked like Snapshot, and it also rechecks released and initialized. Before
    /// initialization or after release, it returns an empty snapshot.
    /// </summary>
    internal NativePhoneTelemetrySnapshot SnapshotPhoneTelemetry(ConsistAddressPoolSnapshot pool)
    {
        ArgumentNullException.ThrowIfNull(pool);
        var now = DateTimeOffset.UtcNow;
        for (var attempt = 0; attempt < 3; attempt++)
        {
            long first;
            bool observedRelease, observedInitialized;
            lock (gate)
            {
                first = version; observedRelease = released; observedInitialized = initialized;
            }
            if (observedRelease || !observedInitialized)
                return NativePhoneTelemetrySnapshot.Empty(pool, now);
            var connections = registry.Snapshot();
            var throttles = new List<NativePhoneThrottleTelemetry>();
            HardwareRegisteredConnection? station = null;
            var stationPriority = -1;
            bool? trackPower = null;
            var trackPowerAgreed = true;
            var sawLive = false;
            foreach (var connection in connections)
            {
                if (!CountsForStationHealth(connection)) continue;
                var priority = StationPriority(connection);
                // The station is the row with the highest priority. Ties go to the ordinally
                // smallest display name, so the choice is stable between calls.
                if (station is null || priority > stationPriority
                    || priority == stationPriority && string.CompareOrdinal(
                        connection.Configuration.DisplayName, station.Configuration.DisplayName) < 0)
                {
                    station = connection;
                    stationPriority = priority;
                }
                if (!IsLiveCommandStation(connection)) continue;
                sawLive = true;
                // Power is agreed only when every live station reports a fresh reading and they
                // all match. For example, one station on and one off gives not agreed, which
                // reports power off and not known.
                if (CurrentTrackPower(connection) is not bool on) trackPowerAgreed = false;
                else if (trackPower is null) trackPower = on;
                else if (trackPower != on) trackPowerAgreed = false;
                foreach (var observation in connection.Runtime!.LocomotiveSlots)
                {
                    if (LocoNetSlotReceiver.IsLocoAddress(observation.Slot.Address))
                        throttles.Add(ProjectThrottle(connection.ConnectionId, observation));
                }
            }
            // With no live station, power is unknown, whatever the loop left behind.
            if (!sawLive)
            {
                trackPowerAgreed = false;
                trackPower = null;
            }
            // Throttles are ordered by source connection, then throttle id, then observation
            // sequence.
            throttles.Sort((left, right) =>
            {
                var bySource = left.SourceConnectionId.CompareTo(right.SourceConnectionId);
                if (bySource != 0) return bySource;
                var byThrottle = string.CompareOrdinal(left.ThrottleId, right.ThrottleId);
                return byThrottle != 0
                    ? byThrottle : left.ObservationSequence.CompareTo(right.ObservationSequence);
            });
            var hardware = new NativePhoneHardwareTelemetry(
                station?.Configuration.DisplayName,
                station is not null && IsLiveCommandStation(station),
                WireStationState(station),
                trackPowerAgreed && trackPower.GetValueOrDefault(),
                trackPowerAgreed && trackPower.HasValue,
                pool.BoundCount, pool.Count, now);
            lock (gate)
            {
                if (first == version && released == observedRelease
                    && initialized == observedInitialized)
                    return new NativePhoneTelemetrySnapshot(hardware, throttles);
            }
        }
        throw new InvalidDataException("hardware_runtime_unavailable");
    }

    private static NativePhoneThrottleTelemetry ProjectThrottle(
        Guid connectionId, LocoNetSlotObservation observation)
    {
        var slot = observation.Slot;
        int speed;
        bool forward, motionKnown;
        bool? emergencyStopped;
        // An up-consisted slot or unknown motion reports speed 0, forward, motion unknown and stop
        // state unknown.
        if (slot.UpConsisted || slot.LastKnownMotion is null)
        {
            speed = 0;
            forward = true;
            motionKnown = false;
            emergencyStopped = null;
        }
        else if (slot.LastKnownMotion.Speed128 == 1)
        {
            // Speed128 of 1 is reported as an emergency stop at speed 0 that keeps the last
            // direction.
            speed = 0;
            forward = slot.LastKnownMotion.Forward;
            motionKnown = true;
            emergencyStopped = true;
        }
        else
        {
            speed = slot.LastKnownMotion.Speed128;
            forward = slot.LastKnownMotion.Forward;
            motionKnown = true;
            emergencyStopped = false;
        }
        var functions = new Dictionary<int, bool>();
        // Only functions 0 to 28 whose state the slot knows are included. Unknown ones are left
        // out instead of shown as off.
        for (var function = 0; function <= 28; function++)
        {
            if (slot.Function(function) is bool state) functions[function] = state;
        }
        return new NativePhoneThrottleTelemetry(
            slot.Address.ToString(CultureInfo.InvariantCulture), observation.CabId ?? "",
            speed, 128, forward, null, emergencyStopped, functions, motionKnown,
            connectionId, observation.ConnectionEpoch, observation.InputEpoch,
            observation.Sequence);
    }

    private static bool CountsForStationHealth(HardwareRegisteredConnection row)
    {
        // Hosted input servers, listener rows and receive-only drivers are not command stations
        // and never take part in station selection or power agreement.
        var driver = row.Configuration.DriverType;
        if (HardwareConnectionCapabilities.IsHostedInputServer(driver) || row.Listener is not null)
            return false;
        return HardwareConnectionCapabilities.Find(driver)?.IsReceiveOnly != true;
    }

    private static bool IsLiveCommandStation(HardwareRegisteredConnection row)
    {
        if (!CountsForStationHealth(row) || row.State != "Connected") return false;
        var runtime = row.Runtime;
        return runtime is not null && runtime.Phase == LocoNetConnectionPhase.Connected
            && !runtime.TransportReleased;
    }

    private static bool? CurrentTrackPower(HardwareRegisteredConnection row)
    {
        if (!IsLiveCommandStation(row)) return null;
        var runtime = row.Runtime!;
        // The same freshness rule as Snapshot's power field: a positive sequence, a non-empty
        // input epoch, and the current connection epoch.
        return runtime.TrackPower is { } observed && observed.Sequence > 0
            && observed.InputEpoch != Guid.Empty
            && observed.ConnectionEpoch == runtime.ConnectionEpoch
                ? observed.IsOn : null;
    }

    private static int StationPriority(HardwareRegisteredConnection row)
    {
        // connected 5, connecting 3, error 2, anything else 1.
        return WireStationState(row) switch
        {
            "connected" => 5,
            "connecting" => 3,
            "error" => 2,
            _ => 1
        };
    }

    private static string WireStationState(HardwareRegisteredConnection? row)
    {
        if (row is null || row.Runtime?.TransportReleased == true) return "disconnected";
        // "Connected" counts as connected only when the runtime phase agrees. Otherwise it is
        // shown as connecting, like Opening.
        return row.State switch
        {
            "Connected" when row.Runtime?.Phase == LocoNetConnectionPhase.Connected => "connected",
            "Connected" or "Connecting" or "Opening" => "connecting",
            "Faulted" => "error",
            _ => "disconnected"
        };
    }

    internal ConnectionTurnoutSettings TurnoutSettingsForReset(Guid connection)
    {
        return registry.TurnoutSettingsOf(connection);
    }

    /// <summary>
    /// Held under the mutation semaphore for the whole reset step, including waiting for the
    /// pulse-off. The step must still be part of a freshly built reset plan, and both of its
    /// outputs must be complete. An extended-aspect step writes two point outputs in one accessory
    /// command, and any other step must be in pulse mode.
    /// </summary>
    internal async Task<LocoNetPulseDispatch> DispatchDeviceResetTurnoutAsync(
        NativeHardwareOperatingLease lease,
        NativePhysicalDeviceResetTurnout step,
        CancellationToken cancellation = default)
    {
        await mutation.WaitAsync(cancellation).ConfigureAwait(false);
        try
        {
            var refusal = CaptureDeviceResetRefusal(lease);
            if (refusal is not null) return LocoNetPulseDispatch.Refuse(refusal);
            // Accessory addresses 1 to 2048 are accepted. Without an extended aspect, the position
            // must be Closed or Thrown.
            if (resetLayoutDefinition is null || step is null || step.ConnectionId == Guid.Empty
                || step.Address is < 1 or > 2048
                || step.ExtendedAspect is null
                    && step.Position is not (TurnoutPosition.Closed or TurnoutPosition.Thrown))
                return LocoNetPulseDispatch.Refuse("turnout_reset_definition_unavailable");
            NativePhysicalDeviceResetPlan plan;
            try
            {
                plan = NativePhysicalDeviceReset.BuildPlan(resetLayoutDefinition, TurnoutSettingsForReset);
            }
            catch (InvalidDataException)
            {
                return LocoNetPulseDispatch.Refuse("turnout_reset_definition_invalid");
            }
            // Record equality with a step of the rebuilt plan. Any change in the layout or turnout
            // settings makes the caller's step stale.
            if (!plan.Turnouts.Contains(step))
                return LocoNetPulseDispatch.Refuse("turnout_reset_step_changed");
            var output = TurnoutFeedbackAddress.Native(step.ConnectionId, step.Address);
            if (feedback.IncompleteOutput(output) is not null
                || step.ExtendedAspect is not null
                    && feedback.IncompleteOutput(output with { Points = 2 }) is not null)
                return LocoNetPulseDispatch.Refuse("turnout_output_incomplete");
            if (step.ExtendedAspect is int aspect)
            {
                if (ThreeWayTurnout.Points(step.Position) is not { } points
                    || step.ExtendedAddressing is not { } addressing
                    || NmraExtendedAccessory.Build(step.ExtendedAddress, addressing, aspect)
                        is not { } accessory)
                    return LocoNetPulseDispatch.Refuse("turnout_reset_definition_invalid");
                var extendedFence = registry.CaptureDeviceResetTurnoutFence(
                    lease, step.ConnectionId, step.Address, points.Item1);
                if (extendedFence is null)
                    return LocoNetPulseDispatch.Refuse("turnout_reset_connection_unavailable");
                var address = TurnoutFeedbackAddress.Native(step.ConnectionId, step.Address);
                return await registry.SetExtendedAccessoryAsync(
                    step.ConnectionId, step.Address, accessory,
                    [(address, points.Item1), (address with { Points = 2 }, points.Item2)],
                    extendedFence, cancellation, null).ConfigureAwait(false);
            }
            if (!step.PulseMode)
                return LocoNetPulseDispatch.Refuse("turnout_reset_continuous_unsupported");
            var fence = registry.CaptureDeviceResetTurnoutFence(
                lease, step.ConnectionId, step.Address, step.Position);
            if (fence is null)
                return LocoNetPulseDispatch.Refuse("turnout_reset_connection_unavailable");
            var dispatched = await registry.SetTurnoutAsync(
                step.ConnectionId, step.Address, step.Position, fence, cancellation, null,
                new TurnoutOutputSettings(step.SendSwitchOff, step.DwellMs)).ConfigureAwait(false);
            // The pulse-off is awaited before returning, so the mutation semaphore is still held
            // until the output is switched off.
            if (dispatched.PulseOff is { } pulseOff) await pulseOff.ConfigureAwait(false);
            return dispatched;
        }
        finally { mutation.Release(); }
    }

    /// <summary>
    /// The epoch of the connection's currently open signal-output tenure.
    /// Observation only: it takes no output fence and writes nothing, and
    /// without a current native binding there is no epoch to expose.
    /// </summary>
    internal Guid? CurrentSignalOutputEpoch(
        NativeHardwareOperatingLease lease, Guid connectionId)
    {
        RequireManualOwner(lease);
        // Ownership throws on mismatch. A lost binding returns null instead of throwing.
        if (!authority.IsCurrentNativeBinding(
            lease, RuntimeId, Capture.LayoutId)) return null;
        return registry.CurrentSignalOutputEpoch(connectionId);
    }

    internal PoweredTurnoutRuntime CreateRouteControlPoints(
        NativeHardwareOperatingLease lease,
        LayoutRuntimeDefinition definition,
        Func<string?> currentAuthorization,
        IReadOnlyDictionary<TurnoutIdentity, RestoredTurnoutPlacement>? history = null)
    {
        RequireManualOwner(lease);
        ArgumentNullException.ThrowIfNull(currentAuthorization);
        // The definition must be for this layout and hash-identical to the configuration snapshot.
        // Otherwise route control could drive outputs the runtime did not register.
        if (definition is null || definition.LayoutId != Capture.LayoutId
            || definition.HardwareConfiguration.Sha256 != configuration.Sha256)
            throw new InvalidDataException("native_manual_layout_changed");
        // The fence callback is evaluated at each use, so route control stops as soon as the lease
        // or authorization lapses.
        return history is null
            ? new PoweredTurnoutRuntime(
                definition, RuntimeId, registry, feedback,
                () => CaptureRouteControlFence(lease, currentAuthorization))
            : PoweredTurnoutRuntime.Restore(
                definition, RuntimeId, registry, feedback, history,
                () => CaptureRouteControlFence(lease, currentAuthorization));
    }

    /// <summary>
    /// An output fence for one route control, or none when the native
    /// operating tenure or the given authorization no longer holds.
    /// </summary>
    private HardwareCommandFence? CaptureRouteControlFence(
        NativeHardwareOperatingLease lease,
        Func<string?> currentAuthorization)
    {
        // Both the stored manual authorization (inside ManualRefusal) and the caller's own
        // delegate must currently allow output.
        if (ManualRefusal(
                lease, requireOpen: true, requireTrackPower: true,
                requireAuthorization: true) is not null
            || HardwareCommandFence.ReadNativeManualAuthorization(currentAuthorization) is not null)
        {
            return null;
        }
        var captured = registry.OutputAuthority.Capture();
        return captured is null ? null : captured with
        {
            NativeManualLease = lease,
            NativeManualAuthorization = currentAuthorization
        };
    }

    internal Task<LocoNetPulseDispatch> DispatchAccessoryOutputAsync(
        NativeHardwareOperatingLease lease, Guid connectionId, int address,
        TurnoutPosition position, Func<string?> currentAuthorization,
        CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(currentAuthorization);
        RequireManualOwner(lease);
        // Targets are validated locally before any fence work: a non-empty connection, address 1
        // to 2048, Closed or Thrown.
        if (connectionId == Guid.Empty || address is < 1 or > 2048
            || position is not (TurnoutPosition.Closed or TurnoutPosition.Thrown))
            return Task.FromResult(LocoNetPulseDispatch.Refuse("control_output_target_invalid"));
        if (cancellation.IsCancellationRequested)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("hardware_command_cancelled"));
        var fence = CaptureRouteControlFence(lease, currentAuthorization);
        if (fence is null)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("hardware_authority_stale"));
        var turnoutFence = registry.CaptureTurnoutFence(connectionId, fence, address);
        if (turnoutFence is null)
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                "hardware_turnout_connection_or_authority_unavailable"));
        return registry.SetTurnoutAsync(
            connectionId, address, position, turnoutFence, cancellation, null, null);
    }

    internal Task<LocoNetPulseDispatch> DispatchMicroNodeAccessoryAsync(
        NativeHardwareOperatingLease lease, MicroNodeOutputTarget target, bool on,
        Func<string?> currentAuthorization, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(currentAuthorization);
        RequireManualOwner(lease);
        try
        {
            // Validate's InvalidDataException becomes a refusal instead of propagating.
            target.Validate();
        }
        catch (InvalidDataException)
        {
            return Task.FromResult(LocoNetPulseDispatch.Refuse("control_output_target_invalid"));
        }
        if (cancellation.IsCancellationRequested)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("hardware_command_cancelled"));
        var fence = CaptureRouteControlFence(lease, currentAuthorization);
        if (fence is null)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("hardware_authority_stale"));
        // When no fence can be captured, the registry's own refusal for that micro-node input is
        // returned.
        var turnoutFence = registry.CaptureMicroNodeTurnoutFence(target.Input, fence);
        if (turnoutFence is null)
            return Task.FromResult(LocoNetPulseDispatch.Refuse(
                registry.MicroNodeOutputRefusal(target.Input)));
        return registry.SetMicroNodeAccessoryAsync(target, on, turnoutFence, cancellation);
    }

    internal Task<HardwareWriteResult> DispatchSignalOutputAsync(
        NativeHardwareOperatingLease lease, NativeSignalOutputCommand command,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        Func<string?> currentAuthorization, CancellationToken cancellation = default)
    {
        ArgumentNullException.ThrowIfNull(writeWhileCurrent);
        ArgumentNullException.ThrowIfNull(currentAuthorization);
        RequireManualOwner(lease);
        if (command is null || command.ConnectionId == Guid.Empty
            || command.Address is < 1 or > 2048)
            return Task.FromResult(HardwareWriteResult.Refuse("signal_output_target_invalid"));
        if (cancellation.IsCancellationRequested)
            return Task.FromResult(HardwareWriteResult.Refuse("hardware_command_cancelled"));
        // A steady-danger command needs no route-control fence and may go out without current
        // authorization, so a signal can still be set to stop. Any other aspect requires the
        // fence.
        var fence = command.IsSteadyDanger ? null : CaptureRouteControlFence(lease, currentAuthorization);
        if (!command.IsSteadyDanger && fence is null)
            return Task.FromResult(HardwareWriteResult.Refuse("hardware_authority_stale"));
        var signalFence = registry.CaptureSignalOutputFence(lease, command, fence);
        if (signalFence is null)
            return Task.FromResult(HardwareWriteResult.Refuse(
                "hardware_signal_connection_or_authority_unavailable"));
        return registry.SetSignalOutputAsync(command, signalFence, writeWhileCurrent, cancellation);
    }

    internal void RecordSignalDangerUnset(
        NativeHardwareOperatingLease lease, Guid connectionId, Guid epoch,
        ImmutableArray<string> heads)
    {
        RequireManualOwner(lease);
        lock (gate)
        {
            // An empty or default list clears the connection's entry. The version bump makes any
            // Snapshot in progress rebuild.
            if (heads.IsDefaultOrEmpty) signalDangerUnset.Remove(connectionId);
            else signalDangerUnset[connectionId] = (epoch, heads);
            version++;
        }
    }

    private ImmutableArray<string> SignalDangerUnset(Guid connectionId)
    {
        (Guid Epoch, ImmutableArray<string> Heads) unset;
        lock (gate)
        {
            if (!signalDangerUnset.TryGetValue(connectionId, out unset))
                return ImmutableArray<string>.Empty;
        }
        // Heads recorded under an older signal-output epoch are hidden, so a reopened output does
        // not report stale heads.
        return registry.CurrentSignalOutputEpoch(connectionId) == unset.Epoch
            ? unset.Heads : ImmutableArray<string>.Empty;
    }

    internal LocoNetInputBatch ReadThrottleInput(Guid connectionId, LocoNetInputCursor cursor)
    {
        // Lifecycle is checked before and after the registry read. A batch read while the runtime
        // was being released is discarded, and its reason is filtered on the way out.
        lock (gate)
        {
            if (released)
                return LocoNetInputBatch.Fail("hardware_runtime_changed", default, default, default, 0);
            if (closing || !initialized)
                return LocoNetInputBatch.Fail("hardware_runtime_unavailable", default, default, default, 0);
        }
        var batch = registry.ReadThrottleInput(connectionId, cursor);
        lock (gate)
        {
            if (released)
                return LocoNetInputBatch.Fail("hardware_runtime_changed", default, default, default, 0);
            if (closing || !initialized)
                return LocoNetInputBatch.Fail("hardware_runtime_unavailable", default, default, default, 0);
        }
        return batch with { Reason = SafeReason(batch.Reason) };
    }

    internal CabInputBatch ReadCabInput(Guid connectionId, CabInputCursor cursor)
    {
        // The same before-and-after lifecycle check as ReadThrottleInput, for cab input batches.
        lock (gate)
        {
            if (released)
                return CabInputBatch.Fail("hardware_runtime_changed", default, default, default, 0);
            if (closing || !initialized)
                return CabInputBatch.Fail("hardware_runtime_unavailable", default, default, default, 0);
        }
        var batch = registry.ReadCabInput(connectionId, cursor);
        lock (gate)
        {
            if (released)
                return CabInputBatch.Fail("hardware_runtime_changed", default, default, default, 0);
            if (closing || !initialized)
                return CabInputBatch.Fail("hardware_runtime_unavailable", default, default, default, 0);
        }
        return batch with { Reason = SafeReason(batch.Reason) };
    }

    internal ImmutableArray<HardwareThrottleInputSource> ListThrottleInputSources()
    {
        lock (gate)
        {
            if (released || closing || !initialized)
                return ImmutableArray<HardwareThrottleInputSource>.Empty;
        }
        return registry.Snapshot()
            .Where(row => LocomotiveDriverCapability.ForDriver(
                row.Configuration.DriverType).ThrottleInputAvailable)
            .Select(row =>
            {
                // Non-hosted sources are available when the registry state is Connected.
                if (!HardwareDriverCodes.IsHostedThrottleInput(row.Configuration.DriverType))
                    return new HardwareThrottleInputSource(row.ConnectionId,
                        row.Configuration.DisplayName, row.State, row.State == "Connected");
                var listener = row.Listener;
                // A hosted source is available only while listening, not released, and holding
                // valid connection and input proofs.
                var available = listener is not null
                    && listener.Phase == WiThrottleListenerPhase.Listening
                    && !listener.ListenerReleased
                    && listener.ConnectionProof is { IsValid: true }
                    && listener.InputProof is { IsValid: true };
                return new HardwareThrottleInputSource(row.ConnectionId,
                    row.Configuration.DisplayName,
                    listener?.Phase.ToString() ?? row.State, available);
            }).ToImmutableArray();
    }

    internal NativePhysicalWorld CreatePhysicalWorld(
        Organizations.OrganizationRuntimeLayoutCapture input,
        NativeHardwareOperatingLease lease,
        DateTimeOffset now)
    {
        // Requires the current owner, lease and authority. When no layout definition was given at
        // construction, the feedback view is built from the input's definition and started here.
        lock (gate)
        {
            if (closing || released || !initialized
                || !ReferenceEquals(operatingLease, lease)
                || !ReferenceEquals(lease.Owner, this)
                || !ReferenceEquals(lease.Authority, authority))
                throw new InvalidOperationException("native_hardware_owner_changed");
            if (layoutFeedback is null)
            {
                layoutFeedback = new NativeHardwareLayoutFeedback(
                    Capture, RuntimeId, input.Definition, feedback, null);
                layoutFeedback.Start();
            }
            return NativePhysicalWorld.Create(
                input, lease.Scope, feedback, layoutFeedback.Occupancy, now);
        }
    }

    /// <summary>
    /// Tracks one inventory run. A null Outcome means it is still running, and Run is set under the
    /// gate right after construction.
    /// </summary>
    private sealed class LocoNetInventoryJob
    {
        public LocoNetInventoryJob(CancellationTokenSource stop)
        {
            Stop = stop;
        }

        internal CancellationTokenSource Stop { get; }

        internal Task<LocoNetInventoryResult>? Run { get; set; }

        internal LocoNetInventoryResult? Outcome { get; set; }
    }

    /// <summary>
    /// One in-flight manual command per train. Cancellation lets stop paths supersede it, and
    /// Completion lets them wait until it has left manualOperations.
    /// </summary>
    private sealed class ManualDispatchOperation
    {
        public ManualDispatchOperation(CancellationTokenSource cancellation)
        {
            Cancellation = cancellation;
            // Continuations run asynchronously because TrySetResult is called while manualGate is
            // held. Waiters then never continue inline on the thread that holds the lock.
            Completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        internal CancellationTokenSource Cancellation { get; }

        internal TaskCompletionSource Completion { get; }
    }
}
