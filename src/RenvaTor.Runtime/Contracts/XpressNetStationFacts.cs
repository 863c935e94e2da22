using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Reported XpressNet station state. Read-only projection of the station reply;
/// this is evidence of the reported state, not commissioned authority.
/// </summary>
public sealed record XpressNetStationFacts(
    string Station,
    string Version,
    string InterfaceHardware,
    string InterfaceVersion,
    int FeedbackEncoders,
    int Sensors,
    DateTimeOffset? LastReportUtc,
    long StationRefusals,
    string LastStationRefusal,
    long InterfaceErrors,
    long Takeovers,
    bool EmergencyStopActive,
    int HeldFunctionWrites);
