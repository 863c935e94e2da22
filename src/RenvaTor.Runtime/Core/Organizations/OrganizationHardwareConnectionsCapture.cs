/*
 * Captures one layout's hardware connection settings with its mount, organization and layout
 * identifiers, two revision counters and the layout name. Stored is optional, and StoredRows picks
 * the array that stands for the stored rows: the explicit Stored array when one was given,
 * otherwise Connections.
 */
using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationHardwareConnectionsCapture
{
    public OrganizationHardwareConnectionsCapture(
        Guid MountId,
        Guid OrganizationId,
        Guid LayoutId,
        long CatalogRevision,
        long DefinitionRevision,
        string LayoutName,
        ImmutableArray<HardwareConnectionSettings> Connections,
        ImmutableArray<HardwareConnectionSettings> Stored = default)
    {
        this.MountId = MountId;
        this.OrganizationId = OrganizationId;
        this.LayoutId = LayoutId;
        this.CatalogRevision = CatalogRevision;
        this.DefinitionRevision = DefinitionRevision;
        this.LayoutName = LayoutName;
        this.Connections = Connections;
        this.Stored = Stored;
    }

    public Guid MountId { get; init; }

    public Guid OrganizationId { get; init; }

    public Guid LayoutId { get; init; }

    public long CatalogRevision { get; init; }

    public long DefinitionRevision { get; init; }

    public string LayoutName { get; init; }

    public ImmutableArray<HardwareConnectionSettings> Connections { get; init; }

    public ImmutableArray<HardwareConnectionSettings> Stored { get; init; }

    /// <summary>
    /// Falls back to Connections only when Stored is the uninitialized default array, as happens
    /// when the constructor argument is omitted; an explicitly empty Stored is returned as empty.
    /// </summary>
    internal ImmutableArray<HardwareConnectionSettings> StoredRows
        => Stored.IsDefault ? Connections : Stored;
}
