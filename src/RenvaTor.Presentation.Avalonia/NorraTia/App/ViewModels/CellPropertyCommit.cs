using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>A cell edit the properties form committed: the cell before, the cell after, and the update that writes it.</summary>
public sealed record CellPropertyCommit(EditorCell PriorCell, EditorCell UpdatedCell, UpdateCellRequest Request);
