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
    private sealed partial class cay
    {
        public static readonly cay aigb = new cay();

        internal bool ajbv(NativePhysicalStartupOwner.PhysicalAutomaticRun run) =>
            !run.Terminal;

        internal Guid ajbw(NativePhysicalStartupOwner.PhysicalAutomaticRun run) => run.Id;

        /// <summary>
        /// A run with no engineer job that is not a run-to run. ajbz is the same test for run-to
        /// runs.
        /// </summary>
        internal bool ajbx(NativePhysicalStartupOwner.PhysicalAutomaticRun run)
        {
            Guid? engineerJobId = run.EngineerJobId;
            return engineerJobId is null && !run.IsRunTo;
        }

        internal Guid ajby(NativePhysicalStartupOwner.PhysicalAutomaticRun run) => run.Id;

        internal bool ajbz(NativePhysicalStartupOwner.PhysicalAutomaticRun run)
        {
            Guid? engineerJobId = run.EngineerJobId;
            return engineerJobId is null && run.IsRunTo;
        }

        internal Guid ajca(NativePhysicalStartupOwner.PhysicalAutomaticRun run) => run.Id;

        internal (TurnoutIdentity Identity, TurnoutPosition Position) ajch(
            RuntimeTurnoutSetPoint row
        ) => (row.Point, row.Position);

        /// <summary>
        /// Keeps consists whose virtual address is a lease address according to
        /// ConsistAddressRegistry.
        /// </summary>
        internal bool ajda(NativeWorldConsist row) =>
            ConsistAddressRegistry.IsLease(row.Binding.Definition.VirtualAddress);

        internal int ajdb(NativeWorldConsist row) => row.Binding.Definition.VirtualAddress;

        internal ConsistAddressBinding ajdc(NativeWorldConsist row) => row.Binding;

        /// <summary>
        /// A power unit counts only when it has a connection and a positive real DCC address; zero
        /// or a negative address excludes it.
        /// </summary>
        internal bool ajdd(ConsistPowerUnit row) =>
            !row.WithoutConnection && row.RealDccAddress > 0;

        internal decimal ajdi(NativeCivilSpeedAction row) => row.MaximumSpeedMph;

        /// <summary>
        /// The rule number, name and citation are joined into one label and passed to CivilLabel
        /// with a limit of 4096.
        /// </summary>
        internal string ajdj(NativeCivilSpeedAction row) =>
            CivilLabel(row.RuleNumber + ": " + row.Name + "; " + row.Citation, 4096);

        internal bool ajdk(string value) => value.Length > 0;

        internal Guid ajdm(NativePhysicalStartupOwner.DispatcherClearance row) => row.Id;

        internal IEnumerable<Guid> ajdo(NativePhysicalStartupOwner.ClearanceSegment row) =>
            row.Blocks;

        internal string ajdp(
            (TurnoutIdentity Identity, TurnoutPosition Position) row
        ) => row.Identity.ToString();

        internal Guid ajdr(NativePhysicalStartupOwner.DispatcherClearance row) => row.Id;

        internal IEnumerable<Guid> ajds(NativePhysicalStartupOwner.ClearanceSegment row) =>
            row.Blocks;

        internal Guid ajdu(NativePhysicalStartupOwner.DispatcherClearance row) => row.Id;

        internal DispatcherClearanceObservation ajdv(
            NativePhysicalStartupOwner.DispatcherClearance row
        )
        {
            // Route ids are collected only from segments that carry one; segments with a null
            // RouteId add nothing here.
            ImmutableArray<Guid> routes = [
                .. row.Segments.Select(segment => segment.RouteId).OfType<Guid>(),
            ];
            // Only segments kept by ajdx add blocks, and Distinct drops a block shared by several
            // segments, so each block id appears once.
            ImmutableArray<Guid> blocks = [
                .. row.Segments.Where(aiiw ??= aigb.ajdx)
                    .SelectMany(segment => segment.Blocks)
                    .Distinct(),
            ];
            // Scope is "path" whenever no segment names a route, whatever blocks exist. It is
            // "routes" when there are routes but no blocks, and "mixed" when both are present.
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

        public static Func<NativePhysicalStartupOwner.ClearanceSegment, bool> aiiw;

        internal bool ajdx(NativePhysicalStartupOwner.ClearanceSegment segment) => segment.RouteId is null;

        internal Guid? ajdw(NativePhysicalStartupOwner.ClearanceSegment segment) => segment.RouteId;

        internal IEnumerable<Guid> ajdy(NativePhysicalStartupOwner.ClearanceSegment segment) =>
            segment.Blocks;

        internal SoftwareConsistDefinition ajef(NativeWorldConsist row) => row.Binding.Definition;

        internal Guid ajeg(RuntimeGraphNode row) => row.Id;

        internal string ajeh(RuntimeGraphNode row) => row.Name;

        internal bool ajei(RuntimeGraphEdge row) => row.IsMeasured;

        internal string ajej(NativePhysicalBlockSpan row) => row.Name;

        internal Guid ajek(NativePhysicalBlockSpan row) => row.BlockId;

        internal PhysicalControlBlock ajel(NativePhysicalBlockSpan row) =>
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

        internal SoftwareConsistDefinition ajen(NativeWorldConsist row) => row.Binding.Definition;

        internal string ajeo(SoftwareConsistDefinition row) => row.Name;

        internal Guid ajep(SoftwareConsistDefinition row) => row.TrainId;

        /// <summary>
        /// The lead unit, position 0, and only when it is connected.
        /// </summary>
        internal bool ajet(ConsistPowerUnit row) =>
            row.Position == 0 && !row.WithoutConnection;

        internal bool ajeu(ConsistPowerUnit row) => !row.WithoutConnection;

        internal SoftwareConsistDefinition ajev(
            NativePhysicalStartupOwner.PhysicalTrainControl row
        ) => row.Definition;

        /// <summary>
        /// Both the pending command and the speed-limit reduction task are returned, so the caller
        /// can wait on everything still running for this control.
        /// </summary>
        internal IEnumerable<Task> ajew(NativePhysicalStartupOwner.PhysicalTrainControl row) => [
            row.Pending,
            row.SpeedLimitReductionTask,
        ];

        internal Task ajex(NativePhysicalStartupOwner.PhysicalAutomaticRun row) => row.Work;

        /// <summary>
        /// A held control counts here only if the hold is not just for waiting behind its
        /// composition partner; that reason is left out on purpose.
        /// </summary>
        internal bool ajft(NativePhysicalStartupOwner.PhysicalTrainControl control) =>
            Held(control!) && control!.Reason != "native_composition_partner_ahead";

        internal string ajfu(Guid block) => block.ToString("D");

        /// <summary>
        /// Each route id gives two operate entries, one to set the route and one to release it.
        /// </summary>
        internal IEnumerable<(string Type, string OperateKind)> ajhr(Guid id) => [
            ("route", id.ToString("D")),
            ("release-route", id.ToString("D")),
        ];

        internal (string Type, string OperateKind) ajhs(TurnoutIdentity id) =>
            ("turnout", id.ToString());

        /// <summary>
        /// Each signal gives a hold entry and a release entry.
        /// </summary>
        internal IEnumerable<(string Type, string OperateKind)> ajht(Guid signal) => [
            ("hold-signal", signal.ToString("D")),
            ("release-signal", signal.ToString("D")),
        ];

        /// <summary>
        /// A territory selection is usable only when it was not refused and has a method code. ajhv
        /// relies on this filter for its null-forgiving read.
        /// </summary>
        internal bool ajhu(OperatingTerritorySelection row) =>
            row.RefusalReason is null && row.MethodOfOperationCode is not null;

        internal string ajhv(OperatingTerritorySelection row) => row.MethodOfOperationCode!;

        internal string ajid(NativeWorldTrain row) => row.ConsistId.ToString("D");

        internal Guid ajie(NativeWorldTrain row) => row.Placement.TrainId;

        internal Guid ajif(SignalRoutePlan row) => row.Id;

        internal bool ajig(NativeSignalHeadOutput head) => head.EffectUncertain;

        /// <summary>
        /// A head has no output target when either its connection or its base address is missing.
        /// </summary>
        internal bool ajih(NativeSignalHeadOutput head) =>
            head.ConnectionId is null || head.HeadBaseAddress is null;

        /// <summary>
        /// Accepted is a nullable bool. False means the output was refused, and null (ajij) means
        /// no answer yet; these two are kept apart.
        /// </summary>
        internal bool ajii(NativeSignalHeadOutput head) => head.Accepted == false;

        internal bool ajij(NativeSignalHeadOutput head) => head.Accepted is null;

        internal bool ajik(NativeSignalHeadOutput head) => head.Reason is not null;

        internal string ajil(NativeSignalHeadOutput head) =>
            $"{head.Ordinal}:{head.OutputAppearance}";

        internal Guid ajim(BlockOccupancyState row) => row.BlockId;

        internal YardRouteObservation ajin(LayoutYardRouteDefinition row) =>
            new(row.Id, row.Name, row.OriginId, row.DestinationId);

        internal DateTimeOffset ajiq(OrganizationCrewDutyTenureState row) => row.AssignedUtc;

        internal Guid ajjq(RuntimeRollingStock row) => row.Id;

        internal string ajjs(NpcCrewPersona row) => row.Name;

        internal bool ajjt(SimulationGroundOrderProgress row) => row.Stage != "accepted";

        /// <summary>
        /// Inspection work is shown with no allowed actions.
        /// </summary>
        internal SimulationInspectionWork ajln(SimulationInspectionWork row) =>
            row with { AllowedActions = [] };

        internal int ajmd(NativeLocoFunctionTarget decoder) => decoder.Number;

        internal int ajme(NativeLocoFunctionTarget decoder) => decoder.Position;

        /// <summary>
        /// Mechanic work is shown with no assigned operator and no allowed actions.
        /// </summary>
        internal SimulationMechanicWork ajmz(SimulationMechanicWork row) =>
            row with { AssignedOperatorId = null, AllowedActions = [] };

        internal bool ajnd(NativeRestrictedMovementEvaluation row) => !row.Permitted;

        internal bool ajne(NativeRestrictedMovementEvaluation row) => !row.Permitted;

        internal Guid ajni(KeyValuePair<Guid, BlockOccupancyState> pair) => pair.Key;

        /// <summary>
        /// Assumes HeldUntilUtc is set, because .Value throws on null. Callers must filter to held
        /// entries first.
        /// </summary>
        internal DateTimeOffset ajnj(KeyValuePair<Guid, BlockOccupancyState> pair) =>
            pair.Value.HeldUntilUtc!.Value;

        internal Guid ajnk(RuntimeGraphNode node) => node.Id;

        internal Guid ajnl(IGrouping<Guid, RuntimeGraphNode> group) => group.Key;

        /// <summary>
        /// The group's name is taken from its first node; other nodes sharing the id may carry
        /// different names.
        /// </summary>
        internal string ajnm(IGrouping<Guid, RuntimeGraphNode> group) => group.First().Name;

        internal Guid ajnn(PhysicalDispatchSignal signal) => signal.SignalNodeId;

        internal Guid ajno(IGrouping<Guid, PhysicalDispatchSignal> group) => group.Key;

        /// <summary>
        /// Shows the aspect name when one is present and falls back to the raw aspect otherwise,
        /// both taken from the group's first signal.
        /// </summary>
        internal string ajnp(IGrouping<Guid, PhysicalDispatchSignal> group) =>
            group.First().AspectName ?? group.First().Aspect;

        internal (Guid? MastId, Guid NodeId) ajnq(PhysicalDispatchSignal row) =>
            (row.MastId, row.SignalNodeId);

        internal TrainMovementConnectionFact ajnr(HardwareRuntimeConnection row) => new(
            row.ConnectionId,
            row.DisplayName,
            row.Phase,
            row.Reason,
            row.TrackPowerOn,
            row.CanSwitchTrackPower)
        {
            Idle = row.TrackPowerIdle ?? false,
        };

        internal SoftwareConsistDefinition ajns(NativeWorldConsist row) => row.Binding.Definition;

        internal Guid ajnt(SoftwareConsistDefinition row) => row.TrainId;

        internal Guid ajnu(IGrouping<Guid, SoftwareConsistDefinition> group) => group.Key;

        internal string ajnv(IGrouping<Guid, SoftwareConsistDefinition> group) =>
            group.First().Name;

        internal SoftwareConsistDefinition ajnw(NativeWorldConsist row) => row.Binding.Definition;

        internal Guid ajnx(SoftwareConsistDefinition row) => row.TrainId;

        internal SoftwareConsistDefinition ajny(IGrouping<Guid, SoftwareConsistDefinition> group)
            => group.First();

        internal string ajnz(SoftwareConsistDefinition row) => row.Name;

        internal Guid ajoa(SoftwareConsistDefinition row) => row.TrainId;

        internal bool ajob(ConsistPowerUnit unit) => !unit.WithoutConnection;

        internal int ajoc(ConsistPowerUnit unit) => unit.Position;

        internal bool ajod(LocoNetConsistLink link) => link is not null;

        internal int ajoe(PhysicalCabContestedUnit row) => row.RealDccAddress;

        internal Guid ajof(PhysicalCabContestedUnit row) => row.ConnectionId;

        /// <summary>
        /// Control characters become spaces so the text stays on one line; the length is unchanged.
        /// </summary>
        internal char ajog(char c) => char.IsControl(c) ? ' ' : c;

        internal char ajoh(char c) => char.IsControl(c) ? ' ' : c;

        internal bool ajoi(KeyValuePair<Guid, BlockOccupancyState> pair) =>
            pair.Value is { OccupiedByPlacementOnly: true };

        internal Guid ajoj(KeyValuePair<Guid, BlockOccupancyState> pair) => pair.Key;

        internal DateTimeOffset ajok(RuleNotificationOccurrence occurrence) =>
            occurrence.LastObservedAtUtc;

        internal TrainMovementRuleFact ajol(RuleNotificationOccurrence occurrence) =>
            new(occurrence.RuleNumber, occurrence.Name);

        /// <summary>
        /// Counts jobs that have an actor and whose stage is not terminal; unassigned jobs are
        /// excluded.
        /// </summary>
        internal bool ajot(NativePhysicalStartupOwner.PhysicalEngineerJob row)
        {
            Guid? actor = row.Actor;
            return actor is not null && !JobTerminal(row.State.Stage);
        }

        /// <summary>
        /// True when the conductor job has passenger or freight work on record. That covers an
        /// allocation or securing event, any passenger group with allocations, parked cuts,
        /// unsecured coaches, or a freight passenger-stop footprint. Each array is checked with
        /// IsDefault first, because Length on a default ImmutableArray throws.
        /// </summary>
        internal bool ajox(OrganizationConductorJobState row) =>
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

        internal bool ajoy(SimulationConductorEvent entry) => entry.Kind
            is "passengers-allocated" or "parked-coaches-secured";

        /// <summary>
        /// True when station passengers were accepted by event, some group has allocations, or
        /// station entries exist. Stations is checked with IsDefault before Length for the same
        /// reason.
        /// </summary>
        internal bool ajpa(OrganizationConductorJobState row) =>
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

        internal bool ajpb(SimulationConductorEvent entry) => entry.Kind
            == "station-passengers-accepted";

        internal OrganizationHostlerJobState ajpl(
            NativePhysicalStartupOwner.PhysicalHostlerJob row
        ) => row.State;

        internal Guid ajpm(OrganizationHostlerJobState row) => row.HostlerJobId;

        internal OrganizationYardmasterJobState ajpn(
            NativePhysicalStartupOwner.PhysicalYardmasterJob row
        ) => row.State;

        internal Guid ajpo(OrganizationYardmasterJobState row) => row.YardmasterJobId;

        internal bool ajpq(OrganizationConductorJobState row) => row.Passenger is not null;

        internal bool ajpr(OrganizationConductorJobState row) => row.Freight is not null;

        internal bool ajps(OrganizationConductorJobState row) => row.GroundWork is not null;

        internal NativePhysicalEngineerState ajpt(
            NativePhysicalStartupOwner.PhysicalEngineerJob row
        ) => row.State;

        internal Guid ajpu(PhysicalGroundCoordinator row) => row.GroundJobId;

        /// <summary>
        /// Marks the coordinator as needing an assignment again.
        /// </summary>
        internal PhysicalGroundCoordinator ajpv(PhysicalGroundCoordinator row) =>
            row with { AssignmentRequired = true };

        internal Task ajqd(NativePhysicalStartupOwner.PhysicalTrainControl row) => row.Pending;

        internal SoftwareConsistDefinition ajqh(NativeWorldConsist row) => row.Binding.Definition;

        internal string ajqi(SoftwareConsistDefinition row) => row.Name;

        internal Guid ajqj(SoftwareConsistDefinition row) => row.TrainId;

        internal NativePhysicalStartupOwner.PhysicalTrainControl ajqk(
            (
                SoftwareConsistDefinition Binding,
                bool Physical,
                NativePhysicalStartupOwner.PhysicalTrainControl? Control
            ) row
        ) => row.Control!;

        internal IEnumerable<Task> ajql(
            NativePhysicalStartupOwner.PhysicalTrainControl control
        ) => [control.Pending, control.SpeedLimitReductionTask];

        internal NativePhysicalStartupOwner.PhysicalTrainControl ajqm(
            (
                SoftwareConsistDefinition Definition,
                bool Physical,
                NativePhysicalStartupOwner.PhysicalTrainControl? Control
            ) row
        ) => row.Control!;

        internal Guid? ajqp(NativePhysicalScheduleLeg leg) => leg.RouteId;

        internal bool ajqq(NativePhysicalScheduleLeg leg) => !leg.RouteId.HasValue;

        internal Guid ajqr(NativePhysicalScheduleLeg leg) => leg.DestinationBlockId;

        internal bool ajqs(BlockOccupancyDefinition row) => row.IsDarkTerritory;

        internal Guid ajqt(BlockOccupancyDefinition row) => row.BlockId;

        internal bool ajra(NativeRestrictedRequirement row) =>
            row.Parameters.ReleaseAt == "RequestEnd";

        internal bool ajrb(
            (
                NativePhysicalRestrictedVisit Visit,
                NativePhysicalManualSignal? Signal
            ) row
        ) => row.Signal is not null;

        internal bool ajrc(NativePhysicalManualSignal? row) => row is not null;

        internal bool ajrd(NativeRestrictedRequirement row) =>
            row.Parameters.ExpectedNextSignal is not null;

        internal bool ajre(NativeRestrictedRequirement row) =>
            row.Parameters.PassagePermission == "OccupiedTargetEntry";

        internal Guid ajry(NativePhysicalRestrictedState row) =>
            row.TrainId;

        internal bool ajse(NativeRestrictedRequirement requirement) =>
            requirement.Parameters.ReleaseAt == "BlockExit";

        internal bool ajsh(NativeRestrictedRequirement row) =>
            row.Parameters.ReleaseAt == "RequestEnd";

        internal bool ajsi(NativeRestrictedRequirement row) =>
            row.Parameters.ReleaseAt == "RequestEnd";

        /// <summary>
        /// Assumes the route claim has a tenure id, because .Value throws otherwise.
        /// </summary>
        internal Guid ajsp(KeyValuePair<Guid, RouteClaimState> row) => row.Value.TenureId!.Value;

        internal bool ajsr(BlockOccupancyDefinition row) => row.IsDarkTerritory;

        internal Guid ajss(BlockOccupancyDefinition row) => row.BlockId;

        internal string ajst((TurnoutIdentity Identity, TurnoutPosition) row) =>
            row.Identity.ToString();

        /// <summary>
        /// A run with no engineer job that is still live and not paused. Paused and terminal runs
        /// are left out.
        /// </summary>
        internal bool ajti(
            NativePhysicalStartupOwner.PhysicalAutomaticRun row
        )
        {
            Guid? engineerJobId = row.EngineerJobId;
            return engineerJobId is null && !row.Terminal && row.Status != "paused";
        }

        internal PhysicalScheduleRun ajtj(
            PhysicalScheduleRun row
        )
        {
            ScheduleSuccessorObservation? successor = row.Successor;
            // A saved schedule run reloaded at startup gets no actions. Runs already "completed"
            // or "cancelled" keep their status and reason; any other status becomes "recovery"
            // with the saved-history reason.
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

        internal Guid ajtk(RuntimeGraphNode row) => row.Id;

        internal string ajtl(RuntimeGraphNode row) => row.Name;

        internal bool ajto(NativePhysicalStartupOwner.PhysicalAutomaticRun row)
        {
            Guid? engineerJobId = row.EngineerJobId;
            return engineerJobId is null;
        }

        internal int ajtp(PhysicalScheduleDefinition row) => row.LegCount;

        internal Guid ajum(NativePhysicalStartupOwner.PhysicalQueuedStart row) =>
            row.ScheduleId;

        internal Guid ajup(NativePhysicalStartupOwner.PhysicalAutomaticRun row) => row.Id;

        internal string ajuq() => "native_physical_schedule_control_required";

        /// <summary>
        /// Assumes the segment has an end node, because .Value throws otherwise.
        /// </summary>
        internal Guid ajuw(NativePhysicalManualPathSegment segment) =>
            segment.EndNodeId!.Value;

        /// <summary>
        /// The projected speed is cleared and the phase set back to Requested, so the projection is
        /// worked out again instead of reusing a stale value.
        /// </summary>
        internal NativeTurnoutSpeedFacts ajve(
            NativePhysicalTurnoutSpeedScope row
        ) => row.Facts with
        {
            ProjectedSpeedMph = null,
            ProjectionPhase = NativeTurnoutSpeedProjectionPhase.Requested,
        };

        internal string ajvf(NativeTurnoutSpeedFacts row) => row.Point.ToString();

        internal Guid ajvg(NativeTurnoutSpeedFacts row) => row.IncomingEdgeId;

        internal Guid ajvh(NativeTurnoutSpeedFacts row) => row.OutgoingEdgeId;

        internal NativeTurnoutSpeedPhase ajvi(NativeTurnoutSpeedFacts row) => row.Phase;

        internal Guid ajvz(OrganizationConductorJobState row) => row.ConductorJobId;

        internal Guid ajwa(NativePhysicalStartupOwner.PhysicalEngineerJob row) =>
            row.State.JobId;

        /// <summary>
        /// The parent record copies the job id, train, assignment generation and leg count,
        /// together with trip stops built from the plan's legs.
        /// </summary>
        internal OrganizationYardmasterParent ajwb(
            NativePhysicalStartupOwner.PhysicalEngineerJob row
        ) => new(
            row.State.JobId,
            row.State.Plan.TrainId,
            row.State.AssignmentGeneration,
            row.State.Plan.Legs.Length,
            OrganizationYardmasterBuild.TripStops(row.State.Plan.Legs)
        );
    }

    private sealed class ConsistLinkScope
    {
        public ImmutableArray<LocoNetConsistLink> consistLinks;
        public NativePhysicalStartupOwner owner;
        public Func<ConsistPowerUnit, LocoNetConsistLink> linkSelector;

        /// <summary>
        /// Matches a link by both connection and member address, because the same DCC address can
        /// appear on different connections. Returns null when nothing matches.
        /// </summary>
        internal LocoNetConsistLink LinkFor(ConsistPowerUnit unit) =>
            consistLinks.FirstOrDefault(link =>
                link.ConnectionId == unit.ConnectionId &&
                link.MemberAddress == unit.RealDccAddress);
    }

    private sealed partial class TrainJobScope
    {
        public Guid trainId;
        public NativePhysicalStartupOwner.PhysicalEngineerJob job;
        public ConsistLinkScope outer;

        internal bool IsSameTrain(PhysicalControlTrain train) => train.TrainId == trainId;
    }
}
