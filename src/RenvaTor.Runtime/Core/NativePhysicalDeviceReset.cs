/*
 * Turns a layout runtime definition into an ordered device reset plan, then runs that plan against
 * hardware. BuildPlan keeps only turnouts with exactly one numeric binding and a usable pulse
 * profile. It records each rejected device as a failure row and emits two passes of turnout steps
 * plus one row per movable device. ExecuteAsync walks the plan in order, checking cancellation,
 * lease authority and an external refusal before each step and around its dwell, and reports
 * progress snapshots. The set of untrusted turnouts (those whose connection was offline) is
 * carried between runs: ExecuteAsync takes the prior set and returns an updated one, and
 * SavedUntrusted rebuilds it from stored operational JSON.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.RenvaTor.ConfigJson;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal static class NativePhysicalDeviceReset
{
    /// <summary>
    /// Failure reason for a turnout whose connection was down. Untrusted selects turnout failures
    /// by exactly this string, so no other reason puts a turnout into the untrusted set.
    /// </summary>
    internal const string ConnectionOffline = "device_reset_connection_offline";

    /// <summary>
    /// Builds the plan without touching hardware. Only an invalid startup policy throws; any other
    /// rejected turnout or movable gets a failure row, and the loop moves on to the next device.
    /// connectionSettings, when given, supplies per-connection switch times used as a fallback
    /// dwell.
    /// </summary>
    internal static NativePhysicalDeviceResetPlan BuildPlan(
        LayoutRuntimeDefinition definition,
        Func<Guid, ConnectionTurnoutSettings?>? connectionSettings = null)
    {
        ArgumentNullException.ThrowIfNull(definition);
        // Only these two policy strings are accepted, and ExecuteAsync checks the same pair.
        if (definition.DeviceResetStartupPolicy is not "manual" and not "automatic-on-session-start")
            throw new InvalidDataException("device_reset_policy_invalid");
        ImmutableArray<NativePhysicalDeviceResetFailure>.Builder failures =
            ImmutableArray.CreateBuilder<NativePhysicalDeviceResetFailure>();
        var turnouts = new List<NativePhysicalDeviceResetTurnout>();
        // Keyed lookups for names and config; ToDictionary throws if two cells or two nodes share
        // an id.
        Dictionary<Guid, RuntimePanelCell> cells = definition.PanelDocument.Panels
            .SelectMany(panel => panel.Cells)
            .ToDictionary(cell => cell.CellId);
        Dictionary<Guid, RuntimeGraphNode> nodes = definition.Nodes.ToDictionary(node => node.Id);
        // Single-decoder turnouts are kept apart so the shared-address grouping below applies only
        // to ordinary turnouts. singleAspects keeps each one's full aspect set so the sweep can
        // later build its Right and Normal steps.
        var singleDecoderTurnouts = new List<NativePhysicalDeviceResetTurnout>();
        var singleAspects = new Dictionary<TurnoutIdentity,TurnoutSingleDecoderAspects>();
        foreach (RuntimeTurnoutDefinition row in
            RuntimeTurnoutDefinitions.Build(definition).Values)
        {
            // Manually controlled turnouts get no step and no failure row. The next check likewise
            // drops two-point single-decoder turnouts without a failure row.
            if (row.ControlType == TurnoutControlType.Manual) continue;
            if (row.Control?.SingleDecoder is not null &&
                row.Id.Points == 2)
                continue;
            RuntimePanelCell? cell = row.CellId is { } id ? cells.GetValueOrDefault(id): null;
            // The display name falls back from the panel cell name to the graph node name to the
            // identity string, skipping blank values at each level.
            string name = string.IsNullOrWhiteSpace(cell?.Name)
                ? string.IsNullOrWhiteSpace(nodes[row.Id.NodeId].Name)
                    ? row.Id.ToString() : nodes[row.Id.NodeId].Name
                : cell.Name;
            // Declared before the binding checks so Refuse can record them. A turnout refused for
            // its binding count is reported with an empty connection and address 0.
            var connection = Guid.Empty; int address = 0;
            if (row.Bindings.Count != 1)
            {
                Refuse(row.Bindings.Count == 0
                    ? "turnout_reset_binding_missing"
                    : "turnout_reset_binding_ambiguous");
                continue;
            }
            RuntimeHardwareBinding binding = row.Bindings[0];
            connection = binding.Input.ConnectionId;
            // CommandAddress may return null, which becomes 0 and is then refused as malformed by
            // the range check below.
            address = ThreeWayTurnout.CommandAddress(
                row.Id, row.Control, binding.NumericAddress) ?? 0;
            // Only numerically addressed bindings are dispatched here; a binding with a protocol
            // set is refused even when its address is in range.
            if (binding.Input.Protocol is not null)
            {
                Refuse("turnout_reset_symbolic_dispatch_unavailable");
                continue;
            }
            // Accessory addresses must fall in 1 to 2048. For example, a 0 from a null command
            // address fails here, and so does 2049.
            if (connection == Guid.Empty || address is < 1 or > 2048)
            {
                Refuse("turnout_reset_binding_malformed");
                continue;
            }
            // Supplies the pulse flag and the dwell in milliseconds that every step for this
            // turnout will carry.
            if (!ResetProfile(row, cell, definition.PanelDocument.Source,
                connectionSettings?.Invoke(connection), out bool pulse, out int dwell))
            {
                Refuse("turnout_reset_profile_missing");
                continue;
            }
            TurnoutSingleDecoder? extended = row.Control?.SingleDecoder;
            // Single-decoder turnouts skip the normal-position and wiring checks. Their first step
            // is Left with the Left aspect, sent to the base address plus the decoder's offset.
            if (extended is not null)
            {
                string? extendedRefusal = TurnoutSingleDecoder.Refusal(extended, address);
                if (extendedRefusal is not null) Refuse(extendedRefusal);
                else
                {
                    singleDecoderTurnouts.Add(new NativePhysicalDeviceResetTurnout(
                        row.Id, name, connection, address,
                        TurnoutPosition.Left, pulse, dwell, false)
                    {
                        ExtendedAspect = extended.Aspects.Left,
                        ExtendedAddress = address + extended.AddressOffset,
                        ExtendedAddressing = extended.Addressing
                    });
                    // Keyed by turnout identity so the later passes can look up the Right and
                    // Normal aspects for the copies they derive from this row.
                    singleAspects[row.Id] = extended.Aspects;
                }
                continue;
            }
            // An unparseable configured normal position refuses the turnout instead of falling
            // back to a default.
            TurnoutPosition? normal = NormalPosition(
                row, cell, nodes[row.Id.NodeId].Data);
            if (normal is null)
            {
                Refuse("turnout_normal_position_invalid");
                continue;
            }
            TurnoutWiring wiring = row.Control?.Wiring ?? TurnoutWiring.Standard;
            // Both the opposite of normal and normal itself must be admitted by the wiring; the
            // first refusal found is the one reported.
            string? wiringRefusal = wiring.Admission(Opposite(normal.Value))
                ?? wiring.Admission(normal.Value);
            if (wiringRefusal is not null) { Refuse(wiringRefusal); continue; }
            // The stored position is the wired form of the opposite of normal, so this first-pass
            // step drives the turnout away from normal.
            TurnoutPosition nonNormal = wiring.Wire(Opposite(normal.Value))!.Value;
            turnouts.Add(new NativePhysicalDeviceResetTurnout(row.Id, name, connection,
                address, nonNormal, pulse, dwell, false)
            {
                SendSwitchOff = row.Control?.SendSwitchOff
            });

            // Captures this iteration's row, name, connection and address, so each failure row
            // shows whatever had been resolved when the turnout was refused.
            void Refuse(string reason)
            {
                failures.Add(new NativePhysicalDeviceResetFailure(row.Id.ToString(), name, "turnout",
                    connection, address, reason));
            }
        }
        // Turnouts that the ownership map reports as ambiguous are pulled from both lists and
        // reported once each as duplicate_turnout_address.
        AccessoryAddressOwnership ownership = AccessoryAddressOwnership.For(definition);
        // ToArray snapshots the matches, so removing rows from the lists inside the loop does not
        // disturb the enumeration.
        foreach (NativePhysicalDeviceResetTurnout duplicate in
            turnouts.Concat(singleDecoderTurnouts).Where(row => ownership.IsAmbiguous(row.TurnoutId)).ToArray())
        {
            failures.Add(new NativePhysicalDeviceResetFailure(
                duplicate.TurnoutId.ToString(),duplicate.Name,
                "turnout",duplicate.ConnectionId,duplicate.Address,
                "duplicate_turnout_address"));
            turnouts.Remove(duplicate);
            singleDecoderTurnouts.Remove(duplicate);
        }
        var covered = new HashSet<TurnoutIdentity>();
        // Ordinary turnouts sharing one connection and address must agree on the position to send.
        // If they agree, the row with the ordinally smallest identity string is kept and the rest
        // are dropped without failure. If they disagree, every row gets a conflict failure and is
        // removed. For example, two turnouts at address 12 that both hold Reverse leave one step;
        // if one held Normal instead, neither is sent.
        foreach (var group in turnouts.GroupBy(row => (row.ConnectionId, row.Address))
            .Where(group => group.Count() > 1).ToArray())
        {
            var rows = group.ToArray();
            if (rows.Select(row => row.Position).Distinct().Count() > 1)
                foreach (NativePhysicalDeviceResetTurnout row in rows)
                {
                    failures.Add(new NativePhysicalDeviceResetFailure(
                        row.TurnoutId.ToString(), row.Name, "turnout",
                        row.ConnectionId, row.Address,
                        "shared_turnout_address_normal_conflict"));
                    covered.Add(row.TurnoutId);
                }
            else foreach (NativePhysicalDeviceResetTurnout row in rows
                .OrderBy(row => row.TurnoutId.ToString(), StringComparer.Ordinal).Skip(1))
                covered.Add(row.TurnoutId);
        }
        turnouts.RemoveAll(row => covered.Contains(row.TurnoutId));
        // The final order is by address, then connection id text, then identity text, all ordinal,
        // so step order depends only on these keys and not on the definition's enumeration order.
        turnouts = turnouts.Concat(singleDecoderTurnouts)
            .OrderBy(row => row.Address)
            .ThenBy(row => row.ConnectionId.ToString("D"), StringComparer.Ordinal)
            .ThenBy(row => row.TurnoutId.ToString(), StringComparer.Ordinal).ToList();
        // First pass: each turnout's planned step as built above. A single-decoder turnout adds a
        // second step for its Right aspect directly after its Left step.
        IEnumerable<NativePhysicalDeviceResetTurnout> normalSweep = turnouts
            .SelectMany(row => row.ExtendedAspect is null
                ? new[]{row}
                : new[] { row, row with {
                    Position = TurnoutPosition.Right,
                    ExtendedAspect = singleAspects[row.TurnoutId].Right
                } });
        // Second pass: one return step per turnout, flagged NormalSweep. Ordinary turnouts send
        // the Opposite of their first-pass position, so Reverse becomes Normal. Single-decoder
        // turnouts send their Normal aspect.
        IEnumerable<NativePhysicalDeviceResetTurnout> nonNormalCommands = turnouts
            .Select(row => row with
            {
                Position = row.ExtendedAspect is null
                    ? Opposite(row.Position) : TurnoutPosition.Normal,
                NormalSweep = true,
                ExtendedAspect = row.ExtendedAspect is null
                    ? null : singleAspects[row.TurnoutId].Normal
            });
        // Every first-pass step comes before every second-pass step, so all turnouts are thrown
        // before any is returned, each pass in the sorted order.
        ImmutableArray<NativePhysicalDeviceResetTurnout> sweep =
            normalSweep.Concat(nonNormalCommands).ToImmutableArray();
        ImmutableArray<NativePhysicalDeviceResetMovable>.Builder movableRows =
            ImmutableArray.CreateBuilder<NativePhysicalDeviceResetMovable>();
        // Movables are listed for reporting only. Every row built below carries a failure reason,
        // and ExecuteAsync records each one as a failure instead of moving it.
        CurrentMovableCatalog catalog = CurrentMovableCatalog.Compose(definition);
        // Cells the catalog could not tie to a device are reported under the cell id, with no
        // connection or address.
        foreach (CurrentMovableAuthoringIssue issue in catalog.UnattributedCells)
            failures.Add(new NativePhysicalDeviceResetFailure(issue.CellId.ToString("D"),
                "Unresolved movable device", "movable", Guid.Empty, 0,
                "movable_reset_configuration_unresolved"));
        foreach (CurrentMovableDevice device in catalog.Devices.Values)
        {
            MovableDeviceDescriptor? descriptor = device.CurrentDescriptor;
            string name = nodes.TryGetValue(device.NodeId, out RuntimeGraphNode? node) &&
                !string.IsNullOrWhiteSpace(node.Name)
                ? node.Name!
                : device.NodeId.ToString("D");
            // Any node that is not a transfer table, including a node id missing from the graph,
            // is labelled turntable.
            string kind = node?.Kind == RuntimeGraphNodeKind.TransferTable
                ? "transfer-table"
                : "turntable";
            // Reason precedence: unresolved configuration first, then a startup index that is not
            // positive or matches no listed position, else execution unavailable. For example,
            // startup index 3 with positions 1 and 2 gives startup_position_missing.
            string reason = !device.HasResolvedCurrentConfiguration
                ? "movable_reset_configuration_unresolved"
                : descriptor!.StartupPositionIndex <= 0 ||
                    !descriptor.Positions.Any(position =>
                        position.Index == descriptor.StartupPositionIndex)
                    ? "startup_position_missing"
                    : "movable_reset_execution_unavailable";
            // The address prefers the binding, then the descriptor's base address, then 0.
            movableRows.Add(new NativePhysicalDeviceResetMovable(
                device.NodeId, name, kind, device.Binding?.ConnectionId ?? Guid.Empty,
                device.Binding?.Address ?? descriptor?.BaseAddress ?? 0,
                descriptor?.StartupPositionIndex ?? 0, reason));
        }
        // Failures are sorted by device id text alone, so turnout and movable rows share one
        // ordering.
        return new NativePhysicalDeviceResetPlan(
            definition.LayoutId, definition.DeviceResetStartupPolicy, sweep,
            movableRows.ToImmutable().OrderBy(row => row.Address)
                .ThenBy(row => row.ConnectionId.ToString("D"), StringComparer.Ordinal)
                .ThenBy(row => row.DeviceId)
                .ToImmutableArray(),
            failures.ToImmutable().OrderBy(row => row.DeviceId, StringComparer.Ordinal)
                .ToImmutableArray());
    }

    /// <summary>
    /// Decides whether a turnout has a usable pulse profile and, if so, returns its pulse flag and
    /// dwell. On false the caller refuses the turnout, and the outputs stay false and 0.
    /// </summary>
    private static bool ResetProfile(
        RuntimeTurnoutDefinition row, RuntimePanelCell? cell,
        PanelDocumentSource source, ConnectionTurnoutSettings? connection,
        out bool pulse, out int dwell)
    {
        pulse = false; dwell = 0;

        TurnoutControlDefinition? control = row.Control;
        // A null pulse mode means there is no profile at all.
        if (control?.PulseMode is null) return false;
        // The turnout's own time counts when it is between 1 and 300,000 ms. The connection time
        // is a fallback only when pulse mode is on, the turnout time is exactly 0 and there is no
        // single decoder. For example, pulse on, time 0 and a connection time of 250 qualifies,
        // while a turnout time of -5 or 400,000 does not.
        bool timeConfigured = control.SwitchTimeMs is > 0 and <= 300_000;
        bool connectionFallback = control is
        {
            PulseMode: true, SwitchTimeMs: 0, SingleDecoder: null
        } && connection?.SwitchTimeMilliseconds is > 0 and <= 300_000;
        if (!timeConfigured && !connectionFallback) return false;
        // For panel documents from Postgres or SqliteLegacy, the cell's config must also hold a
        // turnoutBehavior object whose pulseMode is a JSON boolean. Its value is not read; the
        // flag still comes from the control definition.
        if (source is PanelDocumentSource.Postgres or PanelDocumentSource.SqliteLegacy &&
            (cell is null || string.IsNullOrWhiteSpace(cell.ConfigJson)))
            return false;
        if (source is PanelDocumentSource.Postgres or PanelDocumentSource.SqliteLegacy)
        {
            JsonElement currentMotion = RuntimeDefinitionJson.Field(
                RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(cell!.ConfigJson)), "turnoutBehavior");
            if (currentMotion.ValueKind != JsonValueKind.Object ||
                RuntimeDefinitionJson.Field(currentMotion, "pulseMode").ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                return false;
        }
        pulse = control.PulseMode.Value;
        // The checked cast throws OverflowException instead of wrapping if the switch time exceeds
        // int milliseconds.
        dwell = checked((int)TurnoutSwitchTime.For(control, connection).TotalMilliseconds);
        return true;
    }

    /// <summary>
    /// Sources are tried in order: the cell's turnoutBehavior.normalPosition, then the control
    /// data, then the node data, each only while nothing has been found. Absent everywhere gives
    /// Normal. A found value must be a string naming Left or Right in any case; anything else,
    /// including the string "Normal" or a JSON null, yields null.
    /// </summary>
    private static TurnoutPosition? NormalPosition(
        RuntimeTurnoutDefinition row, RuntimePanelCell? cell, JsonElement node)
    {
        JsonElement value = default; TurnoutPosition position = default;
        if (cell is not null && !string.IsNullOrWhiteSpace(cell.ConfigJson))
        {
            JsonElement motion = RuntimeDefinitionJson.Field(
                RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(cell.ConfigJson)), "turnoutBehavior");
            if (motion.ValueKind == JsonValueKind.Object) value = RuntimeDefinitionJson.Field(motion, "normalPosition");
        }
        if (value.ValueKind == JsonValueKind.Undefined && row.Control?.Data.ValueKind == JsonValueKind.Object)
            value = RuntimeDefinitionJson.Field(row.Control.Data, "normalPosition");
        if (value.ValueKind == JsonValueKind.Undefined && node.ValueKind == JsonValueKind.Object)
            value = RuntimeDefinitionJson.Field(node, "normalPosition");
        return value.ValueKind == JsonValueKind.Undefined ? TurnoutPosition.Normal
            : value.ValueKind == JsonValueKind.String && Enum.TryParse(value.GetString(), true, out position) &&
                position is TurnoutPosition.Left or TurnoutPosition.Right ? position : null;
    }

    /// <summary>
    /// Normal maps to Reverse, and every other position, including Left and Right, maps to Normal.
    /// </summary>
    private static TurnoutPosition Opposite(TurnoutPosition value)
        => value == TurnoutPosition.Normal ? TurnoutPosition.Reverse : TurnoutPosition.Normal;

    /// <summary>
    /// Runs a plan's steps in order under one lease. dispatchTurnout performs the hardware write
    /// for a step, and currentRefusal lets the caller stop the run with its own reason.
    /// connectionLive, when given, flags connections that are down. untrusted is the prior
    /// untrusted set, which the result updates.
    /// </summary>
    internal static async Task<NativePhysicalDeviceResetResult> ExecuteAsync(
        NativePhysicalDeviceResetPlan plan, NativeHardwareOperatingLease lease,
        Guid resetId, string trigger,
        Func<NativePhysicalDeviceResetTurnout, CancellationToken,
            Task<LocoNetPulseDispatch>> dispatchTurnout,
        Func<string?> currentRefusal,
        Action<NativePhysicalDeviceResetProgress>? progress = null,
        CancellationToken cancellation = default,
        Func<Guid, bool>? connectionLive = null,
        IReadOnlySet<TurnoutIdentity>? untrusted = null)
    {
        ArgumentNullException.ThrowIfNull(plan); ArgumentNullException.ThrowIfNull(lease);
        ArgumentNullException.ThrowIfNull(dispatchTurnout);
        ArgumentNullException.ThrowIfNull(currentRefusal);
        // Rejects an empty reset id, a plan built for a different layout than the lease, and any
        // trigger or policy outside the two known strings.
        if (resetId == Guid.Empty || plan.LayoutId != lease.Scope.LayoutId ||
            (trigger != "manual" && trigger != "automatic-on-session-start") ||
            plan.StartupPolicy != "manual" && plan.StartupPolicy != "automatic-on-session-start")
            throw new InvalidDataException("device_reset_request_invalid");
        // Starts from the plan's own failures, so the final report holds both plan-time and
        // run-time problems.
        ImmutableArray<NativePhysicalDeviceResetFailure>.Builder failures = plan.Failures.ToBuilder();
        ImmutableArray<NativePhysicalDeviceResetTurnout>.Builder completed =
            ImmutableArray.CreateBuilder<NativePhysicalDeviceResetTurnout>();
        // processed counts handled steps for progress. reached collects turnouts with a fully
        // successful step and also every turnout skipped as offline; ResultFor clears only those
        // with no failure row, so offline ones stay untrusted.
        var processed = 0;
        var reached = new HashSet<TurnoutIdentity>();
        // An automatic trigger under a manual policy sends nothing and passes the prior untrusted
        // set through, sorted.
        if (trigger == "automatic-on-session-start" && plan.StartupPolicy == "manual")
        {
            NativePhysicalDeviceResetProgress skipped = State("not_requested");
            progress?.Invoke(skipped);
            return new NativePhysicalDeviceResetResult(skipped, ImmutableArray<NativePhysicalDeviceResetTurnout>.Empty)
            {
                UntrustedTurnoutIds = ImmutableCollectionsMarshal.AsImmutableArray((untrusted ?? new HashSet<TurnoutIdentity>())
                    .Select(point => point.ToString()).Order(StringComparer.Ordinal).ToArray())
            };
        }
        try
        {
            // Checked before the first step, so a run that is already refused sends nothing.
            string? refusal = Refusal();
            if (refusal is not null) return Abort(refusal);
            foreach (NativePhysicalDeviceResetTurnout step in plan.Turnouts)
            {
                refusal = Refusal();
                if (refusal is not null) return Abort(refusal);
                Report(step.NormalSweep ? "normal_sweep" : "non_normal_sweep",
                    step.TurnoutId.ToString(), step.Name);
                // An offline connection is a failure with ConnectionOffline, not an abort. The
                // step counts as processed and the run moves on.
                if (connectionLive is not null && !connectionLive(step.ConnectionId))
                {
                    Fail(step, ConnectionOffline);
                    processed++;
                    reached.Add(step.TurnoutId);
                    Report(step.NormalSweep ? "normal_sweep" : "non_normal_sweep",
                        step.TurnoutId.ToString(), step.Name);
                    continue;
                }
                LocoNetPulseDispatch dispatch;
                // Cancellation during dispatch aborts as cancelled. Any other exception records
                // the step's failure and aborts the whole run.
                try { dispatch = await dispatchTurnout(step, cancellation).ConfigureAwait(false); }
                catch (OperationCanceledException) { return Abort("device_reset_cancelled"); }
                catch { Fail(step, "turnout_reset_dispatch_failed"); return Abort("device_reset_execution_interrupted"); }
                // A step succeeds only if the pulse-on write was accepted with a certain effect
                // and, when a pulse-off write exists, that one too. A failed step is still counted
                // as processed and the run continues.
                bool clean = dispatch.PulseOn.Accepted && !dispatch.PulseOn.EffectUncertain;
                if (!clean) Fail(step, dispatch.PulseOn.Reason ?? "turnout_reset_dispatch_failed");
                if (dispatch.PulseOff is not null)
                {
                    try
                    {
                        HardwareWriteResult off = await dispatch.PulseOff.ConfigureAwait(false);
                        if (!off.Accepted || off.EffectUncertain)
                        {
                            clean = false;
                            Fail(step, off.Reason ?? "turnout_reset_pulse_off_failed");
                        }
                    }
                    catch { clean = false; Fail(step, "turnout_reset_pulse_off_failed"); }
                }
                // Rechecked after the writes and again after the dwell. Cancellation during
                // Task.Delay throws to the outer catch, which aborts as cancelled.
                refusal = Refusal();
                if (refusal is not null) return Abort(refusal);
                await Task.Delay(TimeSpan.FromMilliseconds(step.DwellMs), cancellation).ConfigureAwait(false);
                refusal = Refusal();
                if (refusal is not null) return Abort(refusal);
                if (clean) { completed.Add(step); reached.Add(step.TurnoutId); }
                processed++;
                Report(step.NormalSweep ? "normal_sweep" : "non_normal_sweep",
                    step.TurnoutId.ToString(), step.Name);
            }
            // Movables are never dispatched: each planned row becomes a failure with its planned
            // reason and counts as processed.
            foreach (NativePhysicalDeviceResetMovable step in plan.Movables)
            {
                refusal = Refusal();
                if (refusal is not null) return Abort(refusal);
                Report("movable_startup", step.DeviceId.ToString("D"), step.Name);
                failures.Add(new NativePhysicalDeviceResetFailure(step.DeviceId.ToString("D"),
                    step.Name, step.Kind, step.ConnectionId, step.Address, step.Reason));
                processed++;
            }
            // Any failure row, including plan-time ones and the movable rows, makes the outcome
            // completed_with_failures, so completed needs a plan with no movables and no failures.
            NativePhysicalDeviceResetProgress final = State(failures.Count == 0
                ? "completed" : "completed_with_failures");
            progress?.Invoke(final);
            return ResultFor(final);
        }
        catch (OperationCanceledException) { return Abort("device_reset_cancelled"); }
        catch { return Abort("device_reset_execution_interrupted"); }

        // ToImmutable copies the builder, so earlier snapshots do not change as more failures
        // arrive.
        NativePhysicalDeviceResetProgress State(string phase, string? id = null, string? name = null)
            => new(resetId, trigger, phase, plan.TotalCommands, processed,
                id, name, failures.ToImmutable());

        void Report(string phase, string? id = null, string? name = null)
            => progress?.Invoke(State(phase, id, name));

        // Keeps only the first failure per turnout id, plan-time ones included. Because each
        // turnout has two or more steps, a turnout that failed early keeps that first reason.
        void Fail(NativePhysicalDeviceResetTurnout step, string reason)
        {
            if (!failures.Any(row => row.DeviceId == step.TurnoutId.ToString()))
                failures.Add(new NativePhysicalDeviceResetFailure(
                    step.TurnoutId.ToString(), step.Name, "turnout",
                    step.ConnectionId, step.Address, reason));
        }

        // Turnouts newly failed as offline are added to the untrusted set. A prior untrusted
        // turnout is dropped only if it was reached in this run and has no failure row. For
        // example, with prior set {A, B}, if A's steps succeed and B's connection is down, the
        // result is {B}.
        NativePhysicalDeviceResetResult ResultFor(NativePhysicalDeviceResetProgress state)
        {
            var failed = state.Failures.Select(row => row.DeviceId).ToHashSet(StringComparer.Ordinal);
            var cleared = reached.Where(point => !failed.Contains(point.ToString())).ToHashSet();
            ImmutableHashSet<TurnoutIdentity> latest = Untrusted(state.Failures)
                .Union((untrusted ?? new HashSet<TurnoutIdentity>()).Where(point => !cleared.Contains(point)));
            return new NativePhysicalDeviceResetResult(state, completed.ToImmutable())
            {
                UntrustedTurnoutIds = ImmutableCollectionsMarshal.AsImmutableArray(
                    latest.Select(point => point.ToString()).Order(StringComparer.Ordinal).ToArray())
            };
        }

        // Cancellation takes precedence over lost authority, which takes precedence over the
        // caller's reason.
        string? Refusal()
        {
            if (cancellation.IsCancellationRequested) return "device_reset_cancelled";
            if (!lease.Authority.IsCurrentNativeBinding(
                lease, lease.Scope.RuntimeId, plan.LayoutId))
                return "device_reset_authority_lost";
            return currentRefusal();
        }

        // Gives every planned turnout a failure row unless it already has one, including turnouts
        // whose steps finished before the abort. After an abort, ResultFor therefore clears no
        // prior untrusted turnout. ConnectionOffline is chosen when the connection is down now or
        // when a prior untrusted turnout was never reached; otherwise the abort reason is used.
        NativePhysicalDeviceResetResult Abort(string reason)
        {
            foreach (NativePhysicalDeviceResetTurnout step in plan.Turnouts)
            {
                bool offline = connectionLive?.Invoke(step.ConnectionId) == false ||
                    untrusted?.Contains(step.TurnoutId) == true &&
                    !reached.Contains(step.TurnoutId);
                Fail(step, offline ? ConnectionOffline : reason);
            }
            // Movables without a row yet get the abort reason.
            foreach (NativePhysicalDeviceResetMovable step in
                plan.Movables.Where(step => !failures.Any(row =>
                    row.DeviceId == step.DeviceId.ToString("D"))))
                failures.Add(new NativePhysicalDeviceResetFailure(step.DeviceId.ToString("D"),
                    step.Name, step.Kind, step.ConnectionId, step.Address, reason));
            NativePhysicalDeviceResetProgress aborted = State("aborted");
            progress?.Invoke(aborted);
            return ResultFor(aborted);
        }
    }

    /// <summary>
    /// Only turnout rows whose reason is ConnectionOffline and whose id parses back to an identity
    /// count; unparseable ids are dropped.
    /// </summary>
    internal static ImmutableHashSet<TurnoutIdentity> Untrusted(
        IEnumerable<NativePhysicalDeviceResetFailure> failures)
        => failures.Where(row => row.DeviceKind == "turnout" &&
                row.Reason == ConnectionOffline)
            .Select(row => TurnoutIdentity.TryParse(row.DeviceId, out TurnoutIdentity point)
                ? point : default(TurnoutIdentity?))
            .OfType<TurnoutIdentity>().ToImmutableHashSet();

    /// <summary>
    /// Combines saved ids with offline failures. When no ids were saved, it uses the failures
    /// alone, so a record with an empty or missing id list still yields a set.
    /// </summary>
    internal static ImmutableHashSet<TurnoutIdentity> UntrustedAfter(
        ImmutableArray<string> untrustedIds,
        IEnumerable<NativePhysicalDeviceResetFailure> failures)
        => untrustedIds.IsDefaultOrEmpty
            ? Untrusted(failures)
            : untrustedIds.Select(id => TurnoutIdentity.TryParse(id,
                    out TurnoutIdentity point) ? point : default(TurnoutIdentity?))
                .OfType<TurnoutIdentity>().Concat(Untrusted(failures)).ToImmutableHashSet();

    /// <summary>
    /// Reads the untrusted set from the most recent stored reset. The input should be a JSON object
    /// holding a nativePhysicalDeviceResets object whose values are saved resets. Blank input,
    /// malformed JSON, a non-object root or a missing section give an empty set.
    /// </summary>
    internal static ImmutableHashSet<TurnoutIdentity> SavedUntrusted(string? operationalData)
    {
        JsonObject? values;
        try
        {
            values = JsonNode.Parse(string.IsNullOrWhiteSpace(operationalData)
                ? "{}" : operationalData) as JsonObject;
            values = values?["nativePhysicalDeviceResets"] as JsonObject;
        }
        catch (JsonException)
        {
            return ImmutableHashSet<TurnoutIdentity>.Empty;
        }
        if (values is null) return ImmutableHashSet<TurnoutIdentity>.Empty;
        SavedReset? latest = null;
        foreach ((string _, JsonNode? value) in values)
        {
            SavedReset? reset;
            // An entry that cannot be deserialized is skipped instead of failing the whole read.
            try { reset = value?.Deserialize<SavedReset>(AccountProtocol.Json); }
            catch (Exception exception) when (exception is JsonException or
                InvalidOperationException or NotSupportedException)
            { continue; }
            // Entries without progress, with an unset failures array or with a default timestamp
            // are skipped.
            if (reset?.Result?.Progress is null ||
                reset.Result.Progress.Failures.IsDefault ||
                reset.RecordedAtUtc == default) continue;
            // A strictly later timestamp is required to replace the current pick, so among equal
            // timestamps the first entry enumerated is kept.
            if (latest is null || reset.RecordedAtUtc > latest.RecordedAtUtc) latest = reset;
        }
        return latest is null
            ? ImmutableHashSet<TurnoutIdentity>.Empty
            : UntrustedAfter(latest.Result.UntrustedTurnoutIds,
                latest.Result.Progress.Failures.Where(row => row is not null));
    }

    /// <summary>
    /// Minimal shapes for reading a stored reset with AccountProtocol.Json options; only the
    /// timestamp, the failures and the untrusted ids are read.
    /// </summary>
    private sealed record SavedReset(
        DateTimeOffset RecordedAtUtc,
        SavedResetResult Result);

    private sealed record SavedResetResult(
        SavedResetProgress Progress,
        ImmutableArray<string> UntrustedTurnoutIds);

    private sealed record SavedResetProgress(
        ImmutableArray<NativePhysicalDeviceResetFailure> Failures);
}
