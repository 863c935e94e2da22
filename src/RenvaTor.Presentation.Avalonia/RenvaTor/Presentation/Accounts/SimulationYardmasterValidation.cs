/*
 * Validates the yardmaster jobs in an operations snapshot and checks that an acknowledged
 * yardmaster command shows up in them. IsValid ties each yardmaster job to its parent engineer job
 * of the same train. It uses ValidEngineerStops and BuildMatchesStops to place a plan's build
 * blocks on that job's stops, and ValidEquipment for target and actual equipment.
 * MatchesAcknowledgement requires a valid command, an operating session and a snapshot that passes
 * IsValid. It then finds the job and optionally confirms one event was appended to a previous
 * observation, using SameEvent and SamePlan. Finally it checks the newest event and the job's
 * resulting state for the action.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

public static partial class SimulationYardmasterValidation
{
    public static bool SamePlan(SimulationYardmasterPlan? left, SimulationYardmasterPlan? right) =>
        SimulationYardmasterProtocol.SamePlan(left, right);

    /// <summary>
    /// A job may have at most 64 stops, each on a leg from 0 to LegCount - 1 with no leg used
    /// twice. Each name must be non-blank, at most 1,024 characters and free of control characters.
    /// </summary>
    public static bool ValidEngineerStops(SimulationEngineerJobObservation job)
    {
        if (job.Stops.IsDefault || job.Stops.Length > 64)
            return false;
        var legs = new HashSet<int>();
        foreach (var stop in job.Stops)
        {
            if (stop is null || stop.BlockId == Guid.Empty
                || stop.LegIndex < 0 || stop.LegIndex >= job.LegCount || !legs.Add(stop.LegIndex)
                || string.IsNullOrWhiteSpace(stop.Name) || stop.Name.Length > 1_024
                || stop.Name.Any(char.IsControl))
                return false;
        }
        return true;
    }

    /// <summary>
    /// An empty left list matches any initialized right list. For example, left empty and right
    /// with two stops gives true, while non-empty lists must be equal element by element.
    /// </summary>
    public static bool SameStops(SimulationEngineerJobObservation left, SimulationEngineerJobObservation right) =>
        !left.Stops.IsDefault && !right.Stops.IsDefault && (left.Stops.IsEmpty
            || left.Stops.SequenceEqual(right.Stops));

    /// <summary>
    /// A null build always passes. Otherwise every build block needs a stop on the same leg with
    /// the same block id, among valid, non-empty parent stops.
    /// </summary>
    private static bool BuildMatchesStops(SimulationYardmasterBuildPlan? build,
        SimulationEngineerJobObservation parent) =>
        build is null || ValidEngineerStops(parent) && !parent.Stops.IsEmpty
        && !build.Blocks.IsDefaultOrEmpty
        && build.Blocks.All(block => parent.Stops.Any(stop =>
            stop.LegIndex == block.LegIndex && stop.BlockId == block.BlockId));

    /// <summary>
    /// Up to 512 rows are allowed, each must pass the formation check, and no RollingStockId may
    /// repeat.
    /// </summary>
    private static bool ValidEquipment(
        System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> rows) =>
        !rows.IsDefault && rows.Length <= 512 && rows.All(SimulationFormationValidation.ValidEquipment)
        && rows.Select(row => row.RollingStockId).Distinct().Count() == rows.Length;

    /// <summary>
    /// The yardmaster rows of an operations snapshot: a bounded list of rows with unique ids that
    /// name an engineer job of the same train, a valid plan whose build sits on that job's stops,
    /// valid target and actual equipment, a consistent assignment, known actions, and events
    /// numbered 1, 2, 3 of known kinds whose ticks from this session do not pass its completed tick.
    /// </summary>
    public static bool IsValid(SimulationOperationsSnapshot operations, SimulationSessionSnapshot state)
    {
        // Null inputs, uninitialized arrays and more jobs than the protocol maximum are rejected
        // before the loop.
        if (operations is null || state is null || operations.Jobs.IsDefault || operations.YardmasterJobs.IsDefault ||
            operations.YardmasterJobs.Length > SimulationYardmasterProtocol.MaximumJobs)
            return false;
        var ids = new HashSet<Guid>();
        foreach (var job in operations.YardmasterJobs)
        {
            // The yardmaster id must differ from its engineer job's id. An assigned operator
            // requires a generation of at least 1, and the generation stays below long.MaxValue.
            // No event's generation may exceed the job's, and Sequence must equal the event's
            // position plus one.
            if (job is null || job.YardmasterJobId == Guid.Empty || job.YardmasterJobId == job.EngineerJobId ||
                !ids.Add(job.YardmasterJobId) ||
                operations.Jobs.FirstOrDefault(row => row?.JobId == job.EngineerJobId) is not { } parent ||
                parent.TrainId != job.TrainId || string.IsNullOrEmpty(job.Stage) ||
                !SimulationYardmasterProtocol.ValidPlan(job.Plan) || !BuildMatchesStops(job.Plan.Build, parent) ||
                !ValidEquipment(job.TargetEquipment) || !ValidEquipment(job.ActualEquipment) ||
                !double.IsFinite(job.ActualLengthMm) || job.ActualLengthMm < 0 || job.FormationRevision < 0 ||
                job.AssignedOperatorId == Guid.Empty ||
                job.AssignmentGeneration < 0 || job.AssignmentGeneration == long.MaxValue ||
                job.AssignedOperatorId is not null && job.AssignmentGeneration == 0 ||
                job.ReadyInspectionId == Guid.Empty || job.LatestInspectionId == Guid.Empty ||
                job.AllowedActions.IsDefault || !job.AllowedActions.All(SimulationYardmasterProtocol.IsAction) ||
                job.Events.IsDefault || job.Events.Length > SimulationYardmasterProtocol.MaximumEvents ||
                job.Events.Select((entry, index) => (entry, index)).Any(pair =>
                    pair.entry is null || pair.entry.Sequence != pair.index + 1 ||
                    pair.entry.SessionId == Guid.Empty || pair.entry.OperatorId == Guid.Empty || pair.entry.Tick < 0 ||
                    pair.entry.SessionId == state.SessionId && pair.entry.Tick > state.CompletedTick ||
                    pair.entry.AssignmentGeneration < 0 || pair.entry.AssignmentGeneration > job.AssignmentGeneration ||
                    !SimulationYardmasterProtocol.IsAction(pair.entry.Kind)))
                return false;
        }

        return true;
    }

    /// <summary>
    /// Events are compared with Plan set to null, so the records match on every other field, while
    /// the plans are compared through SamePlan.
    /// </summary>
    private static bool SameEvent(SimulationYardmasterEvent left, SimulationYardmasterEvent right) =>
        left with { Plan = null } == right with { Plan = null }
        && SamePlan(left.Plan, right.Plan);

    public static bool MatchesAcknowledgement(
        SimulationSessionSnapshot state,
        SimulationOperationsCommand command,
        Guid? operatorId,
        SimulationYardmasterJobObservation? previous = null)
    {
        // The operations revision and saved revision must both have moved past the expected
        // revision. The job must match both the yardmaster and engineer ids in the command.
        if (!SimulationYardmasterProtocol.ValidCommand(command) || operatorId is null
            || operatorId == Guid.Empty || state.SessionId != command.SessionId
            || state.Profile != "OperatingSession"
            || state.Operations is not { } operations
            || operations.Revision <= command.ExpectedRevision
            || operations.SavedRevision <= command.ExpectedRevision
            || !IsValid(operations, state)
            || operations.YardmasterJobs.FirstOrDefault(row =>
                row.YardmasterJobId == command.YardmasterJobId
                && row.EngineerJobId == command.JobId) is not { } job)
            return false;
        // Identity must be unchanged, exactly one event appended, and every earlier event equal by
        // SameEvent.
        if (previous is not null)
        {
            if (previous.YardmasterJobId != job.YardmasterJobId
                || previous.EngineerJobId != job.EngineerJobId
                || previous.TrainId != job.TrainId
                || job.Events.Length != previous.Events.Length + 1
                || !job.Events.Take(previous.Events.Length).Zip(previous.Events).All(static pair =>
                    SameEvent(pair.First, pair.Second)))
                return false;
        }
        var entry = job.Events[^1];
        // Create expects generation 0, claim expects the command's generation plus one, and other
        // actions expect it unchanged. For example, a claim at generation 2 expects 3.
        long expectedGeneration = command.Action switch
        {
            "create-yardmaster" => 0,
            "claim-yardmaster" => command.YardmasterAssignmentGeneration!.Value + 1,
            _ => command.YardmasterAssignmentGeneration!.Value
        };
        // The newest event and the job itself must both carry the expected generation.
        if (entry.SessionId != command.SessionId || entry.OperatorId != operatorId
            || entry.Kind != command.Action || entry.Text != command.Text
            || entry.AssignmentGeneration != expectedGeneration
            || job.AssignmentGeneration != expectedGeneration
            || !SamePlan(entry.Plan, command.YardmasterPlan)
            || entry.InspectionId != command.InspectionId
            || entry.EngineerAssignmentGeneration != command.EngineerAssignmentGeneration)
            return false;
        // Each action demands its own resulting state, such as a claim leaving the caller assigned
        // or a release leaving no one assigned. An unrecognized action fails.
        return command.Action switch
        {
            "create-yardmaster" or "plan-yardmaster" => SamePlan(job.Plan, command.YardmasterPlan)
                && job.Stage == "preparing" && !job.HandoffAccepted,
            "claim-yardmaster" => job.AssignedOperatorId == operatorId,
            "release-yardmaster" => job.AssignedOperatorId is null,
            "ready-yardmaster" => job.Stage == "ready"
                && job.ReadyInspectionId == command.InspectionId && !job.HandoffAccepted,
            "accept-yardmaster-handoff" => job.HandoffAccepted && job.Stage == "handed-off"
                && job.ReadyInspectionId == command.InspectionId
                && job.EngineerAssignedOperatorId == operatorId
                && job.EngineerAssignmentGeneration == command.EngineerAssignmentGeneration,
            _ => false
        };
    }
}
