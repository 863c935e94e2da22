using System;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// The board-domain part of a paired-session authority. Board-scoped
/// workflows must receive this complete value rather than independently
/// sampling a live operation id and current lease.
/// </summary>
/// <param name="DeviceId">Desktop device bound to the paired board.</param>
/// <param name="OpsSessionId">Current board operation realm.</param>
/// <param name="LeaseGeneration">Monotonic board write-authority generation.</param>
/// <param name="TrainId">Train the saved pairing is bound to.</param>
/// <param name="Role">Canonical crew role supplied by the board.</param>
public sealed record PairedOperateAuthority(
    Guid DeviceId,
    Guid OpsSessionId,
    long LeaseGeneration,
    Guid TrainId,
    string Role)
{
    /// <summary>
    /// True only when the saved material contains a complete board identity:
    /// a usable device/session/generation/train quadruple and a canonical
    /// crew role that is not a board session role.
    /// </summary>
    public bool IsUsable =>
        DeviceId != Guid.Empty
        && OpsSessionId != Guid.Empty
        && LeaseGeneration > 0
        && TrainId != Guid.Empty
        && PairedSessionAuthority.IsCanonicalCrewRole(Role)
        && !PairingContract.IsBoardSessionRole(Role);
}
