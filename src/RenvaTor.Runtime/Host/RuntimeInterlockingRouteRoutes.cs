/*
 * Serves one POST endpoint that returns interlocking route definitions to an authenticated caller.
 * Before reading, the handler checks authentication and the JSON content type, limits the body to
 * 1024 bytes, parses with a depth limit and requires a root object that passes the unique-object
 * check. It then deserializes strictly, validates the request and reads through the process state.
 * Each failure becomes a refusal result carrying a status code and a reason.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeInterlockingRouteRoutes
{
    private const string InvalidRequest = "interlocking_route_definitions_request_invalid";
    private const int MaximumJsonDepth = 5;

    /// <summary>
    /// Strict settings accept numbers only as JSON numbers and match property names exactly.
    /// Unknown members or missing required constructor parameters throw a JsonException, which is
    /// answered with 400.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = MaximumJsonDepth
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/interlocking-routes/read", (HttpContext context) => ReadAsync(context, state));
    }

    private static async Task<IResult> ReadAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied) return denied;
        if (!context.Request.HasJsonContentType()) return Refuse(StatusCodes.Status415UnsupportedMediaType, InvalidRequest);
        const int maximumRequestBytes = 1024;
        // ContentLength is null for chunked bodies, so this check misses them. The server limit
        // set below still caps how much of the stream can be read.
        if (context.Request.ContentLength > maximumRequestBytes) return Refuse(StatusCodes.Status413PayloadTooLarge, InvalidRequest);
        IHttpMaxRequestBodySizeFeature? limit = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = maximumRequestBytes;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            using JsonDocument document = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = MaximumJsonDepth }, use.Token).ConfigureAwait(false);
            // A body that fails this check is refused before any binding happens.
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement)) return Refuse(StatusCodes.Status400BadRequest, InvalidRequest);
            InterlockingRouteDefinitionRequest? request = document.RootElement.Deserialize<InterlockingRouteDefinitionRequest>(Json);
            if (!InterlockingRouteDefinitionProtocol.ValidRequest(request))
                return Refuse(StatusCodes.Status400BadRequest, InvalidRequest);
            // The use is checked again after the read completes, since the await may span a
            // change.
            state.Requests.RequireCurrent(use);
            InterlockingRouteDefinitionResult result = await state.ReadInterlockingRouteDefinitionsAsync(request!, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            // Authentication runs a second time, so a result is sent only if the caller still
            // passes after the read.
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } postDenied) return postDenied;
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Refuse(StatusCodes.Status400BadRequest, InvalidRequest);
        }
        catch (BadHttpRequestException badRequest)
        {
            // This covers bodies that exceed the limit set above; the exception carries its own
            // status code, such as 413.
            return Refuse(badRequest.StatusCode, InvalidRequest);
        }
        catch (ObjectDisposedException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_stopping");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Every refusal uses the same result shape, with success set to false and a null payload.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new InterlockingRouteDefinitionResult(false, null, reason), AccountProtocol.Json, statusCode: status);
}
