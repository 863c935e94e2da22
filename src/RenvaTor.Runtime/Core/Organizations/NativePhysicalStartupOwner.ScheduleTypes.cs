/*
 * Holds the private state types that the physical startup owner keeps for train operation: a
 * captured phone grant, restricted-speed encounters, automatic schedule runs, dark arrivals,
 * queued starts, request seeds and yardmaster jobs. PhysicalRestrictedEncounter tracks its changes
 * through a revision number and a SourceTenureProof, and renews both together.
 * PhysicalAutomaticRun bundles a schedule plan, a leg position, held routes and braking records,
 * and works out its current leg, route ownership and terminal status from those fields.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner : IWiThrottleHostedOwner
{
    private sealed partial class PhoneGrantCapture
    {
        /// <summary>
        /// All required members must be set in an object initializer; the engineer and hostler job
        /// ids and their generations are optional and stay null when not given.
        /// </summary>
        internal required long ControlTenure { get; init; }
        internal required long LeaseGeneration { get; init; }
        internal required Guid SessionId { get; init; }
        internal required NativeHardwareOperatingLease Lease { get; init; }
        internal Guid? EngineerJobId { get; init; }
        internal long? EngineerAssignmentGeneration { get; init; }
        internal Guid? HostlerJobId { get; init; }
        internal long? HostlerAssignmentGeneration { get; init; }
        internal required RuntimeSourceAdmission LayoutSource { get; init; }
        internal required SourceTenureProof LayoutSourceProof { get; init; }
    }

    /// <summary>
    /// State and Decision come from the constructor; every other field starts at its default, with
    /// Proof starting as a fresh SourceTenureProof.
    /// </summary>
    private sealed class PhysicalRestrictedEncounter(NativePhysicalRestrictedState state, NativeRestrictedSpeedDecision decision)
    {
        internal NativePhysicalRestrictedState State = state;
        internal NativePhysicalRestrictedState? Recovery;
        internal NativeRestrictedSpeedDecision Decision = decision;
        internal SourceTenureProof Proof = new();
        internal Guid AnchorId, Controller;
        internal long Formation;
        internal double Travel;
        internal double? RemainingVisible;
        internal bool StopReported;
        internal Guid? StopReporter; internal DateTimeOffset? StopAt;
        internal Guid? VisibilityReporter; internal DateTimeOffset? VisibilityAt;
        internal Guid? TargetTrain;
        internal double Distance;
        internal double? Stopping;
        internal NativeRestrictedMovementEvidence? CapturedEvidence;
        internal string? TargetAuthorityFingerprint;
        internal string? Reason;

        /// <summary>
        /// Retires the current proof before replacing it, so any holder of the old proof sees it
        /// retired. The revision goes up through a record with-expression, and the checked
        /// arithmetic throws OverflowException at the type's maximum instead of wrapping.
        /// </summary>
        internal void Changed()
        {
            Proof.Retire();
            Proof = new SourceTenureProof();
            State = State with { Revision = checked(State.Revision + 1) };
        }

        /// <summary>
        /// Calls Changed first so the revision and proof renew, then clears the stop report, the
        /// visibility report and the target train. Decision, Distance, Stopping, CapturedEvidence
        /// and Reason keep their values.
        /// </summary>
        internal void Revoke()
        {
            Changed();
            StopReported = false;
            StopReporter = null;
            StopAt = null;
            RemainingVisible = null;
            VisibilityReporter = null;
            VisibilityAt = null;
            TargetTrain = null;
        }
    }

    private sealed record PhysicalRouteRuleOrigin(
        Guid RouteId,
        Guid? TrainId,
        Guid? ConsistId,
        string Origin);

    private sealed class PhysicalAutomaticRun
    {
        internal NativePhysicalAutomationInvocation AutomationInvocation;
        internal AuthoredScheduleDefinition? Schedule;
        internal AuthoredScheduleDefinition? OperationTemplate;
        internal RunToPath? DirectPath;
        /// <summary>
        /// Starts as Empty rather than a default ImmutableArray, because reading Length or
        /// enumerating a default ImmutableArray throws.
        /// </summary>
        internal System.Collections.Immutable.ImmutableArray<RunToPath> FoundLegs =
            System.Collections.Immutable.ImmutableArray<RunToPath>.Empty;
        /// <summary>
        /// A SortedSet, so the held leg numbers enumerate in ascending order.
        /// </summary>
        internal readonly SortedSet<int> HeldFoundLegs = [];
        internal readonly HashSet<int> AlignedFoundLegs = [];
        internal readonly Dictionary<int, HashSet<TurnoutIdentity>> FoundLegThrown = [];
        internal bool PathAligned;
        internal readonly HashSet<TurnoutIdentity> ThrownPoints = [];
        internal bool ReversesAtEnd;
        internal bool Turning;
        internal int Reversals;
        internal readonly Guid Id;
        internal NativePhysicalSchedulePlan Plan;
        internal AuthoredScheduleGraphPath? GraphPath;
        internal System.Collections.Immutable.ImmutableArray<Guid> BlockedBranches =
            System.Collections.Immutable.ImmutableArray<Guid>.Empty;
        internal Guid? ConditionBlock;
        internal bool PlannedBranchRefused;
        internal bool DriveProofRetry;
        internal PhysicalTrainControl Train;
        internal readonly Guid Actor;
        internal readonly int Cruise;
        internal int Index;
        internal NativePhysicalScheduleLeg? Through;
        internal int? ThroughEnd;
        internal string Status;
        internal string ResumeStatus;
        internal string? Reason;
        internal Guid? OwnedRoute;
        internal readonly List<Guid> AheadRoutes = [];
        internal bool StartReserved, AheadTried;
        internal long? AheadBusySince;
        internal Task? Work;
        internal Task? ActionTask;
        internal CancellationTokenSource Stop = new();
        internal NativePhysicalScheduleBraking? Braking;
        internal NativePhysicalScheduleDetectorTransition? Detector;
        internal PhysicalScheduleArrival? Arrival;
        internal Guid? ZeroReceipt;
        internal DateTimeOffset? ZeroAt;
        internal string? CeilingStoodReason;
        internal NativePhysicalScheduleBraking? CeilingStoodBraking;
        internal bool CeilingStoodZero;
        internal NativePhysicalScheduleBraking? ComposedStop;
        internal NativePhysicalScheduleBraking? UnknownLengthStop;
        internal (NativePhysicalScheduleBraking Braking, OrganizationBlockEventMarker Marker)? MarkerRoomFor;
        internal DateTimeOffset? LastTickAt;
        internal Guid? EngineerJobId;
        internal long EngineerGeneration;
        internal NativePhysicalScheduleBrakeProgress? Progress;
        internal bool BrakeReached;
        internal PhysicalDarkArrival? DarkArrival;
        internal double DelayMs;
        internal ScheduleSuccessorObservation? Successor;
        internal DateTimeOffset? SuccessorDueAt;

        /// <summary>
        /// Status and ResumeStatus both start as "waiting-route", and Index starts at 0, so Leg
        /// returns Plan.Legs[0] until Through or Index changes.
        /// </summary>
        public PhysicalAutomaticRun(Guid id, NativePhysicalSchedulePlan plan, PhysicalTrainControl train, Guid actor, int cruise)
        {
            Id = id;
            Plan = plan;
            Train = train;
            Actor = actor;
            Cruise = cruise;
            Status = "waiting-route";
            ResumeStatus = "waiting-route";
        }

        internal bool IsRunTo => Plan.ScheduleId == ScheduleRunToProtocol.DirectPathScheduleId;
        /// <summary>
        /// Returns Through when it is set and otherwise indexes Plan.Legs by Index; an Index
        /// outside the leg range throws.
        /// </summary>
        internal NativePhysicalScheduleLeg Leg => Through ?? Plan.Legs[Index];

        /// <summary>
        /// True when the route is the owned route or appears in AheadRoutes; the ahead check is a
        /// linear list search.
        /// </summary>
        internal bool HoldsRoute(Guid route) => OwnedRoute == route || AheadRoutes.Contains(route);
        /// <summary>
        /// Compares by reference, so only the exact braking object stored in ComposedStop counts,
        /// not an equal copy.
        /// </summary>
        internal bool StoppedOnComposedEntry => Braking is not null && ReferenceEquals(ComposedStop, Braking);
        internal bool StoppedOnUnknownLengthEntry => Braking is not null && ReferenceEquals(UnknownLengthStop, Braking);
        /// <summary>
        /// Returns the marker only while the braking saved with it is still the current Braking
        /// instance; once Braking is replaced or cleared, the result is null.
        /// </summary>
        internal OrganizationBlockEventMarker? MarkerRoom => MarkerRoomFor is { } room && Braking is not null && ReferenceEquals(room.Braking, Braking) ? room.Marker : null;
        /// <summary>
        /// Only these three statuses are terminal; "waiting-route" and any other status string
        /// count as still active.
        /// </summary>
        internal bool Terminal => Status is "completed" or "cancelled" or "recovery";
    }

    private sealed class PhysicalDarkArrival(int legIndex, Guid origin, DateTimeOffset? deadline)
    {
        internal int LegIndex { get; } = legIndex;
        internal Guid Origin { get; } = origin;
        internal DateTimeOffset? Deadline { get; } = deadline;
        /// <summary>
        /// RearClear is the one settable member; leg index, origin and deadline are fixed when the
        /// object is built.
        /// </summary>
        internal bool RearClear { get; set; }
    }

    /// <summary>
    /// Authorization is a delegate, so its string is produced each time it is invoked, not when the
    /// start is queued.
    /// </summary>
    private sealed record PhysicalQueuedStart(
        Guid ScheduleId,
        int SpeedStep,
        Guid Actor,
        Func<string> Authorization,
        NativePhysicalAutomationInvocation Invocation);

    /// <summary>
    /// A readonly record struct, so two seeds are equal when both the startup request and the
    /// revision are equal.
    /// </summary>
    private readonly record struct PhysicalScheduleRequestSeed(
        PhysicalStartupRequest Startup,
        long Revision);

    private sealed class PhysicalYardmasterJob(OrganizationYardmasterJobState state)
    {
        internal OrganizationYardmasterJobState State = state;
        internal Guid? Actor;
        internal long? AcceptedEngineerGeneration;
    }
}
