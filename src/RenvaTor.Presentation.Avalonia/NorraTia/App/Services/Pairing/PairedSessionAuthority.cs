/*
 * Holds one paired device session's identity, decides whether it is complete enough to use, and
 * derives an operate authority only when that authority also passes its own check.
 */
namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Role-free authority for one connected device session.
/// </summary>
public sealed record PairedSessionAuthority(
    Guid DeviceId,
    Guid OpsSessionId,
    long LeaseGeneration,
    Guid TrainId,
    string Role)
{
    public bool IsUsable =>
        DeviceId != Guid.Empty
        && OpsSessionId != Guid.Empty
        && LeaseGeneration > 0
        && !string.IsNullOrWhiteSpace(Role)
        && IsCanonicalCrewRole(Role)
        && ((NorraTia.RenvaTor.Contracts.PairingContract.IsBoardSessionRole(Role)
                && TrainId == Guid.Empty)
            || (!NorraTia.RenvaTor.Contracts.PairingContract.IsBoardSessionRole(Role)
                && TrainId != Guid.Empty));

    internal static bool IsCanonicalCrewRole(string roleName) =>
        NorraTia.RenvaTor.Contracts.PairingContract.IsCanonicalCrewRoleName(roleName);

    public PairedOperateAuthority? OperateAuthority
    {
        get
        {
            var operate = new PairedOperateAuthority(
                DeviceId,
                OpsSessionId,
                LeaseGeneration,
                TrainId,
                Role);
            // A new instance is built on each read and returned only when both checks pass.
            return IsUsable && operate.IsUsable ? operate : null;
        }
    }
}
