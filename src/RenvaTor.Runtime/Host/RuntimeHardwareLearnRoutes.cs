/*
 * Serves HTTP endpoints that drive a live hardware-learn session and read or write per-account
 * hardware-learn records, replying in JSON. Every handler runs the same guard sequence: it marks
 * the response no-store, authenticates, checks content type and declared length, and takes a
 * request use from state.Requests whose token cancels body reads. It then reads the body with the
 * strict options below, repeats RequireCurrent plus Authenticate after awaits and before calling
 * RuntimeProcessState, and repeats them once more before writing the result. Refusals and
 * unsuccessful results become JSON bodies with 400, 413, 415 or 503 status codes.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeHardwareLearnRoutes
{
    /// <summary>
    /// 2097152 is 2 × 1024 × 1024, a 2 MiB cap. Every handler compares it with the declared
    /// Content-Length. Only StoreAsync also gives it to the server as the body-size limit.
    /// </summary>
    private const long MaximumRequestBytes = 2097152;

    /// <summary>
    /// Copies AccountProtocol.Json and tightens it. Numbers written as strings are rejected, and
    /// unknown property names are rejected. Required constructor parameters must be present, names
    /// match case-sensitively, and nesting deeper than 12 fails. The same options serialize the
    /// responses.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) { NumberHandling = JsonNumberHandling.Strict, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, PropertyNameCaseInsensitive = false, MaxDepth = 12 };

    /// <summary>
    /// Binds each route to its handler. The learner and store routes pass their own path literal,
    /// and the handler picks a branch by comparing against that exact string. A route renamed here
    /// but not inside the handler therefore falls into that handler's final branch (stop or
    /// complete).
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // Start and stop take JSON bodies. Status is a GET that carries its session id in the
        // query string.
        app.MapPost("/api/v1/hardware/learn/start", context => LearnerAsync(context, state, "/api/v1/hardware/learn/start"));
        app.MapGet("/api/v1/hardware/learn/status", context => LearnerAsync(context, state, "/api/v1/hardware/learn/status"));
        app.MapPost("/api/v1/hardware/learn/stop", context => LearnerAsync(context, state, "/api/v1/hardware/learn/stop"));
        // Six store routes share StoreAsync. Roster and unplaced below have their own handlers
        // because they need different result types and stricter scope checks.
        app.MapPost("/api/v1/operate/package/hardware-learn/active", context => StoreAsync(context, state, "/api/v1/operate/package/hardware-learn/active"));
        app.MapPost("/api/v1/operate/package/hardware-learn/begin", context => StoreAsync(context, state, "/api/v1/operate/package/hardware-learn/begin"));
        app.MapPost("/api/v1/operate/package/hardware-learn/observations", context => StoreAsync(context, state, "/api/v1/operate/package/hardware-learn/observations"));
        app.MapPost("/api/v1/operate/package/hardware-learn/decisions", context => StoreAsync(context, state, "/api/v1/operate/package/hardware-learn/decisions"));
        app.MapPost("/api/v1/operate/package/hardware-learn/complete", context => StoreAsync(context, state, "/api/v1/operate/package/hardware-learn/complete"));
        app.MapPost("/api/v1/operate/package/hardware-learn/unbind", context => StoreAsync(context, state, "/api/v1/operate/package/hardware-learn/unbind"));
        app.MapPost("/api/v1/operate/package/hardware-learn/roster", context => RosterAsync(context, state));
        app.MapPost("/api/v1/operate/package/hardware-learn/unplaced", context => UnplacedAsync(context, state));
    }

    /// <summary>
    /// Handles start, status and stop for the live learner. It returns the HardwareLearnResult from
    /// state as JSON, or a refusal built by RefuseLearner.
    /// </summary>
    private static async Task<IResult> LearnerAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        // Authenticates before touching the body, so an unauthenticated caller never has its
        // payload read.
        IResult? stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (stopped is not null) return stopped;
        // Status has no body, so the content-type and length checks below are skipped for it.
        bool status = path == "/api/v1/hardware/learn/status";
        if (!status)
        {
            if (!context.Request.HasJsonContentType()) return RefuseLearner(415, "hardware_learn_request_invalid");
            // ContentLength is nullable, and a null compares false here. A request without a
            // declared length passes this check, and this handler sets no server body limit.
            if (context.Request.ContentLength > MaximumRequestBytes) return RefuseLearner(413, "hardware_learn_request_invalid");
        }
        try
        {
            // The use's Token cancels the body read below. The use is also what RequireCurrent
            // checks later.
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            HardwareLearnResult result;
            IResult? resultStopped;
            if (status)
            {
                // Format "D" accepts only the hyphenated 36-character form, such as
                // 00000000-0000-0000-0000-000000000001. The all-zero GUID is also refused, with
                // reason invalid_session_id.
                if (!Guid.TryParseExact(context.Request.Query["learn_session_id"].ToString(), "D", out Guid learnSessionId) || learnSessionId == Guid.Empty) return RefuseLearner(400, "invalid_session_id");
                // The pair RequireCurrent then Authenticate comes right before each state call.
                // Authentication is thus evaluated again just before acting, not only at entry.
                state.Requests.RequireCurrent(use);
                IResult? afterGuard = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterGuard is not null) return afterGuard;
                result = state.ObserveHardwareLearn(learnSessionId);
            }
            else if (path == "/api/v1/hardware/learn/start")
            {
                // ReadAsync turns malformed JSON into null, so both a bad body and a literal null
                // body end here as a 400.
                HardwareLearnStartCommand? command = await ReadAsync<HardwareLearnStartCommand>(context, use.Token).ConfigureAwait(false);
                if (command is null) return RefuseLearner(400, "hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterGuard = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterGuard is not null) return afterGuard;
                result = state.StartHardwareLearn(command);
            }
            else
            {
                // Any path that is neither status nor start lands here and is treated as stop,
                // using the session id from the body.
                HardwareLearnSessionCommand? command = await ReadAsync<HardwareLearnSessionCommand>(context, use.Token).ConfigureAwait(false);
                if (command is null) return RefuseLearner(400, "hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterGuard = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterGuard is not null) return afterGuard;
                result = state.StopHardwareLearn(command.LearnSessionId);
            }
            // The guards run again after the state call. A failure now replaces the result with
            // the guard's response, even though the state call has already run.
            state.Requests.RequireCurrent(use);
            resultStopped = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (resultStopped is not null) return resultStopped;
            // A result with Success false is still sent with its own body, but with status 503
            // instead of 200.
            return result.Success ? Results.Json(result, Json) : Results.Json(result, Json, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException) { return RefuseLearner(400, "hardware_learn_request_invalid"); }
        catch (BadHttpRequestException error) { return RefuseLearner(error.StatusCode, "hardware_learn_request_invalid"); }
        catch (ObjectDisposedException) { return RefuseLearner(503, "account_stopping"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return RefuseLearner(503, "hardware_learner_unavailable"); }
    }

    /// <summary>
    /// Handles the per-account hardware-learn store operations. It resolves the account snapshot
    /// and owner before reading the body, then dispatches on path to one RuntimeProcessState
    /// method.
    /// </summary>
    private static async Task<IResult> StoreAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (stopped is not null) return stopped;
        if (!context.Request.HasJsonContentType()) return RefuseStore(415, "account_json_required");
        if (context.Request.ContentLength > MaximumRequestBytes) return RefuseStore(413, "local_hardware_learn_request_invalid");
        // Where the server exposes a writable body-size feature, the 2 MiB cap also limits bodies
        // sent without Content-Length. An oversized body then fails while being read, as a
        // BadHttpRequestException whose status code the catch passes through.
        IHttpMaxRequestBodySizeFeature? bodyFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodyFeature is not null && !bodyFeature.IsReadOnly) bodyFeature.MaxRequestBodySize = MaximumRequestBytes;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // The initialized account snapshot is observed first and then the owner is fetched.
            // Both go to every store call, so each branch works against the same account view.
            UserAccountSnapshot requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            OperatorAccountOwner owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            // Awaiting the account lookups may take time, so the guards run again before the body
            // is read.
            state.Requests.RequireCurrent(use);
            IResult? afterOwner = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterOwner is not null) return afterOwner;
            HardwareLearnStoreResult result;
            // The active branch reads the scope and calls state directly, without a second guard
            // pair between read and call.
            if (path == "/api/v1/operate/package/hardware-learn/active")
            {
                HardwareLearnScopeRequest? request = await ReadAsync<HardwareLearnScopeRequest>(context, use.Token).ConfigureAwait(false);
                if (request is null) return RefuseStore(400, "local_hardware_learn_request_invalid");
                result = await state.ReadHardwareLearnAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            }
            else if (path == "/api/v1/operate/package/hardware-learn/begin")
            {
                HardwareLearnBeginRequest? request = await ReadAsync<HardwareLearnBeginRequest>(context, use.Token).ConfigureAwait(false);
                // An all-zero LearnSessionId is rejected here, before state sees it. The
                // observations, decisions and complete branches apply the same rule.
                if (request is null || request.LearnSessionId == Guid.Empty) return RefuseStore(400, "local_hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterRead = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterRead is not null) return afterRead;
                result = await state.BeginHardwareLearnAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            }
            else if (path == "/api/v1/operate/package/hardware-learn/observations")
            {
                HardwareLearnObservationsRequest? request = await ReadAsync<HardwareLearnObservationsRequest>(context, use.Token).ConfigureAwait(false);
                if (request is null || request.LearnSessionId == Guid.Empty) return RefuseStore(400, "local_hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterRead = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterRead is not null) return afterRead;
                result = await state.RecordHardwareLearnAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            }
            else if (path == "/api/v1/operate/package/hardware-learn/decisions")
            {
                HardwareLearnDecisionsRequest? request = await ReadAsync<HardwareLearnDecisionsRequest>(context, use.Token).ConfigureAwait(false);
                if (request is null || request.LearnSessionId == Guid.Empty) return RefuseStore(400, "local_hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterRead = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterRead is not null) return afterRead;
                result = await state.DecideHardwareLearnAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            }
            else if (path == "/api/v1/operate/package/hardware-learn/unbind")
            {
                HardwareLearnUnbindRequest? request = await ReadAsync<HardwareLearnUnbindRequest>(context, use.Token).ConfigureAwait(false);
                // Unbind additionally requires a non-empty CandidateId. For example, a valid
                // session id with an all-zero candidate id still gets a 400.
                if (request is null || request.LearnSessionId == Guid.Empty || request.CandidateId == Guid.Empty) return RefuseStore(400, "local_hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterRead = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterRead is not null) return afterRead;
                result = await state.UnbindHardwareLearnAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            }
            else
            {
                // Every path not matched above is handled as complete.
                HardwareLearnCompleteRequest? request = await ReadAsync<HardwareLearnCompleteRequest>(context, use.Token).ConfigureAwait(false);
                if (request is null || request.LearnSessionId == Guid.Empty) return RefuseStore(400, "local_hardware_learn_request_invalid");
                state.Requests.RequireCurrent(use);
                IResult? afterRead = RuntimeEngineStateRoutes.Authenticate(context, state);
                if (afterRead is not null) return afterRead;
                result = await state.CompleteHardwareLearnAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            }
            // A final guard pair runs before the response is written. If it fails, the caller gets
            // the guard's reply instead of the store result.
            state.Requests.RequireCurrent(use);
            IResult? afterStore = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterStore is not null) return afterStore;
            return result.Success ? Results.Json(result, Json) : Results.Json(result, Json, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException) { return RefuseStore(400, "local_hardware_learn_request_invalid"); }
        catch (BadHttpRequestException error) { return RefuseStore(error.StatusCode, "local_hardware_learn_request_invalid"); }
        catch (ObjectDisposedException) { return RefuseStore(503, "account_stopping"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return RefuseStore(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Returns the hardware-learn roster for a scope. Unlike StoreAsync, it reads the body before
    /// fetching the owner, and it sets no server body-size limit.
    /// </summary>
    private static async Task<IResult> RosterAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (stopped is not null) return stopped;
        if (!context.Request.HasJsonContentType()) return RefuseRoster(415, "account_json_required");
        if (context.Request.ContentLength > MaximumRequestBytes) return RefuseRoster(413, "local_hardware_learn_request_invalid");
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            UserAccountSnapshot requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            HardwareLearnScopeRequest? request = await ReadAsync<HardwareLearnScopeRequest>(context, use.Token).ConfigureAwait(false);
            // Roster needs both MountId and LayoutId to be non-empty. StoreAsync's active branch
            // does not check either one.
            if (request is null || request.MountId == Guid.Empty || request.LayoutId == Guid.Empty) return RefuseRoster(400, "local_hardware_learn_request_invalid");
            // The owner is resolved only after the scope has passed validation, so an invalid body
            // never triggers the account lookup.
            OperatorAccountOwner owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? afterOwner = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterOwner is not null) return afterOwner;
            HardwareLearnRosterResult result = await state.ReadHardwareLearnRosterAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? afterStore = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterStore is not null) return afterStore;
            // The roster result uses the same rule as the other handlers: Success false is sent
            // with 503 and the result body.
            return result.Success ? Results.Json(result, Json) : Results.Json(result, Json, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException) { return RefuseRoster(400, "local_hardware_learn_request_invalid"); }
        catch (BadHttpRequestException error) { return RefuseRoster(error.StatusCode, "local_hardware_learn_request_invalid"); }
        catch (ObjectDisposedException) { return RefuseRoster(503, "account_stopping"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return RefuseRoster(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Returns the unplaced hardware-learn entries for a scope. It matches RosterAsync step for
    /// step and differs only in the state method and the result type.
    /// </summary>
    private static async Task<IResult> UnplacedAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? stopped = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (stopped is not null) return stopped;
        if (!context.Request.HasJsonContentType()) return RefuseUnplaced(415, "account_json_required");
        if (context.Request.ContentLength > MaximumRequestBytes) return RefuseUnplaced(413, "local_hardware_learn_request_invalid");
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            UserAccountSnapshot requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            HardwareLearnScopeRequest? request = await ReadAsync<HardwareLearnScopeRequest>(context, use.Token).ConfigureAwait(false);
            // The scope is validated exactly as for roster, with both MountId and LayoutId
            // required.
            if (request is null || request.MountId == Guid.Empty || request.LayoutId == Guid.Empty) return RefuseUnplaced(400, "local_hardware_learn_request_invalid");
            OperatorAccountOwner owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? afterOwner = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterOwner is not null) return afterOwner;
            HardwareLearnUnplacedResult result = await state.ReadHardwareLearnUnplacedAsync(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? afterStore = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterStore is not null) return afterStore;
            return result.Success ? Results.Json(result, Json) : Results.Json(result, Json, statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException) { return RefuseUnplaced(400, "local_hardware_learn_request_invalid"); }
        catch (BadHttpRequestException error) { return RefuseUnplaced(error.StatusCode, "local_hardware_learn_request_invalid"); }
        catch (ObjectDisposedException) { return RefuseUnplaced(503, "account_stopping"); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException) { return RefuseUnplaced(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Deserializes the body as T using the strict options. The handlers check the JSON content
    /// type first because ReadFromJsonAsync throws InvalidOperationException for other content
    /// types.
    /// </summary>
    private static async Task<T?> ReadAsync<T>(HttpContext context, CancellationToken token) where T : class
    {
        // A JsonException, from bad syntax, an unknown member, a quoted number or excess depth,
        // becomes null so the caller can pick its own refusal. Cancellation through the token is
        // not caught here.
        try { return await context.Request.ReadFromJsonAsync<T>(Json, token).ConfigureAwait(false); }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Each refusal helper builds the matching failure result with Success false and the given
    /// reason. The learner and store shapes also carry a second false and a null payload. The
    /// roster and unplaced shapes carry an empty collection.
    /// </summary>
    private static IResult RefuseLearner(int status, string reason) => Results.Json(new HardwareLearnResult(false, false, null, reason), Json, statusCode: status);
    private static IResult RefuseStore(int status, string reason) => Results.Json(new HardwareLearnStoreResult(false, false, null, reason), Json, statusCode: status);
    private static IResult RefuseRoster(int status, string reason) => Results.Json(new HardwareLearnRosterResult(false, [], reason), Json, statusCode: status);
    private static IResult RefuseUnplaced(int status, string reason) => Results.Json(new HardwareLearnUnplacedResult(false, [], reason), Json, statusCode: status);
}
