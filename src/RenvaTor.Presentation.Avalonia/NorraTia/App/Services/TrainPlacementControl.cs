/*
 * Defines the request records and the result record used with an ITrainPlacementControl, plus one
 * implementation of that interface for when placement is unavailable. That implementation is a
 * single shared instance whose calls finish at once: reads get an unavailable board and every
 * change is refused.
 */
using TrainFacingOrientation = RenvaTor.Runtime.Core.TrainFacingOrientation;
namespace NorraTia.App.Services;

/// <summary>
/// FacingEdgeId is optional and defaults to null.
/// </summary>
public sealed record TrainPlacementAssignment(
    Guid TrainId,
    Guid BlockNodeId,
    TrainFacingOrientation FacingOrientation,
    bool ReleasePreviousBlocks,
    Guid? FacingEdgeId = null);

public sealed record TrainFacingChange(Guid TrainId, Guid BlockNodeId, TrainFacingOrientation FacingOrientation, Guid? FacingEdgeId = null);
/// <summary>
/// Names one train in one block; RemoveAsync takes this as its input.
/// </summary>
public sealed record TrainBlockSelection(Guid TrainId, Guid BlockNodeId);

/// <summary>
/// Reason is "accepted" when Success is true; otherwise it carries the refusal code.
/// </summary>
public sealed record TrainPlacementMutationResult(bool Success, string Reason)
{
    public string? Subject { get; init; }

    /// <summary>
    /// Success results always carry the reason "accepted". Subject stays null unless set with an
    /// initializer.
    /// </summary>
    public static TrainPlacementMutationResult Accepted() => new(true, "accepted");
    /// <summary>
    /// The reason is stored exactly as passed, with no check for null or empty text.
    /// </summary>
    public static TrainPlacementMutationResult Refused(string reason) => new(false, reason);
}

public sealed class UnavailableTrainPlacementControl : ITrainPlacementControl
{
    /// <summary>
    /// The private constructor makes this the only instance.
    /// </summary>
    public static UnavailableTrainPlacementControl Instance { get; } = new();

    private UnavailableTrainPlacementControl()
    {
    }

    /// <summary>
    /// Each method returns an already completed task and ignores its arguments and the cancellation
    /// token. All four use the code "train_placement_unavailable".
    /// </summary>
    public Task<TrainPlacementBoard> GetBoardAsync(Guid blockNodeId, CancellationToken cancellationToken = default) =>
        Task.FromResult(TrainPlacementBoard.Unavailable("train_placement_unavailable"));

    public Task<TrainPlacementMutationResult> AssignAsync(TrainPlacementAssignment assignment, CancellationToken cancellationToken = default) =>
        Task.FromResult(TrainPlacementMutationResult.Refused("train_placement_unavailable"));

    public Task<TrainPlacementMutationResult> TurnAsync(TrainFacingChange change, CancellationToken cancellationToken = default) =>
        Task.FromResult(TrainPlacementMutationResult.Refused("train_placement_unavailable"));

    public Task<TrainPlacementMutationResult> RemoveAsync(TrainBlockSelection selection, CancellationToken cancellationToken = default) =>
        Task.FromResult(TrainPlacementMutationResult.Refused("train_placement_unavailable"));
}
