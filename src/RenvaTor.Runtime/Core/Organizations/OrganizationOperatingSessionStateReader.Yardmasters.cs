/*
 * Checks stored yardmaster job rows against their engineer-job parents by replaying each row's
 * event log and requiring the replayed state to equal the row's stored fields.
 * ValidateYardmasterJobs applies limits over the whole collection first, then checks each row's
 * fields, then walks its events while tracking generation, owner, ready inspection, plan and
 * stage. YardmasterBuildMatchesParent checks a plan's build blocks against the parent's stops or
 * leg count. The file also holds strict JSON options, an equipment-shape check and an assignment
 * check over small structs passed by ref. Each rejection throws the exception from Invalid().
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    internal static void ValidateYardmasterJobs(
        ImmutableArray<OrganizationYardmasterJobState> rows,
        int schemaVersion,
        int minimumYardmasterSchema,
        int buildSchemaVersion,
        IReadOnlyDictionary<Guid, OrganizationYardmasterParent> parents,
        IReadOnlySet<Guid>? occupiedJobIds,
        bool requireArray)
    {
        // A default array counts as empty, so a missing collection is accepted only when
        // requireArray is false.
        if (rows.IsDefault)
        {
            if (requireArray) throw Invalid();
            rows = ImmutableArray<OrganizationYardmasterJobState>.Empty;
        }
        // At most 128 rows are allowed, and any rows require the yardmaster schema while builds
        // require the build schema. Yardmaster ids must be distinct, and engineer ids must be
        // distinct, so each engineer job has at most one yardmaster. No yardmaster id may already
        // be in occupiedJobIds.
        if (rows.Length > 128
            || schemaVersion < minimumYardmasterSchema && !rows.IsEmpty
            || OrganizationYardmasterBuild.ContainsBuild(rows) && schemaVersion < buildSchemaVersion
            || rows.Any(row => row is null)
            || rows.Select(row => row.YardmasterJobId).Distinct().Count() != rows.Length
            || rows.Select(row => row.EngineerJobId).Distinct().Count() != rows.Length
            || occupiedJobIds is not null && rows.Any(row => occupiedJobIds.Contains(row.YardmasterJobId)))
            throw Invalid();
        foreach (OrganizationYardmasterJobState row in rows)
        {
            // The parent must exist and run the same train. Power must hold only locomotives, and
            // power plus plan cars must fit MaximumDutyTenures with no car id repeated across the
            // two. An owner is stored exactly when the generation is above zero, and a row has 1
            // to 64 events.
            if (row.YardmasterJobId == Guid.Empty
                || !parents.TryGetValue(row.EngineerJobId, out OrganizationYardmasterParent parent)
                || row.TrainId != parent.TrainId
                || !SimulationYardmasterProtocol.ValidPlan(row.Plan)
                || row.Power.IsDefaultOrEmpty
                || row.Power.Length + row.Plan.CarIds.Length > MaximumDutyTenures
                || row.Power.Any(car => car is null
                    || !car.IsLocomotive
                    || car.RollingStockId == Guid.Empty
                    || car.DeclaredPosition < 0
                    || !EquipmentText(car.Name)
                    || !EquipmentText(car.RoadName)
                    || !EquipmentText(car.RoadNumber)
                    || !EquipmentText(car.RollingStockType))
                || row.Power.Select(car => car.RollingStockId).Concat(row.Plan.CarIds).Distinct().Count()
                    != row.Power.Length + row.Plan.CarIds.Length
                || row.Stage is not ("preparing" or "ready" or "handed-off")
                || row.AssignmentGeneration is < 0 or long.MaxValue
                || row.LastAssignedOperatorId is { } lastAssigned
                    && lastAssigned == Guid.Empty
                || row.LastAssignedOperatorId.HasValue != row.AssignmentGeneration > 0
                || row.ReadyInspectionId is { } readyInspection && readyInspection == Guid.Empty
                || row.Events.IsDefaultOrEmpty
                || row.Events.Length > 64)
                throw Invalid();
            // The replay starts from the state of a newly created job: no claims, no owner, not
            // ready, preparing.
            long generation = 0;
            Guid? owner = null;
            Guid? ready = null;
            SimulationYardmasterPlan? plan = null;
            string stage = "preparing";
            foreach ((SimulationYardmasterEvent? entry, int index) in row.Events.Select((entry, index) => (entry, index)))
            {
                // Sequences run from 1 with no gaps, so the event at index 2 needs Sequence 3. A
                // handoff proof must be positive and no greater than the parent's current
                // assignment generation.
                if (entry is null
                    || entry.Sequence != index + 1
                    || entry.SessionId == Guid.Empty
                    || entry.OperatorId == Guid.Empty
                    || entry.Tick < 0
                    || !SimulationYardmasterProtocol.IsAction(entry.Kind)
                    || entry.Text is not null && !Text(entry.Text)
                    || entry.InspectionId is { } inspection && inspection == Guid.Empty
                    || entry.EngineerAssignmentGeneration is { } proof
                        && (proof <= 0 || proof == long.MaxValue)
                    || entry.EngineerAssignmentGeneration is { } coupledProof
                        && coupledProof > parent.AssignmentGeneration)
                    throw Invalid();
                // Exactly the first event, and only that event, is the creation.
                if (entry.Kind == "create-yardmaster" && index != 0 || index == 0 && entry.Kind != "create-yardmaster")
                    throw Invalid();
                if (entry.Kind == "claim-yardmaster")
                {
                    // Each claim raises the generation and moves ownership, so claims by two
                    // operators leave generation 2 owned by the second.
                    generation++;
                    owner = entry.OperatorId;
                }
                // Each event carries the generation in effect after it is applied, so creation
                // carries 0. No action other than create or claim may occur before the first
                // claim.
                if (entry.AssignmentGeneration != generation
                    || entry.Kind is not ("create-yardmaster" or "claim-yardmaster") && generation == 0)
                    throw Invalid();
                // Acceptance of a handoff is exempt, so an operator other than the owner may
                // accept.
                if (entry.Kind is not ("create-yardmaster" or "claim-yardmaster" or "accept-yardmaster-handoff")
                    && entry.OperatorId != owner)
                    throw Invalid();
                // A new plan clears readiness, so replanning after ready returns the job to
                // preparing and needs a fresh ready event.
                if (entry.Kind is "create-yardmaster" or "plan-yardmaster")
                {
                    if (!SimulationYardmasterProtocol.ValidPlan(entry.Plan)
                        || row.Power.Length + entry.Plan!.CarIds.Length > MaximumDutyTenures
                        || entry.Plan.CarIds.Any(id => row.Power.Any(car => car.RollingStockId == id))
                        || !YardmasterBuildMatchesParent(entry.Plan, parent))
                        throw Invalid();
                    plan = entry.Plan;
                    ready = null;
                    stage = "preparing";
                }
                else if (entry.Plan is not null)
                    throw Invalid();
                if (entry.Kind == "ready-yardmaster")
                {
                    if (entry.InspectionId is null)
                        throw Invalid();
                    ready = entry.InspectionId;
                    stage = "ready";
                }
                else if (entry.Kind == "accept-yardmaster-handoff")
                {
                    // A handoff needs a ready job and must cite the latest ready inspection.
                    // Because handed-off also passes, repeated acceptances are allowed.
                    if (stage is not ("ready" or "handed-off")
                        || entry.InspectionId != ready
                        || entry.EngineerAssignmentGeneration is null)
                        throw Invalid();
                    stage = "handed-off";
                }
                else if (entry.InspectionId is not null)
                    throw Invalid();
                // Only handoff acceptance may carry an engineer generation, and claim or release
                // events may not carry text.
                if (entry.Kind != "accept-yardmaster-handoff" && entry.EngineerAssignmentGeneration is not null)
                    throw Invalid();
                if (entry.Kind is "claim-yardmaster" or "release-yardmaster" && entry.Text is not null)
                    throw Invalid();
            }
            // The state from the replay must equal the stored row: last plan, ready inspection,
            // stage, generation and owner.
            if (plan is null
                || !SimulationYardmasterProtocol.SamePlan(plan, row.Plan)
                || !YardmasterBuildMatchesParent(row.Plan, parent)
                || ready != row.ReadyInspectionId
                || stage != row.Stage
                || generation != row.AssignmentGeneration
                || owner != row.LastAssignedOperatorId)
                throw Invalid();
        }
    }

    private static bool YardmasterBuildMatchesParent(
        SimulationYardmasterPlan plan, OrganizationYardmasterParent parent)
    {
        SimulationYardmasterBuildPlan? build = plan.Build;
        // A plan without a build has nothing to check against the parent.
        if (build is null)
            return true;
        // With no stop list, the leg count is used, so with LegCount 3 a block at LegIndex 2
        // passes and one at 3 fails.
        return parent.Stops.IsDefault
            ? parent.LegCount > 0 && build.Blocks.All(block => block.LegIndex < parent.LegCount)
            : OrganizationYardmasterBuild.MatchesStops(build, parent.Stops);
    }

    /// <summary>
    /// Web defaults use camelCase, but names are matched case-sensitively, quoted numbers are
    /// refused, unknown members fail, and nesting is capped at 12 levels.
    /// </summary>
    internal static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 12
    };

    internal static void ValidateEquipmentShape(JsonElement equipment)
    {
        // EnumerateArray throws if the element is not an array, and each car is checked against
        // the seven listed property names.
        foreach (JsonElement car in equipment.EnumerateArray())
            Shape(
                car,
                "rollingStockId",
                "name",
                "roadName",
                "roadNumber",
                "rollingStockType",
                "isLocomotive",
                "declaredPosition");
    }

    private static void RequireCurrentAssignment(ref AssignmentScope assignment, ref TicketBookEventScope @event)
    {
        // The event must come from the current owner with the generation and session of the claim,
        // and an unassigned scope always fails.
        if (!assignment.assigned || @event.entry.OperatorId != assignment.owner
            || @event.entry.AssignmentGeneration != assignment.generation
            || @event.entry.SessionId != assignment.claimSession)
            throw Invalid();
    }

    /// <summary>
    /// Passed by ref, so the callee works on the caller's instance rather than on a copy.
    /// </summary>
    private struct AssignmentScope
    {
        public bool assigned;

        public Guid? owner;

        public long generation;

        public Guid? claimSession;
    }

    private struct TicketBookEventScope
    {
        /// <summary>
        /// The current ticket-book event, held so it can be passed by ref alongside the assignment.
        /// </summary>
        public SimulationTicketBookEvent entry;
    }
}
