/*
 * Holds one train's manual-drive request as an immutable record. Seventeen positional values come
 * in through the constructor. The internal extras can be supplied only through an object
 * initializer or a with expression. Deconstruct returns exactly the seventeen constructor values
 * in constructor order, so the internal extras never appear in positional deconstruction. Record
 * equality and with copies still cover every property, internal ones included.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalManualSafetyInput
{
    /// <summary>
    /// The last two parameters default to null, so callers may omit HoldReason and MaximumSpeedMph.
    /// A missing speed limit then stays null rather than becoming zero.
    /// </summary>
    public NativePhysicalManualSafetyInput(Guid TrainId, Guid LocomotiveId, int RequestedStep, bool Forward,
        int PreviousDispatchedStep, bool PreviousForward, NativePhysicalPositionEstimate Position,
        RuntimeOperatingMode OperatingMode, ImmutableArray<Guid> OccupiedBlockIds,
        BlockOccupancySnapshot Occupancy,
        IReadOnlyDictionary<Guid, ImmutableArray<Guid>> BlockOwners,
        IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> TurnoutPositions,
        ImmutableArray<NativePhysicalManualSignal> SignalLimits,
        ImmutableArray<NativePhysicalManualRouteBlock> RouteBlocks, bool WorkerProtection,
        string? HoldReason = null, double? MaximumSpeedMph = null)
    {
        this.TrainId = TrainId;
        this.LocomotiveId = LocomotiveId;
        this.RequestedStep = RequestedStep;
        this.Forward = Forward;
        this.PreviousDispatchedStep = PreviousDispatchedStep;
        this.PreviousForward = PreviousForward;
        this.Position = Position;
        this.OperatingMode = OperatingMode;
        this.OccupiedBlockIds = OccupiedBlockIds;
        this.Occupancy = Occupancy;
        this.BlockOwners = BlockOwners;
        this.TurnoutPositions = TurnoutPositions;
        this.SignalLimits = SignalLimits;
        this.RouteBlocks = RouteBlocks;
        this.WorkerProtection = WorkerProtection;
        this.HoldReason = HoldReason;
        this.MaximumSpeedMph = MaximumSpeedMph;
    }

    /// <summary>
    /// Every property is init-only, so changing a value means making a copy with a with expression,
    /// which leaves the original instance untouched.
    /// </summary>
    public Guid TrainId { get; init; }
    public Guid LocomotiveId { get; init; }
    public int RequestedStep { get; init; }
    public bool Forward { get; init; }
    public int PreviousDispatchedStep { get; init; }
    public bool PreviousForward { get; init; }
    public NativePhysicalPositionEstimate Position { get; init; }
    public RuntimeOperatingMode OperatingMode { get; init; }
    public ImmutableArray<Guid> OccupiedBlockIds { get; init; }
    public BlockOccupancySnapshot Occupancy { get; init; }
    /// <summary>
    /// The constructor keeps the caller's dictionary references, including this one and
    /// TurnoutPositions. If a mutable dictionary sits behind them, later changes the caller makes
    /// will show through this record.
    /// </summary>
    public IReadOnlyDictionary<Guid, ImmutableArray<Guid>> BlockOwners { get; init; }
    public IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> TurnoutPositions { get; init; }
    public ImmutableArray<NativePhysicalManualSignal> SignalLimits { get; init; }
    public ImmutableArray<NativePhysicalManualRouteBlock> RouteBlocks { get; init; }
    public bool WorkerProtection { get; init; }
    public string? HoldReason { get; init; }
    public double? MaximumSpeedMph { get; init; }
    /// <summary>
    /// None of the internal properties from here down are constructor parameters. Any that is not
    /// set in an initializer keeps its type's default, for example null for CurrentBlockId and
    /// OperatingTimeUtc.
    /// </summary>
    internal Guid? CurrentBlockId { get; init; }
    internal NativeRuleEvaluationBudget CivilBudget { get; init; }

    internal NativeCivilProjectionPhase CivilPhase { get; init; }

    /// <summary>
    /// This delegate is null unless assigned, and invoking a null Func throws
    /// NullReferenceException, so it must be set before use.
    /// </summary>
    internal Func<Guid, DateTimeOffset, NativeRuleScope> CivilScope { get; init; }

    internal NativePhysicalCivilAdmission CivilOccupancy { get; init; }

    /// <summary>
    /// This defaults to an empty array rather than default(ImmutableArray), so reading Length or
    /// enumerating works even when no restricted admissions are supplied.
    /// </summary>
    internal ImmutableArray<NativePhysicalRestrictedAdmission> Restricted { get; init; }
        = ImmutableArray<NativePhysicalRestrictedAdmission>.Empty;

    internal NativePhysicalFreightMovementInput Freight { get; init; }
    internal NativePhysicalCouplingPartner CouplingPartner { get; init; }

    /// <summary>
    /// This has no initializer, so if unset it is default(ImmutableArray), and reading Length or
    /// enumerating it throws. Check IsDefault first. The same applies to TurnoutSignalAuthorities
    /// and to the positional ImmutableArray values.
    /// </summary>
    internal ImmutableArray<Guid> TerminalEnvelopeEdgeIds { get; init; }
    internal NativeSignalSpeedDecision GoverningSignalSpeed { get; init; }
    /// <summary>
    /// This defaults to the shared empty frozen set, so a membership test returns false when no set
    /// is supplied.
    /// </summary>
    internal IReadOnlySet<Guid> OwnDarkBlockIds { get; init; } = FrozenSet<Guid>.Empty;
    internal DateTimeOffset? OperatingTimeUtc { get; init; }
    internal NativePhysicalSignalAuthority GoverningSignalAuthority { get; init; }
    internal ImmutableArray<NativePhysicalSignalAuthority> TurnoutSignalAuthorities { get; init; }
    internal bool ExplicitDirection { get; init; }
    internal NativeTrainMotionContext Motion { get; init; }
    internal SoftwareConsistDefinition Consist { get; init; }
    internal NativeTrainTypeClassification TrainType { get; init; }

    /// <summary>
    /// The [] collection expression yields an empty ImmutableArray, not a default one, so it can be
    /// enumerated without a check.
    /// </summary>
    internal ImmutableArray<SimulationConductorEquipment> RunningOrder { get; init; } = [];

    internal NativeTrainTopSpeed TopSpeed { get; init; }
    /// <summary>
    /// This stays zero unless set.
    /// </summary>
    internal double CommandLeadSeconds { get; init; }

    /// <summary>
    /// The delegate may return null for an id that has no value, and the delegate itself is null
    /// when unset.
    /// </summary>
    internal Func<Guid, double?> UnmeasuredSearchMm { get; init; }

    /// <summary>
    /// Only the seventeen constructor values come out, so a deconstruction needs seventeen targets.
    /// Rebuilding a record through the constructor from these outputs loses every internal
    /// property.
    /// </summary>
    public void Deconstruct(out Guid TrainId, out Guid LocomotiveId, out int RequestedStep, out bool Forward,
        out int PreviousDispatchedStep, out bool PreviousForward, out NativePhysicalPositionEstimate Position,
        out RuntimeOperatingMode OperatingMode, out ImmutableArray<Guid> OccupiedBlockIds,
        out BlockOccupancySnapshot Occupancy,
        out IReadOnlyDictionary<Guid, ImmutableArray<Guid>> BlockOwners,
        out IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> TurnoutPositions,
        out ImmutableArray<NativePhysicalManualSignal> SignalLimits,
        out ImmutableArray<NativePhysicalManualRouteBlock> RouteBlocks, out bool WorkerProtection,
        out string? HoldReason, out double? MaximumSpeedMph)
    {
        TrainId = this.TrainId;
        LocomotiveId = this.LocomotiveId;
        RequestedStep = this.RequestedStep;
        Forward = this.Forward;
        PreviousDispatchedStep = this.PreviousDispatchedStep;
        PreviousForward = this.PreviousForward;
        Position = this.Position;
        OperatingMode = this.OperatingMode;
        OccupiedBlockIds = this.OccupiedBlockIds;
        Occupancy = this.Occupancy;
        BlockOwners = this.BlockOwners;
        TurnoutPositions = this.TurnoutPositions;
        SignalLimits = this.SignalLimits;
        RouteBlocks = this.RouteBlocks;
        WorkerProtection = this.WorkerProtection;
        HoldReason = this.HoldReason;
        MaximumSpeedMph = this.MaximumSpeedMph;
    }
}
