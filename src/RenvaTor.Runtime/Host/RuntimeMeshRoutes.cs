/*
 * Serves an authenticated read of the mesh status snapshot, with no body to parse. The handler
 * authenticates, takes a request use, reads the snapshot, calls RequireCurrent, and authenticates
 * again before answering.
 */
namespace RenvaTor.Runtime.Host;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;

internal static class RuntimeMeshRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/mesh/status", (HttpContext context) => Read(context, state));
    }

    private static IResult Read(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            MeshStatusSnapshot snapshot = state.ReadMeshStatus();
            state.Requests.RequireCurrent(use);
            // If the second authentication fails, its denial is returned in place of the snapshot
            // already read.
            return RuntimeEngineStateRoutes.Authenticate(context, state) ?? Results.Json(
                snapshot, AccountProtocol.Json);
        }
        catch (ObjectDisposedException)
        {
            // This 503 answer is serialized with the default options rather than
            // AccountProtocol.Json.
            return Results.Json(new { error = "runtime_stopping" }, statusCode: 503);
        }
    }
}
