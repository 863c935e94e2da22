/*
 * Pairs a detected hardware device with a system name to give its display name and location text;
 * a code-and-name record describes a system.
 */
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed class FirstConnectionOffer
{
    public FirstConnectionOffer(DetectedHardwareDevice device, string systemName)
    {
        Device = device;
        _systemName = systemName;
    }

    private readonly string _systemName;
    public DetectedHardwareDevice Device { get; }
    public string Name => Device.EffectiveDisplayName;
    /// <summary>
    /// Built on each read, so a system name "A" and path "B" give "A on B".
    /// </summary>
    public string Where => _systemName + " on " + Device.ConnectionPath;
}

public sealed record FirstConnectionSystem(string Code, string Name);
