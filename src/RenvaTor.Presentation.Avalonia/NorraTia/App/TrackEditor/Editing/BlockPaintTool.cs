using NorraTia.App.TrackEditor.Model;
using NorraTia.Application.RenvaTor.Painting;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// Turns a paint stroke into block writes: every block the stroke passes over is written once,
/// with the brush's class (or a cleared class for the clearing brush), in the order the stroke
/// first reached it.
/// </summary>
public sealed class BlockPaintTool
{
    public BlockPaintPlan Plan(TrackEditorScene scene, Guid panelId, PaintBrush brush, IReadOnlyList<(int Row, int Col)> cells)
    {
        var trackClass = BlockClassificationBrushes.ClassOf(brush);
        var clear = brush.Kind == PaintBrushKind.Erase;
        var writes = new List<BlockPaintWrite>();
        var refusals = new List<(int Row, int Col, string Reason)>();
        if (trackClass is null && !clear)
        {
            return new BlockPaintPlan(panelId, writes, refusals);
        }

        var blocks = scene.AllCells().Where(c => TrackEditorScene.IsBlockObject(in c)).ToList();
        var painted = new HashSet<Guid>();
        var label = trackClass is { } named ? BlockClassificationBrushes.Spoken(named) : "Unclassified";
        foreach (var (row, col) in cells)
        {
            foreach (var block in blocks)
            {
                var covers = col >= block.Col && col < block.Col + Math.Max(1, block.SpanWidth)
                    && row >= block.Row && row < block.Row + Math.Max(1, block.SpanHeight);
                if (!covers || !painted.Add(block.CellId))
                {
                    continue;
                }

                writes.Add(new BlockPaintWrite(block.Row, block.Col, label, new UpdateCellRequest(block.CellId)
                {
                    PanelId = panelId,
                    TrackClass = trackClass,
                    ClearTrackClass = clear,
                }));
            }
        }
        return new BlockPaintPlan(panelId, writes, refusals);
    }
}
