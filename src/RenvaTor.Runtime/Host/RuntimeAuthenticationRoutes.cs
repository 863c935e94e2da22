using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using NorraTia.RenvaTor.Contracts;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// Local pairing and refresh of the head's bearer on the loopback listener, and the loopback test
/// every authenticated route makes first.
/// </summary>
internal static class RuntimeAuthenticationRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost(PairingContract.PairPath, async (HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            var use = state.Requests.RequireUse(context);
            PairRequest? request;
            try
            {
                request = await context.Request.ReadFromJsonAsync<PairRequest>(use.Token).ConfigureAwait(false);
            }
            catch (System.Text.Json.JsonException)
            {
                return Results.Json(new { error = "pair_request_invalid" }, statusCode: 400);
            }
            return Results.Json(state.Requests.PairLocal(use, request?.OriginatorDisplay, request?.Role));
        });
        app.MapPost(PairingContract.RefreshPath, (HttpContext context) =>
        {
            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(state.Requests.Refresh(state.Requests.RequireUse(context)));
        });
    }

    /// <summary>
    /// True only for a request that came straight over the loopback socket: both ends loopback
    /// and no proxy headers.
    /// </summary>
    internal static bool IsDirectLocal(HttpRequest request)
    {
        var connection = request.HttpContext.Connection;
        return connection.RemoteIpAddress is { } remote && IPAddress.IsLoopback(remote)
            && connection.LocalIpAddress is { } local && IPAddress.IsLoopback(local)
            && !request.Headers.ContainsKey("Forwarded")
            && !request.Headers.ContainsKey("X-Forwarded-For")
            && !request.Headers.ContainsKey("X-Forwarded-Host")
            && !request.Headers.ContainsKey("X-Forwarded-Proto");
    }
}
