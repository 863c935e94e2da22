/*
 * Validates persisted station-cargo work on a conductor job and the JSON shape of passenger
 * station jobs, throwing Invalid() on any mismatch. ValidateStationCargo first checks the stored
 * cargo against the rest of the session state. It then replays the cargo's event log from scratch,
 * rebuilding consignment progress, per-car handling windows and the claim owner and generation.
 * Finally it requires the rebuilt result to equal the stored items, handling windows and
 * assignment fields. StationShape and StationReportShape walk the "stations" JSON array and pass
 * each job, event, report and group to Shape with its expected property names.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
namespace RenvaTor.Runtime.Core.Organizations;
internal static partial class OrganizationOperatingSessionStateReader
{
    private static void ValidateStationCargo(
        OrganizationOperatingSessionState state,
        OrganizationConductorJobState conductor)
    {
        var cargo = conductor.StationCargo;
        // A conductor job without station cargo has nothing to check.
        if (cargo is null) return;
        var service = ServiceEquipment(conductor);
        // The cargo job id may not match any job of another kind, and no other conductor job may
        // reuse that id or any of its consignment ids. Each capacity entry must name a
        // non-locomotive car in this conductor's equipment or a car in one of the service's parked
        // cuts. There may be at most one handling window per capacity car, and the log must hold
        // between 1 and 192 events.
        if (state.SchemaVersion < 14 || cargo.CargoJobId == Guid.Empty ||
            state.Jobs.Any(job => job.JobId == cargo.CargoJobId) ||
            state.ConductorJobs.Any(job => job.ConductorJobId == cargo.CargoJobId) ||
            state.YardmasterJobs.Any(job => job.YardmasterJobId == cargo.CargoJobId) ||
            state.HostlerJobs.Any(job => job.HostlerJobId == cargo.CargoJobId) ||
            state.ConductorJobs.Any(job => job.ConductorJobId != conductor.ConductorJobId && (job.StationCargo?.CargoJobId == cargo.CargoJobId ||
                (job.StationCargo?.Items.Select(item => item.Consignment.ConsignmentId)
                    .Intersect(cargo.Items.Select(item => item.Consignment.ConsignmentId)).Any() ?? false))) ||
            cargo.Items.IsDefaultOrEmpty || cargo.Items.Any(item => item is null || item.Consignment is null) ||
            !SimulationStationCargoProtocol.ValidPlan(new(cargo.Capacity, cargo.Items.Select(item => item.Consignment).ToImmutableArray())) ||
            cargo.Capacity.Any(capacity => !conductor.Equipment.Any(car => !car.IsLocomotive &&
                car.RollingStockId == capacity.RollingStockId) &&
                !service.ParkedCuts.Any(cut => cut.CarIds.Contains(capacity.RollingStockId))) ||
            cargo.AssignmentGeneration is < 0 or long.MaxValue ||
            cargo.Handling.IsDefault || cargo.Handling.Length > cargo.Capacity.Length ||
            cargo.Handling.Any(window => window is null) ||
            cargo.Events.IsDefaultOrEmpty || cargo.Events.Length > 192 ||
            !ServicePieceCommitmentsFit(conductor) || ServiceStops(conductor).Length > 16)
            throw Invalid();

        // Every consignment starts as "planned" with no car, in stored item order, so the final
        // SequenceEqual also fixes the order.
        var progress = cargo.Items.Select(item => new SimulationStationCargoProgress(
            item.Consignment, "planned", null)).ToList();
        // Keyed by car id, so each car holds only its latest begin or secure window.
        var lanes = new Dictionary<Guid, SimulationBaggageHandling>();
        Guid? owner = null, claimSession = null;
        // Starting at zero means the first claim must carry generation 1.
        long generation = 0;
        var assigned = false;
        foreach (var (entry, index) in cargo.Events.Select((entry, index) => (entry, index)))
        {
            // Sequences must run 1, 2, 3 and so on with no gaps, and only the first event may be,
            // and must be, the creation.
            if (entry is null || entry.Sequence != index + 1 || entry.SessionId == Guid.Empty ||
                entry.OperatorId == Guid.Empty || entry.Tick < 0 || entry.AssignmentGeneration < 0 ||
                !SimulationStationCargoProtocol.IsAction(entry.Kind) ||
                (entry.Kind == "create-station-cargo-work") != (index == 0))
                throw Invalid();
            // Lifecycle events carry no consignment, car, leg or handover details.
            if (entry.Kind is "create-station-cargo-work" or "claim-station-cargo-work" or
                "release-station-cargo-work" &&
                (entry.ConsignmentId is not null || entry.RollingStockId is not null || entry.LegIndex is not null ||
                 entry.HandledPieces is not null || entry.Evidence is not null || entry.PresentedReference is not null ||
                 entry.Recipient is not null))
                throw Invalid();
            switch (entry.Kind)
            {
                case "create-station-cargo-work":
                    if (entry.AssignmentGeneration != 0) throw Invalid();
                    break;
                case "claim-station-cargo-work":
                    // Every claim raises the generation by exactly one, for example 2 to 3. A
                    // claim may follow another claim without a release, and it then replaces the
                    // owner and session.
                    if (entry.AssignmentGeneration != generation + 1) throw Invalid();
                    generation = entry.AssignmentGeneration; owner = entry.OperatorId;
                    claimSession = entry.SessionId; assigned = true;
                    break;
                case "release-station-cargo-work":
                    // A release keeps the owner and generation, so the stored last-assigned
                    // operator stays the last claimant. Setting assigned to false makes later
                    // owner-gated events fail until the next claim.
                    RequireCurrent(entry); assigned = false;
                    break;
                case "begin-station-cargo-handling":
                case "secure-station-cargo-equipment":
                {
                    RequireCurrent(entry);
                    // Window events name a capacity car, a leg the service stops at and evidence
                    // text, and carry no consignment fields.
                    if (entry.RollingStockId is not Guid unit ||
                        !cargo.Capacity.Any(capacity => capacity.RollingStockId == unit) ||
                        entry.LegIndex is not int leg || !ServiceStops(conductor).Contains(leg) ||
                        entry.ConsignmentId is not null || entry.HandledPieces is not null ||
                        entry.PresentedReference is not null || entry.Recipient is not null ||
                        !SimulationStationCargoProtocol.Text(entry.Evidence))
                        throw Invalid();
                    RequireServiceStop(leg);
                    var open = entry.Kind == "begin-station-cargo-handling";
                    var lane = lanes.GetValueOrDefault(unit);
                    // Opening fails if the car already has an open window. Securing needs an open
                    // window at the same leg. After being secured, a car may open again at another
                    // leg.
                    if (open ? lane?.Open ?? false : lane is null || !lane.Open || lane.LegIndex != leg)
                        throw Invalid();
                    // A car cannot be secured at a leg while a consignment bound for that leg is
                    // still loaded on it.
                    if (!open && progress.Any(item => item.Stage == "loaded" &&
                        item.RollingStockId == unit && item.Consignment.DestinationLegIndex == leg))
                        throw Invalid();
                    // A secure event stores the window with Open false, which the final Handling
                    // comparison expects.
                    lanes[unit] = new(unit, leg, open);
                    break;
                }
                default:
                {
                    RequireCurrent(entry);
                    if (entry.ConsignmentId is not Guid id || !SimulationStationCargoProtocol.Text(entry.Evidence))
                        throw Invalid();
                    var item = progress.SingleOrDefault(item => item.Consignment.ConsignmentId == id) ?? throw Invalid();
                    // Each consignment moves strictly through planned, received, tagged, loaded,
                    // unloaded and handed-off, and each kind needs the stage just before it.
                    var expected = entry.Kind switch
                    {
                        "receive-station-cargo" => "planned",
                        "tag-station-cargo" => "received",
                        "load-station-cargo" => "tagged",
                        "unload-station-cargo" => "loaded",
                        "handoff-station-cargo" => "unloaded",
                        _ => throw Invalid(),
                    };
                    var next = entry.Kind switch
                    {
                        "receive-station-cargo" => "received",
                        "tag-station-cargo" => "tagged",
                        "load-station-cargo" => "loaded",
                        "unload-station-cargo" => "unloaded",
                        _ => "handed-off",
                    };
                    // Receive, tag and load take place at the origin leg, and unload and handoff
                    // at the destination leg.
                    var leg = entry.Kind is "unload-station-cargo" or
                        "handoff-station-cargo"
                        ? item.Consignment.DestinationLegIndex : item.Consignment.OriginLegIndex;
                    // Every step handles the full piece count. A reference is presented only when
                    // tagging and at handoff, and a recipient is named only at handoff.
                    if (item.Stage != expected || entry.LegIndex != leg ||
                        entry.HandledPieces != item.Consignment.Pieces ||
                        (entry.Kind is "tag-station-cargo" or
                            "handoff-station-cargo"
                            ? entry.PresentedReference != item.Consignment.Reference
                            : entry.PresentedReference is not null) ||
                        (entry.Kind == "handoff-station-cargo"
                            ? entry.Recipient != item.Consignment.Recipient
                            : entry.Recipient is not null))
                        throw Invalid();
                    // Load may pick any capacity car. Later events must repeat the car recorded at
                    // load, and receive and tag must give no car because none is set yet.
                    if (entry.Kind == "load-station-cargo")
                    {
                        if (entry.RollingStockId is not Guid loadUnit ||
                            !cargo.Capacity.Any(io => io.RollingStockId == loadUnit))
                            throw Invalid();
                    }
                    else if (entry.RollingStockId != item.RollingStockId) throw Invalid();
                    if (entry.Kind is "load-station-cargo" or
                        "unload-station-cargo")
                    {
                        RequireServiceStop(leg);
                        // The car id is non-null here because load checks it and unload must match
                        // the car set at load. Both steps need that car's window open at this leg.
                        if (!lanes.TryGetValue(entry.RollingStockId!.Value, out var lane) ||
                            !lane.Open || lane.LegIndex != leg) throw Invalid();
                    }
                    progress[progress.IndexOf(item)] = item with
                    {
                        Stage = next, RollingStockId = entry.RollingStockId,
                    };
                    break;
                }
            }
            // Capacity is checked after every event, not only at the end. For example, if a car
            // allows 10 pieces and already holds 6, loading 5 more gives 11 and fails. Unloaded
            // pieces no longer count.
            foreach (var unit in cargo.Capacity)
            {
                var load = progress.Where(item => item.Stage == "loaded" &&
                    item.RollingStockId == unit.RollingStockId).Sum(item => item.Consignment.Pieces);
                if (load > unit.MaximumPieces) throw Invalid();
            }
        }
        // Windows are compared in car id order, so the stored Handling must be sorted that way.
        if (owner != cargo.LastAssignedOperatorId || generation != cargo.AssignmentGeneration ||
            !progress.SequenceEqual(cargo.Items) || !lanes.Values.OrderBy(window => window.RollingStockId).SequenceEqual(cargo.Handling))
            throw Invalid();

        // Cargo is handled only at a stop the service makes.
        void RequireServiceStop(int leg)
        {
            if (!ServiceStops(conductor).Contains(leg)) throw Invalid();
        }

        // Owner-gated events must come from the current claim's operator, session and generation.
        void RequireCurrent(SimulationStationCargoEvent entry)
        {
            if (!assigned || owner != entry.OperatorId || claimSession != entry.SessionId ||
                generation != entry.AssignmentGeneration)
                throw Invalid();
        }
    }

    private static void StationShape(JsonElement passenger)
    {
        // Documents without a "stations" property skip this check.
        if (!passenger.TryGetProperty("stations", out var stations)) return;
        if (stations.ValueKind != JsonValueKind.Array) throw Invalid();
        foreach (var job in stations.EnumerateArray())
        {
            Shape(job, "stationJobId", "legIndex", "role", "stage", "lastAssignedOperatorId",
                "assignmentGeneration", "report", "reportSequence", "acceptedReportSequence", "events");
            // The job report and every event report go through the same report check, which
            // accepts null.
            StationReportShape(job.GetProperty("report"));
            foreach (var entry in job.GetProperty("events").EnumerateArray())
            {
                Shape(entry, "sequence", "sessionId", "tick", "kind", "operatorId", "assignmentGeneration", "report", "acceptedReportSequence");
                StationReportShape(entry.GetProperty("report"));
            }
        }
    }
    private static void StationReportShape(JsonElement report)
    {
        // A null report is allowed, for example when no report has been filed yet.
        if (report.ValueKind == JsonValueKind.Null) return;
        Shape(report, "groups");
        // Each group lists its id, present count and accommodations.
        foreach (var group in report.GetProperty("groups").EnumerateArray())
            Shape(group, "groupId", "presentCount", "accommodations");
    }
}
