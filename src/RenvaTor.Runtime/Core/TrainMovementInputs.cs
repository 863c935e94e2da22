using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Current-state facts for the train a movement solver drives. Every
/// member is an already-observed fact; this is only data so the identical
/// decision serves the runtime hot path and its own lifecycle tests.
/// </summary>
internal sealed record TrainMovementInputs(
    string Source,
    Guid LayoutId,
    Guid TrainId,
    string TrainName,
    DateTimeOffset AtUtc)
{
    // Whether this train currently occupies any placed block.
    internal bool Placed { get; init; }
    // The exact occupied block for edge-triggered movement evidence.
    internal Guid? HeadBlockId { get; init; }
    // The locomotive speed-table point this run asks for.
    internal int RequestedStep { get; init; }
    // The locomotive point the layout and safety agree it reached.
    internal int AppliedStep { get; init; }
    // Whether the runtime already holds this train away from speed 0.
    internal bool Moving { get; init; }
    // The reason movement is withheld, or null.
    internal string HoldReason { get; init; }
    // Every coupling relation observed for this train.
    internal ImmutableArray<TrainMovementConnectionFact> Connections { get; init; }
        = ImmutableArray<TrainMovementConnectionFact>.Empty;
    // The connection chosen to carry the output.
    internal Guid? OutputConnectionId { get; init; }
    internal string HardwareRefusal { get; init; }
    internal string SessionHold { get; init; }
    internal string SessionHoldConnection { get; init; }
    internal string CrewHold { get; init; }
    internal string ThrottleHold { get; init; }
    internal Guid? ControllerId { get; init; }
    internal Guid? ViewerId { get; init; }
    // The board-local address served by the asserted controller.
    internal int? VirtualAddress { get; init; }
    internal string SafetyHold { get; init; }
    internal string DecoderHold { get; init; }
    internal string DecoderContestCabId { get; init; }
    internal Guid? DecoderContestConnectionId { get; init; }
    // Observed open/closed/manual/unknown link-train state.
    internal LocoNetConsistLink ConsistLink { get; init; }
    internal string RouteHold { get; init; }
    internal string StopHold { get; init; }
    // Whether look-ahead occupancy is publicly tracked for this layout.
    internal bool LookAheadAvailable { get; init; }
    internal TrainMovementProbe Probe { get; init; }
    // The governing speed limit and the vehicle that imposes it; null when
    // the train is free.
    internal decimal? LimitMph { get; init; }
    internal string LimitVehicle { get; init; }
    /// <summary>
    /// Defaults to empty rather than default(ImmutableArray), so enumerating it is safe when no
    /// rules were supplied.
    /// </summary>
    internal ImmutableArray<TrainMovementRuleFact> ActiveRules { get; init; }
        = ImmutableArray<TrainMovementRuleFact>.Empty;
    /// <summary>
    /// Works out the governing limit from the civil observation and the turnout limit. Either input
    /// may be null; a null civil observation is read as having no civil maximum. For example, civil
    /// 25 and turnout 15 give 15 with no vehicle, while civil 15 and turnout 15 give 15 with the
    /// civil limiting vehicle.
    /// </summary>
    internal static (decimal? Mph, string Vehicle) Limit(CivilSpeedObservation civil, decimal? turnoutMph)
    {
        // The governing value is whichever of the two limits is slower, as decided by the shared
        // civil speed rule, so this record and the solver agree on it.
        var governing = NativeCivilSpeedDecision.Minimum(civil?.MaximumSpeedMph, turnoutMph);
        // This is kept apart from the governing value so the vehicle test below compares against
        // the civil figure alone. It is null whenever civil is null.
        var limit = civil?.MaximumSpeedMph;
        // The limiting vehicle is named only when the civil limit governs,
        // that is when the turnout limit is not slower.
        return (governing, limit is not null && limit == governing ? civil!.LimitingVehicle : null);
    }

    internal TrainMovementCouplingFact Coupling { get; init; }
    /// <summary>
    /// The lookup maps start empty, not null, so a missing name is a failed lookup rather than a
    /// null dereference unless an initializer sets null.
    /// </summary>
    internal IReadOnlyDictionary<Guid, string> NodeNames { get; init; }
        = ImmutableDictionary<Guid, string>.Empty;
    internal IReadOnlyDictionary<Guid, string> TrainNames { get; init; }
        = ImmutableDictionary<Guid, string>.Empty;
    // The named aspect of each signal the platform is tracking.
    internal IReadOnlyDictionary<Guid, string> SignalAspects { get; init; }
        = ImmutableDictionary<Guid, string>.Empty;
    internal IReadOnlyDictionary<Guid, TrainMovementRuleWorkLimitFact> SignalRuleWorkLimits { get; init; }
        = ImmutableDictionary<Guid, TrainMovementRuleWorkLimitFact>.Empty;
    internal ImmutableArray<TrainMovementRuleWorkLimitFact> RuleWorkLimits { get; init; }
        = ImmutableArray<TrainMovementRuleWorkLimitFact>.Empty;
    internal string ScheduleName { get; init; }
    internal string TrainDescriptionName { get; init; }
    internal ImmutableArray<Guid> BranchBlockIds { get; init; }
        = ImmutableArray<Guid>.Empty;
    internal Guid? ConditionBlockId { get; init; }
    /// <summary>
    /// Each held block is keyed by block id and carries a timestamp.
    /// </summary>
    internal IReadOnlyDictionary<Guid, DateTimeOffset> HeldBlocks { get; init; }
        = ImmutableDictionary<Guid, DateTimeOffset>.Empty;
    /// <summary>
    /// Defaults to an empty set, so membership tests work when no detector facts were supplied.
    /// </summary>
    internal IReadOnlySet<Guid> DetectorClearOccupiedBlocks { get; init; }
        = ImmutableHashSet<Guid>.Empty;
}
