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
                    // The snapshot is captured before the running and auth rechecks, so it is
                    // returned only if the runtime is still healthy and the caller still
                    // authorized after capture.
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
            var parameters = context.Request.Query["json"];
            // A repeated json parameter is ambiguous and refused outright rather than picking one
            // value.
            if (parameters.Count > 1)
            {
                return Refuse(400, "event_subscription_invalid");
            }
            var json = false;
            if (parameters.Count == 1)
            {
                try
                {
                    var value = SidecarJwtSigner.DecodeBase64Url(parameters[0]);
                    // After Base64Url decoding, the bytes must equal the parameter's own UTF-8
                    // bytes; any value whose decoded form differs from its text is refused.
                    if (!value.SequenceEqual(SidecarJwtSigner.Utf8(parameters[0])))
                    {
                        return Refuse(400, "event_subscription_invalid");
                    }
                    var parameter = EventStreamToken.ParseLocalJsonParameter(value);
                    if (!parameter.Valid)
                    {
                        return Refuse(400, "event_subscription_invalid");
                    }
                    json = parameter.Value;
                }
                catch (ArgumentException exception)
                {
                    return Refuse(400, exception.Message.WithoutInvariantBreak()
                        ?? "event_subscription_invalid");
                }
            }
            var use = state.Requests.VerifyEventRequest(context);
            if (use.Source != EventStreamContract.StreamSource)
            {
                return Refuse(400, "event_request_mismatch");
            }
            if (!NorraTia.RenvaTor.Contracts.EventStream.Tokens.TryParse(use.LastEventId, out var resume))
            {
                return Refuse(400, "event_resume_malformed");
            }
            // Locking the feature collection serializes the conflict check with the set, so two
            // subscriptions on one context cannot both pass; json-mode requests check for a
            // conflict but do not register a feature.
            lock (context.Features)
            {
                if (context.Features.Get<EventSubscriptionFeature>() is not null)
                {
                    return Refuse(409, "event_subscription_conflict");
                }
                if (!json)
                {
                    context.Features.Set(new EventSubscriptionFeature());
                }
            }
            var (coordinator, runtimeState) = await state.WorkspaceState.PreviewEventResumeAsync(
                resume,
                context.RequestAborted).ConfigureAwait(false);
            if (await CheckRunningAsync(state, context).ConfigureAwait(false) is { } runningRefusal)
            {
                return runningRefusal;
            }
            if (Authenticate(context, state) is { } authTerminalRefusal)
            {
                return authTerminalRefusal;
            }
            // Stream headers are set only after every refusal check, since a refusal after the
            // first write could no longer change the status.
            context.Response.Headers.CacheControl = "no-store";
            context.Response.Headers.Connection = "keep-alive";
            context.Response.Headers.ContentType = EventStreamContract.MediaType;
            context.Response.Headers["X-Accel-Buffering"] = "no";
            context.Response.StatusCode = StatusCodes.Status200OK;
            // The heartbeat must be exactly the reserved size; otherwise the stream is refused
            // before any byte is written.
            if (EventStreamContract.HeartbeatBytes.Length != RuntimeProtocol.ProductEventStreamHeartbeatReserveBytes)
            {
                return Refuse(503, "event_heartbeat_reserve_unavailable");
            }
            await context.Response.Body.WriteAsync(EventStreamContract.RetryBytes, context.RequestAborted)
                .ConfigureAwait(false);
            using var heartbeat = new PeriodicTimer(
                TimeSpan.FromMilliseconds(RuntimeProtocol.EventStreamHeartbeatMs));
            var readTask = coordinator.ReadNextAsync(resume, context.RequestAborted);
            var tickTask = heartbeat.WaitForNextTickAsync(context.RequestAborted).AsTask();
            while (true)
            {
                // Drains every elapsed tick, re-arming the timer before each heartbeat write, so
                // several missed ticks each send one heartbeat.
                while (tickTask.IsCompletedSuccessfully)
                {
                    tickTask = heartbeat.WaitForNextTickAsync(context.RequestAborted).AsTask();
                    await context.Response.Body
                        .WriteAsync(EventStreamContract.HeartbeatBytes, context.RequestAborted)
                        .ConfigureAwait(false);
                }
                if (readTask.IsCompleted)
                {
                    var item = await readTask.ConfigureAwait(false);
                    // A failed read with neither name nor event means the resume point can no
                    // longer be served, and the stream ends with 410.
                    if (!item.Success && item.EventName is null && item.Event is null)
                    {
                        context.Response.StatusCode = StatusCodes.Status410Gone;
                        return Results.Empty;
                    }
                    var bytes = item.EventName is not null
                        ? EventStreamContract.PublicSseBytes(item.EventName, item.Event!)
                        : EventStreamContract.CompletionBytes(resume, runtimeState);
                    // With no next cursor, the cursor falls back to the completion token of the
                    // runtime state captured at preview.
                    resume = item.NextCursor ?? EventStreamContract.CompletionToken(runtimeState);
                    await context.Response.Body.WriteAsync(bytes, context.RequestAborted)
                        .ConfigureAwait(false);
                    readTask = coordinator.ReadNextAsync(resume, context.RequestAborted);
                    continue;
                }
                await Task.WhenAny(readTask, tickTask).ConfigureAwait(false);
                // The second wait covers a tick task that completed by fault or cancel, which the
                // drain loop does not consume.
                if (!readTask.IsCompleted && !tickTask.IsCompletedSuccessfully)
                {
                    await Task.WhenAny(readTask, tickTask).ConfigureAwait(false);
                }
            }
        });
    }

    internal static async Task<IResult?> CheckRunningAsync(
        RuntimeProcessState state,
        HttpContext context)
    {
        var use = state.Requests.RequireUse(context);
        var health = await state.SnapshotAsync(use.Token).ConfigureAwait(false);
        state.Requests.RequireCurrent(use);
        // Any health status other than exactly "ok" is reported as stopping.
        return health.Status == "ok"
            ? null
            : Refuse(503, "runtime_stopping");
    }

    internal static IResult? Authenticate(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (!RuntimeAuthenticationRoutes.IsDirectLocal(context.Request))
        {
            return Refuse(403, "loopback_only");
        }
        // The loopback check comes first, so non-local callers are refused before the bearer is
        // examined; bearer failures surface as exceptions, not as a returned result.
        state.Requests.VerifyBearer(state.Requests.RequireUse(context));
        return null;
    }

    private static bool ReadQuery(HttpRequest request, out long since, out int timeoutMs)
    {
        since = 0;
        timeoutMs = 0;
        if (request.Query.TryGetValue("since", out var sinceValues))
        {
            // The since value allows no sign, spaces or separators, so it is never negative; a
            // repeated key is refused.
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
        // A missing timeout stays 0; a negative one becomes 0 and anything above 30000 becomes
        // 30000, e.g. -5 gives 0 and 45000 gives 30000.
        timeoutMs = Math.Clamp(timeoutMs, 0, 30000);
        return true;
    }

    private static IResult Refuse(int status, string reason)
    {
        return Results.Json(new { rejection_reason = reason }, statusCode: status);
    }
}
