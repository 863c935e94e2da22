/*
 * Handles the phone's control POSTs: throttle and function changes for one virtual address, a
 * single-train emergency stop, and stop-all. Every handler follows the same order: set no-store,
 * check content type and size, fetch the request use, check authority, read a JSON object of at
 * most 4096 bytes, validate fields, re-check the use, then call RuntimeProcessState. Throttle and
 * function take a pairing grant from the current pairing owner, while the two stops verify the
 * bearer directly with the signer and require a GuestUser origin. Failures become either an
 * {error} body with a status code or a 401 {state, reason} body.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhoneControlRoutes
{
    /// <summary>
    /// Strict options: snake_case names match case-sensitively, numbers must be JSON numbers rather
    /// than strings, unknown properties throw JsonException, and nesting is limited to depth 5.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        PropertyNameCaseInsensitive = false,
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        MaxDepth = 5,
        Converters = { new JsonStringEnumConverter() }
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/throttle/estop-all", context => StopAllAsync(context, state));
        app.MapPost("/api/v1/operate/trains/emergency-stop", context => StopTrainAsync(context, state));
        // The int constraint keeps non-numeric addresses from matching this route at all.
        app.MapPost("/api/v1/throttle/{virtualAddress:int}", context => ThrottleAsync(context, state));
        app.MapPost("/api/v1/function/{virtualAddress:int}", context => FunctionAsync(context, state));
    }

    private static async Task<IResult> ThrottleAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        // The address is checked before the body, so a bad route is refused without reading
        // anything.
        if (!TryRouteAddress(context, out int virtualAddress)) return CommandRefuse(400, "phone_command_request_invalid");
        IResult? contentRefusal = BeginBody(context);
        if (contentRefusal is not null) return contentRefusal;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // Authority is checked before the body is read, so an unauthorized caller's payload is
            // never parsed.
            NativePhoneTrainGrant? grant = AdmitPositive(state, use, out IResult? authorityRefusal);
            if (grant is null) return authorityRefusal!;
            using JsonDocument document = await ReadObjectAsync(context, use.Token).ConfigureAwait(false);
            // Null means ReadObjectAsync rejected the root through SidecarJwtSigner.IsUniqueObject
            // and has already disposed the document.
            if (document is null) return CommandRefuse(400, "phone_command_request_invalid");
            NativePhoneThrottleCommandRequest? request = JsonSerializer.Deserialize<NativePhoneThrottleCommandRequest>(
                document.RootElement, Json);
            // Each field must be present and typed; speed must be 0–128, the session must be a
            // non-empty Guid and the lease generation positive. For example,
            // {"speed_step":129,...} is refused here.
            if (request is null || request.SpeedStep is not int speed || request.Forward is not bool forward ||
                request.SessionId is not Guid session || session == Guid.Empty ||
                request.LeaseGeneration is not long generation || generation <= 0 ||
                speed is < 0 or > 128)
                return CommandRefuse(400, "phone_command_request_invalid");
            // Phone v1 must never control an apparently independent
            // selected-speed register while physical speed decays. Native
            // Estop remains one bounded atomic step 0.
            if (speed == 1)
                return CommandRefuse(400, "phone_command_request_invalid");
            // Re-checked after the awaited body read, immediately before the command is issued.
            state.Requests.RequireCurrent(use);
            return CommandResult(await state.CommandPhoneThrottleAsync(
                grant, virtualAddress, speed, forward, session, generation, use.Token).ConfigureAwait(false));
        }
        catch (JsonException)
        {
            // Raised by malformed JSON, too deep nesting or an unmapped property during
            // deserialization.
            return CommandRefuse(400, "phone_command_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            // Passes on the request's own status, such as a body that runs past the per-request
            // limit set in BeginBody.
            return CommandRefuse(error.StatusCode, "phone_command_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            // The authority objects disposed during a request are reported as a closed pairing.
            return PhoneAuthRefuse("pairing_closed");
        }
    }

    private static async Task<IResult> FunctionAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!TryRouteAddress(context, out int virtualAddress)) return CommandRefuse(400, "phone_command_request_invalid");
        IResult? contentRefusal = BeginBody(context);
        if (contentRefusal is not null) return contentRefusal;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            NativePhoneTrainGrant? grant = AdmitPositive(state, use, out IResult? authorityRefusal);
            if (grant is null) return authorityRefusal!;
            using JsonDocument document = await ReadObjectAsync(context, use.Token).ConfigureAwait(false);
            if (document is null) return CommandRefuse(400, "phone_command_request_invalid");
            NativePhoneFunctionCommandRequest? request = JsonSerializer.Deserialize<NativePhoneFunctionCommandRequest>(
                document.RootElement, Json);
            // Function numbers are limited to 0–28; the other fields follow the same rules as the
            // throttle.
            if (request is null || request.Function is not int function || request.On is not bool on ||
                request.SessionId is not Guid session || session == Guid.Empty ||
                request.LeaseGeneration is not long generation || generation <= 0 ||
                function is < 0 or > 28)
                return CommandRefuse(400, "phone_command_request_invalid");
            state.Requests.RequireCurrent(use);
            return CommandResult(await state.CommandPhoneFunctionAsync(
                grant, virtualAddress, function, on, session, generation, use.Token).ConfigureAwait(false));
        }
        catch (JsonException)
        {
            return CommandRefuse(400, "phone_command_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return CommandRefuse(error.StatusCode, "phone_command_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return PhoneAuthRefuse("pairing_closed");
        }
    }

    /// <summary>
    /// Stops one train without a pairing grant, using the verified token identity instead.
    /// </summary>
    private static async Task<IResult> StopTrainAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? contentRefusal = BeginBody(context);
        if (contentRefusal is not null) return contentRefusal;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // On success TryAdmitStop also returns the identity whose subject and train are
            // checked below.
            if (!TryAdmitStop(state, use, out SidecarIdentity? identity, out IResult? refusal) || identity is null) return refusal!;
            using JsonDocument document = await ReadObjectAsync(context, use.Token).ConfigureAwait(false);
            if (document is null) return CommandRefuse(400, "phone_command_request_invalid");
            var value = JsonSerializer.Deserialize<NativePhoneEmergencyStopRequest>(document.RootElement, Json);
            // The body is checked before the identity, so a missing train id gets a 400 even when
            // the identity is malformed.
            if (value?.TrainId is not Guid requestedTrain || requestedTrain == Guid.Empty) return CommandRefuse(400, "phone_command_request_invalid");
            // The token subject becomes the acting Guid; if it is not a non-empty Guid the bearer
            // is refused.
            if (!Guid.TryParse(identity.Subject, out Guid actor) || actor == Guid.Empty) return PhoneAuthRefuse("invalid_bearer");
            // The train recorded in the token is passed alongside the requested train for
            // StopPhoneTrainAsync to compare.
            if (!Guid.TryParse(identity.TrainId, out Guid pairedTrain) || pairedTrain == Guid.Empty) return PhoneAuthRefuse("paired_train_mismatch");
            state.Requests.RequireCurrent(use);
            return CommandResult(await state.StopPhoneTrainAsync(requestedTrain, pairedTrain, actor).ConfigureAwait(false));
        }
        catch (JsonException)
        {
            return CommandRefuse(400, "phone_command_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return CommandRefuse(error.StatusCode, "phone_command_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return PhoneAuthRefuse("invalid_bearer");
        }
    }

    /// <summary>
    /// POST /estop-all shares the /api/v1 prefix but must not enter the
    /// positive native-authority ladder.
    /// </summary>
    private static async Task<IResult> StopAllAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? contentRefusal = BeginBody(context);
        if (contentRefusal is not null) return contentRefusal;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            if (!TryAdmitStop(state, use, out SidecarIdentity? _, out IResult? refusal)) return refusal!;
            using JsonDocument document = await ReadObjectAsync(context, use.Token).ConfigureAwait(false);
            // The only accepted body is an empty object; {} passes, while {"x":1} gets a 400.
            if (document is null || document.RootElement.EnumerateObject().Any()) return CommandRefuse(400, "phone_command_request_invalid");
            state.Requests.RequireCurrent(use);
            NativePhoneCommandResult result = await state.StopPhoneAllAsync().ConfigureAwait(false);
            // Always 200 here; whether the stop took effect is carried in the accepted and reason
            // fields.
            return Results.Json(new EmergencyStopAllAck(result.Accepted, result.Reason), Json);
        }
        catch (JsonException)
        {
            return CommandRefuse(400, "phone_command_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return CommandRefuse(error.StatusCode, "phone_command_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return PhoneAuthRefuse("invalid_bearer");
        }
    }

    /// <summary>
    /// Runs the positive-authority ladder: a captured bearer, then an open pairing, then the
    /// owner's admission, stopping at the first refusal.
    /// </summary>
    private static NativePhoneTrainGrant? AdmitPositive(
        RuntimeProcessState state, RuntimeRequestUse use, out IResult? refusal)
    {
        refusal = null;
        string cookie = state.Requests.CapturePhoneBearer(use);
        if (string.IsNullOrEmpty(cookie))
        {
            refusal = PhoneAuthRefuse("invalid_bearer");
            return null;
        }
        NativePhonePairingOwner? owner = state.CurrentPhonePairing();
        if (owner is null)
        {
            refusal = PhoneAuthRefuse("pairing_closed");
            return null;
        }
        NativePhoneReadAdmission admission = owner.AdmitPositive(cookie);
        if (!admission.Accepted || admission.Grant is null)
        {
            // A refusal without a reason is reported as native_physical_authority_changed.
            string reason = admission.Reason ?? "native_physical_authority_changed";
            // Reasons that RuntimePhoneRoutes classes as lease refusals become 409 so the phone
            // can tell a lease conflict from lost authority (401).
            refusal = RuntimePhoneRoutes.LeaseRefusal(reason)
                ? CommandRefuse(409, reason)
                : PhoneAuthRefuse(reason);
            return null;
        }
        return admission.Grant;
    }

    /// <summary>
    /// Stop admission needs only a bearer the signer accepts for stops; no pairing owner is
    /// consulted.
    /// </summary>
    private static bool TryAdmitStop(
        RuntimeProcessState state, RuntimeRequestUse use,
        out SidecarIdentity? identity, out IResult? refusal)
    {
        identity = null;
        refusal = null;
        string cookie = state.Requests.CapturePhoneBearer(use);
        if (string.IsNullOrEmpty(cookie))
        {
            refusal = PhoneAuthRefuse("invalid_bearer");
            return false;
        }
        try
        {
            if (!state.Signer.VerifyForStop(cookie, out SidecarToken? token, out bool expired) || token is null)
            {
                refusal = PhoneAuthRefuse("invalid_bearer");
                return false;
            }
            // Only the exact, case-sensitive origin "GuestUser" is accepted; any other origin gets
            // a 403 loopback_only.
            if (!string.Equals(token.Identity.Origin, "GuestUser", StringComparison.Ordinal))
            {
                refusal = CommandRefuse(403, "loopback_only");
                return false;
            }
            identity = token.Identity;
            return true;
        }
        catch (ObjectDisposedException)
        {
            refusal = PhoneAuthRefuse("invalid_bearer");
            return false;
        }
    }

    /// <summary>
    /// Returns null when the body may be read. The content type is checked first, so a non-JSON
    /// request gets a 415 even when it is oversized.
    /// </summary>
    private static IResult? BeginBody(HttpContext context)
    {
        if (!context.Request.HasJsonContentType())
            return CommandRefuse(415, "json_required");
        // A declared length over 4096 is refused up front; a body sent without a length is capped
        // by the limit set below.
        if (context.Request.ContentLength is > 4096L)
            return CommandRefuse(413, "phone_command_request_invalid");
        var feature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The feature becomes read-only once body reading has started, and in that case the
        // server-wide 64 KiB limit still applies.
        if (feature is not null && !feature.IsReadOnly)
            feature.MaxRequestBodySize = 4096L;
        return null;
    }

    /// <summary>
    /// Parses the request stream with the same depth limit as deserialization and returns the
    /// document only when IsUniqueObject accepts its root.
    /// </summary>
    private static async Task<JsonDocument> ReadObjectAsync(HttpContext context, CancellationToken cancellation)
    {
        JsonDocument document = await JsonDocument.ParseAsync(
            context.Request.Body, new JsonDocumentOptions { MaxDepth = 5 },
            cancellation).ConfigureAwait(false);
        if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
        {
            // Disposed here because the caller gets null and has nothing to dispose.
            document.Dispose();
            return null;
        }
        return document;
    }

    private static bool TryRouteAddress(HttpContext context, out int virtualAddress)
    {
        // The route value is converted to text and parsed back, so "/api/v1/throttle/3" yields 3.
        return int.TryParse(Convert.ToString(context.Request.RouteValues["virtualAddress"]), out virtualAddress);
    }

    private static IResult CommandResult(NativePhoneCommandResult result)
    {
        // An authority failure with status 403 keeps its 403 (default loopback_only); every other
        // authority failure becomes a 401 (default invalid_bearer).
        if (result.AuthorityInvalid)
            return result.StatusCode == 403
                ? CommandRefuse(403, result.Reason ?? "loopback_only")
                : PhoneAuthRefuse(result.Reason ?? "invalid_bearer");
        // Only status 200 produces the acknowledgement body; any other status becomes an error
        // body with that status.
        return result.StatusCode == 200 ? Results.Json(result.ToAck(), Json)
            : CommandRefuse(result.StatusCode, result.Reason ?? "phone_command_request_invalid");
    }

    private static IResult CommandRefuse(int status, string reason)
    {
        return Results.Json(new { error = reason }, statusCode: status);
    }

    private static IResult PhoneAuthRefuse(string reason)
    {
        // Authentication refusals share one shape and always use 401.
        return Results.Json(new { state = "unauthorized", reason }, statusCode: 401);
    }
}
