namespace RenvaTor.Runtime.Contracts;

/// <summary>One block that a placed train occupies, with its display name.</summary>
public sealed record TrainPlacementBlockRow(Guid BlockNodeId, string Name);
