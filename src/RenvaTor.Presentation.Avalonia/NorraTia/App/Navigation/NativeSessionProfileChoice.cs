namespace NorraTia.App.Navigation;

using NorraTia.Domain.Enums.RenvaTor;

/// <summary>
/// Holds the session kind the operator chose until the shell hands it to the program.
/// Only the "OperatingSession" and "Arcade" kinds can be held.
/// </summary>
public sealed class NativeSessionProfileChoice
{
    private readonly object gate = new();
    /// <summary>
    /// Null means no choice is held; otherwise it is only ever "Arcade" or "OperatingSession", as
    /// the string Hold enforces.
    /// </summary>
    private string? chosen;

    public string? Profile { get { lock (gate) { return chosen; } } }
    public bool IsHeld { get { lock (gate) { return chosen is not null; } } }

    /// <summary>What the held kind is, in the words the operator chose by.</summary>
    public string Description
    {
        get
        {
            // Profile is read once under the lock, so the text matches one consistent value even
            // if another thread changes the choice.
            return Profile switch
            {
                "OperatingSession" =>
                    "Prepared jobs, briefings and recorded arrivals. You drive with the existing train controls.",
                "Arcade" =>
                    "Pickup operation. Drive trains without required jobs, roles or paperwork.",
                _ =>
                    "This session does not say what kind it is. Close this session and start a new one to choose its kind.",
            };
        }
    }

    /// <summary>The menu's callback: replaces any earlier choice, never retires one.</summary>
    public void Hold(SessionRichness richness) => Hold(richness switch
    {
        SessionRichness.Arcade => "Arcade",
        SessionRichness.OperatingSession => "OperatingSession",
        _ => throw new ArgumentOutOfRangeException(nameof(richness), richness, "simulation_operations_profile_invalid"),
    });

    /// <summary>Holds the given kind, or releases the choice when none is given.</summary>
    public void Hold(SessionRichness? richness)
    {
        // A null kind releases the choice instead of throwing, so the menu can clear a choice
        // through the same call.
        if (richness is { } value) Hold(value);
        else Release();
    }

    /// <summary>Holds a kind given by name; any other name is refused.</summary>
    public void Hold(string profile)
    {
        // Names are compared exactly, so a different casing such as "arcade" is refused.
        if (profile is not ("Arcade" or "OperatingSession"))
            throw new ArgumentOutOfRangeException(nameof(profile), profile, "simulation_operations_profile_invalid");
        lock (gate) chosen = profile;
    }

    public void Release()
    {
        lock (gate) chosen = null;
    }
}
