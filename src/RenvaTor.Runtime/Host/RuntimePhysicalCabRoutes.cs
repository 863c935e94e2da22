/*
 * Maps four POST endpoints that read, associate, release and take over physical cabs. All of them
 * run through RunAsync with their route path, which PhysicalCabAssignmentProtocol uses to tell
 * mutations from reads and to validate the request. A request must authenticate, be JSON, stay
 * within 4096 bytes, pass SidecarJwtSigner.IsUniqueObject and strictly deserialize into a
 * PhysicalCabAssignmentRequest. After validation, and again after the operation, the handler calls
 * RequireCurrent and then re-authenticates. Parse, body-size, configuration, disposal and storage
 * failures each become a PhysicalCabAssignmentResult refusal carrying a status code.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhysicalCabRoutes
{
    /// <summary>
    /// Tightens AccountProtocol.Json: numbers must be JSON numbers, names must match case exactly,
    /// unknown members and missing required constructor parameters are rejected, and nesting is
    /// capped at 5. Each of these failures throws JsonException, which the handler turns into a
    /// 400.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 5,
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        var paths = new[]
        {
            "/api/v1/organization-files/physical-cabs/read",
            "/api/v1/organization-files/physical-cabs/associate",
            "/api/v1/organization-files/physical-cabs/release",
            "/api/v1/organization-files/physical-cabs/takeover",
        };
        foreach (var path in paths)
        {
            // Each foreach iteration has its own path variable, so every lambda captures its own
            // route.
            app.MapPost(path, (Func<HttpContext, Task<IResult>>)(context => RunAsync(context, state, path)));
        }
    }

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        // The first authentication runs before any body is read, and its IResult is returned as
        // is.
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } unauthenticated)
        {
            return unauthenticated;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(StatusCodes.Status415UnsupportedMediaType, "physical_cab_request_invalid");
        }

        // A missing Content-Length compares false here, so a chunked body passes this check and is
        // bounded only by MaxRequestBodySize.
        if (context.Request.ContentLength > 4096)
        {
            return Refuse(StatusCodes.Status413PayloadTooLarge, "physical_cab_request_invalid");
        }

        // The limit is set only when the feature exists and is still writable. Exceeding it while
        // parsing throws BadHttpRequestException, which is caught below and keeps its status code.
        if (context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>()
            is { IsReadOnly: false } limit)
        {
            limit.MaxRequestBodySize = 4096;
        }

        try
        {
            var use = state.Requests.RequireUse(context);
            var mutation = PhysicalCabAssignmentProtocol.IsMutation(path);
            // The initialized account is observed before parsing, and only for mutation paths;
            // reads carry null.
            var account = mutation ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false) : null;
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions
                {
                    MaxDepth = 5,
                },
                use.Token).ConfigureAwait(false);
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse(StatusCodes.Status400BadRequest, "physical_cab_request_invalid");
            }

            var request = document.RootElement.Deserialize<PhysicalCabAssignmentRequest>(Json);
            if (request is null || !PhysicalCabAssignmentProtocol.ValidRequest(request, path))
            {
                return Refuse(StatusCodes.Status400BadRequest, "physical_cab_request_invalid");
            }

            // Request cancellation/aging selects exactly one side of this
            // boundary. Already-admitted native work owns its complete
            // snapshot transition by framework shutdown.
            state.Requests.RequireCurrent(use);
            // Authentication is rechecked after parsing and validation, because the body read is
            // awaited.
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } admitted)
            {
                return admitted;
            }

            // A mutation fetches the account with the use token and passes it together with the
            // account observed earlier. A read calls ObservePhysicalCabs synchronously.
            var result = mutation
                ? await state.ChangePhysicalCabsAsync(
                        await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                        request,
                        path,
                        account,
                        use.Token)
                    .ConfigureAwait(false)
                : state.ObservePhysicalCabs(request);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } current)
            {
                return current;
            }

            // Success is written with AccountProtocol.Json, not the strict request options.
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Refuse(StatusCodes.Status400BadRequest, "physical_cab_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "physical_cab_request_invalid");
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "account_cloud_not_configured")
        {
            // Only the exact "account_cloud_not_configured" message maps here; other
            // InvalidOperationExceptions propagate.
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // Storage I/O and access failures both report account_storage_unavailable with 503.
            return Refuse(StatusCodes.Status503ServiceUnavailable, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Every refusal has the same shape: not accepted, no payload, and the given reason.
    /// </summary>
    private static IResult Refuse(int status, string reason)
    {
        return Results.Json(
            new PhysicalCabAssignmentResult(false, null, reason),
            AccountProtocol.Json,
            statusCode: status);
    }
}
