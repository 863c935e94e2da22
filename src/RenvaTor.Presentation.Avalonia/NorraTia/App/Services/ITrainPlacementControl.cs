using NorraTia.App.TrackEditor.Model;

namespace NorraTia.App.Services;

/// <summary>Module 30 operate-train boundary; the shell reads the board and drives one assignment's chosen action.</summary>
public interface ITrainPlacementControl
{
    /// <summary>Lists one block section's eligible locomotive cells with their operate-time train assignment.</summary>
    Task<TrainPlacementBoard> GetBoardAsync(Guid blockNodeId, CancellationToken cancellationToken = default);

    /// <summary>Assigns (or replaces) one identity gate for one flagged cell — one chosen action applies to one assignment.</summary>
    Task<TrainPlacementMutationResult> AssignAsync(TrainPlacementAssignment assignment, CancellationToken cancellationToken = default);

    /// <summary>Flips one assignment's directional <see cref="ArrowGlyph"/> without editing the cell's built-in facing.</summary>
    Task<TrainPlacementMutationResult> TurnAsync(TrainFacingChange change, CancellationToken cancellationToken = default);

    /// <summary>Removes one flagged cell's train assignment, returning the identity word to its placeholder.</summary>
    Task<TrainPlacementMutationResult> RemoveAsync(TrainBlockSelection selection, CancellationToken cancellationToken = default);
}
