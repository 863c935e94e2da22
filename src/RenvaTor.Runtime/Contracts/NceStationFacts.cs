using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The facts a live NCE USB connection can state about its own station. A command that the
/// station cannot carry forward is counted here.
/// </summary>
public sealed record NceStationFacts(
    string Firmware,
    ImmutableArray<int> AiuCabAddresses,
    long Polls,
    DateTimeOffset? LastPollUtc,
    bool? CommandedPowerOn,
    bool PowerCommandRefused,
    bool UsbInterface,
    long StationRefusals,
    string LastStationRefusal)
{
    /// <summary>
    /// One board per cab address: three addresses give three boards. A default array throws here,
    /// so pass an empty one.
    /// </summary>
    public int AiuBoards => AiuCabAddresses.Length;
}
