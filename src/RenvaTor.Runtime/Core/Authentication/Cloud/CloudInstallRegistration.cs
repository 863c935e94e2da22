namespace RenvaTor.Runtime.Core.Authentication.Cloud;


/// <summary>
/// A decoded installation-registration response.
/// </summary>
internal sealed record CloudInstallRegistration(
    bool Accepted,
    string Reason,
    byte? LccNodeIdSuffix,
    string? LccNodeId);
