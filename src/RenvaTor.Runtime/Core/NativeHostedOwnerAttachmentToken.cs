namespace RenvaTor.Runtime.Core;

/// <summary>
/// Proof that one hosted startup owner is attached to the hardware owner under one lease. Each
/// attachment has its own identity, so a stale token cannot detach a newer attachment.
/// </summary>
internal sealed class NativeHostedOwnerAttachmentToken(
    Organizations.NativePhysicalStartupOwner owner,
    NativeHardwareOperatingLease lease)
{
    internal Organizations.NativePhysicalStartupOwner Owner { get; } =
        owner ?? throw new ArgumentNullException(nameof(owner));
    internal NativeHardwareOperatingLease Lease { get; } =
        lease ?? throw new ArgumentNullException(nameof(lease));
    internal Guid Identity { get; } = Guid.NewGuid();
}
