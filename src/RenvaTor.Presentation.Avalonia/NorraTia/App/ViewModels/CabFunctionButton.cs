/*
 * Holds one numbered, labelled function button whose on, known, pending and warning flags drive a
 * suffixed label that is refreshed whenever a flag it depends on changes.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace NorraTia.App.ViewModels;

public sealed partial class CabFunctionButton : ObservableObject
{
    public CabFunctionButton(int number, string label)
    {
        Number = number;
        Label = label;
    }

    public int Number { get; }

    public string Label { get; }

    /// <summary>
    /// Suffixes are checked in priority order: pending gives " …", then a warning gives " !", then
    /// an unknown state gives " ?". For example, a pending button with a warning shows "Label …".
    /// </summary>
    public string DisplayLabel => IsPending ? Label + " …" : HasCriticalWarning ? Label + " !" : IsStateKnown ? Label : Label + " ?";

    /// <summary>
    /// Not part of the displayed label, so no extra change notification is raised.
    /// </summary>
    [ObservableProperty]
    private bool _isOn;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private bool _isStateKnown;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private bool _isPending;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCriticalWarning))]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private string? _criticalWarning;

    /// <summary>
    /// A whitespace-only warning counts as no warning.
    /// </summary>
    public bool HasCriticalWarning => !string.IsNullOrWhiteSpace(CriticalWarning);
}
