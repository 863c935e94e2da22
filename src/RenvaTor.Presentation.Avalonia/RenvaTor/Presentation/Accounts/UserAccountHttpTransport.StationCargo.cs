/*
 * Checks data returned by the account service and sends block stop geometry requests. Schedule
 * snapshots are checked as typed records. Station cargo, service equipment and station passenger
 * payloads are checked as raw JSON trees. Each JSON validator is a static predicate that requires
 * every object to have exactly its listed properties (through CompleteKnownObject), checks each
 * field with a type helper and caps each array's length. Any failed check rejects the whole
 * payload. SendStopGeometryAsync posts either a read or a save request, limits and parses the
 * reply, checks the geometry's shape before deserializing it, and then runs the snapshot through
 * BlockStopGeometryValidation. JSON, encoding and HTTP failures become error codes, while
 * cancellation still propagates.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Accepts a schedule snapshot only if every condition holds. The revision must be positive,
    /// both arrays must be initialized and within their caps, and schedules may only be present
    /// when the catalog is. Active runs are also checked against the trains passed in.
    /// </summary>
    private static bool ValidScheduleSnapshot(SimulationScheduleSnapshot value,
        ImmutableArray<SimulationTrainObservation> trains)
    {
        // The per-row checks, including the null-row checks, come before the Distinct projections.
        // Because && short-circuits, the ScheduleId and RunId selectors never see a null row.
        return value.Revision > 0 && !value.Schedules.IsDefault &&
            value.Schedules.Length <= 4096 && !value.Runs.IsDefault &&
            value.Runs.Length <= AutomationMaximumDecisions &&
            (value.CatalogPresent || value.Schedules.IsEmpty) &&
            value.Schedules.All(row => row is not null &&
                row.ScheduleId != Guid.Empty &&
                ValidSimulationName(row.Name) &&
                row.LegCount is >= 0 and <= 4096 &&
                (row.LegCount != 0 || !string.IsNullOrWhiteSpace(row.RefusalReason)) &&
                (row.Pattern is null ||
                    (row.Pattern.RepeatCount > 0 &&
                     row.Pattern.Type is "none" or "cycle" or "shuttle" or "shunt")) &&
                (row.StartRetry is null ||
                    (row.StartRetry.WindowMs is >= 1000 and <= 2147483647000 &&
                     row.StartRetry.RemainingWindowMs is >= 0 &&
                     row.StartRetry.RemainingWindowMs <= row.StartRetry.WindowMs &&
                     row.StartRetry.Attempts >= 1 &&
                     row.StartRetry.RemainingRetryTicks > 0 && row.StartRetry.RemainingRetryTicks <=
                        (row.StartRetry.WindowMs + 99) / 100 &&
                     !string.IsNullOrEmpty(row.StartRetry.LastRefusal) &&
                     row.StartRetry.LastRefusal.Length <= 120))) &&
            value.Runs.All(row => row is not null &&
                row.RunId != Guid.Empty &&
                row.ScheduleId != Guid.Empty &&
                row.TrainId != Guid.Empty &&
                row.LegCount is >= 1 and <= 4096 &&
                row.DestinationBlockId != Guid.Empty &&
                row.StopsAtBlockId != Guid.Empty &&
                (row.ScheduleId != ScheduleRunToProtocol.DirectPathScheduleId ||
                    (row.DestinationBlockId is not null && row.LegCount == 1)) &&
                (row.StopsAtBlockId is null ||
                    (row.ScheduleId == ScheduleRunToProtocol.DirectPathScheduleId &&
                     row.StopsAtBlockId != row.DestinationBlockId)) &&
                row.LegIndex >= 0 &&
                row.LegIndex < row.LegCount &&
                row.RemainingDelayMs >= 0 &&
                (row.RemainingDistanceMm is null ||
                    (double.IsFinite(row.RemainingDistanceMm.Value) &&
                     row.RemainingDistanceMm.Value >= 0)) &&
                ValidScheduleStartRetry(row) &&
                ValidScheduleCycle(row) &&
                ValidScheduleShuttle(row) &&
                row.Status is "starting" or "arriving" or "recovery" or "expired" or
                    "waiting-route" or "moving" or "failed" or "dwell" or
                    "departure-delay" or "completing" or "cancelling" or
                    "taken-over" or "taking-over" or "completed" or "cancelled") &&
            value.Schedules.Select(row => row.ScheduleId).Distinct().Count() ==
                value.Schedules.Length &&
            value.Runs.Select(row => row.RunId).Distinct().Count() == value.Runs.Length &&
            value.Runs
                .Where(row => row.Status is "starting" or "waiting-route" or "moving" or
                    "arriving" or "dwell" or "departure-delay")
                .All(row => (row.ScheduleId == ScheduleRunToProtocol.DirectPathScheduleId ||
                    value.Schedules.Any(schedule => schedule.ScheduleId == row.ScheduleId &&
                        ValidActiveLegCount(schedule, row) &&
                        ValidActiveSchedulePattern(schedule, row))) &&
                    trains.Any(train => train.TrainId == row.TrainId));
    }

    /// <summary>
    /// Passes the snapshot reason, each schedule's refusal reason and each run's reason through
    /// SimulationReason. The `with` expressions build new records and leave every other field
    /// unchanged. A null snapshot returns null. Nothing is validated here, so validation has to be
    /// done separately.
    /// </summary>
    private static SimulationScheduleSnapshot NormalizeSchedules(
        SimulationScheduleSnapshot value)
    {
        return value is null
            ? null
            : value with
            {
                Reason = SimulationReason(value.Reason),
                Schedules = value.Schedules.Select(row => row with
                {
                    RefusalReason = SimulationReason(row.RefusalReason)
                }).ToImmutableArray(),
                Runs = value.Runs.Select(row => row with
                {
                    Reason = SimulationReason(row.Reason)
                }).ToImmutableArray(),
            };
    }

    /// <summary>
    /// A consignment object must have exactly these ten properties. Each property is checked with
    /// the helper for its type: GUID id, seven strings and three integers, including the origin and
    /// destination leg indexes.
    /// </summary>
    private static bool ValidSerializedCargoConsignment(JsonElement value)
    {
        return CompleteKnownObject(value, new[]
        {
            "consignmentId", "kind", "unit", "reference", "sender", "recipient",
            "description", "pieces", "originLegIndex", "destinationLegIndex",
        }, nameof(ValidSerializedCargoConsignment)) &&
            OperationsGuid(value, "consignmentId", false) &&
            OperationsString(value, "kind", false) &&
            OperationsString(value, "unit", false) &&
            OperationsString(value, "reference", false) &&
            OperationsString(value, "sender", false) &&
            OperationsString(value, "recipient", false) &&
            OperationsString(value, "description", false) &&
            ScheduleInteger(value, "pieces") &&
            ScheduleInteger(value, "originLegIndex") &&
            ScheduleInteger(value, "destinationLegIndex");
    }

    /// <summary>
    /// Each out variable (capacity, items, handling, events) is only assigned once its earlier
    /// checks pass. The event loop therefore runs only after this early-return guard has succeeded
    /// as a whole. Every item wraps a consignment that is checked by
    /// ValidSerializedCargoConsignment. The capacity, handling and events arrays are capped by the
    /// literal limits, and the items array by AutomationMaximumExcerpt.
    /// </summary>
    private static bool ValidSerializedStationCargo(JsonElement value)
    {
        // Capacity holds at most 32 rows, items 16, handling markers 32 and events 192.
        if (!CompleteKnownObject(value, new[]
            {
                "cargoJobId", "capacity", "items", "handling", "assignedOperatorId",
                "assignmentGeneration", "assignmentRequired", "events",
                "allowedActions", "reason",
            }, nameof(ValidSerializedStationCargo)) ||
            !OperationsGuid(value, "cargoJobId", false) ||
            !OperationsGuid(value, "assignedOperatorId", true) ||
            !OperationsLong(value, "assignmentGeneration") ||
            !OperationsBoolean(value, "assignmentRequired", false) ||
            !OperationsString(value, "reason", true) ||
            !OperationsStringArray(value, "allowedActions", 9) ||
            !value.TryGetProperty("capacity", out var capacity) ||
            capacity.ValueKind != JsonValueKind.Array || capacity.GetArrayLength() > 32 ||
            !capacity.EnumerateArray().All(row => CompleteKnownObject(row,
                    new[] { "rollingStockId", "maximumPieces" },
                    nameof(ValidSerializedStationCargo)) &&
                OperationsGuid(row, "rollingStockId", false) &&
                ScheduleInteger(row, "maximumPieces")) ||
            !value.TryGetProperty("items", out var items) ||
            items.ValueKind != JsonValueKind.Array || items.GetArrayLength() > AutomationMaximumExcerpt ||
            !items.EnumerateArray().All(row =>
                CompleteKnownObject(row, new[] { "consignment", "stage", "rollingStockId" },
                    nameof(ValidSerializedStationCargo)) &&
                row.TryGetProperty("consignment", out var consignment) &&
                ValidSerializedCargoConsignment(consignment) &&
                OperationsString(row, "stage", false) &&
                OperationsGuid(row, "rollingStockId", true)) ||
            !value.TryGetProperty("handling", out var handling) ||
            handling.ValueKind != JsonValueKind.Array || handling.GetArrayLength() > 32 ||
            !handling.EnumerateArray().All(row =>
                CompleteKnownObject(row, new[] { "rollingStockId", "legIndex", "open" },
                    nameof(ValidSerializedStationCargo)) &&
                OperationsGuid(row, "rollingStockId", false) &&
                ScheduleInteger(row, "legIndex") &&
                OperationsBoolean(row, "open", false)) ||
            !value.TryGetProperty("events", out var events) ||
            events.ValueKind != JsonValueKind.Array || events.GetArrayLength() > 192)
        {
            return false;
        }

        // Every cargo event must have exactly these thirteen properties. The leg index and
        // handled-piece count go through BaggageNullableInteger, while the sequence, tick and
        // assignment generation must be longs. An empty events array passes.
        return events.EnumerateArray().All(row =>
            CompleteKnownObject(row, new[]
            {
                "sequence", "sessionId", "tick", "kind", "operatorId",
                "assignmentGeneration", "consignmentId", "rollingStockId", "legIndex",
                "handledPieces", "evidence", "presentedReference", "recipient",
            }, nameof(ValidSerializedStationCargo)) &&
            OperationsLong(row, "sequence") &&
            OperationsGuid(row, "sessionId", false) &&
            OperationsLong(row, "tick") &&
            OperationsString(row, "kind", false) &&
            OperationsGuid(row, "operatorId", false) &&
            OperationsLong(row, "assignmentGeneration") &&
            OperationsGuid(row, "consignmentId", true) &&
            OperationsGuid(row, "rollingStockId", true) &&
            BaggageNullableInteger(row, "legIndex") &&
            BaggageNullableInteger(row, "handledPieces") &&
            OperationsString(row, "evidence", true) &&
            OperationsString(row, "presentedReference", true) &&
            OperationsString(row, "recipient", true));
    }

    /// <summary>
    /// Parked cuts are passed to the passenger-cut validator. There may be at most 96 unsecured
    /// unit GUIDs and at most 96 location rows. Each location checks its nested equipment and
    /// footprint with their own validators, along with its trains, cut, conductor reservation,
    /// handling flags and piece counts.
    /// </summary>
    private static bool ValidSerializedServiceEquipment(JsonElement value)
    {
        if (!CompleteKnownObject(value, new[]
            {
                "parkedCuts", "unsecuredUnitIds", "locations",
            }, nameof(ValidSerializedServiceEquipment)) ||
            !FreightGuidArray(value, "unsecuredUnitIds", 96) ||
            !value.TryGetProperty("parkedCuts", out var parkedCuts) ||
            !ValidSerializedParkedPassengerCuts(parkedCuts) ||
            !value.TryGetProperty("locations", out var locations) ||
            locations.ValueKind != JsonValueKind.Array || locations.GetArrayLength() > 96)
        {
            return false;
        }

        return locations.EnumerateArray().All(row =>
            CompleteKnownObject(row, new[]
            {
                "equipment", "trainId", "cutId", "serviceLegIndex", "footprint",
                "reservedConductorJobId", "securedForPickup", "baggageHandlingOpen",
                "cargoHandlingOpen", "loadedPieces", "maximumPieces",
            }, nameof(ValidSerializedServiceEquipment)) &&
            row.TryGetProperty("equipment", out var equipment) &&
            ValidSerializedFormationEquipment(equipment) &&
            OperationsGuid(row, "trainId", true) &&
            OperationsGuid(row, "cutId", true) &&
            BaggageNullableInteger(row, "serviceLegIndex") &&
            row.TryGetProperty("footprint", out var footprint) &&
            ValidSerializedPassengerSpans(footprint) &&
            OperationsGuid(row, "reservedConductorJobId", true) &&
            OperationsBoolean(row, "securedForPickup", false) &&
            OperationsBoolean(row, "baggageHandlingOpen", false) &&
            OperationsBoolean(row, "cargoHandlingOpen", false) &&
            ScheduleInteger(row, "loadedPieces") &&
            BaggageNullableInteger(row, "maximumPieces"));
    }

    /// <summary>
    /// A station report is an object with only a "groups" array, which holds at most
    /// AutomationMaximumExcerpt groups. Each group needs a GUID id, an integer present count and an
    /// accommodations string.
    /// </summary>
    private static bool ValidSerializedStationReport(JsonElement report)
    {
        if (!CompleteKnownObject(report, new[] { "groups" },
                nameof(ValidSerializedStationReport)) ||
            !report.TryGetProperty("groups", out var groups) ||
            groups.ValueKind != JsonValueKind.Array || groups.GetArrayLength() > AutomationMaximumExcerpt)
        {
            return false;
        }

        return groups.EnumerateArray().All(group =>
            CompleteKnownObject(group, new[] { "groupId", "presentCount", "accommodations" },
                nameof(ValidSerializedStationReport)) &&
            OperationsGuid(group, "groupId", false) &&
            ScheduleInteger(group, "presentCount") &&
            OperationsString(group, "accommodations", false));
    }

    /// <summary>
    /// The property must be present. A JSON null passes, and any other value must pass
    /// OperationsLong, which looks the property up again on the row. A missing property therefore
    /// fails, unlike an explicit null.
    /// </summary>
    private static bool StationNullableLong(JsonElement row, string name) =>
        row.TryGetProperty(name, out var value) &&
        (value.ValueKind == JsonValueKind.Null || OperationsLong(row, name));

    /// <summary>
    /// Uses explicit loops instead of LINQ so the first invalid station job or event returns at
    /// once. A null report is allowed, but any other report must pass ValidSerializedStationReport.
    /// The sequence fields may be null or a long. There may be at most 32 events and at most 4
    /// allowed actions.
    /// </summary>
    private static bool ValidSerializedStationPassengers(JsonElement stations)
    {
        if (stations.ValueKind != JsonValueKind.Array || stations.GetArrayLength() > AutomationMaximumExcerpt)
        {
            return false;
        }

        foreach (var row in stations.EnumerateArray())
        {
            if (!CompleteKnownObject(row, new[]
                {
                    "stationJobId", "legIndex", "role", "stage", "assignedOperatorId",
                    "assignmentGeneration", "assignmentRequired", "report",
                    "reportSequence", "acceptedReportSequence", "events",
                    "allowedActions", "reason",
                }, nameof(ValidSerializedStationPassengers)) ||
                !OperationsGuid(row, "stationJobId", false) ||
                !ScheduleInteger(row, "legIndex") ||
                !OperationsString(row, "role", false) ||
                !OperationsString(row, "stage", false) ||
                !OperationsGuid(row, "assignedOperatorId", true) ||
                !OperationsLong(row, "assignmentGeneration") ||
                !OperationsBoolean(row, "assignmentRequired", false) ||
                !row.TryGetProperty("report", out var report) ||
                (report.ValueKind != JsonValueKind.Null && !ValidSerializedStationReport(report)) ||
                !StationNullableLong(row, "reportSequence") ||
                !StationNullableLong(row, "acceptedReportSequence") ||
                !row.TryGetProperty("events", out var events) ||
                events.ValueKind != JsonValueKind.Array || events.GetArrayLength() > 32 ||
                !OperationsString(row, "reason", true) ||
                !OperationsStringArray(row, "allowedActions", 4))
            {
                return false;
            }

            // Each passenger event has exactly eight properties. Its report follows the same rule
            // as the job's report: null, or a fully valid report.
            foreach (var @event in events.EnumerateArray())
            {
                if (!CompleteKnownObject(@event, new[]
                    {
                        "sequence", "sessionId", "tick", "kind", "operatorId",
                        "assignmentGeneration", "report", "acceptedReportSequence",
                    }, nameof(ValidSerializedStationPassengers)) ||
                    !OperationsLong(@event, "sequence") ||
                    !OperationsGuid(@event, "sessionId", false) ||
                    !OperationsLong(@event, "tick") ||
                    !OperationsString(@event, "kind", false) ||
                    !OperationsGuid(@event, "operatorId", false) ||
                    !OperationsLong(@event, "assignmentGeneration") ||
                    !StationNullableLong(@event, "acceptedReportSequence") ||
                    !@event.TryGetProperty("report", out var eventReport) ||
                    (eventReport.ValueKind != JsonValueKind.Null &&
                        !ValidSerializedStationReport(eventReport)))
                {
                    return false;
                }
            }
        }

        // Also reached for an empty stations array, which counts as valid.
        return true;
    }

    /// <summary>
    /// A non-null save selects both the save body and the save endpoint; otherwise the read request
    /// is sent. Both callers get a BlockStopGeometryResult. Token, status, size and shape failures
    /// come back as StopGeometryFailure codes, not exceptions.
    /// </summary>
    internal async Task<BlockStopGeometryResult> SendStopGeometryAsync(
        ReadBlockStopGeometryRequest read, SaveBlockStopGeometryRequest save,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked before and after the token fetch, so a cancelled call never
            // builds or sends a request.
            cancellationToken.ThrowIfCancellationRequested();
            var scopedToken = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = scopedToken.Token;
            // Without a token, or with one that is not scoped to this client's base address, the
            // bearer is never sent and the caller sees "account_unpaired".
            if (bearer is null || !scopedToken.IsFor(httpClient.BaseAddress))
                return StopGeometryFailure("account_unpaired");
            var body = save is null
                ? JsonSerializer.SerializeToUtf8Bytes(read, AccountProtocol.Json)
                : JsonSerializer.SerializeToUtf8Bytes(save, AccountProtocol.Json);
            // Request bodies over 64 KiB are refused locally, before any network traffic.
            if (body.Length > 65536) return StopGeometryFailure("organization_stop_geometry_request_invalid");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                save is null
                    ? "/api/v1/organization-files/block-stop-geometry/read"
                    : "/api/v1/organization-files/block-stop-geometry/save");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // ResponseHeadersRead lets the status, Content-Length and media type be checked before
            // any body bytes are buffered.
            using var response = await httpClient.SendAsync(
                    request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            // A 401 invalidates exactly the bearer that was sent, so the provider will not hand it
            // out again, and reports the account as unpaired.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return StopGeometryFailure("account_unpaired");
            }
            // Rejects a declared length over 4 MiB or any media type other than application/json.
            // Other error statuses continue, because their JSON body still carries the result and
            // error message.
            if (response.Content.Headers.ContentLength > 4 * 1024 * 1024 ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
                return StopGeometryFailure("account_payload_invalid");
            // Buffers with a 4 MiB limit, which also caps bodies that declare no Content-Length.
            // The JSON nesting depth is capped at 12.
            await response.Content.LoadIntoBufferAsync(4 * 1024 * 1024, cancellationToken)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 12 });
            cancellationToken.ThrowIfCancellationRequested();
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return StopGeometryFailure("account_payload_invalid");
            // ReadFiles supplies the success flag, account, files and error message used to build
            // the result below.
            var files = ReadFiles(root, false, true, false, false, false, false);
            // "geometry" must be present and must be an object or null. A present object must pass
            // the exact-shape check before JsonSerializer sees it.
            if (!root.TryGetProperty("geometry", out var geometry) ||
                geometry.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
                return StopGeometryFailure("account_payload_invalid");
            if (geometry.ValueKind != JsonValueKind.Null && !ValidStopGeometryShape(geometry))
                return StopGeometryFailure("account_payload_invalid");
            var parsed = new BlockStopGeometryResult(files.Success, files.Account, files.Files,
                geometry.ValueKind == JsonValueKind.Null
                    ? null
                    : JsonSerializer.Deserialize<BlockStopGeometrySnapshot>(geometry, StopGeometryJson),
                files.ErrorMessage);
            // Reads as (error status and body claims success) or snapshot invalid. For example, a
            // 500 whose body reports success is rejected as "account_payload_invalid", as is any
            // result that BlockStopGeometryValidation refuses.
            return !response.IsSuccessStatusCode && parsed.Success
                || !BlockStopGeometryValidation.ValidSnapshot(parsed)
                ? StopGeometryFailure("account_payload_invalid")
                : parsed;
        }
        catch (JsonException) { return StopGeometryFailure("account_payload_invalid"); }
        catch (EncoderFallbackException) { return StopGeometryFailure("account_payload_invalid"); }
        catch (HttpRequestException failure)
        {
            // An HttpRequestException reporting ConfigurationLimitExceeded is treated as an
            // invalid payload. Any other HTTP failure returns "account_outcome_uncertain" instead
            // of a definite failure.
            return StopGeometryFailure(failure.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid" : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The snapshot must match BlockStopGeometrySnapshot exactly, with at most
    /// AutomationMaximumTreeExcerpt blocks. A null selectedBlock ends the check as valid. Otherwise
    /// the detail, its block summary, its edges, references and sources, and each binding's edit
    /// (with up to 32 markers) and its own sources must all match their record shapes.
    /// </summary>
    private static bool ValidStopGeometryShape(JsonElement value)
    {
        if (!ExactStopObject<BlockStopGeometrySnapshot>(value) ||
            !StopArray<BlockStopGeometryBlockSummary>(value, "blocks", AutomationMaximumTreeExcerpt, null))
            return false;
        var selected = value.GetProperty("selectedBlock");
        if (selected.ValueKind == JsonValueKind.Null) return true;
        return ExactStopObject<BlockStopGeometryDetail>(selected)
            && ExactStopObject<BlockStopGeometryBlockSummary>(selected.GetProperty("block"))
            && StopArray<BlockStopGeometryEdge>(selected, "edges", AutomationMaximumDecisions, null)
            && StopArray<BlockStopGeometryReference>(selected, "references", AutomationMaximumDecisions, null)
            && StopSourcesShape(selected, "sources")
            && StopArray<BlockStopGeometryBinding>(selected, "bindings", AutomationMaximumTreeExcerpt, row =>
                ExactStopObject<BlockStopGeometryEdit>(row.GetProperty("edit"))
                && StopArray<BlockStopGeometryMarker>(row.GetProperty("edit"), "markers", 32, null)
                && StopSourcesShape(row, "sources"));
    }

    /// <summary>
    /// A sources array holds at most AutomationMaximumDecisions sources, each exactly shaped and
    /// with at most 32 markers.
    /// </summary>
    private static bool StopSourcesShape(JsonElement owner, string name) =>
        StopArray<BlockStopGeometrySource>(owner, name, AutomationMaximumDecisions, source =>
            StopArray<BlockStopGeometrySourceMarker>(source, "markers", 32, null));

    /// <summary>
    /// Fails if the property is missing, is not an array, or has more than `bound` elements. Every
    /// element must exactly match T's shape and, when `child` is given, also pass it; a null
    /// `child` adds no check. An empty array passes.
    /// </summary>
    private static bool StopArray<T>(JsonElement owner, string name, int bound,
        Func<JsonElement, bool> child)
    {
        if (!owner.TryGetProperty(name, out var value) ||
            value.ValueKind != JsonValueKind.Array ||
            value.GetArrayLength() > bound)
            return false;
        return value.EnumerateArray().All(row =>
            ExactStopObject<T>(row) && (child?.Invoke(row) ?? true));
    }
}
