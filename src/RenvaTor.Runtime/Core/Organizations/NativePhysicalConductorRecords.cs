/*
 * Two immutable records: a snapshot of one train's conductor state (engineer job flags, equipment,
 * schedule plan, footprint, freight cuts, events), and the outcome of a conductor step.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The required state is positional, with EngineerAssigned optional and false by default;
/// everything else is init-only, set with an object initializer or a with-expression.
/// </summary>
internal sealed record NativePhysicalConductorContext(Guid EngineerJobId, Guid TrainId, bool Stopped, bool EngineerTerminal, bool SourceCurrent, bool FinalArrivalAcknowledged, ImmutableArray<SimulationConductorEquipment> Equipment, bool EngineerAssigned = false)
{
    public string EngineerStage { get; init; } = "";
    public int LegIndex { get; init; }
    public bool ArrivalAcknowledged { get; init; }
    public bool AtOrigin { get; init; }
    public Guid CurrentBlockId { get; init; }
    public NativePhysicalSchedulePlan? Plan { get; init; }
    /// <summary>
    /// This delegate may be null, so callers must check it before invoking.
    /// </summary>
    public Func<Guid, string>? BlockName { get; init; }
    public int RemainingDelayMs { get; init; }
    /// <summary>
    /// These arrays default to Empty rather than an uninitialized ImmutableArray, which would throw
    /// when enumerated.
    /// </summary>
    public ImmutableArray<NativeSimulationTrackSpan> TrainFootprint { get; init; } = ImmutableArray<NativeSimulationTrackSpan>.Empty;
    public ImmutableArray<NativeEnginelessTrain> FreightCuts { get; init; } = ImmutableArray<NativeEnginelessTrain>.Empty;
    public ImmutableArray<SimulationConductorEquipment> FreightCutEquipment { get; init; } = ImmutableArray<SimulationConductorEquipment>.Empty;
    public bool PassengerLocationLive { get; init; }
    public ImmutableArray<SimulationEngineerJobEvent> EngineerEvents { get; init; } = ImmutableArray<SimulationEngineerJobEvent>.Empty;
}

/// <summary>
/// StopTrainId stays null unless a result names a train to stop.
/// </summary>
internal sealed record NativePhysicalConductorResult(bool Success, string Reason, Guid? StopTrainId = null);
