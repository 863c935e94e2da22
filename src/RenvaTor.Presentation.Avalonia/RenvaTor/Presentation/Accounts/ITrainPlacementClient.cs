/*
 * Declares asynchronous train-placement calls, each taking one TrainPlacementRequest and returning
 * a TrainPlacementResult: a board read plus assign, turn and remove.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public interface ITrainPlacementClient
{
    Task<TrainPlacementResult> ReadTrainPlacementBoardAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default);

    Task<TrainPlacementResult> AssignTrainPlacementAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default);

    Task<TrainPlacementResult> TurnTrainPlacementAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default);

    Task<TrainPlacementResult> RemoveTrainPlacementAsync(
        TrainPlacementRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Unlike the other calls, this one takes no request and no cancellation token, so a caller
    /// cannot cancel it through this signature.
    /// </summary>
    Task DrainTrainPlacementAsync();
}
