using global::RenvaTor.Presentation.Placement;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>One track a train can enter the block along, as the block stop editor offers it.</summary>
public sealed class BlockStopEdgeChoiceViewModel
{
    public BlockStopEdgeChoiceViewModel(BlockStopGeometryEdge value, RailroadDirectionMapping? direction)
    {
        Value = value;
        Direction = direction;
    }

    public BlockStopGeometryEdge Value { get; }

    /// <summary>The railroad's direction names, where the layout has them.</summary>
    public RailroadDirectionMapping? Direction { get; }

    private string From => Value.AlongEdge ? Value.SourceName : Value.TargetName;

    private string To => Value.AlongEdge ? Value.TargetName : Value.SourceName;

    /// <summary>Where trains on this track come in: the block end where one is known.</summary>
    public string EntryWords => Value.End is { } end
        ? $"Trains enter at block end {end}, from {From}"
        : $"Trains enter from {From}";

    public string Label => $"{From} → {To}";

    public override string ToString() => Label;
}
