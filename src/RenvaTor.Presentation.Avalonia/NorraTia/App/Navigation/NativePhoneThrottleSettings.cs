using System;
using System.Collections.Generic;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>
/// The saved phone-throttle choices for the native shell. Reading is fail-safe
/// (<see cref="PhoneThrottleChoices.Read"/>), so a choice mangled by hand
/// does not stop the desktop starting.
/// </summary>
public sealed class NativePhoneThrottleSettings(
    string applicationRoot,
    PhoneThrottleOffer? currentOffer) : IPhoneThrottleSettings
{
    /// <summary>
    /// Rejected at construction so a missing folder fails early rather than on the first read or
    /// write.
    /// </summary>
    private readonly string applicationRoot = string.IsNullOrWhiteSpace(applicationRoot)
        ? throw new ArgumentException(
            "A phone throttle setting needs the folder it is saved in.",
            nameof(applicationRoot))
        : applicationRoot;

    /// <summary>
    /// Null when the desktop is not currently offering a phone throttle.
    /// </summary>
    public string? CurrentAddress => currentOffer?.Address;

    public PhoneThrottleSetting Read()
    {
        // Reads never throw on a malformed saved choice; see the class remarks.
        var choice = PhoneThrottleChoices.Read(applicationRoot);
        return new PhoneThrottleSetting(choice.Enabled, choice.Host, choice.Port);
    }

    public void Write(PhoneThrottleSetting setting)
    {
        ArgumentNullException.ThrowIfNull(setting);
        PhoneThrottleChoices.Write(
            applicationRoot,
            new PhoneThrottleChoice(setting.Enabled, setting.Host, setting.Port));
    }

    public IReadOnlyList<string> Addresses() => LanHostCandidates.Enumerate();
}
