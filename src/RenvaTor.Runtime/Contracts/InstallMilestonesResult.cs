using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Authenticated summary of a trusted visual install.</summary>
public sealed record InstallMilestonesResult(
    bool Success,
    Guid? OrganizationId,
    ImmutableArray<InstallMilestoneEntry> Milestones,
    string? ErrorMessage);
