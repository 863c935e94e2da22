namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// One layout of a mounted organization as read together: its design, its latest saved state
/// checkpoint and its latest imported state, each null when the store holds none.
/// </summary>
internal sealed record OrganizationLayoutCapture(
    Guid MountId,
    OrganizationLayoutDesign Layout,
    OrganizationStateCheckpoint? State,
    OrganizationImportedState? ImportedState);
