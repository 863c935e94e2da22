using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.HardwareLearn;

/// <summary>
/// Names learn kinds as the wire does (PascalCase) and builds the canonical address a learned
/// candidate is bound by: the protocol family (upper case), the connection's slot, the kind and
/// the protocol address, joined by ':'. The canonical address is empty, and its status
/// "requires_slot_mapping", while the connection has no slot or the address is not a
/// non-negative number.
/// </summary>
internal static class HardwareLearnAddress
{
    internal static string KindName(HardwareLearnCandidateKind kind) => kind switch
    {
        HardwareLearnCandidateKind.Sensor => HardwareLearnProtocol.KindSensor,
        HardwareLearnCandidateKind.Turnout => HardwareLearnProtocol.KindTurnout,
        HardwareLearnCandidateKind.Locomotive => HardwareLearnProtocol.KindLocomotive,
        HardwareLearnCandidateKind.Signal => HardwareLearnProtocol.KindSignal,
        HardwareLearnCandidateKind.Accessory => HardwareLearnProtocol.KindAccessory,
        _ => throw new ArgumentOutOfRangeException(nameof(kind)),
    };

    /// <summary>Reads a wire kind; the match is case-sensitive, as the wire's tokens are.</summary>
    internal static bool TryParseKind(string? value, out HardwareLearnCandidateKind kind)
    {
        switch (value)
        {
            case HardwareLearnProtocol.KindSensor: kind = HardwareLearnCandidateKind.Sensor; return true;
            case HardwareLearnProtocol.KindTurnout: kind = HardwareLearnCandidateKind.Turnout; return true;
            case HardwareLearnProtocol.KindLocomotive: kind = HardwareLearnCandidateKind.Locomotive; return true;
            case HardwareLearnProtocol.KindSignal: kind = HardwareLearnCandidateKind.Signal; return true;
            case HardwareLearnProtocol.KindAccessory: kind = HardwareLearnCandidateKind.Accessory; return true;
            default: kind = default; return false;
        }
    }

    internal static string Canonical(string? protocolId, int slotNumber, HardwareLearnCandidateKind kind, string address)
    {
        var family = string.IsNullOrWhiteSpace(protocolId) ? "UNKNOWN" : protocolId.Trim().ToUpperInvariant();
        if (slotNumber <= 0
            || !int.TryParse(address, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
        {
            return "";
        }

        return string.Join(':', family, slotNumber.ToString(CultureInfo.InvariantCulture), KindName(kind),
            number.ToString(CultureInfo.InvariantCulture));
    }

    internal static string Status(string canonicalAddress) =>
        canonicalAddress.Length > 0 ? HardwareLearnProtocol.AddressResolved : HardwareLearnProtocol.AddressRequiresSlotMapping;
}
