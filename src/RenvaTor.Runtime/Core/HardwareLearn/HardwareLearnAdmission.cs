/*
 * Holds whether an operating session is active and the known connection facts. It provides a
 * default with no session and no connections, and a per-connection admission test.
 */
namespace RenvaTor.Runtime.Core.HardwareLearn;

using System.Collections.Immutable;

internal sealed record HardwareLearnAdmission(
    bool OperatingSessionActive,
    ImmutableArray<HardwareLearnConnectionFact> Connections)
{
    internal static HardwareLearnAdmission Unavailable { get; } = new(
        false,
        ImmutableArray<HardwareLearnConnectionFact>.Empty);

    internal static bool Admissible(HardwareLearnConnectionFact connection, bool passive)
    {
        if (connection.ThrottleSource)
        {
            return false;
        }

        // Throttle sources are always rejected. Passive mode also admits a connection that is
        // still connecting, if it is on a feedback bus.
        return connection.Connected || (passive && connection.Connecting && connection.FeedbackBus);
    }
}
