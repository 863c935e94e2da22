/*
 * Handles read, grant and revoke for physical hosted turnouts, using the same guarded JSON POST
 * pipeline as the other organization-file routes. PhysicalHostedTurnoutProtocol.IsMutation
 * classifies each path. Mutations observe the initialized account before parsing and then call
 * ChangePhysicalHostedTurnoutsAsync with the path. Reads call ObservePhysicalHostedTurnouts
 * synchronously, without the token. Unlike the freight and formation routes, only the root object
 * is checked with IsUniqueObject, and the result is returned without a size cap. The request limit
 * is 49152 bytes.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
namespace RenvaTor.Runtime.Host;
internal static class RuntimePhysicalHostedTurnoutRoutes
{
    internal static void Map(
        WebApplication app,
        RuntimeProcessState state)
    {
        foreach (var path in new[]
                 {
                     "/api/v1/organization-files/physical-hosted-turnouts/read",
                     "/api/v1/organization-files/physical-hosted-turnouts/grant",
                     "/api/v1/organization-files/physical-hosted-turnouts/revoke"
                 })
        {
            // The path is captured per route, and RunAsync uses it both to classify the request
            // and to validate it.
            app.MapPost(path, context => RunAsync(
                context,
                state,
                path));
        }
    }
    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is
            { } denied)
        {
            return denied;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(
                415,
                "physical_hosted_turnout_request_invalid");
        }
        // A declared length over 49152 bytes gets 413. A body with no declared length relies on
        // the server limit set just below.
        if (context.Request.ContentLength > MaxRequest)
        {
            return Refuse(
                413,
                "physical_hosted_turnout_request_invalid");
        }
        var limit = context.Features
            .Get<IHttpMaxRequestBodySizeFeature>();
        // Once this limit is set, reading past 49152 bytes throws BadHttpRequestException, which
        // is caught below with its own status.
        if (limit is not null && !limit.IsReadOnly)
            limit.MaxRequestBodySize = MaxRequest;
        try
        {
            var use = state.Requests.RequireUse(context);
            // The mutation decision comes from the protocol class, not from a path comparison in
            // this file.
            var mutation = RenvaTor.Runtime.Contracts.
                PhysicalHostedTurnoutProtocol.IsMutation(path);
            // For mutations, the account observed before parsing is kept for the change call. For
            // reads it is null.
            var account = mutation
                ? await state.ObserveInitializedAccountAsync()
                    .ConfigureAwait(false)
                : null;
            using var document = await JsonDocument.ParseAsync(
                    context.Request.Body,
                    new JsonDocumentOptions { MaxDepth = 5 },
                    use.Token)
                .ConfigureAwait(false);
            // Only the top-level element is checked here. Nested objects and arrays are not
            // walked.
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse(
                    400,
                    "physical_hosted_turnout_request_invalid");
            }
            // Strict numbers, case-sensitive names and disallowed unmapped members all make
            // Deserialize throw JsonException, which becomes 400.
            var request = JsonSerializer.Deserialize<
                PhysicalHostedTurnoutRequest
            >(document.RootElement, Json);
            if (request is null ||
                !RenvaTor.Runtime.Contracts.
                    PhysicalHostedTurnoutProtocol
                        .ValidRequest(request, path))
            {
                return Refuse(
                    400,
                    "physical_hosted_turnout_request_invalid");
            }
            // The use is rechecked and authentication rerun after the awaited parse and before any
            // state call.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(
                    context,
                    state) is { } callerDenied)
            {
                return callerDenied;
            }
            // For a mutation, GetAccountAsync is awaited first. Its account, the request, the path
            // and the earlier observed account are passed to the change.
            var result = mutation
                ? await state.ChangePhysicalHostedTurnoutsAsync(
                        await state.GetAccountAsync(use.Token)
                            .ConfigureAwait(false),
                        request,
                        path,
                        account!,
                        use.Token)
                    .ConfigureAwait(false)
                : state.ObservePhysicalHostedTurnouts(request);
            // A final use and authentication check happens after the state call. The result is
            // then written directly, with no size check.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(
                    context,
                    state) is { } finalDenied)
            {
                return finalDenied;
            }
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Refuse(
                400,
                "physical_hosted_turnout_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(
                exception.StatusCode,
                "physical_hosted_turnout_request_invalid");
        }
        catch (InvalidOperationException exception)
            when (exception.Message ==
                "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            // ObjectDisposedException reaches this handler because the message filter on the
            // InvalidOperationException handler above does not match it.
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception)
            when (exception is IOException or
                UnauthorizedAccessException)
        {
            // Any exception type not listed in these handlers is not caught and leaves the
            // handler.
            return Refuse(503, "account_storage_unavailable");
        }
    }
    /// <summary>
    /// Builds a PhysicalHostedTurnoutResult with success false and a null payload, written at the
    /// given status.
    /// </summary>
    private static IResult Refuse(
        int status,
        string reason) =>
        Results.Json(
            new PhysicalHostedTurnoutResult(
                false,
                null,
                reason),
            AccountProtocol.Json,
            statusCode: status);
    /// <summary>
    /// 49152 bytes is 48 KiB, larger than the 32 KiB used by the freight and formation routes.
    /// </summary>
    private const long MaxRequest = 49152;
    /// <summary>
    /// Tightened copy of the account options, used only to deserialize requests.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(AccountProtocol.Json)
        {
            NumberHandling =
                System.Text.Json.Serialization
                    .JsonNumberHandling.Strict,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling =
                System.Text.Json.Serialization
                    .JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true,
            MaxDepth = 5
        };
}
