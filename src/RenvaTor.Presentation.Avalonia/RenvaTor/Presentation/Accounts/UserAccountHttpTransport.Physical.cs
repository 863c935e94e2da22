/*
 * Sends four kinds of authenticated JSON POST requests (hosted turnouts, industry, inspection and
 * mechanic) and turns each response into a typed result with a short error code. Each send method
 * follows the same pipeline: validate the request locally, obtain a bearer token from
 * tokenProvider, serialize and size-check the body, post it through httpClient, bound and parse
 * the reply, check its exact JSON shape, deserialize it, and match it back against the request and
 * path. The Shape helpers run on the parsed JsonDocument before any deserialization. Failures are
 * returned as result objects rather than thrown, except cancellation, which propagates to the
 * caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.App.Services.Pairing;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Produces one of four failure codes: the turnout request-invalid code, "account_unpaired",
    /// "account_payload_invalid" or "account_outcome_uncertain". Otherwise it returns the server's
    /// result, and only after shape and match checks pass. OperationCanceledException is not
    /// caught, so a cancelled call throws instead of returning a result.
    /// </summary>
    internal async Task<PhysicalHostedTurnoutResult> SendPhysicalHostedTurnoutsAsync(
        string path,
        PhysicalHostedTurnoutRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A request that fails the protocol check returns before any token is requested or any
            // byte is sent.
            if (!PhysicalHostedTurnoutProtocol.ValidRequest(intent, path))
            {
                return new PhysicalHostedTurnoutResult(
                    false,
                    null,
                    "physical_hosted_turnout_request_invalid");
            }

            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            // Token retrieval is awaited, so cancellation is checked again before the request is
            // built and sent.
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // Both a missing token and a token the attempt does not report as being for
            // httpClient.BaseAddress count as unpaired, so no Authorization header is sent in
            // either case.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return new PhysicalHostedTurnoutResult(false, null, "account_unpaired");

            // The same byte array is size-checked and then sent, so the limit applies to exactly
            // the bytes that go on the wire.
            var body = System.Text.Json.JsonSerializer.SerializeToUtf8Bytes(
                intent,
                AccountProtocol.Json);
            // 49152 bytes is 48 KiB. A 49153-byte body is reported as an invalid request and
            // nothing is sent.
            if (body.Length > 49152)
            {
                return new PhysicalHostedTurnoutResult(
                    false,
                    null,
                    "physical_hosted_turnout_request_invalid");
            }

            // A relative path is resolved against httpClient.BaseAddress, the same address the
            // token was checked against.
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // The physical bearer and Layout state must never become a private cache.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            // ResponseHeadersRead returns once the headers arrive, so the length and media-type
            // checks below run before any body bytes are buffered.
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // The exact token that was sent is handed back to the provider as rejected. Every
            // other status, including other errors, goes on to body parsing, because failure
            // bodies carry the error code.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalHostedTurnoutResult(false, null, "account_unpaired");
            }

            // JSON is bounded before allocation and parsed once through a strict shape. The result
            // is compared with the local request; transport success alone never commits it.
            if (response.Content.Headers.ContentLength > 1048576
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalHostedTurnoutResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            // A response with no Content-Length compares as not greater than 1048576 (1 MiB), so
            // it passes the header check; this buffer limit is then what bounds it. Going over the
            // limit surfaces as an HttpRequestException handled below.
            await response.Content.LoadIntoBufferAsync(
                1048576,
                cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            // MaxDepth 8 makes deeper nesting throw JsonException, which maps to
            // "account_payload_invalid".
            using var document = System.Text.Json.JsonDocument.Parse(bytes, new System.Text.Json.JsonDocumentOptions { MaxDepth = 8 });
            cancellationToken.ThrowIfCancellationRequested();
            // The shape check runs on the parsed document, so a payload with unexpected or missing
            // members never reaches the deserializer.
            if (!PhysicalHostedTurnoutShape(document.RootElement))
            {
                return new PhysicalHostedTurnoutResult(
                    false,
                    null,
                    "account_payload_invalid");
            }

            // Deserialization uses PhysicalHostedTurnoutJson, not the AccountProtocol.Json options
            // used to serialize the request.
            var result = JsonSerializer.Deserialize<PhysicalHostedTurnoutResult>(
                document.RootElement,
                PhysicalHostedTurnoutJson);
            // A non-success HTTP status is accepted only when the body itself reports failure. For
            // example, a 500 carrying success true becomes "account_payload_invalid", while a 400
            // carrying success false is returned as sent. Any accepted result must still match the
            // original intent and path.
            return result is not null
                && (response.IsSuccessStatusCode || !result.Success)
                && PhysicalHostedTurnoutValidation.Matches(result, intent, path)
                    ? result
                    : new PhysicalHostedTurnoutResult(
                        false,
                        null,
                        "account_payload_invalid");
        }
        catch (JsonException)
        {
            // Malformed JSON, JSON deeper than the allowed depth, and deserializer errors all end
            // here as an invalid payload.
            return new PhysicalHostedTurnoutResult(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException error)
        {
            // An error reported as a configuration limit being exceeded is treated as a bad
            // payload. Any other transport failure leaves it unknown whether the server acted,
            // hence "account_outcome_uncertain".
            return new PhysicalHostedTurnoutResult(
                false,
                null,
                error.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must have exactly success, panel and errorMessage. Panel is either null or an exact
    /// object whose clients member is an array of at most 500 rows, each passing ClientShape.
    /// </summary>
    private static bool PhysicalHostedTurnoutShape(JsonElement root)
    {
        // Exact passes this method's name to CompleteKnownObject as the context for every object
        // it checks here.
        bool Exact(JsonElement row, string[] fields)
            => CompleteKnownObject(row, fields, nameof(PhysicalHostedTurnoutShape));
        // A client row must pass UniqueKnownObject against eleven known names and must contain
        // each of the four required ones. The other seven names may be omitted.
        bool ClientShape(JsonElement row)
        {
            string[] required = ["clientId", "sourceId", "connectionId", "hu"];
            string[] known = required.Concat(["grantId", "actorId", "allowedTurnoutIds", "status",
                "reason", "pendingRequestId", "pendingResourceId"]).ToArray();
            if (!UniqueKnownObject(row, known, nameof(PhysicalHostedTurnoutShape))
                || required.Any(name => !row.TryGetProperty(name, out _)))
            {
                return false;
            }

            // allowedTurnoutIds may be absent, null, or an array of up to 500 strings. An array of
            // 501 strings, or one holding a number, rejects the whole payload.
            return !row.TryGetProperty("allowedTurnoutIds", out var allowed)
                || allowed.ValueKind == JsonValueKind.Null
                || allowed.ValueKind == JsonValueKind.Array && allowed.GetArrayLength() <= 500
                    && allowed.EnumerateArray().All(item => item.ValueKind == JsonValueKind.String);
        }

        // Because && binds tighter than ||, a null panel alone satisfies the right-hand side.
        // Otherwise the panel, its clients array and every client row must all pass, and the
        // root's GetProperty calls run only after Exact has accepted the root.
        return Exact(root, ["success", "panel", "errorMessage"]) &&
            (root.GetProperty("panel").ValueKind == JsonValueKind.Null ||
            Exact(root.GetProperty("panel"), ["organizationId", "mountId", "layoutId",
                "catalogRevision", "definitionRevision", "runtimeId", "sessionId", "revision",
                "clients", "catalogReason"])
                && root.GetProperty("panel").GetProperty("clients") is { ValueKind:
                JsonValueKind.Array } clients && clients.GetArrayLength() <= 500
                && clients.EnumerateArray().All(ClientShape));
    }

    /// <summary>
    /// Follows the same pipeline as SendPhysicalHostedTurnoutsAsync, with a 64 KiB request limit, a
    /// 4 MiB response limit, nesting depth 12 and industry-specific shape checks.
    /// </summary>
    internal async Task<PhysicalIndustryResult> SendPhysicalIndustryAsync(
        string path,
        PhysicalIndustryRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The request must pass both the protocol check and the validation check before a
            // token is requested.
            if (!PhysicalIndustryProtocol.ValidRequest(intent, path)
                || !PhysicalIndustryValidation.ValidRequest(intent, path))
            {
                return new PhysicalIndustryResult(false, null, "physical_industry_request_invalid");
            }

            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return new PhysicalIndustryResult(false, null, "account_unpaired");

            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            // 65536 bytes is 64 KiB; a larger serialized body is rejected as an invalid request
            // without being sent.
            if (body.Length > 65536)
                return new PhysicalIndustryResult(false, null, "physical_industry_request_invalid");

            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalIndustryResult(false, null, "account_unpaired");
            }
            // 4194304 bytes is 4 MiB. The same figure bounds the buffer below, so a response
            // without Content-Length gets the same ceiling.
            if (response.Content.Headers.ContentLength > 4194304
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalIndustryResult(false, null, "account_payload_invalid");
            }

            await response.Content.LoadIntoBufferAsync(
                4194304,
                cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            // The exact shape is checked before the result is deserialized and matched.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
            cancellationToken.ThrowIfCancellationRequested();
            // A shape failure returns immediately; only a conforming document is deserialized with
            // PhysicalIndustryJson.
            if (!PhysicalIndustryShape(document.RootElement))
                return new PhysicalIndustryResult(false, null, "account_payload_invalid");
            var result = JsonSerializer.Deserialize<PhysicalIndustryResult>(
                document.RootElement,
                PhysicalIndustryJson);
            // Same acceptance rule as for turnouts: a failure status is accepted only together
            // with success false, and the result must match the intent and path.
            return result is not null && (response.IsSuccessStatusCode || !result.Success)
                && PhysicalIndustryValidation.Matches(result, intent, path)
                ? result
                : new PhysicalIndustryResult(false, null, "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhysicalIndustryResult(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException error)
        {
            return new PhysicalIndustryResult(false, null,
                error.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid" : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must be an exact object with success, industry and errorMessage; the industry
    /// member is then checked as a snapshot.
    /// </summary>
    private static bool PhysicalIndustryShape(JsonElement root)
    {
        if (!ExactObject(root, ["success", "industry", "errorMessage"])) return false;
        return PhysicalIndustrySnapshotShape(root.GetProperty("industry"));
    }

    private static bool PhysicalIndustrySnapshotShape(JsonElement value)
    {
        // A null snapshot is accepted here without further checks.
        if (value.ValueKind == JsonValueKind.Null) return true;
        // The snapshot must be an exact six-member object whose organizationId, canChange and
        // changeReason pass their typed helpers, whose industry value passes
        // ValidSerializedIndustry, and whose cuts array stays within AutomationMaximumTreeExcerpt.
        // The accepted array comes back in cuts.
        if (!ExactObject(value, ["scope", "organizationId", "industry", "cuts", "canChange",
            "changeReason"])
            || !OperationsGuid(value, "organizationId", false)
            || !OperationsBoolean(value, "canChange", false)
            || !OperationsString(value, "changeReason", true)
            || !ValidSerializedIndustry(value.GetProperty("industry"))
            || !IndustryArray(value, "cuts", AutomationMaximumTreeExcerpt, out var cuts)) return false;
        var scope = value.GetProperty("scope");
        // Scope is checked against its list of known names. Only the mount, layout, runtime and
        // session ids and the two expected revisions get type checks here; the other listed names
        // face only the known-name check.
        if (!UniqueKnownObject(scope,
                ["mountId", "layoutId", "expectedCatalogRevision", "expectedDefinitionRevision",
                    "expectedRuntimeId", "expectedSessionId", "rollingStockId",
                    "outputConnectionId", "trainId", "currentBlockId", "occupiedBlockIds",
                    "facingForward", "forwardCommanded", "clockCommand", "episodeEraCode",
                    "facingEdgeId", "quickStart", "trackPowerOffConfirmed"],
                nameof(PhysicalIndustrySnapshotShape))
            || !OperationsGuid(scope, "mountId", false)
            || !OperationsGuid(scope, "layoutId", false)
            || !OperationsGuid(scope, "expectedRuntimeId", false)
            || !OperationsGuid(scope, "expectedSessionId", false)
            || !OperationsLong(scope, "expectedCatalogRevision")
            || !OperationsLong(scope, "expectedDefinitionRevision")) return false;
        // Cuts are checked last, after the cheaper scope checks, and one bad cut rejects the whole
        // snapshot.
        return cuts.EnumerateArray().All(PhysicalIndustryCutShape);
    }

    /// <summary>
    /// A cut must have exactly cutId, cars and lengthMm, with cars capped at
    /// MaximumOrganizationRows entries. Each car is then checked one by one.
    /// </summary>
    private static bool PhysicalIndustryCutShape(JsonElement cut)
    {
        if (!ExactObject(cut, ["cutId", "cars", "lengthMm"]) ||
            !OperationsGuid(cut, "cutId", false) ||
            !FormationNumber(cut, "lengthMm", false) ||
            !IndustryArray(cut, "cars", MaximumOrganizationRows, out var cars)) return false;
        foreach (var car in cars.EnumerateArray())
        {
            // Every car must have all seven listed members with their typed checks.
            // declaredPosition must be present and either null or accepted by ScheduleInteger; an
            // absent declaredPosition fails.
            if (!CompleteKnownObject(car, ["rollingStockId", "name", "roadName", "roadNumber",
                    "rollingStockType", "isLocomotive", "declaredPosition"],
                    nameof(PhysicalIndustryCutShape))
                || !OperationsGuid(car, "rollingStockId", false)
                || !OperationsString(car, "name", false)
                || !OperationsString(car, "roadName", false)
                || !OperationsString(car, "roadNumber", false)
                || !OperationsString(car, "rollingStockType", false)
                || !OperationsBoolean(car, "isLocomotive", false)
                || !car.TryGetProperty("declaredPosition", out var declared)
                    || declared.ValueKind != JsonValueKind.Null
                    && !ScheduleInteger(car, "declaredPosition")) return false;
        }
        // An empty cars array reaches here and is accepted.
        return true;
    }

    /// <summary>
    /// Follows the same pipeline as SendPhysicalIndustryAsync, except that responses may be up to
    /// 4456448 bytes and the reply carries an inspection snapshot.
    /// </summary>
    internal async Task<PhysicalInspectionResult> SendPhysicalInspectionAsync(
        string path,
        PhysicalInspectionRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalInspectionProtocol.ValidRequest(intent, path)
                || !PhysicalInspectionValidation.ValidRequest(intent, path))
            {
                return new PhysicalInspectionResult(
                    false, null, "physical_inspection_request_invalid");
            }

            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return new PhysicalInspectionResult(false, null, "account_unpaired");

            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            if (body.Length > 65536)
            {
                return new PhysicalInspectionResult(
                    false, null, "physical_inspection_request_invalid");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalInspectionResult(false, null, "account_unpaired");
            }

            // 4456448 bytes is 4 MiB plus 256 KiB (4194304 + 262144). This header check and the
            // buffer limit below use the same figure.
            if (response.Content.Headers.ContentLength > 4456448
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalInspectionResult(false, null, "account_payload_invalid");
            }

            await response.Content.LoadIntoBufferAsync(
                4456448,
                cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            // Depth 12 matches the industry path; deeper documents throw JsonException and become
            // "account_payload_invalid".
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalInspectionShape(document.RootElement))
                return new PhysicalInspectionResult(false, null, "account_payload_invalid");
            var result = JsonSerializer.Deserialize<PhysicalInspectionResult>(
                document.RootElement,
                PhysicalInspectionJson);
            return result is not null && (response.IsSuccessStatusCode || !result.Success)
                && PhysicalInspectionValidation.Matches(result, intent, path)
                ? result
                : new PhysicalInspectionResult(false, null, "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhysicalInspectionResult(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException error)
        {
            return new PhysicalInspectionResult(
                false,
                null,
                error.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must have exactly success, inspection and errorMessage before the nested snapshot
    /// is examined.
    /// </summary>
    private static bool PhysicalInspectionShape(JsonElement root)
    {
        if (!ExactObject(root, ["success", "inspection", "errorMessage"])) return false;
        return PhysicalInspectionSnapshotShape(root.GetProperty("inspection"));
    }

    private static bool PhysicalInspectionSnapshotShape(JsonElement value)
    {
        // Either the snapshot is null, or it has exactly control and inspection, with control
        // passing PhysicalControlSnapshotShape and inspection passing ValidSerializedInspection.
        // The control check runs first.
        return value.ValueKind == JsonValueKind.Null || ExactObject(value, ["control", "inspection"])
            && PhysicalControlSnapshotShape(value.GetProperty("control"))
            && ValidSerializedInspection(value.GetProperty("inspection"));
    }

    /// <summary>
    /// Same pipeline and limits as SendPhysicalInspectionAsync (64 KiB request, 4456448-byte
    /// response, depth 12), applied to mechanic requests and results.
    /// </summary>
    internal async Task<PhysicalMechanicResult> SendPhysicalMechanicAsync(
        string path,
        PhysicalMechanicRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalMechanicProtocol.ValidRequest(intent, path)
                || !PhysicalMechanicValidation.ValidRequest(intent, path))
            {
                return new PhysicalMechanicResult(false, null, "physical_mechanic_request_invalid");
            }

            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return new PhysicalMechanicResult(false, null, "account_unpaired");

            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            if (body.Length > 65536)
            {
                return new PhysicalMechanicResult(
                    false, null, "physical_mechanic_request_invalid");
            }

            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // Catalog and diagnostic evidence is account/control-specific and must never cache.
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalMechanicResult(false, null, "account_unpaired");
            }

            if (response.Content.Headers.ContentLength > 4456448
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalMechanicResult(false, null, "account_payload_invalid");
            }

            await response.Content.LoadIntoBufferAsync(
                4456448,
                cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 12 });
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalMechanicShape(document.RootElement))
                return new PhysicalMechanicResult(false, null, "account_payload_invalid");
            var result = JsonSerializer.Deserialize<PhysicalMechanicResult>(
                document.RootElement,
                PhysicalMechanicJson);
            // The result is accepted only under the shared rule: not null, a failure status paired
            // with success false, and a match against the intent and path through
            // PhysicalMechanicValidation.
            return result is not null && (response.IsSuccessStatusCode || !result.Success)
                && PhysicalMechanicValidation.Matches(result, intent, path)
                ? result
                : new PhysicalMechanicResult(false, null, "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhysicalMechanicResult(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException error)
        {
            return new PhysicalMechanicResult(false, null,
                error.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid" : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must have exactly success, mechanic and errorMessage; the mechanic member goes to
    /// the snapshot check.
    /// </summary>
    private static bool PhysicalMechanicShape(JsonElement root)
    {
        if (!ExactObject(root, ["success", "mechanic", "errorMessage"])) return false;
        return PhysicalMechanicSnapshotShape(root.GetProperty("mechanic"));
    }

    /// <summary>
    /// Mirrors PhysicalInspectionSnapshotShape, with ValidSerializedMechanic checking the inner
    /// member after the shared control check.
    /// </summary>
    private static bool PhysicalMechanicSnapshotShape(JsonElement value)
    {
        // A null snapshot alone is absence.
        return value.ValueKind == JsonValueKind.Null
            || ExactObject(value, ["control", "mechanic"])
            && PhysicalControlSnapshotShape(value.GetProperty("control"))
            && ValidSerializedMechanic(value.GetProperty("mechanic"));
    }
}
