/*
 * Wraps a US CTC machine console for the view, passing itself to one column view model per layout
 * column and copying the console's board message into a bindable property. Board moves go through
 * Run, which refreshes before the move and again when it ends, and keeps the pending wrapper in
 * LastMove.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.ViewModels;

public sealed partial class CtcMachineStripViewModel : ObservableObject
{
    /// <summary>The actual machine rule set. The view model exposes commands; it never recreates console state.</summary>
    private readonly UsCtcMachineConsole _console;

    public CtcMachineStripViewModel(
        UsCtcMachineLayout machine,
        UsCtcMachineCommands commands)
    {
        // The console must exist before Columns is built and Refresh runs, since both read from
        // it.
        _console = new UsCtcMachineConsole(machine, commands);
        Columns = new ReadOnlyCollection<CtcMachineColumnViewModel>(
            machine.Columns.Select(c => new CtcMachineColumnViewModel(this, c)).ToList());
        // Runs after Columns is assigned, because Refresh walks every column.
        Refresh();
    }

    public UsCtcMachineLayout Machine => _console.Machine;

    public IReadOnlyList<CtcMachineColumnViewModel> Columns { get; }

    public bool CodeButton => _console.Machine.CodeButton;

    public string CodeSettingText => CodeButton
        ? "Code button on: moves wait for each control point's Code button."
        : "Code button off: levers and knobs act at once.";

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasBoardMessage))]
    private string _boardMessage;

    /// <summary>Lever or knob work is visibly in motion while this board background move runs.</summary>
    public Task? LastMove { get; private set; }

    public bool HasBoardMessage => !string.IsNullOrEmpty(BoardMessage);

    public void Refresh()
    {
        BoardMessage = _console.BoardMessage;
        foreach (var column in Columns) column.Refresh();
    }

    [RelayCommand]
    private Task BoardAllRed() => Run(_console.BoardAllRedAsync());

    internal UsCtcMachineConsole Console => _console;

    /// <summary>
    /// Refreshing at once shows whatever state changed before the move's first await; the wrapper,
    /// not the raw move, becomes LastMove.
    /// </summary>
    internal Task Run(Task move)
    {
        Refresh();
        return LastMove = Completed(move);
    }

    /// <summary>
    /// The finally refreshes even when the move faults or is cancelled, while the exception still
    /// reaches whoever awaits the returned task.
    /// </summary>
    private async Task Completed(Task move)
    {
        try
        {
            await move;
        }
        finally
        {
            Refresh();
        }
    }
}
