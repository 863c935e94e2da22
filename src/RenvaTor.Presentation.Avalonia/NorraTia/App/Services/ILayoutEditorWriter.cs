using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

/// <summary>
/// Every call here is async with an optional cancellation token, except TakeSaveNotice. It is
/// synchronous and has a default body, so implementers may omit it.
/// </summary>
public interface ILayoutEditorWriter
{
    /// <summary>
    /// Only the create calls return the new id. Later update, move and delete calls need that id
    /// along with its panel id.
    /// </summary>
    Task<Guid> CreateCellAsync(CreateCellRequest request, CancellationToken cancellationToken = default);
    Task<bool> UpdateCellAsync(UpdateCellRequest request, CancellationToken cancellationToken = default);
    Task<bool> MoveCellAsync(MoveCellRequest request, CancellationToken cancellationToken = default);
    Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default);
    Task<Guid> CreatePanelAsync(CreatePanelRequest request, CancellationToken cancellationToken = default);
    Task<bool> UpdatePanelDimensionsAsync(Guid panelId, int gridWidth, int gridHeight, CancellationToken cancellationToken = default);
    /// <summary>
    /// Scoped to a layout id rather than a panel id, so the derived graph covers the whole layout,
    /// not one panel.
    /// </summary>
    Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Group the supplied (panelId, cellId) signal cells into ONE signal mast.
    /// </summary>
    Task<SignalGroupOpResult> GroupSignalCellsAsync(Guid panelId, IReadOnlyList<Guid> cellIds, CancellationToken cancellationToken = default);
    /// <summary>
    /// Ungroup one multi-cell signal mast (by any of its head cell ids) into its
    /// individual per-cell signals.
    /// </summary>
    Task<SignalGroupOpResult> UngroupSignalMastAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reassign the colour-light family of one core (multi-cell) signal mast from its
    /// current class (eg 4-aspect) to another (eg 3-aspect). Layout edit only — the writer applies it
    /// to the matching network <c>WorkingSignal</c> via the layout-derive bridge.
    /// </summary>
    Task<SignalGroupOpResult> ReassignSignalAspectFamilyAsync(Guid panelId, Guid cellId, int aspectCount, CancellationToken cancellationToken = default);
    /// <summary>
    /// Text to show in a transient "saved" notice for the given layout, or null if
    /// there's nothing to flag. The implementation is free to override this to surface a one-shot
    /// message after the corresponding write; the default is a no-op so existing implementations
    /// stay valid.
    /// </summary>
    string? TakeSaveNotice(Guid layoutId) => null;
}
