/*
 * Checks the yardmaster side of physical operations snapshots by projecting them into a simulation
 * session shape, so the simulation yardmaster validators can run unchanged. IsValid checks the
 * snapshot on its own. MatchesAcknowledgement checks that a command's effect appears in a new
 * state. Retains checks that yardmaster jobs survive from one operations snapshot to the next. In
 * each check, a yardmaster job must stay tied to its engineer job through the same job id and
 * train id, and must copy that job's assigned operator and assignment generation.
 */
namespace RenvaTor.Presentation.Accounts;

using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

public static class PhysicalYardmasterValidation
{
    /// <summary>
    /// The projection has an empty train list and an empty placement list, and its mode is fixed to
    /// "physical". A missing operating session becomes Guid.Empty, and a missing profile becomes
    /// "Arcade".
    /// </summary>
    public static SimulationSessionSnapshot SessionProjection(
        PhysicalOperationsSnapshot value) =>
        new(
            value.OperatingSessionId ?? System.Guid.Empty,
            value.Control.OrganizationId,
            value.Control.MountId,
            value.Control.LayoutId,
            value.Control.DefinitionRevision,
            "physical",
            value.Status,
            value.Revision,
            value.CompletedTick,
            ImmutableArray<SimulationTrainObservation>.Empty,
            ImmutableArray<SimulationPlacementEdge>.Empty,
            value.SavedRevision)
        { Profile = value.Profile ?? "Arcade", Operations = value.Operations };

    public static bool IsValid(PhysicalOperationsSnapshot value)
    {
        var operations = value.Operations;
        // No operations, or an empty yardmaster list, is accepted without further checks. A
        // default (uninitialised) yardmaster array is rejected.
        if (operations is null)
        {
            return true;
        }
        if (operations.YardmasterJobs.IsDefault)
        {
            return false;
        }
        if (operations.YardmasterJobs.IsEmpty)
        {
            return true;
        }
        if (operations.YardmasterJobs.Any(job => job is null) ||
            operations.Jobs.IsDefault ||
            operations.Jobs.Any(row => row is null) ||
            !SimulationYardmasterValidation.IsValid(
                operations,
                SessionProjection(value)))
        {
            return false;
        }

        foreach (var job in operations.YardmasterJobs)
        {
            var engineer = operations.Jobs.FirstOrDefault(row =>
                row.JobId == job.EngineerJobId &&
                row.TrainId == job.TrainId);
            if (engineer is null ||
                job.EngineerAssignedOperatorId !=
                    engineer.AssignedOperatorId ||
                job.EngineerAssignmentGeneration !=
                    engineer.AssignmentGeneration)
            {
                return false;
            }
            // Outside an active session, no yardmaster job may hold an operator, offer actions or
            // show an accepted handoff.
            if (value.Status != "active" &&
                (job.AssignedOperatorId.HasValue ||
                 !job.AllowedActions.IsEmpty ||
                 job.HandoffAccepted))
            {
                return false;
            }
        }
        return true;
    }

    public static bool MatchesAcknowledgement(
        PhysicalOperationsSnapshot state,
        SimulationOperationsCommand command,
        System.Guid? operatorId,
        SimulationYardmasterJobObservation? previous = null)
    {
        if (command is null || state is null || state.Status != "active" ||
            state.Operations is not { } operations ||
            operations.YardmasterJobs.IsDefaultOrEmpty ||
            operations.Jobs.IsDefault ||
            operations.Jobs.Any(row => row is null) ||
            command.YardmasterJobId is not { } jobId ||
            jobId == System.Guid.Empty)
        {
            return false;
        }

        var job = operations.YardmasterJobs.FirstOrDefault(row =>
            row is not null &&
            row.YardmasterJobId == jobId &&
            row.EngineerJobId == command.JobId);
        // An explicit operator of Guid.Empty is rejected here. When no operator is given, the last
        // event's operator is used, and that value must also be non-empty.
        if (job is null ||
            job.Events.IsDefaultOrEmpty ||
            job.Events[^1] is null ||
            (operatorId.HasValue && operatorId == System.Guid.Empty))
        {
            return false;
        }
        var resolved = operatorId ?? job.Events[^1].OperatorId;
        if (resolved == System.Guid.Empty ||
            !SimulationYardmasterValidation.MatchesAcknowledgement(
                SessionProjection(state),
                command,
                resolved,
                previous))
        {
            return false;
        }
        var engineer = operations.Jobs.FirstOrDefault(row =>
            row is not null &&
            row.JobId == job.EngineerJobId &&
            row.TrainId == job.TrainId);
        // The engineer link must still mirror its job. Only the engineer job's assigned operator
        // may accept a yardmaster handoff.
        return engineer is not null &&
            job.EngineerAssignedOperatorId ==
                engineer.AssignedOperatorId &&
            job.EngineerAssignmentGeneration ==
                engineer.AssignmentGeneration &&
            (command.Action != "accept-yardmaster-handoff" ||
             resolved == engineer.AssignedOperatorId);
    }

    /// <summary>
    /// Every earlier yardmaster job must reappear with the same ids and train. Its event list may
    /// only grow, and the existing events must stay unchanged. Its plan may change only through a
    /// plan-yardmaster command for that job whose plan equals the new one.
    /// </summary>
    public static bool Retains(
        SimulationOperationsSnapshot before,
        SimulationOperationsSnapshot after,
        SimulationOperationsCommand? command = null)
    {
        if (before.YardmasterJobs.IsDefaultOrEmpty)
        {
            return true;
        }
        if (after.YardmasterJobs.IsDefault)
        {
            return false;
        }
        return before.YardmasterJobs.All(old =>
            old is not null &&
            after.YardmasterJobs.Any(row =>
            {
                if (row is null ||
                    row.YardmasterJobId != old.YardmasterJobId ||
                    row.EngineerJobId != old.EngineerJobId ||
                    row.TrainId != old.TrainId ||
                    (!SimulationYardmasterValidation.SamePlan(old.Plan, row.Plan) &&
                     (command is null ||
                      command.Action != "plan-yardmaster" ||
                      command.YardmasterJobId != old.YardmasterJobId ||
                      command.JobId != old.EngineerJobId ||
                      !SimulationYardmasterValidation.SamePlan(
                          command.YardmasterPlan,
                          row.Plan))) ||
                    row.Events.Length < old.Events.Length)
                {
                    return false;
                }
                return row.Events
                    .Take(old.Events.Length)
                    .Zip(old.Events)
                    .All(pair => SameEvent(pair.First, pair.Second));
            }));
    }

    /// <summary>
    /// Plans are cleared from both copies before the == comparison, and are then compared through
    /// SamePlan instead.
    /// </summary>
    private static bool SameEvent(
        SimulationYardmasterEvent left,
        SimulationYardmasterEvent right) =>
        left with { Plan = null } == right with { Plan = null } &&
        SimulationYardmasterValidation.SamePlan(left.Plan, right.Plan);
}
