namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// A train-placement answer: the block's board on success, else the reason, and on a refusal
/// that names what stood in the way, that subject (at most 240 characters).
/// </summary>
public sealed record TrainPlacementResult(bool Success, TrainPlacementBoardSnapshot? Board, string? ErrorMessage)
{
    public string? RefusalSubject { get; init; }
}
