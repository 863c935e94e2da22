/*
 * Exposes three authenticated JSON POST endpoints that mint a phone pairing, invalidate a pairing
 * code or revoke a paired device, and hands the actual work to RuntimeProcessState. Each handler
 * runs the same pipeline: mark the response no-store, authenticate, require a JSON content type
 * and a 4096-byte body, parse a JsonDocument, strictly deserialize a typed request, then repeat
 * the currency and authentication checks before and after the state call. Invalidate and revoke
 * share one handler that a boolean selects. Each refusal is a JSON body holding only a reason
 * string, with its status fixed at the call site or derived by IssuerRefuse.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Primitives;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhonePairingRoutes
{
    /// <summary>
    /// Strict options for both requests and success responses: snake_case names matched
    /// case-sensitively, numbers only as JSON numbers and not quoted strings, unknown properties
    /// raising JsonException, required constructor parameters enforced, and nesting capped at depth
    /// 5.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 5,
    };

    /// <summary>
    /// All three closures capture the same state instance, so the routes share one runtime state.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/pairing/mint", context => MintAsync(context, state));
        app.MapPost("/api/v1/pairing/invalidate", context => InvalidateAsync(context, state));
        app.MapPost("/api/v1/pairing/revoke-device", context => RevokeAsync(context, state));
    }

    private static async Task<IResult> MintAsync(HttpContext context, RuntimeProcessState state)
    {
        // Set before authentication so that refusals are not cached either.
        context.Response.Headers.CacheControl = "no-store";
        // A non-null result means the caller is refused and that result is returned as is; null
        // means continue.
        var engine = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (engine is not null)
        {
            return engine;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(StatusCodes.Status415UnsupportedMediaType, "phone_pairing_request_invalid");
        }
        // A declared length above the cap is refused before any read; with no Content-Length the
        // pattern is false and the feature limit below applies instead.
        if (context.Request.ContentLength is > 4096)
        {
            return Refuse(StatusCodes.Status413RequestEntityTooLarge, "phone_pairing_request_invalid");
        }
        // Caps the bytes actually read. Reading past the cap raises BadHttpRequestException, which
        // the catch turns into a refusal using the exception's own status code. The cap is skipped
        // when the feature is missing or has become read-only.
        var size = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (size?.IsReadOnly == false)
        {
            size.MaxRequestBodySize = 4096;
        }
        try
        {
            // The token from use is passed to every later await, so cancelling it stops parsing
            // and the state calls.
            var use = state.Requests.RequireUse(context);
            var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
            // Roots that SidecarJwtSigner.IsUniqueObject rejects are refused before typed
            // deserialization.
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
            }
            var request = JsonSerializer.Deserialize<NativePhonePairingMintRequest>(document.RootElement, Json);
            // Consist must parse to a non-empty Guid and Role must be non-blank. TtlSeconds passes
            // at 0 but is refused at -1.
            if (request is null || !Guid.TryParse(request.Consist, out var consist) || consist == Guid.Empty ||
                string.IsNullOrWhiteSpace(request.Role) || request.TtlSeconds is < 0)
            {
                return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
            }
            // Parsing and the account await can take time, so request currency and authentication
            // are checked again before the mint call.
            state.Requests.RequireCurrent(use);
            engine = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (engine is not null)
            {
                return engine;
            }
            // Two account values go in: the owner fetched here and the account observed before
            // parsing.
            var mint = await state.MintPhonePairingAsync(
                await state.GetAccountAsync(use.Token).ConfigureAwait(false), request, account, use.Token).ConfigureAwait(false);
            // Checked a third time after minting, so a minted result is never returned to a caller
            // whose authentication failed meanwhile.
            state.Requests.RequireCurrent(use);
            var currentGuard = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (currentGuard is not null)
            {
                return currentGuard;
            }
            // Success needs both the flag and a non-null payload. Otherwise the error message goes
            // to IssuerRefuse, where null becomes pairing_unavailable and answers 409.
            return mint.Success && mint.Mint is not null
                ? Results.Json(mint.Mint, Json)
                : IssuerRefuse(mint.ErrorMessage);
        }
        catch (JsonException)
        {
            return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "phone_pairing_request_invalid");
        }
        catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_stopping");
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_storage_unavailable");
        }
    }

    private static async Task<IResult> InvalidateAsync(HttpContext context, RuntimeProcessState state)
    {
        // false selects invalidation by code.
        return await CodeOrDeviceAsync(context, state, false).ConfigureAwait(false);
    }

    private static async Task<IResult> RevokeAsync(HttpContext context, RuntimeProcessState state)
    {
        // true selects revocation by device id.
        return await CodeOrDeviceAsync(context, state, true).ConfigureAwait(false);
    }

    /// <summary>
    /// Same pipeline as MintAsync. The flag picks which request type is parsed and which state call
    /// runs.
    /// </summary>
    private static async Task<IResult> CodeOrDeviceAsync(
        HttpContext context, RuntimeProcessState state, bool revokeDevice)
    {
        context.Response.Headers.CacheControl = "no-store";
        var engine = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (engine is not null)
        {
            return engine;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(StatusCodes.Status415UnsupportedMediaType, "phone_pairing_request_invalid");
        }
        if (context.Request.ContentLength is > 4096)
        {
            return Refuse(StatusCodes.Status413RequestEntityTooLarge, "phone_pairing_request_invalid");
        }
        var size = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (size?.IsReadOnly == false)
        {
            size.MaxRequestBodySize = 4096;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
            }
            // Only the value for the chosen branch is filled in; the other stays at its default.
            string? code = null;
            var deviceId = Guid.Empty;
            if (revokeDevice)
            {
                var typed = JsonSerializer.Deserialize<NativePhonePairingRevokeDeviceRequest>(document.RootElement, Json);
                // The type pattern refuses both a null request and a missing DeviceId; Guid.Empty
                // is refused separately.
                if (typed?.DeviceId is not Guid parsedDevice || parsedDevice == Guid.Empty)
                {
                    return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
                }
                deviceId = parsedDevice;
            }
            else
            {
                var typed = JsonSerializer.Deserialize<NativePhonePairingInvalidateRequest>(document.RootElement, Json);
                if (typed is null || string.IsNullOrWhiteSpace(typed.Code))
                {
                    return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
                }
                code = typed.Code;
            }
            // Request currency and authentication are rechecked before the state call.
            state.Requests.RequireCurrent(use);
            engine = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (engine is not null)
            {
                return engine;
            }
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            // code! depends on the else branch above having assigned a non-blank code whenever
            // revokeDevice is false.
            var result = revokeDevice
                ? await state.RevokePhoneDeviceAsync(owner, deviceId, account, use.Token).ConfigureAwait(false)
                : await state.InvalidatePhonePairingAsync(owner, code!, account, use.Token).ConfigureAwait(false);
            // Rechecked after the state call, so an accepted result is replaced by a refusal if
            // the caller's authentication no longer holds.
            state.Requests.RequireCurrent(use);
            var currentGuard = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (currentGuard is not null)
            {
                return currentGuard;
            }
            if (!result.Accepted)
            {
                return IssuerRefuse(result.Reason);
            }
            // A success body carries true and a null second field.
            return revokeDevice
                ? Results.Json(new NativePhonePairingRevokeDeviceResponse(true, null), Json)
                : Results.Json(new NativePhonePairingInvalidateResponse(true, null), Json);
        }
        catch (JsonException)
        {
            return Refuse(StatusCodes.Status400BadRequest, "phone_pairing_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "phone_pairing_request_invalid");
        }
        catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_stopping");
        }
        catch (Exception exception) when (exception is System.IO.IOException or UnauthorizedAccessException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Maps a state-layer reason to a status, e.g. "invalid_bearer" gives 401, "pairing_capacity"
    /// gives 503, and any unlisted reason gives 409. The reason text itself is echoed back
    /// unchanged.
    /// </summary>
    private static IResult IssuerRefuse(string? reason)
    {
        var code = reason ?? "pairing_unavailable";
        var status = code switch
        {
            "auth_required" or
            "invalid_bearer" => StatusCodes.Status401Unauthorized,
            "native_physical_control_claim_required" => StatusCodes.Status403Forbidden,
            "pairing_closed" or
            "phone_listener_unconfigured" or
            "account_storage_unavailable" or
            "pairing_capacity" or
            "account_stopping" or
            "account_cloud_not_configured" or
            "pairing_signer_unavailable" => StatusCodes.Status503ServiceUnavailable,
            "phone_pairing_request_invalid" => StatusCodes.Status400BadRequest,
            _ => StatusCodes.Status409Conflict,
        };
        return Refuse(status, code);
    }

    /// <summary>
    /// Does not pass the snake_case options above, so the body takes the application's default
    /// serializer settings and the single field carries the reason code.
    /// </summary>
    private static IResult Refuse(int status, string reason)
        => Results.Json(new { reason }, statusCode: status);
}
