using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Retained evidence shared by the signal phase: route, device, and movable
/// observations for one runtime tick, indexed by their identities.
/// </summary>
internal sealed class SignalPhaseEvidence
{
    internal Guid RuntimeEpoch { get; }
    internal SimulationExecutionScope Scope { get; }
    internal long TickSequence { get; }
    internal string? StartupHoldReason { get; }
    internal IReadOnlySet<Guid> HeldSignals { get; }
    internal IReadOnlyDictionary<Guid, SignalRouteObservation> Routes { get; }
    internal IReadOnlyDictionary<Guid, SignalDeviceObservation> Devices { get; }
    internal IReadOnlyDictionary<Guid, SignalMovableObservation> Movables { get; }

    internal RuleAutomationSnapshot? Automation { get; }
    internal ManualTurnoutSnapshot? ManualTurnouts { get; }
    internal InterlockingRouteSnapshot? Interlocking { get; }

    internal PoweredTurnoutSnapshot? PoweredTurnouts { get; }

    internal NativeSignalDirectionContext? NativeDirections { get; }

    /// <param name="runtimeEpoch">Session-scoped runtime identity this bundle belongs to.</param>
    /// <param name="scope">Scenario / runtime scope the bundle was assembled for.</param>
    /// <param name="tickSequence">Monotonic tick sequence this bundle was assembled for.</param>
    /// <param name="routes">Retained signal-route observations; duplicates raise <see cref="InvalidDataException"/>.</param>
    /// <param name="devices">Retained cell-level signal device observations; duplicates raise <see cref="InvalidDataException"/>.</param>
    /// <param name="movables">Retained node-level movable observations; duplicates raise <see cref="InvalidDataException"/>.</param>
    /// <param name="heldSignals">Signal cells currently held.</param>
    /// <param name="startupHoldReason">Reason signals are held; falls back to the interlocking or powered turnout hold reason.</param>
    /// <param name="automation">Rule automation snapshot whose epoch / scope / tick the bundle must match.</param>
    /// <param name="manualTurnouts">Manual turnout snapshot; cannot be combined with an interlocking snapshot.</param>
    /// <param name="interlocking">Interlocking route snapshot; supplies <see cref="ManualTurnouts"/> and, when not passed separately, <see cref="PoweredTurnouts"/>.</param>
    /// <param name="poweredTurnouts">Powered turnout snapshot for the same runtime and layout.</param>
    /// <param name="nativeDirections">Native signal-directions context; must reference the same interlocking snapshot.</param>
    internal SignalPhaseEvidence(Guid runtimeEpoch, SimulationExecutionScope scope,
        long tickSequence,
        IEnumerable<SignalRouteObservation> routes, IEnumerable<SignalDeviceObservation> devices,
        IEnumerable<SignalMovableObservation> movables, IEnumerable<Guid> heldSignals,
        string? startupHoldReason = null,
        RuleAutomationSnapshot? automation = null,
        ManualTurnoutSnapshot? manualTurnouts = null,
        InterlockingRouteSnapshot? interlocking = null,
        PoweredTurnoutSnapshot? poweredTurnouts = null,
        NativeSignalDirectionContext? nativeDirections = null)
    {
        // Zero and negative tick sequences are rejected.
        if (runtimeEpoch == Guid.Empty || !scope.IsValid || tickSequence <= 0)
            throw new InvalidDataException("Signal phase identity is invalid.");
        if (automation is not null && (automation.RuntimeEpoch != runtimeEpoch || automation.Scope != scope
            || automation.TickSequence != tickSequence))
            throw new InvalidDataException("Rule automation observations belong to another runtime phase.");
        Automation = automation;
        // Rejected when manual turnouts are also passed, because the interlocking snapshot
        // supplies its own manual turnouts below. An approach scope, when present, must equal this
        // scope.
        if (interlocking is not null &&
            (interlocking.RuntimeEpoch != runtimeEpoch || interlocking.LayoutId != scope.LayoutId ||
                !interlocking.Active || interlocking.Approaches is not { RouteActive: true } approaches ||
                (approaches.Scope is { } approachScope && approachScope != scope) ||
                manualTurnouts is not null))
            throw new InvalidDataException("Interlocking observations belong to another runtime or duplicate manual evidence.");
        if (interlocking is not null)
        {
            // This substitution happens before the manual-turnout check, so turnouts taken from
            // the interlocking snapshot are still validated against this runtime and layout.
            manualTurnouts = interlocking.ManualTurnouts;
            // A duplicate is rejected only when both sources supply powered turnouts. Either one
            // alone is accepted.
            if (poweredTurnouts is not null && interlocking.PoweredTurnouts is not null)
                throw new InvalidDataException("Powered turnout evidence is duplicated.");
            poweredTurnouts ??= interlocking.PoweredTurnouts;
        }
        Interlocking = interlocking;
        // Reference identity, not equality. With no interlocking snapshot, the context's
        // Interlocking must itself be null.
        if (nativeDirections is not null && !ReferenceEquals(nativeDirections.Interlocking, interlocking))
            throw new InvalidDataException("Native signal direction belongs to another route snapshot.");
        NativeDirections = nativeDirections;
        if (manualTurnouts is not null &&
            (manualTurnouts.RuntimeEpoch != runtimeEpoch || manualTurnouts.LayoutId != scope.LayoutId ||
                !manualTurnouts.Active))
            throw new InvalidDataException("Manual turnout observations belong to another runtime.");
        ManualTurnouts = manualTurnouts;
        if (poweredTurnouts is not null && (poweredTurnouts.RuntimeEpoch != runtimeEpoch ||
            poweredTurnouts.LayoutId != scope.LayoutId || !poweredTurnouts.Active))
            throw new InvalidDataException("Powered turnout observations belong to another runtime.");
        PoweredTurnouts = poweredTurnouts;
        RuntimeEpoch = runtimeEpoch;
        Scope = scope;
        TickSequence = tickSequence;
        // Precedence is the explicit reason first, then the interlocking hold reason, then the
        // powered turnout hold reason.
        StartupHoldReason = startupHoldReason ?? interlocking?.MovementHoldReason ??
            poweredTurnouts?.MovementHoldReason;
        // A route id present both in routes and in the interlocking routes throws as a duplicate.
        Routes = Index(routes.Concat(interlocking?.SignalRoutes ?? []), route => route.RouteId);
        // One cell reported by more than one of the three device sources throws, keyed by CellId.
        Devices = Index(
            devices.Concat(manualTurnouts?.SignalDevices ?? [])
                .Concat(poweredTurnouts?.SignalDevices ?? []),
            device => device.CellId);
        Movables = Index(movables, device => device.NodeId);
        // Unlike the indexed observations, duplicate held signals collapse silently into the set.
        HeldSignals = heldSignals.ToFrozenSet();
        // Enum checks run on the indexed values, so identity and duplicate failures surface first.
        if (HeldSignals.Contains(Guid.Empty) || Routes.Values.Any(route => !Enum.IsDefined(route.Phase)) ||
            Devices.Values.Any(device => !Enum.IsDefined(device.Source)) ||
            Movables.Values.Any(device => !Enum.IsDefined(device.Source)))
            throw new InvalidDataException("Signal phase observation is invalid.");
        // Runs last, only once every identity and consistency check has passed.
        interlocking?.Source.RequireSnapshotCurrent(interlocking);
    }

    private static IReadOnlyDictionary<Guid, T> Index<T>(IEnumerable<T> items, Func<T, Guid> key)
    {
        var result = new Dictionary<Guid, T>();
        foreach (var item in items)
            if (key(item) == Guid.Empty || !result.TryAdd(key(item), item))
                throw new InvalidDataException("Signal observation identity is invalid or duplicated.");
        return result.ToFrozenDictionary();
    }
}
