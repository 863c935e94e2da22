/*
 * Checks the hostler and passenger parts of an operating session state and compares hostler job
 * snapshots. Each hostler job's event log is replayed in order through a stage sequence (inbound,
 * servicing, staging, ready, handed-off), and the result must match the row's stored stage and
 * claim summary. Passenger seat allocations are tested against each unit's seats at every boarding
 * and alighting leg. Parked passenger cuts are checked against the conductor job's equipment and
 * the freight passenger stop footprint, and a raw JSON job's passenger object is passed to the
 * shape helpers property by property.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// True only when the descendant extends the ancestor: same job and train, equal plan,
    /// identical equipment in the same order, and the ancestor's events form a prefix of the
    /// descendant's, compared with == index by index. For example, 3 ancestor events against 5
    /// descendant events whose first 3 match gives true. Null rows or default or empty arrays give
    /// false instead of throwing.
    /// </summary>
    internal static bool HostlerHistoryCompatible(
        OrganizationHostlerJobState ancestor,
        OrganizationHostlerJobState descendant)
    {
        return ancestor is not null && descendant is not null &&
            ancestor.HostlerJobId == descendant.HostlerJobId &&
            ancestor.TrainId == descendant.TrainId &&
            HostlerPlanEqual(ancestor.Plan, descendant.Plan) &&
            !ancestor.Equipment.IsDefault && !descendant.Equipment.IsDefault &&
            ancestor.Equipment.SequenceEqual(descendant.Equipment) &&
            !ancestor.Events.IsDefaultOrEmpty && !descendant.Events.IsDefaultOrEmpty &&
            descendant.Events.Length >= ancestor.Events.Length &&
            Enumerable.Range(0, ancestor.Events.Length).All(index =>
                ancestor.Events[index] == descendant.Events[index]);
    }

    /// <summary>
    /// Compares the plans field by field. Terminal edges and required services must match in order,
    /// and a default array on either side gives false.
    /// </summary>
    private static bool HostlerPlanEqual(
        SimulationHostlerPlan left,
        SimulationHostlerPlan right)
    {
        return left is not null && right is not null &&
            left.ServiceEdgeId == right.ServiceEdgeId &&
            left.ServiceFromMm == right.ServiceFromMm &&
            left.ServiceToMm == right.ServiceToMm &&
            left.ReadyEdgeId == right.ReadyEdgeId &&
            left.ReadyFromMm == right.ReadyFromMm &&
            left.ReadyToMm == right.ReadyToMm &&
            left.MaximumSpeedMph == right.MaximumSpeedMph &&
            !left.TerminalEdgeIds.IsDefault && !right.TerminalEdgeIds.IsDefault &&
            !left.RequiredServices.IsDefault && !right.RequiredServices.IsDefault &&
            left.TerminalEdgeIds.SequenceEqual(right.TerminalEdgeIds) &&
            left.RequiredServices.SequenceEqual(right.RequiredServices);
    }

    /// <summary>
    /// Yields one observation per pair of car and required service, cars outer and services inner,
    /// so 2 cars and 3 services give 6 rows. The text is that of the first record-hostler-service
    /// event for the pair, or null if none exists yet.
    /// </summary>
    internal static ImmutableArray<SimulationHostlerServiceObservation> HostlerServices(
        OrganizationHostlerJobState row) =>
        row.Equipment.SelectMany(car => row.Plan.RequiredServices.Select(service =>
            new SimulationHostlerServiceObservation(
                car.RollingStockId,
                service,
                row.Events.FirstOrDefault(entry =>
                    entry.Kind == "record-hostler-service" &&
                    entry.RollingStockId == car.RollingStockId &&
                    entry.Service == service)?.Text))).ToImmutableArray();

    private static void ValidateHostlers(OrganizationOperatingSessionState state)
    {
        // Hostler ids must not collide with any conductor job id. A hostler job that is not handed
        // off must not share a train with a job whose stage is not terminal.
        ValidateHostlerJobs(
            state.HostlerJobs,
            state.SchemaVersion,
            7,
            state.Jobs.Select(job => job.JobId).ToHashSet(),
            state.Jobs
                .Where(job => !Terminal(job.Stage))
                .Select(job => job.TrainId)
                .ToHashSet());
    }

    internal static void ValidateHostlerJobs(
        ImmutableArray<OrganizationHostlerJobState> rows,
        int schemaVersion,
        int minimumHostlerSchema,
        IReadOnlySet<Guid> occupiedJobIds,
        IReadOnlySet<Guid> activeEngineerTrainIds,
        bool requireArray = true)
    {
        // A default array is rejected when requireArray is set; otherwise it counts as no rows.
        if (rows.IsDefault)
        {
            if (requireArray)
            {
                throw Invalid();
            }

            rows = ImmutableArray<OrganizationHostlerJobState>.Empty;
        }
        // Batch rules: at most 128 rows, rows only at or above the minimum schema, unique ids, and
        // at most one unfinished job per train. Because || short-circuits, a null row throws
        // before the later lambdas read its fields.
        if (rows.Length > 128 ||
            schemaVersion < minimumHostlerSchema && !rows.IsEmpty ||
            rows.Any(row => row is null) ||
            rows.Select(row => row.HostlerJobId).Distinct().Count() != rows.Length ||
            rows.Any(row => occupiedJobIds.Contains(row.HostlerJobId)) ||
            rows.Where(row => row.Stage != "handed-off")
                .GroupBy(row => row.TrainId)
                .Any(group => group.Count() > 1) ||
            rows.Any(row => row.Stage != "handed-off" &&
                activeEngineerTrainIds.Contains(row.TrainId)))
        {
            throw Invalid();
        }
        foreach (var row in rows)
        {
            // AssignmentGeneration must lie in 0 to long.MaxValue - 1. LastAssignedOperatorId is
            // set exactly when the generation is above 0, and the log holds 1 to 4096 events.
            if (row.HostlerJobId == Guid.Empty ||
                row.TrainId == Guid.Empty ||
                !SimulationHostlerProtocol.ValidPlan(row.Plan) ||
                row.Equipment.IsDefaultOrEmpty ||
                row.Equipment.Length > MaximumDutyTenures ||
                row.Equipment.Any(car =>
                    car is null || !car.IsLocomotive ||
                    car.RollingStockId == Guid.Empty ||
                    car.DeclaredPosition < 0 ||
                    !EquipmentText(car.Name) ||
                    !EquipmentText(car.RoadName) ||
                    !EquipmentText(car.RoadNumber) ||
                    !EquipmentText(car.RollingStockType)) ||
                row.Equipment.Select(car => car.RollingStockId).Distinct().Count()
                    != row.Equipment.Length ||
                row.AssignmentGeneration is < 0 or long.MaxValue ||
                row.LastAssignedOperatorId == Guid.Empty ||
                row.LastAssignedOperatorId.HasValue ==
                    (row.AssignmentGeneration == 0) ||
                row.Events.IsDefaultOrEmpty ||
                row.Events.Length > 4096)
            {
                throw Invalid();
            }

            // Replay state: the current stage, the number of claims seen and the operator of the
            // latest claim.
            var stage = "inbound";
            var claimGeneration = 0L;
            Guid? claimedBy = null;
            var acknowledgements = new HashSet<(Guid Unit, string Service)>();
            foreach (var (entry, index) in row.Events.Select((entry, index) =>
                (entry, index)))
            {
                // Sequence numbers run 1, 2, 3 without gaps. Only the first event is
                // create-hostler, and no event may follow a handoff.
                if (entry is null || entry.Sequence != index + 1 ||
                    entry.SessionId == Guid.Empty ||
                    entry.OperatorId == Guid.Empty ||
                    entry.Tick < 0 ||
                    !SimulationHostlerProtocol.IsAction(entry.Kind) ||
                    entry.Text is not null && !Text(entry.Text) ||
                    index == 0 != (entry.Kind == "create-hostler") ||
                    stage == "handed-off")
                {
                    throw Invalid();
                }
                // The counter is raised before the generation check below, so the first claim
                // event must itself carry generation 1, while the create event carries 0.
                if (entry.Kind == "claim-hostler")
                {
                    claimGeneration++;
                    claimedBy = entry.OperatorId;
                }
                // Every event must carry the current claim generation. Any event other than create
                // or claim needs an earlier claim and must come from the operator who made the
                // latest one.
                if (entry.AssignmentGeneration != claimGeneration ||
                    entry.Kind != "create-hostler" &&
                    entry.Kind != "claim-hostler" &&
                    (claimGeneration == 0L ||
                        entry.OperatorId != claimedBy))
                {
                    throw Invalid();
                }
                // A service record is allowed only while servicing. It must name a unit in the
                // equipment and a service in the plan and carry text, and Add rejects a second
                // record of the same pair.
                if (entry.Kind == "record-hostler-service")
                {
                    if (stage != "servicing" ||
                        entry.RollingStockId is not { } unit ||
                        !row.Equipment.Any(car => car.RollingStockId == unit) ||
                        entry.Service is null ||
                        !row.Plan.RequiredServices.Contains(entry.Service) ||
                        entry.Text is null ||
                        !acknowledgements.Add((unit, entry.Service)))
                    {
                        throw Invalid();
                    }
                }
                else if (entry.RollingStockId is not null ||
                    entry.Service is not null ||
                    (entry.Kind == "create-hostler"
                        ? entry.Text is null
                        : entry.Text is not null))
                {
                    throw Invalid();
                }

                // Create, claim and record events leave the stage unchanged; each other kind moves
                // it forward one step from a fixed stage.
                switch (entry.Kind)
                {
                    case "begin-hostler-service":
                        if (stage != "inbound")
                        {
                            throw Invalid();
                        }
                        stage = "servicing";
                        break;
                    // Recorded pairs are limited to equipment times plan services and cannot
                    // repeat, so an equal count means every pair was recorded: 2 locomotives and 3
                    // services need 6 records.
                    case "end-hostler-service":
                        if (stage != "servicing" ||
                            acknowledgements.Count !=
                            row.Equipment.Length * row.Plan.RequiredServices.Length)
                        {
                            throw Invalid();
                        }
                        stage = "staging";
                        break;
                    case "ready-hostler":
                        if (stage != "staging")
                        {
                            throw Invalid();
                        }
                        stage = "ready";
                        break;
                    case "handoff-hostler":
                        if (stage != "ready")
                        {
                            throw Invalid();
                        }
                        stage = "handed-off";
                        break;
                }
            }
            // The replayed stage, claim count and last claimant must match the row's stored
            // values.
            if (stage != row.Stage ||
                claimGeneration != row.AssignmentGeneration ||
                claimedBy != row.LastAssignedOperatorId)
            {
                throw Invalid();
            }
        }
    }

    /// <summary>
    /// Returns false when a group has default or invalid allocations, seats a total other than its
    /// accepted count (or its group count when none is accepted), or uses a unit absent from
    /// capacity. Groups with empty allocations pass. Load is then checked per stop and unit.
    /// </summary>
    internal static bool PassengerAllocationCapacity(
        ImmutableArray<SimulationPassengerCapacity> capacity,
        ImmutableArray<SimulationPassengerProgress> groups)
    {
        if (groups.Any(group =>
        {
            if (group.Allocations.IsDefault)
            {
                return true;
            }
            if (group.Allocations.IsEmpty)
            {
                return false;
            }
            if (!SimulationPassengerProtocol.ValidAllocations(group.Allocations))
            {
                return true;
            }
            var seated = group.Allocations.Sum(row => row.Count);
            if (seated != (group.AcceptedCount ?? group.Group.Count))
            {
                return true;
            }
            return group.Allocations.Any(row => !capacity.Any(unit => unit.RollingStockId == row.RollingStockId));
        }))
        {
            return false;
        }

        // Load changes only where groups board or alight, so only those leg indices are checked. A
        // group counts as on board from its boarding leg up to, but not including, its alighting
        // leg. With 30 seats used on unit X over legs 0 to 2 and 25 over legs 1 to 3, stop 1
        // carries 55, so 50 seats fail.
        foreach (var stop in groups.SelectMany(group =>
            new[] { group.Group.BoardLegIndex, group.Group.AlightLegIndex }).Distinct())
        {
            foreach (var unit in capacity)
            {
                var onboard = groups
                .Where(group =>
                    group.Group.BoardLegIndex <= stop &&
                    group.Group.AlightLegIndex > stop)
                .Sum(group => group.Allocations
                    .Where(row => row.RollingStockId == unit.RollingStockId)
                    .Sum(row => row.Count));
                if (onboard > unit.Seats)
                {
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// Validates parked cuts and unsecured coaches, throwing on the first broken rule. A cut lies
    /// on the active freight leg, holds 1 to MaximumDutyTenures distinct cars, at least one a
    /// passenger service car and none still in the job's equipment. A null Freight fails the checks
    /// before its footprint is read.
    /// </summary>
    private static void ValidateParkedPassengerShape(
        OrganizationConductorJobState state)
    {
        var passenger = state.Passenger;
        var ids = PassengerServiceEquipment(passenger).ToHashSet();
        if (passenger.ParkedCuts.IsDefault ||
            passenger.ParkedCuts.Length > 64 ||
            passenger.ParkedCuts.Select(row => row.CutId).Distinct().Count()
                != passenger.ParkedCuts.Length ||
            passenger.UnsecuredCoachIds.IsDefault ||
            passenger.UnsecuredCoachIds.Any(id => !ids.Contains(id)) ||
            passenger.UnsecuredCoachIds.Distinct().Count() !=
                passenger.UnsecuredCoachIds.Length ||
            passenger.Groups.Any(group => group.Allocations.IsDefault) ||
            passenger.ParkedCuts.Any(cut =>
                cut is null || cut.CutId == Guid.Empty ||
                cut.LegIndex != state.Freight?.ActiveLegIndex ||
                cut.SetoutMoveSequence <= 0 ||
                cut.CarIds.IsDefaultOrEmpty ||
                cut.CarIds.Length > MaximumDutyTenures ||
                cut.CarIds.Any(id => id == Guid.Empty) ||
                cut.CarIds.Distinct().Count() != cut.CarIds.Length ||
                !cut.CarIds.Any(ids.Contains) ||
                cut.CarIds.Any(id => state.Equipment.Any(
                    car => car.RollingStockId == id)) ||
                cut.Footprint.IsDefaultOrEmpty ||
                cut.Footprint.Any(span => span is null ||
                    span.EdgeId == Guid.Empty ||
                    !Distance(span.FromMm) ||
                    !Distance(span.ToMm) ||
                    Math.Abs(span.FromMm - span.ToMm) <= 0.000001) ||
                state.Freight is null ||
                state.Freight.PassengerStopFootprint.IsDefaultOrEmpty ||
                cut.Footprint.Any(span => !state.Freight.PassengerStopFootprint.Any(
                    allowed => span.EdgeId == allowed.EdgeId &&
                        Math.Min(span.FromMm, span.ToMm) >=
                            Math.Min(allowed.FromMm, allowed.ToMm) - 0.000001 &&
                        Math.Max(span.FromMm, span.ToMm) <=
                            Math.Max(allowed.FromMm, allowed.ToMm) + 0.000001))))
        {
            throw Invalid();
        }
        // Each car may belong to only one parked cut across all cuts.
        var cutCars = passenger.ParkedCuts
            .SelectMany(cut => cut.CarIds).ToArray();
        if (cutCars.Distinct().Count() != cutCars.Length)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// An absent or null passenger value is skipped. Otherwise the names passed to Shape are
    /// capacity, groups and clearedStops plus each optional name actually present. Nested cuts,
    /// spans, capacity rows, groups and allocations get their own fixed name lists.
    /// </summary>
    private static void PassengerShape(JsonElement job)
    {
        if (!job.TryGetProperty("passenger", out var passenger) ||
            passenger.ValueKind == JsonValueKind.Null)
        {
            return;
        }
        var properties = new List<string>
            { "capacity", "groups", "clearedStops" };
        if (passenger.TryGetProperty("stations", out _))
        {
            properties.Add("stations");
        }
        if (passenger.TryGetProperty("ticketBooks", out _))
        {
            properties.Add("ticketBooks");
        }
        if (passenger.TryGetProperty("securedForSwitchingLegIndex", out _))
        {
            properties.Add("securedForSwitchingLegIndex");
        }
        if (passenger.TryGetProperty("parkedCuts", out var parkedCuts))
        {
            properties.Add("parkedCuts");
            foreach (var cut in parkedCuts.EnumerateArray())
            {
                Shape(cut, "cutId", "legIndex", "carIds",
                    "setoutMoveSequence", "securedForPickup", "footprint");
                // GetProperty throws when a cut has no footprint property.
                foreach (var span in cut.GetProperty("footprint").EnumerateArray())
                {
                    Shape(span, "edgeId", "fromMm", "toMm");
                }
            }
        }
        if (passenger.TryGetProperty("unsecuredCoachIds", out _))
        {
            properties.Add("unsecuredCoachIds");
        }
        if (passenger.TryGetProperty("baggage", out var riderBaggage))
        {
            properties.Add("baggage");
            BaggageShape(riderBaggage);
        }
        Shape(passenger, properties.ToArray());
        foreach (var capacity in passenger.GetProperty("capacity").EnumerateArray())
        {
            Shape(capacity, "rollingStockId", "seats");
        }
        foreach (var group in passenger.GetProperty("groups").EnumerateArray())
        {
            // A group's list holds group and status, plus acceptedCount and allocations only when
            // they are present.
            var groupProperties = new List<string> { "group", "status" };
            if (group.TryGetProperty("acceptedCount", out _))
            {
                groupProperties.Add("acceptedCount");
            }
            if (group.TryGetProperty("allocations", out var allocations))
            {
                groupProperties.Add("allocations");
                foreach (var allocation in allocations.EnumerateArray())
                {
                    Shape(allocation, "rollingStockId", "count");
                }
            }
            Shape(group, groupProperties.ToArray());
            Shape(group.GetProperty("group"), "groupId", "name", "count",
                "boardLegIndex", "alightLegIndex");
        }
        // Station and ticket book checks run only after the passenger object and its groups have
        // passed.
        StationShape(passenger);
        TicketBookShape(passenger);
    }
}
