namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Facts read from one Z21 station.
/// </summary>
public sealed record Z21StationFacts(
    string Hardware,
    string Firmware,
    int Sensors,
    int FeedbackModules,
    DateTimeOffset? LastReportUtc,
    long StationRefusals,
    string LastStationRefusal,
    long ShortCircuits,
    bool EmergencyStopActive,
    int MainCurrentMilliamps,
    int TrackVoltageMillivolts);
