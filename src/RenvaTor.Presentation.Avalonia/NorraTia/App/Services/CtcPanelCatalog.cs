using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Placement;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

public sealed record CtcTurnoutResult(bool Accepted, string? Reason)
{
    public static CtcTurnoutResult Ok() => new(true, null);

    public static CtcTurnoutResult Refused(string reason) => new(false, reason);
}

public sealed record CtcRouteResult(
    bool Success,
    string? ErrorMessage,
    Guid? RouteId,
    IReadOnlyList<Guid> RoutePath,
    IReadOnlyList<Guid> TurnoutsLocked)
{
    public static CtcRouteResult Failed(string error)
        => new(false, error, null, Array.Empty<Guid>(), Array.Empty<Guid>());
}

public interface ICtcPanelCatalog
{
    Task<CtcLiveState> GetLiveStateAsync(Guid layoutId, CancellationToken cancellationToken = default);
    IDisposable SubscribeLiveStateChanged(Action onChanged);

    Task<CtcRouteResult> RequestRouteAsync(Guid layoutId, Guid entrySignalNodeId, Guid exitSignalNodeId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Request a turnout throw from the layout host. The host is the only authority that may accept or reject. Returns
    /// a non-accepted result with reason <c>turnout_actuation_unavailable</c> when this catalog has no accepted
    /// interactive transport.
    /// </summary>
    Task<CtcTurnoutResult> ThrowTurnoutAsync(Guid layoutId, Guid turnoutNodeId, TurnoutPosition position, CancellationToken cancellationToken = default)
        => Task.FromResult(CtcTurnoutResult.Refused("turnout_actuation_unavailable"));

    /// <summary>
    /// Client side of the host's switch attestation path: a training cab reports the physical position the human set.
    /// The host is the only authority that may accept or reject. Returns a non-accepted result with reason
    /// <c>switch_attestation_unavailable</c> when this catalog has no accepted interactive transport.
    /// </summary>
    /// <param name="requestId">The request being answered; null when no pending request is known for this turnout.</param>
    Task<SwitchAttestResult> AttestSwitchAsync(Guid layoutId, string nodeGuid, string position, Guid? requestId, CancellationToken cancellationToken = default)
        => Task.FromResult(SwitchAttestResult.NotAccepted("switch_attestation_unavailable"));

    /// <summary>Set a standalone manual control by its host-owned ControlRecord id; empty is not a host authority.</summary>
    Task<CtcTurnoutResult> SetControlAsync(Guid layoutId, Guid controlCellId, string position, CancellationToken cancellationToken = default)
        => Task.FromResult(CtcTurnoutResult.Refused("control_actuation_unavailable"));

    /// <summary>Set a train's display symbol; empty performs no host operation.</summary>
    Task<CtcTrainSymbolResult> SetTrainSymbolAsync(Guid layoutId, Guid trainId, string symbol, CancellationToken cancellationToken = default)
        => Task.FromResult(CtcTrainSymbolResult.Refused("train_symbol_unavailable"));

    /// <summary>
    /// Host descriptor, marking and placement list for a symbol actor. Empty in this shared catalog (no accepted
    /// transport).
    /// </summary>
    TrainSymbolActor SymbolActor(Guid layoutId)
        => new(false, null, null);

    /// <summary>
    /// Display-only signal aspect. Not a lamp and not an interlocking command; where host transport is unavailable it
    /// says so instead of pretending to drive anything.
    /// </summary>
    Task<CtcTurnoutResult> SetSignalAspectAsync(Guid layoutId, Guid signalNodeId, string aspect, CancellationToken cancellationToken = default)
        => Task.FromResult(CtcTurnoutResult.Refused("signal_aspect_actuation_unavailable"));
}
