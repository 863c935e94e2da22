/*
 * Sends authenticated JSON POSTs to the account server for physical step answers, track-work
 * changes, simulation recovery reads, export-for-upload and rule-notification triage, and turns
 * each outcome into a result record with a closed reason string. The hand-written methods share
 * one pipeline: validate the request locally, fetch a bearer token that must be issued for
 * httpClient.BaseAddress, serialize and size-cap the body, then POST with no-store. After the
 * POST, a 401 drops the token; otherwise the code checks the declared response length and media
 * type, buffers under a cap, and parses with a depth limit. Finally it checks the exact JSON
 * shape, deserializes, and cross-checks the result against the status code and the original
 * request. JSON and HTTP failures become reason strings, while cancellation is never caught and so
 * propagates to the caller.
 */
using System.Buffers;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;
namespace RenvaTor.Presentation.Accounts;
internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// Every result built here passes null as the composition, and a server reply carrying a
    /// non-null composition is rejected.
    /// </summary>
    internal async Task<PhysicalCompositionResult> SendPhysicalStepAnswerAsync(
        PhysicalCompositionRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation is checked again after each await, so a cancelled call stops before the
            // next network step instead of finishing it.
            cancellationToken.ThrowIfCancellationRequested();
            // Local validation runs before any token is fetched, so a malformed intent never
            // reaches the network.
            if (!UserAccountClient.ValidPhysicalStepAnswer(intent))
            {
                return new PhysicalCompositionResult(false, null, "physical_composition_request_invalid");
            }
            var authorization = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = authorization.Token;
            // A missing token and a token issued for a different BaseAddress both read as
            // unpaired, so the bearer is only ever sent to the server it belongs to.
            if (bearer is null || !authorization.IsFor(httpClient.BaseAddress))
            {
                return new PhysicalCompositionResult(false, null, "account_unpaired");
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            // The 32768-byte cap is checked on the serialized bytes, so an oversized intent gets
            // the same reason as one that fails validation.
            if (body.Length > 32768)
            {
                return new PhysicalCompositionResult(false, null, "physical_composition_request_invalid");
            }
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                "/api/v1/organization-files/physical-composition")
            {
                Content = new ByteArrayContent(body),
            };
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            request.Content.Headers.ContentType = new("application/json");
            // ResponseHeadersRead returns once headers arrive, which lets the status, length and
            // media-type checks below run before any body is read.
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            // Only this exact bearer is invalidated, so the next call asks the provider for a
            // fresh token instead of reusing the rejected one.
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalCompositionResult(false, null, "account_unpaired");
            }
            // A missing Content-Length passes this test and is then bounded by the buffering cap
            // below. MediaType excludes parameters, so "application/json; charset=utf-8" passes
            // but "text/json" does not.
            if (response.Content.Headers.ContentLength is > 262144L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalCompositionResult(false, null, "account_payload_invalid");
            }
            await response.Content.LoadIntoBufferAsync(262144L, cancellationToken).ConfigureAwait(false);
            // JSON nested deeper than 4 levels makes Parse throw a JsonException, which the catch
            // below maps to account_payload_invalid.
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 4 });
            cancellationToken.ThrowIfCancellationRequested();
            var root = document.RootElement;
            // Required keys (success, errorMessage) and the optional composition key go to
            // CompleteKnownObject, and the remaining clauses pin each value's JSON kind. For
            // example, "success": "true" as a string is rejected.
            if (!CompleteKnownObject(
                    root,
                    new[] { "success", "errorMessage" },
                    new[] { "composition" },
                    nameof(SendPhysicalStepAnswerAsync)) ||
                (root.TryGetProperty("composition", out var unsupported) &&
                 unsupported.ValueKind is not JsonValueKind.Null) ||
                root.GetProperty("success").ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                root.GetProperty("errorMessage").ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
            {
                return new PhysicalCompositionResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            var success = root.GetProperty("success").GetBoolean();
            var reason = root.GetProperty("errorMessage").GetString();
            // A success must come with a null reason and a 2xx status, while a failure must carry
            // a reason that PhysicalStartupValidation accepts. For example,
            // {"success":true,"errorMessage":null} with status 500 is rejected.
            if ((success && (reason is not null || !response.IsSuccessStatusCode)) ||
                (!success && !PhysicalStartupValidation.ValidReason(reason)))
            {
                return new PhysicalCompositionResult(
                    false,
                    null,
                    "account_payload_invalid");
            }
            // The server's reason is passed through unchanged once it has been validated.
            return new PhysicalCompositionResult(
                success,
                null,
                reason);
        }
        catch (JsonException)
        {
            return new PhysicalCompositionResult(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // A configuration-limit breach is classed as a bad payload. Any other transport
            // failure is reported as uncertain, because the request may or may not have reached
            // the server.
            return new PhysicalCompositionResult(
                false,
                null,
                exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }
    /// <summary>
    /// The caller supplies the path, and both validators check it together with the intent. The
    /// response is later matched against that same intent and path, so a reply for a different
    /// request is refused.
    /// </summary>
    internal async Task<PhysicalTrackWorkResult> SendPhysicalTrackWorkAsync(
        string path,
        PhysicalTrackWorkRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Both checks must pass; failing either one yields the same request-invalid reason.
            if (!PhysicalTrackWorkProtocol.ValidRequest(intent, path) ||
                !PhysicalTrackWorkValidation.ValidRequest(intent, path))
            {
                return new PhysicalTrackWorkResult(
                    false, null, "physical_track_work_request_invalid");
            }
            var authorization = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = authorization.Token;
            if (bearer is null || !authorization.IsFor(httpClient.BaseAddress))
            {
                return new PhysicalTrackWorkResult(false, null, "account_unpaired");
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            // The request body is capped at 65536 bytes, twice the composition limit.
            if (body.Length > 65536)
            {
                return new PhysicalTrackWorkResult(
                    false, null, "physical_track_work_request_invalid");
            }
            // A relative path is resolved by HttpClient against BaseAddress, the same address the
            // token was checked against.
            using var request = new HttpRequestMessage(HttpMethod.Post, path)
            {
                Content = new ByteArrayContent(body),
            };
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            request.Content.Headers.ContentType = new("application/json");
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new PhysicalTrackWorkResult(false, null, "account_unpaired");
            }
            // The response cap here is 4194304 bytes, and the same figure bounds the buffering
            // below.
            if (response.Content.Headers.ContentLength is >
                    4194304L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new PhysicalTrackWorkResult(
                    false, null, "account_payload_invalid");
            }
            await response.Content.LoadIntoBufferAsync(
                    4194304L,
                    cancellationToken)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 12 });
            cancellationToken.ThrowIfCancellationRequested();
            // The structural check runs before typed deserialization, so unknown or mistyped
            // members are rejected rather than silently dropped.
            if (!PhysicalTrackWorkShape(document.RootElement))
            {
                return new PhysicalTrackWorkResult(
                    false, null, "account_payload_invalid");
            }
            var result = JsonSerializer.Deserialize<PhysicalTrackWorkResult>(
                document.RootElement,
                PhysicalTrackWorkJson);
            // A failure result is accepted with any status, but a success needs a 2xx status.
            // Either way the result must also pass Matches. For example, a 409 carrying success
            // false returns the server's result, while a 409 carrying success true becomes
            // account_payload_invalid.
            return result is not null &&
                (response.IsSuccessStatusCode || !result.Success) &&
                PhysicalTrackWorkValidation.Matches(result, intent, path)
                ? result
                : new PhysicalTrackWorkResult(false, null, "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new PhysicalTrackWorkResult(false, null, "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            return new PhysicalTrackWorkResult(
                false,
                null,
                exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// The root must have exactly success, trackWork and errorMessage; only the trackWork value is
    /// inspected further here.
    /// </summary>
    static bool PhysicalTrackWorkShape(JsonElement root)
    {
        if (!ExactObject(root, "success", "trackWork", "errorMessage"))
        {
            return false;
        }
        return PhysicalTrackWorkSnapshotShape(root.GetProperty("trackWork"));
    }

    /// <summary>
    /// A null snapshot is accepted as valid shape. An object must have exactly five keys, and of
    /// these only changeReason is checked as nullable.
    /// </summary>
    static bool PhysicalTrackWorkSnapshotShape(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Null)
        {
            return true;
        }
        if (!ExactObject(
                value,
                "scope",
                "organizationId",
                "trackWork",
                "canChange",
                "changeReason") ||
            !OperationsGuid(value, "organizationId", false) ||
            !OperationsBoolean(value, "canChange", false) ||
            !OperationsString(value, "changeReason", nullable: true) ||
            !ValidSerializedTrackWork(value.GetProperty("trackWork")))
        {
            return false;
        }
        // The scope may use only the eighteen listed names. Six of them are type-checked here
        // (four Guids and two longs), and the rest are left to deserialization and Matches.
        var scope = value.GetProperty("scope");
        return UniqueKnownObject(
                scope,
                ["mountId", "layoutId", "expectedCatalogRevision",
                    "expectedDefinitionRevision", "expectedRuntimeId",
                    "expectedSessionId", "rollingStockId", "outputConnectionId",
                    "trainId", "currentBlockId", "occupiedBlockIds",
                    "facingForward", "forwardCommanded", "clockCommand", "episodeEraCode",
                    "facingEdgeId", "quickStart", "trackPowerOffConfirmed"],
                nameof(PhysicalTrackWorkSnapshotShape)) &&
            OperationsGuid(scope, "mountId", false) &&
            OperationsGuid(scope, "layoutId", false) &&
            OperationsGuid(scope, "expectedRuntimeId", false) &&
            OperationsGuid(scope, "expectedSessionId", false) &&
            OperationsLong(scope, "expectedCatalogRevision") &&
            OperationsLong(scope, "expectedDefinitionRevision");
    }

    /// <summary>
    /// Neither observed nor recovery is bound by a declaration pattern. Both are assigned inside
    /// the shape condition (one by assignment, one by out) so that the later checks can read them.
    /// </summary>
    internal async Task<SimulationRecoveryResult> InspectRecoveryAsync(
        StartSimulationSessionRequest intent,
        CancellationToken cancellationToken)
    {
        UserAccountSnapshot? observed = null;
        JsonElement recovery = default;
        try
        {
            var authorization = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = authorization.Token;
            if (bearer is null || !authorization.IsFor(httpClient.BaseAddress))
            {
                return RecoveryFailure("account_unpaired");
            }
            // This path has no request validation or body-size cap before the POST; the body is
            // the serialized intent as is.
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "/api/v1/simulation-session/recovery/read")
            { Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(
                intent,
                AccountProtocol.Json)) };
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            request.Content.Headers.ContentType = new("application/json");
            using var response = await httpClient.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return RecoveryFailure("account_unpaired");
            }
            // The response is limited to 65536 bytes and a parse depth of 5.
            if (response.Content.Headers.ContentLength is > 65536L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return RecoveryFailure("simulation_payload_invalid");
            }
            await response.Content.LoadIntoBufferAsync(
                    65536L,
                    cancellationToken)
                .ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 5 });
            cancellationToken.ThrowIfCancellationRequested();
            var root = document.RootElement;
            // The root must have the four listed keys, and ReadAccount must return a non-null
            // snapshot. A null return short-circuits to failure before recovery is read. The
            // recovery value must be an object or null.
            if (!CompleteKnownObject(root,
                    ["success", "account", "recovery", "errorMessage"],
                    nameof(InspectRecoveryAsync)) ||
                !root.TryGetProperty("account", out var accountElement) ||
                (observed = ReadAccount(accountElement)) is null ||
                !root.TryGetProperty("recovery", out recovery) ||
                recovery.ValueKind is not (JsonValueKind.Object or JsonValueKind.Null))
            {
                return RecoveryFailure("simulation_payload_invalid");
            }
            // When a recovery object is present, both it and its nested choice object must have
            // exactly their listed keys before deserialization.
            if (recovery.ValueKind is JsonValueKind.Object)
            {
                if (!CompleteKnownObject(
                        recovery,
                        ["organizationId", "mountId", "layoutId",
                            "definitionRevision", "layoutName", "choice"],
                        nameof(InspectRecoveryAsync)) ||
                    !recovery.TryGetProperty("choice", out var choice) ||
                    !CompleteKnownObject(
                        choice,
                        ["source", "definitionRevision", "stateRevision",
                            "savedStateId", "transportSha256"],
                        nameof(InspectRecoveryAsync)))
                {
                    return RecoveryFailure("simulation_payload_invalid");
                }
            }
            // The already-parsed document is deserialized with RecoveryJson, so the bytes are not
            // parsed a second time.
            var result = JsonSerializer.Deserialize<SimulationRecoveryResult>(document, RecoveryJson);
            // A success needs a 2xx status, no error message, a locally operating account and a
            // recovery. A failure must carry no recovery. Any recovery needs non-empty ids, an
            // organization equal to the account's AuthorizedOrganizationId, a valid layout name
            // and a choice valid for its definition revision. For example, success true with
            // recovery null is rejected.
            if (result is null ||
                (result.Success && (!response.IsSuccessStatusCode ||
                    result.ErrorMessage is not null || !UserAccountOperating.OperatesLocally(observed) ||
                    result.Recovery is null)) ||
                (!result.Success && result.Recovery is not null) ||
                result.Recovery is { } snapshot && (
                    snapshot.OrganizationId == Guid.Empty ||
                    snapshot.MountId == Guid.Empty ||
                    snapshot.LayoutId == Guid.Empty ||
                    snapshot.OrganizationId !=
                        observed.AuthorizedOrganizationId ||
                    !ValidSimulationName(snapshot.LayoutName) ||
                    !SimulationRecoveryValidation.ValidChoice(
                        snapshot.Choice,
                        snapshot.DefinitionRevision)))
            {
                return RecoveryFailure("simulation_payload_invalid");
            }
            // The account is replaced by the snapshot read from the raw JSON, and the error
            // message is passed through SimulationReason.
            return result with
            {
                Account = observed,
                ErrorMessage = SimulationReason(result.ErrorMessage),
            };
        }
        catch (JsonException)
        {
            return RecoveryFailure("simulation_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // The same split as the account methods applies, but it uses the simulation_ reason
            // names.
            return RecoveryFailure(exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                ? "simulation_payload_invalid" : "simulation_outcome_uncertain");
        }
    }
    /// <summary>
    /// Each failure carries an account snapshot with Failed status and no recovery, so callers
    /// never see the account as usable after an error.
    /// </summary>
    internal static SimulationRecoveryResult RecoveryFailure(string reason) => new(
        false,
        new UserAccountSnapshot(UserAccountStatus.Failed, null, null, null, null, false),
        null,
        reason);

    /// <summary>
    /// The delegate is given the path, a 65536 figure and the failure factory. It also gets two
    /// lambdas: the first is true when Account is null, Sessions is negative, or Success equals
    /// having a non-empty ErrorMessage (for example success true with message "x"), and the second
    /// rewrites ErrorMessage through SafeDetectionReason.
    /// </summary>
    internal Task<ExportForUploadResult> SendExportForUploadAsync(
        ExportForUploadRequest body, CancellationToken cancellationToken) =>
        SendLocalJsonAsync(HttpMethod.Post, "/api/v1/organization-files/export-for-upload",
            JsonContent.Create(body,
                mediaType: null, AccountProtocol.Json),
            65536, UserAccountClient.ExportForUploadFailure,
            result
                => result.Account is null || result.Sessions < 0 ||
                   result.Success == (result.ErrorMessage is { Length: > 0 }),
            result => result with
            {
                ErrorMessage = SafeDetectionReason(result.ErrorMessage),
            }, cancellationToken);

    /// <summary>POSTs a rule-notification triage decision to the
    /// physical or simulation triage path. Each failure is mapped into
    /// one closed reason and the response is validated against the
    /// request before completion.
    /// </summary>
    internal async Task<RuleNotificationTriageResult> SendRuleNotificationTriageAsync(
        string path,
        RuleNotificationTriageRequest intent,
        CancellationToken cancellationToken)
    {
        try
        {
            // The path must equal one of the two literals exactly; any other string, including a
            // differently cased one, is refused before a token is requested.
            if (path is not (
                    "/api/v1/organization-files/physical-control/notifications/triage" or
                    "/api/v1/simulation-session/notifications/triage") ||
                !RuleNotificationProtocol.ValidRequest(intent))
            {
                return new RuleNotificationTriageResult(
                    false, null, null, "rule_notification_request_invalid");
            }
            cancellationToken.ThrowIfCancellationRequested();
            var authorization = await tokenProvider.GetBearerTokenResultAsync(cancellationToken)
                .ConfigureAwait(false);
            var bearer = authorization.Token;
            if (bearer is null || !authorization.IsFor(httpClient.BaseAddress))
            {
                return new RuleNotificationTriageResult(
                    false, null, null, "account_unpaired");
            }
            var body = JsonSerializer.SerializeToUtf8Bytes(intent, AccountProtocol.Json);
            // The triage body is capped at 4096 bytes, the smallest limit among these methods.
            if (body.Length > 4096)
            {
                return new RuleNotificationTriageResult(
                    false, null, null, "rule_notification_request_invalid");
            }
            using var request = new HttpRequestMessage(
                HttpMethod.Post,
                path)
            {
                Content = new ByteArrayContent(body),
            };
            request.Headers.Authorization = new("Bearer", bearer);
            request.Headers.CacheControl = new() { NoStore = true };
            request.Content.Headers.ContentType = new("application/json");
            using var response = await httpClient.SendAsync(
                request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode is HttpStatusCode.Unauthorized)
            {
                tokenProvider.InvalidateRejectedToken(bearer);
                return new RuleNotificationTriageResult(
                    false, null, null, "account_unpaired");
            }
            // The response is limited to 262144 bytes and a parse depth of 8.
            if (response.Content.Headers.ContentLength is > 262144L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new RuleNotificationTriageResult(
                    false, null, null, "account_payload_invalid");
            }
            await response.Content.LoadIntoBufferAsync(262144L, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false),
                new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // The notifications member is checked by RuleNotificationShape. A non-null receipt
            // must be an object with exactly the eleven listed keys.
            if (!CompleteKnownObject(root,
                    new[] { "success", "notifications", "receipt", "errorMessage" },
                    nameof(SendRuleNotificationTriageAsync)) ||
                !RuleNotificationShape(root.GetProperty("notifications")) ||
                (root.GetProperty("receipt") is var receiptShape &&
                 receiptShape.ValueKind != JsonValueKind.Null &&
                 !CompleteKnownObject(receiptShape,
                    new[]
                    {
                        "mountId", "organizationId", "layoutId", "sessionId",
                        "occurrenceId", "expectedRevision", "action", "operatorId",
                        "revision", "savedRevision", "atUtc",
                    },
                    nameof(SendRuleNotificationTriageAsync))))
            {
                return new RuleNotificationTriageResult(
                    false, null, null, "account_payload_invalid");
            }
            var result = JsonSerializer.Deserialize<RuleNotificationTriageResult>(
                root, AccountProtocol.Json);
            // The accept rule is the same as for track work: success requires a 2xx status, and
            // Matches ties the result to the intent.
            return result is not null &&
                (response.IsSuccessStatusCode || !result.Success) &&
                RuleNotificationValidation.Matches(result, intent)
                ? result
                : new RuleNotificationTriageResult(
                    false, null, null, "account_payload_invalid");
        }
        catch (JsonException)
        {
            return new RuleNotificationTriageResult(
                false, null, null, "account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // A configuration-limit breach becomes account_payload_invalid, and any other HTTP
            // failure becomes account_outcome_uncertain.
            return new RuleNotificationTriageResult(
                false, null, null, exception.HttpRequestError is
                    HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid"
                : "account_outcome_uncertain");
        }
    }
}
