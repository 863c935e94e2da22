using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The account as the head last saw it: which backend instance answered (null while there is
/// none), the cloud origin that backend signs in to, the account snapshot, and whether the
/// backend is connected and an account call is in flight.
/// </summary>
public sealed record UserAccountObservation(
    Guid? RuntimeInstanceId,
    Uri? CloudOrigin,
    UserAccountSnapshot Snapshot,
    bool IsConnected,
    bool IsBusy)
{
    /// <summary>No backend, signed out, nothing in flight.</summary>
    public static UserAccountObservation Empty { get; } =
        new(null, null, new UserAccountSnapshot(UserAccountStatus.SignedOut), false, false);
}
