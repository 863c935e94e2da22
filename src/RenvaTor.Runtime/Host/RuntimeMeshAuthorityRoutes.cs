/*
 * Serves two authenticated POST endpoints that change mesh authority: a takeover that carries an
 * operator statement, and a restart whose body must be empty. Both handlers run in the same order.
 * They authenticate, check the content type and the declared length, and take a request use from
 * state.Requests. They parse the JSON body under that use's token, call RequireCurrent and
 * authenticate again, and only then act. Failures are answered as JSON through the Takeover and
 * Restart helpers.
 */
namespace RenvaTor.Runtime.Host;

using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Mesh;

internal static class RuntimeMeshAuthorityRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/mesh/takeover", (HttpContext context) => TakeoverAsync(context, state));
        app.MapPost("/api/v1/mesh/restart", (HttpContext context) => RestartAsync(context, state));
    }

    private static async Task<IResult> TakeoverAsync(HttpContext context, RuntimeProcessState state)
    {
        // The no-store header is set first, so every answer carries it, including an early
        // authentication denial.
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        if (!context.Request.HasJsonContentType()) return Takeover(415, "mesh_request_invalid");
        // ContentLength is null when the body has no declared length. The lifted comparison is
        // then false, so such a body passes this check and goes on to parsing.
        if (context.Request.ContentLength > 4096L) return Takeover(413, "mesh_request_invalid");
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            MeshTakeoverCommand command;
            // With MaxDepth 2 the root object may hold one level of nested objects or arrays.
            // Deeper input raises JsonException, which is answered 400.
            using (JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body,
                       new JsonDocumentOptions { MaxDepth = 2 }, use.Token).ConfigureAwait(false))
            {
                // The document is disposed at the end of this block, so the command is fully
                // deserialized inside it. A non-object root, a failed IsUniqueObject check or a
                // JSON null leaves command null.
                command = body.RootElement.ValueKind == JsonValueKind.Object
                    && SidecarJwtSigner.IsUniqueObject(body.RootElement)
                    ? body.RootElement.Deserialize<MeshTakeoverCommand>(AccountProtocol.Json) ?? null!
                    : null!;
            }
            // AcceptLoss and Attestation are passed through unchecked; only the operator name and
            // statement are required here.
            if (command is null || command.OperatorName is null || command.Statement is null)
                return Takeover(400, "mesh_request_invalid");
            // After the awaited parse, RequireCurrent is called and authentication is repeated, so
            // the takeover runs only if both still pass at this point.
            state.Requests.RequireCurrent(use);
            IResult? currentDenied = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (currentDenied is not null) return currentDenied;
            IMeshAuthorityService? authority = state.MeshAuthority;
            // Without a mesh authority service, the request is answered 409 with mesh_inactive.
            if (authority is null) return Takeover(409, "mesh_inactive");
            MeshTakeoverResult result = await authority.TakeoverAsync(new MeshTakeoverRequest(
                command.OperatorName,
                command.Statement,
                command.AcceptLoss,
                command.Attestation),
                use.Token).ConfigureAwait(false);
            // The witness era is taken only after an accepted takeover. A refused one answers 409
            // with the service's reason and record and a null era.
            string? era = result.Accepted
                ? await state.TakeOverMeshWitnessAsync(use.Token).ConfigureAwait(false)
                : null;
            return Results.Json(new MeshTakeoverAnswer(result.Accepted, result.Reason, result.Record, era),
                AccountProtocol.Json,
                statusCode: result.Accepted ? 200 : 409);
        }
        catch (JsonException)
        {
            return Takeover(400, "mesh_request_invalid");
        }
        catch (BadHttpRequestException ex)
        {
            // The answer uses the status code carried by the exception rather than a fixed 400.
            return Takeover(ex.StatusCode, "mesh_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            // ObjectDisposedException is answered 503 with mesh_stopping.
            return Takeover(503, "mesh_stopping");
        }
    }

    private static async Task<IResult> RestartAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        if (!context.Request.HasJsonContentType()) return Restart(415, "mesh_request_invalid");
        if (context.Request.ContentLength > 4096L) return Restart(413, "mesh_request_invalid");
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            using JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 1 }, use.Token).ConfigureAwait(false);
            JsonElement root = body.RootElement;
            // The restart body must be exactly an empty object. For example, {} passes, while
            // {"force":true} fails the Count check and answers 400.
            if (root.ValueKind != JsonValueKind.Object || !SidecarJwtSigner.IsUniqueObject(root) ||
                root.EnumerateObject().Count() != 0)
                return Restart(400, "mesh_request_invalid");
            state.Requests.RequireCurrent(use);
            IResult? engineDenied = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (engineDenied is not null) return engineDenied;
            // A null era from the witness restart answers 409, with false as the first field of
            // the answer.
            string? era = await state.RestartMeshWitnessAsync(use.Token).ConfigureAwait(false);
            return Results.Json(new MeshRestartAnswer(era is not null, era), AccountProtocol.Json,
                statusCode: era is not null ? 200 : 409);
        }
        catch (JsonException)
        {
            return Restart(400, "mesh_request_invalid");
        }
        catch (BadHttpRequestException ex)
        {
            return Restart(ex.StatusCode, "mesh_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return Restart(503, "mesh_stopping");
        }
    }

    private static IResult Takeover(int status, string reason) => Results.Json(
        new MeshTakeoverAnswer(false, reason, null, null), AccountProtocol.Json, statusCode: status);

    /// <summary>
    /// The reason goes into the answer's second field, the same field that carries the era on a
    /// successful restart.
    /// </summary>
    private static IResult Restart(int status, string reason) => Results.Json(
        new MeshRestartAnswer(false, reason), AccountProtocol.Json, statusCode: status);
}
