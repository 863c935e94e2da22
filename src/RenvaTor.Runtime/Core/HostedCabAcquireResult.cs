namespace RenvaTor.Runtime.Core;

/// <summary>
/// The answer to a hosted cab acquiring a train address: on success the custody token of the
/// dial; on refusal the reason, and whether (and by whom) the address is held.
/// </summary>
internal sealed record HostedCabAcquireResult(
    bool Accepted,
    HostedCabCustodyToken? Custody,
    string? Reason = null,
    bool Held = false,
    HostedCabHolderIdentity? Holder = null)
{
    internal static HostedCabAcquireResult Refuse(string reason, bool held, HostedCabHolderIdentity? holder) =>
        new(false, null, reason, held, holder);

    /// <summary>A refusal that names no holder.</summary>
    internal static HostedCabAcquireResult Refuse(string reason) => Refuse(reason, false, null);
}
