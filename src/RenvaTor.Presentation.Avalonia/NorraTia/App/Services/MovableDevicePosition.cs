namespace NorraTia.App.Services;

/// <summary>
/// One stop position of a movable device (a turntable track). WireIndex is the position number the
/// device's decoder is commanded with; it is meaningful only when IsDecoderNumbered.
/// </summary>
public sealed record MovableDevicePosition(string Label, int WireIndex, bool IsDecoderNumbered)
{
    /// <summary>The label shown in the position picker; an unnumbered position says so.</summary>
    public string DisplayLabel => IsDecoderNumbered ? Label : Label + " (no decoder number)";
}
