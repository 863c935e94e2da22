/*
 * Parses a persisted operating-session state from JSON and rejects any payload that breaks its
 * structural or semantic rules. Read caps the UTF-8 size and nesting depth, then walks the raw
 * JsonDocument through the Unique and *Shape passes, giving each object its expected property
 * names. It then deserializes the state and hands it to Validate. ValidateConductors applies
 * per-row and cross-job rules for conductor jobs and delegates freight, passenger,
 * service-equipment, station-cargo and ground checks to sibling validators. Every rejection is
 * raised through Invalid(), and Read maps the listed JSON, format, overflow and invalid-operation
 * exceptions to the same result.
 */
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal static partial class OrganizationOperatingSessionStateReader
{
    /// <summary>
    /// Upper bound of 1024 * 1024 = 1,048,576 bytes, compared in Read against the UTF-8 byte count
    /// of the input rather than its character count.
    /// </summary>
    internal const int MaximumStateBytes = 1024 * 1024;
    /// <summary>
    /// Shared cap on the equipment units in one conductor job and on the car ids in one freight
    /// order.
    /// </summary>
    internal const int MaximumDutyTenures = 512;

    /// <summary>
    /// Gathers rolling stock ids from the passenger capacity rows and, when baggage exists, from
    /// the baggage capacity rows, so that an id in both lists appears once. For example, passenger
    /// [A, B] and baggage [B, C] give [A, B, C].
    /// </summary>
    internal static System.Collections.Immutable.ImmutableArray<Guid> PassengerServiceEquipment(
        OrganizationConductorPassengerState passenger)
    {
        var passengerUnits = passenger.Capacity
            .Select(unit => unit.RollingStockId);
        // A null Baggage contributes an empty sequence, so the result then holds only passenger
        // units.
        var baggageUnits = passenger.Baggage?.Capacity
            .Select(unit => unit.RollingStockId) ?? [];
        return [.. passengerUnits.Concat(baggageUnits).Distinct()];
    }

    /// <summary>
    /// A JSON null baggage value is accepted as absent. Otherwise the object and each of its
    /// capacity, items, handling and events rows are checked. EnumerateArray throws
    /// InvalidOperationException on a non-array value, which is one of the exception types Read
    /// maps to Invalid().
    /// </summary>
    private static void BaggageShape(System.Text.Json.JsonElement baggage)
    {
        if (baggage.ValueKind == System.Text.Json.JsonValueKind.Null)
        {
            return;
        }
        Shape(baggage, "baggageJobId", "capacity", "items", "handling",
            "lastAssignedOperatorId", "assignmentGeneration", "events");
        foreach (var row in baggage.GetProperty("capacity").EnumerateArray())
        {
            Shape(row, "rollingStockId", "maximumPieces");
        }
        foreach (var row in baggage.GetProperty("items").EnumerateArray())
        {
            // Each item carries a nested check object, which must also match the check shape.
            Shape(row, "check", "stage", "rollingStockId");
            BaggageCheckShape(row.GetProperty("check"));
        }
        foreach (var row in baggage.GetProperty("handling").EnumerateArray())
        {
            Shape(row, "rollingStockId", "legIndex", "open");
        }
        foreach (var row in baggage.GetProperty("events").EnumerateArray())
        {
            Shape(row, "sequence", "sessionId", "tick", "kind", "operatorId",
                "assignmentGeneration", "check", "checkId", "rollingStockId",
                "legIndex", "evidence", "presentedCheckNumber", "ticketBookSequence");
            // An event's check may be null, and only a non-null check is passed to the check
            // shape.
            if (row.GetProperty("check").ValueKind
                != System.Text.Json.JsonValueKind.Null)
            {
                BaggageCheckShape(row.GetProperty("check"));
            }
        }
    }

    private static void BaggageCheckShape(System.Text.Json.JsonElement check)
    {
        Shape(check, "checkId", "ticketBookId", "ticketId", "groupId",
            "acceptedPassengerCount", "originLegIndex", "destinationLegIndex",
            "checkNumber", "pieces", "description");
    }

    /// <summary>
    /// A root with no conductorJobs property passes unchanged. When the property is present it must
    /// be an array, and each row must carry equipment and events arrays before its nested parts are
    /// inspected.
    /// </summary>
    private static void ConductorShape(System.Text.Json.JsonElement root)
    {
        if (!root.TryGetProperty("conductorJobs", out var rows))
        {
            return;
        }
        if (rows.ValueKind != System.Text.Json.JsonValueKind.Array)
        {
            throw Invalid();
        }
        foreach (var row in rows.EnumerateArray())
        {
            if (!row.TryGetProperty("equipment", out var equipment) ||
                equipment.ValueKind != System.Text.Json.JsonValueKind.Array ||
                !row.TryGetProperty("events", out var events) ||
                events.ValueKind != System.Text.Json.JsonValueKind.Array)
            {
                throw Invalid();
            }
            foreach (var unit in equipment.EnumerateArray())
            {
                Shape(unit, "rollingStockId", "name", "roadName", "roadNumber",
                    "rollingStockType", "isLocomotive", "declaredPosition");
            }
            foreach (var entry in events.EnumerateArray())
            {
                // The allowed key set is built per event, so "allocations" is accepted only when
                // it is actually present and events without it still match exactly.
                List<string> keys =
                [
                    "sequence", "sessionId", "tick", "kind", "operatorId",
                    "assignmentGeneration", "text"
                ];
                if (entry.TryGetProperty("allocations", out var alloc))
                {
                    keys.Add("allocations");
                    // A null allocations value passes here. ValidateConductors later requires
                    // allocations to be present exactly when the kind is "passengers-allocated".
                    if (alloc.ValueKind != System.Text.Json.JsonValueKind.Null)
                    {
                        foreach (var unit in alloc.EnumerateArray())
                        {
                            Shape(unit, "rollingStockId", "count");
                        }
                    }
                }
                Shape(entry, keys.ToArray());
            }
            // The remaining per-row sections are checked by sibling shape methods once equipment
            // and events have passed.
            GroundShape(row);
            PassengerShape(row);
            ServiceEquipmentShape(row);
            StationCargoShape(row);
            // An absent or null freight section is skipped. Only a present object is checked, and
            // its two passenger-stop keys are optional.
            if (row.TryGetProperty("freight", out var freight) &&
                freight.ValueKind != System.Text.Json.JsonValueKind.Null)
            {
                List<string> freightFields =
                    ["orders", "activeLegIndex", "anchor", "returning"];
                if (freight.TryGetProperty("passengerStopFootprint", out var footprint))
                {
                    freightFields.Add("passengerStopFootprint");
                    // Each footprint span is limited to an edge id and a from/to millimetre range.
                    // This loop enumerates the footprint value, so a non-array footprint throws
                    // here.
                    foreach (var span in footprint.EnumerateArray())
                    {
                        Shape(span, "edgeId", "fromMm", "toMm");
                    }
                }
                // Only the presence of passengerStopOrder is admitted here, and its content is not
                // inspected by this method.
                if (freight.TryGetProperty("passengerStopOrder", out _))
                {
                    freightFields.Add("passengerStopOrder");
                }
                Shape(freight, freightFields.ToArray());
                // The orders key is guaranteed to exist at this point, but its value must also be
                // an array before its progress rows are enumerated.
                if (freight.GetProperty("orders").ValueKind
                    != System.Text.Json.JsonValueKind.Array)
                {
                    throw Invalid();
                }
                foreach (var progress in freight.GetProperty("orders").EnumerateArray())
                {
                    Shape(progress, "order", "completedMoveSequence");
                    Shape(progress.GetProperty("order"), "orderId", "legIndex",
                        "action", "cutId", "carIds", "edgeId", "offsetMm",
                        "instructions");
                }
                var anchor = freight.GetProperty("anchor");
                // A null anchor is allowed at shape level. ValidateConductorFreight ties its
                // presence to ActiveLegIndex.
                if (anchor.ValueKind != System.Text.Json.JsonValueKind.Null)
                {
                    Shape(anchor, "edgeId", "offsetMm", "alongEdge", "forward",
                        "blockId");
                }
            }
        }
    }

    /// <summary>
    /// Serializes the equipment list with AccountProtocol.Json and returns the SHA-256 as 64
    /// lowercase hex characters. ValidateConductors compares this against ConsistSha256, so any
    /// change to the units, including their order, breaks the match.
    /// </summary>
    internal static string ConductorDigest(System.Collections.Immutable.ImmutableArray<SimulationConductorEquipment> equipment) =>
        Convert.ToHexStringLower(SHA256.HashData(System.Text.Json.JsonSerializer
            .SerializeToUtf8Bytes(equipment, AccountProtocol.Json)));

    /// <summary>
    /// Only "completed" and "cancelled" count as terminal, and a terminal conductor job may not
    /// keep an active freight leg.
    /// </summary>
    internal static bool ConductorTerminal(string stage) =>
        stage is "completed" or "cancelled";

    private static void ValidateConductors(OrganizationOperatingSessionState state)
    {
        var jobs = state.ConductorJobs;
        // Allows at most 128 jobs, requires schema version 4 or later once any job exists, and
        // needs unique conductor job ids. Engineer job ids must also be unique, so each engineer
        // job has at most one conductor job.
        if (jobs.IsDefault || jobs.Length > 128 || jobs.Any(row => row is null) ||
            (state.SchemaVersion < 4 && !jobs.IsEmpty) ||
            jobs.Select(row => row.ConductorJobId).Distinct().Count() != jobs.Length ||
            jobs.Select(row => row.EngineerJobId).Distinct().Count() != jobs.Length)
        {
            throw Invalid();
        }
        foreach (var row in jobs)
        {
            // For AssignmentGeneration, the range 0 to long.MaxValue - 1 is accepted. An operator
            // id must be present exactly when the generation is non-zero: generation 0 needs no
            // operator, while generation 2 needs a non-empty one. The stage is "held" exactly when
            // HoldText is set. Ready, completed and cancelled jobs must have both the briefing
            // reviewed and the consist confirmed.
            if (row.ConductorJobId == Guid.Empty || row.TrainId == Guid.Empty ||
                !state.Jobs.Any(job => job.JobId == row.EngineerJobId && job.TrainId == row.TrainId) ||
                row.Stage is not ("checking" or "held" or "ready" or "completed" or "cancelled") ||
                row.AssignmentGeneration is < 0 or long.MaxValue ||
                (row.LastAssignedOperatorId.HasValue ==
                    (row.AssignmentGeneration == 0)) ||
                (row.LastAssignedOperatorId == Guid.Empty) ||
                row.Equipment.IsDefaultOrEmpty ||
                row.Equipment.Length > MaximumDutyTenures ||
                row.Equipment.Any(item => item is null ||
                    item.RollingStockId == Guid.Empty ||
                    item.DeclaredPosition is < 0 ||
                    !EquipmentText(item.Name) || !EquipmentText(item.RoadName) ||
                    !EquipmentText(item.RoadNumber) ||
                    !EquipmentText(item.RollingStockType)) ||
                row.Equipment.Select(item => item.RollingStockId).Distinct().Count() != row.Equipment.Length ||
                row.ConsistSha256 != ConductorDigest(row.Equipment) ||
                row.Events.IsDefaultOrEmpty ||
                row.Events.Length > 128 ||
                (row.HoldText is not null && !Text(row.HoldText)) ||
                (row.Stage == "held") != (row.HoldText is not null) ||
                (row.Stage is "ready" or "completed" or "cancelled" &&
                    (!row.BriefingReviewed || !row.ConsistConfirmed)))
            {
                throw Invalid();
            }
            // Event sequences must run densely from 1, so the event at index 0 has sequence 1 and
            // the one at index 4 has sequence 5. No event may carry a later assignment generation
            // than its job.
            foreach (var (entry, index) in row.Events.Select(static (entry, index) => (entry, index)))
            {
                if (entry is null || entry.Sequence != index + 1 ||
                    entry.SessionId == Guid.Empty || entry.OperatorId == Guid.Empty ||
                    entry.Tick < 0 || entry.AssignmentGeneration is < 0 ||
                    entry.AssignmentGeneration > row.AssignmentGeneration ||
                    (entry.Text is not null && !Text(entry.Text)) ||
                    (entry.Allocations is { } alloc && (
                        entry.Kind != "passengers-allocated" ||
                        !SimulationPassengerProtocol.ValidAllocations(alloc))) ||
                    (entry.Kind == "passengers-allocated" && entry.Allocations is null) ||
                    entry.Kind is not ("created" or "claimed" or "briefing-reviewed" or
                    "consist-confirmed" or "ready" or "held" or "released" or "completed" or
                    "cancelled" or "orders-saved" or "switching-begun" or "order-executed" or
                    "return-started" or "switching-finished" or "passengers-boarded" or
                    "passengers-saved" or "platform-cleared" or "passengers-alighted" or
                    "service-cut-secured" or "platform-secured-for-switching" or
                    "station-passengers-accepted" or "passenger-ticket-validated" or
                    "passengers-allocated" or "parked-coaches-secured" or "ground-order-accepted"))
                {
                    throw Invalid();
                }
            }
            // These section validators run only after the row itself has passed every check above.
            ValidateConductorFreight(state, row);
            ValidatePassengers(state, row);
            ValidateServiceEquipment(state, row);
            ValidateStationCargo(state, row);
            ValidateGround(state, row);
        }
        // Station job ids must be unique across all conductor jobs, not just within one passenger
        // section. Jobs without a passenger section contribute nothing.
        var stations = jobs.SelectMany(
                row => row.Passenger?.Stations ?? System.Collections.Immutable.ImmutableArray<OrganizationStationPassengerState>.Empty)
            .ToArray();
        if (stations.Select(row => row.StationJobId).Distinct().Count() !=
            stations.Length)
        {
            throw Invalid();
        }
        // Ticket book ids are likewise unique across every job's passenger section.
        var books = jobs.SelectMany(row => row.Passenger?.TicketBooks
            ?? System.Collections.Immutable.ImmutableArray<OrganizationTicketBookState>.Empty).ToArray();
        if (books.Select(row => row.TicketBookId).Distinct().Count() != books.Length)
        {
            throw Invalid();
        }
        // Ticket ids are unique across all ticket books of all jobs combined.
        var tickets = books.SelectMany(book => book.Tickets).ToArray();
        if (tickets.Select(ticket => ticket.TicketId).Distinct().Count() != tickets.Length)
        {
            throw Invalid();
        }
    }

    /// <summary>
    /// Equipment labels must be non-null, at most 1024 characters, and free of control characters.
    /// </summary>
    private static bool EquipmentText(string text) =>
        text is not null && text.Length <= 1024 &&
            !text.Any(char.IsControl);

    /// <summary>
    /// Checks a conductor job's freight section against its engineer job. A null Freight means the
    /// job has no freight work and passes.
    /// </summary>
    private static void ValidateConductorFreight(OrganizationOperatingSessionState state,
        OrganizationConductorJobState row)
    {
        if (row.Freight is null)
        {
            return;
        }
        // The earlier Any check in ValidateConductors ensures a match exists. Single throws
        // InvalidOperationException on zero or several matches, which Read maps to Invalid().
        var job = state.Jobs.Single(job => job.JobId == row.EngineerJobId);
        // Freight requires schema version 5 or later, at most 32 orders with unique ids, and at
        // most 1024 car ids in total. An active leg and an anchor exist together, and Returning
        // needs an active leg. Leg -1 means the engineer job is still at its origin. Any other
        // active leg must equal the job's objective occurrence while the job is "arrived" and
        // acknowledged. Some order must target the active leg, and a completed job must have every
        // order completed.
        if (state.SchemaVersion < 5 ||
            row.Freight.Orders.IsDefault || row.Freight.Orders.Length > 32 ||
            row.Freight.Orders.Any(progress => progress?.Order is null) ||
            row.Freight.Orders.Select(progress => progress.Order.OrderId).Distinct().Count() !=
                row.Freight.Orders.Length ||
            row.Freight.Orders.Sum(progress => progress.Order.CarIds.IsDefault
                ? 0 : progress.Order.CarIds.Length) > 1024 ||
            row.Freight.ActiveLegIndex.HasValue != (row.Freight.Anchor is not null) ||
            (row.Freight.Returning && !row.Freight.ActiveLegIndex.HasValue) ||
            (row.Freight.ActiveLegIndex is { } active && (
                (active == -1
                    ? !ConductorOrigin(job)
                    : active != job.Movement.ObjectiveOccurrence || job.Stage != "arrived" ||
                        !job.ArrivalAcknowledged) ||
                ConductorTerminal(row.Stage) ||
                !row.Freight.Orders.Any(progress => progress.Order.LegIndex == active))) ||
            (row.Freight.Anchor is { } anchor && (
                anchor.EdgeId == Guid.Empty || anchor.BlockId == Guid.Empty ||
                !Distance(anchor.OffsetMm) ||
                (row.Freight.ActiveLegIndex == -1 &&
                    (anchor.EdgeId != job.Movement.StartEdgeId ||
                     anchor.BlockId != job.Movement.StartBlockId ||
                     Math.Abs(anchor.OffsetMm - job.Movement.StartOffsetMm) > .000001 ||
                     anchor.AlongEdge != job.Movement.StartAlongEdge ||
                     anchor.Forward != job.Movement.Forward)))) ||
            (row.Stage == "completed" &&
                row.Freight.Orders.Any(progress => !progress.CompletedMoveSequence.HasValue)))
        {
            throw Invalid();
        }
        // A single pass enforces three rules. Leg indices never decrease, completed move sequences
        // strictly increase, and no completed order follows an incomplete one. For example,
        // completions [3, 5, null, null] pass, while [3, null, 7] fails at the third order because
        // sawIncomplete is already set.
        var previousLeg = -1;
        var previousCompleted = 0L;
        var sawIncomplete = false;
        foreach (var progress in row.Freight.Orders)
        {
            var order = progress.Order;
            if (!ValidConductorOrder(order, job.LegCount) ||
                order.LegIndex < previousLeg ||
                (progress.CompletedMoveSequence is { } sequence &&
                    (sawIncomplete || sequence <= previousCompleted)))
            {
                throw Invalid();
            }
            previousLeg = order.LegIndex;
            if (progress.CompletedMoveSequence is { } completed)
            {
                previousCompleted = completed;
            }
            else
            {
                sawIncomplete = true;
            }
        }
    }

    /// <summary>
    /// A leg index may range from -1 to legCount - 1, so legCount 3 allows -1, 0, 1 and 2.
    /// Instructions are limited to 240 characters and exclude both control and surrogate
    /// characters. An order needs 1 to 512 distinct, non-empty car ids.
    /// </summary>
    internal static bool ValidConductorOrder(SimulationConductorFreightOrder order, int legCount) =>
        order.OrderId != Guid.Empty && order.LegIndex >= -1 && order.LegIndex < legCount &&
        order.Action is "setout-cars" or "pickup-cars" && order.CutId != Guid.Empty &&
        order.EdgeId != Guid.Empty && Distance(order.OffsetMm) &&
        order.Instructions is not null && order.Instructions.Length <= 240 &&
        !order.Instructions.Any(char.IsControl) &&
        !order.Instructions.Any(char.IsSurrogate) && !order.CarIds.IsDefaultOrEmpty &&
        order.CarIds.Length <= MaximumDutyTenures &&
        order.CarIds.All(id => id != Guid.Empty) &&
        order.CarIds.Distinct().Count() == order.CarIds.Length;

    /// <summary>
    /// The engineer job counts as at its origin only if it is "ready", unacknowledged, and its head
    /// is at occurrence 0 and span 0 within 0.000001 mm of the start offset. It must also have
    /// recorded no departure, pass, arrival, acknowledgement or continue event.
    /// </summary>
    internal static bool ConductorOrigin(OrganizationEngineerJobState job) =>
        job.Stage == "ready" && !job.ArrivalAcknowledged &&
        job.Movement.HeadOccurrence == 0 && job.Movement.ObjectiveOccurrence == 0 &&
        job.Movement.HeadSpanIndex == 0 &&
        Math.Abs(job.Movement.HeadOffsetMm - job.Movement.StartOffsetMm) <= .000001 &&
        !job.Events.Any(entry => entry.Kind is "departed" or "passed" or
            "arrived" or "arrival-acknowledged" or "continued");

    /// <summary>
    /// Returns the deserialized state only after the raw-JSON passes and Validate have all
    /// succeeded for the given layout.
    /// </summary>
    internal static OrganizationOperatingSessionState Read(string json, Guid layoutId)
    {
        try
        {
            // The size is measured in encoded bytes, so for example 600,000 characters of two-byte
            // UTF-8 text exceed the 1,048,576-byte cap.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > MaximumStateBytes)
            {
                throw Invalid();
            }
            // Nesting beyond depth 12 makes Parse throw JsonException, which the catch below maps
            // to Invalid().
            using var document = System.Text.Json.JsonDocument.Parse(json,
                new System.Text.Json.JsonDocumentOptions { MaxDepth = 12 });
            // The structural passes run against the raw element tree before any typed object
            // exists.
            Unique(document.RootElement);
            RequestShape(document.RootElement);
            ConductorShape(document.RootElement);
            YardmasterShape(document.RootElement);
            HostlerShape(document.RootElement);
            CrewDutyShape(document.RootElement);
            // Engineer job rows are shape-checked here only when "jobs" is present and is an
            // array. Other cases are left to deserialization and Validate.
            if (document.RootElement.TryGetProperty("jobs", out var rows) &&
                rows.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var row in rows.EnumerateArray())
                {
                    if (!row.TryGetProperty("events", out var events) ||
                        events.ValueKind != System.Text.Json.JsonValueKind.Array)
                    {
                        throw Invalid();
                    }
                    foreach (var entry in events.EnumerateArray())
                    {
                        Shape(entry, "sequence", "sessionId", "tick", "kind",
                            "legIndex", "operatorId", "assignmentGeneration", "text");
                    }
                    if (!row.TryGetProperty("movement", out var movement))
                    {
                        throw Invalid();
                    }
                    Shape(movement, "startEdgeId", "startOffsetMm",
                        "startAlongEdge", "startBlockId", "forward",
                        "headLegIndex", "headSpanIndex", "headOffsetMm", "marker");
                    // The marker's own fields are checked only when the movement actually carries
                    // a marker property.
                    if (movement.TryGetProperty("marker", out var marker))
                    {
                        Shape(marker, "geometrySha256", "objectiveLegIndex",
                            "targetBindingId");
                    }
                }
            }
            // A literal JSON null root deserializes to null and is rejected.
            var state = System.Text.Json.JsonSerializer.Deserialize<
                OrganizationOperatingSessionState>(document.RootElement, Json)
                ?? throw Invalid();
            Validate(state, layoutId);
            return state;
        }
        catch (Exception exception) when (exception is System.Text.Json.JsonException or
            InvalidOperationException or FormatException or OverflowException)
        {
            throw Invalid();
        }
    }
}
