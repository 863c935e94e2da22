using NorraTia.Application.RenvaTor.Painting;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>One paint stroke: the brush it was painted with and the coordinates it passed over, in stroke order.</summary>
public sealed record PaintStrokeRequest(PaintBrush Brush, IReadOnlyList<(int Row, int Col)> Cells);
