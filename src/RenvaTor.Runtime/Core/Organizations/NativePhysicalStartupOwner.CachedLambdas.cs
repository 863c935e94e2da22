/*
 * Small selector and predicate methods over runtime rows. Each method takes one row, pair, group
 * or tuple and returns a field, a flag, formatted text or a reshaped copy, which suits LINQ
 * filters, projections and groupings. Most members are reached through the shared Instance.
 * ClearanceObservation shows the pattern inside this file: it caches Instance.IsUnroutedSegment in
 * the static UnroutedSegmentFilter and reuses it on later calls. ConsistLinkScope and
 * TrainJobScope carry per-call state, such as the consist link list, a train id and a job, for
 * predicates that need more than their argument.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Contracts;
using Timer = System.Threading.Timer;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalStartupOwner
{
    private sealed partial class CachedLambdas
    {
        /// <summary>
        /// Shared instance whose methods are bound as delegates; ClearanceObservation binds
        /// IsUnroutedSegment from it rather than from the current object.
        /// </summary>
        public static readonly CachedLambdas Instance = new CachedLambdas();

        /// <summary>
        /// A run counts as live whenever it is not terminal, so a paused run is still live here;
        /// IsJoblessActiveRun is the stricter test that also drops paused runs.
        /// </summary>
        internal bool IsLiveRun(NativePhysicalStartupOwner.PhysicalAutomaticRun run) =>
            !run.Terminal;

        /// <summary>
        /// LiveRunId, JoblessRunId, JoblessRunToId and ScheduleRunId all return the same run.Id.
        /// </summary>
        internal Guid LiveRunId(NativePhysicalStartupOwner.PhysicalAutomaticRun run) => run.Id;

        /// <summary>
        /// A run with no engineer job that is not a run-to run. IsJoblessRunTo is the same test for run-to
        /// runs.
        /// </summary>
        internal bool IsJoblessRun(NativePhysicalStartupOwner.PhysicalAutomaticRun run)
        {
            Guid? engineerJobId = run.EngineerJobId;
            return engineerJobId is null && !run.IsRunTo;
        }

        internal Guid JoblessRunId(NativePhysicalStartupOwner.PhysicalAutomaticRun run) => run.Id;

        /// <summary>
        /// Together with IsJoblessRun this splits every run without an engineer job by its IsRunTo
        /// flag, so no jobless run passes both tests.
        /// </summary>
        internal bool IsJoblessRunTo(NativePhysicalStartupOwner.PhysicalAutomaticRun run)
        {
            Guid? engineerJobId = run.EngineerJobId;
            return engineerJobId is null && run.IsRunTo;
        }

        internal Guid JoblessRunToId(NativePhysicalStartupOwner.PhysicalAutomaticRun run) => run.Id;

        /// <summary>
        /// Pairs the set point's turnout with its wanted position; TurnoutText and RouteTurnoutText
        /// later read back only the identity half of such a pair.
        /// </summary>
        internal (TurnoutIdentity Identity, TurnoutPosition Position) SetPointTurnout(
            RuntimeTurnoutSetPoint row
        ) => (row.Point, row.Position);

        /// <summary>
        /// The lease test is decided by ConsistAddressRegistry.IsLease on the binding's virtual
        /// address; LeaseVirtualAddress and LeaseBinding read that same binding afterwards.
        /// </summary>
        internal bool HasLeaseAddress(NativeWorldConsist row) =>
            ConsistAddressRegistry.IsLease(row.Binding.Definition.VirtualAddress);

        internal int LeaseVirtualAddress(NativeWorldConsist row) => row.Binding.Definition.VirtualAddress;

        internal ConsistAddressBinding LeaseBinding(NativeWorldConsist row) => row.Binding;

        /// <summary>
        /// A unit is addressable only when it has a connection and a real DCC address above zero; a
        /// connected unit with address 0 still returns false.
        /// </summary>
        internal bool IsAddressableUnit(ConsistPowerUnit row) =>
            !row.WithoutConnection && row.RealDccAddress > 0;

        internal decimal CivilMaximumSpeed(NativeCivilSpeedAction row) => row.MaximumSpeedMph;

        /// <summary>
        /// Joins the parts as "number: name; citation" before handing the text and 4096 to
        /// CivilLabel, e.g. rule 9, name Yard, citation A gives "9: Yard; A"; a null string part
        /// becomes empty under C# concatenation.
        /// </summary>
        internal string CivilActionLabel(NativeCivilSpeedAction row) =>
            CivilLabel(row.RuleNumber + ": " + row.Name + "; " + row.Citation, 4096);

        /// <summary>
        /// The value must not be null, because Length is read directly; only a zero-length string
        /// is rejected, and whitespace-only text passes.
        /// </summary>
        internal bool IsNotEmpty(string value) => value.Length > 0;

        /// <summary>
        /// ClearanceId, ClearanceOrderId and ObservedClearanceId all return row.Id.
        /// </summary>
        internal Guid ClearanceId(NativePhysicalStartupOwner.DispatcherClearance row) => row.Id;

        /// <summary>
        /// SegmentBlocks, ClearanceSegmentBlocks and ObservedSegmentBlocks all return the segment's
        /// Blocks unchanged.
        /// </summary>
        internal IEnumerable<Guid> SegmentBlocks(NativePhysicalStartupOwner.ClearanceSegment row) =>
            row.Blocks;

        internal string TurnoutText(
            (TurnoutIdentity Identity, TurnoutPosition Position) row
        ) => row.Identity.ToString();

        internal Guid ClearanceOrderId(NativePhysicalStartupOwner.DispatcherClearance row) => row.Id;

        internal IEnumerable<Guid> ClearanceSegmentBlocks(NativePhysicalStartupOwner.ClearanceSegment row) =>
            row.Blocks;

        internal Guid ObservedClearanceId(NativePhysicalStartupOwner.DispatcherClearance row) => row.Id;

        /// <summary>
        /// Splits a clearance's segments into route ids and unrouted blocks, then picks a scope
        /// label from which of the two lists is empty.
        /// </summary>
        internal DispatcherClearanceObservation ClearanceObservation(
            NativePhysicalStartupOwner.DispatcherClearance row
        )
        {
            // OfType<Guid> drops segments whose RouteId is null and unwraps the rest; route ids
            // keep segment order and, unlike blocks, are not de-duplicated.
            ImmutableArray<Guid> routes = [
                .. row.Segments.Select(segment => segment.RouteId).OfType<Guid>(),
            ];
            // Only segments kept by IsUnroutedSegment add blocks, and Distinct drops a block shared by several
            // segments, so each block id appears once.
            ImmutableArray<Guid> blocks = [
                .. row.Segments.Where(UnroutedSegmentFilter ??= Instance.IsUnroutedSegment)
                    .SelectMany(segment => segment.Blocks)
                    .Distinct(),
            ];
            // Example: segments A (route R1), B (no route, blocks b1 and b2) and C (no route,
            // block b2) give routes [R1], blocks [b1, b2] and scope "mixed". With no segments at
            // all, routes is empty, so the scope is "path" with empty blocks.
            string scope =
                routes.IsEmpty ? "path"
                : blocks.IsEmpty ? "routes"
                : "mixed";
            return new(
                row.Id,
                row.Origin,
                row.Destination,
                scope,
                routes,
                blocks);
        }

        /// <summary>
        /// Filled on the first ClearanceObservation call through ??= and reused afterwards. Because
        /// it is public and static, a delegate assigned elsewhere beforehand is used instead of
        /// IsUnroutedSegment.
        /// </summary>
        public static Func<NativePhysicalStartupOwner.ClearanceSegment, bool> UnroutedSegmentFilter;

        /// <summary>
        /// A segment is unrouted exactly when SegmentRouteId would return null.
        /// </summary>
        internal bool IsUnroutedSegment(NativePhysicalStartupOwner.ClearanceSegment segment) => segment.RouteId is null;

        internal Guid? SegmentRouteId(NativePhysicalStartupOwner.ClearanceSegment segment) => segment.RouteId;

        internal IEnumerable<Guid> ObservedSegmentBlocks(NativePhysicalStartupOwner.ClearanceSegment segment) =>
            segment.Blocks;

        /// <summary>
        /// ConsistDefinition, ListedConsistDefinition, GroupedConsistDefinition,
        /// DistinctConsistDefinition and ControlConsistDefinition all read row.Binding.Definition.
        /// </summary>
        internal SoftwareConsistDefinition ConsistDefinition(NativeWorldConsist row) => row.Binding.Definition;

        internal Guid NodeId(RuntimeGraphNode row) => row.Id;

        internal string NodeName(RuntimeGraphNode row) => row.Name;

        internal bool IsMeasuredEdge(RuntimeGraphEdge row) => row.IsMeasured;

        internal string BlockSpanName(NativePhysicalBlockSpan row) => row.Name;

        internal Guid BlockSpanId(NativePhysicalBlockSpan row) => row.BlockId;

        /// <summary>
        /// Builds a control block with the same id, length and measured flag. The block name and
        /// each end's neighbour name pass through Name, and ends keep the order of row.Ends.
        /// </summary>
        internal PhysicalControlBlock ControlBlock(NativePhysicalBlockSpan row) =>
            new(
                row.BlockId,
                Name(row.Name),
                row.LengthMm,
                [
                    .. row.Ends.Select(end => new PhysicalControlBlockEnd(
                        end.EdgeId,
                        Name(end.NeighbourName))),
                ],
                row.Measured);

        internal SoftwareConsistDefinition ListedConsistDefinition(NativeWorldConsist row) => row.Binding.Definition;

        internal string ListedConsistName(SoftwareConsistDefinition row) => row.Name;

        internal Guid ListedConsistTrainId(SoftwareConsistDefinition row) => row.TrainId;

        /// <summary>
        /// Only the unit at position 0 with a connection qualifies; a disconnected unit at position
        /// 0 returns false, and IsConnectedUnit is the same test without the position check.
        /// </summary>
        internal bool IsConnectedLeadUnit(ConsistPowerUnit row) =>
            row.Position == 0 && !row.WithoutConnection;

        internal bool IsConnectedUnit(ConsistPowerUnit row) => !row.WithoutConnection;

        internal SoftwareConsistDefinition TrainControlDefinition(
            NativePhysicalStartupOwner.PhysicalTrainControl row
        ) => row.Definition;

        /// <summary>
        /// Yields the pending command task first and the speed-limit reduction task second;
        /// PendingControlTasks returns the same pair in the same order.
        /// </summary>
        internal IEnumerable<Task> ControlTasks(NativePhysicalStartupOwner.PhysicalTrainControl row) => [
            row.Pending,
            row.SpeedLimitReductionTask,
        ];

        internal Task RunWork(NativePhysicalStartupOwner.PhysicalAutomaticRun row) => row.Work;

        /// <summary>
        /// The reason comparison is exact and case-sensitive; a null Reason differs from the
        /// partner code, so a held control with no reason passes.
        /// </summary>
        internal bool IsHeldNotForPartner(NativePhysicalStartupOwner.PhysicalTrainControl control) =>
            Held(control!) && control!.Reason != "native_composition_partner_ahead";

        /// <summary>
        /// The "D" format gives five hyphen-separated hex groups of 8, 4, 4, 4 and 12 digits, the
        /// same text RouteOperateEntries and SignalOperateEntries use.
        /// </summary>
        internal string BlockText(Guid block) => block.ToString("D");

        /// <summary>
        /// Each route id yields two entries, "route" and "release-route", both carrying the same
        /// "D" text of the id.
        /// </summary>
        internal IEnumerable<(string Type, string OperateKind)> RouteOperateEntries(Guid id) => [
            ("route", id.ToString("D")),
            ("release-route", id.ToString("D")),
        ];

        /// <summary>
        /// A turnout yields a single entry whose text comes from the identity's own ToString, not a
        /// Guid format.
        /// </summary>
        internal (string Type, string OperateKind) TurnoutOperateEntry(TurnoutIdentity id) =>
            ("turnout", id.ToString());

        /// <summary>
        /// Each signal yields a hold entry and a release entry with identical "D" id text.
        /// </summary>
        internal IEnumerable<(string Type, string OperateKind)> SignalOperateEntries(Guid signal) => [
            ("hold-signal", signal.ToString("D")),
            ("release-signal", signal.ToString("D")),
        ];

        /// <summary>
        /// A territory selection is usable only when it was not refused and has a method code. TerritoryMethodCode
        /// relies on this filter for its null-forgiving read.
        /// </summary>
        internal bool IsUsableTerritory(OperatingTerritorySelection row) =>
            row.RefusalReason is null && row.MethodOfOperationCode is not null;

        internal string TerritoryMethodCode(OperatingTerritorySelection row) => row.MethodOfOperationCode!;

        /// <summary>
        /// The consist id is written in the same "D" format as BlockText.
        /// </summary>
        internal string TrainConsistText(NativeWorldTrain row) => row.ConsistId.ToString("D");

        internal Guid PlacedTrainId(NativeWorldTrain row) => row.Placement.TrainId;

        internal Guid SignalRoutePlanId(SignalRoutePlan row) => row.Id;

        internal bool IsEffectUncertain(NativeSignalHeadOutput head) => head.EffectUncertain;

        /// <summary>
        /// A head needs both a connection id and a base address to have a target; either one
        /// missing returns true.
        /// </summary>
        internal bool HasNoOutputTarget(NativeSignalHeadOutput head) =>
            head.ConnectionId is null || head.HeadBaseAddress is null;

        /// <summary>
        /// Accepted is a nullable bool. False means the output was refused, and null (IsUnansweredOutput) means
        /// no answer yet; these two are kept apart.
        /// </summary>
        internal bool IsRefusedOutput(NativeSignalHeadOutput head) => head.Accepted == false;

        internal bool IsUnansweredOutput(NativeSignalHeadOutput head) => head.Accepted is null;

        internal bool HasOutputReason(NativeSignalHeadOutput head) => head.Reason is not null;

        /// <summary>
        /// Example: ordinal 2 yields "2:" followed by the ToString of its output appearance.
        /// </summary>
        internal string HeadAppearanceText(NativeSignalHeadOutput head) =>
            $"{head.Ordinal}:{head.OutputAppearance}";

        internal Guid OccupancyBlockId(BlockOccupancyState row) => row.BlockId;

        internal YardRouteObservation YardRoute(LayoutYardRouteDefinition row) =>
            new(row.Id, row.Name, row.OriginId, row.DestinationId);

        internal DateTimeOffset TenureAssignedUtc(OrganizationCrewDutyTenureState row) => row.AssignedUtc;

        internal Guid RollingStockId(RuntimeRollingStock row) => row.Id;

        internal string PersonaName(NpcCrewPersona row) => row.Name;

        /// <summary>
        /// Only the exact stage "accepted" is excluded; any other stage, including a null one,
        /// counts as not accepted.
        /// </summary>
        internal bool IsNotAccepted(SimulationGroundOrderProgress row) => row.Stage != "accepted";

        /// <summary>
        /// with builds a copy whose AllowedActions is empty while every other member is kept; the
        /// original row is left as it was.
        /// </summary>
        internal SimulationInspectionWork InspectionWithoutActions(SimulationInspectionWork row) =>
            row with { AllowedActions = [] };

        internal int FunctionNumber(NativeLocoFunctionTarget decoder) => decoder.Number;

        internal int DecoderPosition(NativeLocoFunctionTarget decoder) => decoder.Position;

        /// <summary>
        /// The copy drops both the assigned operator and the allowed actions, so the work reads as
        /// unassigned with nothing to do.
        /// </summary>
        internal SimulationMechanicWork MechanicWorkUnassigned(SimulationMechanicWork row) =>
            row with { AssignedOperatorId = null, AllowedActions = [] };

        /// <summary>
        /// IsNotPermitted and IsDeniedMovement give the same result, true whenever Permitted is
        /// false.
        /// </summary>
        internal bool IsNotPermitted(NativeRestrictedMovementEvaluation row) => !row.Permitted;

        internal bool IsDeniedMovement(NativeRestrictedMovementEvaluation row) => !row.Permitted;

        internal Guid HeldBlockId(KeyValuePair<Guid, BlockOccupancyState> pair) => pair.Key;

        /// <summary>
        /// .Value throws InvalidOperationException when HeldUntilUtc is null, so only pairs that
        /// carry a hold time may reach this projection.
        /// </summary>
        internal DateTimeOffset HeldUntil(KeyValuePair<Guid, BlockOccupancyState> pair) =>
            pair.Value.HeldUntilUtc!.Value;

        internal Guid GroupNodeId(RuntimeGraphNode node) => node.Id;

        /// <summary>
        /// Groups built by GroupBy are never empty, so the First call in NodeGroupName always finds
        /// a node; the group's name is the name of its first node.
        /// </summary>
        internal Guid NodeGroupId(IGrouping<Guid, RuntimeGraphNode> group) => group.Key;

        internal string NodeGroupName(IGrouping<Guid, RuntimeGraphNode> group) => group.First().Name;

        internal Guid DispatchSignalNodeId(PhysicalDispatchSignal signal) => signal.SignalNodeId;

        internal Guid SignalGroupId(IGrouping<Guid, PhysicalDispatchSignal> group) => group.Key;

        /// <summary>
        /// Only the group's first signal is consulted, and its raw Aspect stands in when AspectName
        /// is null.
        /// </summary>
        internal string SignalGroupAspect(IGrouping<Guid, PhysicalDispatchSignal> group) =>
            group.First().AspectName ?? group.First().Aspect;

        internal (Guid? MastId, Guid NodeId) SignalMastAndNode(PhysicalDispatchSignal row) =>
            (row.MastId, row.SignalNodeId);

        /// <summary>
        /// A null TrackPowerIdle reads as not idle, so Idle is false unless the connection reports
        /// true.
        /// </summary>
        internal TrainMovementConnectionFact ConnectionFact(HardwareRuntimeConnection row) => new(
            row.ConnectionId,
            row.DisplayName,
            row.Phase,
            row.Reason,
            row.TrackPowerOn,
            row.CanSwitchTrackPower)
        {
            Idle = row.TrackPowerIdle ?? false,
        };

        internal SoftwareConsistDefinition GroupedConsistDefinition(NativeWorldConsist row) => row.Binding.Definition;

        internal Guid GroupingTrainId(SoftwareConsistDefinition row) => row.TrainId;

        /// <summary>
        /// The group key is the train id that GroupingTrainId supplied, and the group's name is
        /// taken from its first definition.
        /// </summary>
        internal Guid ConsistGroupTrainId(IGrouping<Guid, SoftwareConsistDefinition> group) => group.Key;

        internal string ConsistGroupName(IGrouping<Guid, SoftwareConsistDefinition> group) =>
            group.First().Name;

        internal SoftwareConsistDefinition DistinctConsistDefinition(NativeWorldConsist row) => row.Binding.Definition;

        internal Guid DistinctGroupingTrainId(SoftwareConsistDefinition row) => row.TrainId;

        /// <summary>
        /// Keeps one definition per train id, the first in group order; DistinctConsistName and
        /// DistinctConsistTrainId then read it.
        /// </summary>
        internal SoftwareConsistDefinition FirstOfConsistGroup(IGrouping<Guid, SoftwareConsistDefinition> group)
            => group.First();

        internal string DistinctConsistName(SoftwareConsistDefinition row) => row.Name;

        internal Guid DistinctConsistTrainId(SoftwareConsistDefinition row) => row.TrainId;

        internal bool IsConnectedMember(ConsistPowerUnit unit) => !unit.WithoutConnection;

        internal int MemberPosition(ConsistPowerUnit unit) => unit.Position;

        /// <summary>
        /// Screens out the result of LinkFor when no consist link matched the unit.
        /// </summary>
        internal bool HasLink(LocoNetConsistLink link) => link is not null;

        internal int ContestedDccAddress(PhysicalCabContestedUnit row) => row.RealDccAddress;

        internal Guid ContestedConnectionId(PhysicalCabContestedUnit row) => row.ConnectionId;

        /// <summary>
        /// ControlToSpace and ControlCharToSpace both turn any control character such as tab or
        /// newline into a space, so text length stays unchanged.
        /// </summary>
        internal char ControlToSpace(char c) => char.IsControl(c) ? ' ' : c;

        internal char ControlCharToSpace(char c) => char.IsControl(c) ? ' ' : c;

        /// <summary>
        /// The property pattern also fails on a null Value, so such a pair is never counted as
        /// placement-only.
        /// </summary>
        internal bool IsPlacementOnly(KeyValuePair<Guid, BlockOccupancyState> pair) =>
            pair.Value is { OccupiedByPlacementOnly: true };

        internal Guid PlacementOnlyBlockId(KeyValuePair<Guid, BlockOccupancyState> pair) => pair.Key;

        internal DateTimeOffset OccurrenceLastObserved(RuleNotificationOccurrence occurrence) =>
            occurrence.LastObservedAtUtc;

        internal TrainMovementRuleFact RuleFact(RuleNotificationOccurrence occurrence) =>
            new(occurrence.RuleNumber, occurrence.Name);

        /// <summary>
        /// A job qualifies only with an actor assigned and a stage that JobTerminal does not report
        /// as terminal.
        /// </summary>
        internal bool IsActiveAssignedJob(NativePhysicalStartupOwner.PhysicalEngineerJob row)
        {
            Guid? actor = row.Actor;
            return actor is not null && !JobTerminal(row.State.Stage);
        }

        /// <summary>
        /// True if any of five alternatives holds: an allocation or securing event, a passenger
        /// group with allocations, parked cuts, unsecured coaches, or a freight passenger-stop
        /// footprint. &amp;&amp; binds tighter than ||, so each array test stands alone. When
        /// Passenger is null, "null == false" is false and stops the &amp;&amp; before Passenger is
        /// dereferenced. Example: no passenger state and a freight footprint of two entries returns
        /// true.
        /// </summary>
        internal bool HasPassengerOrFreightWork(OrganizationConductorJobState row) =>
            row.Events.Any(
                    static entry =>
                        entry.Kind
                            is "passengers-allocated"
                                or "parked-coaches-secured"
                )
                || (
                    row.Passenger is { } passenger
                    && passenger.Groups.Any(
                        static group => !group.Allocations.IsDefaultOrEmpty
                    )
                )
                || row.Passenger?.ParkedCuts.IsDefault == false
                    && row.Passenger.ParkedCuts.Length > 0
                || row.Passenger?.UnsecuredCoachIds.IsDefault == false
                    && row.Passenger.UnsecuredCoachIds.Length > 0
                || row.Freight is { } freight
                    && !freight.PassengerStopFootprint.IsDefault
                    && freight.PassengerStopFootprint.Length > 0;

        /// <summary>
        /// The same event test as the first clause of HasPassengerOrFreightWork, written as a
        /// standalone predicate.
        /// </summary>
        internal bool IsAllocationOrSecuring(SimulationConductorEvent entry) => entry.Kind
            is "passengers-allocated" or "parked-coaches-secured";

        /// <summary>
        /// True for an accepted-station-passengers event, any passenger group with allocations, or
        /// a non-empty station list; the null Passenger case is guarded the same way as in
        /// HasPassengerOrFreightWork.
        /// </summary>
        internal bool HasStationPassengers(OrganizationConductorJobState row) =>
            row.Events.Any(
                    static entry => entry.Kind == "station-passengers-accepted"
                )
                || (
                    row.Passenger is { } passenger
                    && passenger.Groups.Any(
                        static group => !group.Allocations.IsDefaultOrEmpty
                    )
                )
                || row.Passenger?.Stations.IsDefault == false
                && row.Passenger.Stations.Length > 0;

        internal bool IsStationPassengersAccepted(SimulationConductorEvent entry) => entry.Kind
            == "station-passengers-accepted";

        internal OrganizationHostlerJobState HostlerState(
            NativePhysicalStartupOwner.PhysicalHostlerJob row
        ) => row.State;

        internal Guid HostlerJobId(OrganizationHostlerJobState row) => row.HostlerJobId;

        internal OrganizationYardmasterJobState YardmasterState(
            NativePhysicalStartupOwner.PhysicalYardmasterJob row
        ) => row.State;

        internal Guid YardmasterJobId(OrganizationYardmasterJobState row) => row.YardmasterJobId;

        internal bool HasPassenger(OrganizationConductorJobState row) => row.Passenger is not null;

        internal bool HasFreight(OrganizationConductorJobState row) => row.Freight is not null;

        internal bool HasGroundWork(OrganizationConductorJobState row) => row.GroundWork is not null;

        internal NativePhysicalEngineerState EngineerState(
            NativePhysicalStartupOwner.PhysicalEngineerJob row
        ) => row.State;

        internal Guid GroundJobId(PhysicalGroundCoordinator row) => row.GroundJobId;

        /// <summary>
        /// Returns a copy with AssignmentRequired set, leaving every other member of the
        /// coordinator as it was.
        /// </summary>
        internal PhysicalGroundCoordinator RequireAssignment(PhysicalGroundCoordinator row) =>
            row with { AssignmentRequired = true };

        internal Task PendingCommand(NativePhysicalStartupOwner.PhysicalTrainControl row) => row.Pending;

        internal SoftwareConsistDefinition ControlConsistDefinition(NativeWorldConsist row) => row.Binding.Definition;

        internal string ControlConsistName(SoftwareConsistDefinition row) => row.Name;

        internal Guid ControlConsistTrainId(SoftwareConsistDefinition row) => row.TrainId;

        /// <summary>
        /// Control is returned as it is; the ! only silences the compiler, so rows without a
        /// control must be filtered out before this projection, as with DefinitionControl.
        /// </summary>
        internal NativePhysicalStartupOwner.PhysicalTrainControl BindingControl(
            (
                SoftwareConsistDefinition Binding,
                bool Physical,
                NativePhysicalStartupOwner.PhysicalTrainControl? Control
            ) row
        ) => row.Control!;

        internal IEnumerable<Task> PendingControlTasks(
            NativePhysicalStartupOwner.PhysicalTrainControl control
        ) => [control.Pending, control.SpeedLimitReductionTask];

        internal NativePhysicalStartupOwner.PhysicalTrainControl DefinitionControl(
            (
                SoftwareConsistDefinition Definition,
                bool Physical,
                NativePhysicalStartupOwner.PhysicalTrainControl? Control
            ) row
        ) => row.Control!;

        internal Guid? LegRouteId(NativePhysicalScheduleLeg leg) => leg.RouteId;

        /// <summary>
        /// The complement of a non-null LegRouteId.
        /// </summary>
        internal bool IsUnroutedLeg(NativePhysicalScheduleLeg leg) => !leg.RouteId.HasValue;

        internal Guid LegDestination(NativePhysicalScheduleLeg leg) => leg.DestinationBlockId;

        /// <summary>
        /// IsDarkBlock and IsDarkTerritoryBlock share one test, and DarkBlockId and
        /// DarkTerritoryBlockId share one projection.
        /// </summary>
        internal bool IsDarkBlock(BlockOccupancyDefinition row) => row.IsDarkTerritory;

        internal Guid DarkBlockId(BlockOccupancyDefinition row) => row.BlockId;

        /// <summary>
        /// ReleasesAtRequestEnd, EndsAtRequestEnd and IsRequestEndRelease all compare ReleaseAt to
        /// "RequestEnd" exactly and case-sensitively; ReleasesAtBlockExit does the same with
        /// "BlockExit".
        /// </summary>
        internal bool ReleasesAtRequestEnd(NativeRestrictedRequirement row) =>
            row.Parameters.ReleaseAt == "RequestEnd";

        internal bool HasSignal(
            (
                NativePhysicalRestrictedVisit Visit,
                NativePhysicalManualSignal? Signal
            ) row
        ) => row.Signal is not null;

        internal bool IsSignal(NativePhysicalManualSignal? row) => row is not null;

        internal bool ExpectsNextSignal(NativeRestrictedRequirement row) =>
            row.Parameters.ExpectedNextSignal is not null;

        /// <summary>
        /// Exact string match, so any other permission value or a null one returns false.
        /// </summary>
        internal bool PermitsOccupiedEntry(NativeRestrictedRequirement row) =>
            row.Parameters.PassagePermission == "OccupiedTargetEntry";

        internal Guid RestrictedTrainId(NativePhysicalRestrictedState row) =>
            row.TrainId;

        internal bool ReleasesAtBlockExit(NativeRestrictedRequirement requirement) =>
            requirement.Parameters.ReleaseAt == "BlockExit";

        internal bool EndsAtRequestEnd(NativeRestrictedRequirement row) =>
            row.Parameters.ReleaseAt == "RequestEnd";

        internal bool IsRequestEndRelease(NativeRestrictedRequirement row) =>
            row.Parameters.ReleaseAt == "RequestEnd";

        /// <summary>
        /// .Value throws when TenureId is null, so only claims that carry a tenure may be
        /// projected.
        /// </summary>
        internal Guid ClaimTenureId(KeyValuePair<Guid, RouteClaimState> row) => row.Value.TenureId!.Value;

        internal bool IsDarkTerritoryBlock(BlockOccupancyDefinition row) => row.IsDarkTerritory;

        internal Guid DarkTerritoryBlockId(BlockOccupancyDefinition row) => row.BlockId;

        internal string RouteTurnoutText((TurnoutIdentity Identity, TurnoutPosition) row) =>
            row.Identity.ToString();

        /// <summary>
        /// Compared with IsLiveRun, this also needs no engineer job and drops runs whose status is
        /// exactly "paused".
        /// </summary>
        internal bool IsJoblessActiveRun(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        )
        {
            Guid? engineerJobId = row.EngineerJobId;
            return engineerJobId is null && !row.Terminal && row.Status != "paused";
        }

        /// <summary>
        /// Turns a run into a saved-history entry. Completed and cancelled runs keep their status
        /// and reason; any other status becomes "recovery" with the saved-history reason, and
        /// allowed actions are always cleared. Example: a "running" run whose successor is
        /// "waiting" with a delay of 500 comes out as "recovery" with an "ended" successor and a
        /// delay of 0.
        /// </summary>
        internal PhysicalScheduleRun SavedHistoryRun(
            PhysicalScheduleRun row
        )
        {
            // A successor that is pending or waiting is closed as ended with no remaining delay; a
            // null successor, or one in any other status, is kept unchanged.
            ScheduleSuccessorObservation? successor = row.Successor;
            return row with
            {
                Status = row.Status is "completed" or "cancelled"
                    ? row.Status
                    : "recovery",
                AllowedActions = [],
                Reason = row.Status is "completed" or "cancelled"
                    ? row.Reason
                    : "native_physical_schedule_saved_history",
                Successor = successor is not null
                    and { Status: "pending" or "waiting" }
                    ? successor with
                    {
                        Status = "ended",
                        RemainingDelayMs = 0,
                        Reason = "native_physical_schedule_saved_history",
                    }
                    : row.Successor,
            };
        }

        internal Guid ScheduleNodeId(RuntimeGraphNode row) => row.Id;

        internal string ScheduleNodeName(RuntimeGraphNode row) => row.Name;

        /// <summary>
        /// Broader than IsJoblessRun, IsJoblessRunTo and IsJoblessActiveRun: it ignores IsRunTo,
        /// Terminal and Status.
        /// </summary>
        internal bool HasNoEngineerJob(NativePhysicalStartupOwner.PhysicalAutomaticRun row)
        {
            Guid? engineerJobId = row.EngineerJobId;
            return engineerJobId is null;
        }

        internal int ScheduleLegCount(PhysicalScheduleDefinition row) => row.LegCount;

        internal Guid QueuedScheduleId(NativePhysicalStartupOwner.PhysicalQueuedStart row) =>
            row.ScheduleId;

        internal Guid ScheduleRunId(NativePhysicalStartupOwner.PhysicalAutomaticRun row) => row.Id;

        /// <summary>
        /// Fixed reason code returned on every call; it takes no row.
        /// </summary>
        internal string ControlRequiredReason() => "native_physical_schedule_control_required";

        /// <summary>
        /// .Value throws when EndNodeId is null, so only segments that carry an end node may be
        /// passed here.
        /// </summary>
        internal Guid SegmentEndNode(NativePhysicalManualPathSegment segment) =>
            segment.EndNodeId!.Value;

        /// <summary>
        /// The copy clears the projected speed and marks the projection phase as Requested; all
        /// other facts are kept.
        /// </summary>
        internal NativeTurnoutSpeedFacts RequestedTurnoutSpeedFacts(
            NativePhysicalTurnoutSpeedScope row
        ) => row.Facts with
        {
            ProjectedSpeedMph = null,
            ProjectionPhase = NativeTurnoutSpeedProjectionPhase.Requested,
        };

        internal string TurnoutSpeedPointText(NativeTurnoutSpeedFacts row) => row.Point.ToString();

        internal Guid TurnoutSpeedIncomingEdge(NativeTurnoutSpeedFacts row) => row.IncomingEdgeId;

        internal Guid TurnoutSpeedOutgoingEdge(NativeTurnoutSpeedFacts row) => row.OutgoingEdgeId;

        internal NativeTurnoutSpeedPhase TurnoutSpeedPhase(NativeTurnoutSpeedFacts row) => row.Phase;

        internal Guid ConductorJobId(OrganizationConductorJobState row) => row.ConductorJobId;

        internal Guid EngineerJobId(NativePhysicalStartupOwner.PhysicalEngineerJob row) =>
            row.State.JobId;

        /// <summary>
        /// Builds the parent from the job's id, plan train id and assignment generation. The leg
        /// count is Plan.Legs.Length, and the trip stops come from
        /// OrganizationYardmasterBuild.TripStops over those same legs.
        /// </summary>
        internal OrganizationYardmasterParent YardmasterParent(
            NativePhysicalStartupOwner.PhysicalEngineerJob row
        ) => new(
            row.State.JobId,
            row.State.Plan.TrainId,
            row.State.AssignmentGeneration,
            row.State.Plan.Legs.Length,
            OrganizationYardmasterBuild.TripStops(row.State.Plan.Legs)
        );
    }

    /// <summary>
    /// Holds the consist links and owner for one lookup pass; LinkFor needs consistLinks assigned
    /// before it runs.
    /// </summary>
    private sealed class ConsistLinkScope
    {
        public ImmutableArray<LocoNetConsistLink> consistLinks;
        public NativePhysicalStartupOwner owner;
        public Func<ConsistPowerUnit, LocoNetConsistLink> linkSelector;

        /// <summary>
        /// Takes the first link whose connection matches the unit and whose member address equals
        /// the unit's real DCC address; with no match it returns FirstOrDefault's default, which
        /// HasLink tests for.
        /// </summary>
        internal LocoNetConsistLink LinkFor(ConsistPowerUnit unit) =>
            consistLinks.FirstOrDefault(link =>
                link.ConnectionId == unit.ConnectionId &&
                link.MemberAddress == unit.RealDccAddress);
    }

    private sealed partial class TrainJobScope
    {
        /// <summary>
        /// IsSameTrain compares against this field, so it must be set before the predicate is used.
        /// </summary>
        public Guid trainId;
        public NativePhysicalStartupOwner.PhysicalEngineerJob job;
        public ConsistLinkScope outer;

        /// <summary>
        /// Matches a control train by train id only; job and outer play no part in the test.
        /// </summary>
        internal bool IsSameTrain(PhysicalControlTrain train) => train.TrainId == trainId;
    }
}
