namespace RenvaTor.Runtime.Core.Organizations;

// Moved here from OrganizationPackageModels.cs, so the stores that carry it do not need the package reader.
internal sealed record OrganizationPendingCloudSave(
    Guid Id,
    Guid OrganizationId,
    Guid LayoutId,
    long StateRevision,
    string? ExpectedRemoteRevision,
    string PayloadJson)
{
    /// <summary>
    /// The payload is left out so logging this record does not expose it.
    /// </summary>
    public override string ToString() =>
        $"OrganizationPendingCloudSave {{ Id = {Id}, LayoutId = {LayoutId}, StateRevision = {StateRevision}, Payload = [redacted] }}";
}
