/*
 * Row view models for operations screens. One holds a movable device's positions and the selected
 * position; the other is a numbered function button for a train, with on, pending and warning
 * state. Changes to the selection or the warning raise notifications for the flags derived from
 * them.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;
public sealed partial class OpsMovableDeviceRow : ObservableObject
{
    public OpsMovableDeviceRow(MovableDeviceItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        NodeId = item.NodeId;
        // A blank or missing name is shown as "Turntable".
        Name = string.IsNullOrWhiteSpace(item.Name) ? "Turntable" : item.Name;
        foreach (var position in item.Positions)
        {
            Positions.Add(position);
        }

        // The initial selection is the first decoder-numbered position, or null if there is none;
        // with null, both CanAlign and WarnUnnumbered are false.
        selectedPosition = Positions.FirstOrDefault(p => p.IsDecoderNumbered);
    }

    public Guid NodeId { get; }
    public string Name { get; }
    public ObservableCollection<MovableDevicePosition> Positions { get; } = [];
    public bool CanAlign => SelectedPosition?.IsDecoderNumbered == true;
    public bool WarnUnnumbered => SelectedPosition?.IsDecoderNumbered == false;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(CanAlign))]
    [NotifyPropertyChangedFor(nameof(WarnUnnumbered))]
    private MovableDevicePosition? selectedPosition;
}
public sealed partial class OpsFunctionButton : ObservableObject
{
    public OpsFunctionButton(Guid trainId, int number, string label)
    {
        TrainId = trainId;
        Number = number;
        Label = label;
    }

    public Guid TrainId { get; }
    public int Number { get; }
    public string Label { get; }
    public bool HasCriticalWarning => !string.IsNullOrWhiteSpace(CriticalWarning);
    /// <summary>
    /// A non-blank warning appends " !" to the label; for example, "Horn" becomes "Horn !".
    /// </summary>
    public string DisplayLabel => HasCriticalWarning ? $"{Label} !" : Label;

    [ObservableProperty] private bool isOn;
    [ObservableProperty] private bool isPending;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(HasCriticalWarning))]
    [NotifyPropertyChangedFor(nameof(DisplayLabel))]
    private string? criticalWarning;
}
