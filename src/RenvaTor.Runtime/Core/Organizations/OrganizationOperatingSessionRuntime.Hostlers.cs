/*
 * Manages hostler jobs: working out which actions a job offers from its stage and the train's
 * captured condition, then checking and applying hostler commands. A command passes identity,
 * assignment-generation, offered-action and duty checks, builds the next immutable job state with
 * one appended event, and proves that state fits capacity before anything is changed. Only after
 * that do train ownership, the job's assignment, role tenure and the session revision change, so a
 * refused command leaves the job as it was. Helpers also cover throttle gating, bulk release,
 * manual switch-report authority and the checks on passenger and freight plans.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationOperatingSessionRuntime
{
    // A hostler stage owns its service action until that fact is durable.
    private ImmutableArray<string> HostlerActions(HostlerWork work)
    {
        // A retired session or a handed-off job offers nothing, not even release, so handed-off is
        // terminal.
        if (retired || work.State.Stage == "handed-off")
        {
            return ImmutableArray<string>.Empty;
        }
        var actions = ImmutableArray.CreateBuilder<string>();
        // Release is added before the paused and train-condition checks, so an assigned job can
        // still be released while paused, moving or refused.
        if (work.Assigned)
        {
            actions.Add("release-hostler");
        }
        // While paused, release is the only action that can be offered.
        if (paused)
        {
            return actions.ToImmutable();
        }
        // The engine reads: stopped, wholly at the service span, wholly at the ready span, and any
        // movement refusal.
        var (stopped, atService, atReady, refusal) = trains.CaptureHostlerCondition(work.State);
        // Being stopped is treated as ownership, so claiming and every stage advance need a
        // stopped train.
        var condition = (Owned: stopped, Fault: refusal, Attached: atService, Ready: atReady);
        if (!condition.Owned)
        {
            return actions.ToImmutable();
        }
        // An unassigned job offers only claim, and returns before any stage action.
        if (!work.Assigned)
        {
            actions.Add("claim-hostler");
            return actions.ToImmutable();
        }
        // A movement refusal blocks stage advances but leaves release available.
        if (condition.Fault is not null)
        {
            return actions.ToImmutable();
        }
        if (work.State.Stage == "inbound" && condition.Attached)
        {
            actions.Add("begin-hostler-service");
        }
        if (work.State.Stage == "servicing" && condition.Attached)
        {
            // During servicing, record is offered while any service lacks evidence, and end only
            // once none does, so the two are never offered together.
            actions.Add(
                OrganizationOperatingSessionStateReader.HostlerServices(work.State).Any(service => service.Evidence is null)
                    ? "record-hostler-service"
                    : "end-hostler-service"
            );
        }
        if (work.State.Stage == "staging" && condition.Ready)
        {
            actions.Add("ready-hostler");
        }
        if (work.State.Stage == "ready" && condition.Ready)
        {
            actions.Add("handoff-hostler");
        }
        return actions.ToImmutable();
    }

    /// <summary>
    /// Returns null on success or a refusal code; the checks run from cheapest to most specific,
    /// and all of them run before any state changes.
    /// </summary>
    private string? HostlerCommand(SimulationOperationsCommand command)
    {
        if (!SimulationHostlerProtocol.ValidCommand(command))
        {
            return "simulation_operations_command_invalid";
        }
        if (command.Action == "create-hostler")
        {
            return CreateHostler(command);
        }
        if (!hostlerJobs.TryGetValue(command.JobId, out var work))
        {
            return "simulation_hostler_job_unknown";
        }
        // A stale generation rejects every command issued under an earlier claim, including a
        // repeated claim.
        if (command.HostlerAssignmentGeneration != work.State.AssignmentGeneration)
        {
            return "simulation_hostler_assignment_changed";
        }
        if (work.State.Stage == "handed-off")
        {
            return "simulation_hostler_handed_off";
        }
        // This check runs before the offered-action test so that an unassigned caller gets the
        // specific assignment code rather than action_unavailable.
        if (command.Action != "claim-hostler" && !work.Assigned)
        {
            return "simulation_hostler_assignment_required";
        }
        if (!HostlerActions(work).Contains(command.Action))
        {
            return "simulation_hostler_action_unavailable";
        }
        RoleClaimCandidate? claim = null;
        var assigned = work.Assigned;
        if (command.Action == "claim-hostler")
        {
            // The incremented generation must stay below long.MaxValue; for example, generation
            // MaxValue-2 passes and becomes MaxValue-1, while MaxValue-1 is refused.
            if (work.State.AssignmentGeneration >= long.MaxValue - 1)
            {
                return "simulation_operations_capacity";
            }
            // The claim is only prepared here; it is committed at the end, after the capacity
            // check has passed.
            if (PrepareRoleClaim(
                operatorId,
                NativeCrewDutyPrincipalKind.Human,
                "Hostler",
                work.State.HostlerJobId,
                work.State.TrainId,
                work.State.AssignmentGeneration + 1,
                dutyEra,
                out claim
            ) is { } refusal)
            {
                return refusal;
            }
        }
        else if (command.Action != "release-hostler"
            && ObserveRoleDuty(
                operatorId,
                NativeCrewDutyPrincipalKind.Human,
                "Hostler",
                work.State.HostlerJobId,
                work.State.TrainId,
                dutyEra
            ) is { } dutyRefusal)
        {
            return dutyRefusal;
        }
        var next = work.State;
        if (command.Action == "claim-hostler")
        {
            if (next.AssignmentGeneration >= long.MaxValue - 1)
            {
                return "simulation_operations_capacity";
            }
            next = next with
            {
                AssignmentGeneration = next.AssignmentGeneration + 1,
                LastAssignedOperatorId = operatorId,
            };
            assigned = true;
        }
        else if (command.Action == "record-hostler-service")
        {
            // The car must be in the equipment captured at creation and the service must be in the
            // plan, and each car and service pair can be recorded once; the record changes no
            // stage and lives only in the appended event.
            if (!next.Equipment.Any(car => car.RollingStockId == command.HostlerRollingStockId)
                || !next.Plan.RequiredServices.Contains(command.HostlerService))
            {
                return "simulation_hostler_service_unknown";
            }
            if (next.Events.Any(entry =>
                entry.Kind == "record-hostler-service"
                && entry.RollingStockId == command.HostlerRollingStockId
                && entry.Service == command.HostlerService))
            {
                return "simulation_hostler_service_recorded";
            }
        }
        else if (command.Action == "release-hostler")
        {
            // Release keeps the stage, so a later claim resumes the job at the same point.
            assigned = false;
        }
        else
        {
            // Only begin, end, ready and handoff reach this branch because they were the only
            // actions left in the offered list, so the default arm means handoff.
            next = next with
            {
                Stage = command.Action switch
                {
                    "begin-hostler-service" => "servicing",
                    "end-hostler-service" => "staging",
                    "ready-hostler" => "ready",
                    _ => "handed-off",
                },
            };
            if (next.Stage == "handed-off")
            {
                assigned = false;
            }
        }
        // The event stores next's generation, so a claim event carries the new generation. Worked
        // budget: 10 events plus 3 facts for staging plus 2 for a non-release action gives 15,
        // which is within the 4096 limit.
        next = HostlerEvent(next, command);
        // Leave room for the facts the remaining hostler stages still need,
        // and prove the whole proposed state fits before committing it.
        if (next.Events.Length + HostlerRemainingFacts(next)
                + (command.Action == "release-hostler" ? 0 : 2) > 4096
            || !Capacity(CaptureState() with
            {
                Revision = revision + 1,
                HostlerJobs = [.. HostlerState().Select(row => row.HostlerJobId == next.HostlerJobId ? next : row)],
                CrewDuty = RoleDuty(claim),
            }))
        {
            return "simulation_operations_capacity";
        }
        // Release stops the train before ownership is reapplied without an assignment.
        if (command.Action == "release-hostler")
        {
            trains.Stop(next.TrainId);
        }
        trains.ApplyHostlerOwnership(next, assigned, paused);
        // The job state is written only after every refusal path has been passed.
        work.State = next;
        work.Assigned = assigned;
        if (command.Action == "claim-hostler")
        {
            CommitRoleClaim(claim!);
        }
        else if (command.Action == "release-hostler"
            || command.Action == "handoff-hostler")
        {
            // Tenure ends on release and on handoff, the two actions that leave the job
            // unassigned.
            EndRoleTenure(operatorId, work.State.HostlerJobId);
        }
        // The revision advances only when a command succeeds, matching the revision+1 used in the
        // capacity proof.
        revision++;
        return null;
    }

    /// <summary>
    /// Job ids must be unique across hostler and engineer jobs, the train must not be owned or
    /// automatic, and at most 128 hostler jobs may exist.
    /// </summary>
    private string? CreateHostler(SimulationOperationsCommand command)
    {
        if (paused)
        {
            return "simulation_session_paused";
        }
        if (hostlerJobs.ContainsKey(command.JobId) || jobs.ContainsKey(command.JobId))
        {
            return "simulation_hostler_job_exists";
        }
        // Relies on the command carrying a train id here.
        var trainId = command.TrainId!.Value;
        if (OwnsTrain(trainId) || Automatic(trainId))
        {
            return "simulation_hostler_train_owned";
        }
        if (hostlerJobs.Count >= 128)
        {
            return "simulation_operations_capacity";
        }
        if (trains.PreflightHostler(trainId, command.HostlerPlan) is { } refusal)
        {
            return refusal;
        }
        // A new job starts inbound, unassigned, at generation 0, with the train's equipment
        // captured now, and its creation event takes sequence 1.
        var state = HostlerEvent(
            new OrganizationHostlerJobState(
                command.JobId,
                trainId,
                command.HostlerPlan!,
                "inbound",
                trains.CaptureEquipment(trainId),
                null,
                0,
                []),
            command
        );
        if (!Capacity(CaptureState() with
        {
            Revision = revision + 1,
            HostlerJobs = HostlerState().Add(state),
        }))
        {
            return "simulation_operations_capacity";
        }
        // The job is registered unassigned and not paused, since a paused session was refused
        // earlier.
        trains.ApplyHostlerOwnership(state, false, false);
        hostlerJobs.Add(state.HostlerJobId, new HostlerWork(state));
        revision++;
        return null;
    }

    /// <summary>
    /// The sequence number is the event count plus one, so sequences run 1, 2, 3 without gaps as
    /// long as events are only added here.
    /// </summary>
    private OrganizationHostlerJobState HostlerEvent(
        OrganizationHostlerJobState state,
        SimulationOperationsCommand command
    ) => state with
    {
        Events = state.Events.Add(new SimulationHostlerEvent(
            state.Events.Length + 1,
            scope.SessionId,
            tick,
            command.Action,
            operatorId,
            state.AssignmentGeneration,
            command.HostlerRollingStockId,
            command.HostlerService,
            command.Text
        )),
    };

    /// <summary>
    /// The caller's job id and generation must match the current assignment; steps 0 and 1 need
    /// only that, while a step above 1 also needs the duty check.
    /// </summary>
    private NativeSimulationTrainResult HostlerThrottle(
        HostlerWork work,
        int step,
        bool forward,
        Guid? jobId,
        long? generation
    )
    {
        if (paused || retired || !work.Assigned
            || work.State.HostlerJobId != jobId || work.State.AssignmentGeneration != generation)
        {
            return new(false, "simulation_hostler_assignment_required", trains.Capture());
        }
        if (step > 1 && ObserveRoleDuty(
            operatorId,
            NativeCrewDutyPrincipalKind.Human,
            "Hostler",
            work.State.HostlerJobId,
            work.State.TrainId,
            dutyEra
        ) is { } refusal)
        {
            return new(false, refusal, trains.Capture());
        }
        return trains.SetThrottle(work.State.TrainId, step, forward, jobId, generation);
    }

    /// <summary>
    /// Drops every active assignment, or only those on one train, by stopping the train,
    /// unassigning and ending tenure; the stage, events and revision stay as they are.
    /// </summary>
    private void ReleaseHostlers(Guid? trainId = null)
    {
        foreach (var work in hostlerJobs.Values.Where(work => work.State.Stage != "handed-off")
            .Where(work => trainId is null || work.State.TrainId == trainId))
        {
            trains.Stop(work.State.TrainId);
            work.Assigned = false;
            EndRoleTenure(operatorId, work.State.HostlerJobId);
            trains.ApplyHostlerOwnership(work.State, false, false);
        }
    }

    /// <summary>
    /// Counts the events still needed to finish the job. Example: inbound with 2 services lacking
    /// evidence gives 2+5=7, while the same job in servicing gives 2+4=6.
    /// </summary>
    internal static int HostlerRemainingFacts(OrganizationHostlerJobState state)
        => state.Stage switch
        {
            "handed-off" => 0,
            "ready" => 2,
            "staging" => 3,
            _ => OrganizationOperatingSessionStateReader.HostlerServices(state).Count(service => service.Evidence is null)
                + (state.Stage == "inbound" ? 5 : 4),
        };

    /// <summary>
    /// Authority holds only when the named role's job is current and its generation matches the
    /// intent; on success the actor uses the operator id in D format.
    /// </summary>
    internal string? ManualReportAuthority(
        SimulationManualSwitchReportIntent intent,
        out ManualSwitchActor? actor
    )
    {
        actor = null;
        if (retired)
        {
            return "simulation_operations_retired";
        }
        // Brakeman and Switchman are matched through a non-terminal conductor job's ground work,
        // which must also appear in the ground assignment set.
        var current = intent.Role switch
        {
            "Engineer" => intent.JobId is { } id && jobs.TryGetValue(id, out var job)
                && job.Assigned && !Terminal(job.State.Stage)
                && job.State.AssignmentGeneration == intent.AssignmentGeneration,
            "Conductor" => intent.JobId is { } conductorId
                && conductorJobs.TryGetValue(conductorId, out var conductor)
                && conductor.Assigned && !ConductorTerminal(conductor.State.Stage)
                && conductor.State.AssignmentGeneration == intent.AssignmentGeneration,
            "Brakeman" or "Switchman" =>
                conductorJobs.Values.Any(job => !ConductorTerminal(job.State.Stage)
                    && job.State.GroundWork is { } ground
                    && ground.GroundJobId == intent.JobId
                    && ground.Role == intent.Role
                    && ground.AssignmentGeneration == intent.AssignmentGeneration
                    && groundAssignments.Contains(ground.GroundJobId)),
            _ => false,
        };
        if (!current)
        {
            return "simulation_manual_assignment_required";
        }
        actor = new(operatorId.ToString("D"), intent.Role, false);
        return null;
    }

    /// <summary>
    /// A stop has pending freight when it is the active leg, or when any order on that leg has no
    /// completed move.
    /// </summary>
    private static bool PassengerFreightPending(OrganizationConductorJobState state, int stop)
        => state.Freight is { } freight
            && (freight.ActiveLegIndex == stop
                || freight.Orders.Any(progress => progress.Order.LegIndex == stop
                    && progress.CompletedMoveSequence is null));

    /// <summary>
    /// Without passengers the check passes. Otherwise the protected cars must keep their relative
    /// order; for example, current [A, x, B] against proposed [B, A] fails.
    /// </summary>
    private static bool PassengerEquipmentRetained(OrganizationConductorJobState state, IEnumerable<Guid> proposed)
    {
        if (state.Passenger is not { } passenger)
        {
            return true;
        }
        var protectedIds = passenger.Capacity.Select(capacity => capacity.RollingStockId).ToHashSet();
        return state.Equipment.Where(car => protectedIds.Contains(car.RollingStockId))
            .Select(car => car.RollingStockId)
            .SequenceEqual(proposed.Where(protectedIds.Contains));
    }

    /// <summary>
    /// Freight may not touch legs at or before a cleared stop; for example, with stop 3 cleared an
    /// order on leg 2 is locked. The merged stops may not exceed 16.
    /// </summary>
    private static string? MixedFreightPlanRefusal(
        OrganizationConductorJobState state,
        SimulationConductorFreightPlan plan
    )
    {
        if (state.Passenger is null)
        {
            return null;
        }
        if (plan.Orders.Any(order => state.Passenger.ClearedStops.Any(stop => order.LegIndex <= stop)))
        {
            return "simulation_passenger_stop_history_locked";
        }
        // The proposed freight lists each order with no completed move and no active leg, so the
        // stop count reflects the whole new plan.
        var proposed = state with { Freight = new(
            [.. plan.Orders.Select(order => new SimulationConductorFreightProgress(order, null))],
            null,
            null,
            false) };
        if (PassengerStops(proposed).Length > 16)
        {
            return "simulation_passenger_stop_limit";
        }
        if (state.Events.Any(entry => entry.Kind is "passengers-boarded"
                or "passengers-alighted"
                or "platform-cleared"
                or "platform-secured-for-switching"
                or "station-passengers-accepted")
            // Once passenger work has happened, a new plan must keep every
            // stop already promised and may only add new ones.
            && PassengerStops(state).Except(PassengerStops(proposed)).Any())
        {
            return "simulation_passenger_stop_history_locked";
        }
        return null;
    }

    // The signaling view is coarser than the committed train graph. Persist
    // its authored span and require movement to remain inside one of them.
    private static ImmutableArray<SimulationPassengerTrackSpan> PassengerSpans(
        IEnumerable<NativeSimulationTrackSpan> spans
    ) => [.. spans.Select(span => new SimulationPassengerTrackSpan(span.EdgeId, span.FromMm, span.ToMm))];

    /// <summary>
    /// Both spans are taken in min/max order, so direction does not matter; each body span must fit
    /// inside one permitted span on the same edge, allowing 0.000001 mm of slack. Example: body 100
    /// to 200 fits allowed 250 to 50.
    /// </summary>
    private static bool PassengerBodyWithin(
        IEnumerable<SimulationPassengerTrackSpan> body,
        IEnumerable<NativeSimulationTrackSpan> permitted
    ) => body.All(span => permitted.Any(allowed =>
        span.EdgeId == allowed.EdgeId
        && Math.Min(span.FromMm, span.ToMm) >= Math.Min(allowed.FromMm, allowed.ToMm) - 0.000001
        && Math.Max(span.FromMm, span.ToMm) <= Math.Max(allowed.FromMm, allowed.ToMm) + 0.000001));

    /// <summary>
    /// Returns null unless the job is assigned and its train stopped. With an active freight leg,
    /// an empty footprint or a body outside it also gives null; otherwise the active leg index is
    /// the stop. With no active leg, the passenger stop lookup decides.
    /// </summary>
    private int? AttachedPassengerStop(Job job, OrganizationConductorJobState state)
    {
        if (!job.Assigned || !ConductorStopped(job.State.TrainId))
        {
            return null;
        }
        if (state.Freight is { ActiveLegIndex: { } stop } freight)
        {
            return freight.PassengerStopFootprint.IsEmpty
                || !PassengerBodyWithin(
                    PassengerSpans(trains.CapturePassengerBody(state.TrainId)),
                    freight.PassengerStopFootprint
                    )
                ? null
                : stop;
        }
        return PassengerCurrentStop(job);
    }
}
