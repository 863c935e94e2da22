using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.ViewModels;

/// <summary>A drag-move on the canvas: the cells at their coordinates before the move, and how far they moved.</summary>
public sealed record MoveGesture(IReadOnlyList<EditorCell> Cells, int DeltaRow, int DeltaCol);
