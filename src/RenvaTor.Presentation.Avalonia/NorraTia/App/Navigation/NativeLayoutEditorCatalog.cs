using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Navigation;

/// <summary>
/// The layout editor's document read over the native cloud backend: one saved layout as its panels
/// and their cells.
/// </summary>
public sealed class NativeLayoutEditorCatalog : ILayoutEditorCatalog
{
    /// <summary>
    /// Narrowed at construction, so the constructor throws when the account client lacks the
    /// layout-editor surface.
    /// </summary>
    private readonly INativeLayoutEditorClient backend;

    public NativeLayoutEditorCatalog(IUserAccountClient account)
    {
        backend = account as INativeLayoutEditorClient
            ?? throw new InvalidOperationException("This backend does not carry the layout editor.");
    }

    public async Task<EditorDocumentModel> GetDocumentAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        // A failed read throws; the editor's callers turn it into their "could not be opened" line.
        var result = await backend.GetEditorDocumentAsync(layoutId, cancellationToken).ConfigureAwait(false);
        if (!result.Success || result.Document is not { } document)
        {
            throw new InvalidOperationException(result.ErrorMessage ?? "The layout could not be read.");
        }

        var panels = document.Panels.IsDefault ? [] : document.Panels;
        return new EditorDocumentModel(
            document.LayoutId,
            panels.OrderBy(panel => panel.Index).Select(ToPanel).ToList());
    }

    private static EditorPanelModel ToPanel(CloudEditorPanel panel)
    {
        var cells = panel.Cells.IsDefault ? [] : panel.Cells;
        return new EditorPanelModel(
            panel.PanelId,
            panel.Name,
            panel.Index,
            panel.GridHeight,
            panel.GridWidth,
            panel.CellSize,
            cells.Select(cell => new EditorCellModel(
                cell.Id, cell.Row, cell.Col, (SwitchboardBand)cell.Band,
                cell.ElementTypeCode ?? string.Empty, (byte)cell.Orientation)
            {
                GraphNodeId = cell.GraphNodeId,
                Name = cell.Name,
            }).ToList(),
            panel.CompactSignalGlyphs,
            FlagmenEditModeOnly: panel.FlagmenEditModeOnly,
            TextLabelPlates: panel.TextLabelPlates);
    }
}
