namespace RenvaTor.Runtime.Core;

/// <summary>
/// A continuous decoder takeover: the locomotive found moving under another throttle is brought
/// down from its observed speed to a stop in steps, one write per ramp interval. The ramp only
/// ever goes down; a lower speed seen on the bus lowers <see cref="Current"/>.
/// </summary>
internal sealed class LocoNetTakeoverRamp(
    LocoNetLocomotiveOperation command,
    int slotNumber,
    bool expandedProtocol,
    bool forward,
    int startSpeed128,
    long startedAt)
{
    /// <summary>
    /// The planned stop time. It lies inside the 5 s deadline after which the connection writes a
    /// stop at once and reports the deadline missed.
    /// </summary>
    internal static readonly TimeSpan Duration = TimeSpan.FromSeconds(4);

    internal LocoNetLocomotiveOperation Command { get; } = command;

    internal int Address => Command.Address;

    internal int SlotNumber { get; } = slotNumber;

    internal bool ExpandedProtocol { get; } = expandedProtocol;

    internal bool Forward { get; } = forward;

    internal int StartSpeed128 { get; } = Math.Clamp(startSpeed128, 0, 127);

    internal long StartedAt { get; } = startedAt;

    internal int Current { get; set; } = Math.Clamp(startSpeed128, 0, 127);

    internal int Writes { get; set; }

    internal long LastWriteAt { get; set; }

    /// <summary>
    /// The speed to write <paramref name="elapsed"/> after the start: falling linearly from the
    /// start speed to 0 over <see cref="Duration"/>, never above the current speed, and 0 (not the
    /// emergency-stop step 1) once it reaches the last steps.
    /// </summary>
    internal int Next(TimeSpan elapsed)
    {
        if (elapsed >= Duration || Current <= 1) return 0;
        var remaining = 1 - elapsed.TotalMilliseconds / Duration.TotalMilliseconds;
        var planned = (int)Math.Floor(StartSpeed128 * remaining);
        var next = Math.Min(Current, planned);
        return next <= 1 ? 0 : next;
    }
}
