using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>One saved stop plan of the reviewed block, as the block stop section offers it.</summary>
public sealed class BlockStopPlanChoiceViewModel
{
    public BlockStopPlanChoiceViewModel(BlockStopGeometryBinding binding, BlockStopGeometryDetail detail)
    {
        Binding = binding;
        // The track is found the way the editor finds it: by the saved entry end first, else by
        // the saved edge id.
        var edge = detail.Edges.FirstOrDefault(row => binding.Edit.EntryEnd is { } end ? row.End == end : row.EdgeId == binding.Edit.EdgeId);
        Label = $"{(edge is null ? "Track no longer in the layout" : new BlockStopEdgeChoiceViewModel(edge, null).Label)}: "
            + $"{binding.Edit.Markers.Length} markers, recorded {binding.RecordedAtUtc:yyyy-MM-dd}"
            + (binding.Reason is null ? "" : " (needs review)");
    }

    public BlockStopGeometryBinding Binding { get; }

    public string Label { get; }

    public override string ToString() => Label;
}
