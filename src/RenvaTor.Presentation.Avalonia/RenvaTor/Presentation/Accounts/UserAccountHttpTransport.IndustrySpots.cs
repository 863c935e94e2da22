/*
 * Sends authenticated account requests for industry spots, install milestones and interlocking
 * route definitions, and checks their JSON replies before trusting them. Each Send method follows
 * the same path: check cancellation, get a bearer token, confirm the token belongs to the client's
 * base address, send with no-store caching, drop a token the server rejects with 401, cap the body
 * size and media type, and parse with a depth limit. The raw JSON shape is checked before
 * deserializing, and the typed result is then checked for meaning. The static shape helpers
 * compose through IndustryArray and InspectionObject. Every failure comes back as a result
 * carrying a reason string, not as a thrown exception.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Accepts a work object only when UniqueKnownObject passes for the listed keys and every field
    /// passes its typed check. spotId is the only conditional field: when absent it passes, and
    /// when present it must pass OperationsGuid. carIds is capped at 512 entries by
    /// FreightGuidArray. The &amp;&amp; chain short-circuits, so the first failing check decides
    /// the result and later checks never run.
    /// </summary>
    private static bool IndustryService(JsonElement value) =>
        UniqueKnownObject(value, ["workId", "industryNodeId", "cutId", "carIds", "edgeId", "fromMm", "toMm", "operation", "commodity", "minimumCycles", "maximumCycles", "spotId"],
                          nameof(IndustryService)) &&
        (!value.TryGetProperty("spotId", out _) || OperationsGuid(value, "spotId", false)) &&
        OperationsGuid(value, "workId", false) && OperationsGuid(value, "industryNodeId", false) &&
        OperationsGuid(value, "cutId", false) && FreightGuidArray(value, "carIds", 512) &&
        OperationsGuid(value, "edgeId", false) && FormationNumber(value, "fromMm", false) && FormationNumber(value, "toMm", false) &&
        OperationsString(value, "operation", false) && OperationsString(value, "commodity", false) &&
        ScheduleInteger(value, "minimumCycles") && ScheduleInteger(value, "maximumCycles");

    /// <summary>
    /// Validates one industry site. Spots are checked, each through IndustrySpotShape, before edges
    /// are looked at, so a site with a bad spot fails without its edges being enumerated.
    /// </summary>
    private static bool IndustrySiteShape(JsonElement site)
    {
        // Upper bound on a site's edge array; 65536 edges pass and 65537 fail, because
        // IndustryArray compares with <=.
        const int MaximumEdges = 65536;
        // Any failing check here returns false straight away; only the per-edge checks remain
        // after this.
        if (!CompleteKnownObject(site, ["nodeId", "name", "edges", "spots"],
                                 nameof(IndustrySiteShape)) ||
            !OperationsGuid(site, "nodeId", false) || !OperationsString(site, "name", false) ||
            !IndustryArray(site, "spots", MaximumOrganizationRows, out var spots) ||
            !spots.EnumerateArray().All(IndustrySpotShape) ||
            !IndustryArray(site, "edges", MaximumEdges, out var edges)) return false;
        // An edge also carries its optional end names (null when the backend names none).
        return edges.EnumerateArray().All(edge => CompleteKnownObject(
            edge, ["edgeId", "name", "lengthMm", "bidirectional"], ["sourceName", "targetName"], nameof(IndustrySiteShape)) &&
            OperationsGuid(edge, "edgeId", false) && OperationsString(edge, "name", false) &&
            FormationNumber(edge, "lengthMm", false) && OperationsBoolean(edge, "bidirectional", false));
    }

    /// <summary>
    /// Returns false when the property is missing, is not an array, or holds more than maximum
    /// elements; the bound is inclusive. Callers enumerate array only after a true result, since on
    /// a missing property it holds no usable array.
    /// </summary>
    private static bool IndustryArray(JsonElement value, string name, int maximum, out JsonElement array) =>
        value.TryGetProperty(name, out array) && array.ValueKind == JsonValueKind.Array &&
        array.GetArrayLength() <= maximum;

    /// <summary>
    /// A null save selects the read endpoint and serializes read; a non-null save selects the save
    /// endpoint and serializes save alone, so read is ignored on that path.
    /// OperationCanceledException is not caught here, so cancellation propagates to the caller
    /// instead of becoming a reason string.
    /// </summary>
    internal async Task<IndustrySpotsResult> SendIndustrySpotsAsync(
        ReadIndustrySpotsRequest read, SaveIndustrySpotRequest? save,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            // Checked again after the token await, so a cancellation that arrived during token
            // retrieval stops the call before any request is built.
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // With no token, or one issued for a different base address, no request is sent and
            // the caller gets account_unpaired.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return IndustrySpotsFailure("account_unpaired");
            using var request = new HttpRequestMessage(
                HttpMethod.Post, save is null
                    ? "/api/v1/organization-files/industry-spots/read"
                    : "/api/v1/organization-files/industry-spots/save");
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            var payload = save is null ? JsonSerializer.SerializeToUtf8Bytes(read, AccountProtocol.Json)
                : JsonSerializer.SerializeToUtf8Bytes(save, AccountProtocol.Json);
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new("application/json");
            // ResponseHeadersRead lets the status, length and content type be checked before any
            // body bytes are buffered.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                                                     cancellationToken).ConfigureAwait(false);
            // The rejected bearer is handed back to the token provider before returning, so the
            // stale token is not offered again.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return IndustrySpotsFailure("account_unpaired");
            }
            // A missing Content-Length does not trip the pattern (null is not > the cap), so
            // chunked bodies are limited only by the buffer cap below. MediaType excludes
            // parameters such as charset, so "application/json; charset=utf-8" passes and
            // "text/json" fails.
            if (response.Content.Headers.ContentLength is > 20 * 1024 * 1024 ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
                return IndustrySpotsFailure("account_payload_invalid");
            // Buffers at most 20 MiB (20,971,520 bytes). A larger body raises an
            // HttpRequestException, which the catch below maps through its HttpRequestError.
            await response.Content.LoadIntoBufferAsync(20 * 1024 * 1024, cancellationToken)
                .ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            // Nesting deeper than 10 levels makes Parse throw JsonException, which becomes
            // account_payload_invalid.
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 10 });
            cancellationToken.ThrowIfCancellationRequested();
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
                return IndustrySpotsFailure("account_payload_invalid");
            var files = ReadFiles(root, false, false, true, false, false, false);
            // catalog must be present and must be either an object or null. An absent property, a
            // string or an array all fail here.
            if (!root.TryGetProperty("catalog", out var catalog) ||
                catalog.ValueKind is not JsonValueKind.Object and not JsonValueKind.Null)
                return IndustrySpotsFailure("account_payload_invalid");
            // A null catalog skips the shape check and later deserializes to a null snapshot; an
            // object must pass ValidIndustrySpotsShape before it is deserialized.
            if (catalog.ValueKind != JsonValueKind.Null && !ValidIndustrySpotsShape(catalog))
                return IndustrySpotsFailure("account_payload_invalid");
            var result = new IndustrySpotsResult(
                files.Success, files.Account, files.Files,
                catalog.ValueKind == JsonValueKind.Null ? null :
                    JsonSerializer.Deserialize<IndustrySpotsSnapshot>(catalog, IndustrySpotsJson),
                files.ErrorMessage);
            // && binds tighter than ||, so the reply is rejected when a non-success status claims
            // Success, or when ValidSnapshot fails. An error status with Success false passes
            // through, which lets the server's error message reach the caller.
            return !response.IsSuccessStatusCode && result.Success ||
                   !IndustrySpotsValidation.ValidSnapshot(result)
                ? IndustrySpotsFailure("account_payload_invalid") : result;
        }
        catch (JsonException) { return IndustrySpotsFailure("account_payload_invalid"); }
        catch (EncoderFallbackException) { return IndustrySpotsFailure("account_payload_invalid"); }
        catch (HttpRequestException exception) { return IndustrySpotsFailure(
            exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid" : "account_outcome_uncertain"); }
    }

    /// <summary>
    /// Checks the catalog object: sites are capped at 65536 and each goes through
    /// IndustrySiteShape, spots are capped at MaximumOrganizationRows, and carTypes must be an
    /// array of strings. The carTypes array has no length cap here, and the remaining listed fields
    /// get no typed check beyond CompleteKnownObject.
    /// </summary>
    private static bool ValidIndustrySpotsShape(JsonElement value) =>
        CompleteKnownObject(value, ["mountId", "organizationId", "layoutId", "catalogRevision",
                                    "definitionRevision", "layoutName", "sites", "spots",
                                    "carTypes", "editingAvailable", "editingReason"],
                                   nameof(ValidIndustrySpotsShape)) &&
        IndustryArray(value, "sites", 65536, out var sites) &&
        sites.EnumerateArray().All(IndustrySiteShape) &&
        IndustryArray(value, "spots", MaximumOrganizationRows, out var spots) &&
        spots.EnumerateArray().All(IndustrySpotShape) &&
        value.TryGetProperty("carTypes", out var cars) && cars.ValueKind == JsonValueKind.Array &&
        cars.EnumerateArray().All(type => type.ValueKind == JsonValueKind.String);

    /// <summary>
    /// A spot's acceptedCarTypes must be an array of strings no longer than
    /// AutomationMaximumTreeExcerpt. Its other fields are checked here only through
    /// CompleteKnownObject.
    /// </summary>
    private static bool IndustrySpotShape(JsonElement value) =>
        CompleteKnownObject(value, ["spotId", "industryNodeId", "name", "edgeId", "fromMm",
                                      "toMm", "capacityCars", "acceptedCarTypes", "operation",
                                      "commodity", "minimumCycles", "maximumCycles"],
                                   nameof(IndustrySpotShape)) &&
        IndustryArray(value, "acceptedCarTypes", AutomationMaximumTreeExcerpt, out var accepted) &&
        accepted.EnumerateArray().All(type => type.ValueKind == JsonValueKind.String);

    /// <summary>
    /// Null fails the property pattern. Otherwise the reason must be at most 120 characters, start
    /// with "organization_industry_spot" under ordinal comparison, and contain no control
    /// characters, so a trailing newline is enough to reject it.
    /// </summary>
    private static bool KnownIndustrySpotsReason(string? reason) => reason is
        { Length: <= 120 } known
        && known.StartsWith("organization_industry_spot", StringComparison.Ordinal)
        && !known.Any(char.IsControl);

    /// <summary>
    /// Builds the single failure shape: Success false, an Unauthenticated account snapshot carrying
    /// the reason, empty files, no catalog, and the reason repeated as the error message. Payload
    /// and transport failures therefore also report Unauthenticated.
    /// </summary>
    internal static IndustrySpotsResult IndustrySpotsFailure(string reason) =>
        new(false, new UserAccountSnapshot(UserAccountStatus.Unauthenticated, null, null, null, reason, false), OrganizationFilesSnapshot.Empty, null, reason);

    /// <summary>
    /// Checks the top-level inspection object first, then each work item together with its events,
    /// then findings, then protections. The first failure anywhere returns false.
    /// </summary>
    private static bool ValidSerializedInspection(System.Text.Json.JsonElement value)
    {
        if (!InspectionObject(value, ["sessionId", "trainId", "revision", "savedRevision", "equipment", "work",
                                      "findings", "protections", "canCreate", "createReason",
                                      "movementRefusal", "departureRefusal"]) ||
            !InspectionEquipment(value, "equipment") ||
            !IndustryArray(value, "work", UserAccountClient.MaxWork, out var work) ||
            !IndustryArray(value, "findings", AutomationMaximumDecisions, out var findings) ||
            !IndustryArray(value, "protections", UserAccountClient.MaxProtections, out var protected_))
            return false;
        foreach (var item in work.EnumerateArray())
        {
            // Each work item allows at most 11 allowedActions, all strings, and at most
            // UserAccountClient.MaxMovementEvents events, each checked field by field through
            // InspectionObject.
            if (!InspectionObject(item, ["inspectionId", "trainId", "status", "equipment", "assignedOperatorId",
                                         "lastAssignedOperatorId", "assignmentGeneration", "focusCarId",
                                         "focus", "sourceMatches", "readyForDeparture", "reason",
                                         "allowedActions", "events"]) ||
                !InspectionEquipment(item, "equipment") ||
                !IndustryArray(item, "allowedActions", 11, out var actions) ||
                actions.EnumerateArray().Any(action => action.ValueKind != JsonValueKind.String) ||
                !IndustryArray(item, "events", UserAccountClient.MaxMovementEvents, out var entries) ||
                entries.EnumerateArray().Any(entry => !InspectionObject(entry,
                    ["eventId", "sequence", "inspectionId", "sessionId", "tick", "operatorId",
                     "assignmentGeneration", "kind", "carId", "focus", "outcome", "severity",
                     "text", "findingId"])))
                return false;
        }
        // Findings get only InspectionObject's per-field checks. Each protection also has its
        // equipmentIds checked by FreightGuidArray, capped at UserAccountClient.MaxProtections.
        return findings.EnumerateArray().All(finding => InspectionObject(finding,
            ["findingId", "inspectionId", "rollingStockId", "focus", "severity", "report",
             "status", "reportSequence", "resolutionReport", "resolutionSequence",
             "reinspectionReport", "reinspectionSequence"])) &&
               protected_.EnumerateArray().All(flag => InspectionObject(flag,
                   ["inspectionId", "trainId", "ownerOperatorId", "equipmentIds", "appliedSequence"]) &&
                   FreightGuidArray(flag, "equipmentIds", UserAccountClient.MaxProtections));
    }

    /// <summary>
    /// Equipment arrays are capped at 512 entries, and every entry must pass
    /// ValidSerializedFormationEquipment.
    /// </summary>
    private static bool InspectionEquipment(System.Text.Json.JsonElement value, string name) =>
        IndustryArray(value, name, 512, out var array) &&
        array.EnumerateArray().All(ValidSerializedFormationEquipment);

    /// <summary>
    /// Runs CompleteKnownObject for the listed fields, then picks a typed check by each field's
    /// name. For example, "tick" goes to OperationsLong, "reinspectionSequence" may be null or a
    /// long, "canCreate" goes to OperationsBoolean, and "trainId" uses OperationsGuid with its flag
    /// false. "focusCarId" uses the same check with its flag true.
    /// </summary>
    private static bool InspectionObject(
        System.Text.Json.JsonElement value, string[] fields)
    {
        if (!CompleteKnownObject(value, fields, nameof(InspectionObject))) return false;
        foreach (var field in fields)
        {
            // Collection names such as "work" or "events" make the final || true without further
            // checking, because callers check their contents. Any other name, such as "status" or
            // "text", goes through OperationsString with its flag true.
            var valid = field is "revision" or "sequence" or "savedRevision" or
                "assignmentGeneration" or "tick" or "reportSequence" or "appliedSequence"
                ? OperationsLong(value, field)
                : field is "resolutionSequence" or "reinspectionSequence"
                    ? value.GetProperty(field).ValueKind == JsonValueKind.Null ||
                      OperationsLong(value, field)
                    : field is "canCreate" or "sourceMatches" or "readyForDeparture"
                    ? OperationsBoolean(value, field, false)
                    : field is "sessionId" or "trainId" or "eventId" or "inspectionId" or
                      "operatorId" or "ownerOperatorId" or "rollingStockId"
                    ? OperationsGuid(value, field, false)
                    : field is "assignedOperatorId" or "lastAssignedOperatorId" or
                      "focusCarId" or "carId" or "findingId"
                    ? OperationsGuid(value, field, true)
                    : field is "equipment" or "work" or "findings" or "protections" or "equipmentIds" or "allowedActions" or "events"
                    || OperationsString(value, field, true);
            if (!valid) return false;
        }
        return true;
    }

    /// <summary>
    /// Install milestones use a GET with no body. A missing token or a 401 returns the fixed
    /// InstallMilestonesUnavailable result, while payload and transport problems produce
    /// UnavailableMilestones with a reason.
    /// </summary>
    internal async Task<InstallMilestonesResult> SendInstallMilestonesAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return UserAccountClient.InstallMilestonesUnavailable;
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/install/milestones");
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            using var response = await httpClient.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return UserAccountClient.InstallMilestonesUnavailable;
            }
            // The size cap here is UserAccountClient.MaximumResponseBytes rather than a literal,
            // and a missing Content-Length again falls through to the buffer limit.
            if (response.Content.Headers.ContentLength is > UserAccountClient.MaximumResponseBytes ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
                return UserAccountClient.UnavailableMilestones("account_payload_invalid");
            await response.Content.LoadIntoBufferAsync(UserAccountClient.MaximumResponseBytes,
                cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes, new() { MaxDepth = 8 });
            cancellationToken.ThrowIfCancellationRequested();
            // The raw shape must pass before deserializing, so unknown or missing top-level keys
            // never reach the typed result.
            if (!InstallMilestonesShape(document.RootElement))
                return UserAccountClient.UnavailableMilestones("account_payload_invalid");
            var result = JsonSerializer.Deserialize<InstallMilestonesResult>(
                document.RootElement, AccountProtocol.Json);
            // The reply is rejected in three cases: a null result, a non-success status claiming
            // Success, or content that fails ValidMilestones.
            return result is null || (!response.IsSuccessStatusCode && result.Success)
                || !ValidMilestones(result)
                ? UserAccountClient.UnavailableMilestones("account_payload_invalid") : result;
        }
        catch (JsonException)
        { return UserAccountClient.UnavailableMilestones("account_payload_invalid"); }
        catch (EncoderFallbackException)
        { return UserAccountClient.UnavailableMilestones("account_payload_invalid"); }
        catch (HttpRequestException exception)
        { return UserAccountClient.UnavailableMilestones(
            exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid" : "account_outcome_uncertain"); }
    }

    /// <summary>
    /// milestones must be an array no longer than the number of known milestones,
    /// InstallMilestonesProtocol.All.Count, and every row is checked against the five listed row
    /// keys.
    /// </summary>
    internal static bool InstallMilestonesShape(JsonElement root)
    {
        return CompleteKnownObject(root, ["success", "organizationId", "milestones", "errorMessage"],
                                   nameof(InstallMilestonesShape)) &&
               root.GetProperty("milestones") is
               { ValueKind: JsonValueKind.Array } milestones &&
               milestones.GetArrayLength() <= InstallMilestonesProtocol.All.Count &&
               milestones.EnumerateArray().All(row =>
                   CompleteKnownObject(row, ["milestone", "occurredAtUtc", "layoutId", "state",
                                             "reason"], nameof(InstallMilestonesShape)));
    }

    /// <summary>
    /// IsDefault is tested first because a default ImmutableArray throws on Length or enumeration.
    /// On success each milestone name must appear once, so two "first_sign_in" rows give 1 distinct
    /// name against a Length of 2 and fail. Each timestamp must be UTC and strictly after the Unix
    /// epoch, and a layoutId must be present exactly when the milestone is not "first_sign_in". On
    /// failure there must be no rows, no organization and a non-empty error message.
    /// </summary>
    internal static bool ValidMilestones(InstallMilestonesResult result) =>
        !result.Milestones.IsDefault && (result.Success
            ? result.OrganizationId is { } id && id != Guid.Empty && result.ErrorMessage is null &&
              result.Milestones.Select(row => row.Milestone).Distinct().Count() == result.Milestones.Length &&
              result.Milestones.All(row =>
                  InstallMilestonesProtocol.All.Contains(row.Milestone) &&
                  InstallMilestonesProtocol.IsState(row.State) &&
                  row.OccurredAtUtc.Offset == TimeSpan.Zero &&
                  row.OccurredAtUtc > DateTimeOffset.UnixEpoch &&
                  row.LayoutId.HasValue == (row.Milestone != "first_sign_in") &&
                  (row.Reason?.Length ?? 0) <= 128)
            : result.Milestones.IsEmpty && result.OrganizationId is null &&
              result.ErrorMessage is { Length: > 0 });

    /// <summary>
    /// The intent is validated before any token lookup, so an invalid request never touches the
    /// token provider. Unlike the two methods above, EncoderFallbackException is not caught here.
    /// </summary>
    internal async Task<InterlockingRouteDefinitionResult> SendInterlockingRouteDefinitionsAsync(
        InterlockingRouteDefinitionRequest intent, CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!InterlockingRouteDefinitionProtocol.ValidRequest(intent))
                return UserAccountClient.RouteDefinitionsFailure(
                    "interlocking_route_definitions_request_invalid");
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return UserAccountClient.RouteDefinitionsFailure("account_unpaired");
            var payload = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            // The serialized payload's byte length is compared with MaximumOrganizationRows; a
            // payload longer than that is refused before sending.
            if (payload.Length > MaximumOrganizationRows)
                return UserAccountClient.RouteDefinitionsFailure(
                    "interlocking_route_definitions_request_invalid");
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "/api/v1/organization-files/interlocking-routes/read");
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            request.Content = new ByteArrayContent(payload);
            request.Content.Headers.ContentType = new("application/json");
            using var response = await httpClient.SendAsync(request,
                HttpCompletionOption.ResponseHeadersRead, cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return UserAccountClient.RouteDefinitionsFailure("account_unpaired");
            }
            // Caps the body at 8 MiB (8,388,608 bytes), both through the declared length and
            // through the buffer limit.
            if (response.Content.Headers.ContentLength is > 8 * 1024 * 1024 ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
                return UserAccountClient.RouteDefinitionsFailure("account_payload_invalid");
            await response.Content.LoadIntoBufferAsync(8 * 1024 * 1024,
                cancellationToken).ConfigureAwait(false);
            var responseBytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(responseBytes, new() { MaxDepth = 8 });
            cancellationToken.ThrowIfCancellationRequested();
            if (!InterlockingRouteDefinitionsShape(document.RootElement))
                return UserAccountClient.RouteDefinitionsFailure("account_payload_invalid");
            var result = JsonSerializer.Deserialize<InterlockingRouteDefinitionResult>(
                document.RootElement, InterlockingRoutesJson);
            // Matches also compares the result with the intent, so a success reply for another
            // mount, layout or revision is rejected.
            return result is null || (!response.IsSuccessStatusCode && result.Success) || !Matches(result, intent)
                ? UserAccountClient.RouteDefinitionsFailure("account_payload_invalid") : result;
        }
        catch (JsonException)
        { return UserAccountClient.RouteDefinitionsFailure("account_payload_invalid"); }
        catch (HttpRequestException exception)
        { return UserAccountClient.RouteDefinitionsFailure(
            exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid" : "account_outcome_uncertain"); }
    }

    /// <summary>
    /// Checks the raw route-definition reply without deserializing it. A null definitions value is
    /// accepted at once, and Matches then decides whether that fits the Success flag.
    /// </summary>
    internal static bool InterlockingRouteDefinitionsShape(JsonElement root)
    {
        const int MaximumRoutes = InterlockingRouteDefinitionProtocol.MaximumRoutes;
        const int MaximumRows = InterlockingRouteDefinitionProtocol.MaximumRowsPerRoute;
        if (!CompleteKnownObject(root, ["success", "definitions", "reason"],
                                 nameof(InterlockingRouteDefinitionsShape)))
            return false;
        var snapshot = root.GetProperty("definitions");
        if (snapshot.ValueKind == JsonValueKind.Null) return true;
        if (!CompleteKnownObject(snapshot, ["mountId", "layoutId", "definitionRevision", "routes"],
                                 nameof(InterlockingRouteDefinitionsShape)))
            return false;
        var routes = snapshot.GetProperty("routes");
        // At most MaximumRoutes routes. Each route's three arrays are individually limited to
        // MaximumRows entries.
        if (routes.ValueKind != JsonValueKind.Array || routes.GetArrayLength() > MaximumRoutes) return false;
        foreach (var route in routes.EnumerateArray())
        {
            if (!CompleteKnownObject(route, ["routeId", "name", "entranceSignalId", "exitSignalId",
                                             "controlPoint", "turnoutSettings", "pathBlockIds",
                                             "conflictingRouteIds"],
                                     nameof(InterlockingRouteDefinitionsShape)))
                return false;
            var point = route.GetProperty("controlPoint");
            // A control point may be null; when present it must pass CompleteKnownObject for id
            // and name.
            if (point.ValueKind != JsonValueKind.Null &&
                !CompleteKnownObject(point, ["id", "name"], nameof(InterlockingRouteDefinitionsShape)))
                return false;
            foreach (var name in new[] { "turnoutSettings", "pathBlockIds", "conflictingRouteIds" })
            {
                var values = route.GetProperty(name);
                if (values.ValueKind != JsonValueKind.Array || values.GetArrayLength() > MaximumRows)
                    return false;
            }
            // Only turnoutSettings rows are shape-checked here. pathBlockIds and
            // conflictingRouteIds are limited by length only.
            if (route.GetProperty("turnoutSettings").EnumerateArray()
                .Any(row => !CompleteKnownObject(row, ["turnoutId", "position"],
                                                 nameof(InterlockingRouteDefinitionsShape))))
                return false;
        }
        return true;
    }

    /// <summary>
    /// On success there must be no reason, and the definitions must echo the request's mount,
    /// layout and revision. Every route then needs a non-empty id, a non-null name, non-default
    /// arrays, and either no control point or one with a non-empty id and name. On failure there
    /// must be no definitions and a non-empty reason.
    /// </summary>
    private static bool Matches(InterlockingRouteDefinitionResult result,
                               InterlockingRouteDefinitionRequest intent) => result.Success
        ? result.Reason is null && result.Definitions is { } definitions &&
          definitions.MountId == intent.MountId && definitions.LayoutId == intent.LayoutId &&
          definitions.DefinitionRevision == intent.DefinitionRevision &&
          !definitions.Routes.IsDefault && definitions.Routes.All(route =>
              route.RouteId != Guid.Empty && route.Name is not null &&
              !route.TurnoutSettings.IsDefault && !route.PathBlockIds.IsDefault &&
              !route.ConflictingRouteIds.IsDefault &&
              (route.ControlPoint is null ||
               (route.ControlPoint.Id != Guid.Empty && route.ControlPoint.Name is { Length: > 0 })))
        : result.Definitions is null && result.Reason is { Length: > 0 };

    /// <summary>
    /// An owner without brakingObservations passes. A present value must be an array of at most
    /// AutomationMaximumTreeExcerpt entries, each passing ValidLocomotiveBrakingObservationShape,
    /// so an explicit JSON null fails.
    /// </summary>
    private static bool ValidLocomotiveBrakingObservationsShape(JsonElement owner)
    {
        if (!owner.TryGetProperty("brakingObservations", out var observations)) return true;
        if (observations.ValueKind != JsonValueKind.Array ||
            observations.GetArrayLength() > AutomationMaximumTreeExcerpt) return false;
        return observations.EnumerateArray().All(ValidLocomotiveBrakingObservationShape);
    }
}
