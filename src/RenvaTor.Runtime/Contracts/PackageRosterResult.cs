/*
 * Holds the roster read model for a downloaded package mount and the result wrapper that carries
 * it. The snapshot's properties replace default arrays with empty ones, so readers can enumerate
 * RollingStock and Consists without checking IsDefault. NoLayoutOpen builds a snapshot that keeps
 * only the mount id.
 */
using System;
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Plain roster facts for a downloaded package-file mount. Matching and repair
/// identifiers are deliberately not exposed to the operator-facing read model.
/// </summary>
public sealed record PackageRosterSnapshot(
    Guid? MountId,
    Guid? LayoutId,
    string? LayoutName,
    long DefinitionRevision,
    ImmutableArray<CloudRosterItem> RollingStock,
    ImmutableArray<CloudRosterConsist> Consists,
    CloudCatalogTruncation? Truncated = null)
{
    public CloudCatalogTruncation? Truncated { get; init; } = Truncated;

    /// <summary>
    /// A default ImmutableArray throws when it is enumerated, so a default passed to the
    /// constructor becomes Empty.
    /// </summary>
    public ImmutableArray<CloudRosterItem> RollingStock { get; init; } =
        RollingStock.IsDefault ? ImmutableArray<CloudRosterItem>.Empty : RollingStock;

    public ImmutableArray<CloudRosterConsist> Consists { get; init; } =
        Consists.IsDefault ? ImmutableArray<CloudRosterConsist>.Empty : Consists;

    /// <summary>
    /// The layout id and name are null and DefinitionRevision is 0, which marks that no layout is
    /// loaded on the mount.
    /// </summary>
    public static PackageRosterSnapshot NoLayoutOpen(Guid? mountId) => new(
        mountId,
        null,
        null,
        0,
        ImmutableArray<CloudRosterItem>.Empty,
        ImmutableArray<CloudRosterConsist>.Empty,
        null);
}

public sealed record PackageRosterResult(
    bool Success,
    PackageRosterSnapshot? Roster,
    string? ErrorMessage);
