namespace RenvaTor.Runtime.Core;

/// <summary>
/// What one dispatcher assignment was issued against: the principal and assignment identity, the
/// territory and its delegation generation, the rulebook and territory sources it was checked
/// with, and the permissions it grants on single resources.
/// </summary>
internal sealed record DispatcherAssignmentBinding(
    Guid OrganizationId,
    Guid PrincipalId,
    Guid AssignmentId,
    long AssignmentGeneration,
    Guid TerritoryId,
    long DelegationGeneration,
    string TerritorySourceSha256,
    string RulesSha256,
    IReadOnlyList<DispatcherAssignmentBinding.Grant> Permissions)
{
    /// <summary>The session scope, mount and revisions the assignment was issued in.</summary>
    internal SimulationExecutionScope Scope { get; init; } = null!;
    internal Guid MountId { get; init; }
    internal long DefinitionRevision { get; init; }
    internal long RulesRevision { get; init; }

    /// <summary>One permitted action, such as "hold-signal", on one resource id.</summary>
    internal sealed record Grant(string Permission, string ResourceId);
}
