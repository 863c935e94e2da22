using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>Fail-closed result of revalidating a phone train bearer before a snapshot read.</summary>
internal sealed record NativePhoneReadAdmission(
    bool Accepted,
    NativePhoneTrainGrant? Grant,
    SidecarIdentity? Identity,
    string? Reason)
{
    /// <summary>Creates an opaque refused admission.</summary>
    internal static NativePhoneReadAdmission Refused(string reason) => new(false, null, null, reason);

    /// <summary>Creates an opaque accepted admission bound to one sidecar identity.</summary>
    internal static NativePhoneReadAdmission Current(NativePhoneTrainGrant grant, SidecarIdentity identity) =>
        new(true, grant, identity, null);
}
