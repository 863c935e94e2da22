using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// One stop or brake marker row of the block stop editor, edited as text. The row reads as a marker
/// only when both distances are readable millimetres.
/// </summary>
public sealed class BlockStopMarkerRowViewModel : ObservableObject
{
    private readonly Action changed;
    private readonly Guid markerId;
    private string type;
    private string distance;
    private string ramp;

    public BlockStopMarkerRowViewModel(Action changed, BlockStopGeometryMarker? marker)
    {
        this.changed = changed;
        markerId = marker?.MarkerId ?? Guid.NewGuid();
        type = marker?.Type ?? "stop";
        distance = marker is null ? "" : marker.DistanceMm.ToString(CultureInfo.InvariantCulture);
        ramp = marker is null ? "" : marker.RampMm.ToString(CultureInfo.InvariantCulture);
    }

    public string[] Types { get; } = ["stop", "brake"];

    public string Type
    {
        get => type;
        set { if (SetProperty(ref type, value ?? "stop")) changed(); }
    }

    public string DistanceText
    {
        get => distance;
        set { if (SetProperty(ref distance, value ?? "")) changed(); }
    }

    public string RampText
    {
        get => ramp;
        set { if (SetProperty(ref ramp, value ?? "")) changed(); }
    }

    /// <summary>
    /// Reads a non-negative, finite number of millimetres in the invariant culture, the form saved
    /// numbers are written in.
    /// </summary>
    public static bool Millimetres(string? text, out double value) =>
        double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
        && double.IsFinite(value) && value >= 0;

    internal bool TryValue(out BlockStopGeometryMarker? value)
    {
        value = null;
        if (type is not ("stop" or "brake") || !Millimetres(distance, out var distanceMm) || !Millimetres(ramp, out var rampMm))
            return false;
        value = new BlockStopGeometryMarker(markerId, type, distanceMm, rampMm);
        return true;
    }
}
