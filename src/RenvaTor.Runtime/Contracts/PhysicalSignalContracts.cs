using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Complete runtime response used by the physical control service
/// and the operator's native web page.
/// </summary>
public sealed record PhysicalDispatchSnapshot(
    PhysicalControlSnapshot Control,
    long Revision,
    long SavedStateRevision,
    ImmutableArray<PhysicalDispatchRoute> Routes,
    ImmutableArray<PhysicalDispatchTurnout> Turnouts,
    ImmutableArray<PhysicalDispatchSignal> Signals,
    ImmutableArray<PhysicalManualSwitchRequest> ManualRequests,
    ImmutableArray<PhysicalManualSwitchReport> ManualReports,
    PhysicalDispatchReceipt LastCommand,
    string Reason)
{
    public RuleNotificationSnapshot RuleNotifications { get; init; }

    /// <summary>
    /// Each collection defaults to the empty array rather than a default ImmutableArray, so readers
    /// can count or enumerate it even when an object initializer leaves it out; a default
    /// ImmutableArray would throw on either.
    /// </summary>
    public ImmutableArray<BlockEndLockObservation> BlockEndLocks { get; init; } = [];

    public ImmutableArray<DarkBlockHoldObservation> DarkHolds { get; init; } = [];

    public ImmutableArray<DispatcherClearanceObservation> Clearances { get; init; } = [];

    public ImmutableArray<YardRouteObservation> YardRoutes { get; init; } = [];

    /// <summary>
    /// Unlike the collections, this has no initializer, so it stays null whenever an initializer
    /// omits it.
    /// </summary>
    public string CatalogReason { get; init; }

    public ImmutableArray<PanelControlObservation> Controls { get; init; } = [];

    public ImmutableArray<PhysicalFlagmanObservation> Flagmen { get; init; } = [];

    public ImmutableArray<PhysicalBlockObservation> Blocks { get; init; } = [];

    public ImmutableArray<FeedbackSensorObservation> Sensors { get; init; } = [];

    public ImmutableArray<BlockExitObservation> BlockExits { get; init; } = [];

    /// <summary>
    /// Null when the snapshot carries no clock.
    /// </summary>
    public SimulationClockSnapshot? Clock { get; init; }
}

/// <summary>
/// Exact saved G-51 participant and its presently confirmed turnout position.
/// </summary>
public sealed record PhysicalDispatchTurnout(
    string TurnoutId,
    string Name,
    string Position,
    string ControlType,
    string Ownership,
    bool Confirmed,
    string PositionSource,
    bool CanSet,
    string Reason)
{
    /// <summary>What powers the point motor (a command-station output or a hosted node); null when not reported.</summary>
    public string? PowerSource { get; init; }
    /// <summary>The workstation whose lockout must be held before this point may be set; null when none.</summary>
    public Guid? RequiredLockoutWorkstationId { get; init; }
    /// <summary>The point is held at a signal-hold restore position.</summary>
    public bool SignalHoldRestorePoint { get; init; }
}
