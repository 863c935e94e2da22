namespace NorraTia.App.Services;

/// <summary>
/// Local phone-throttle transport preference, injected into the Module 30 throttle surface as a
/// presentation dependency rather than bound to a host's isolated storage: each host wires an instance over
/// its own local settings store, so the Core view models stay host-portable. Absence or failure reads as the
/// explicit single-machine default and disables only the Auto arm, never the renderer or the Manual build-self arm.
/// </summary>
public interface IPhoneThrottleSettings
{
    /// <summary>Reads the stored transport mode, falling back to the explicit default on any absence or failure.</summary>
    PhoneThrottleSetting Read();

    /// <summary>
    /// Writes (or clears, when the mode is the default) the transport mode, and stores the normalized host from
    /// the follower address for Auto; a manual write preserves the remembered Auto address; throws when local
    /// storage is unavailable or fails, leaving the stored value unchanged.
    /// </summary>
    void Write(PhoneThrottleSetting setting);

    /// <summary>Returns the distinct stored follower-address recalls for the entry's recall popup.</summary>
    IReadOnlyList<string> Addresses();

    /// <summary>The host the phone currently observes — the Auto snapshot provider's current value.</summary>
    string CurrentAddress { get; }
}
