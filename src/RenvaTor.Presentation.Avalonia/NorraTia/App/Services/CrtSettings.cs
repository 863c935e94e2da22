namespace NorraTia.App.Services;

/// <summary>
/// Tunable parameters for the optional "CRT effects" overlay: scanlines,
/// phosphor flicker and an edge vignette.
/// The phosphor color themselves are a separate theme (<see cref="InterfacePreferences.PhosphorColor"/>),
/// not a CRT effect.
/// </summary>
public sealed record CrtSettings
{
    /// <summary>Opacity (0-1) of the horizontal scanline pattern.</summary>
    public double ScanlineIntensity { get; init; } = 0.15;

    /// <summary>Pixel pitch between scanlines.</summary>
    public double ScanlineSpacing { get; init; } = 3;

    /// <summary>Whether the phosphor flicker animation runs; enabled by default.</summary>
    public bool FlickerEnabled { get; init; } = true;

    /// <summary>Amplitude of <see cref="FlickerEnabled"/>'s phosphor flicker animation.</summary>
    public double FlickerIntensity { get; init; } = 0.03;

    /// <summary>Opacity of the radial edge vignette.</summary>
    public double VignetteIntensity { get; init; } = 0.3;

    /// <summary>
    /// Each read builds a new instance, and records compare by value. Every default already lies
    /// inside Clamped's ranges (0.15, spacing 3, 0.03, 0.3), so clamping a default changes nothing.
    /// </summary>
    public static CrtSettings Default => new();

    /// <summary>
    /// Returns a copy with every parameter clamped to a range the overlay can
    /// render sensibly, regardless of what a hand-edited settings file or a
    /// settings screen supplies.
    /// </summary>
    public CrtSettings Clamped() => new()
    {
        ScanlineIntensity = Math.Clamp(ScanlineIntensity, 0, 1),
        ScanlineSpacing = Math.Max(1, ScanlineSpacing),
        FlickerEnabled = FlickerEnabled,
        FlickerIntensity = Math.Clamp(FlickerIntensity, 0, 0.2),
        VignetteIntensity = Math.Clamp(VignetteIntensity, 0, 1),
    };
}
