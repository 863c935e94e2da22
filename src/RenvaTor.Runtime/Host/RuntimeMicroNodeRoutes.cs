/*
 * Maps authenticated local routes for micro-node status and revocation, and for node-capability
 * calibration, all backed by RuntimeProcessState. The handlers share one order: set no-store,
 * authenticate, and for POSTs check the content type and declared length. They then take a request
 * use from state.Requests, read the state or parse the body, confirm the use is still current,
 * authenticate again, and only then act. An ObjectDisposedException from the state becomes a 503
 * with a stopping reason. JSON errors become 400, and a BadHttpRequestException becomes a response
 * with its own status code.
 */
namespace RenvaTor.Runtime.Host;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Primitives;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts.MicroNodes;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
/// <summary>
/// Authenticated status/revoke routes for enrolled micro nodes. Each request takes a
/// request use first and checks it is still current before answering.
/// </summary>
internal static class RuntimeMicroNodeRoutes
{
    /// <summary>
    /// 4 * 1024 = 4096 bytes, checked against Content-Length and also set as the per-request body
    /// limit.
    /// </summary>
    internal const int MaximumRevokeBytes = 4 * 1024;
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/micro-nodes/status", (HttpContext context) => Read(context, state));
        app.MapPost("/api/v1/micro-nodes/revoke", context => RevokeAsync(context, state));
    }
    static IResult Read(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        // A non-null result is a ready-made refusal and is returned as is.
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        try
        {
            // The snapshot is read between RequireUse and RequireCurrent, so it is only returned
            // if the use is still current afterwards; an ObjectDisposedException from any of these
            // calls becomes the 503 below.
            var use = state.Requests.RequireUse(context);
            var snapshot = state.ReadMicroNodeStatus();
            state.Requests.RequireCurrent(use);
            // A second Authenticate call runs after the read; if it returns a result, that result
            // replaces the snapshot.
            return RuntimeEngineStateRoutes.Authenticate(context, state) ??
                Results.Json(snapshot, AccountProtocol.Json);
        }
        catch (ObjectDisposedException)
        { return Results.Json(new { reason = "runtime_stopping" }, statusCode: StatusCodes.Status503ServiceUnavailable); }
    }
    static async Task<IResult> RevokeAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        if (!context.Request.HasJsonContentType()) return Refuse(StatusCodes.Status415UnsupportedMediaType, "micro_node_revoke_request_invalid");
        // This only catches an oversized declared Content-Length; a chunked or undeclared body is
        // limited by the next step.
        if (context.Request.ContentLength > MaximumRevokeBytes) return Refuse(StatusCodes.Status413PayloadTooLarge, "micro_node_revoke_request_invalid");
        // The limit can only be changed while the feature is still writable, that is before the
        // body is read; if exceeded, Kestrel throws BadHttpRequestException, which is answered
        // with that exception's status code below.
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } limit)
            limit.MaxRequestBodySize = MaximumRevokeBytes;
        try
        {
            var use = state.Requests.RequireUse(context);
            // MaxDepth 3 limits nesting, and the parse is cancelled through the request use's
            // token.
            using var document = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 3 }, use.Token).ConfigureAwait(false);
            var root = document.RootElement;
            string? nodeId = null, fingerprint = null;
            // Root must be an object with a non-empty string node_id; fingerprint is optional, but
            // if present it must be a string of exactly 64 characters. For example,
            // {"node_id":"a"} passes with a null fingerprint, while
            // {"node_id":"a","fingerprint":null} is refused because null is not a string.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("node_id", out var id) || id.ValueKind != JsonValueKind.String ||
                string.IsNullOrEmpty(nodeId = id.GetString()) ||
                root.TryGetProperty("fingerprint", out var fp) && (fp.ValueKind != JsonValueKind.String ||
                    (fingerprint = fp.GetString())?.Length != 64))
                return Refuse(StatusCodes.Status400BadRequest, "micro_node_revoke_request_invalid");
            state.Requests.RequireCurrent(use);
            var stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (stopped is not null) return stopped;
            // A null MicroNodes is treated like a disposed state and gives 503; RevokeMicroNode
            // returning false gives 404.
            return (state.MicroNodes ?? throw new ObjectDisposedException(nameof(RuntimeProcessState)))
                .RevokeMicroNode(nodeId!, fingerprint)
                ? Results.Json(new { revoked = true }, AccountProtocol.Json)
                : Refuse(StatusCodes.Status404NotFound, "micro_node_not_enrolled");
        }
        catch (JsonException) { return Refuse(StatusCodes.Status400BadRequest, "micro_node_revoke_request_invalid"); }
        catch (BadHttpRequestException error) { return Refuse(error.StatusCode, "micro_node_revoke_request_invalid"); }
        catch (ObjectDisposedException) { return Refuse(StatusCodes.Status503ServiceUnavailable, "runtime_stopping"); }
    }
    /// <summary>
    /// Serialized with default options, not AccountProtocol.Json, giving a body of the form
    /// {"reason": ...}.
    /// </summary>
    static IResult Refuse(int status, string reason) => Results.Json(new { reason }, statusCode: status);
}
/// <summary>
/// Local node-capability calibration routes: an authenticated status read, a request to
/// start a calibration run, and a report of its render measurement.
/// </summary>
internal static class RuntimeNodeCapabilityRoutes
{
    /// <summary>
    /// Shared by the run and render routes and compared only with the declared Content-Length,
    /// before any body is read.
    /// </summary>
    internal const int MaximumRequestBytes = 1024;
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/node/capability", context => ReadAsync(context, state));
        app.MapPost("/api/v1/node/capability/run", context => RunAsync(context, state));
        app.MapPost("/api/v1/node/capability/render", context => RenderAsync(context, state));
    }

    /// <summary>
    /// The work is synchronous, so results are wrapped with Task.FromResult to fit the
    /// Task-returning route delegate.
    /// </summary>
    static Task<IResult> ReadAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return Task.FromResult(auth);
        try
        {
            var use = state.Requests.RequireUse(context);
            var snapshot = state.ReadNodeCapability();
            state.Requests.RequireCurrent(use);
            return Task.FromResult(RuntimeEngineStateRoutes.Authenticate(context, state) ??
                                   Results.Json(snapshot, AccountProtocol.Json));
        }
        catch (ObjectDisposedException)
        { return Task.FromResult(Results.Json(new NodeCapabilitySnapshot(false, "benchmark_stopped",
            Guid.Empty, "", "", "not_run", 0, null, null, null, null, null, null, false,
            ImmutableArray<NodeCapabilityProbeResult>.Empty, ImmutableArray<NodeWorkloadPlacement>.Empty,
            false, null, new NodeCapabilityReportState("waiting", null, null)), AccountProtocol.Json,
            statusCode: StatusCodes.Status503ServiceUnavailable)); }
    }

    static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        if (!context.Request.HasJsonContentType())
            return Receipt(StatusCodes.Status415UnsupportedMediaType, "node_capability_request_invalid");
        if (context.Request.ContentLength > MaximumRequestBytes)
            return Receipt(StatusCodes.Status413PayloadTooLarge, "node_capability_request_invalid");
        try
        {
            var use = state.Requests.RequireUse(context);
            // With MaxDepth 1 and the emptiness check, only an empty object such as {} (whitespace
            // allowed) is accepted; any property gives 400. The document is disposed before the
            // state is touched.
            using (var document = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 1 }, use.Token).ConfigureAwait(false))
            {
                if (document.RootElement.ValueKind != JsonValueKind.Object)
                    return Receipt(StatusCodes.Status400BadRequest, "node_capability_request_invalid");
                if (document.RootElement.EnumerateObject().Any())
                    return Receipt(StatusCodes.Status400BadRequest, "node_capability_request_invalid");
            }
            state.Requests.RequireCurrent(use);
            var stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (stopped is not null) return stopped;
            var receipt = state.RequestNodeCalibrationRun();
            // A receipt that was not accepted is answered with 503.
            return Results.Json(receipt, AccountProtocol.Json,
                statusCode: receipt.Accepted ? StatusCodes.Status200OK : StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException)
        { return Receipt(StatusCodes.Status400BadRequest, "node_capability_request_invalid"); }
        catch (BadHttpRequestException error)
        { return Receipt(error.StatusCode, "node_capability_request_invalid"); }
        catch (ObjectDisposedException)
        { return Receipt(StatusCodes.Status503ServiceUnavailable, "benchmark_stopped"); }
    }

    static async Task<IResult> RenderAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        if (!context.Request.HasJsonContentType())
            return Receipt(StatusCodes.Status415UnsupportedMediaType, "node_render_report_invalid");
        if (context.Request.ContentLength > MaximumRequestBytes)
            return Receipt(StatusCodes.Status413PayloadTooLarge, "node_render_report_invalid");
        try
        {
            var use = state.Requests.RequireUse(context);
            NodeRenderReport report;
            // MaxDepth 2 allows a flat object of scalar values; Parse returns null for any other
            // shape, giving 400.
            using (var document = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 }, use.Token).ConfigureAwait(false))
            {
                var parsed = Parse(document.RootElement);
                if (parsed is null)
                    return Receipt(StatusCodes.Status400BadRequest, "node_render_report_invalid");
                report = parsed;
            }
            state.Requests.RequireCurrent(use);
            var stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (stopped is not null) return stopped;
            var receipt = state.ReportNodeRender(report);
            // An accepted report gives 200; a rejection with reason node_render_report_invalid
            // gives 400; any other rejection gives 503.
            return Results.Json(receipt, AccountProtocol.Json, statusCode: receipt.Accepted ? StatusCodes.Status200OK :
                receipt.Reason == "node_render_report_invalid" ? StatusCodes.Status400BadRequest :
                StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException)
        { return Receipt(StatusCodes.Status400BadRequest, "node_render_report_invalid"); }
        catch (BadHttpRequestException error)
        { return Receipt(error.StatusCode, "node_render_report_invalid"); }
        catch (ObjectDisposedException)
        { return Receipt(StatusCodes.Status503ServiceUnavailable, "benchmark_stopped"); }
    }

    static NodeRenderReport? Parse(JsonElement root)
    {
        // The object must pass SidecarJwtSigner.IsUniqueObject and have exactly four properties;
        // together with the four names required below, no other key can appear.
        if (root.ValueKind != JsonValueKind.Object || !SidecarJwtSigner.IsUniqueObject(root) ||
            root.EnumerateObject().Count() != 4) return null;
        // framesPerSecond must be a number or null; frames must be a number that fits in Int32
        // (3.5 or 2147483648 fail); backend and reason must be strings or null.
        if (!root.TryGetProperty("framesPerSecond", out var fps) ||
            fps.ValueKind is not JsonValueKind.Null and not JsonValueKind.Number ||
            !root.TryGetProperty("frames", out var frames) ||
            frames.ValueKind != JsonValueKind.Number || !frames.TryGetInt32(out var parsedFrames) ||
            !root.TryGetProperty("backend", out var backend) ||
            backend.ValueKind is not JsonValueKind.String and not JsonValueKind.Null ||
            !root.TryGetProperty("reason", out var reason) ||
            reason.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
            return null;
        double? parsedFps = null;
        if (fps.ValueKind == JsonValueKind.Number)
        {
            // TryGetDouble returns false for a number outside the range of double, and such a
            // report is refused.
            if (!fps.TryGetDouble(out var v)) return null;
            parsedFps = v;
        }
        // For example, {"framesPerSecond":null,"frames":0,"backend":null,"reason":"x"} becomes
        // NodeRenderReport(null, 0, null, "x"), and NodeCalibrationOwner.Valid then makes the
        // final decision.
        var parsedReport = new NodeRenderReport(parsedFps, parsedFrames, backend.GetString(), reason.GetString());
        return NodeCalibrationOwner.Valid(parsedReport) ? parsedReport : null;
    }
    /// <summary>
    /// Builds a refused receipt with 0 in its numeric field, serialized with AccountProtocol.Json
    /// so it has the same shape as receipts the state returns.
    /// </summary>
    static IResult Receipt(int status, string reason) => Results.Json(
        new NodeCapabilityReceipt(false, 0, reason), AccountProtocol.Json, statusCode: status);
}
