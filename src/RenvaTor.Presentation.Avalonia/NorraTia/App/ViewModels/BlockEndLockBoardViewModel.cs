using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.App.Services;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The block-end locking panel. It builds the block's menu entries, which lock an end or release
/// a standing lock. It holds the confirm box, and the report or the refusal the dispatcher gave back.
/// </summary>
public sealed partial class BlockEndLockBoardViewModel : ObservableObject
{
    /// <summary>
    /// Sends one command through the write proxy. Resolves to the refusal reason, or null when the
    /// command went through.
    /// </summary>
    public delegate Task<string?> Sender(BlockEndLockSlot slot, bool release, string? reason);

    private Sender? sender;
    private string? unavailable;

    public BlockEndLockBoardViewModel(Sender? sender = null, string? unavailable = null)
    {
        this.sender = sender;
        this.unavailable = unavailable;
        // Confirm and Cancel are only enabled while the box is open and no send is in flight, so a
        // second confirm cannot start while one is being sent.
        ConfirmCommand = new AsyncRelayCommand(ConfirmAsync, () => IsOpen && !IsBusy);
        CancelCommand = new RelayCommand(Close, () => IsOpen && !IsBusy);
    }

    /// <summary>The standing locks that were last rendered</summary>
    public IReadOnlyList<BlockEndLockObservation> Locks => locks;

    private IReadOnlyList<BlockEndLockObservation> locks = Array.Empty<BlockEndLockObservation>();

    /// <summary>One row for each standing lock, in the list's order</summary>
    public ObservableCollection<BlockEndLockRowViewModel> Rows { get; } = new();
    public bool HasRows => Rows.Count > 0;
    public string RowsTitle => Rows.Count switch { 0 => "No block ends locked", 1 => "1 block end locked", var n => $"{n} block ends locked" };

    /// <summary>The confirm box's question and its consequence, in plain words</summary>
    [ObservableProperty] private string _title = string.Empty;
    [ObservableProperty] private string _detail = string.Empty;
    /// <summary>The typed why</summary>
    [ObservableProperty] private string _reason = string.Empty;
    /// <summary>Why the last command was refused, in words</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasRefusal))] private string _refusal = string.Empty;
    public bool HasRefusal => Refusal.Length > 0;

    /// <summary>What the last command changed: "Locked the entry of Track 3.".
    /// Stays until the next command goes through</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(HasReport)), NotifyPropertyChangedFor(nameof(IsListVisible))]
    private string _lastReport = string.Empty;
    public bool HasReport => LastReport.Length > 0;

    /// <summary>Whether the box confirms a release rather than a lock</summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ConfirmText))] private bool _isRelease;
    [ObservableProperty] private bool _isOpen;
    [ObservableProperty] private bool _isBusy;

    public bool IsListVisible => HasRows || HasReport;
    public string ConfirmText => IsRelease ? "Release lock" : "Lock";

    public BlockEndLockSlot? Slot { get; private set; }
    public IAsyncRelayCommand ConfirmCommand { get; }
    public IRelayCommand CancelCommand { get; }

    /// <summary>The task of the last confirm</summary>
    public Task? LastTask { get; private set; }

    /// <summary>
    /// Raised with the report after a command went through.
    /// </summary>
    public event EventHandler<string>? Reported;

    /// <summary>
    /// Takes effect the next time the menu is built or a confirm runs; a confirm already sending
    /// keeps the sender it captured.
    /// </summary>
    public void SetSender(Sender? value, string? reason = null)
    {
        sender = value;
        unavailable = reason;
    }

    /// <summary>Render the standing locks, one row per locked end</summary>
    public void Update(IReadOnlyList<BlockEndLockObservation> rows, Func<BlockEndLockObservation, BlockEndLockSlot> slotOf)
    {
        locks = rows;
        // Active locks sort before dormant ones, then by block name ignoring case, then id, end
        // and kind, so equal names still give a stable order.
        var ordered = rows.OrderBy(row => row.Dormant).ThenBy(row => row.BlockName ?? string.Empty, StringComparer.OrdinalIgnoreCase)
                          .ThenBy(row => row.BlockId).ThenBy(row => row.End, StringComparer.Ordinal)
                          .ThenBy(row => row.Kind, StringComparer.Ordinal)
                          .Select(row => new BlockEndLockRowViewModel(
                              this, row, slotOf(row) ?? new BlockEndLockSlot(row.BlockId, row.End, row.Kind,
                                                                             (row.BlockName is { Length: > 0 } name) ? name : "A block not on this layout",
                                                                             BoardBlockEndLocks.UndrawnEndWords(row.End))))
                          .ToArray();

        // Rows are rebuilt from scratch each time, and the dependent properties are raised by hand
        // because ObservableCollection changes do not notify them.
        Rows.Clear();
        foreach (var row in ordered)
            Rows.Add(row);
        OnPropertyChanged(nameof(HasRows));
        OnPropertyChanged(nameof(IsListVisible));
        OnPropertyChanged(nameof(RowsTitle));
        OnPropertyChanged(nameof(Locks));
    }

    /// <summary>The block's lock and release entries, built each time the menu opens. They are
    /// disabled, with the reason, while there is no sender.</summary>
    public IReadOnlyList<BlockMenuItem> MenuItems(Guid blockId, string? label, bool vertical, bool mirrored)
    {
        var items = new List<BlockMenuItem>(4);
        foreach (var slot in BoardBlockEndLocks.Slots(blockId, label, vertical, mirrored))
        {
            var standing = BoardBlockEndLocks.Standing(locks, blockId, slot.End, slot.Kind);
            // With no sender, every entry is built with the reason and no action, so the menu
            // shows why it cannot lock or release.
            var disabled = sender is null ? (unavailable ?? BlockEndLockProtocol.Words("block_end_lock_unavailable")) : null;
            // An end with a standing lock offers only Release and an end without one offers only
            // Lock, never both at once.
            items.Add(standing is null
                ? new BlockMenuItem(BlockAction.LockEnd, BoardBlockEndLocks.MenuHeader(slot, false),
                       disabled is null ? (() => { OpenLock(slot); return Task.CompletedTask; }) : null, disabled, slot: slot.Position)
                : new BlockMenuItem(BlockAction.ReleaseEnd, BoardBlockEndLocks.MenuHeader(slot, true),
                       disabled is null ? (() => { OpenRelease(slot, standing); return Task.CompletedTask; }) : null, disabled, slot: slot.Position));
        }
        return items;
    }

    public void OpenLock(BlockEndLockSlot slot)
    {
        Slot = slot;
        IsRelease = false;
        Title = $"Lock the {slot.SlotWords} of {slot.BlockLabel}";
        Detail = slot.Kind == "Entry"
            ? $"No train may enter {slot.BlockLabel} by its {slot.EndWords} end until the lock is released. The signal for that entry shows Stop."
            : $"No train may leave {slot.BlockLabel} by its {slot.EndWords} end until the lock is released. The signal for that exit shows Stop.";
        Reason = string.Empty;
        Refusal = string.Empty;
        Open();
    }

    public void OpenRelease(BlockEndLockSlot slot, BlockEndLockObservation standing)
    {
        Slot = slot;
        IsRelease = true;
        Title = $"Release the {slot.KindWord} lock at the {slot.EndWords} end of {slot.BlockLabel}?";
        Detail = BoardBlockEndLocks.Describe(standing, null, null) + (slot.Kind == "Entry"
            ? " Trains may then enter by this end again when their route allows."
            : " Trains may then leave by this end again when their route allows.");
        Reason = string.Empty;
        Refusal = string.Empty;
        Open();
    }

    private void Open()
    {
        IsOpen = true;
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    private void Close()
    {
        IsOpen = false;
        Slot = null;
        Refusal = string.Empty;
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// The running task is kept so callers can await the outcome of the last confirm.
    /// </summary>
    private Task ConfirmAsync() => LastTask = ConfirmCoreAsync();

    private async Task ConfirmCoreAsync()
    {
        var slot = this.Slot;
        if (slot is null)
            return;
        // The sender is read once, so a SetSender during the await does not change which proxy
        // this confirm used.
        var command = sender;
        if (command is null)
        {
            Refusal = unavailable ?? BoardBlockEndLocks.Refusal("block_end_lock_unavailable");
            return;
        }
        string? typed = null;
        // Only a lock carries a reason; a release always sends null, whatever was typed.
        if (!IsRelease)
        {
            var trimmed = Reason.Trim();
            // Blank or all-space input becomes null before validation, so the reason check decides
            // whether a missing reason is allowed.
            typed = trimmed.Length == 0 ? null : trimmed;
            if (!BlockEndLockProtocol.ValidReason(typed))
            {
                Refusal = BoardBlockEndLocks.Refusal("block_end_lock_reason_invalid");
                return;
            }
        }

        IsBusy = true;
        ConfirmCommand.NotifyCanExecuteChanged();
        CancelCommand.NotifyCanExecuteChanged();
        string? refusal;
        try
        {
            refusal = await command(slot, IsRelease, typed);
        }
        catch (OperationCanceledException)
        {
            IsBusy = false;
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            throw;
        }
        catch (Exception ex) when (!(ex is OperationCanceledException))
        {
            Refusal = $"The {(IsRelease ? "release" : "lock")} did not complete ({ex.GetType().Name}). Check the board before trying again.";
            IsBusy = false;
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            return;
        }
        IsBusy = false;

        // On a refusal the box stays open with the typed reason, so the dispatcher can change it
        // and confirm again.
        if (refusal is not null)
        {
            // Say why, and leave the box open with what was asked; the next confirm replaces this
            Refusal = BoardBlockEndLocks.Refusal(refusal);
            ConfirmCommand.NotifyCanExecuteChanged();
            CancelCommand.NotifyCanExecuteChanged();
            return;
        }
        var report = IsRelease
            ? $"Released the {slot.KindWord} lock at the {slot.EndWords} end of {slot.BlockLabel}."
            : $"Locked the {slot.SlotWords} of {slot.BlockLabel}.";
        // Close clears Refusal and Slot, so the report is built from the local slot first, and
        // LastReport is set afterwards so it survives the close.
        Close();
        LastReport = report;
        Reported?.Invoke(this, report);
    }
}
