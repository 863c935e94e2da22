/*
 * Checks that the picker's busy flag clears when an open and a menu read overlap. A fake placement
 * control hands out board reads that stay pending until the test completes them, so both calls are
 * in flight together. Both reads are then answered with an empty board and both calls awaited,
 * after which the picker must not be busy.
 */
using Avalonia.Headless.XUnit;
using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using Xunit;

namespace RenvaTor.Tests;

// The train placement picker's busy flag across an open and a menu read that overlap.
public sealed class TrainPlacementPickerTests
{
    // Each board read waits until the test answers it, in the order the reads were made.
    private sealed class HeldBoards : ITrainPlacementControl
    {
        public readonly List<TaskCompletionSource<TrainPlacementBoard>> Reads = [];

        public Task<TrainPlacementBoard> GetBoardAsync(Guid blockNodeId, CancellationToken cancellationToken = default)
        {
            // Continuations are queued rather than run inline inside SetResult, so the test's
            // answering loop finishes before the picker resumes.
            var read = new TaskCompletionSource<TrainPlacementBoard>(TaskCreationOptions.RunContinuationsAsynchronously);
            Reads.Add(read);
            return read.Task;
        }

        /// <summary>
        /// The test only reads boards, so every mutation throws.
        /// </summary>
        public Task<TrainPlacementMutationResult> AssignAsync(TrainPlacementAssignment assignment, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<TrainPlacementMutationResult> TurnAsync(TrainFacingChange change, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public Task<TrainPlacementMutationResult> RemoveAsync(TrainBlockSelection selection, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();
    }

    [AvaloniaFact]
    public async Task AMenuReadDuringAnOpenLeavesThePickerNotBusy()
    {
        var boards = new HeldBoards();
        var picker = new TrainPlacementPickerViewModel(boards);
        var block = Guid.NewGuid();
        var open = picker.OpenAsync(block, "Block 1", Guid.NewGuid(), Guid.NewGuid());
        // Busy is set while the open's board read is still unanswered.
        Assert.True(picker.IsBusy);
        var menu = picker.ReadMenuAsync(block, "Block 1", Guid.NewGuid(), Guid.NewGuid());
        // Answers every read made so far, in the order it was made.
        foreach (var read in boards.Reads)
            read.SetResult(new TrainPlacementBoard(false, "no_layout", []));
        await open;
        await menu;
        Assert.False(picker.IsBusy);
    }
}
