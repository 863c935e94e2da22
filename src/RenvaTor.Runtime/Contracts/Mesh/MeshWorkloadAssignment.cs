using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts.Mesh;

/// <summary>
/// One generation of the primary's workload plan: where each catalogued workload family is
/// placed, under which session and authority tenure, at which tier.
/// </summary>
public sealed record MeshWorkloadAssignment(
    long Generation,
    Guid SessionId,
    long AuthorityGeneration,
    Guid PrimaryNodeId,
    string Tier,
    ImmutableArray<MeshWorkloadAssignmentEntry> Entries)
{
    [JsonIgnore]
    public bool IsWellFormed
        => Generation >= 1
           && SessionId != Guid.Empty
           && AuthorityGeneration >= 1
           && PrimaryNodeId != Guid.Empty
           && MeshWorkloads.IsTier(Tier)
           && !Entries.IsDefault
           && Entries.All(entry => entry is not null && entry.IsWellFormed)
           && Entries.Select(entry => entry.Workload).Distinct(StringComparer.Ordinal).Count() == Entries.Length;

    /// <summary>The entry for one workload family, or null when the plan does not carry it.</summary>
    public MeshWorkloadAssignmentEntry? Find(string workload)
        => Entries.IsDefault ? null : Entries.FirstOrDefault(entry => entry is not null && entry.Workload == workload);
}

/// <summary>
/// Where one workload family is placed: its node when placed, else the verdict saying why not.
/// </summary>
public sealed record MeshWorkloadAssignmentEntry(
    string Workload,
    string Category,
    Guid? Node,
    bool Pinned,
    string Reason)
{
    [JsonIgnore]
    public bool IsPlaced => Reason == MeshWorkloads.Placed && Node is { } node && node != Guid.Empty;

    [JsonIgnore]
    public Guid? AssignedNodeId => IsPlaced ? Node : null;

    [JsonIgnore]
    public bool IsWellFormed
        => !string.IsNullOrEmpty(Workload)
           && !string.IsNullOrEmpty(Category)
           && !string.IsNullOrEmpty(Reason)
           && (Reason == MeshWorkloads.Placed) == (Node is { } node && node != Guid.Empty);
}
