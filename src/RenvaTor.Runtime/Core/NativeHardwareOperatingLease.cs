namespace RenvaTor.Runtime.Core;

/// <summary>
/// The session authority's grant of native hardware operation to one connection owner, for one scope.
/// It holds the paired setup lease; the authority marks it activated once a session binds to it and
/// revoked when it ends.
/// </summary>
internal sealed class NativeHardwareOperatingLease(
    NativeHardwareConnectionOwner owner,
    SessionAuthority authority,
    NativeSessionScope scope,
    SessionHardwareSetupLease setup)
{
    internal NativeHardwareConnectionOwner Owner { get; } = owner;

    internal SessionAuthority Authority { get; } = authority;

    internal NativeSessionScope Scope { get; } = scope;

    internal SessionHardwareSetupLease Setup { get; } = setup;

    internal bool Activated { get; set; }

    internal bool Revoked { get; set; }

    internal long ActivationExpectedGeneration { get; set; }

    /// <summary>Keeps the owner and authority out of logged text.</summary>
    public override string ToString() => "NativeHardwareOperatingLease(redacted)";
}
