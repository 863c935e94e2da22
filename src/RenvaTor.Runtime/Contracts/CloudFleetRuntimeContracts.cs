/*
 * Defines immutable request and result records for cloud editor, roster and crew operations; each
 * result pairs a success flag with an optional account snapshot, payload and error message.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

public sealed record CloudEditorResizePanelRequest(Guid PanelId, int GridWidth, int GridHeight);
public sealed record CloudEditorDeriveGraphRequest(Guid LayoutId);
public sealed record CloudEditorGroupSignalsRequest(Guid PanelId, ImmutableArray<Guid> CellIds)
{
    /// <summary>
    /// Replaces a default (uninitialized) array passed to the constructor with an empty one, so
    /// reading Length or enumerating does not throw; an init setter can still assign default.
    /// </summary>
    public ImmutableArray<Guid> CellIds { get; init; } = CellIds.IsDefault ? ImmutableArray<Guid>.Empty : CellIds;
}
public sealed record CloudEditorUngroupMastRequest(Guid PanelId, Guid CellId);
public sealed record CloudEditorAspectFamilyRequest(Guid PanelId, Guid CellId, int AspectCount);
public sealed record CloudRosterResult(bool Success, UserAccountSnapshot? Account, CloudRosterSnapshot? Roster, string? ErrorMessage = null, string? Detail = null) : ICatalogRefusalDetail<CloudRosterResult>
{
    /// <summary>
    /// Returns a copy with only Detail replaced, leaving Success, Account, Roster and ErrorMessage
    /// unchanged.
    /// </summary>
    public CloudRosterResult WithDetail(string? detail) => this with { Detail = detail };
}
public sealed record CloudCrewCatalogResult(bool Success, UserAccountSnapshot? Account, CloudCrewCatalogSnapshot? Crew, string? ErrorMessage = null);
public sealed record CloudCrewWriteResult(bool Success, UserAccountSnapshot? Account, CloudCrewWriteReceipt? Receipt, string? ErrorMessage = null);
