using System.Windows.Input;
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One function key of the engineer cab. The key is its own command: the cab's function template
/// binds <c>Command</c>, <c>Command.IsActive</c> and <c>Command.AllowSet</c>.
/// </summary>
public sealed partial class CabFunctionSlot : ObservableObject, ICommand
{
    private readonly Func<CabFunctionSlot, Task> _toggle;

    public CabFunctionSlot(int number, string label, Func<CabFunctionSlot, Task> toggle)
    {
        Number = number;
        FunctionLabel = label;
        _toggle = toggle;
    }

    public int Number { get; }

    public string FunctionLabel { get; }

    public string FunctionDetail => "F" + Number + (IsConfirmed ? string.Empty : " (state not confirmed)");

    public CabFunctionSlot Command => this;

    /// <summary>The function state the engine last confirmed (or the one last requested while unconfirmed).</summary>
    [ObservableProperty]
    private bool _isActive;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(FunctionDetail))]
    private bool _isConfirmed = true;

    /// <summary>False while a change is in flight or while the cab cannot drive.</summary>
    [ObservableProperty]
    private bool _allowSet;

    public event EventHandler? CanExecuteChanged;

    partial void OnAllowSetChanged(bool value) => CanExecuteChanged?.Invoke(this, EventArgs.Empty);

    public bool CanExecute(object? parameter) => AllowSet;

    public async void Execute(object? parameter)
    {
        if (!AllowSet)
        {
            return;
        }
        await _toggle(this);
    }
}
