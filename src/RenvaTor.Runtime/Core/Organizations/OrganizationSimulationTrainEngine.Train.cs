/*
 * Declares the private data types that the train engine's partial class keeps per train and per
 * conductor task: freight permissions, return paths, switching trips, split and coupling plans,
 * the mutable Train record, cached motion values and power units. Only ConductorReturnPath
 * computes anything, its DistanceMm. The other types just hold state.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// CutIds is a set, so a repeated cut id is stored once.
    /// </summary>
    private sealed record ConductorFreightPermission(
        Guid JobId,
        HashSet<Guid> CutIds);
    private sealed record ConductorReturnPath(
        bool Forward,
        List<NativeSimulationTrackSpan> Body,
        ImmutableArray<NativeSimulationTrackSpan> Spans)
    {
        /// <summary>
        /// Each span adds its absolute length, so a span given in reverse still counts as positive.
        /// For example, spans 100→400 and 900→600 give 300 + 300 = 600. Empty Spans gives 0.
        /// </summary>
        internal double DistanceMm =>
            Spans.Sum(span => Math.Abs(span.ToMm - span.FromMm));
    }
    /// <summary>
    /// Its JobId and Anchor are fixed at construction. A new trip starts Active and not Returning.
    /// </summary>
    private sealed class ConductorSwitchingTrip(
        Guid jobId,
        ConductorStopAnchor anchor)
    {
        internal Guid JobId { get; } = jobId;
        internal ConductorStopAnchor Anchor { get; } = anchor;
        internal bool Active { get; set; } = true;
        internal bool Returning { get; set; }
    }
    /// <summary>
    /// Holds the source train, the kept and leaving trains, and the composition and formation
    /// state. It also holds the leaving part's cars, body spans and length.
    /// </summary>
    private sealed record SplitPlan(
        Train Source,
        Train Kept,
        Train Leaving,
        NativeCompositionState Composition,
        NativeSimulationFormationState Formation,
        int TotalFootprintEdges,
        bool Engineless,
        bool IsSet,
        double LeavingLengthMm,
        ImmutableArray<Guid> LeavingCars,
        ImmutableArray<NativeSimulationTrackSpan> LeavingBody);
    private sealed record CouplingWay(
        NativeCompositionEnd PrimaryEnd,
        NativeCompositionEnd SecondaryEnd,
        ImmutableArray<Guid> Blocks);
    /// <summary>
    /// Id, Name, LocomotiveId and Address are fixed when the train is built. Every other member can
    /// be changed after construction.
    /// </summary>
    private sealed class Train(
        Guid id,
        string name,
        Guid locomotiveId,
        int address,
        double lengthMm)
    {
        internal Guid Id { get; } = id;
        internal string Name { get; } = name;
        internal string? Symbol { get; set; }
        internal Guid LocomotiveId { get; } = locomotiveId;
        internal int Address { get; } = address;
        internal double LengthMm { get; set; } = lengthMm;
        internal RuntimePackageConsist? Package { get; set; }
        internal bool LightEngine { get; set; }
        internal List<NativeSimulationTrackSpan> Footprint { get; set; } = [];
        internal ImmutableArray<Guid> LegacyBlocks { get; set; } = [];
        internal Guid CurrentBlockId { get; set; }
        internal int RequestedStep { get; set; }
        internal int EffectiveStep { get; set; }
        internal bool RequestedForward { get; set; } = true;
        internal bool Forward { get; set; } = true;
        internal TrainFacingOrientation LegacyFacing { get; set; }
            = TrainFacingOrientation.TowardBlockEnd;
        internal Guid ConnectionId { get; set; }
        /// <summary>
        /// A new train starts held with this reason.
        /// </summary>
        internal string HoldReason { get; set; } = "simulation_placement_required";
        /// <summary>
        /// Each train gets its own fresh object, so two trains never start with the same reference
        /// here.
        /// </summary>
        internal object ScheduleGeneration { get; set; } = new();
        internal ScheduleObjective? Schedule { get; set; }
        internal ImmutableArray<PowerUnit> PowerUnits { get; set; } = [];
        internal ImmutableArray<SimulationConductorEquipment> Equipment { get; set; } = [];
        /// <summary>
        /// Cached motion is keyed by speed step and direction, so each step has separate entries
        /// for forward and reverse.
        /// </summary>
        internal Dictionary<(int Step, bool Forward), Motion> ResolvedMotion { get; } = [];
        internal NativeSimulationGoverningSignalSpeed? GoverningSpeed { get; set; }
        internal List<NativeSimulationTurnoutSpeedRestriction> TurnoutSpeedRestrictions { get; } = [];
        /// <summary>
        /// Function states are keyed by locomotive and function address. FunctionView is a separate
        /// immutable map that starts empty.
        /// </summary>
        internal Dictionary<(Guid LocomotiveId, int Address), bool> Functions { get; } = [];
        internal ImmutableDictionary<Guid,
                ImmutableSortedDictionary<int, bool>> FunctionView { get; set; } = ImmutableDictionary<Guid,
                ImmutableSortedDictionary<int, bool>>.Empty;
        /// <summary>
        /// These fields start empty, null or false.
        /// </summary>
        internal List<RestrictedEncounter> RestrictedEncounters = [];
        internal Dictionary<Guid, NativeSimulationCivilOccupancyCheckpoint> CivilOccupancyEvents = [];
        internal HashSet<Guid> CivilObservedBlocks = [];
        internal HashSet<Guid> CivilEvaluatedEvents = [];
        internal NativeCivilSpeedDecision? CivilDecision;
        internal NativeTurnoutSpeedDecision? TurnoutDecision;
        internal double? ScenarioVisibilityMm;
        internal Guid? ScenarioObserver;
        internal Guid? CallOnSignalId;
        internal long ScenarioFormation;
        internal bool ScenarioForward;
    }
    /// <summary>
    /// Pairs a speed with a stopping value for one resolved step and direction.
    /// </summary>
    private readonly record struct Motion(double Speed, double Stopping);
    private sealed record PowerUnit(Guid Id, bool FacingForward);
}
