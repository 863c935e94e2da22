using System.Collections.Concurrent;
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Navigation;

/// <summary>
/// The layout editor's writes over the native cloud backend's editor routes. A refusal that carries
/// an operator sentence is thrown as <see cref="NativeCatalogRefusedException"/>, so the editor can show it.
/// </summary>
public sealed class NativeLayoutEditorWriter : ILayoutEditorWriter
{
    /// <summary>
    /// Narrowed at construction, so the constructor throws when the account client lacks the
    /// layout-editor surface.
    /// </summary>
    private readonly INativeLayoutEditorClient backend;

    /// <summary>The coverage notice of the last graph derive, per layout, until it is taken.</summary>
    private readonly ConcurrentDictionary<Guid, string> saveNotices = new();

    public NativeLayoutEditorWriter(
        IUserAccountClient account,
        IHardwareConnectionCatalog hardware,
        ICurrentLayoutContext layout,
        ISessionContextCoordinator sessionContext)
    {
        backend = account as INativeLayoutEditorClient
            ?? throw new InvalidOperationException("This backend does not carry the layout editor.");
    }

    /// <summary>The band of a cell on the open editor, by its id; null for a cell it does not hold.</summary>
    public Func<Guid, NorraTia.Domain.Enums.RenvaTor.SwitchboardBand?>? BandOfCell { get; set; }

    /// <summary>The layout the editor has open; Guid.Empty when none is.</summary>
    public Func<Guid>? OpenLayoutId { get; set; }

    /// <summary>Raised when a write was refused because a session holds the layout's lock.</summary>
    public event EventHandler? SessionLockRefused;

    public async Task<Guid> CreateCellAsync(CreateCellRequest request, CancellationToken cancellationToken = default)
    {
        var result = await backend.CreateCellAsync(new CloudEditorCreateCellRequest(
            request.PanelId, request.Col, request.Row, request.RackBandValue, request.ElementTypeId,
            request.CellId, request.Elevation, request.ZIndex, request.Orientation, request.Name,
            request.DccAddress, request.SpanWidth, request.SpanHeight, request.IsBlockSegment,
            request.ConfigJson, request.TrackClass?.ToString(), request.GraphNodeId), cancellationToken).ConfigureAwait(false);
        return Written(result, "create the cell").CellId;
    }

    public async Task<bool> UpdateCellAsync(UpdateCellRequest request, CancellationToken cancellationToken = default)
    {
        if (request.PanelId is not { } panelId)
        {
            return false;
        }

        // A cleared track class is sent as an empty class; a null one leaves the stored class.
        var result = await backend.UpdateCellAsync(new CloudEditorUpdateCellRequest(
            panelId, request.CellId, request.Name, request.DccAddress,
            request.ClearTrackClass ? string.Empty : request.TrackClass?.ToString(),
            request.ConfigJson, Orientation: request.Orientation, SpanWidth: request.SpanWidth,
            SpanHeight: request.SpanHeight, IsBlockSegment: request.IsBlockSegment,
            Elevation: request.Elevation, ZIndex: request.ZIndex), cancellationToken).ConfigureAwait(false);
        return Accepted(result, "update the cell");
    }

    public async Task<bool> MoveCellAsync(MoveCellRequest request, CancellationToken cancellationToken = default)
    {
        var result = await backend.MoveCellAsync(new CloudEditorMoveCellRequest(
            request.PanelId, request.CellId, request.Col, request.Row,
            request.MovingCellIds.ToImmutableArray()), cancellationToken).ConfigureAwait(false);
        return Accepted(result, "move the cell");
    }

    public async Task<bool> DeleteCellAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default)
    {
        var result = await backend.DeleteCellAsync(
            new CloudEditorDeleteCellRequest(panelId, cellId), cancellationToken).ConfigureAwait(false);
        return Accepted(result, "delete the cell");
    }

    public async Task<Guid> CreatePanelAsync(CreatePanelRequest request, CancellationToken cancellationToken = default)
    {
        var result = await backend.CreatePanelAsync(new CloudEditorCreatePanelRequest(
            request.LayoutId, request.Name, request.Index, request.GridWidth, request.GridHeight,
            request.CellSize), cancellationToken).ConfigureAwait(false);
        return Written(result, "create the panel").PanelId;
    }

    public async Task<bool> UpdatePanelDimensionsAsync(Guid panelId, int gridWidth, int gridHeight, CancellationToken cancellationToken = default)
    {
        var result = await backend.ResizePanelAsync(
            new CloudEditorResizePanelRequest(panelId, gridWidth, gridHeight), cancellationToken).ConfigureAwait(false);
        return Accepted(result, "resize the panel");
    }

    public async Task<GraphDeriveResult> DeriveGraphAsync(Guid layoutId, CancellationToken cancellationToken = default)
    {
        var result = await backend.DeriveGraphAsync(
            new CloudEditorDeriveGraphRequest(layoutId), cancellationToken).ConfigureAwait(false);
        if (!result.Success || result.Receipt is not { } receipt)
        {
            return new GraphDeriveResult(false, Error: Refusal(result));
        }

        if (!string.IsNullOrWhiteSpace(receipt.CoverageNotice))
        {
            saveNotices[layoutId] = receipt.CoverageNotice;
        }
        return new GraphDeriveResult(
            receipt.DeriveSucceeded, receipt.NodeCount, receipt.EdgeCount, receipt.CellsPatched,
            receipt.DeriveSucceeded ? null : NullIfEmpty(receipt.OperatorMessage));
    }

    public async Task<SignalGroupOpResult> GroupSignalCellsAsync(Guid panelId, IReadOnlyList<Guid> cellIds, CancellationToken cancellationToken = default)
        => SignalGroupResult(await backend.GroupSignalCellsAsync(
            new CloudEditorGroupSignalsRequest(panelId, cellIds.ToImmutableArray()), cancellationToken).ConfigureAwait(false));

    public async Task<SignalGroupOpResult> UngroupSignalMastAsync(Guid panelId, Guid cellId, CancellationToken cancellationToken = default)
        => SignalGroupResult(await backend.UngroupSignalMastAsync(
            new CloudEditorUngroupMastRequest(panelId, cellId), cancellationToken).ConfigureAwait(false));

    public async Task<SignalGroupOpResult> ReassignSignalAspectFamilyAsync(Guid panelId, Guid cellId, int aspectCount, CancellationToken cancellationToken = default)
        => SignalGroupResult(await backend.ReassignSignalAspectFamilyAsync(
            new CloudEditorAspectFamilyRequest(panelId, cellId, aspectCount), cancellationToken).ConfigureAwait(false));

    public string? TakeSaveNotice(Guid layoutId)
        => saveNotices.TryRemove(layoutId, out var notice) ? notice : null;

    private static SignalGroupOpResult SignalGroupResult(CloudEditorWriteResult result)
        => result.Success ? new SignalGroupOpResult(true) : new SignalGroupOpResult(false, Refusal(result));

    /// <summary>The receipt of a write that must succeed; a refusal is thrown.</summary>
    private CloudEditorWriteReceipt Written(CloudEditorWriteResult result, string operation)
    {
        if (result.Success && result.Receipt is { } receipt)
        {
            return receipt;
        }
        NoteLockRefusal(result);
        throw new NativeCatalogRefusedException(
            operation, result.ErrorMessage ?? "catalog_unavailable", NullIfEmpty(result.OperatorMessage));
    }

    /// <summary>
    /// True when the write was stored. A refusal with an operator sentence is thrown so the editor
    /// shows it; one without comes back as false.
    /// </summary>
    private bool Accepted(CloudEditorWriteResult result, string operation)
    {
        if (result.Success)
        {
            return true;
        }
        NoteLockRefusal(result);
        if (NullIfEmpty(result.OperatorMessage) is { } sentence)
        {
            throw new NativeCatalogRefusedException(operation, result.ErrorMessage ?? "catalog_unavailable", sentence);
        }
        return false;
    }

    /// <summary>Tells the editor when a session's lock refused the write, so it re-reads the lock.</summary>
    private void NoteLockRefusal(CloudEditorWriteResult result)
    {
        if (result.ErrorMessage == "layout_session_active")
        {
            SessionLockRefused?.Invoke(this, EventArgs.Empty);
        }
    }

    private static string? Refusal(CloudEditorWriteResult result)
        => NullIfEmpty(result.OperatorMessage) ?? NullIfEmpty(result.ErrorMessage);

    private static string? NullIfEmpty(string? text) => string.IsNullOrWhiteSpace(text) ? null : text;
}
