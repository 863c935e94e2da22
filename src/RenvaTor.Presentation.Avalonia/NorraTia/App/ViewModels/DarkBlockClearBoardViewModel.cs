using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The dark-block clear as its own surface: the right-click entry, the
/// reason prompt and the refusal. The only thing a panel supplies is the
/// send. A panel that has no send supplies none, and the entry then says
/// why instead of pretending it can send.
/// </summary>
public sealed partial class DarkBlockClearBoardViewModel : ObservableObject
{
    private Sender? sender;
    private string? unavailable;
    private IReadOnlyList<DarkBlockHoldObservation> holds = [];

    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _detail = string.Empty;
    [ObservableProperty] private string _reason = string.Empty;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(HasRefusal))] private string _refusal = string.Empty;

    /// <param name="sender">
    /// Asks the server for the clear and returns its word — null on
    /// success, one of the clear's stable tokens otherwise.
    /// </param>
    /// <param name="unavailable">Why this panel cannot send, when it cannot.</param>
    public DarkBlockClearBoardViewModel(Sender? sender = null, string? unavailable = null)
    {
        this.sender = sender;
        this.unavailable = unavailable;
        // Both commands are disabled while a send is in flight, so the prompt cannot be confirmed
        // twice or closed mid-send.
        ConfirmCommand = new AsyncRelayCommand(ConfirmAsync, () => IsOpen && !IsBusy);
        CancelCommand = new RelayCommand(Close, () => IsOpen && !IsBusy);
    }

    /// <summary>The current snapshot's dark-block holds.</summary>
    public IReadOnlyList<DarkBlockHoldObservation> Holds => holds;

    /// <summary>True while the prompt shows a refusal.</summary>
    public bool HasRefusal => Refusal.Length > 0;

    /// <summary>
    /// Replaces the send, e.g. once a live connection exists, together with
    /// the reason shown while there is none.
    /// </summary>
    public void SetSender(Sender? value, string? reason = null)
    {
        sender = value;
        unavailable = reason;
    }

    /// <summary>Feeds the holds this panel is watching.</summary>
    public void Update(IReadOnlyList<DarkBlockHoldObservation> rows) => holds = rows;

    /// <summary>The entry a dark block's context menu offers; none when nothing holds the block.</summary>
    public IReadOnlyList<BlockMenuItem> MenuItems(Guid blockId, string label)
    {
        var hold = holds.FirstOrDefault(row => row.BlockId == blockId);
        // The entry appears only when a hold row exists for this block and the train has entered
        // or committed to it.
        if (hold is null || (!hold.Entered && !hold.Committed)) return [];
        // With no sender, the item is still returned but carries only the reason, so the menu can
        // show why it cannot act instead of hiding the entry.
        var reason = sender is null
            ? unavailable ?? DarkBlockClearProtocol.Words("dark_block_clear_unavailable")
            : null;
        return
        [
            new BlockMenuItem(BlockAction.MarkDarkBlockClear, "Mark dark block clear",
                reason is null ? () => { Open(blockId, label, hold); return Task.CompletedTask; } : null,
                reason),
        ];
    }

    /// <summary>
    /// Opens the prompt for the operator's confirmation, naming the train
    /// that holds the block.
    /// </summary>
    public void Open(Guid blockId, string label, DarkBlockHoldObservation hold)
    {
        BlockId = blockId;
        blockLabel = label;
        var train = string.IsNullOrEmpty(hold.TrainName) ? "A train" : hold.TrainName;
        Title = $"Mark {label} clear?";
        Detail = $"{train} holds {label}, which is dark track: nothing can report it clear, "
            + "so it stays that train's until the train is seen leaving it. "
            + "Mark it clear only when you know the train is out of it. "
            + "Other trains may then run into it.";
        // Each opening starts with an empty reason and no refusal, so nothing from an earlier
        // block carries over.
        Reason = string.Empty;
        Refusal = string.Empty;
        IsOpen = true;
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private void Close()
    {
        IsOpen = false;
        BlockId = null;
        Refusal = string.Empty;
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private string blockLabel = string.Empty;

    /// <summary>The block the open prompt would clear; null outside a prompt.</summary>
    public Guid? BlockId { get; private set; }

    public IAsyncRelayCommand ConfirmCommand { get; }

    public IRelayCommand CancelCommand { get; }

    /// <summary>The most recent confirm, for callers that await it.</summary>
    public Task? LastTask { get; private set; }

    /// <summary>What happened, in a sentence — for the bar, pane or log.</summary>
    public event EventHandler<string>? Reported;

    private Task ConfirmAsync() => LastTask = ConfirmCoreAsync();

    private async Task ConfirmCoreAsync()
    {
        // Nothing happens unless a prompt is open.
        if (BlockId is not { } blockId) return;
        // The sender is copied first, so a concurrent SetSender cannot swap it between the null
        // check and the call.
        var send = sender;
        if (send is null)
        {
            Refusal = unavailable ?? Words("dark_block_clear_unavailable");
            return;
        }

        var trimmed = Reason.Trim();
        // An all-whitespace reason is sent as null, so the protocol's own check decides whether no
        // reason is allowed.
        var sent = trimmed.Length == 0 ? null : trimmed;
        if (!DarkBlockClearProtocol.ValidReason(sent))
        {
            Refusal = Words("dark_block_clear_reason_invalid");
            return;
        }

        IsBusy = true;
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        string? refusal;
        try
        {
            refusal = await send(blockId, sent);
        }
        catch (Exception cause) when (cause is not OperationCanceledException)
        {
            // A throw proves nothing about delivery, so it is not reported as
            // a refusal.
            Refusal = $"Marking the block clear did not complete ({cause.GetType().Name}). "
                + "Check the board to see whether it still shows the block held.";
            IsBusy = false;
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            return;
        }
        catch (OperationCanceledException)
        {
            IsBusy = false;
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            throw;
        }
        IsBusy = false;

        // A non-null token means the server refused; null means success.
        if (refusal is not null)
        {
            // The prompt stays open with the server's word, and the reason
            // the operator typed is kept for the next attempt.
            Refusal = Words(refusal);
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            return;
        }

        // The label is read before Close, because Close ends the prompt and the report still has
        // to name the block.
        var label = blockLabel;
        Close();
        Reported?.Invoke(this, $"Marked {label} clear.");
    }

    /// <summary>
    /// A token the protocol has no wording for still produces a sentence that names the raw token.
    /// </summary>
    private static string Words(string token) =>
        DarkBlockClearProtocol.Words(token)
        ?? $"RenvaTor did not mark the block clear ({token}).";

    /// <summary>
    /// Carries the clear to the server. Returns null on success, the clear's
    /// stable refusal token otherwise; the prompt closes only on success.
    /// </summary>
    public delegate Task<string?> Sender(Guid blockId, string? reason);
}
