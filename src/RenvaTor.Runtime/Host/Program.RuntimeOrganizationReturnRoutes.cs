/*
 * Handles export-for-upload, a POST whose JSON body is checked twice: first as a raw document with
 * exactly three top-level properties that must pass IsUniqueObject, then by strict deserialization
 * into ExportForUploadRequest. The account observed before the body is read is passed into
 * ExportForUploadAsync together with the owner resolved afterwards. RequireCurrent and session
 * checks run after each awaited step. Success and refusal bodies are both serialized with the
 * local strict options.
 */
namespace RenvaTor.Runtime.Host;

using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;

internal static class RuntimeOrganizationReturnRoutes
{
    private const int MaximumRequestBytes = 64 * 1024;

    /// <summary>
    /// Copies the shared protocol options and tightens them: quoted numbers are rejected, any
    /// member the request type does not map throws JsonException, names must match case exactly,
    /// and nesting stops at four levels.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(
        AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 4
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/export-for-upload", context => ExportAsync(context, state));
    }

    private static async Task<IResult> ExportAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "account_json_required");
        }
        if (context.Request.ContentLength > MaximumRequestBytes)
        {
            return Refuse(413, "organization_return_target_invalid");
        }
        // When the server exposes a writable size limit, it is lowered to the same 64 KiB, so a
        // body without Content-Length is also capped. Overrunning the limit while reading surfaces
        // as BadHttpRequestException, which is mapped to its own status below.
        var tightenLimit = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (tightenLimit is { IsReadOnly: false })
        {
            tightenLimit.MaxRequestBodySize = MaximumRequestBytes;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            // The initialized account is captured before the body is parsed, and it is passed to
            // ExportForUploadAsync separately from the owner resolved after parsing.
            var requestAccount = await state.ObserveInitializedAccountAsync()
                .ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new() { MaxDepth = 4 },
                use.Token).ConfigureAwait(false);
            // The raw count check runs before deserialization. Because unmapped members are
            // disallowed, the body must name exactly three properties, and each of them must be
            // mapped by ExportForUploadRequest.
            if (!RenvaTor.Runtime.Core.SidecarJwtSigner.IsUniqueObject(document.RootElement)
                || document.RootElement.EnumerateObject().Count() != 3)
            {
                return Refuse(400, "organization_return_target_invalid");
            }
            var request = JsonSerializer.Deserialize<ExportForUploadRequest>(
                document.RootElement,
                Json);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var finalSessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (finalSessionRefusal is not null)
            {
                return finalSessionRefusal;
            }
            var result = await state.ExportForUploadAsync(
                owner,
                request,
                requestAccount,
                use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var routeSessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (routeSessionRefusal is not null)
            {
                return routeSessionRefusal;
            }
            // The result is written with the strict local options rather than with
            // AccountProtocol.Json directly.
            return Results.Json(result, Json);
        }
        catch (JsonException)
        {
            return Refuse(400, "organization_return_target_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return Refuse(error.StatusCode, "organization_return_target_invalid");
        }
        catch (InvalidOperationException error)
            when (error.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            return Refuse(503, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Refusals reuse the export result type with zeroed numeric fields and an Unavailable account
    /// snapshot that carries the reason.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new RenvaTor.Runtime.Contracts.ExportForUploadResult(
            false,
            new(
                RenvaTor.Runtime.Contracts.UserAccountStatus.Unavailable,
                null,
                null,
                null,
                reason,
                false),
            0,
            reason,
            0),
        Json,
        statusCode: status);
}
