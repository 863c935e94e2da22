namespace RenvaTor.Runtime.Core;

/// <summary>
/// The one switch request a LocoNet connection has on the bus at a time: its packet, when it was
/// first and last written, when the bus echoed it and when the command station refused it, and
/// how often. The pump resends it through <paramref name="resend"/> (which goes back through the
/// full admission) until it is accepted, given up or its effect becomes unknown, and then settles
/// it once through <paramref name="settle"/>.
/// </summary>
internal sealed class LocoNetSwitchRequest(
    byte[] packet,
    long writtenAt,
    TimeSpan budget,
    bool neverRepeated,
    Func<HardwareWriteResult> resend,
    Action<HardwareWriteResult> settle)
{
    private bool settled;

    internal byte[] Packet { get; } = packet;

    /// <summary>The first write; the retry budget is counted from here.</summary>
    internal long FirstWrittenAt { get; } = writtenAt;

    /// <summary>The latest write, first or resent.</summary>
    internal long WrittenAt { get; set; } = writtenAt;

    internal TimeSpan Budget { get; } = budget;

    /// <summary>A reserved address: never resent after a refusal.</summary>
    internal bool NeverRepeated { get; } = neverRepeated;

    /// <summary>An immediate (NMRA) packet rather than a basic switch request.</summary>
    internal bool Immediate { get; init; }

    /// <summary>One frame of the stationary interrogate sweep rather than a command.</summary>
    internal bool Interrogate { get; init; }

    /// <summary>The pulse OFF this request carries, when it is the OFF half of a switch pulse.</summary>
    internal TaskCompletionSource<HardwareWriteResult>? Off { get; init; }

    internal long? EchoedAt { get; set; }

    internal long? RefusedAt { get; set; }

    internal int Refusals { get; set; }

    /// <summary>How long after settling the request is expected on the rails; zero unless the pump sets it.</summary>
    internal TimeSpan OnRailsAfter { get; set; } = TimeSpan.Zero;

    internal HardwareWriteResult Resend() => resend();

    /// <summary>Hands the outcome to the request's owner; only the first outcome counts.</summary>
    internal void Settle(HardwareWriteResult result)
    {
        if (settled) return;
        settled = true;
        settle(result);
    }
}
