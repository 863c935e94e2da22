/*
 * Four static route classes each map a fixed list of POST paths onto one shared handler shape, and
 * the path string picks the behaviour inside that handler. Each request is authenticated, checked
 * for a JSON content type and capped in size, then parsed into a depth-limited JsonDocument. The
 * document is checked for duplicate property names, strictly deserialized and validated against
 * the path before any state is touched. Request currency and authentication are checked again just
 * before the RuntimeProcessState call and once more just after it. Known failures become a fixed
 * JSON refusal body with a status code, and any other exception propagates.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RenvaTor.Runtime.Host;

static class RuntimePhysicalOperationsRoutes
{
    /// <summary>
    /// Copies AccountProtocol.Json and tightens it for input only: numbers sent as strings are
    /// rejected, property names must match case exactly, unknown members throw, and required
    /// constructor parameters must be present. Each of these failures raises JsonException and
    /// becomes a 400. MaxDepth matches the depth used when the body is parsed.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 7
    };
    /// <summary>
    /// Each path gets its own lambda that captures that path, so the single RunAsync can choose
    /// validation and the state call by path.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        foreach (var path in new[]{
                                "/api/v1/organization-files/physical-operations/read",
                                "/api/v1/organization-files/physical-operations/start",
                                "/api/v1/organization-files/physical-operations/command",
                                "/api/v1/organization-files/physical-operations/end"
                            })
            app.MapPost(path, context => RunAsync(context, state, path));
    }
    /// <summary>
    /// Returns either the serialized result or a refusal from Refuse. Cheap checks run before the
    /// body is read, and the state call runs only after the whole body has been bound and
    /// validated.
    /// </summary>
    private static async Task<IResult> RunAsync(HttpContext context,
        RuntimeProcessState state, string path)
    {
        // Set first so that refusals, and not only successes, carry no-store.
        context.Response.Headers.CacheControl = "no-store";
        // Authenticates before the body is touched, so an unauthenticated caller never has its
        // payload parsed.
        var refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "physical_operations_request_invalid");
        // Both header and stream are capped; absence of a length never evades.
        if (context.Request.ContentLength is > 65536)
            return Refuse(413, "physical_operations_request_invalid");
        // The server may already have frozen its ceiling.
        var maxBody = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The header check stops a declared oversize body early. The feature limit covers bodies
        // sent without a Content-Length, where overrunning it during the read surfaces as
        // BadHttpRequestException and keeps its status.
        if (maxBody is not null && !maxBody.IsReadOnly)
            maxBody.MaxRequestBodySize = 65536;
        // Exceptions map as follows: malformed, too deep, unknown-member or type-mismatched JSON
        // gives 400; BadHttpRequestException keeps its own status code; InvalidOperationException
        // gives 503 only when its message is exactly account_cloud_not_configured; disposal gives
        // account_stopping; IO or access errors give account_storage_unavailable.
        try
        {
            // The token from this use drives parsing and every state call, and the same use is
            // checked again with RequireCurrent after each awaited phase.
            var use = state.Requests.RequireUse(context);
            // Only paths that IsPositive accepts observe an initialized account, and they do it
            // before the body is read. Other paths leave capturedAccount null and never pass it
            // on.
            var mutate = PhysicalOperationsProtocol.IsPositive(path);
            var capturedAccount = mutate
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            // Nesting deeper than 7 throws JsonException while parsing, so the serializer never
            // sees a deeper tree.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new() { MaxDepth = 7 }, use.Token).ConfigureAwait(false);
            // Duplicate keys are refused at every level, so a body with repeated keys cannot be
            // read two ways.
            if (!UniqueTree(document.RootElement))
                return Refuse(400, "physical_operations_request_invalid");
            // Binds from the already checked element rather than the stream, so the tree that
            // passed the duplicate check is exactly what gets deserialized.
            var request = JsonSerializer.Deserialize<PhysicalOperationsRequest>(
                document.RootElement, Json);
            // Deserialize yields null for a literal null body, which is refused the same way as a
            // body that fails the path-specific validation.
            if (request is null || !PhysicalOperationsProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_operations_request_invalid");
            // The body read above awaited the network, so currency and authentication are
            // confirmed again before any state is read or changed.
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            // The account is fetched fresh at this point. Mutating paths also receive the account
            // observed at the start of the request, so both snapshots are handed to the state.
            var result = mutate
                ? await state.ChangePhysicalOperationsAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false), request, path,
                    capturedAccount, use.Token).ConfigureAwait(false)
                : await state.ObserveOrEndPhysicalOperationsAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false), request, path, use.Token).ConfigureAwait(false);
            // The same checks follow the work, so a result is not returned if the use or the
            // authentication lapsed while it ran. The work itself has already happened by then.
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            // Output uses the general AccountProtocol.Json options; the strict Json field applies
            // only to input.
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException) { return Refuse(400, "physical_operations_request_invalid"); }
        catch (BadHttpRequestException caught) { return Refuse(caught.StatusCode, "physical_operations_request_invalid"); }
        catch (InvalidOperationException caught) when (
            caught.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }
    /// <summary>
    /// Walks the whole tree recursively: objects must have unique names and all their values must
    /// pass, arrays must have all elements pass, and scalars always pass. For example,
    /// {"a":[{"b":1,"b":2}]} fails at the inner object. Recursion depth is bounded by the parse
    /// MaxDepth.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.IsUniqueObject() &&
            value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true
    };
    /// <summary>
    /// Every refusal has the same shape as a result, with false, a null payload and the reason,
    /// serialized with the same options as a success.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new PhysicalOperationsResult(false, null, reason),
        AccountProtocol.Json, statusCode: status);
}

/// <summary>
/// Follows the same pipeline as the operations routes, with a 4096-byte cap, depth 5, a duplicate
/// check on the root object only, and a synchronous read path.
/// </summary>
internal static class RuntimePhysicalScheduleRoutes
{
    /// <summary>
    /// Depth 5 here matches the MaxDepth given to ParseAsync below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, MaxDepth = 5 };
    internal static void Map(WebApplication app, RuntimeProcessState state)
    { foreach (var path in new[]{ "/api/v1/organization-files/physical-schedules/read",
         "/api/v1/organization-files/physical-schedules/start",
         "/api/v1/organization-files/physical-schedules/resume",
         "/api/v1/organization-files/physical-schedules/cancel",
         "/api/v1/organization-files/physical-schedules/run-to" })
            app.MapPost(path, context => RunAsync(context, state, path)); }
    /// <summary>
    /// Same checks and ordering as the operations handler; only the limits, the validator and the
    /// state calls differ.
    /// </summary>
    private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        var refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
        if (!context.Request.HasJsonContentType()) return Refuse(415, "physical_schedule_request_invalid");
        // A declared length of 4097 is refused here with 413, and the feature limit below catches
        // undeclared lengths.
        if (context.Request.ContentLength is > 4096)
            return Refuse(413, "physical_schedule_request_invalid");
        var maxBody = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (maxBody is not null && !maxBody.IsReadOnly)
            maxBody.MaxRequestBodySize = 4096;
        try
        {
            var use = state.Requests.RequireUse(context);
            // Only mutating paths observe an initialized account before the body is read; the read
            // path keeps account null.
            var mutate = PhysicalScheduleProtocol.IsMutation(path);
            var account = mutate
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new() { MaxDepth = 5 }, use.Token).ConfigureAwait(false);
            // Only the root object is checked for duplicate names, unlike the recursive check in
            // the operations and track-work routes.
            if (!document.RootElement.IsUniqueObject())
                return Refuse(400, "physical_schedule_request_invalid");
            var request = JsonSerializer.Deserialize<PhysicalScheduleRequest>(
                document.RootElement, Json);
            if (request is null || !PhysicalScheduleProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_schedule_request_invalid");
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            // The read path calls ObservePhysicalSchedule synchronously with just the request, so
            // no account is fetched for it.
            var result = mutate
                ? await state.ChangePhysicalScheduleAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false), request, path,
                    account, use.Token).ConfigureAwait(false)
                : state.ObservePhysicalSchedule(request);
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException) { return Refuse(400, "physical_schedule_request_invalid"); }
        catch (BadHttpRequestException caught) { return Refuse(caught.StatusCode, "physical_schedule_request_invalid"); }
        catch (InvalidOperationException caught) when (
            caught.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }
    /// <summary>
    /// Refusals reuse the schedule result shape, with false and a null payload.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new PhysicalScheduleResult(false, null, reason), AccountProtocol.Json, statusCode: status);
}

/// <summary>
/// Track-work routes observe an initialized account on both paths and add a size limit on the
/// serialized response.
/// </summary>
static class RuntimePhysicalTrackWorkRoutes
{
    /// <summary>
    /// Depth 8 matches the parse depth below, the deepest of the four route classes.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, MaxDepth = 8 };
    /// <summary>
    /// Only two paths are mapped, and any path other than read is treated as a command.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    { foreach (var path in new[]{
              "/api/v1/organization-files/physical-track-work/read",
              "/api/v1/organization-files/physical-track-work/command" })
            app.MapPost(path, context => RunAsync(context, state, path)); }

    private static async Task<IResult> RunAsync(HttpContext context,
        RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        var refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "physical_track_work_request_invalid");
        if (context.Request.ContentLength is > 65536)
            return Refuse(413, "physical_track_work_request_invalid");
        var maxBody = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (maxBody is not null && !maxBody.IsReadOnly)
            maxBody.MaxRequestBodySize = 65536;
        try
        {
            var use = state.Requests.RequireUse(context);
            // A plain string comparison decides the mode, so the command path and any other mapped
            // path count as mutations.
            var mutate = path != "/api/v1/organization-files/physical-track-work/read";
            // Observed unconditionally, because both the observe and change calls take the
            // captured account.
            var capturedAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new() { MaxDepth = 8 }, use.Token).ConfigureAwait(false);
            // The recursive duplicate check applies here as well, down to the parse depth.
            if (!UniqueTree(document.RootElement))
                return Refuse(400, "physical_track_work_request_invalid");
            var request = JsonSerializer.Deserialize<PhysicalTrackWorkRequest>(
                document.RootElement, Json);
            if (request is null || !PhysicalTrackWorkProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_track_work_request_invalid");
            // Rechecked after the awaited body read, before state is touched.
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            var result = mutate
                ? await state.ChangePhysicalTrackWorkAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                    request, capturedAccount, use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalTrackWorkAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                    request, capturedAccount, use.Token).ConfigureAwait(false);
            // Rechecked after the work, before anything is returned.
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            // The result is serialized once just to measure it, against 4194304 bytes (4 MiB). For
            // a command, the change may already be applied, so the refusal reports
            // account_outcome_uncertain rather than a plain failure.
            if (JsonSerializer.SerializeToUtf8Bytes(result, AccountProtocol.Json).Length >
                4194304)
                return Refuse(503, mutate ? "account_outcome_uncertain" : "physical_track_work_unavailable");
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException) { return Refuse(400, "physical_track_work_request_invalid"); }
        catch (BadHttpRequestException caught) { return Refuse(caught.StatusCode, "physical_track_work_request_invalid"); }
        catch (InvalidOperationException caught) when (
            caught.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }
    /// <summary>
    /// Same recursive duplicate-name walk as in the operations routes.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => value.IsUniqueObject() &&
            value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true
    };
    /// <summary>
    /// Refusals reuse the track-work result shape, with false and a null payload.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new PhysicalTrackWorkResult(false, null, reason),
        AccountProtocol.Json, statusCode: status);
}

/// <summary>
/// Startup routes map ten paths onto the same pipeline, with a byte limit taken from
/// PhysicalStartupProtocol and a depth of 4.
/// </summary>
static class RuntimePhysicalStartupRoutes
{
    /// <summary>
    /// Depth 4 matches the parse depth below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true, MaxDepth = 4 };
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        foreach (var path in new[]{"/api/v1/organization-files/physical-startup/read",
            "/api/v1/organization-files/physical-startup/clock",
            "/api/v1/organization-files/physical-startup/prepare",
            "/api/v1/organization-files/physical-startup/refresh-episode",
            "/api/v1/organization-files/physical-startup/accept-state",
            "/api/v1/organization-files/physical-startup/reset-devices",
            "/api/v1/organization-files/physical-startup/adopt-locomotive",
            "/api/v1/organization-files/physical-startup/place-train",
            "/api/v1/organization-files/physical-startup/stop-reset",
            "/api/v1/organization-files/physical-startup/release"})
        app.MapPost(path, context => RunAsync(context, state, path));
    }
    private static async Task<IResult> RunAsync(HttpContext context,
        RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        var refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "physical_startup_request_invalid");
        // The same constant bounds both the declared length and the feature limit, so the two
        // checks cannot disagree.
        if (context.Request.ContentLength is > PhysicalStartupProtocol.MaxRequestBytes)
            return Refuse(413, "physical_startup_request_invalid");
        var maxBody = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (maxBody is not null && !maxBody.IsReadOnly)
            maxBody.MaxRequestBodySize = PhysicalStartupProtocol.MaxRequestBytes;
        try
        {
            var use = state.Requests.RequireUse(context);
            var mutate = PhysicalStartupProtocol.IsMutation(path);
            // Only paths that IsMutation accepts observe an initialized account before the body is
            // read.
            var account = mutate
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new() { MaxDepth = 4 }, use.Token).ConfigureAwait(false);
            // As with schedules, only the root object is checked for duplicate names.
            if (!document.RootElement.IsUniqueObject())
                return Refuse(400, "physical_startup_request_invalid");
            var request = JsonSerializer.Deserialize<PhysicalStartupRequest>(document.RootElement, Json);
            if (request is null || !PhysicalStartupProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_startup_request_invalid");
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            // The read path gets the freshly fetched account and the request, but not the pre-read
            // account snapshot.
            var result = mutate
                ? await state.ChangePhysicalStartupAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false), request, path,
                    account, use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalStartupAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false), request, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            refusal = RuntimeEngineStateRoutes.Authenticate(context, state); if (refusal is not null) return refusal;
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException) { return Refuse(400, "physical_startup_request_invalid"); }
        catch (BadHttpRequestException caught) { return Refuse(caught.StatusCode, "physical_startup_request_invalid"); }
        catch (InvalidOperationException caught) when (
            caught.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }
    /// <summary>
    /// Refusals reuse the startup result shape, with false and a null payload.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new PhysicalStartupResult(false, null, reason), AccountProtocol.Json, statusCode: status);
}
