using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// How switch requests (OPC_SW_REQ) and immediate packets (OPC_IMM_PACKET) are paced and read
/// back on LocoNet. A command station that cannot take a switch request answers its echo with a
/// LACK <c>B4 30 00</c>, and the request is sent again; an immediate packet is answered with a
/// LACK on 0x6D: 0x7F accepted, 0x00 busy (send again), anything else denied. The interrogate
/// addresses 1017 to 1020 are never repeated, since every stationary decoder hears them.
/// </summary>
/// <remarks>
/// The times are this runtime's own choices, not protocol constants: a LACK follows the echo
/// within a few byte times on the 16.66 kbit/s bus, so the acceptance window leaves room for USB
/// and read-loop latency; a refused request waits one window before it is sent again and is given
/// up after the retry budget; an OFF, which keeps a coil from staying powered, gets a longer one.
/// </remarks>
internal static class LocoNetSwitchRequestPacing
{
    internal const int FirstInterrogateAddress = 1017;
    internal const int LastInterrogateAddress = 1020;

    /// <summary>After the echo, how long a refusal or an answer may still arrive for a request.</summary>
    internal static readonly TimeSpan AcceptanceWindow = TimeSpan.FromMilliseconds(150);

    /// <summary>How long a refused request waits before it is sent again.</summary>
    internal static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(150);

    /// <summary>How long, from its first write, a refused command is sent again before it is given up.</summary>
    internal static readonly TimeSpan CommandRetryBudget = TimeSpan.FromSeconds(2);

    /// <summary>The same budget for an OFF request.</summary>
    internal static readonly TimeSpan OffRetryBudget = TimeSpan.FromSeconds(4);

    internal static bool NeverRepeated(int address)
        => address is >= FirstInterrogateAddress and <= LastInterrogateAddress;

    /// <summary>LACK for OPC_SW_REQ with ACK1 0: the command station refused the request.</summary>
    internal static bool IsRefusal(byte[] packet)
        => packet is { Length: 4 } && packet[0] == 0xB4 && packet[1] == 0x30 && packet[2] == 0x00;

    /// <summary>The answer a LACK gives to an immediate packet, or null for any other frame.</summary>
    internal static ImmediateAnswerKind? ImmediateAnswer(byte[] packet)
    {
        if (packet is not { Length: 4 } || packet[0] != 0xB4 || packet[1] != 0x6D) return null;
        return packet[2] switch
        {
            0x7F => ImmediateAnswerKind.Accepted,
            0x00 => ImmediateAnswerKind.Busy,
            _ => ImmediateAnswerKind.Denied,
        };
    }

    /// <summary>Reads an OPC_SW_REQ frame: its 1-based address, position (DIR set is closed) and output bit.</summary>
    internal static bool TryReadRequest(byte[] packet, out int address, out TurnoutPosition position, out bool isOn)
    {
        address = 0;
        position = TurnoutPosition.Normal;
        isOn = false;
        if (packet is not { Length: 4 } || packet[0] != 0xB0) return false;
        address = ((packet[2] & 0x0F) << 7 | packet[1]) + 1;
        position = (packet[2] & 0x20) != 0 ? TurnoutPosition.Normal : TurnoutPosition.Reverse;
        isOn = (packet[2] & 0x10) != 0;
        return true;
    }

    /// <summary>The address of a switch request frame, or 0 for any other frame.</summary>
    internal static int Address(byte[] packet)
        => TryReadRequest(packet, out var address, out _, out _) ? address : 0;
}
