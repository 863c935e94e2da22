/*
 * Edits a layout through one read of an editor document by layout Guid and ten writes. Each write
 * takes its own request type and returns CloudEditorWriteResult. The writes cover cells (create,
 * update, move, delete), panels (create, resize), graph derivation, and signal grouping, mast
 * ungrouping and aspect-family reassignment.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface INativeLayoutEditorClient
{
    /// <summary>
    /// This is the only member keyed by a bare layout Guid; every write takes a request object
    /// instead.
    /// </summary>
    Task<CloudEditorDocumentResult> GetEditorDocumentAsync(
        Guid layoutId,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> CreateCellAsync(
        CloudEditorCreateCellRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> UpdateCellAsync(
        CloudEditorUpdateCellRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> MoveCellAsync(
        CloudEditorMoveCellRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> DeleteCellAsync(
        CloudEditorDeleteCellRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> CreatePanelAsync(
        CloudEditorCreatePanelRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> ResizePanelAsync(
        CloudEditorResizePanelRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Deriving the graph is a write with its own request, so it returns the same
    /// CloudEditorWriteResult as cell and panel edits.
    /// </summary>
    Task<CloudEditorWriteResult> DeriveGraphAsync(
        CloudEditorDeriveGraphRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Grouping acts on signal cells while ungrouping acts on a mast, so the two calls take
    /// different request types.
    /// </summary>
    Task<CloudEditorWriteResult> GroupSignalCellsAsync(
        CloudEditorGroupSignalsRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> UngroupSignalMastAsync(
        CloudEditorUngroupMastRequest request,
        CancellationToken cancellationToken = default);

    Task<CloudEditorWriteResult> ReassignSignalAspectFamilyAsync(
        CloudEditorAspectFamilyRequest request,
        CancellationToken cancellationToken = default);
}
