using NorraTia.App.Services;
using NorraTia.App.ViewModels;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The board's confirm prompts (dark-block clear, block-end lock): a send that is cancelled or times out leaves the
// prompt open and usable, so it can be confirmed again or closed.
public sealed class BoardPromptsTests
{
    [Fact]
    public async Task ACancelledDarkBlockClearLeavesThePromptUsable()
    {
        var model = new DarkBlockClearBoardViewModel((_, _) => throw new OperationCanceledException());
        var block = Guid.NewGuid();
        model.Open(block, "Tunnel", new DarkBlockHoldObservation(block, Guid.NewGuid().ToString("D"), "GP9 1751", true, false));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => model.ConfirmCommand.ExecuteAsync(null));

        Assert.True(model.IsOpen);
        Assert.False(model.IsBusy);
        Assert.True(model.ConfirmCommand.CanExecute(null));
        Assert.True(model.CancelCommand.CanExecute(null));
    }

    [Fact]
    public async Task ACancelledBlockEndLockLeavesThePromptUsable()
    {
        var model = new BlockEndLockBoardViewModel((_, _, _) => throw new OperationCanceledException());
        model.OpenLock(new BlockEndLockSlot(Guid.NewGuid(), "West", "Entry", "Return", "West"));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => model.ConfirmCommand.ExecuteAsync(null));

        Assert.False(model.IsBusy);
        Assert.True(model.ConfirmCommand.CanExecute(null));
        Assert.True(model.CancelCommand.CanExecute(null));
    }
}
