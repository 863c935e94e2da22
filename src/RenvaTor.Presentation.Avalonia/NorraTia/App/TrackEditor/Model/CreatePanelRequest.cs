namespace NorraTia.App.TrackEditor.Model;

/// <summary>A new panel of a layout for the layout editor's writer.</summary>
public sealed record CreatePanelRequest(
    Guid LayoutId,
    string Name,
    int Index,
    int GridWidth,
    int GridHeight,
    int CellSize);
