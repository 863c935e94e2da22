/*
 * Carries what was read about one command station: version, link, sensors and refusals.
 */
namespace RenvaTor.Runtime.Contracts;

public sealed record DccExStationFacts(
    string Station,
    string Version,
    bool OverWiFi,
    int Sensors,
    DateTimeOffset? LastReadUtc,
    long StationRefusals,
    string? LastStationRefusal);
