namespace RenvaTor.Runtime.Contracts;

/// <summary>
///     The driver's own limits, carried here because a form validates before it sends.
/// </summary>
public static class MarklinFormLimits
{
    /// <summary>Signal ports per feedback module.</summary>
    public const int PortsPerModule = 16;

    /// <summary>The most contacts one node may address (1024 modules).</summary>
    public const int MaximumContacts = 16384;

    /// <summary>The most modules one node may query.</summary>
    public const int MaximumModules = 1024;

    /// <summary>The default turnout switching time, in milliseconds.</summary>
    public const int DefaultSwitchTimeMilliseconds = 200;

    /// <summary>The smallest switching time the driver accepts.</summary>
    public const int MinimumSwitchTimeMilliseconds = 10;

    /// <summary>The largest switching time the driver accepts.</summary>
    public const int MaximumSwitchTimeMilliseconds = 2000;

    /// <summary>
    ///     The track-protocol choices, as (label, capability name) pairs: Motorola, then mfx, then DCC.
    /// </summary>
    public static IReadOnlyList<(string Label, string Name)> TrackProtocols { get; } =
    [
        ("Motorola", "motorola"),
        ("mfx", "mfx"),
        ("DCC", "dcc")
    ];
}
