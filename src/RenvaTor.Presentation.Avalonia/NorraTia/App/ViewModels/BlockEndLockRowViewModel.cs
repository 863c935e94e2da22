using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>One standing lock in the list, with a command that opens the release box for it.</summary>
public sealed class BlockEndLockRowViewModel(BlockEndLockBoardViewModel board, BlockEndLockObservation row, BlockEndLockSlot slot)
{
    public BlockEndLockObservation Row { get; } = row;
    public BlockEndLockSlot Slot { get; } = slot;
    public string Title { get; } = BoardBlockEndLocks.ListTitle(slot);
    public string Detail { get; } = BoardBlockEndLocks.Describe(row, null, null);
    public bool IsDormant => Row.Dormant;
    public bool IsUnsaved => !Row.Saved;
    /// <summary>
    /// The release box is opened with the row's own lock and slot as they stood when the list was
    /// last rendered, not a fresh lookup.
    /// </summary>
    public IRelayCommand ReleaseCommand { get; } = new RelayCommand(() => board.OpenRelease(slot, row));
}
