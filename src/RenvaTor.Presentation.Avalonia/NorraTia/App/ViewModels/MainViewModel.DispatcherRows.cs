using System;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One row in the dispatcher's clearance board: a label and a detail,
/// released by its own command.
/// </summary>
public sealed partial class ClearanceRowViewModel : ObservableObject
{
    private readonly Func<Task> release;

    public ClearanceRowViewModel(Guid clearanceId, string label, string detail, Func<Task> release)
    {
        this.release = release;
        ClearanceId = clearanceId;
        Label = label;
        Detail = detail;
    }

    public Guid ClearanceId { get; }

    public string Label { get; }

    public string Detail { get; }

    /// <summary>
    /// Release uses the delegate given at construction; the row holds no logic of its own for how a
    /// clearance is released.
    /// </summary>
    [RelayCommand]
    private Task Release() => release();
}

/// <summary>
/// One saved yard route as the operator sees it: its name, its two ends,
/// and a command that sets it.
/// </summary>
public sealed partial class YardRouteRowViewModel : ObservableObject
{
    private readonly Func<Task> set;

    public YardRouteRowViewModel(Guid yardRouteId, string name, Guid originId, Guid destinationId,
        string ends, Func<Task> set)
    {
        this.set = set;
        YardRouteId = yardRouteId;
        Name = name;
        OriginId = originId;
        DestinationId = destinationId;
        Ends = ends;
    }

    public Guid YardRouteId { get; }

    public string Name { get; }

    public Guid OriginId { get; }

    public Guid DestinationId { get; }

    public string Ends { get; }

    /// <summary>
    /// Setting the route delegates to the callback given at construction, so the same row type
    /// serves any source of routes.
    /// </summary>
    [RelayCommand]
    private Task Set() => set();
}
