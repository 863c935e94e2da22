#nullable enable

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// Live-browser open handoff preserving already-owned organization/layout identity. The
/// coordinator carries this record rather than a raw file snapshot, so a saved-state descriptor that
/// says one identity cannot arrive in a storyboard wearing another identity. A cross-organization
/// export keeps its source organization as archived package state; opening it here neither transfers
/// that bundle nor invents a membership in the default organization.
/// </summary>
internal sealed record OrganizationPackageOpened(
    OrganizationFileSnapshot Files,
    Guid OrganizationId,
    Guid LayoutId,
    string TransportSha256,
    Guid? ExportingUserId);
