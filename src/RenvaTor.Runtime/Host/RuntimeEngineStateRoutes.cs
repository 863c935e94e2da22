/*
 * Serves the engine state snapshot and a long-poll event feed, and holds the loopback-plus-bearer
 * check and the health check that the other runtime routes call. Each request is authenticated and
 * does its work. The runtime health must still report ok and authentication must pass again before
 * the payload is returned; otherwise a rejection_reason body with 403, 400 or 503 is sent. The
 * events route first validates its since cursor and timeout_ms query values.
 */
using NorraTia.RenvaTor.Contracts;
using RenvaTor.Runtime.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeEngineStateRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet(
            "/api/v1/engine/state",
            async (HttpContext context) =>
            {
                if (Authenticate(context, state) is { } refusal)
                {
                    return refusal;
                }
                try
                {
                    // The snapshot is captured before the health check, so it is returned only
                    // when the runtime still reports ok after it was taken.
                    var snapshot = state.Projection.Capture();
                    if (await CheckRunningAsync(state, context)
                        .ConfigureAwait(false) is { } runningRefusal)
                    {
                        return runningRefusal;
                    }
                    if (Authenticate(context, state) is { } afterRefusal)
                    {
                        return afterRefusal;
                    }
                    return Results.Json(
                        snapshot,
                        EngineStateProjectionContract.JsonSerializerOptions);
                }
                catch (ObjectDisposedException)
                {
                    return Refuse(503, "runtime_stopping");
                }
            });
        app.MapGet("/api/v1/events", async (HttpContext context) =>
        {
            if (Authenticate(context, state) is { } refusal)
            {
                return refusal;
            }
            if (!ReadQuery(context.Request, out var since, out var timeoutMs))
            {
                return Refuse(400, "event_request_invalid");
            }
            try
            {
                // The long poll returns at once with events or a gap, else when one is published
                // or the timeout passes; the page is returned only if the runtime is still
                // healthy and the caller still authorized afterwards.
                var use = state.Requests.RequireUse(context);
                var page = await state.Projection.PollAsync(since, timeoutMs, use.Token)
                    .ConfigureAwait(false);
                if (await CheckRunningAsync(state, context).ConfigureAwait(false) is { } runningRefusal)
                {
                    return runningRefusal;
                }
                if (Authenticate(context, state) is { } afterRefusal)
                {
                    return afterRefusal;
                }
                return Results.Json(page, EngineStateProjectionContract.JsonSerializerOptions);
            }
            catch (InvalidOperationException exception) when (exception.Message == "event_wait_capacity")
            {
                return Refuse(503, "event_wait_capacity");
            }
            catch (ObjectDisposedException)
            {
                return Refuse(503, "runtime_stopping");
            }
        });
    }

    /// <summary>
    /// Returns null when the health snapshot status is exactly ok and a 503 runtime_stopping
    /// refusal for any other status; the request use is checked for currency between taking the
    /// snapshot and deciding.
    /// </summary>
    internal static async Task<IResult?> CheckRunningAsync(
        RuntimeProcessState state,
        HttpContext context)
    {
        var use = state.Requests.RequireUse(context);
        var health = await state.SnapshotAsync(use.Token).ConfigureAwait(false);
        state.Requests.RequireCurrent(use);
        return health.Status == "ok"
            ? null
            : Refuse(503, "runtime_stopping");
    }

    /// <summary>
    /// Returns a 403 loopback_only result for a request that is not direct local; otherwise it
    /// verifies the bearer for this request's use and returns null, which callers treat as allowed.
    /// It also sets no-store, so every refusal from any route carries that header.
    /// </summary>
    internal static IResult? Authenticate(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!RuntimeAuthenticationRoutes.IsDirectLocal(context.Request))
        {
            return Refuse(403, "loopback_only");
        }
        state.Requests.VerifyBearer(state.Requests.RequireUse(context));
        return null;
    }

    /// <summary>
    /// Absent parameters leave since and timeoutMs at 0, and any parameter given more than once
    /// fails the parse.
    /// </summary>
    private static bool ReadQuery(HttpRequest request, out long since, out int timeoutMs)
    {
        since = 0;
        timeoutMs = 0;
        if (request.Query.TryGetValue("since", out var sinceValues))
        {
            // NumberStyles.None accepts digits only, so since=-1, since=+1, since=1.5 or a padded
            // value all give 400.
            if (sinceValues.Count != 1
                || !long.TryParse(
                    sinceValues[0],
                    System.Globalization.NumberStyles.None,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out since))
            {
                return false;
            }
        }
        // timeout_ms may carry a sign and is clamped rather than rejected, so timeout_ms=-5
        // becomes 0 and timeout_ms=45000 becomes 30000; a value outside int range fails the parse.
        if (request.Query.TryGetValue("timeout_ms", out var timeoutValues)
            && (timeoutValues.Count != 1
                || !int.TryParse(
                    timeoutValues[0],
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture,
                    out timeoutMs)))
        {
            return false;
        }
        timeoutMs = Math.Clamp(timeoutMs, 0, 30000);
        return true;
    }

    private static IResult Refuse(int status, string reason)
    {
        // Sends an anonymous rejection_reason body with no explicit serializer options, unlike the
        // result records of the other routes.
        return Results.Json(new { rejection_reason = reason }, statusCode: status);
    }
}
