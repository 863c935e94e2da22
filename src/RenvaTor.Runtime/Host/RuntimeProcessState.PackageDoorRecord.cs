namespace RenvaTor.Runtime.Host;

internal sealed partial class RuntimeProcessState
{
    /// <summary>
    /// The package door's record of an open package import: the organization, the user who
    /// exported the package, and the transport's lowercase SHA-256.
    /// </summary>
    internal sealed record PackageDoorRecord(Guid OrganizationId, Guid ExportingUserId, string TransportSha256);
}
