/*
 * Holds header counts for one tab of discovered hardware of a given kind, and its caption updates
 * when the counts change.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Placement;

namespace NorraTia.App.ViewModels;

public sealed partial class DiscoveredHardwareTab(string kind, string header) : ObservableObject
{
    public string Kind { get; } = kind;
    public string Header { get; } = header;
    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption)), NotifyPropertyChangedFor(nameof(IsEmpty))]
    private int _total;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption))]
    private int _needsReview;

    [ObservableProperty, NotifyPropertyChangedFor(nameof(Caption))]
    private int _bound;

    /// <summary>
    /// The review count takes precedence over the total. Header "Sensors" with 2 to review out of 5
    /// shows "Sensors (2)", and with none to review shows "Sensors (5)".
    /// </summary>
    public string Caption => NeedsReview > 0
        ? $"{Header} ({NeedsReview})"
        : Total > 0 ? $"{Header} ({Total})" : Header;

    public bool IsEmpty => Total == 0;
}
