using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace RenvaTor.Runtime.Contracts;

/// <summary>The facts about a JMRI ops bridge connection, gathered on Layout's side rather
/// than Trackside's. Sharing the independent check's facts keeps one definition of "fully
/// loaded" between the supervising Trackside host and Layout's own override.</summary>
public sealed record JmriBridgeFacts(
    string Application,
    string Protocol,
    string Railroad,
    string SystemPrefix,
    bool PrefixConfigured,
    int Sensors,
    int Turnouts,
    int Occupied,
    int ForeignObjects,
    int Subscribed,
    bool Established,
    int Throttles,
    int SharedThrottles,
    DateTimeOffset? LastReportUtc,
    long ServerRefusals,
    string LastServerRefusal,
    string LastServerMessage,
    long UnansweredRequests,
    long MissedHeartbeats,
    int HeartbeatMilliseconds,
    int HeldWrites,
    int QueuedRequests);
