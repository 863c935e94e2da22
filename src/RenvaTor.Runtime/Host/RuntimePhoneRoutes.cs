/*
 * Serves five phone-facing HTTP endpoints (pairing, token refresh, operate-authority check,
 * throttle-assignment board and safety lease) by delegating to whatever pairing object
 * `state.CurrentPhonePairing()` returns at request time. Each handler marks its response no-store,
 * gets a per-request use from `state.Requests` and, apart from pairing, the phone bearer, then
 * turns the pairing object's result into JSON with a status code. The two endpoints that read a
 * body cap its size twice, by Content-Length and by the server's body-size feature, and parse it
 * with a depth limit before calling `RequireCurrent`. Refusals take three shapes: `{error}` for
 * lease and pair, a 401 `{error:"unauthorized", reason}` for bearer failures, and a
 * pairing-contract error body when a `PairingErrorReason` is known.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhoneRoutes
{
    /// <summary>
    /// Strict options for reading pair requests and writing authority responses: an unknown
    /// property, a number sent as a string or a wrong-case name makes deserialization throw, and
    /// enums travel as their names.
    /// </summary>
    private static readonly JsonSerializerOptions PairJson = CreatePairJson();
    /// <summary>
    /// Used for lease and board responses; because nulls are omitted, an empty board's session id
    /// and lease generation are left out of the JSON rather than sent as null.
    /// </summary>
    private static readonly JsonSerializerOptions BoardJson = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Each lambda captures the same `state`, so every request sees the pairing and physical
    /// startup current at that moment, not those current at mapping time.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/auth/pair", context => PairAsync(context, state));
        app.MapPost("/api/v1/auth/refresh", context => RefreshAsync(context, state));
        app.MapGet("/api/v1/auth/operate-authority", context => AuthorityAsync(context, state));
        app.MapGet("/api/v1/throttle-assignments", context => BoardAsync(context, state));
        app.MapPost("/api/v1/phone/lease", context => LeaseAsync(context, state));
    }

    // Safety-lease refusals that demand a full re-acquire rather than a
    // same-reason lease replay.
    internal static bool LeaseRefusal(string reason) =>
        reason == "phone_control_lapsed"
        || reason == "phone_lease_not_in_rules"
        || reason.StartsWith("safety_lease_", StringComparison.Ordinal);

    /// <summary>
    /// Accepts only a body of exactly `{"handover": true}` or `{"handover": false}` and renews the
    /// bearer's lease through the current pairing owner, translating its status into an HTTP
    /// result.
    /// </summary>
    private static async Task<IResult> LeaseAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!context.Request.HasJsonContentType())
        {
            return LeaseRefuse(StatusCodes.Status415UnsupportedMediaType, "json_required");
        }
        // A chunked request has no Content-Length, so this lifted comparison is false and only the
        // body-size feature below limits it.
        if (context.Request.ContentLength > 256)
        {
            return LeaseRefuse(StatusCodes.Status413PayloadTooLarge, "phone_lease_request_invalid");
        }
        var feature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The feature becomes read-only once the body has started being read; in that case the
        // 256-byte cap is not applied here.
        if (feature is { IsReadOnly: false })
        {
            feature.MaxRequestBodySize = 256;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            // The bearer is captured before the body is read, so a missing bearer is refused
            // without parsing anything.
            var bearer = state.Requests.CapturePhoneBearer(use);
            if (string.IsNullOrEmpty(bearer))
            {
                return PhoneAuthRefuse("invalid_bearer");
            }
            bool requestedHandover;
            using (var document = await JsonDocument.ParseAsync(
                       context.Request.Body,
                       new JsonDocumentOptions { MaxDepth = 4 },
                       use.Token).ConfigureAwait(false))
            {
                var root = document.RootElement;
                // Any other shape is a 400. For example, `{"handover":1}` fails the kind check and
                // `{"handover":true,"x":0}` fails the count of exactly one property.
                if (!SidecarJwtSigner.IsUniqueObject(root) || root.EnumerateObject().Count() != 1
                    || !root.TryGetProperty("handover", out var handoverElement)
                    || handoverElement.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                {
                    return LeaseRefuse(StatusCodes.Status400BadRequest, "phone_lease_request_invalid");
                }
                requestedHandover = handoverElement.GetBoolean();
            }
            // The use is checked again after the asynchronous parse and before any pairing state
            // is touched.
            state.Requests.RequireCurrent(use);
            var owner = state.CurrentPhonePairing();
            if (owner is null)
            {
                return PhoneAuthRefuse("pairing_closed");
            }
            // The lease is renewed over the "direct" channel; `requestedHandover` is passed
            // through unchanged.
            var renewed = owner.RenewLease(bearer, "direct", requestedHandover);
            // A 200 without a lease falls through to the default arm and becomes a 409. Any status
            // other than 200, 401, 409 or 503 is also reported as a 409, with
            // "phone_control_lapsed" as the fallback reason.
            return renewed.Status switch
            {
                StatusCodes.Status200OK when renewed.Lease is not null => Results.Json(renewed.Lease, BoardJson),
                StatusCodes.Status401Unauthorized => PhoneAuthRefuse(renewed.Reason ?? "invalid_bearer"),
                StatusCodes.Status409Conflict or StatusCodes.Status503ServiceUnavailable =>
                    LeaseRefuse(renewed.Status, renewed.Reason ?? "phone_control_lapsed"),
                _ => LeaseRefuse(StatusCodes.Status409Conflict,
                    renewed.Reason ?? "phone_control_lapsed")
            };
        }
        catch (JsonException)
        {
            return LeaseRefuse(StatusCodes.Status400BadRequest, "phone_lease_request_invalid");
        }
        catch (BadHttpRequestException bad)
        {
            return LeaseRefuse(bad.StatusCode, "phone_lease_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            // An owner object disposed while the request is in flight is reported as if pairing
            // had closed.
            return PhoneAuthRefuse("pairing_closed");
        }
    }

    /// <summary>
    /// Returned directly rather than wrapped in `PhoneStatusResult`, so lease refusals never carry
    /// a Retry-After header.
    /// </summary>
    private static IResult LeaseRefuse(int status, string reason) => Results.Json(
        new { error = reason },
        statusCode: status);

    /// <summary>
    /// Redeems a pairing request from the phone. The body may be up to 16 KiB and eight levels
    /// deep, and it must deserialize strictly into a `PairRequest` that has an originator display.
    /// </summary>
    private static async Task<IResult> PairAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!context.Request.HasJsonContentType())
        {
            // Unlike the lease endpoint, a non-JSON content type here is answered with 400 rather
            // than 415.
            return PairRefuse(StatusCodes.Status400BadRequest, "json_required", null);
        }
        if (context.Request.ContentLength > 16_384)
        {
            return PairRefuse(StatusCodes.Status413PayloadTooLarge, "pair_request_invalid", null);
        }
        var feature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (feature is { IsReadOnly: false })
        {
            feature.MaxRequestBodySize = 16_384;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return PairRefuse(StatusCodes.Status400BadRequest, "pair_request_invalid", null);
            }
            // Under `PairJson` an unmapped property throws `JsonException`, which the catch below
            // turns into a 400 `pair_request_invalid`.
            var request = JsonSerializer.Deserialize<PairRequest>(document.RootElement, PairJson);
            if (request?.OriginatorDisplay is null)
            {
                return PairRefuse(StatusCodes.Status400BadRequest, "pair_request_invalid", null);
            }
            state.Requests.RequireCurrent(use);
            // Any redemption id, even an empty one, is refused with 422 after the shape checks
            // have passed.
            if (request.RedemptionId is not null)
            {
                return PairRefuse(StatusCodes.Status422UnprocessableEntity, "pairing_handoff_unsupported", null);
            }
            var owner = state.CurrentPhonePairing();
            if (owner is null)
            {
                return PairRefuse(StatusCodes.Status401Unauthorized, "pairing_closed", PairingErrorReason.PairingCodeRequired);
            }
            // The remote address is handed to the owner as the redeemer key, so redemptions from
            // one address share a key.
            var redeemed = owner.Redeem(request, RedeemerKey(context));
            return redeemed.Accepted && redeemed.Response is not null
                ? Results.Json(redeemed.Response, PairingContract.JsonSerializerOptions)
                : PairFail(redeemed);
        }
        catch (JsonException)
        {
            return PairRefuse(StatusCodes.Status400BadRequest, "pair_request_invalid", null);
        }
        catch (BadHttpRequestException bad)
        {
            return PairRefuse(bad.StatusCode, "pair_request_invalid", null);
        }
        catch (ObjectDisposedException)
        {
            return PairRefuse(StatusCodes.Status401Unauthorized, "pairing_closed", PairingErrorReason.PairingCodeRequired);
        }
    }

    /// <summary>
    /// Runs synchronously and reads no body, so it neither caps the body nor calls
    /// `RequireCurrent`. Any refusal is a 401, defaulting to "native_physical_authority_changed"
    /// when the owner gives no reason.
    /// </summary>
    private static Task<IResult> RefreshAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var use = state.Requests.RequireUse(context);
        var bearer = state.Requests.CapturePhoneBearer(use);
        if (string.IsNullOrEmpty(bearer))
        {
            return Task.FromResult<IResult>(PhoneAuthRefuse("invalid_bearer"));
        }
        var owner = state.CurrentPhonePairing();
        if (owner is null)
        {
            return Task.FromResult<IResult>(PhoneAuthRefuse("pairing_closed"));
        }
        var refreshed = owner.Refresh(bearer);
        return Task.FromResult<IResult>(refreshed.Accepted && refreshed.Response is not null
            ? Results.Json(refreshed.Response, PairingContract.JsonSerializerOptions)
            : PhoneAuthRefuse(refreshed.Reason ?? "native_physical_authority_changed"));
    }

    /// <summary>
    /// A refused authority check is still answered 200 with the response body, except for
    /// "invalid_bearer", which becomes a 401.
    /// </summary>
    private static Task<IResult> AuthorityAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var use = state.Requests.RequireUse(context);
        var bearer = state.Requests.CapturePhoneBearer(use);
        if (string.IsNullOrEmpty(bearer))
        {
            return Task.FromResult<IResult>(PhoneAuthRefuse("invalid_bearer"));
        }
        var owner = state.CurrentPhonePairing();
        if (owner is null)
        {
            // No pairing is reported as a normal 200 body with `accepted` false and reason
            // "pairing_closed", not as a 401.
            return Task.FromResult<IResult>(Results.Json(
                new OperateAuthorityResponse(false, "pairing_closed"),
                PairJson));
        }
        var response = owner.CheckOperateAuthority(bearer);
        return Task.FromResult<IResult>(!response.Accepted
            && string.Equals(response.Reason, "invalid_bearer", StringComparison.Ordinal)
            ? PhoneAuthRefuse("invalid_bearer")
            : Results.Json(response, PairJson));
    }

    // The phone's throttle-assignment board. Only the bearer's own admission
    // is read; a request without a bearer is refused. No pairing or no
    // physical startup answers an empty board.
    private static Task<IResult> BoardAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var use = state.Requests.RequireUse(context);
        var bearer = state.Requests.CapturePhoneBearer(use);
        var owner = state.CurrentPhonePairing();
        var physical = state.CurrentPhysicalStartup();
        // This check runs before the bearer check, so while no pairing or physical startup exists,
        // even a request without a bearer gets the empty board rather than a 401.
        if (owner is null || physical is null)
        {
            return Task.FromResult<IResult>(Results.Json(
                EmptyBoard(),
                BoardJson));
        }
        NativePhoneReadAdmission[] admissions;
        if (string.IsNullOrEmpty(bearer))
        {
            return Task.FromResult<IResult>(PhoneAuthRefuse("invalid_bearer"));
        }
        else
        {
            var admission = owner.AdmitRead(bearer);
            if (!admission.Accepted || admission.Grant is null)
            {
                return Task.FromResult<IResult>(PhoneAuthRefuse(admission.Reason ?? "invalid_bearer"));
            }
            // The loop below runs over this single admission, so the board holds only the bearer's
            // own assignments.
            admissions = [admission];
        }
        var assignments = new List<NativePhoneThrottleAssignment>();
        var consists = new List<NativePhoneThrottleConsist>();
        Guid? sessionId = null;
        long? replayWindow = null;
        // Stays 9800 unless a projected board has assignments. For example, if the first
        // assignment's virtual address is 9812, 9812 is returned.
        int firstAddress = 9800;
        foreach (var admission in admissions)
        {
            if (admission.Grant is not { } grant)
            {
                continue;
            }
            var board = physical.ProjectPhoneThrottleBoard(grant, admission.Identity?.Display);
            // A board that fails to project is skipped, so the response is still a 200 but with
            // empty lists and null session fields.
            if (!board.Accepted || board.Board is null)
            {
                continue;
            }
            assignments.AddRange(board.Board.Assignments);
            consists.AddRange(board.Board.Consists);
            sessionId = board.Board.OwnerSessionId;
            replayWindow = board.Board.LeaseGeneration;
            if (board.Board.Assignments.Count > 0)
            {
                firstAddress = board.Board.Assignments[0].VirtualAddress;
            }
        }
        // The third and fifth collections are always sent empty from this endpoint.
        return Task.FromResult<IResult>(Results.Json(
            new NativePhoneThrottleBoard([.. assignments], firstAddress, [], [.. consists], [], sessionId, replayWindow),
            BoardJson));
    }

    /// <summary>
    /// Uses the same 9800 default address as `BoardAsync`, so phones see the same base address with
    /// or without a pairing.
    /// </summary>
    private static NativePhoneThrottleBoard EmptyBoard() =>
        new([], 9800,
            [], [], [], null, null);

    /// <summary>
    /// Falls back to one fixed key when the connection has no remote address, so all such peers
    /// share a single redeemer key.
    /// </summary>
    private static string RedeemerKey(HttpContext context) =>
        context.Connection.RemoteIpAddress?.ToString() ?? "unidentified-peer";

    /// <summary>
    /// Maps the owner's refusal reason to a status. For example, "pairing_throttled" yields 429,
    /// which `PhoneStatusResult` answers with Retry-After 1, while an unrecognised reason yields
    /// 422.
    /// </summary>
    private static IResult PairFail(NativePhonePairingRedeemResult redeemed)
    {
        var reason = redeemed.Reason ?? "pairing_closed";
        var status = reason switch
        {
            "PairingCodeRequired" or "pairing_closed" => StatusCodes.Status401Unauthorized,
            "pairing_throttled" => StatusCodes.Status429TooManyRequests,
            "pairing_display_invalid" or "pairing_redeemer_required" => StatusCodes.Status400BadRequest,
            "pairing_capacity" or "pairing_signer_unavailable" => StatusCodes.Status503ServiceUnavailable,
            _ => StatusCodes.Status422UnprocessableEntity
        };
        return PairRefuse(status, reason, redeemed.Error);
    }

    /// <summary>
    /// When a contract error is present, the body is the contract's error shape and the reason
    /// string is not sent; otherwise a plain `{error}` is written.
    /// </summary>
    private static IResult PairRefuse(int status, string reason, PairingErrorReason? error)
    {
        var result = error is { } value
            ? Results.Json(new PairErrorResponse(value, null), PairingContract.JsonSerializerOptions, statusCode: status)
            : Results.Json(new { error = reason }, statusCode: status);
        return new PhoneStatusResult(result, status);
    }

    /// <summary>
    /// All bearer-related refusals share this 401 body, with the specific cause in `reason`.
    /// </summary>
    private static IResult PhoneAuthRefuse(string reason)
    {
        return Results.Json(
            new { error = "unauthorized", reason },
            statusCode: StatusCodes.Status401Unauthorized);
    }

    private static JsonSerializerOptions CreatePairJson()
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
            PropertyNameCaseInsensitive = false,
            NumberHandling = JsonNumberHandling.Strict,
            UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            MaxDepth = 8
        };
        // Enum values such as `PairingErrorReason` are read and written by name instead of by
        // number.
        options.Converters.Add(new JsonStringEnumConverter());
        return options;
    }

    /// <summary>
    /// Wraps a pair refusal so that no-store is set when the result runs, and adds Retry-After of
    /// one second only for a 429.
    /// </summary>
    private sealed class PhoneStatusResult(IResult inner, int status) : IResult
    {
        public async Task ExecuteAsync(HttpContext httpContext)
        {
            httpContext.Response.Headers.CacheControl = "no-store";
            if (status == StatusCodes.Status429TooManyRequests)
            {
                httpContext.Response.Headers.RetryAfter = "1";
            }
            await inner.ExecuteAsync(httpContext).ConfigureAwait(false);
        }
    }
}
