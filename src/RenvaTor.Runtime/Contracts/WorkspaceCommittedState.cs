/*
 * Immutable record of a workspace's committed authentication and scope identifiers, with optional
 * evidence and recovery details that can be set only at creation or through a with expression.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record WorkspaceCommittedState(
    WorkspaceAuthenticationState Authentication,
    Guid? UserId,
    bool ScopeObserved,
    Guid? OrganizationId,
    Guid? LayoutId,
    Guid? MountId)
{
    public string? EvidenceKind { get; init; }
    public string? ActorDisplayLabel { get; init; }
    public Guid? OperatorGeneration { get; init; }
    public string? EntryMode { get; init; }
    public Guid? EvidenceOrganizationId { get; init; }
    /// <summary>
    /// Not nullable, so it is false when left unset.
    /// </summary>
    public bool MountedAvailable { get; init; }
    public string? RecoveryState { get; init; }
}
