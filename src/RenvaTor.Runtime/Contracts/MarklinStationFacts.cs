using System;

namespace RenvaTor.Runtime.Contracts;

// The facts the station session answers a loaded configuration's own
// questions with. The session is the only party holding the open channel, so
// it is the only party able to answer what the daemon cannot know without a
// round trip: the device's own name, article number and software version, the
// occupancy modules its scan actually enumerated, and whether its reservation
// safety system reported anything while this session was open.
//
// Null means the session reported no timestamp for this process yet; a
// consumer must not guess.
public sealed record MarklinStationFacts(
    string Device,
    string SoftwareVersion,
    string StationUid,
    string Name,
    string Article,
    string Protocol,
    int Modules,
    int Contacts,
    int Locomotives,
    int Channels,
    int Participants,
    DateTimeOffset? LastReportUtc,
    long StationRefusals,
    string LastStationRefusal,
    long Overloads,
    int LastOverloadChannel,
    bool Halted,
    long UnansweredCommands,
    long HashCollisions,
    int PendingCoils);
