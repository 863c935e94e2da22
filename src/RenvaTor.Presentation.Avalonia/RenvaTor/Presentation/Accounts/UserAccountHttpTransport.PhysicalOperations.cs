/*
 * Sends three kinds of physical requests (operations, schedule and startup) over this transport's
 * shared httpClient and tokenProvider, and turns each reply into a result record whose third value
 * is an error code. Each send method follows the same path: it validates the request locally, gets
 * a bearer token tied to the client's base address, and sends a size-capped JSON POST. The reply
 * must then pass a length, media-type, depth and field-shape check before it is deserialized and
 * matched against the request. The static shape methods walk the parsed JsonDocument before any
 * typed deserialization runs. JSON and HTTP request failures become error codes instead of
 * exceptions, while cancellation reaches the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Posts an operations intent to path and returns the server's result only if it passes every
    /// local check; otherwise it returns a failed result with one of three codes:
    /// physical_operations_request_invalid, account_unpaired or account_payload_invalid. A
    /// transport failure gives account_outcome_uncertain instead, because the request may already
    /// have reached the server.
    /// </summary>
    internal async Task<PhysicalOperationsResult> SendPhysicalOperationsAsync(
        string path,
        PhysicalOperationsRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked before any work and again after each await. The resulting
            // OperationCanceledException is not caught by either handler below, so it reaches the
            // caller instead of becoming an error code.
            cancellationToken.ThrowIfCancellationRequested();
            // An intent that fails the protocol check is rejected before a token is requested, so
            // no network call is made for it.
            if (!PhysicalOperationsProtocol.ValidRequest(intent, path))
            {
                return new PhysicalOperationsResult(
                    false,
                    null,
                    "physical_operations_request_invalid");
            }
            // The token result carries both the token and what it was issued for. Both are checked
            // before anything is sent.
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // A missing token, or one whose attempt does not match this client's BaseAddress, is
            // reported as account_unpaired. The bearer is then never sent to a host it was not
            // obtained for.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return new PhysicalOperationsResult(
                    false,
                    null,
                    "account_unpaired");
            }
            // The intent is serialized with the shared account protocol options, and the byte
            // length is checked before the request is built. For example, a 70,000-byte body
            // exceeds the 65,536-byte cap and is rejected locally with the request-invalid code.
            var body = JsonSerializer.SerializeToUtf8Bytes(
                intent,
                AccountProtocol.Json);
            if (body.Length > 65536)
            {
                return new PhysicalOperationsResult(
                    false,
                    null,
                    "physical_operations_request_invalid");
            }
            // The request and response are disposed when the method leaves on any path, including
            // the early returns that follow the send.
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                bearer);
            // The no-store directive is set on every send in this file, together with the bearer
            // header.
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoStore = true
            };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
            // ResponseHeadersRead returns as soon as the headers arrive. This lets the status,
            // length and media-type checks below reject a reply before its body is read.
            using var response = await httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            // On a 401 the exact token that was sent is handed back to the provider as rejected.
            // The call then reports unpaired and does not retry with a new token.
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalOperationsResult(
                    false,
                    null,
                    "account_unpaired");
            }
            // A declared length above 4,456,448 bytes, or any media type other than
            // application/json, is rejected before buffering. When no Content-Length is sent, the
            // comparison with null is false, so the buffering limit on the next step is what
            // bounds the body.
            if (response.Content.Headers.ContentLength > 4456448L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalOperationsResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            // Buffering with the same cap means a body without a declared length still cannot grow
            // past 4,456,448 bytes. Going past it raises an HttpRequestException, which the
            // handler below maps to account_payload_invalid.
            await response.Content.LoadIntoBufferAsync(
                    4456448L,
                    cancellationToken)
                .ConfigureAwait(false);
            // The depth limit comes from PhysicalOperationsMaximumJsonDepth. A document nested
            // deeper makes Parse throw JsonException, which is reported as
            // account_payload_invalid.
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken)
                    .ConfigureAwait(false),
                new JsonDocumentOptions
                {
                    MaxDepth = PhysicalOperationsMaximumJsonDepth
                });
            cancellationToken.ThrowIfCancellationRequested();
            // The raw shape is checked before typed deserialization. This means field names and
            // array sizes are verified on the JsonElement tree, not inferred from defaults in the
            // deserialized record.
            if (!PhysicalOperationsShape(document.RootElement))
            {
                return new PhysicalOperationsResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            var result = JsonSerializer.Deserialize<PhysicalOperationsResult>(
                document.RootElement,
                PhysicalOperationsJson);
            // A reply is accepted only if it deserialized, its status agrees with its body and it
            // matches the intent and path. A non-2xx status may carry only a failure result. For
            // example, a 409 with success false is returned as is, but a 500 that claims success
            // is replaced by account_payload_invalid.
            return result is not null &&
                   (response.IsSuccessStatusCode || !result.Success) &&
                   PhysicalOperationsValidation.Matches(result, intent, path, null, null)
                ? result
                : new PhysicalOperationsResult(
                    false,
                    null,
                    "account_payload_invalid");
        }
        catch (JsonException)
        {
            // Malformed JSON, JSON past the depth limit and deserialization mismatches all end
            // here as a payload error.
            return new PhysicalOperationsResult(
                false,
                null,
                "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // An HTTP error that is a configuration limit, such as the buffer cap being exceeded,
            // means the reply was too large, which counts as a payload error. Any other request
            // error leaves the server-side effect unknown, so it is reported as
            // account_outcome_uncertain.
            return new PhysicalOperationsResult(
                false,
                null,
                exception.HttpRequestError ==
                    HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must be exactly the three result fields. Its operations member is then checked by
    /// the snapshot shape, which accepts null.
    /// </summary>
    private static bool PhysicalOperationsShape(JsonElement root)
    {
        if (!ExactObject(
                root,
                "success",
                "operations",
                "errorMessage"))
        {
            return false;
        }
        return PhysicalOperationsSnapshotShape(
            root.GetProperty("operations"));
    }

    /// <summary>
    /// A null snapshot is valid, as in a failed result. Otherwise the snapshot must have the ten
    /// listed fields, and its control, operations and ground staffing members must each pass their
    /// own checks. The || chain stops at the first failing check, so later GetProperty calls run
    /// only on an object that has passed the field check.
    /// </summary>
    private static bool PhysicalOperationsSnapshotShape(
        JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        if (!ExactObject(
                value,
                "control",
                "operatingSessionId",
                "profile",
                "status",
                "revision",
                "savedRevision",
                "operations",
                "reason",
                "completedTick",
                "groundStaffing") ||
            !PhysicalControlSnapshotShape(
                value.GetProperty("control")) ||
            !ValidSerializedOperations(
                value.GetProperty("operations")))
        {
            return false;
        }
        return PhysicalGroundStaffingShape(
            value.GetProperty("groundStaffing"));
    }

    /// <summary>
    /// Ground staffing must be an array of at most AutomationMaximumDecisions rows. Each row has a
    /// candidates array, and the assignment inside it may be null.
    /// </summary>
    private static bool PhysicalGroundStaffingShape(
        JsonElement rows)
    {
        // The kind test comes first because GetArrayLength throws on a non-array element. The ||
        // chain makes sure a non-array never reaches that call.
        if (rows.ValueKind != JsonValueKind.Array ||
            rows.GetArrayLength() > AutomationMaximumDecisions)
        {
            return false;
        }
        // Each row is checked in full: its own fields, then every candidate's fields, then the
        // assignment and its events. The first failure at any level rejects the whole document.
        foreach (var row in rows.EnumerateArray())
        {
            if (!ExactObject(
                    row,
                    "groundJobId",
                    "candidates",
                    "assignment",
                    "reason") ||
                row.GetProperty("candidates").ValueKind != JsonValueKind.Array)
            {
                return false;
            }
            foreach (var candidate in row.GetProperty("candidates")
                         .EnumerateArray())
            {
                if (!ExactObject(
                        candidate,
                        "personaId",
                        "templateId",
                        "name",
                        "era",
                        "skillLevel",
                        "reason"))
                {
                    return false;
                }
            }
            // A null assignment means the job has no one assigned. The row is then complete after
            // its candidates, and the loop moves to the next row.
            var assignment = row.GetProperty("assignment");
            if (assignment.ValueKind == JsonValueKind.Null)
            {
                continue;
            }
            if (!ExactObject(
                    assignment,
                    "groundJobId",
                    "personaId",
                    "templateId",
                    "name",
                    "era",
                    "generation",
                    "assignmentRequired",
                    "pendingOrderId",
                    "events") ||
                assignment.GetProperty("events").ValueKind !=
                    JsonValueKind.Array)
            {
                return false;
            }
            // Every authored event in an assignment must have exactly the eight listed fields. An
            // empty events array passes.
            foreach (var authored in assignment.GetProperty("events")
                         .EnumerateArray())
            {
                if (!ExactObject(
                        authored,
                        "sequence",
                        "sessionId",
                        "tick",
                        "action",
                        "personaId",
                        "requestedByOperatorId",
                        "generation",
                        "orderId"))
                {
                    return false;
                }
            }
        }
        return true;
    }
    /// <summary>
    /// Takes the expected field names as a params list and delegates to CompleteKnownObject,
    /// passing its own name as the label, so the shape checks above can list fields inline.
    /// </summary>
    private static bool ExactObject(
        JsonElement row,
        params string[] fields) =>
        CompleteKnownObject(row, fields, nameof(ExactObject));
    /// <summary>
    /// Sends a schedule intent with the same steps as the operations send. It differs in its
    /// limits: a 4,096-byte request cap, a 1,310,720-byte reply cap and a fixed parse depth of 11.
    /// It also uses the schedule-specific shape check and match.
    /// </summary>
    internal async Task<PhysicalScheduleResult> SendPhysicalScheduleAsync(
        string path,
        PhysicalScheduleRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalScheduleProtocol.ValidRequest(intent, path))
            {
                return new PhysicalScheduleResult(
                    false,
                    null,
                    "physical_schedule_request_invalid");
            }
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return new PhysicalScheduleResult(
                    false,
                    null,
                    "account_unpaired");
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(
                intent,
                AccountProtocol.Json);
            if (body.Length > 4096)
            {
                return new PhysicalScheduleResult(
                    false,
                    null,
                    "physical_schedule_request_invalid");
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoStore = true
            };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
            // As in the operations send, reading only the headers first lets a 401, an oversized
            // declared length or a wrong media type end the call before the body is downloaded.
            using var response = await httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalScheduleResult(
                    false,
                    null,
                    "account_unpaired");
            }
            // The same null-length rule applies here: with no Content-Length header, only the
            // 1,310,720-byte buffering limit below bounds the reply.
            if (response.Content.Headers.ContentLength > 1310720L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalScheduleResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            await response.Content.LoadIntoBufferAsync(
                    1310720L,
                    cancellationToken)
                .ConfigureAwait(false);
            // The control snapshot it carries sits one level below the control read's (depth 10), its train tags' cell ids at 11.
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken)
                    .ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 11 });
            cancellationToken.ThrowIfCancellationRequested();
            // Shape validation runs on the parsed tree before deserializing to
            // PhysicalScheduleResult, so unexpected or missing fields are rejected as a payload
            // error.
            if (!PhysicalScheduleShape(document.RootElement))
            {
                return new PhysicalScheduleResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            var result = JsonSerializer.Deserialize<PhysicalScheduleResult>(
                document.RootElement,
                PhysicalScheduleJson);
            // As with operations, a failure status may carry only a failure result, and the result
            // must pass PhysicalScheduleValidation.Matches against the intent and path.
            return result is not null &&
                   (response.IsSuccessStatusCode || !result.Success) &&
                   PhysicalScheduleValidation.Matches(result, intent, path, null, null)
                ? result
                : new PhysicalScheduleResult(
                    false,
                    null,
                    "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhysicalScheduleResult(
                false,
                null,
                "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new PhysicalScheduleResult(
                false,
                null,
                exception.HttpRequestError ==
                    HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Checks the schedule reply from the root down: the root result fields, then a schedules
    /// snapshot that may be null, its control snapshot, the schedule rows, the runs and the last
    /// command.
    /// </summary>
    private static bool PhysicalScheduleShape(JsonElement root)
    {
        // The root takes a second field list, the same form the run rows use for fields that are
        // written only when set. Here it contains blockId.
        if (!CompleteKnownObject(
                root,
                new[] { "success", "schedules", "errorMessage" },
                new[] { "blockId" },
                nameof(PhysicalScheduleShape)))
        {
            return false;
        }
        var value = root.GetProperty("schedules");
        // A null snapshot ends the check successfully, so failure replies without schedule data
        // are accepted at this stage.
        if (value.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // The snapshot's nine fields are checked before its control member is read. Because ||
        // stops early, GetProperty("control") runs only after the field check has passed.
        if (!ExactScheduleObject(
                value,
                new[]
                {
                    "control",
                    "revision",
                    "savedStateRevision",
                    "catalogPresent",
                    "schedules",
                    "runs",
                    "lastCommand",
                    "reason",
                    "catalogReason"
                }) ||
            !PhysicalControlSnapshotShape(value.GetProperty("control")))
        {
            return false;
        }
        // The three members are read once here and checked in the single expression below.
        var rows = value.GetProperty("schedules");
        var runs = value.GetProperty("runs");
        var lastCommand = value.GetProperty("lastCommand");
        // The expression is evaluated left to right and stops at the first false, so each array's
        // kind is confirmed before GetArrayLength or EnumerateArray is called on it. Schedules may
        // hold at most 500 rows and runs at most AutomationMaximumDecisions. Each run's
        // lastArrival must be null or pass PhysicalScheduleArrivalShape, and lastCommand must be
        // null or an object with exactly the nine listed fields.
        return rows.ValueKind == JsonValueKind.Array &&
               rows.GetArrayLength() <= 500 &&
               rows.EnumerateArray().All(row =>
                   ExactScheduleObject(
                       row,
                       new[]
                       {
                           "scheduleId",
                           "name",
                           "type",
                           "repeatCount",
                           "legCount",
                           "startBlockId",
                           "startName",
                           "destinationBlockId",
                           "destinationName",
                           "reason"
                       })) &&
               runs.ValueKind == JsonValueKind.Array &&
               runs.GetArrayLength() <= AutomationMaximumDecisions &&
               runs.EnumerateArray().All(row =>
                   CompleteKnownObject(
                       row,
                       new[]
                       {
                           "runId",
                           "scheduleId",
                           "trainId",
                           "status",
                           "legIndex",
                           "legCount",
                           "currentBlockId",
                           "targetBlockId",
                           "routeId",
                           "remainingDelayMs",
                           "requestedSpeedStep",
                           "lastArrival",
                           "allowedActions",
                           "reason"
                       },
                       // Written only when set: a run-to's destination, a successor, marker notes.
                       new[] { "runToDestinationBlockId", "successor", "markerNotes" },
                       nameof(PhysicalScheduleShape)) &&
                   (row.GetProperty("lastArrival").ValueKind ==
                       JsonValueKind.Null ||
                       PhysicalScheduleArrivalShape(row.GetProperty("lastArrival")))) &&
               (lastCommand.ValueKind == JsonValueKind.Null ||
                   ExactScheduleObject(
                       lastCommand,
                       new[]
                       {
                           "commandId",
                           "action",
                           "operatorId",
                           "runId",
                           "scheduleId",
                           "trainId",
                           "requestedSpeedStep",
                           "status",
                           "reason"
                       }));
    }
    /// <summary>
    /// Sends a startup intent with the same steps as the other two sends. Its request validation
    /// and match come from PhysicalStartupValidation, the reply cap is 2,097,152 bytes and the
    /// parse depth is AutomationMaximumExcerpt. Its match call passes one null argument where the
    /// other two pass two.
    /// </summary>
    internal async Task<PhysicalStartupResult> SendPhysicalStartupAsync(
        string path,
        PhysicalStartupRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalStartupValidation.ValidRequest(intent, path))
            {
                return new PhysicalStartupResult(
                    false,
                    null,
                    "physical_startup_request_invalid");
            }
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return new PhysicalStartupResult(
                    false,
                    null,
                    "account_unpaired");
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(
                intent,
                AccountProtocol.Json);
            // Startup intents share the schedule cap of 4,096 serialized bytes. For example, a
            // 5,000-byte body returns physical_startup_request_invalid without contacting the
            // server.
            if (body.Length > 4096)
            {
                return new PhysicalStartupResult(
                    false,
                    null,
                    "physical_startup_request_invalid");
            }
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            request.Headers.Authorization = new AuthenticationHeaderValue(
                "Bearer",
                bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue
            {
                NoStore = true
            };
            request.Content = new ByteArrayContent(body);
            request.Content.Headers.ContentType =
                new MediaTypeHeaderValue("application/json");
            using var response = await httpClient.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalStartupResult(
                    false,
                    null,
                    "account_unpaired");
            }
            // A declared length above 2,097,152 bytes, or a non-JSON media type, is rejected.
            // Bodies with no declared length are bounded by the buffering call that follows.
            if (response.Content.Headers.ContentLength > 2097152L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalStartupResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            await response.Content.LoadIntoBufferAsync(
                    2097152L,
                    cancellationToken)
                .ConfigureAwait(false);
            // The depth limit here is the AutomationMaximumExcerpt value, so a deeper reply fails
            // in Parse and is reported through the JsonException handler.
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken)
                    .ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = AutomationMaximumExcerpt });
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalStartupShape(document.RootElement))
            {
                return new PhysicalStartupResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            var result = JsonSerializer.Deserialize<PhysicalStartupResult>(
                document.RootElement,
                PhysicalStartupJson);
            // A failure status may carry only a failure result, and the result must also match the
            // intent and path under the startup rules.
            return result is not null &&
                   (response.IsSuccessStatusCode || !result.Success) &&
                   PhysicalStartupValidation.Matches(result, intent, path, null)
                ? result
                : new PhysicalStartupResult(
                    false,
                    null,
                    "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhysicalStartupResult(
                false,
                null,
                "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new PhysicalStartupResult(
                false,
                null,
                exception.HttpRequestError ==
                    HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Checks the startup reply: the root result fields, then a startup snapshot that may be null.
    /// The snapshot's required core fields, its optional fields, its all-or-none catalog group, its
    /// hold reasons and a reset block that may be null are each checked.
    /// </summary>
    private static bool PhysicalStartupShape(JsonElement root)
    {
        // After the root field check, TryGetProperty gives a second guard that startup is present,
        // so reading it below cannot fail on a missing key.
        if (!CompleteKnownObject(
                root,
                new[] { "success", "startup", "errorMessage" },
                nameof(PhysicalStartupShape)) ||
            !root.TryGetProperty("startup", out var startup))
        {
            return false;
        }
        if (startup.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // The core fields must all be present. The condition below tests each one with
        // TryGetProperty as well as passing the full allowed list to UniqueKnownObject.
        var coreFields = new[]
        {
            "mountId",
            "organizationId",
            "layoutId",
            "catalogRevision",
            "definitionRevision",
            "runtimeId",
            "sessionId",
            "revision",
            "phase",
            "ownsRuntime",
            "movementHeld",
            "savedStateRevision",
            "restoredTrains",
            "restoredConsists",
            "unconfirmedManualTurnouts",
            "stateStartupPolicy",
            "deviceResetPolicy",
            "holdReasons",
            "reset",
            "reason"
        };
        // The order of these catalog fields matters. PhysicalStartupCatalogShape pairs each entry
        // by index with its own row field list: roster, connections, blocks, trains.
        var catalogFields = new[]
        {
            "roster",
            "connections",
            "blocks",
            "trains"
        };
        // The allowed set is the core, catalog and six optional fields. Beyond that: every core
        // field must be present; trackPowerBasis, when present, must be a string or null; clock,
        // when present, must pass ValidSerializedClock; the catalog must be all present or all
        // absent; holdReasons must be an array of at most 128 entries; and reset must be present.
        // Because && binds tighter than ||, each "present and invalid" pair is grouped as
        // intended.
        if (!UniqueKnownObject(
                startup,
                coreFields.Concat(catalogFields)
                    .Concat(new[]
                {
                    "catalogReason",
                    "automation",
                    "episode",
                    "clock",
                    "trackPowerBasis",
                    "startingPositions"
                }).ToArray(),
                nameof(PhysicalStartupShape)) ||
            coreFields.Any(field => !startup.TryGetProperty(field, out _)) ||
            startup.TryGetProperty("trackPowerBasis", out var trackPowerBasis) &&
                trackPowerBasis.ValueKind is not JsonValueKind.String and not JsonValueKind.Null ||
            startup.TryGetProperty("clock", out var clock) && !ValidSerializedClock(clock) ||
            !PhysicalStartupCatalogShape(startup, catalogFields) ||
            !startup.TryGetProperty("holdReasons", out var holds) ||
            holds.ValueKind != JsonValueKind.Array ||
            holds.GetArrayLength() > 128 ||
            !startup.TryGetProperty("reset", out var reset))
        {
            return false;
        }
        // A null reset means no reset is reported, and the snapshot is valid at this point.
        if (reset.ValueKind == JsonValueKind.Null)
        {
            return true;
        }
        // A non-null reset needs its eight fields and a failures array of at most 100 rows. Each
        // row holds exactly a deviceName and a reason. An empty failures array passes.
        return CompleteKnownObject(
                   reset,
                   new[]
                   {
                       "resetId",
                       "trigger",
                       "phase",
                       "totalCommands",
                       "completedCommands",
                       "currentDeviceName",
                       "failureCount",
                       "failures"
                   },
                   nameof(PhysicalStartupShape)) &&
               reset.TryGetProperty("failures", out var failures) &&
               failures.ValueKind == JsonValueKind.Array &&
               failures.GetArrayLength() <= 100 &&
               failures.EnumerateArray().All(row =>
                   CompleteKnownObject(
                       row,
                       new[] { "deviceName", "reason" },
                       nameof(PhysicalStartupShape)));
    }
    /// <summary>
    /// Treats the four catalog fields as one group: all absent passes, some present fails, and all
    /// present means each array is checked against its own row fields.
    /// </summary>
    private static bool PhysicalStartupCatalogShape(
        JsonElement startup,
        string[] fields)
    {
        // Counts how many of the group's fields are present. For example, a snapshot with only
        // roster and blocks gives present = 2, which is neither 0 nor 4, so the shape is rejected.
        var present = fields.Count(field => startup.TryGetProperty(
            field,
            out _));
        if (present == 0) return true;
        if (present != fields.Length) return false;
        // Each entry lines up by index with the fields argument: roster rows, connection rows,
        // block rows, then train rows. A reordered caller list would check each array against the
        // wrong fields.
        string[][] rowFields =
        [
            ["id", "name", "roadName", "roadNumber", "dccAddress",
                "available", "reason"],
            ["id", "name"],
            ["id", "name"],
            ["trainId", "name", "currentBlockId", "occupiedBlockIds",
                "facingForward", "forwardCommanded", "outputConnectionId"]
        ];
        // Every catalog array must be an array of at most 500 rows, with each row matching its
        // listed fields. The kind test runs first so GetArrayLength is never called on a
        // non-array.
        for (var index = 0; index < fields.Length; index++)
        {
            var rows = startup.GetProperty(fields[index]);
            if (rows.ValueKind != JsonValueKind.Array ||
                rows.GetArrayLength() > 500 ||
                !rows.EnumerateArray().All(row =>
                    CompleteKnownObject(
                        row,
                        rowFields[index],
                        nameof(PhysicalStartupCatalogShape))))
            {
                return false;
            }
        }
        // Train rows have passed their field check above, so occupiedBlockIds can be read
        // directly. It must also be an array, holding at most 500 block ids per train.
        return startup.GetProperty("trains").EnumerateArray().All(row =>
            row.GetProperty("occupiedBlockIds").ValueKind ==
                JsonValueKind.Array &&
            row.GetProperty("occupiedBlockIds").GetArrayLength() <= 500);
    }
}
