using System.Collections.Concurrent;
using System.Collections.Frozen;
using System.Collections.Immutable;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Owns admission and dispatch of powered turnout commands for one layout world, identified by
/// RuntimeEpoch. Every mutable field is read and written under gate; version rises on any change
/// that can alter admission, so commands, batches and snapshots captured at an older version are
/// refused later.
/// </summary>
internal sealed class PoweredTurnoutRuntime
{
    internal Guid RuntimeEpoch { get; }
    internal Guid LayoutId { get; }
    private readonly LayoutRuntimeDefinition definition;
    private readonly HardwareConnectionRegistry registry;
    private readonly SensorFeedbackStore feedback;
    private readonly Func<HardwareCommandFence> nativeFence;
    private readonly IReadOnlyDictionary<TurnoutIdentity, PoweredTurnoutBinding> bindings;
    private readonly IReadOnlyDictionary<TurnoutIdentity, TurnoutPosition> historicalPositions;
    private readonly SharedTurnoutMachines machines;
    private readonly long initialObservation;
    private readonly object gate = new();
    private readonly HardwareWriteLifetime writes = new();
    private readonly Dictionary<TurnoutIdentity, TurnoutPosition> unboundMirrors = new();
    private long version, mirrorVersion;
    private bool active = true, physicalOutputEnabled, hardStop;
    private string? movementHold = "turnout_runtime_not_started";
    private ImmutableHashSet<TurnoutIdentity> trackWorkProtectedPoints = [];

    // Turnouts commanded by this world before its post-connection
    // confirmation. Startup history and other worlds stay visible, but
    // turnout-mutating route demand must receive a truthful change now.
    private ImmutableHashSet<TurnoutIdentity> untrustedPoints = [];
    private readonly FrozenSet<TurnoutIdentity> declaredPoweredUnbound;
    internal const string RestoredReason = "turnout_restored_unconfirmed";
    internal const string NotResetSinceConnectionCameOnline = "turnout_not_reset_since_connection_came_online";
    internal const string CommandedByAnotherDevice = "turnout_commanded_by_another_device";
    internal const string OutputIncomplete = "turnout_output_incomplete";

    // Three-way wiring faults disambiguated from a bare null refusal.
    internal const string SingleDecoderBothReversed = "turnout_three_way_both_points_reverse";
    internal const string SingleDecoderMicroNodeUnsupported = "turnout_single_decoder_micro_node_unsupported";

    private PoweredTurnoutRuntime(
        LayoutRuntimeDefinition definition, Guid epoch, HardwareConnectionRegistry registry,
        SensorFeedbackStore feedback,
        IReadOnlyDictionary<TurnoutIdentity, RestoredTurnoutPlacement>? restored,
        Func<HardwareCommandFence>? nativeFence)
    {
        // All owners must share one epoch and layout and read the same feedback store; an empty
        // epoch is refused so it can never match a command captured from another world.
        if (epoch == Guid.Empty ||
            registry.OutputAuthority.RuntimeEpoch != epoch ||
            registry.OutputAuthority.LayoutId != definition.LayoutId ||
            !registry.UsesFeedback(feedback))
            throw new InvalidDataException("Powered turnout owners belong to different worlds.");
        this.definition = definition; this.registry = registry;
        this.feedback = feedback; this.nativeFence = nativeFence;
        LayoutId = definition.LayoutId; RuntimeEpoch = epoch;
        // Feedback readings at or below this version predate the runtime and never count as fresh,
        // so a restored placement keeps precedence over them in Snapshot.
        initialObservation = feedback.TurnoutVersion;
        var declared = RuntimeTurnoutDefinitions.Build(definition);
        // A restore must cover exactly the declared turnouts; a count match alone is not enough,
        // so every declared id is also looked up.
        if (restored is not null && (restored.Count != declared.Count ||
                declared.Keys.Any(id => !restored.ContainsKey(id))))
            throw new InvalidDataException("turnout_restore_definition_changed");
        bindings = AccessoryAddressOwnership.For(definition).TurnoutBindings;
        machines = SharedTurnoutMachines.Build(declared);

        // Only turnouts declared manual but carrying a powered control
        // resolve `turnout_not_bound` when they lack a binding; every
        // other unbound id refuses through CaptureCommand's
        // `turnout_not_powered_or_unresolved`.
        declaredPoweredUnbound = declared.Values
            .Where(d => d.ControlType == TurnoutControlType.Manual && d.Control?.ControlType == TurnoutControlType.Powered)
            .Select(d => d.Id)
            .ToFrozenSet();
        // Only bound turnouts with a definite Normal or Reverse placement are kept; Unknown or
        // other restored positions are dropped instead of being presented as history.
        historicalPositions = restored is null ? FrozenDictionary<TurnoutIdentity, TurnoutPosition>.Empty :
            restored.Where(pair => bindings.ContainsKey(pair.Key) && pair.Value.Position is TurnoutPosition.Normal
                    or TurnoutPosition.Reverse)
                    .ToFrozenDictionary(pair => pair.Key, pair => pair.Value.Position);
    }

    /// <summary>
    /// Validates the persisted placements against the definition before the shared constructor
    /// checks that they still match the declared set.
    /// </summary>
    internal static PoweredTurnoutRuntime Restore(
        LayoutRuntimeDefinition definition, Guid epoch, HardwareConnectionRegistry registry,
        SensorFeedbackStore feedback, IReadOnlyDictionary<TurnoutIdentity, RestoredTurnoutPlacement> placements,
        Func<HardwareCommandFence>? nativeFence = null)
    {
        var validated = TurnoutRestoration.Validate(definition, placements);
        return new(definition, epoch, registry, feedback, validated, nativeFence);
    }

    internal PoweredTurnoutRuntime(
        LayoutRuntimeDefinition definition, Guid epoch,
        HardwareConnectionRegistry registry, SensorFeedbackStore feedback) :
        this(definition, epoch, registry, feedback, null, null)
    {
    }

    internal PoweredTurnoutRuntime(
        LayoutRuntimeDefinition definition, Guid epoch,
        HardwareConnectionRegistry registry, SensorFeedbackStore feedback,
        Func<HardwareCommandFence> nativeFence) :
        this(definition, epoch, registry, feedback, null, nativeFence)
    {
    }

    // Pure three-way: a second binding keyed at point 2 contributes
    // nothing — the parent id carries the composition, and the tuple
    // (via DeriveSiblings) carries the output. One address produces at
    // most one output over the wire.
    internal static PoweredTurnoutBinding Resolve(RuntimeTurnoutDefinition definition)
    {
        // Zero bindings and several bindings refuse with different reasons, so an unwired turnout
        // can be told apart from an ambiguous one.
        if (definition.Bindings.Count == 0)
            return new(definition, null, "turnout_not_bound");
        if (definition.Bindings.Count != 1)
            return new(definition, null, "turnout_binding_ambiguous");
        var hardware = definition.Bindings[0];
        // Single-decoder turnouts take their own path before the three-way address composition
        // below, which does not apply to them.
        if (definition.Control?.SingleDecoder is not null)
            return ResolveSingleDecoder(definition, hardware);
        TurnoutFeedbackAddress address;
        // A point-2 binding on a micro node would command the point-1 address while reading
        // point-2 feedback, so it is refused rather than bound.
        if (definition.Id.Points == 2 && hardware.Input.Protocol is not null)
            // Feedback remains on the real point-2 node, but the packet
            // always commands the composed point-1 magnet-pair address.
            // Direct feedback observation therefore cannot own this wire.
            return new(definition, null, "turnout_secondary_binding_unavailable");
        // A pure three-way point has no separate output address on
        // the wire: the command address is composed from the point-1
        // binding.
        address = new(hardware.Input, ThreeWayTurnout.CommandAddress(
            definition.Id, definition.Control, hardware.NumericAddress), hardware.SymbolicAddress);
        // Validation failures become a refusal reason on the binding; other exception types still
        // propagate.
        try
        {
            address.Validate();
        }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            return new(definition, null, "turnout_binding_malformed");
        }
        // A three-way state's outputs bytes nibble-pack into one
        // consist-addressed exchange on a bare layout node (shift
        // registers/signal drivers); a board-hosted micro node
        // exposes none — refuse at binding. Two-way micro packets
        // keep the plain straight/thrown coil pair.
        if (hardware.Input.Protocol is not null && !WiringOf(definition).IsStandard)
            return new(definition, null,
                "turnout_state_outputs_micro_node_unsupported");
        // A usable binding has an address and no reason; Admission and Snapshot rely on Reason
        // being null exactly when Address is usable.
        return new(definition, address, null);
    }

    /// <summary>
    /// Throws if the command's id has no binding; callers pass only commands produced by
    /// CaptureCommand.
    /// </summary>
    internal TimeSpan SwitchTimeOf(PoweredTurnoutCommand command) =>
        TurnoutSwitchTime.For(
            bindings[command.Id].Definition.Control,
            registry.TurnoutSettingsOf(command.Address.Input.ConnectionId));

    /// <summary>
    /// An unknown or unaddressed turnout passes null settings, so the default spacing applies.
    /// </summary>
    internal TimeSpan SpacingBefore(TurnoutIdentity id) =>
        RouteTurnoutSpacing.For(bindings.TryGetValue(id, out var binding) && binding.Address is { } address
            ? registry.TurnoutSettingsOf(address.Input.ConnectionId) : null);

    // One wiring rule for the whole runtime: packets, enumeration,
    // admission and the Unbound mirror all ask the turnout's own
    // state outputs map; a turnout without one uses standard wiring.
    private static TurnoutWiring WiringOf(RuntimeTurnoutDefinition definition) =>
        definition.Control?.Wiring ?? TurnoutWiring.Standard;

    /// <summary>
    /// Returns null for an id without a binding instead of throwing, unlike OutputOf.
    /// </summary>
    private TurnoutOutputSettings? OutputSettingsOf(PoweredTurnoutCommand command)
    {
        return bindings.TryGetValue(command.Id, out var binding)
            ? binding.Definition.Control?.OutputSettings : null;
    }

    /// <summary>
    /// The wiring maps the logical position to the wire position; when it gives no mapping the
    /// logical position is sent unchanged.
    /// </summary>
    private TurnoutPosition OutputOf(PoweredTurnoutCommand command) =>
        WiringOf(bindings[command.Id].Definition).Wire(command.Position)
            ?? command.Position;

    /// <summary>
    /// Compares by reference, so an equal but separately loaded definition does not count as the
    /// same one.
    /// </summary>
    internal bool UsesDefinition(LayoutRuntimeDefinition layout) => ReferenceEquals(layout, definition);
    internal bool UsesOccupancy(BlockOccupancyEngine occupancy) => occupancy.UsesFeedback(feedback);
    internal HardwareWriteDrain CaptureWriteDrain() => writes.Capture();

    // Turnout ids whose track can currently be mutated by live
    // simulation (active cutter sessions). A changed set bumps the
    // runtime version so every command gate re-reads admission.
    internal void SetTrackWorkProtectedPoints(IEnumerable<TurnoutIdentity> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        // The set is copied before the lock, so later changes to the caller's sequence do not
        // affect admission.
        var next = points.ToImmutableHashSet();
        lock (gate)
        {
            // An unchanged set leaves version alone, so captured commands and snapshots stay
            // valid.
            if (trackWorkProtectedPoints.SetEquals(next)) return;
            trackWorkProtectedPoints = next;
            // checked makes overflow of the version counter throw instead of wrapping back onto an
            // older version.
            version = checked(version + 1);
        }
    }

    internal void SetUntrustedPoints(IEnumerable<TurnoutIdentity> points)
    {
        ArgumentNullException.ThrowIfNull(points);
        var next = points.ToImmutableHashSet();
        lock (gate)
        {
            // Same rule as the protected points: only a real change invalidates outstanding
            // commands.
            if (untrustedPoints.SetEquals(next)) return;
            untrustedPoints = next;
            version = checked(version + 1);
        }
    }

    internal HardwareWriteDrain SetMovementHold(Guid epoch, string? reason)
    {
        // Null clears the hold; empty or whitespace is refused so a hold always carries a readable
        // reason.
        if (reason is not null && string.IsNullOrWhiteSpace(reason))
            throw new InvalidDataException("Movement hold reason is empty.");
        lock (gate)
        {
            RequireCurrent(epoch);
            // Changing the hold bumps version, so commands admitted before the hold fail their
            // recheck at dispatch.
            if (movementHold != reason) { version = checked(version + 1); movementHold = reason; }
            // The returned drain covers writes already in flight, so the caller can wait until
            // they finish under the new hold.
            return writes.Capture();
        }
    }

    internal HardwareWriteDrain SetHardStop(Guid epoch, bool stopped)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            if (hardStop != stopped) { version = checked(version + 1); hardStop = stopped; }
            return writes.Capture();
        }
    }

    internal HardwareWriteDrain SetPhysicalOutputEnabled(Guid epoch, bool enabled)
    {
        lock (gate)
        {
            RequireCurrent(epoch);
            if (physicalOutputEnabled != enabled) { version = checked(version + 1); physicalOutputEnabled = enabled; }
            return writes.Capture();
        }
    }

    /// <summary>
    /// Every single command result passes through WatchOutput, so an uncertain pulse holds the
    /// turnout even when the caller ignores the result.
    /// </summary>
    internal Task<LocoNetPulseDispatch> SetTurnoutAsync(
        Guid epoch, TurnoutIdentity id, TurnoutPosition position,
        CancellationToken cancellation = default,
        NativeDirectTurnoutAdmission? direct = null) =>
        WatchOutput(id, SetTurnoutCoreAsync(epoch, id, position, cancellation, direct));

    private Task<LocoNetPulseDispatch> SetTurnoutCoreAsync(
        Guid epoch, TurnoutIdentity id,
        TurnoutPosition position, CancellationToken cancellation,
        NativeDirectTurnoutAdmission? direct)
    {
        var command = CaptureCommand(epoch, id, position, out var refusal);
        if (command is null)
            return Task.FromResult(LocoNetPulseDispatch.Refuse(refusal!));
        if (direct is not null)
        {
            // A direct admission counts only for the exact point, position and epoch it was issued
            // for.
            if (direct.Point != id || direct.Position != position ||
                direct.RuntimeEpoch != epoch)
                return Task.FromResult(LocoNetPulseDispatch.Refuse("turnout_direct_admission_mismatch"));
            command = command with { Direct = direct };
        }
        // The native fence is captured once per request, and both transport paths below use that
        // same fence.
        var requestFence = nativeFence?.Invoke();
        LocoNetTurnoutFence? fence;
        if (command.Address.Input.Protocol is not null)
        {
            // The bare hosted network is also blocked for braking
            // refresh and withdrawn slot ownership. Its exact-frame
            // preflight remains underneath the shared lease, so an
            // electrical rejection never mutates a slot shadow.
            var microFence = nativeFence is null ?
                registry.CaptureMicroNodeTurnoutFence(command.Address.Input) :
                requestFence is null ? null :
                registry.CaptureMicroNodeTurnoutFence(command.Address.Input, requestFence);
            if (microFence is null)
                return Task.FromResult(LocoNetPulseDispatch.Refuse(
                    registry.MicroNodeOutputRefusal(command.Address.Input)));
            return registry.SetMicroNodeTurnoutAsync(command, microFence, cancellation);
        }
        // Same fence rule as the micro-node path, for an addressed connection.
        fence = nativeFence is null
            ? registry.CaptureTurnoutFence(command.Address.Input.ConnectionId, null)
            : requestFence is null ? null
            : registry.CaptureTurnoutFence(command.Address.Input.ConnectionId, requestFence);
        if (fence is null)
            return Task.FromResult(LocoNetPulseDispatch.Refuse("hardware_turnout_connection_or_authority_unavailable"));
        // Single-decoder turnouts send one extended accessory packet composed with the sibling's
        // target instead of a coil pulse.
        if (SingleDecoderOf(command) is { } decoder)
            return SetSingleDecoderAsync(command, decoder, fence, direct?.SiblingTarget, cancellation);
        return registry.SetTurnoutAsync(
            command.Address.Input.ConnectionId,
            command.Address.NumericAddress!.Value, OutputOf(command), fence, cancellation, command, OutputSettingsOf(command));
    }

    // A capturable command is exactly an admission test whose authority survived.
    internal PoweredTurnoutCommand? CaptureCommand(Guid epoch, TurnoutIdentity id, TurnoutPosition position, out string? refusal)
    {
        lock (gate)
        {
            // A stale or retired runtime refuses before admission, so its bindings are never
            // consulted for a foreign epoch.
            refusal = !active || epoch != RuntimeEpoch ? "turnout_runtime_stale" : Admission(id, position);
            // The command records the version it was admitted at; dispatch refuses it once that
            // version moves.
            return refusal is null ? new(this, version, id, bindings[id].Address, position) : null;
        }
    }

    internal LocoNetPulseDispatch DispatchWhileCurrent(
        PoweredTurnoutCommand command, Guid connection, int address, TurnoutPosition position,
        Func<LocoNetPulseDispatch> write)
    {
        // Route-owned turnouts enter through the alignment's own guard,
        // which re-verifies the alignment and output bytes: a shared
        // target may only ride the tenure that planned it.
        return command.Route is { } route
            ? route.Source.UseAlignmentGuard(route, command, () => DispatchCore(command, connection, address, position, write))
            : DispatchCore(command, connection, address, position, write);
    }

    // Micro-node targets have no on-wire identity: the command's
    // point identity (the sensor's own) and symbolic address are the
    // whole proof, and the exchange rides the captured pinned
    // connection, not a routable number.
    internal LocoNetPulseDispatch DispatchSymbolicWhileCurrent(
        PoweredTurnoutCommand command, TurnoutPosition position,
        Func<LocoNetPulseDispatch> write)
    {
        // Same route guard as DispatchWhileCurrent, for targets that have no numeric wire
        // identity.
        return command.Route is { } route
            ? route.Source.UseAlignmentGuard(route, command,
                () => DispatchSymbolicCore(command, position, write))
            : DispatchSymbolicCore(command, position, write);
    }

    private LocoNetPulseDispatch DispatchSymbolicCore(
        PoweredTurnoutCommand command, TurnoutPosition position,
        Func<LocoNetPulseDispatch> write)
    {
        HardwareWriteUse use;
        lock (gate)
        {
            // Requires a micro-node address, so a numeric-address command cannot pass the symbolic
            // path.
            if (!active || !ReferenceEquals(command.Source, this) ||
                command.Version != version || command.Position != position ||
                !bindings.TryGetValue(command.Id, out var current) ||
                command.Address != current.Address ||
                command.Address.Input.Protocol is null)
                return LocoNetPulseDispatch.Refuse("turnout_device_authority_stale");
            // Admission is rechecked under the lock, because protection, holds and incomplete
            // outputs may have changed since capture.
            if (Admission(command.Id, position) is { } refusal)
                return LocoNetPulseDispatch.Refuse(refusal);
            // The write slot is taken inside the lock, so Retire's drain capture either sees this
            // write or it is refused.
            if (writes.TryEnter() is not { } entered)
                return LocoNetPulseDispatch.Refuse("turnout_device_write_capacity_exceeded");
            use = entered;
        }
        // The write runs outside the lock; disposing the use releases the slot even when write
        // throws.
        using (use)
            return write();
    }

    private LocoNetPulseDispatch DispatchCore(
        PoweredTurnoutCommand command, Guid connection, int address, TurnoutPosition position,
        Func<LocoNetPulseDispatch> write)
    {
        HardwareWriteUse use;
        lock (gate)
        {
            // The wire position, connection and address passed by the transport must match what
            // this command resolves to now, so a packet built for other bytes is refused.
            var now = active && ReferenceEquals(command.Source, this) && command.Version == version &&
                bindings.TryGetValue(command.Id, out var current) &&
                (WiringOf(current.Definition).Wire(command.Position) ?? command.Position) == position &&
                command.Address == current.Address &&
                command.Address.Input.ConnectionId == connection &&
                command.Address.NumericAddress == address;
            if (!now) return LocoNetPulseDispatch.Refuse("turnout_device_authority_stale");
            // Admission takes the logical position, while the check above compared the wired one.
            if (Admission(command.Id, command.Position) is { } refusal)
                return LocoNetPulseDispatch.Refuse(refusal);
            if (writes.TryEnter() is not { } entered)
                return LocoNetPulseDispatch.Refuse("turnout_device_write_capacity_exceeded");
            use = entered;
        }
        using (use)
            return write();
    }

    internal PoweredTurnoutBatch? PrepareBatch(Guid epoch, IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> targets, out string? reason)
    {
        // Targets are sorted by ordinal id text, so capture order and reported targets do not
        // depend on caller order.
        reason = null; var devices = new List<PoweredTurnoutCommand>();
        var unbound = new Dictionary<TurnoutIdentity, TurnoutPosition>();
        var sorted = targets.OrderBy(p => p.Key.ToString(), StringComparer.Ordinal).ToArray();
        long deviceVersion;
        lock (gate)
        {
            deviceVersion = version;
            // An empty list or a duplicate id rejects the whole batch before anything is captured.
            if (targets.Count == 0 || targets.Select(p => p.Key).Distinct().Count() != targets.Count)
            { reason = "turnout_batch_targets_invalid"; return null; }
            foreach (var (id, position) in sorted)
            {
                // Accessory commands may be new user input after the
                // crash: an unbound turnout records its position in the
                // turnout-only lane instead of failing the whole batch.
                if (epoch == RuntimeEpoch && UnboundEligible(id, position))
                {
                    unbound.Add(id, position);
                    continue;
                }
                // CaptureCommand re-enters gate, which Monitor allows on the same thread; the
                // first refusal aborts the whole batch with its reason.
                var device = CaptureCommand(epoch, id, position, out reason);
                if (device is null) return null;
                devices.Add(device);
            }
        }
        // Capture all authority for this target set before issuing any packet. A shared
        // address is observable by several fields; contradictory logical states must fail
        // atomically rather than flickering through contradictory thrown/closed mappings.
        if (devices.GroupBy(device => device.Address).Any(group => group.Select(OutputOf).Distinct().Count() > 1))
        { reason = "turnout_shared_address_conflict"; return null; }
        // One authority is captured for the whole batch, and every transport fence below is bound
        // to it.
        var authority = nativeFence is null ? registry.OutputAuthority.Capture() : nativeFence.Invoke();
        if (authority is null) { reason = "hardware_authority_stale"; return null; }
        var items = new List<PoweredTurnoutBatchItem>();
        foreach (var device in devices)
        {
            var transport = device.Address.Input.Protocol is not null
                ? registry.CaptureMicroNodeTurnoutFence(device.Address.Input, authority)
                : registry.CaptureTurnoutFence(device.Address.Input.ConnectionId, authority, device.Address.NumericAddress);
            // A single unavailable target fails the batch; fences already captured are dropped
            // without being used.
            if (transport is null) { reason = "hardware_turnout_target_or_connection_unavailable"; return null; }
            items.Add(new(device, transport));
        }
        // The version read before capture is stored; any later bump makes UseBatchCurrent refuse.
        return new(this, authority, deviceVersion, items.AsReadOnly(), Array.AsReadOnly(sorted), unbound.ToFrozenDictionary());
    }

    internal Task<LocoNetPulseDispatch> DispatchBatchItemAsync(PoweredTurnoutBatch batch, PoweredTurnoutBatchItem item, RouteAlignment route, CancellationToken cancellation) =>
        WatchOutput(item.Device.Id,
            DispatchBatchItemCoreAsync(batch, item, route, cancellation));

    private Task<LocoNetPulseDispatch> DispatchBatchItemCoreAsync(
        PoweredTurnoutBatch batch, PoweredTurnoutBatchItem item,
        RouteAlignment route, CancellationToken cancellation)
    {
        // The item must belong to this batch, and its fence must share the batch authority.
        if (!ReferenceEquals(batch.Source, this) || !batch.Items.Contains(item) ||
            !ReferenceEquals(item.Transport.Authority, batch.Authority))
            return Task.FromResult(LocoNetPulseDispatch.Refuse("turnout_batch_stale"));
        // The route is attached here so dispatch goes through that alignment's guard.
        var device = item.Device with { Route = route };
        if (device.Address.Input.Protocol is not null)
            return registry.SetMicroNodeTurnoutAsync(device, item.Transport, cancellation);
        if (SingleDecoderOf(device) is { } decoder)
        {
            // The sibling's target comes from this same batch — a shared
            // alignment's committed member, or this member when its
            // sibling is an independent route — and deliberately never
            // from fresh feedback.
            var sibling = ThreeWayTurnout.Sibling(device.Id);
            // The sibling's target comes only from this batch's targets; when it is absent,
            // feedback supplies it inside SingleDecoderPacket.
            TurnoutPosition? siblingTarget = batch.Targets.Any(t => t.Key == sibling)
                ? batch.Targets.First(t => t.Key == sibling).Value : null;
            return SetSingleDecoderAsync(device, decoder, item.Transport, siblingTarget, cancellation);
        }
        return registry.SetTurnoutAsync(device.Address.Input.ConnectionId,
            device.Address.NumericAddress!.Value, OutputOf(device),
            item.Transport, cancellation, device,
            OutputSettingsOf(device));
    }

    internal T UseBatchCurrent<T>(PoweredTurnoutBatch batch, Func<T> action, Func<string, T> refused)
    {
        lock (gate)
        {
            // Checked before and again inside the authority's own guard, so the action runs only
            // while both stay current.
            if (!BatchCurrent())
                return refused("turnout_batch_stale");
            return registry.OutputAuthority.UseCurrent(batch.Authority, () => BatchCurrent() ? action() : refused("turnout_batch_stale"), () => refused("hardware_authority_stale"));
        }

        // Each item is re-admitted, and unbound entries must still be eligible, at the current
        // version.
        bool BatchCurrent() => active && ReferenceEquals(batch.Source, this) && batch.DeviceVersion == version &&
            !batch.Items.Any(i => i.Device.Version != version || !ReferenceEquals(i.Device.Source, this) || Admission(i.Device.Id, i.Device.Position) is not null) &&
            !batch.Unbound.Any(p => !UnboundEligible(p.Key, p.Value));
    }

    internal bool BatchInputsCurrent(PoweredTurnoutBatch batch) =>
        batch.Items.All(i => feedback.IsCurrent(i.Device.Address.Input, i.Transport.InputEpoch));

    internal bool RouteInputsCurrent(RouteAlignment alignment) =>
        alignment.Inputs.All(p => feedback.IsCurrent(p.Key, p.Value));

    internal HardwareWriteUseGroup? TryTrackRouteInputs(
        RouteAlignment alignment, SensorInputTenure output, out string? refusal) =>
        feedback.TryTrackCurrentDependencies(alignment.Inputs, output, out refusal);

    // An unbound turnout mirrors a commanded position only while this
    // world is active without a native fence, hard stop or movement
    // hold, and only for a turnout whose binding is missing.
    private bool UnboundEligible(TurnoutIdentity id, TurnoutPosition position) =>
        nativeFence is null && active && !hardStop && movementHold is null &&
        position is TurnoutPosition.Normal or TurnoutPosition.Reverse &&
        bindings.TryGetValue(id, out var fixedBinding) &&
        fixedBinding.Reason == "turnout_not_bound";

    internal void RecordUnboundMirror(PoweredTurnoutBatch batch, TurnoutIdentity id, TurnoutPosition position)
    {
        lock (gate)
        {
            // Only a position prepared in this batch at the current version may be mirrored;
            // anything else throws instead of refusing.
            if (!ReferenceEquals(batch.Source, this) || batch.DeviceVersion != version ||
                !UnboundEligible(id, position) || !batch.Unbound.TryGetValue(id, out var prepared) || prepared != position)
                throw new InvalidOperationException("turnout_unbound_mirror_stale");
            // Rewriting the same position does not bump mirrorVersion, so snapshots taken earlier
            // stay valid.
            if (unboundMirrors.GetValueOrDefault(id) != position)
            { unboundMirrors[id] = position; mirrorVersion = checked(mirrorVersion + 1); }
        }
    }

    private string? Admission(TurnoutIdentity id, TurnoutPosition position)
    {
        // Positions other than Normal and Reverse are refused before any binding lookup.
        if (position is not (TurnoutPosition.Normal or TurnoutPosition.Reverse))
            return "invalid_turnout_target";
        // An id with no binding at all is reported as not bound only when it was declared manual
        // with a powered control.
        if (!bindings.TryGetValue(id, out var binding))
            return declaredPoweredUnbound.Contains(id)
                ? "turnout_not_bound"
                : "turnout_not_powered_or_unresolved";
        // Order matters: binding faults and incomplete outputs come before hard stop, hold or
        // disabled output, so a wiring problem is reported even while stopped.
        if (binding.Reason is not null) return binding.Reason;
        if (binding.Address is { } outputs && feedback.IncompleteOutput(outputs) is not null)
            return OutputIncomplete;
        // The turnout's wiring may refuse a position it cannot drive.
        if (WiringOf(binding.Definition).Admission(position) is { } admission)
            return admission;
        if (hardStop) return "hard_stop_active";
        if (movementHold is not null) return movementHold;
        if (!physicalOutputEnabled) return "physical_turnout_output_disabled";
        // Protecting one point also blocks every point on the same shared machine.
        if (trackWorkProtectedPoints.Contains(id) ||
            (machines.IsShared(id) && machines.AnySame(trackWorkProtectedPoints, id)))
            return "simulation_track_work_protected";

        // A point, or a point sharing its machine, that has not been
        // reset since its connection came online must be reset
        // deliberately before it is commanded.
        if (ResetUntrusted(id))
            return NotResetSinceConnectionCameOnline;
        return null;
    }

    /// <summary>
    /// A point counts as untrusted when it, or any point sharing its machine, is untrusted.
    /// </summary>
    private bool ResetUntrusted(TurnoutIdentity id) =>
        untrustedPoints.Contains(id) ||
        (machines.IsShared(id) && machines.AnySame(untrustedPoints, id));

    internal long IncompleteOutputVersion => feedback.IncompleteOutputVersion;

    internal string? IncompleteOutputReason(TurnoutIdentity id) =>
        bindings.TryGetValue(id, out var binding) && binding.Address is { } address ? feedback.IncompleteOutput(address) : null;
    /// <summary>
    /// Ids are checked in ordinal order, so the same set always reports the same first reason.
    /// </summary>
    internal string? IncompleteOutputReason(IEnumerable<TurnoutIdentity> ids) =>
        ids.OrderBy(id => id.ToString(), StringComparer.Ordinal).Select(IncompleteOutputReason).FirstOrDefault(reason => reason is not null);

    internal bool AcknowledgeIncompleteOutput(Guid epoch, TurnoutIdentity id)
    {
        TurnoutFeedbackAddress[] addresses;
        lock (gate)
        {
            // A stale caller clears nothing; only the addresses are read under the lock, and the
            // acknowledgement happens outside it.
            if (!active || epoch != RuntimeEpoch) return false;
            addresses = MachineAddresses(id);
        }
        bool cleared = false;
        foreach (var address in addresses)
            cleared |= feedback.AcknowledgeIncompleteOutput(address);
        return cleared;
    }

    private async Task<LocoNetPulseDispatch> WatchOutput(
        TurnoutIdentity id, Task<LocoNetPulseDispatch> dispatched)
    {
        var result = await dispatched.ConfigureAwait(false);
        // An uncertain pulse-on holds the turnout at once, before any pulse-off result exists.
        if (result.PulseOn.EffectUncertain)
            HoldOutput(id, new TurnoutOutputOutcome(result.PulseOn, null).Failure);
        // The pulse-off task is wrapped so its outcome is checked when it completes, without
        // delaying this result.
        return result.PulseOff is { } off
            ? result with { PulseOff = WatchOff(id, result.PulseOn, off) }
            : result;
    }

    private async Task<HardwareWriteResult> WatchOff(
        TurnoutIdentity id, HardwareWriteResult on, Task<HardwareWriteResult> pending)
    {
        var off = await pending.ConfigureAwait(false);
        var outcome = new TurnoutOutputOutcome(on, off);
        // The outcome is judged from both halves, so an off failure after a good on still holds
        // the output.
        if (outcome.Incomplete) HoldOutput(id, outcome.Failure);
        return off;
    }

    private void HoldOutput(TurnoutIdentity id, string reason)
    {
        TurnoutFeedbackAddress[] addresses;
        lock (gate)
        {
            // The addresses are taken under the lock and recorded outside it, because feedback has
            // its own synchronisation.
            addresses = MachineAddresses(id);
        }
        foreach (var address in addresses)
            feedback.RecordIncompleteOutput(address, reason);
    }

    private TurnoutFeedbackAddress[] MachineAddresses(TurnoutIdentity id)
    {
        // An unbound or unaddressed point has no address to hold or clear.
        if (!bindings.TryGetValue(id, out var own) || own.Address is null) return [];
        // A single-decoder point's effective output is the composed
        // state of BOTH colour points' feedback, so an output anomaly
        // on either is recorded against both addresses. Any other
        // point has exactly its own address.
        if (own.Definition.Control?.SingleDecoder is not null &&
            bindings.TryGetValue(ThreeWayTurnout.Sibling(id), out var sibling) && sibling.Address is not null)
            return [own.Address, sibling.Address];
        return [own.Address];
    }

    internal PoweredTurnoutSnapshot Snapshot()
    {
        // The snapshot is built under gate, so version and state are consistent with each other.
        lock (gate)
            return SnapshotCore(active, version);
    }

    private PoweredTurnoutSnapshot SnapshotCore(bool isActive, long capturedVersion)
    {
        // The incomplete-output version is read first; RequireSnapshotOwner later compares against
        // it to detect holds recorded during the build.
        var incompleteVersion = feedback.IncompleteOutputVersion;
        var addresses = bindings.Values.Select(b => b.Address).OfType<TurnoutFeedbackAddress>().ToArray();
        var inputs = feedback.CaptureTurnouts(addresses);
        var held = feedback.CaptureIncompleteOutputs(addresses);
        var now = feedback.UtcNow;
        var positions = bindings.ToFrozenDictionary(p => p.Key, PoweredTurnoutPosition (p) =>
        {
            var binding = p.Value;
            TurnoutFeedbackReading? reading = binding.Address is { } rawOutput ? inputs[rawOutput] : null;
            // A deliberate placement of a point that is still unbound must remain
            // presentable, otherwise the drag command has been persisted yet every
            // downstream observation regresses to its optimistic absence. The
            // mirror dictionary is evidence, not control authority, and the
            // version plus reason make the source explicit.
            if (isActive && binding.Reason == "turnout_not_bound" &&
                unboundMirrors.TryGetValue(p.Key, out var mirrored))
                return new(p.Key, mirrored, false, null, null, mirrorVersion, "turnout_unbound_simulation");

            // A held output shows as Unknown and unconfirmed until it is acknowledged, whatever
            // its feedback says.
            if (isActive && binding.Reason is null && binding.Address is { } incompleteOutput &&
                held.ContainsKey(incompleteOutput))
                return new(p.Key, TurnoutPosition.Unknown, false, incompleteOutput,
                    reading?.InputEpoch, reading?.Version ?? 0, OutputIncomplete);

            if (isActive && binding.Reason is null && ResetUntrusted(p.Key))
                return new(p.Key, TurnoutPosition.Unknown, false, binding.Address,
                    reading?.InputEpoch, reading?.Version ?? 0, NotResetSinceConnectionCameOnline);
            // Fresh needs an input epoch and a reading newer than the one seen at construction.
            bool fresh = isActive && binding.Reason is null && reading?.InputEpoch is not null &&
                reading.Version > initialObservation;

            // Startup snapshots are not a source of turnout control. A
            // live command already recorded in this session remains
            // authoritative; otherwise the deliberately restored
            // placement becomes a full current departure boundary for
            // route retirement and steering before traffic repairs it.
            if (isActive && !fresh && binding.Reason is null or "turnout_not_bound" &&
                historicalPositions.TryGetValue(p.Key, out var historical))
                return new(p.Key, historical, false, binding.Address, null, 0, RestoredReason);
            // The world-view position is the point's own wiring applied
            // to the logical state; a stale position reports as Unknown.
            var wiring = WiringOf(binding.Definition);
            var logical = fresh ? wiring.Logical(reading!.Position) : TurnoutPosition.Unknown;
            // Standard wiring always counts as settled; other wiring settles only on a definite
            // logical position.
            var settled = wiring.IsStandard ||
                logical is TurnoutPosition.Normal or TurnoutPosition.Reverse;
            var connection = binding.Address is { } address ? registry.TurnoutSettingsOf(address.Input.ConnectionId) : null;
            // Once the switch time has elapsed, the logical position counts as confirmed even
            // without a confirming report.
            if (fresh && settled && TurnoutSwitchTime.Settled(reading!, binding.Definition.Control, now, connection))
                return new(p.Key, logical, true, binding.Address,
                    reading!.InputEpoch, reading.Version, "turnout_switch_time_elapsed");

            var answerOverdue = fresh && TurnoutSwitchTime.AnswerOverdue(reading!, binding.Definition.Control, now, connection);
            // Reason precedence: retired, then binding reason, then overdue report, then
            // unconfirmed or the reading's own reason, then commanded by another device.
            return new(p.Key, logical, fresh && settled && reading!.Confirmed, binding.Address,
                reading?.InputEpoch, reading?.Version ?? 0,
                isActive
                    ? binding.Reason ?? (!answerOverdue
                        ? (!fresh ? "turnout_position_unconfirmed" : reading!.Reason)
                            ?? (reading.CommandedByAnotherDevice ? CommandedByAnotherDevice : null)
                        : "turnout_position_report_missing")
                    : "turnout_runtime_retired");
        });
        // Each point-1 turnout placed in a cell publishes a signal
        // observation from confirmed feedback, with its point-2 sibling
        // as the fallback source. Unconfirmed points publish nothing.
        var signalObservations = new List<SignalDeviceObservation>();
        foreach (var binding in bindings.Values.Where(b => b.Definition.Id.Points == 1 && b.Definition.CellId is not null))
        {
            var point1 = positions[binding.Definition.Id];
            var point2 = positions.GetValueOrDefault(new(binding.Definition.Id.NodeId, 2));
            // At least one of the two points must be confirmed; the confirmed one supplies the
            // address and input epoch.
            if (!point1.Confirmed && point2?.Confirmed != true) continue;
            PoweredTurnoutPosition effective = point1.Confirmed ? point1 : point2!;
            signalObservations.Add(new(
                binding.Definition.CellId.Value,
                binding.Definition.ConfigurationSha256,
                // An unconfirmed point 1 publishes no position of its own.
                point1.Confirmed ? point1.Position.ToString() : null,
                null,
                SignalPositionSource.Feedback,
                effective.Address!.Input,
                effective.InputEpoch,
                point2?.Confirmed == true ? point2.Position.ToString() : null));
        }
        // Hard stop takes precedence over a movement hold in the runtime-level reason.
        return new(this, LayoutId, RuntimeEpoch, capturedVersion, isActive, !isActive ? "turnout_runtime_retired" : hardStop ? "hard_stop_active" : movementHold,
            positions, inputs, signalObservations.AsReadOnly(), mirrorVersion, incompleteVersion);
    }

    internal T UseCurrentSnapshot<T>(PoweredTurnoutSnapshot snapshot, Func<T> action)
    {
        lock (gate)
        {
            RequireSnapshotOwner(snapshot);
            // The result is discarded; the call only verifies that the snapshot's feedback is
            // still current, assuming it throws when stale.
            feedback.UseCurrentTurnouts(snapshot.Feedback, () => true);
            return action();
        }
    }

    // Atomically verifies this exact snapshot, read phase and publication using the same
    // internal gate that turnout and block publication already use.
    internal T PublishWhileCurrent<T>(PoweredTurnoutSnapshot snapshot, Func<T> publish)
    {
        lock (gate)
        {
            RequireSnapshotOwner(snapshot);
            return feedback.UseCurrentTurnouts(snapshot.Feedback, publish);
        }
    }

    private void RequireSnapshotOwner(PoweredTurnoutSnapshot snapshot)
    {
        // Versions, mirror version and the incomplete-output version must all still match the
        // snapshot exactly.
        if (!active || !snapshot.Active || !ReferenceEquals(snapshot.Source, this) ||
            snapshot.RuntimeEpoch != RuntimeEpoch || snapshot.LayoutId != LayoutId ||
            snapshot.Version != version || snapshot.MirrorVersion != mirrorVersion ||
            snapshot.IncompleteOutputVersion != feedback.IncompleteOutputVersion)
            throw new InvalidDataException("Powered turnout evidence is stale.");
    }

    internal HardwareWriteDrain Retire()
    {
        lock (gate)
        {
            // Retiring twice only returns a fresh drain, and version does not move again.
            if (!active) return writes.Capture();
            var retired = checked(version + 1);
            // The drain is captured before active turns false; writes entered earlier stay tracked
            // by it.
            var retirement = writes.Capture();
            version = retired;
            active = false;
            return retirement;
        }
    }

    // Held-retirement seam: settles the world only when it has no
    // write in flight; an active world is retired here, and a world
    // with pending writes is refused.
    internal bool TryRetireWhenDrained()
    {
        lock (gate)
        {
            // Pending writes refuse here; an already retired runtime with nothing pending returns
            // true.
            if (writes.HasPending) return false;
            if (active)
            {
                version = checked(version + 1);
                active = false;
            }
            return true;
        }
    }

    private void RequireCurrent(Guid epoch)
    {
        if (!active || epoch != RuntimeEpoch)
            throw new InvalidOperationException("turnout_runtime_stale");
    }

    // Holds this runtime's own gate across a caller's multi-owner
    // teardown (adoption-time single-world retirement).
    internal T UseHeldWorldGuard<T>(Func<T> action)
    {
        // The lock is reentrant, so the action may call back into members that take gate.
        lock (gate) return action();
    }

    // In-memory plan of a held retirement, valid only inside the
    // caller's same continuous guard hold: the caller validates it,
    // then commits under that one hold. Nothing is committed here.
    internal sealed record HeldRetirement(
        PoweredTurnoutRuntime Source, bool WasActive, long PreviousVersion,
        long PreviousMirrorVersion, PoweredTurnoutSnapshot Snapshot,
        HardwareWriteDrain Drain);

    internal HeldRetirement PrepareHeldRetirement()
    {
        RequireHeldGuard();
        // A retired runtime keeps its version; the projection is built with isActive false, as
        // retirement will show it.
        var nextVersion = active ? checked(version + 1) : version;
        var projection = SnapshotCore(false, nextVersion);
        var drain = writes.Capture();
        return new(this, active, version, mirrorVersion, projection, drain);
    }

    internal void ValidateHeldRetirement(HeldRetirement plan)
    {
        RequireHeldGuard();
        // The plan must have been prepared against the same active flag and versions.
        if (!ReferenceEquals(plan.Source, this) || plan.WasActive != active ||
            plan.PreviousVersion != version || plan.PreviousMirrorVersion != mirrorVersion)
            throw new InvalidOperationException("powered_retirement_preparation_stale");
    }

    internal void CommitHeldRetirement(HeldRetirement plan)
    {
        // No checks happen here; the caller must have validated the plan under the same continuous
        // guard hold.
        version = plan.Snapshot.Version;
        active = false;
    }

    private void RequireHeldGuard()
    {
        if (!Monitor.IsEntered(gate))
            throw new InvalidOperationException(
                "Powered held operation requires its owner guard.");
    }

    internal string? MovementSnapshotRefusal(PoweredTurnoutSnapshot snapshot, IReadOnlySet<TurnoutIdentity> points)
    {
        // Waits only a bounded time for the gate; a busy gate refuses instead of blocking.
        if (!Monitor.TryEnter(gate, TurnoutSpeedPointGate.Wait)) return "turnout_speed_point_busy";
        try
        {
            // A captured snapshot is an immutable claim about one exact
            // RuntimeEpoch Version/InputEpoch tuple. Retirement, a reset
            // command, or a new observation must invalidate that claim;
            // same-value readings or another runtime with the same guid
            // value cannot substitute for the captured charter.
            if (!active || !snapshot.Active || !ReferenceEquals(snapshot.Source, this) ||
                snapshot.RuntimeEpoch != RuntimeEpoch || snapshot.LayoutId != LayoutId ||
                snapshot.Version != version || snapshot.MirrorVersion != mirrorVersion) return "turnout_speed_point_changed";
            // Only addressed rows for the requested points are passed on to the feedback refusal
            // check.
            var addresses = snapshot.Positions.Values.Where(row => points.Contains(row.Id) && row.Address is not null).Select(row => row.Address!).ToHashSet();
            return feedback.MovementTurnoutRefusal(snapshot.Feedback.Where(row => addresses.Contains(row.Key)).ToDictionary());
        }
        finally { Monitor.Exit(gate); }
    }

    private TurnoutSingleDecoder? SingleDecoderOf(PoweredTurnoutCommand command) =>
        bindings.TryGetValue(command.Id, out var binding) ? binding.Definition.Control?.SingleDecoder : null;

    private static PoweredTurnoutBinding ResolveSingleDecoder(RuntimeTurnoutDefinition definition, RuntimeHardwareBinding binding)
    {
        // A single-decoder turnout is driven through the extended
        // accessory packet; a micro node has no such packet, so it is
        // refused rather than improvised.
        if (binding.Input.Protocol is not null)
            return new(definition, null, SingleDecoderMicroNodeUnsupported);
        // The address carries the point number and no symbolic address.
        var address = new TurnoutFeedbackAddress(binding.Input, binding.NumericAddress, null) { Points = definition.Id.Points };
        try { address.Validate(); }
        catch (Exception exception) when (exception is InvalidDataException or ArgumentException)
        {
            return new(definition, null, "turnout_binding_malformed");
        }
        return new(definition, address, null);
    }

    private Task<LocoNetPulseDispatch> SetSingleDecoderAsync(
        PoweredTurnoutCommand device, TurnoutSingleDecoder decoder,
        LocoNetTurnoutFence fence, TurnoutPosition? siblingTarget,
        CancellationToken cancellation)
    {
        var packet = SingleDecoderPacket(device, decoder, siblingTarget, out var readings, out var refusal);
        return packet is null
            ? Task.FromResult(LocoNetPulseDispatch.Refuse(refusal!))
            : registry.SetExtendedAccessoryAsync(
                device.Address.Input.ConnectionId,
                device.Address.NumericAddress!.Value, packet, readings, fence, cancellation, device);
    }

    private NmraExtendedAccessory? SingleDecoderPacket(
        PoweredTurnoutCommand device, TurnoutSingleDecoder decoder,
        TurnoutPosition? siblingTarget,
        out (TurnoutFeedbackAddress Address, TurnoutPosition Position)[] readings, out string? refusal)
    {
        readings = [];
        var sibling = ThreeWayTurnout.Sibling(device.Id);
        // Both halves must be bound; a missing sibling refuses with its own reason, or not bound.
        if (!bindings.TryGetValue(sibling, out var second) || second.Address is not { } outputs)
        { refusal = second?.Reason ?? "turnout_not_bound"; return null; }
        // A target from the batch takes precedence over observed feedback.
        var observed = siblingTarget ?? feedback.CaptureTurnouts([outputs])[outputs].Position;
        // Any observed value other than Reverse, Unknown included, counts as Normal for composing
        // the state.
        var naturalSibling = observed is TurnoutPosition.Reverse
            ? TurnoutPosition.Reverse : TurnoutPosition.Normal;
        // Point 1 supplies the dependent half and the sibling the parent half; point 2 is the
        // other way round.
        var dependent = device.Id.Points == 1 ? device.Position : naturalSibling;
        var parent = device.Id.Points == 1 ? naturalSibling : device.Position;
        int? nibble = ThreeWayTurnout.Compose(dependent, parent) switch
        {
            TurnoutPosition.Normal => decoder.Aspects.Normal,
            TurnoutPosition.Left => decoder.Aspects.Left,
            TurnoutPosition.Right => decoder.Aspects.Right,
            _ => null
        };
        // A composition with no aspect, such as both points reversed, refuses with its own reason
        // instead of a bare null.
        if (nibble is not { } configured) { refusal = SingleDecoderBothReversed; return null; }
        var packet = NmraExtendedAccessory.For(
            decoder, device.Address.NumericAddress!.Value, configured);
        if (packet is null) { refusal = "turnout_single_decoder_address_invalid"; return null; }
        // The expected readings are always ordered dependent, parent, matching the composed
        // packet.
        readings = device.Id.Points == 1
            ? [(device.Address, dependent), (outputs, parent)]
            : [(outputs, dependent), (device.Address, parent)];
        refusal = null;
        return packet;
    }
}
