namespace RenvaTor.Runtime.Contracts;

/// <summary>A train-placement answer: the block's board on success, else the reason.</summary>
public sealed record TrainPlacementResult(bool Success, TrainPlacementBoardSnapshot? Board, string? ErrorMessage);
