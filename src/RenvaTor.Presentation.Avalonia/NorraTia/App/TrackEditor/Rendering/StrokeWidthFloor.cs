namespace NorraTia.App.TrackEditor.Rendering;

/// <summary>
/// IR-path stroke-width floor: a stroke is raised to at least 1.6 device-px
/// at every visible scale and quantized onto a fixed grid, so the floored
/// width stays a sound cache-key component — never a pen delivered at a
/// stale scale, never an unbounded free key component.
/// </summary>
public static class StrokeWidthFloor
{
    /// <summary>Device-px floor for IR-pipeline strokes at scale.</summary>
    public const double TrackFloorDevicePx = 1.6;

    /// <summary>
    /// Grid steps per unit that a floored width is rounded up onto.
    /// </summary>
    private const double QuantumPerUnit = 10d;

    /// <summary>
    /// <paramref name="width"/> raised to ≥ <paramref name="floorDevicePx"/>
    /// device-px at <paramref name="deviceScale"/>, rounded up onto the
    /// 1/<see cref="QuantumPerUnit"/> grid. Identity when the width already
    /// clears the floor, or when <paramref name="deviceScale"/> is not
    /// positive or either value is NaN.
    /// </summary>
    public static double Apply(double width, double deviceScale, double floorDevicePx = TrackFloorDevicePx)
    {
        // A non-positive or NaN scale, or a NaN width, returns the width unchanged.
        if (deviceScale <= 0d || double.IsNaN(deviceScale) || double.IsNaN(width))
        {
            return width;
        }
        // The floor expressed in local units. Example: 1.6 device-px at scale 2 is 0.8.
        var floor = floorDevicePx / deviceScale;
        // Widths that already clear the floor come back exact and unquantized.
        if (width >= floor)
        {
            return width;
        }
        // Rounding up keeps the result at or above the floor. Example: at scale 3 the floor is
        // 0.533…, giving ceil(5.33)/10 = 0.6.
        return Math.Ceiling(floor * QuantumPerUnit) / QuantumPerUnit;
    }
}
