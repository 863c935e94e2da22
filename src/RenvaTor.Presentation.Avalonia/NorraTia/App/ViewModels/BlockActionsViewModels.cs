/*
 * Models a block's action menu: each item holds an action, header, optional train and slot, and an
 * async command that runs its delegate only while enabled, and the menu groups items for one block
 * node and cell.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed class BlockMenuItem
{
    private readonly Func<Task>? invoke;

    public BlockMenuItem(
        BlockAction action,
        string header,
        Func<Task>? invoke,
        string? disabledReason = null,
        Guid? trainId = null,
        string? slot = null)
    {
        Action = action;
        Header = header;
        TrainId = trainId;
        Slot = slot;
        // A missing delegate always yields a reason, falling back to the default text.
        DisabledReason = invoke is null
            ? disabledReason ?? "Not available for this block."
            : disabledReason;
        // Any reason disables the item even when a delegate was given, so IsEnabled holds exactly
        // when DisabledReason is null.
        this.invoke = DisabledReason is null ? invoke : null;
        Command = new AsyncRelayCommand(
            () => this.invoke?.Invoke() ?? Task.CompletedTask,
            () => IsEnabled);
    }

    public BlockAction Action { get; }

    public string Header { get; }

    public Guid? TrainId { get; }

    public string? Slot { get; }

    public string? DisabledReason { get; }

    public bool IsEnabled => invoke is not null;

    public IAsyncRelayCommand Command { get; }
}

public sealed record BlockActionMenu(
    Guid BlockNodeId,
    Guid CellId,
    string BlockLabel,
    IReadOnlyList<BlockMenuItem> Items)
{
    public string? Status { get; init; }
}
