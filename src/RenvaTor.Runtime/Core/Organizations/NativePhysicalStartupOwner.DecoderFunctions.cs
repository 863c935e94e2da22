/*
 * Runs automation loco-function actions against the physical hardware and sends the OFF half of
 * momentary functions when rules release them. Each entry point first takes `gate` to resolve
 * targets and write the macro mirror. It then starts macros and awaits hardware commands outside
 * the lock, taking `gate` again to note each result. Results are noted in `automationFunctions`
 * and in the per-train confirmed bitmasks in `controls`, which `KnownFunction` reads back for
 * later toggles. Releases are logged in a bounded `momentaryReleases` list. OFFs the hardware
 * could not send are retried later through its owed-off queue.
 */
using System.Buffers;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>The only committed physical owner of the native profile process.</summary>
internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    /// <summary>
    /// Resolves the action under the lock and may return early with "refused" or "no-change". The
    /// requested level comes from the action mode and the current level of the toggled row. Plain
    /// functions are then sent per function number, and the first hardware refusal becomes the
    /// result.
    /// </summary>
    private async Task<NativeAutomationRuleActionOutcome> ExecutePhysicalAutomationFunctionAsync(
        NativePhysicalAutomationActions.Request request,
        NativePhysicalAutomationInvocation invocation)
    {
        var action = request.Action;
        bool on;
        ImmutableArray<NativeLocoFunctionTarget> targets;
        ImmutableArray<NativeFunctionMacroRequest> macros = [];
        var macroChange = false;
        string[] missing;
        SoftwareConsistDefinition definition;
        Guid lead;
        // C# does not allow await inside a lock body, so the lock covers only resolution and
        // mirror updates. The hardware calls below run after it is released.
        lock (gate)
        {
            var refusal = PhysicalAutomationInvocationRefusal(invocation);
            if (refusal is not null)
                return new("refused", refusal);
            // When the target is neither a hosted consist nor a connected unit of one, a loose
            // vehicle whose decoder names a macro is tried before refusing.
            var (hostedDefinition, physicalLead) = PhysicalFunctionTarget(action.TargetId);
            if (hostedDefinition is null)
            {
                var loose = LooseVehicleFunctionLocked(action);
                if (loose is not null) return loose;
                return new("refused", "automation_loco_function_target_unknown");
            }
            definition = hostedDefinition;
            lead = physicalLead;
            var functions = FunctionTargets(definition, action);
            if (functions.Refusal is { } targetRefusal) return new("refused", targetRefusal);
            if (functions.NoChange is { } noChange)
            {
                NativeLocoFunctionResolution.TraceNoChange(functions, action);
                return new("no-change", noChange);
            }
            var row = functions.Toggled;
            // Toggle mode needs the present level. For a plain function it comes from
            // `KnownFunction` on the toggled row's locomotive, and for a macro from the mirrored
            // macro level. Null means unknown, which `Requested` may refuse.
            var (requested, requestRefusal) = NativeLocoFunctionResolution.Requested(
                action.LocoFunctionMode,
                row.Macro is null
                    ? KnownFunction(definition, row.Locomotive, row.Number)
                    : MacroFunctionState(new(row.Locomotive, row.Macro, true)));
            if (requestRefusal is not null)
                return new("refused", requestRefusal);
            on = requested;
            macros = [.. functions.Targets.Where(row => row.Macro is not null)
                .Select(row => new NativeFunctionMacroRequest(row.Locomotive, row.Macro!, on))];
            // This must run before the mirror write on the next line, because it compares against
            // the previous level. After the write every macro would already equal `on` and no
            // change would be reported.
            macroChange = macros.Any(macro =>
                MacroFunctionState(macro) != on);
            foreach (var macro in macros) macroFunctions[macro.StateKey] = on;
            targets = [.. functions.Targets.Where(row => row.Macro is null)];
        }
        // Macros are started outside the lock. Each start yields null or a refusal string, and all
        // of them are passed to the admission outcome.
        missing = [.. macros.Select(StartMacroFunction)];
        // With only macro targets, the result depends on whether any macro level changed and on
        // the start results.
        if (targets.IsEmpty)
            return NativeFunctionMacroAdmission.Outcome(macroChange, missing);
        // Only the OFF of a momentary action is owed. If that OFF cannot be sent, the hardware is
        // asked to keep it for a later retry.
        var owe = action.LocoFunctionMomentary && !on;
        string? refused = null;
        // Targets sharing a function number go in one hardware call with all their positions. For
        // example, F1 at positions 0 and 2 plus F5 at 0 give two calls: F1 with [0, 2] and F5 with
        // [0].
        foreach (var group in targets.GroupBy(row => row.Number))
        {
            var positions = ImmutableArray.CreateRange(group.Select(row => row.Position));
            var outcome = await hardware.SetAutomationFunctionAsync(
                lease, definition, group.Key, on, observationStop.Token,
                invocation.Refusal, release: false, owe: owe, positions).ConfigureAwait(false);
            lock (gate)
            {
                NoteFunctionResult(definition, lead, group.Key, on, outcome);
            }
            // Later groups are still sent after a refusal, and only the first refusal reason is
            // kept.
            if (!outcome.Accepted && refused is null)
                refused = outcome.Reason ?? "native_physical_function_refused";
        }
        // A momentary OFF that failed is still recorded as a release, with the failed-off cause
        // and the refusal text.
        if (owe && refused is not null)
        {
            lock (gate)
            {
                RecordMomentaryRelease(
                    new(request.RuleId, action.LocoFunctionMomentaryPath, action),
                    ReleaseMomentaryOffFailed,
                    refused);
            }
        }
        return refused is null
            ? new("committed", null)
            : new("refused", refused);
    }

    /// <summary>
    /// Sets one function on every roster vehicle the layout resolves. Toggle is always refused here
    /// because `Requested` is given no current level, so only explicit on/off modes proceed.
    /// </summary>
    private async Task<NativeAutomationRuleActionOutcome> ExecutePhysicalAutomationFunctionOnAllAsync(
        NativePhysicalAutomationActions.Request request,
        NativePhysicalAutomationInvocation invocation)
    {
        var action = request.Action;
        var prepared = new List<(NativeLocoFunctionVehicle Vehicle, SoftwareConsistDefinition? Definition, Guid Lead, int Position)>();
        var macros = new List<NativeFunctionMacroRequest>();
        bool on;
        LocomotiveOutputSelection output;
        lock (gate)
        {
            var refusal = PhysicalAutomationInvocationRefusal(invocation);
            if (refusal is not null) return new("refused", refusal);
            var resolved = NativeLocoFunctionResolution.OnAll(
                input.Definition.Roster, Scope.LayoutId, action);
            if (resolved.Refusal is { } targetRefusal) return new("refused", targetRefusal);
            NativeLocoFunctionResolution.TraceOnAll(resolved, action);
            if (resolved.NoChange is { } noChange) return new("no-change", noChange);
            var (requested, requestRefusal) = NativeLocoFunctionResolution.Requested(
                action.LocoFunctionMode, current: null);
            if (requestRefusal is not null || action.LocoFunctionMode == "Toggle")
                return new("refused", requestRefusal ?? "automation_loco_function_mode_invalid");
            on = requested;
            // Vehicles without a hosted consist are driven through the layout's default output,
            // which is resolved once here under the lock.
            output = LocomotiveConnectionCatalog.ResolveDefaultOutput(
                input.Definition.HardwareConfiguration, Scope.LayoutId);
            // Every macro mirror is updated before any macro starts, so a
            // later `known` lookup reads the commanded state.
            foreach (var vehicle in resolved.Targets.Where(row => row.Macro is not null))
            {
                var macro = new NativeFunctionMacroRequest(vehicle.VehicleId, vehicle.Macro!, on);
                macroFunctions[macro.StateKey] = on;
                macros.Add(macro);
            }
            foreach (var vehicle in resolved.Targets.Where(row => row.Macro is null))
            {
                // Non-locomotives get no definition. A locomotive that is not hosted also gets
                // none from `PhysicalFunctionTarget`. Both cases fall back to the direct vehicle
                // command below.
                var target = vehicle.IsLocomotive
                    ? PhysicalFunctionTarget(vehicle.VehicleId)
                    : (Definition: (SoftwareConsistDefinition?)null, Guid.Empty);
                // Position 0 matches the single-unit definition that `PhysicalFunctionTarget`
                // builds for a locomotive found inside a consist.
                prepared.Add((vehicle, target.Definition, target.Item2, 0));
            }
        }
        // Unlike the single-target path, macro start refusals are not collected here.
        foreach (var macro in macros) StartMacroFunction(macro);
        string? refused = null;
        foreach (var (vehicle, consist, lead, position) in prepared)
        {
            NativeManualControlResult result;
            if (consist is not null)
            {
                result = await hardware.SetAutomationFunctionAsync(
                    lease, consist, vehicle.Number, on, observationStop.Token,
                    invocation.Refusal, release: false, owe: false,
                    positions: [position]).ConfigureAwait(false);
                lock (gate) NoteFunctionResult(consist, lead, vehicle.Number, on, result);
            }
            else
            {
                // Without a usable output each affected vehicle is refused individually, and the
                // loop continues with the rest.
                if (!output.Success)
                {
                    result = NativeManualControlResult.Refuse(output.Reason ?? "no_loco_control_connection");
                }
                else
                {
                    result = await hardware.SetVehicleFunctionAsync(
                        lease, vehicle.VehicleId, output.ConnectionId!.Value,
                        vehicle.DccAddress, vehicle.Number, on,
                        observationStop.Token, invocation.Refusal).ConfigureAwait(false);
                    lock (gate)
                    {
                        // The mirror is kept only for a certain acceptance. A refused or uncertain
                        // command removes the entry, so `KnownFunction` falls back to confirmed
                        // state or to unknown.
                        if (result.Accepted && !result.EffectUncertain)
                            automationFunctions[(vehicle.VehicleId, vehicle.Number)] = on;
                        else
                            automationFunctions.Remove((vehicle.VehicleId, vehicle.Number));
                    }
                }
            }
            if (!result.Accepted)
            {
                // Every refusal is traced, but only the first one becomes the action's result.
                refused ??= result.Reason ?? "native_physical_function_refused";
                RuntimeTrace.Write(
                    $"automation_loco_function_on_all_skipped layout={action.TargetId:D} " +
                    $"vehicle=\"{RuntimeTrace.Bounded(vehicle.Name)}\" " +
                    $"function={vehicle.Number}: " +
                    $"{result.Reason ?? "native_physical_function_refused"}");
            }
        }
        return refused is null ? new("committed", null) : new("refused", refused);
    }

    /// <summary>
    /// The train id is passed only when the action names the consist itself. Otherwise `Guid.Empty`
    /// is passed. The last argument lists the indexes of DPU units: for units [A, B(DPU), C(DPU)]
    /// it is [1, 2].
    /// </summary>
    private NativeLocoFunctionTargets FunctionTargets(
        SoftwareConsistDefinition definition, NativeAutomationRuleAction action) =>
        NativeLocoFunctionResolution.Targets(
            input.Definition.Roster,
            definition.TrainId == action.TargetId ? definition.TrainId : Guid.Empty,
            [.. definition.PowerUnits.Select(unit => unit.LocoId)],
            action,
            definition.FunctionRouting,
            [.. definition.PowerUnits.Select((unit, index) => (unit, index))
                .Where(item => item.unit.IsDpu)
                .Select(item => item.index)]);

    /// <summary>
    /// Per unit, a certain acceptance sets the mirror and the confirmed bit, while an uncertain
    /// effect clears both. A clean refusal leaves the earlier state untouched.
    /// </summary>
    private void NoteFunctionResult(SoftwareConsistDefinition definition, Guid lead,
        int number, bool on, NativeManualControlResult result)
    {
        foreach (var unit in result.Units.Where(row => row.Result.Accepted && !row.Result.EffectUncertain))
        {
            automationFunctions[(unit.Command.LocomotiveId, number)] = on;
            NoteConfirmedFunction(definition.TrainId, unit.Command.LocomotiveId, lead, number, on);
        }
        foreach (var unit in result.Units.Where(row => row.Result.EffectUncertain))
        {
            automationFunctions.Remove((unit.Command.LocomotiveId, number));
            ForgetConfirmedFunction(definition.TrainId, unit.Command.LocomotiveId, lead, number);
        }
    }

    /// <summary>
    /// Abandoned momentaries are released against the given occupancy pass. Any owed OFFs are then
    /// retried. Each OFF actually sent is logged with an empty rule id and a synthesized "Off"
    /// action, and its mirror is set to false.
    /// </summary>
    private async Task ReleaseAbandonedMomentariesAsync(BlockOccupancyTick pass)
    {
        var abandoned = world.DrainAbandonedMomentaries();
        if (!abandoned.IsDefaultOrEmpty)
            await ReleaseMomentariesAsync(abandoned, ReleaseRuleInterrupted, pass).ConfigureAwait(false);
        if (hardware.OwedFunctionOffCount == 0)
            return;
        var sent = await hardware.RetryOwedFunctionOffsAsync(lease).ConfigureAwait(false);
        lock (gate)
        {
            foreach (var command in sent)
            {
                RecordMomentaryRelease(
                    new(Guid.Empty, "", new("SetLocoFunction", command.LocomotiveId)
                    {
                        LocoFunctionNumber = command.Function,
                        LocoFunctionMode = "Off",
                    }),
                    ReleaseOwedOffSent,
                    null);
                // This assumes every sent owed command carries a function number.
                automationFunctions[(command.LocomotiveId, command.Function!.Value)] = false;
            }
        }
    }

    /// <summary>
    /// Sends the OFF of each momentary function a rule left on, as a release: the hardware keeps
    /// an OFF it cannot send owed for a later retry. Each release is recorded with its cause and
    /// the first refusal, if any. Targets resolve as the function action resolves them, against
    /// the given occupancy pass when there is one.
    /// </summary>
    private async Task ReleaseMomentariesAsync(ImmutableArray<NativeMomentaryFunction> rows, string cause,
        BlockOccupancyTick? pass)
    {
        if (rows.IsDefaultOrEmpty) return;
        foreach (var row in rows)
        {
            SoftwareConsistDefinition definition;
            Guid lead;
            NativeLocoFunctionTarget[] targets;
            lock (gate)
            {
                // Resolution uses the supplied pass so the target matches the occupancy the
                // release belongs to.
                var (found, physicalLead) = PhysicalFunctionTarget(row.Off.TargetId, pass);
                if (found is null)
                {
                    RecordMomentaryRelease(row, cause, "automation_loco_function_target_unknown");
                    // Leaving the iteration with `continue` also exits the lock. The row is logged
                    // as unknown and no command is sent.
                    continue;
                }
                definition = found;
                lead = physicalLead;
                var functions = FunctionTargets(definition, row.Off);
                if (functions.Refusal is { } refusal)
                {
                    RecordMomentaryRelease(row, cause, refusal);
                    continue;
                }
                // Macro targets are dropped, so a release only sends OFF to plain decoder
                // functions.
                targets = [.. functions.Targets.Where(target => target.Macro is null)];
            }
            string? refused = null;
            foreach (var group in targets.GroupBy(target => target.Number))
            {
                NativeManualControlResult outcome;
                try
                {
                    // `CancellationToken.None` keeps the release from being cut off by
                    // `observationStop`. The release flag marks the command as a release, not as a
                    // new action.
                    outcome = await hardware.SetAutomationFunctionAsync(
                        lease, definition, group.Key, false, CancellationToken.None, null,
                        release: true, owe: false, [.. group.Select(target => target.Position)]).ConfigureAwait(false);
                }
                catch (InvalidOperationException error)
                {
                    // Only `InvalidOperationException` is turned into a refusal. This keeps one
                    // failing group from stopping the remaining groups and rows, while other
                    // exceptions still propagate.
                    outcome = NativeManualControlResult.Refuse(error.Message);
                }
                lock (gate)
                {
                    NoteFunctionResult(definition, lead, group.Key, false, outcome);
                }
                if (!outcome.Accepted && refused is null)
                    refused = outcome.Reason ?? "native_physical_function_refused";
            }
            lock (gate)
            {
                // One log entry is written per row. A null refusal means every group was accepted.
                RecordMomentaryRelease(row, cause, refused);
            }
        }
    }

    /// <summary>Releases every withholding occupancy and every owed off.</summary>
    private async Task ReleaseAllMomentariesAsync(string cause)
    {
        // No occupancy pass is given. Unlike the abandoned path, the retried owed OFFs are neither
        // logged nor written to the mirror.
        await ReleaseMomentariesAsync(world.TakeAutomationMomentaries(), cause, null).ConfigureAwait(false);
        if (hardware.OwedFunctionOffCount > 0)
            await hardware.RetryOwedFunctionOffsAsync(lease).ConfigureAwait(false);
    }

    private void RecordMomentaryRelease(NativeMomentaryFunction row, string cause, string? refusal)
    {
        // The log holds at most 256 entries. At that size the oldest entry is dropped before the
        // new one is appended.
        if (momentaryReleases.Count == 256)
            momentaryReleases.RemoveAt(0);
        momentaryReleases.Add(new(
            row.RuleId,
            row.Off.TargetId,
            row.Off.LocoFunctionLabel,
            cause,
            refusal));
        // A null refusal is traced as "sent".
        System.Diagnostics.Trace.TraceInformation(
            "{0} rule={1} target={2} function={3} cause={4} result={5}",
            "automation_loco_function_momentary_released",
            row.RuleId,
            row.Off.TargetId,
            row.Off.LocoFunctionLabel,
            cause,
            refusal ?? "sent");
    }

    /// <summary>The level the running macro owes this path, if one is.</summary>
    private bool? MacroFunctionState(NativeFunctionMacroRequest request) =>
        macroFunctions.TryGetValue(request.StateKey, out var state) ? state : null;

    /// <summary>Starts the named macro if it stands: silence on
    /// success; the exact refusal otherwise, which skips the effect path.
    /// </summary>
    private string? StartMacroFunction(NativeFunctionMacroRequest request) =>
        world.RequestFunctionMacro(request);

    /// <summary>
    /// A function action whose target is not a consist names a loose
    /// locomotive: its function is resolved from the vehicle's own decoder
    /// catalog and, when it is a macro, the macro is started directly.
    /// Null when the action targets no decoder or resolves to no macro (the
    /// caller keeps its own refusal).
    /// </summary>
    private NativeAutomationRuleActionOutcome? LooseVehicleFunctionLocked(
        NativeAutomationRuleAction action)
    {
        // Returning null lets the caller keep its own target-unknown refusal. This applies to an
        // empty target or one with no decoder catalog entry.
        if (action.TargetId == Guid.Empty ||
            !input.Definition.Roster.DecoderCatalog.TryGet(action.TargetId, out _))
            return null;
        var resolved = NativeLocoFunctionResolution.ResolveFunction(
            input.Definition.Roster.DecoderCatalog, action.TargetId, action);
        // An ambiguous function name is reported as no-change, not as a refusal.
        if (resolved.Refusal == "automation_loco_function_name_ambiguous")
        {
            NativeLocoFunctionResolution.TraceNoChange(
                NativeLocoFunctionTargets.Nothing(resolved.Refusal), action);
            return new("no-change", resolved.Refusal);
        }
        // A function that resolves but is not a macro cannot be driven on a loose vehicle here, so
        // the caller refuses it.
        if (resolved.Macro is null) return null;
        var request = new NativeFunctionMacroRequest(action.TargetId, resolved.Macro, true);
        var (on, modeRefusal) = NativeLocoFunctionResolution.Requested(
            action.LocoFunctionMode, MacroFunctionState(request));
        if (modeRefusal is not null) return new("refused", modeRefusal);
        var toggled = request with { On = on };
        // The previous mirror level is read before the overwrite on the next line. For example, a
        // stored true with requested true reports no change.
        var change = MacroFunctionState(toggled) != on;
        macroFunctions[toggled.StateKey] = on;
        return NativeFunctionMacroAdmission.Outcome(change, [StartMacroFunction(toggled)]);
    }

    /// <summary>
    /// Only consists without control problems count, ordered by train id so the same target always
    /// resolves the same way. A direct train match returns the full definition and its current
    /// lead. Otherwise the first consist holding a connected unit with that loco id yields a
    /// one-unit definition: for a DPU at position 2 that is [L at position 0, not DPU], with lead
    /// L.
    /// </summary>
    private (SoftwareConsistDefinition? Definition, Guid PhysicalLead) PhysicalFunctionTarget(Guid target,
        BlockOccupancyTick? pass = null)
    {
        var hosted = CaptureWorld(pass).Consists.Values
            .Where(row => row.ControlProblems.IsEmpty)
            .Select(row => row.Binding.Definition)
            .OrderBy(row => row.TrainId)
            .ToArray();
        if (hosted.FirstOrDefault(row => row.TrainId == target) is { } direct)
            return (direct, CurrentLeadLocoId(direct) ?? Guid.Empty);
        foreach (var definition in hosted)
        {
            var unit = definition.PowerUnits.FirstOrDefault(
                unit => unit.LocoId == target && !unit.WithoutConnection);
            if (unit is not null)
                return (
                    definition with { PowerUnits = [unit with { Position = 0, IsDpu = false }] },
                    target);
        }
        return (null, Guid.Empty);
    }

    /// <summary>
    /// The automation mirror wins. Otherwise the confirmed bits of the hosted control are used, but
    /// only while its current lead equals `lead`. For function 3 the mask is 8: known bit set and
    /// function bit clear gives false.
    /// </summary>
    private bool? KnownFunction(SoftwareConsistDefinition definition, Guid lead, int number)
    {
        if (automationFunctions.TryGetValue((lead, number), out var automation))
            return automation;
        // The upper bound keeps the shift inside the 32-bit masks.
        if (number <= 28
            && controls.TryGetValue(definition.TrainId, out var control)
            && CurrentLeadLocoId(control.Definition) == lead
            && (control.ConfirmedKnown & (1u << number)) != 0)
            return (control.ConfirmedFunctions & (1u << number)) != 0;
        return null;
    }

    /// <summary>
    /// Every call bumps `revision`. An edge is recorded only when the level differs from the
    /// previous one, and unknown to on or off counts as a change.
    /// </summary>
    private void NoteConfirmedFunction(Guid trainId, Guid locomotive, Guid lead,
        int number, bool on)
    {
        var control = ConfirmedControl(trainId, locomotive, lead, number);
        if (control is null)
            return;
        var bit = 1u << number;
        var before = (control.ConfirmedKnown & bit) == 0 ? default(bool?) : (control.ConfirmedFunctions & bit) != 0;
        control.ConfirmedKnown |= bit;
        control.ConfirmedFunctions = on
            ? control.ConfirmedFunctions | bit
            : control.ConfirmedFunctions & ~bit;
        if (before != on)
            (control.FunctionEdges ??= new(functionEdgeSource)).Record(number, on);
        revision++;
    }

    /// <summary>
    /// Clearing both bits makes the function unknown again, and no edge is recorded for it.
    /// </summary>
    private void ForgetConfirmedFunction(Guid trainId, Guid locomotive, Guid lead, int number)
    {
        var control = ConfirmedControl(trainId, locomotive, lead, number);
        if (control is null)
            return;
        var bit = 1u << number;
        control.ConfirmedKnown &= ~bit;
        control.ConfirmedFunctions &= ~bit;
        revision++;
    }

    /// <summary>
    /// Confirmed state is kept only for the lead locomotive, for function numbers up to 28, and
    /// only while the hosted control's current lead is still that lead.
    /// </summary>
    private PhysicalTrainControl? ConfirmedControl(
        Guid trainId, Guid locomotive, Guid lead, int number) => locomotive == lead
        && number <= 28
        && controls.TryGetValue(trainId, out var control)
        && CurrentLeadLocoId(control.Definition) == lead
        ? control
        : null;

    /// <summary>Committed contact level of a marker attached by this hosted closure graph.</summary>
    internal bool? MarkerContactLevel(Guid markerId) => world.MarkerContactLevel(markerId);

    /// <summary>Test-only production-path activation through the committed marker pass.</summary>
    internal void ActivateMarkerContactForTests(Guid markerId, DateTimeOffset at) =>
        world.ActivateMarkerContact(markerId, at);

    /// <summary>Committed automation-counter value, or null when not hosted here.</summary>
    internal int? AutomationCounterForTests(Guid counterId) =>
        world.AutomationCounterValueForTests(counterId);
}
