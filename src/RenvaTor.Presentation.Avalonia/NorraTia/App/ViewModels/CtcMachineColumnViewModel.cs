using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.RenvaTor.Rendering;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One control-point column of the CTC machine strip. It shows what the machine console holds for
/// the column; the strip refreshes every column after each move.
/// </summary>
public sealed partial class CtcMachineColumnViewModel : ObservableObject
{
    private readonly CtcMachineStripViewModel _owner;

    public CtcMachineColumnViewModel(CtcMachineStripViewModel owner, UsCtcMachineColumn column)
    {
        _owner = owner;
        Column = column;
    }

    public UsCtcMachineColumn Column { get; }

    public string Name => Column.Name;

    /// <summary>Lever or knob moves wait for this column's Code button.</summary>
    [ObservableProperty]
    private bool _isStaged;

    [ObservableProperty]
    private bool _isBusy;

    [ObservableProperty]
    private string? _message;

    /// <summary>Reads the column's state back from the machine console.</summary>
    public void Refresh()
    {
        IsStaged = _owner.Console.IsStaged(Column);
        IsBusy = _owner.Console.IsBusy(Column);
        Message = _owner.Console.MessageOf(Column);
    }
}
