/*
 * Sends authenticated JSON POST commands for cab assignment, conductor freight and physical
 * control, and accepts a reply only after checking it at several layers. Each sender validates the
 * request, gets a bearer token tied to the client's base address and caps the request body. It
 * then reads the reply under a byte limit and a JSON depth limit. The parsed JsonDocument must
 * pass a hand-written shape check before it is deserialized, and the typed result must then pass a
 * Matches check against the request. Failures come back as unsuccessful results with a reason
 * code, and a 401 also invalidates the token that was used.
 */
using System.Net;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Posts a cab assignment request to the given path and returns the server's result only if it
    /// passes every check; otherwise it returns an unsuccessful result with a reason code. The
    /// previous snapshot and the actor are not sent; they only feed the final Matches check.
    /// Cancellation is not converted into a result, because OperationCanceledException is not among
    /// the caught exceptions.
    /// </summary>
    internal async Task<
        PhysicalCabAssignmentResult>
        SendPhysicalCabsAsync(
            string path,
            PhysicalCabAssignmentRequest intent,
            PhysicalCabAssignmentSnapshot previous,
            Guid? actor,
            CancellationToken cancellationToken)
    {
        try
        {
            // Checked first, so a cancelled call does no work and never reaches the token
            // provider.
            cancellationToken.ThrowIfCancellationRequested();
            // An invalid request is refused locally with physical_cab_request_invalid before any
            // token is fetched; ValidRequest receives the path as well as the intent.
            if (!PhysicalCabAssignmentValidation
                    .ValidRequest(
                        intent,
                        path))
                return new(
                    false,
                    null,
                    "physical_cab_request_invalid");
            // The provider returns a result object, so the token and the server it belongs to can
            // be checked together below.
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // Checked again after the await, so a cancellation that arrived during the token
            // lookup stops the call before a request is built.
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // A missing token and a token whose IsFor rejects the client's BaseAddress are treated
            // alike: nothing is sent and the result is account_unpaired. A bearer issued for
            // another server is therefore never attached here.
            if (bearer is null ||
                !attempt.IsFor(
                    httpClient.BaseAddress))
                return new(
                    false,
                    null,
                    "account_unpaired");
            // These are the exact bytes that go on the wire, so the size check below measures the
            // real request body.
            var body = JsonSerializer
                .SerializeToUtf8Bytes(
                    intent,
                    AccountProtocol.Json);
            // Requests over 4096 UTF-8 bytes are refused with the same code as a failed
            // validation.
            if (body.Length > 4096)
                return new(
                    false,
                    null,
                    "physical_cab_request_invalid");
            // no-store asks any HTTP cache not to keep the request or its reply.
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                path)
            {
                Headers =
                {
                    Authorization =
                        new(
                            "Bearer",
                            bearer),
                    CacheControl =
                        new() { NoStore = true }
                },
                Content =
                    new ByteArrayContent(body)
            };
            request.Content.Headers.ContentType =
                new("application/json");
            // ResponseHeadersRead returns once the headers arrive, so the status, length and
            // media-type checks below run before any body is downloaded.
            using var response =
                await httpClient.SendAsync(
                        request,
                        HttpCompletionOption
                            .ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (response.StatusCode ==
                HttpStatusCode.Unauthorized)
            {
                // The rejected bearer is handed back to the provider before account_unpaired is
                // returned; the reply body is never read.
                tokenProvider.InvalidateRejectedToken(
                    bearer);
                return new(
                    false,
                    null,
                    "account_unpaired");
            }
            // A declared length above 262144 bytes (256 KiB), or a media type other than
            // application/json, rejects the reply. A missing Content-Length makes the lifted
            // comparison false, so such a reply falls through to the capped buffering below. A
            // missing content type gives null, which is rejected.
            if (response.Content.Headers.ContentLength >
                    262144L ||
                response.Content.Headers.ContentType?
                    .MediaType !=
                    "application/json")
                return new(
                    false,
                    null,
                    "account_payload_invalid");
            // Buffering under the same 256 KiB ceiling also bounds bodies that declared no length;
            // a larger body makes this call fail instead of growing the buffer.
            await response.Content.LoadIntoBufferAsync(
                    262144L,
                    cancellationToken)
                .ConfigureAwait(false);
            var payload = await response.Content
                .ReadAsByteArrayAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // MaxDepth 6 limits nesting. Deeper JSON, like any malformed JSON, throws
            // JsonException, which the catch below reports as account_payload_invalid.
            using var document = JsonDocument.Parse(
                payload,
                new()
                {
                    MaxDepth = 6
                });
            cancellationToken.ThrowIfCancellationRequested();
            // The structure is checked on the untyped document first, so a reply whose members
            // differ from the expected layout is rejected before deserialization.
            if (!PhysicalCabShape(
                    document.RootElement))
                return new(
                    false,
                    null,
                    "account_payload_invalid");
            // Deserializing from RootElement reuses the parsed document rather than parsing the
            // bytes a second time.
            var result = JsonSerializer
                .Deserialize<PhysicalCabAssignmentResult>(
                    document.RootElement,
                    PhysicalCabJson);
            // Three conditions must all hold: the result is non-null, the status agrees with the
            // result, and Matches accepts it. A 2xx reply may report either success or failure,
            // but a non-2xx reply is kept only when it reports Success false. For example, a 409
            // carrying success true becomes account_payload_invalid, while a 409 with success
            // false is returned with its errorMessage. Matches then ties the reply to the intent,
            // path, actor and previous snapshot that were sent.
            return result is not null &&
                (response.IsSuccessStatusCode ||
                    !result.Success) &&
                PhysicalCabAssignmentValidation
                    .Matches(
                        result,
                        intent,
                        path,
                        actor,
                        previous)
                ? result
                : new(
                    false,
                    null,
                    "account_payload_invalid");
        }
        catch (JsonException)
        {
            // Malformed JSON, too much nesting and deserialization failures all end here.
            return new(
                false,
                null,
                "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // A ConfigurationLimitExceeded error counts as an oversized reply and gives
            // account_payload_invalid. Any other transport failure gives
            // account_outcome_uncertain, since by then the POST may already have reached the
            // server.
            return new(
                false,
                null,
                exception.HttpRequestError ==
                    HttpRequestError
                        .ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Accepts the reply root only when CompleteKnownObject accepts it for success, assignments and
    /// errorMessage, and the root's assignments value passes the snapshot check. That value is a
    /// snapshot object or null, not an array.
    /// </summary>
    private static bool PhysicalCabShape(JsonElement root)
    {
        // Because || short-circuits, GetProperty runs only after Exact has passed. GetProperty
        // throws for a missing name, and the senders do not catch that exception.
        if (!Exact(root, "success", "assignments", "errorMessage") ||
            !PhysicalCabSnapshotShape(
                root.GetProperty("assignments")))
            return false;
        return true;
        static bool Exact(
            JsonElement row,
            params string[] names)
            => CompleteKnownObject(
                row,
                names,
                nameof(PhysicalCabShape));
    }

    /// <summary>
    /// Validates a cab assignment snapshot. Null passes. Otherwise the object must carry all
    /// fourteen listed members and may carry consists, and its three lists and its last command
    /// must each have the expected shape.
    /// </summary>
    private static bool PhysicalCabSnapshotShape(
        JsonElement value)
    {
        if (value.ValueKind ==
            JsonValueKind.Null) return true;
        // This must pass before the GetProperty calls below, which would throw if a required
        // member were missing.
        if (!Known(
                value,
                [
                    "mountId",
                    "organizationId",
                    "layoutId",
                    "catalogRevision",
                    "definitionRevision",
                    "runtimeId",
                    "sessionId",
                    "revision",
                    "assignmentRevision",
                    "assignments",
                    "observations",
                    "contested",
                    "lastCommand",
                    "reason"
                ],
                ["consists"])) return false;
        var rows = value.GetProperty("assignments");
        var observations =
            value.GetProperty("observations");
        var contested =
            value.GetProperty("contested");
        var receipt = value.GetProperty("lastCommand");
        // Each list must be a JSON array of at most 500 entries, and the kind is tested before
        // GetArrayLength, which throws on a non-array. Assignment rows need their twelve names and
        // may carry leadDccAddress, which Optional checks against number and null. Observation
        // rows go through ExactCabObject with seven names and contested rows with five. Since &&
        // binds tighter than ||, the last clause fails only a lastCommand that is non-null and
        // rejected by ExactCabObject.
        if (rows.ValueKind != JsonValueKind.Array ||
            rows.GetArrayLength() > 500 ||
            !rows.EnumerateArray().All(p => Known(
                p,
                [
                    "trainId",
                    "trainName",
                    "virtualAddress",
                    "sourceConnectionId",
                    "sourceConnectionName",
                    "cabId",
                    "state",
                    "authorityReady",
                    "authorityReason",
                    "commandStatus",
                    "commandReason",
                    "registrationId"
                ],
                ["leadDccAddress"]) &&
                Optional(
                    p,
                    "leadDccAddress",
                    JsonValueKind.Number,
                    JsonValueKind.Null)) ||
            observations.ValueKind !=
                JsonValueKind.Array ||
            observations.GetArrayLength() > 500 ||
            !observations.EnumerateArray().All(
                p => ExactCabObject(
                    p,
                    [
                        "observationId",
                        "connectionId",
                        "connectionName",
                        "cabId",
                        "virtualAddress",
                        "observedAtUtc",
                        "matchingTrainId"
                    ])) ||
            contested.ValueKind !=
                JsonValueKind.Array ||
            contested.GetArrayLength() > 500 ||
            !contested.EnumerateArray().All(
                p => ExactCabObject(
                    p,
                    [
                        "connectionId",
                        "cabId",
                        "realDccAddress",
                        "trainId",
                        "reason"
                    ])) ||
            !PhysicalCabConsistShape(value) ||
            receipt.ValueKind != JsonValueKind.Null &&
            !ExactCabObject(
                receipt,
                [
                    "commandId",
                    "action",
                    "operatorId",
                    "trainId",
                    "status",
                    "reason"
                ])) return false;
        return true;
    }

    /// <summary>
    /// An absent consists member passes. A present one must be an array of at most 500 rows, each
    /// accepted for its four names; a null consists fails, because only Array is allowed.
    /// </summary>
    private static bool PhysicalCabConsistShape(
        JsonElement value)
    {
        if (!value.TryGetProperty("consists", out var rows))
            return true;
        return rows.ValueKind == JsonValueKind.Array &&
            rows.GetArrayLength() <= 500 &&
            rows.EnumerateArray().All(
                row => CompleteKnownObject(
                    row,
                    [
                        "trainId",
                        "consistId",
                        "trainName",
                        "virtualAddress"
                    ],
                    nameof(PhysicalCabConsistShape)));
    }

    /// <summary>
    /// Passes when UniqueKnownObject accepts the row against both lists combined and every required
    /// name is present, so optional names may be missing.
    /// </summary>
    private static bool Known(
        JsonElement row,
        string[] required,
        string[] optional)
        => UniqueKnownObject(
               row,
               [.. required, .. optional],
               nameof(Known)) &&
           required.All(name => row.TryGetProperty(name, out _));

    /// <summary>
    /// Follows the same pipeline as SendPhysicalCabsAsync, but the route is fixed, the result
    /// record has one more slot, and Matches compares against the intent alone. The limits are
    /// larger: 65536 bytes out and 1310720 bytes in (1280 × 1024, or 1.25 MiB).
    /// </summary>
    internal async Task<
        PhysicalConductorFreightResult>
        SendPhysicalConductorFreightAsync(
            PhysicalConductorFreightRequest intent,
            CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalConductorFreightProtocol
                    .ValidRequest(intent))
                return new(
                    false,
                    null,
                    null,
                    "physical_conductor_freight_request_invalid");
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null ||
                !attempt.IsFor(
                    httpClient.BaseAddress))
                return new(
                    false,
                    null,
                    null,
                    "account_unpaired");
            var body = JsonSerializer
                .SerializeToUtf8Bytes(
                    intent,
                    AccountProtocol.Json);
            if (body.Length > 65536)
                return new(
                    false,
                    null,
                    null,
                    "physical_conductor_freight_request_invalid");
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "/api/v1/organization-files/physical-conductor-freight/command")
            {
                Headers =
                {
                    Authorization =
                        new(
                            "Bearer",
                            bearer),
                    CacheControl =
                        new() { NoStore = true }
                },
                Content =
                    new ByteArrayContent(body)
            };
            request.Content.Headers.ContentType =
                new("application/json");
            using var response =
                await httpClient
                    .SendAsync(
                        request,
                        HttpCompletionOption
                            .ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (response.StatusCode ==
                HttpStatusCode.Unauthorized)
            {
                tokenProvider
                    .InvalidateRejectedToken(
                        bearer);
                return new(
                    false,
                    null,
                    null,
                    "account_unpaired");
            }
            // These are the same pre-read checks as the cab sender, with a 1310720-byte ceiling,
            // and a missing Content-Length again falls through to the capped buffering.
            if (response.Content.Headers
                    .ContentLength >
                    1310720L ||
                response.Content.Headers
                    .ContentType?
                    .MediaType !=
                    "application/json")
                return new(
                    false,
                    null,
                    null,
                    "account_payload_invalid");
            await response.Content
                .LoadIntoBufferAsync(
                    1310720L,
                    cancellationToken)
                .ConfigureAwait(false);
            var payload = await response.Content
                .ReadAsByteArrayAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            // Depth is taken from PhysicalOperationsMaximumJsonDepth; exceeding it throws
            // JsonException, which is reported as account_payload_invalid.
            using var document = JsonDocument.Parse(
                payload,
                new()
                {
                    MaxDepth =
                        PhysicalOperationsMaximumJsonDepth
                });
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalConductorFreightShape(
                    document.RootElement))
                return new(
                    false,
                    null,
                    null,
                    "account_payload_invalid");
            var result = JsonSerializer
                .Deserialize<
                    PhysicalConductorFreightResult>(
                    document.RootElement,
                    PhysicalConductorFreightJson);
            // Uses the same acceptance rule as the cab sender: a non-2xx reply is kept only when
            // it reports failure, and Matches must accept it against the intent.
            return result is not null &&
                (response.IsSuccessStatusCode ||
                    !result.Success) &&
                PhysicalConductorFreightValidation
                    .Matches(
                        result,
                        intent)
                ? result
                : new(
                    false,
                    null,
                    null,
                    "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new(
                false,
                null,
                null,
                "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new(
                false,
                null,
                null,
                exception.HttpRequestError ==
                    HttpRequestError
                        .ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Validates a freight reply. PhysicalCabInventory and CompleteKnownObject must both accept the
    /// root, operations must pass PhysicalOperationsSnapshotShape, and freight must be null or pass
    /// PhysicalFreightSnapshotShape.
    /// </summary>
    private static bool
        PhysicalConductorFreightShape(
            JsonElement root)
    {
        // Both root checks run before the GetProperty lookups below, so those lookups read only a
        // root that was already accepted.
        if (!PhysicalCabInventory(root) ||
            !CompleteKnownObject(
                root,
                [
                    "success",
                    "operations",
                    "freight",
                    "errorMessage"
                ],
                nameof(
                    PhysicalConductorFreightShape)))
            return false;
        var operations =
            root.GetProperty("operations");
        var freight =
            root.GetProperty("freight");
        // Freight has a null shortcut here and operations has none; whether a null operations
        // value passes is decided by PhysicalOperationsSnapshotShape.
        return PhysicalOperationsSnapshotShape(
                   operations) &&
            (freight.ValueKind ==
                 JsonValueKind.Null ||
             PhysicalFreightSnapshotShape(
                 freight));
    }

    /// <summary>
    /// Sends a physical control command through the same pipeline as the cab sender. It uses a
    /// 4096-byte request cap, a 524288-byte (512 × 1024) reply cap and a JSON depth of 10, and
    /// Matches checks the reply against the intent and the path.
    /// </summary>
    internal async Task<
        PhysicalControlResult>
        SendPhysicalControlAsync(
            string path,
            PhysicalControlRequest intent,
            CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalControlValidation
                    .ValidRequest(
                        intent,
                        path))
                return new(
                    false,
                    null,
                    "physical_control_request_invalid");
            var attempt = await tokenProvider
                .GetBearerTokenResultAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            if (bearer is null ||
                !attempt.IsFor(
                    httpClient.BaseAddress))
                return new(
                    false,
                    null,
                    "account_unpaired");
            var body = JsonSerializer
                .SerializeToUtf8Bytes(
                    intent,
                    AccountProtocol.Json);
            if (body.Length > 4096)
                return new(
                    false,
                    null,
                    "physical_control_request_invalid");
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                path)
            {
                Headers =
                {
                    Authorization =
                        new(
                            "Bearer",
                            bearer),
                    CacheControl =
                        new() { NoStore = true }
                },
                Content =
                    new ByteArrayContent(body)
            };
            request.Content.Headers.ContentType =
                new("application/json");
            using var response =
                await httpClient.SendAsync(
                        request,
                        HttpCompletionOption
                            .ResponseHeadersRead,
                        cancellationToken)
                    .ConfigureAwait(false);
            if (response.StatusCode ==
                HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(
                    bearer);
                return new(
                    false,
                    null,
                    "account_unpaired");
            }
            // Same missing-length and media-type behaviour as the other senders, with a 512 KiB
            // ceiling.
            if (response.Content.Headers.ContentLength >
                    524288L ||
                response.Content.Headers.ContentType?
                    .MediaType !=
                    "application/json")
                return new(
                    false,
                    null,
                    "account_payload_invalid");
            await response.Content.LoadIntoBufferAsync(
                    524288L,
                    cancellationToken)
                .ConfigureAwait(false);
            var payload = await response.Content
                .ReadAsByteArrayAsync(
                    cancellationToken)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                payload,
                new()
                {
                    MaxDepth = 10
                });
            cancellationToken.ThrowIfCancellationRequested();
            if (!PhysicalControlShape(
                    document.RootElement))
                return new(
                    false,
                    null,
                    "account_payload_invalid");
            var result = JsonSerializer
                .Deserialize<PhysicalControlResult>(
                    document.RootElement,
                    PhysicalControlJson);
            return result is not null &&
                (response.IsSuccessStatusCode ||
                    !result.Success) &&
                PhysicalControlValidation
                    .Matches(
                        result,
                        intent,
                        path)
                ? result
                : new(
                    false,
                    null,
                    "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new(
                false,
                null,
                "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new(
                false,
                null,
                exception.HttpRequestError ==
                    HttpRequestError
                        .ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must be accepted for success, control and errorMessage before control is read; the
    /// snapshot check lets control be null.
    /// </summary>
    private static bool PhysicalControlShape(
        JsonElement root)
    {
        if (!CompleteKnownObject(
                root,
                [
                    "success",
                    "control",
                    "errorMessage"
                ],
                nameof(PhysicalControlShape)))
            return false;
        return PhysicalControlSnapshotShape(
            root.GetProperty("control"));
    }

    /// <summary>
    /// Validates a control snapshot. Null passes. Otherwise the optional members that are present
    /// are checked first, then trains, track sections and the last command.
    /// </summary>
    private static bool
        PhysicalControlSnapshotShape(
            JsonElement value)
    {
        if (value.ValueKind == JsonValueKind.Null)
            return true;
        // This overload takes a separate optional list: sessionSave, measuredBlocks,
        // ruleNotifications, stepConfirmations and endReport may be absent, and endReport gets no
        // further check in this method.
        if (!CompleteKnownObject(
                value,
                [
                    "mountId",
                    "organizationId",
                    "layoutId",
                    "catalogRevision",
                    "definitionRevision",
                    "runtimeId",
                    "sessionId",
                    "revision",
                    "active",
                    "outputHeld",
                    "holdReason",
                    "trains",
                    "trackSections",
                    "lastCommand",
                    "reason",
                    "catalogReason"
                ],
                [
                    "sessionSave",
                    "measuredBlocks",
                    "ruleNotifications",
                    "stepConfirmations",
                    "endReport"
                ],
                nameof(PhysicalControlSnapshotShape)))
            return false;
        // A present stepConfirmations must be an array of at most 256 rows. Each row must be an
        // object accepted for its five names plus StepConfirmationValidation.OptionalFields.
        if (value.TryGetProperty(
                "stepConfirmations",
                out var stepConfirmations) &&
            (stepConfirmations.ValueKind !=
                 JsonValueKind.Array ||
             stepConfirmations
                     .GetArrayLength() >
                 256 ||
             stepConfirmations.EnumerateArray().Any(
                 row =>
                     row.ValueKind !=
                         JsonValueKind.Object ||
                     !CompleteKnownObject(
                         row,
                         [
                             "id",
                             "kind",
                             "trainId",
                             "trainName",
                             "sinceUtc"
                         ],
                         StepConfirmationValidation
                             .OptionalFields,
                         nameof(
                             PhysicalControlSnapshotShape)))))
            return false;
        // sessionSave may be absent or null; otherwise ExactControlObject must accept its five
        // names.
        if (value.TryGetProperty(
                "sessionSave",
                out var sessionSave) &&
            sessionSave.ValueKind !=
                JsonValueKind.Null &&
            !ExactControlObject(
                sessionSave,
                [
                    "sessionId",
                    "stateRevision",
                    "status",
                    "remoteRevision",
                    "reason"
                ]))
            return false;
        // A present ruleNotifications value, including a null one, is passed whole to
        // RuleNotificationShape.
        if (value.TryGetProperty(
                "ruleNotifications",
                out var notifications) &&
            !RuleNotificationShape(notifications))
            return false;
        // Each train row is checked against 26 names, and the first ten must be present. position
        // must be null or an object with five required and three optional members. Eight optional
        // members, from dynamicCalibration to restrictedEncounters, go to their own shape helpers
        // when present; restrictedEncounters must be an array of at most 500 entries. The
        // remaining optional names are only checked for being known.
        var rows = value.GetProperty("trains");
        // Track sections must form an array of at most 500 rows, each with exactly edgeId,
        // startName, endName and lengthMm.
        var sections =
            value.GetProperty("trackSections");
        // lastCommand must be null or accepted against 17 names with the first 11 required. If
        // restrictedReport is present it must pass PhysicalRestrictedReportShape. This is the
        // final clause of the large condition below.
        var receipt =
            value.GetProperty("lastCommand");
        // A present measuredBlocks must be an array of at most 500 blocks, each accepted for its
        // five names. Each block's ends must be an array of at most 500 entries carrying
        // connectionId and name. The ends lookups follow ExactControlObject through &&, so they
        // run only on accepted blocks.
        if (value.TryGetProperty(
                "measuredBlocks",
                out var measured) &&
            (measured.ValueKind !=
                 JsonValueKind.Array ||
             measured.GetArrayLength() >
                 500 ||
             !measured.EnumerateArray()
                 .All(
                     block =>
                         ExactControlObject(
                             block,
                             [
                                 "blockId",
                                 "name",
                                 "lengthMm",
                                 "ends",
                                 "measured"
                             ]) &&
                         block.GetProperty(
                                   "ends")
                               .ValueKind ==
                             JsonValueKind.Array &&
                         block.GetProperty(
                                   "ends")
                               .GetArrayLength() <=
                             500 &&
                         block.GetProperty(
                                  "ends")
                              .EnumerateArray()
                              .All(
                                  end =>
                                      ExactControlObject(
                                          end,
                                          [
                                              "connectionId",
                                              "name"
                                          ])))))
            return false;
        if (rows.ValueKind != JsonValueKind.Array ||
            rows.GetArrayLength() >
                500 ||
            !rows.EnumerateArray().All(
                row =>
                    UniqueKnownObject(
                        row,
                        [
                            "trainId",
                            "name",
                            "controllerUserId",
                            "requestedSpeedStep",
                            "appliedSpeedStep",
                            "forward",
                            "lastDispatchStatus",
                            "lastDispatchReason",
                            "position",
                            "currentBlockId",
                            "dynamicCalibration",
                            "safetyNotice",
                            "restricted",
                            "restrictedEncounters",
                            "civilSpeed",
                            "turnoutSpeed",
                            "knownPosition",
                            "lap",
                            "observedTick",
                            "observedAgeMs",
                            "observedStale",
                            "symbol",
                            "tag",
                            "brakingNote",
                            "functionDecoderCars",
                            "functionMacros"
                        ],
                        nameof(
                            PhysicalControlSnapshotShape)) &&
                    new[]
                    {
                        "trainId",
                        "name",
                        "controllerUserId",
                        "requestedSpeedStep",
                        "appliedSpeedStep",
                        "forward",
                        "lastDispatchStatus",
                        "lastDispatchReason",
                        "position",
                        "currentBlockId"
                    }.All(name => row.TryGetProperty(name, out _)) &&
                    (row.GetProperty(
                             "position")
                         .ValueKind ==
                         JsonValueKind.Null ||
                     CompleteKnownObject(
                         row.GetProperty(
                             "position"),
                         [
                             "edgeId",
                             "offsetMm",
                             "facingIncreasing",
                             "source",
                             "updatedAtUtc"
                         ],
                         [
                             "blockId",
                             "blockEntryEdgeId",
                             "awaitingBlockEntry"
                         ],
                         nameof(
                             PhysicalControlSnapshotShape))) &&
                    (!row.TryGetProperty(
                          "dynamicCalibration",
                          out var calibration) ||
                     PhysicalCalibrationShape(
                         calibration)) &&
                    (!row.TryGetProperty(
                          "safetyNotice",
                          out var notice) ||
                     TrainSafetyNoticeShape(
                         notice)) &&
                    (!row.TryGetProperty(
                          "knownPosition",
                          out var knownPosition) ||
                     KnownTrainPositionShape(
                         knownPosition)) &&
                    (!row.TryGetProperty(
                          "lap",
                          out var lap) ||
                     TrainLapShape(
                         lap)) &&
                    (!row.TryGetProperty(
                          "restricted",
                          out var restricted) ||
                     PhysicalRestrictedShape(
                         restricted)) &&
                    (!row.TryGetProperty(
                          "civilSpeed",
                          out var civilSpeed) ||
                     CivilSpeedShape(
                         civilSpeed)) &&
                    (!row.TryGetProperty(
                          "turnoutSpeed",
                          out var turnoutSpeed) ||
                     TurnoutSpeedShape(
                         turnoutSpeed)) &&
                    (!row.TryGetProperty(
                          "restrictedEncounters",
                          out var encounters) ||
                     (encounters.ValueKind ==
                          JsonValueKind.Array &&
                      encounters.GetArrayLength() <=
                          500 &&
                      encounters.EnumerateArray()
                          .All(
                              PhysicalRestrictedShape)))) ||
            sections.ValueKind !=
                JsonValueKind.Array ||
            sections.GetArrayLength() >
                500 ||
            !sections.EnumerateArray().All(
                row =>
                    ExactControlObject(
                        row,
                        [
                            "edgeId",
                            "startName",
                            "endName",
                            "lengthMm"
                        ])) ||
            receipt.ValueKind !=
                JsonValueKind.Null &&
            (!UniqueKnownObject(
                 receipt,
                 [
                     "commandId",
                     "action",
                     "operatorId",
                     "trainId",
                     "requestedSpeedStep",
                     "appliedSpeedStep",
                     "forward",
                     "function",
                     "functionOn",
                     "status",
                     "reason",
                     "engineerJobId",
                     "engineerAssignmentGeneration",
                     "hostlerJobId",
                     "hostlerAssignmentGeneration",
                     "restrictedReport",
                     "deviceId"
                 ],
                 nameof(
                     PhysicalControlSnapshotShape)) ||
             !new[]
             {
                 "commandId",
                 "action",
                 "operatorId",
                 "trainId",
                 "requestedSpeedStep",
                 "appliedSpeedStep",
                 "forward",
                 "function",
                 "functionOn",
                 "status",
                 "reason"
             }.All(name => receipt.TryGetProperty(name, out _)) ||
             receipt.TryGetProperty(
                      "restrictedReport",
                      out var report) &&
             !PhysicalRestrictedReportShape(
                 report)))
            return false;
        return true;
    }
}
