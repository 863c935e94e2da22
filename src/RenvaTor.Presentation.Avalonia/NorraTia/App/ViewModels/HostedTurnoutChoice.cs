/*
 * Wraps one turnout as a selectable row whose toggle tells its owner through a callback.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed class HostedTurnoutChoice(
    string turnoutId,
    string name,
    bool selected,
    Action changed) : ObservableObject
{
    public string TurnoutId { get; } = turnoutId;
    public string Name { get; } = name;
    public bool IsSelected
    {
        get => selected;
        set
        {
            // SetProperty returns false for an unchanged value, so changed runs only on a real
            // flip, after PropertyChanged.
            if (SetProperty(ref selected, value))
            {
                changed();
            }
        }
    }
}
