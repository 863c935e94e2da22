/*
 * Declares the runtime's shared state: the approach state, its limits and block table, the single
 * pending approach preparation, the route version, and the other route and turnout fields. Every
 * approach method reads these fields under gate.
 */
using System.Collections.Frozen;
using System.Collections.Immutable;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class InterlockingRouteRuntime
{
    private readonly SimulationExecutionScope approachScope;
    private readonly MovableApproachLimits approachLimits;
    /// <summary>
    /// Keys are the only block ids an owner binding may name, and ValidateApproachEnrollmentBinding
    /// rejects any other.
    /// </summary>
    private readonly FrozenDictionary<Guid, ImmutableArray<Guid>> approachBlockRoutes;
    /// <summary>
    /// An immutable state that is replaced as a whole on commit. Pending records keep it as their
    /// Before value, so reference equality shows whether it has changed.
    /// </summary>
    private ApproachState approachState = null!;
    /// <summary>
    /// Backing field for pendingApproaches. Write through the property so its setter's clearing
    /// step runs.
    /// </summary>
    private PendingApproaches? pendingApproachesValue;

    private NativeAutomationRouteCall? activeAutomationCall;
    private BlockEndLockRegistry blockEndLocks;
    private BlockEndLockLayout blockEndLockLayout;
    private readonly ElementRestrictionCatalog restrictions;
    private Func<RuleConditionContext> conditionFacts;
    private Func<BlockSharingFacts> blockSharing;
    internal const int MaximumReservationNotes = 4096;
    private const string MovableAlignmentUnavailable =
        "route_movable_alignment_unavailable";
    private readonly ManualTurnoutRuntime manual;
    private readonly BlockOccupancyEngine occupancy;
    private readonly PoweredTurnoutRuntime powered;
    private long movementVersion;
    private readonly IReadOnlyDictionary<Guid, SignalRoutePlan> definitions;
    private readonly IReadOnlyDictionary<TurnoutIdentity, RuntimeTurnoutDefinition> turnouts;
    private readonly SharedTurnoutMachines machines;
    private readonly long maximumVersion;
    private Dictionary<Guid, RouteClaimState> claims;
    /// <summary>
    /// CurrentApproachPending compares this with the version stored at preparation, so any change
    /// makes a pending approach preparation stale.
    /// </summary>
    private long version;
    private bool hardStop;
    internal const string RoutePointsMoving = "route_points_moving";
    internal const string RoutePointMovedByAnotherDevice =
        "route_point_moved_by_another_device";
    internal const string DarkBlockHeld = "route_dark_block_held";
    private readonly FrozenSet<Guid> darkBlocks;
    private DispatcherAssignmentIssuer dispatcherIssuer;
    private DispatcherAssignmentIssuer physicalDispatcherIssuer;
    private HeldRetirement? pendingHeldRetirement;
    private const string MovableProtectionUnavailable =
        "route_movable_protection_unavailable";
    private long observedOutputHolds;
    private bool physicalRouteAdmissionRequired;
    internal const int MaximumPathHolds = 256;
    internal const int MaximumFirstAsks = 4096;

    private PendingApproaches? pendingApproaches
    {
        get => pendingApproachesValue;
        set
        {
            pendingApproachesValue = value;
            // Each enrollment or abandonment of an approach preparation also drops any pending
            // held retirement.
            pendingHeldRetirement = null;
        }
    }
}
