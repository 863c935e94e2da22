namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A train-placement read or change, scoped to one layout and block. A read carries only the
/// scope; assign, turn and remove add the train and, where they need it, its facing.
/// </summary>
public sealed record TrainPlacementRequest(Guid LayoutId, Guid BlockNodeId)
{
    public Guid? TrainId { get; init; }

    public bool FacingTowardBlockEnd { get; init; }

    public Guid? FacingEdgeId { get; init; }

    public bool ReleasePreviousBlocks { get; init; }
}
