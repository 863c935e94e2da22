/*
 * Decides which freight-switching and ground-work actions a conductor job may take, checks
 * incoming commands against those offers, and stores accepted freight state. PrepareFreight and
 * GroundAdmission run ordered checks that return a refusal code, or null when the command may
 * proceed. An offered action is also a precondition: PrepareFreight requires the action to be in
 * Actions(work), and GroundAdmission requires it to be in GroundActions. GroundActions passes its
 * candidates through ProjectGroundActions, which runs the same GroundProcedureRefusal probe that
 * real commands face. The methods share the jobs table, the groundAssignments holders, the retired
 * flag and the lookup delegate for the engineer's context.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class NativePhysicalOperatingConductor
{
    /// <summary>
    /// Checks run in a fixed order and the first failure wins, so a retired conductor reports
    /// retirement even for an unknown job; work stays null only when refused before the job lookup.
    /// </summary>
    private string? PrepareFreight(Guid conductorJobId, Guid actor, string action, out Work? work)
    {
        work = null;
        if (retired)
            return "simulation_operations_retired";
        if (actor == Guid.Empty)
            return "simulation_operations_command_invalid";
        if (!jobs.TryGetValue(conductorJobId, out work))
            return "simulation_conductor_job_unknown";
        if (Terminal(work.State.Stage))
            return "simulation_conductor_closed";
        if (work.AssignedOperatorId != actor)
            return "simulation_conductor_assignment_required";
        // The source-change check comes before the hold and stopped checks, so a stale job reports
        // that change rather than a hold.
        var context = lookup(work.State.EngineerJobId);
        if (!Current(work.State, context))
            return "simulation_conductor_source_changed";
        if (work.State.HoldText != null)
            return "simulation_conductor_hold_active";
        if (context is not { Stopped: true, EngineerAssigned: true, EngineerTerminal: false })
            return "simulation_conductor_stopped_job_required";
        // Returning here gives a specific passenger reason before the generic action_unavailable
        // check below; the offer rule in AddFreightActions likewise withholds
        // begin-conductor-switching until the passenger is secured for the current service stop.
        if (action == "begin-conductor-switching" &&
            work.State.Stage == "ready" &&
            work.State.BriefingReviewed &&
            work.State.ConsistConfirmed &&
            work.State.Passenger is { } passenger &&
            PassengerServiceStop(context) is { } passengerStop &&
            PassengerFreightPending(work.State, passengerStop) &&
            passenger.SecuredForSwitchingLegIndex != passengerStop)
        {
            return "simulation_passenger_switching_clearance_required";
        }
        return Actions(work).Contains(action)
            ? null
            : "simulation_conductor_action_unavailable";
    }

    private NativePhysicalConductorResult CommitFreight(
        Work work,
        OrganizationConductorJobState next)
    {
        // Refusal leaves work.State untouched, so a rejected step has no partial effect.
        if (!FreightFits(next))
            return Refused("simulation_operations_capacity");
        work.State = next;
        return new(true, null);
    }

    /// <summary>
    /// Current events, plus the facts each area may still add, plus a reserve of 5 must fit in 128;
    /// for example 100 events and 18 pending freight facts give 123 and fit, while 110 and 18 give
    /// 133 and are refused.
    /// </summary>
    private bool FreightFits(OrganizationConductorJobState next) =>
        next.Events.Length + RemainingFreightFacts(next) + RemainingPassengerFacts(next) +
            RemainingTicketValidations(next) + RemainingServiceSecureFacts(next) +
            5 <=
        128;

    private void AddFreightActions(
        Work work,
        NativePhysicalConductorContext? context,
        ImmutableArray<string>.Builder actions)
    {
        // Nothing is offered while retired, on hold, or when the engineer side is unassigned or
        // already terminal.
        if (retired || context is not { EngineerAssigned: true, EngineerTerminal: false } ||
            work.State.HoldText != null)
            return;
        var freight = work.State.Freight;
        // With no active leg, switching has not begun, so only saving orders or starting switching
        // can be offered.
        if (freight?.ActiveLegIndex is not { } active)
        {
            // Orders stay editable only until ground work is enabled or any order has completed a
            // move.
            if (work.State.GroundWork == null &&
                (freight == null ||
                    freight.Orders.All(progress => progress.CompletedMoveSequence == null)))
            {
                actions.Add("save-conductor-orders");
            }
            // Switching may start either at the origin with origin orders pending, or after an
            // acknowledged arrival at a leg that still has pending orders.
            if (work.State.Stage == "ready" &&
                work.State.BriefingReviewed &&
                work.State.ConsistConfirmed &&
                context.Stopped &&
                ((context.AtOrigin && OriginPending(work.State)) ||
                    (context.EngineerStage ==
                            "arrived" &&
                        context.ArrivalAcknowledged &&
                        StopPending(work.State, context.LegIndex))) &&
                (work.State.Passenger == null ||
                    work.State.Passenger.SecuredForSwitchingLegIndex ==
                        PassengerServiceStop(context)))
            {
                actions.Add("begin-conductor-switching");
            }
            return;
        }
        // Once switching is under way, every further step needs a reviewed briefing and a stopped
        // train.
        if (!work.State.BriefingReviewed || !context.Stopped)
            return;
        // True while the active leg still has at least one order without a completed move.
        var current = freight.Orders.Any(progress =>
            progress.Order.LegIndex == freight.ActiveLegIndex && progress.CompletedMoveSequence == null);
        if (!freight.Returning)
        {
            if (current)
            {
                // With ground work enabled, moves go through the ground-order steps, so the direct
                // execute action is withheld.
                if (work.State.GroundWork == null)
                {
                    actions.Add(
                        "execute-conductor-order");
                }
                // NextIncomplete looks across all legs in list order, so the cut approach is
                // offered only when the first unfinished order overall is a pickup.
                if (NextIncomplete(freight) is { } next && next.Action ==
                        "pickup-cars")
                {
                    actions.Add(
                        "approach-conductor-cut");
                }
            }
            else if (GroundDepartureRefusal(work.State) == null &&
                !CoachRejoinRequired(work.State))
            {
                actions.Add(
                    "return-conductor-stop");
            }
        }
        else if (!current && work.State is
                {
                    Stage: "ready",
                    ConsistConfirmed: true
                } &&
            !CoachRejoinRequired(work.State))
        {
            actions.Add("finish-conductor-switching");
        }
    }

    /// <summary>
    /// Lists the legs that stop at their destination, using leg indexes as stop keys; blocks
    /// without a name function get "Unnamed block".
    /// </summary>
    private ImmutableArray<SimulationConductorStop> Stops(Work work)
    {
        var context = lookup(work.State.EngineerJobId);
        var plan = context?.Plan;
        if (plan == null)
            return [];
        var name = context!.BlockName ?? (_ => "Unnamed block");
        var stops = plan.Legs
            .Where(static leg => leg.StopAtDestination)
            .Select(leg => new SimulationConductorStop(
                leg.Index,
                leg.DestinationBlockId,
                name(leg.DestinationBlockId)))
            .ToImmutableArray();
        // A synthetic stop with index -1 for the start block is put first when the train is at its
        // origin, when passenger or station cargo work exists, or when any freight order targets
        // leg -1.
        if ((context.AtOrigin ||
                work.State.Passenger != null ||
                work.State.StationCargo != null ||
                work.State.Freight?.Orders.Any(progress =>
                    progress.Order.LegIndex ==
                        -1) ==
                    true))
        {
            return stops.Insert(0, new(
                -1,
                plan.StartBlockId,
                $"Before departure: {name(plan.StartBlockId)}"));
        }
        return stops;
    }
    /// <summary>
    /// Null when the job has no freight state, so observers can tell "no freight" from "freight
    /// with no orders".
    /// </summary>
    private static SimulationConductorFreightWork? FreightObservation(Work work) =>
        work.State.Freight is { } freight
            ? new(freight.Orders, freight.ActiveLegIndex) { Returning = freight.Returning }
            : null;

    /// <summary>
    /// Leg index -1 marks work done before departure, matching the synthetic stop built in Stops.
    /// </summary>
    private static bool OriginPending(OrganizationConductorJobState state) =>
        state.Freight?.Orders.Any(progress =>
            progress.Order.LegIndex ==
                -1 &&
            progress.CompletedMoveSequence == null) ==
        true;

    private static bool StopPending(OrganizationConductorJobState state, int legIndex) =>
        state.Freight?.Orders.Any(progress =>
            progress.Order.LegIndex == legIndex && progress.CompletedMoveSequence == null) ==
        true;

    /// <summary>
    /// Takes orders in list order across all legs, so an unfinished order on an earlier entry hides
    /// those after it.
    /// </summary>
    private static SimulationConductorFreightOrder? NextIncomplete(
        OrganizationConductorFreightState? freight) =>
        freight?.Orders.FirstOrDefault(progress => progress.CompletedMoveSequence == null)?.Order;

    /// <summary>
    /// Closeout is blocked while a leg is active or any order has no completed move; jobs without
    /// freight never block.
    /// </summary>
    private static bool FreightBlockingCloseout(Work work) =>
        work.State.Freight is { } freight &&
            (freight.ActiveLegIndex != null ||
                freight.Orders.Any(progress => progress.CompletedMoveSequence == null));

    /// <summary>
    /// Terminal jobs need no further room, so they count 0.
    /// </summary>
    private static int RemainingFreightFacts(OrganizationConductorJobState state)
    {
        if (Terminal(state.Stage) ||
            state.Freight is not { } freight ||
            freight.Orders.Where(static progress => progress.CompletedMoveSequence == null)
                .ToArray() is not { } pendingOrders)
        {
            return 0;
        }
        // Each pending order counts once, and each affected leg, including the active one,
        // reserves 5 more; pending orders on legs 2, 2 and 4 with active leg 1 give 3 + 3 × 5 =
        // 18.
        var affectedLegs = pendingOrders.Select(static progress => progress.Order.LegIndex).ToHashSet();
        if (freight.ActiveLegIndex is { } active)
            affectedLegs.Add(active);
        return pendingOrders.Length +
            affectedLegs.Count * 5;
    }

    /// <summary>
    /// Accepts offsets from 0 to 1e6 mm inclusive; NaN and infinities fail the finite check before
    /// the range test.
    /// </summary>
    private static bool ValidAnchor(OrganizationSimulationTrainEngine.ConductorStopAnchor anchor) =>
        anchor.EdgeId != Guid.Empty &&
        anchor.BlockId != Guid.Empty &&
        double.IsFinite(anchor.OffsetMm) &&
        anchor.OffsetMm is >= 0d and <= 1e6;

    /// <summary>
    /// A receipt matches only if action, cut and edge are equal, offsets differ by at most 1e-6 mm,
    /// and the car IDs are non-empty and in the same order.
    /// </summary>
    private static bool OrderMatches(
        SimulationConductorFreightOrder order,
        SimulationFreightMove receipt) =>
        order.Action == receipt.Action &&
        order.CutId == receipt.CutId &&
        order.EdgeId == receipt.EdgeId &&
        double.IsFinite(order.OffsetMm) &&
        Math.Abs(order.OffsetMm - receipt.OffsetMm) <=
            1e-6 &&
        !order.CarIds.IsDefaultOrEmpty &&
        order.CarIds.SequenceEqual(receipt.CarIds);

    /// <summary>
    /// SingleOrDefault throws if two conductor jobs point at the same engineer job, so callers get
    /// null only when none does.
    /// </summary>
    private Work? FindEngineer(Guid engineerJobId) => jobs.Values.SingleOrDefault(row =>
        row.State.EngineerJobId == engineerJobId);

    private static bool FreightKind(string kind) => kind is
        "orders-saved" or
        "switching-begun" or
        "order-executed" or
        "return-started" or
        "switching-finished";

    /// <summary>
    /// Ground work stays pending while any order has a stage other than "accepted".
    /// </summary>
    private static bool GroundPending(OrganizationConductorJobState state) =>
        state.GroundWork is { } work && work.Orders.Any(order => order.Stage != "accepted");

    /// <summary>
    /// The first order in list order that is in progress; orders in any other stage are skipped.
    /// </summary>
    private static SimulationGroundOrderProgress? ActiveGround(OrganizationGroundWorkState state) =>
        state.Orders.FirstOrDefault(order => order.Stage is
            "protected" or "prepared" or
            "performed" or "clear");

    /// <summary>
    /// Active protection is reported before unaccepted results, so a job with both gives the
    /// protection reason.
    /// </summary>
    private static string? GroundDepartureRefusal(OrganizationConductorJobState state)
    {
        if (state.GroundWork is not { } ground)
            return null;
        if (ground.Protection != null)
            return "simulation_ground_protection_active";
        return ground.Orders.Any(order => order.Stage is
                "performed" or "clear")
            ? "simulation_ground_acceptance_required"
            : null;
    }

    /// <summary>
    /// Enabling needs freight orders with none completed yet; unlike GroundTrainAuthority it does
    /// not require the engineer side to be non-terminal.
    /// </summary>
    private bool CanEnableGround(Work work) =>
        !retired &&
        work.AssignedOperatorId != null &&
        !Terminal(work.State.Stage) &&
        work.State.GroundWork == null &&
        work.State.Freight is { Orders.IsEmpty: false } freight &&
        freight.Orders.All(order => order.CompletedMoveSequence == null) &&
        lookup(work.State.EngineerJobId) is { EngineerAssigned: true } context &&
        Current(work.State, context);

    private bool GroundTrainAuthority(Work work) =>
        !retired && work.AssignedOperatorId != null &&
        !Terminal(work.State.Stage) &&
        lookup(work.State.EngineerJobId) is { EngineerAssigned: true, EngineerTerminal: false } context &&
        Current(work.State, context);

    /// <summary>
    /// Offers are built in layers: acceptance by the conductor, then claim or release, then order
    /// steps for the holder; all pass through ProjectGroundActions at the end.
    /// </summary>
    private ImmutableArray<string> GroundActions(Work work)
    {
        if (retired || Terminal(work.State.Stage) || work.State.GroundWork is not { } state)
            return [];
        var actions = ImmutableArray.CreateBuilder<string>();
        var activeOrder = ActiveGround(state);
        // Acceptance is offered whoever holds the ground work; the projection probes it as the
        // conductor's assigned operator.
        if (activeOrder?.Stage == "clear" && GroundTrainAuthority(work))
            actions.Add("accept-ground-order");
        // Unclaimed work offers only a claim, while orders remain unaccepted, besides any
        // acceptance already added.
        if (!groundAssignments.TryGetValue(state.GroundJobId, out var holder))
        {
            if (GroundPending(work.State))
                actions.Add("claim-ground-work");
            return ProjectGroundActions(work, actions.ToImmutable());
        }
        actions.Add("release-ground-work");
        if (activeOrder != null)
        {
            // A holder who does not own the current protection may only release, so order steps
            // stay with the protection owner.
            if (state.Protection?.OwnerOperatorId != holder)
                return ProjectGroundActions(work, actions.ToImmutable());
            var engineerContext = lookup(work.State.EngineerJobId);
            // Cancelling and clearing need a stopped train; preparing and executing need train
            // authority instead.
            if (engineerContext is { Stopped: true })
            {
                if (activeOrder.Stage is "protected" or
                        "prepared")
                {
                    actions.Add("cancel-ground-order");
                }
                if (activeOrder.Stage == "performed")
                    actions.Add("clear-ground-order");
            }
            if (GroundTrainAuthority(work))
            {
                if (activeOrder.Stage == "protected")
                    actions.Add("prepare-ground-order");
                if (activeOrder.Stage == "prepared")
                    actions.Add("execute-ground-order");
            }
        }
        else if (GroundTrainAuthority(work))
        {
            // Protection is offered only when the first unfinished freight order lies on the
            // active leg and is the first ground order not yet accepted, so both lists advance
            // together.
            if (work.State.Freight is { ActiveLegIndex: { } active } freight)
            {
                var next = freight.Orders.FirstOrDefault(order => order.CompletedMoveSequence == null);
                var openAcceptedOrder = state.Orders.FirstOrDefault(order => order.Stage != "accepted");
                if (!freight.Returning && next?.Order.LegIndex == active &&
                    openAcceptedOrder?.OrderId == next.Order.OrderId)
                {
                    actions.Add("protect-ground-order");
                }
            }
        }
        return ProjectGroundActions(work, actions.ToImmutable());
    }

    /// <summary>
    /// Only called with ground work present, which the null-forgiving access relies on.
    /// </summary>
    private ImmutableArray<string> ProjectGroundActions(
        Work work,
        ImmutableArray<string> actions)
    {
        var ground = work.State.GroundWork!;
        return actions.Where(action =>
        {
            // These four pass without a procedure probe.
            if (action is "claim-ground-work" or
                "release-ground-work" or
                "clear-ground-order" or
                "cancel-ground-order")
            {
                return true;
            }
            // Each remaining action is probed for the principal who would send it; with no holder,
            // or an empty one, it is dropped.
            Guid? holder = action == "accept-ground-order"
                ? work.AssignedOperatorId
                : groundAssignments.GetValueOrDefault(ground.GroundJobId);
            if (holder is not { } actor || actor == Guid.Empty)
                return false;
            var probe = new SimulationOperationsCommand(
                sessionId,
                1,
                action,
                work.State.EngineerJobId,
                ConductorJobId: work.State.ConductorJobId)
            {
                GroundJobId = ground.GroundJobId,
                GroundAssignmentGeneration = ground.AssignmentGeneration,
                GroundOrderId = ground.Orders.FirstOrDefault(row => row.Stage != "accepted")?.OrderId
            };
            return GroundProcedureRefusal(work, probe, holder.Value) == null;
        }).ToImmutableArray();
    }

    /// <summary>
    /// The claimable flag is set only when nobody holds the work and orders remain unaccepted.
    /// </summary>
    private SimulationGroundWork? CaptureGround(Work work)
    {
        if (work.State.GroundWork is not { } ground)
            return null;
        var held = groundAssignments.TryGetValue(ground.GroundJobId, out var holder);
        return new(
            ground.GroundJobId,
            ground.Role,
            ground.SourceOrdersSha256,
            held ? holder : null,
            ground.AssignmentGeneration,
            !held && GroundPending(work.State),
            ActiveGround(ground)?.OrderId,
            ground.Orders,
            ground.Protection,
            ground.Events,
            GroundActions(work),
            GroundDepartureRefusal(work.State));
    }

    internal string? GroundAdmission(SimulationOperationsCommand command, Guid actor)
    {
        // Malformed, foreign-session or anonymous commands share one generic refusal.
        if (retired || command.SessionId != sessionId || actor == Guid.Empty ||
            !SimulationGroundProtocol.ValidCommand(command))
        {
            return "simulation_operations_command_invalid";
        }
        if (!jobs.TryGetValue(command.ConductorJobId!.Value, out var work) ||
            work.State.EngineerJobId != command.JobId)
        {
            return "simulation_conductor_job_unknown";
        }
        // Enabling is the only path before ground state exists, and its GroundJobId must be unused
        // across every conductor job.
        if (command.Action == "enable-ground-work")
        {
            if (work.AssignedOperatorId != actor)
                return "simulation_conductor_assignment_required";
            if (!CanEnableGround(work))
                return "simulation_ground_enable_unavailable";
            if (jobs.Values.Any(row => row.State.GroundWork?.GroundJobId == command.GroundJobId))
                return "simulation_ground_job_exists";
            return GroundProcedureRefusal(work, command, actor);
        }
        // A generation mismatch rejects commands issued before the latest change of assignment.
        if (work.State.GroundWork is not { } state || state.GroundJobId != command.GroundJobId)
            return "simulation_ground_job_unknown";
        if (command.GroundAssignmentGeneration != state.AssignmentGeneration)
            return "simulation_ground_assignment_changed";
        // Accept belongs to the conductor's operator, claim to anyone, and every other action to
        // the current holder.
        if (command.Action == "accept-ground-order"
            ? work.AssignedOperatorId != actor
            : command.Action != "claim-ground-work" &&
                (!groundAssignments.TryGetValue(state.GroundJobId, out var assignmentHolder) ||
                    assignmentHolder != actor))
        {
            return "simulation_ground_assignment_required";
        }
        if (!GroundActions(work).Contains(command.Action))
            return "simulation_ground_action_unavailable";
        // Order steps must name the first non-accepted order, which keeps them in list order.
        if (command.Action != "claim-ground-work" &&
            command.Action != "release-ground-work" &&
            state.Orders.FirstOrDefault(order => order.Stage != "accepted")?.OrderId !=
                command.GroundOrderId)
        {
            return "simulation_ground_order_required";
        }
        // Claims are refused as capacity once the generation is within one of long.MaxValue.
        if (command.Action == "claim-ground-work" &&
            state.AssignmentGeneration >= long.MaxValue - 1)
        {
            return "simulation_operations_capacity";
        }
        // Release, clear and cancel skip the procedure rules here, matching how
        // ProjectGroundActions offers them.
        return command.Action is
            "release-ground-work" or
            "clear-ground-order" or
            "cancel-ground-order"
                ? null
                : GroundProcedureRefusal(work, command, actor);
    }

    /// <summary>
    /// Asks the ground procedure rules, when the owner has installed them, whether this ground
    /// step may go ahead now; null means it may. The facts are those of the conductor job and its
    /// engineer's context, with the actor as a human principal.
    /// </summary>
    private string? GroundProcedureRefusal(Work work, SimulationOperationsCommand command, Guid actor)
    {
        // A missing engineer context is reported as a source change, as in PrepareFreight.
        var context = lookup(work.State.EngineerJobId);
        if (context is null)
            return "simulation_conductor_source_changed";
        // The role falls back from the command to the stored ground work and then to an empty
        // string; an empty current block becomes null and a "held" stage sets the held fact.
        var facts = new NativeGroundWorkFacts(
            command.GroundJobId!.Value,
            work.State.TrainId,
            command.GroundRole ?? work.State.GroundWork?.Role ?? "",
            command.Action,
            command.GroundOrderId,
            context.Stopped,
            context.EngineerAssigned,
            work.AssignedOperatorId is not null,
            work.State.Stage == "held",
            work.State.BriefingReviewed,
            context.CurrentBlockId == Guid.Empty ? null : context.CurrentBlockId,
            actor,
            "Human");
        // With no procedure installed this yields null, so the step may go ahead.
        return GroundProcedure?.Invoke(facts);
    }
}
