/*
 * An immutable record holding one physical world snapshot for a session scope: revision counters,
 * restore and startup metadata, and maps of trains, consists, blocks, occupants and manual
 * turnouts. The explicit constructor takes nineteen positional values and gives each internal
 * member an empty or default starting value. Callers change any member afterwards through `with`
 * expressions using the init setters. Deconstruct returns the same nineteen values in constructor
 * order. CanMove and ControlHoldReason are fixed values that read no state.
 */
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The record's generated equality compares every field, but ImmutableDictionary is compared by
/// reference and ImmutableArray by its underlying array. Two snapshots built separately with equal
/// contents therefore compare unequal.
/// </summary>
internal sealed record NativePhysicalWorldSnapshot
{
    public NativePhysicalWorldSnapshot(
        NativeSessionScope Scope,
        long Revision,
        long SavedRevision,
        long LastCompletedTick,
        bool Retired,
        bool NormalizedStateRequiresSave,
        SavedLayoutStateRecord SourceRecord,
        OrganizationStateCheckpoint SourceCheckpoint,
        string RawOperationalDataJson,
        string RestoreFailure,
        string OperationalStateStartupPolicy,
        string DeviceResetStartupPolicy,
        ImmutableArray<string> StartupHoldReasons,
        ImmutableDictionary<Guid, KnownRestoreTrain> KnownTrains,
        ImmutableDictionary<Guid, NativeWorldTrain> Trains,
        ImmutableDictionary<Guid, NativeWorldConsist> Consists,
        ImmutableDictionary<Guid, BlockOccupancyState> Blocks,
        ImmutableDictionary<Guid, ImmutableArray<Guid>> PhysicalOccupants,
        ImmutableDictionary<TurnoutIdentity, ManualTurnoutPosition> ManualTurnouts)
    {
        this.Scope = Scope;
        this.Revision = Revision;
        this.SavedRevision = SavedRevision;
        this.LastCompletedTick = LastCompletedTick;
        this.Retired = Retired;
        this.NormalizedStateRequiresSave = NormalizedStateRequiresSave;
        this.SourceRecord = SourceRecord;
        this.SourceCheckpoint = SourceCheckpoint;
        this.RawOperationalDataJson = RawOperationalDataJson;
        this.RestoreFailure = RestoreFailure;
        this.OperationalStateStartupPolicy = OperationalStateStartupPolicy;
        this.DeviceResetStartupPolicy = DeviceResetStartupPolicy;
        this.StartupHoldReasons = StartupHoldReasons;
        this.KnownTrains = KnownTrains;
        this.Trains = Trains;
        this.Consists = Consists;
        this.Blocks = Blocks;
        this.PhysicalOccupants = PhysicalOccupants;
        this.ManualTurnouts = ManualTurnouts;
        // OperationalDataJson starts as the same text as RawOperationalDataJson. The two differ
        // only after a caller replaces OperationalDataJson through a `with` expression.
        this.OperationalDataJson = RawOperationalDataJson;
        // Internal members are not constructor parameters, so a new snapshot starts with no roster
        // locomotives, no output connections and no engineless trains.
        this.AvailableLocomotives = [];
        this.OutputConnections = [];
        // Freight state starts from fixed literal arguments with two empty collections. Freight
        // and track-work protection start at their Empty instances.
        this.FreightState = new(4, Guid.Empty, 1L, [], []);
        this.Engineless = [];
        this.FreightProtection = FreightTrackProtection.Empty;
        this.TrackWorkProtection = TrackWorkTrackProtection.Empty;
        // Dynamic calibration is seeded from the type's own Empty factory rather than left at its
        // default value.
        this.DynamicCalibration = NativeDynamicCalibrationState.Empty(Guid.Empty, 0L);
    }

    /// <summary>
    /// Positional members are assigned by the constructor and can still be replaced through init in
    /// a `with` expression, which copies the record and then overwrites only the named members.
    /// </summary>
    public NativeSessionScope Scope { get; init; }
    public long Revision { get; init; }
    public long SavedRevision { get; init; }
    public long LastCompletedTick { get; init; }
    public bool Retired { get; init; }
    public bool NormalizedStateRequiresSave { get; init; }
    public SavedLayoutStateRecord SourceRecord { get; init; }
    public OrganizationStateCheckpoint SourceCheckpoint { get; init; }
    public string RawOperationalDataJson { get; init; }
    public string RestoreFailure { get; init; }
    public string OperationalStateStartupPolicy { get; init; }
    public string DeviceResetStartupPolicy { get; init; }
    public ImmutableArray<string> StartupHoldReasons { get; init; }
    public ImmutableDictionary<Guid, KnownRestoreTrain> KnownTrains { get; init; }
    public ImmutableDictionary<Guid, NativeWorldTrain> Trains { get; init; }
    public ImmutableDictionary<Guid, NativeWorldConsist> Consists { get; init; }
    public ImmutableDictionary<Guid, BlockOccupancyState> Blocks { get; init; }
    public ImmutableDictionary<Guid, ImmutableArray<Guid>> PhysicalOccupants { get; init; }
    public ImmutableDictionary<TurnoutIdentity, ManualTurnoutPosition> ManualTurnouts { get; init; }
    /// <summary>
    /// The constructor never assigns Clock, Episode or Automation, and never sets
    /// HasPendingRosterChanges. These keep their type's default value, which is false for the bool,
    /// until a `with` expression or object initializer sets them.
    /// </summary>
    internal SimulationClockSnapshot Clock { get; init; }
    internal EpisodeContextSnapshot Episode { get; init; }
    internal PhysicalAutomationSnapshot Automation { get; init; }
    internal string OperationalDataJson { get; init; }
    internal ImmutableArray<NativePhysicalRosterLocomotive> AvailableLocomotives { get; init; }
    internal ImmutableArray<NativePhysicalOutputConnection> OutputConnections { get; init; }
    internal bool HasPendingRosterChanges { get; init; }
    internal NativeSimulationFreightState FreightState { get; init; }
    internal ImmutableArray<NativeEnginelessTrain> Engineless { get; init; }
    internal FreightTrackProtection FreightProtection { get; init; }
    internal TrackWorkTrackProtection TrackWorkProtection { get; init; }
    internal NativeDynamicCalibrationState DynamicCalibration { get; init; }

    /// <summary>
    /// CanMove returns false regardless of the snapshot's data, so no trains, blocks or turnouts
    /// influence it.
    /// </summary>
    internal bool CanMove
    {
        get { return false; }
    }

    /// <summary>
    /// This fixed reason string pairs with CanMove being false. It is the same for every snapshot
    /// instance.
    /// </summary>
    internal string ControlHoldReason
    {
        get { return "native_physical_operating_program_not_composed"; }
    }

    /// <summary>
    /// Deconstruct yields only the nineteen constructor values, so positional patterns and
    /// tuple-style deconstruction never see the internal members such as FreightState or Clock. Its
    /// out parameters must stay in the same order as the constructor's, or deconstructing a
    /// snapshot would bind values to the wrong variables.
    /// </summary>
    public void Deconstruct(
        out NativeSessionScope Scope,
        out long Revision,
        out long SavedRevision,
        out long LastCompletedTick,
        out bool Retired,
        out bool NormalizedStateRequiresSave,
        out SavedLayoutStateRecord SourceRecord,
        out OrganizationStateCheckpoint SourceCheckpoint,
        out string RawOperationalDataJson,
        out string RestoreFailure,
        out string OperationalStateStartupPolicy,
        out string DeviceResetStartupPolicy,
        out ImmutableArray<string> StartupHoldReasons,
        out ImmutableDictionary<Guid, KnownRestoreTrain> KnownTrains,
        out ImmutableDictionary<Guid, NativeWorldTrain> Trains,
        out ImmutableDictionary<Guid, NativeWorldConsist> Consists,
        out ImmutableDictionary<Guid, BlockOccupancyState> Blocks,
        out ImmutableDictionary<Guid, ImmutableArray<Guid>> PhysicalOccupants,
        out ImmutableDictionary<TurnoutIdentity, ManualTurnoutPosition> ManualTurnouts)
    {
        // Each out value is read from the current property, so deconstructing a copy made with
        // `with` returns the replaced values, not the ones first passed to the constructor.
        Scope = this.Scope;
        Revision = this.Revision;
        SavedRevision = this.SavedRevision;
        LastCompletedTick = this.LastCompletedTick;
        Retired = this.Retired;
        NormalizedStateRequiresSave = this.NormalizedStateRequiresSave;
        SourceRecord = this.SourceRecord;
        SourceCheckpoint = this.SourceCheckpoint;
        RawOperationalDataJson = this.RawOperationalDataJson;
        RestoreFailure = this.RestoreFailure;
        OperationalStateStartupPolicy = this.OperationalStateStartupPolicy;
        DeviceResetStartupPolicy = this.DeviceResetStartupPolicy;
        StartupHoldReasons = this.StartupHoldReasons;
        KnownTrains = this.KnownTrains;
        Trains = this.Trains;
        Consists = this.Consists;
        Blocks = this.Blocks;
        PhysicalOccupants = this.PhysicalOccupants;
        ManualTurnouts = this.ManualTurnouts;
    }
}
