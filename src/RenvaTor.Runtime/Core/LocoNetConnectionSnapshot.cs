using System;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

// The connection's authoritative snapshot: a pure view of the one LocoNetConnection actor's
// own state. Published only from that actor; readers take it as a value and never mutate it.
// Weaker per-actor facts (the simulated layout's, a managed board's feedback map) are separate
// snapshots on those actors. One connection is one transport session; both it and its serialized
// traffic actor are per connected session (Law 0011) and die with it (Law 0007).
internal sealed record LocoNetConnectionSnapshot(
    Guid ConnectionId,
    Guid ConnectionEpoch,
    LocoNetConnectionPhase Phase,
    LocoNetExpandedSupport ExpandedSupport,
    string Reason,
    long PacketsWritten,
    long SensorReports,
    int PendingPulseOffs,
    long FailedPulseOffs,
    bool TransportReleased = false,
    long TurnoutReports = 0,
    TrackPowerObservation TrackPower = null)
{
    // Every locomotive slot the board has heard, keyed by slot internally (Law 0025). Defaults
    // to empty so no constructed snapshot is ever missing it.
    internal ImmutableArray<LocoNetSlotObservation> LocomotiveSlots { get; init; } =
        ImmutableArray<LocoNetSlotObservation>.Empty;

    // A manual stop this connection observed another device issue (Law 0032): the received line,
    // nothing inferred from it. Null until observed.
    internal TrackPowerStopByAnotherDevice TrackPowerStoppedByAnotherDevice { get; init; }

    // The locomotives this connection currently owns on the board, one fact per slot (Law 0024).
    // Defaults to empty so no constructed snapshot is ever missing it.
    internal ImmutableArray<LocoNetLocomotiveOwnership> AcquiredLocomotiveSlots { get; init; } =
        ImmutableArray<LocoNetLocomotiveOwnership>.Empty;

    // Locomotives this connection acquired before and no longer extends the board's idle tail
    // past (Law 0024): not running, not owned.
    internal ImmutableArray<LocoNetLostLocomotive> LostLocomotives { get; init; } =
        ImmutableArray<LocoNetLostLocomotive>.Empty;

    // Requests pending at the actor when the snapshot was taken (Law 0025).
    internal int PendingLocomotiveOperations { get; init; }

    // PM's scan diagnostics (Law 0027): when the actor last accepted a board interrogation, what
    // is outstanding or queued, and how many interrogations and sensor reports were accepted.
    internal DateTimeOffset? InterrogatedAtUtc { get; init; }
    /// <summary>
    /// InterrogatedAtUtc stays null until the first interrogation is accepted, while this count
    /// reads 0 in that state. The null timestamp, not a zero count, is therefore the test for
    /// "never interrogated".
    /// </summary>
    internal long Interrogations { get; init; }
    /// <summary>
    /// This is separate from the positional SensorReports count. Nothing in this record ties the
    /// two together, so one can grow without the other.
    /// </summary>
    internal long InterrogationReports { get; init; }

    // Switch request refusals, resends, and whether one is outstanding, all recorded on the actor.
    internal long SwitchRequestRefusals { get; init; }
    /// <summary>
    /// Like every init property here, this value is carried into any snapshot derived from an
    /// earlier one with a `with` expression. A counter keeps its last value until the publishing
    /// actor sets it again, and reads 0 only on a snapshot built without it.
    /// </summary>
    internal long SwitchRequestResends { get; init; }
    internal long SwitchRequestsRefused { get; init; }
    /// <summary>
    /// This is a single flag, so it records whether any switch request is outstanding, not how many
    /// are or which one. It defaults to false on a snapshot built without it.
    /// </summary>
    internal bool SwitchRequestOutstanding { get; init; }

    // The simulated backend's layout facts (Appendix B), recorded from the simulator layout's
    // own change events while the connection streams them (Law 0033): this one connection is
    // the supervised owner, and the same observation feeds the diagnostics bus when one is
    // subscribed. Null on every other backend.
    internal SimulatedLayoutFacts Simulated { get; init; }

    // The NCE backend's station facts, recorded per accepted outcome inside the actor that issued
    // each command (Laws 0004/0033): Bootstrap, the last accepted accessory, and the last
    // measured traffic. Null on every other backend.
    internal NceStationFacts Nce { get; init; }

    // The DCC-EX backend's station facts, recorded per accepted outcome the same way (Laws
    // 0004/0033): Bootstrap, the last accepted accessory, and the last measured traffic. Null
    // on every other backend.
    internal DccExStationFacts DccEx { get; init; }

    // The Z21 backend's station facts, recorded the same way inside the actor that issued each
    // command (Laws 0004/0033): Bootstrap, the last accepted accessory, and the last measured
    // traffic. Null on every other backend.
    internal Z21StationFacts Z21 { get; init; }

    // The XpressNet ("Command Station 2") backend's station facts, recorded per accepted outcome
    // the same way (Laws 0004/0033): Bootstrap, and the last measured traffic at the close. Null
    // on every other backend.
    internal XpressNetStationFacts XpressNet { get; init; }

    // The ESU ECoS / Marklin CS2&3 Network backend's station facts (Law 0033): the
    // Bootstrap outcome at connect, the last answered request, measured traffic at the close.
    // Null on every other backend.
    internal EcosStationFacts Ecos { get; init; }

    // The JMRI Bridge backend's station facts (Law 0033): the Bootstrap outcome
    // at connect, the last WiThrottle status, measured traffic at the close. Null on every
    // other backend.
    internal JmriBridgeFacts Jmri { get; init; }

    // The Märklin·Motorola "Split Digital" backend's station facts (Law 0033): the Bootstrap
    // outcome at connect, the last accepted accessory, measured traffic at the close, and
    // the backend-level feedback configuration counters. Null on every other backend.
    internal MarklinStationFacts Marklin { get; init; }

    // The Märklin·Motorola HSI-88 feedback report's facts (Law 0033), or null on every
    // other backend. Measured traffic accrues only while the report is open.
    internal Hsi88FeedbackFacts Hsi88 { get; init; }

    // The backend track-power state as of the last accepted command on a CommandStation-class
    // backend (Law 0033: the last accepted outcome). The supervised owner's ObserveTrackPower
    // projects the supervised station's answer onto TrackPower below, and informs each owner
    // peer as the answer arrives; this fact is the fallback for a backend that answers no
    // observation. Null until a command is accepted; false when off.
    internal bool? CommandedTrackPowerOn { get; init; }
}
