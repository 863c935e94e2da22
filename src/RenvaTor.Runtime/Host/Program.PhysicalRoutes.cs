/*
 * Maps authenticated JSON POST endpoints for physical composition, conductor freight, control and
 * dispatch requests onto one shared RuntimeProcessState. Every handler runs the same pipeline: it
 * marks the response no-store, authenticates, checks the content type and declared length, caps
 * the body size, parses with a depth limit, rejects duplicate property names, deserializes
 * strictly and validates through the matching protocol class, and then calls a read or change
 * method on the state. After each awaited state call it calls Requests.RequireCurrent and
 * authenticates again, and it returns any refusal in place of the result. Failures come back in
 * the endpoint's own result shape, with success false and a reason string, and known exception
 * types are turned into 400, 413, 415 or 503 answers.
 */
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Http.HttpResults;
using RenvaTor.Runtime.Core;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Routing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhysicalCompositionRoutes
{
    /// <summary>
    /// Copies the shared account options and tightens them. Numbers must be JSON numbers, not
    /// quoted strings. Property names must match case exactly. Unknown members and missing required
    /// constructor parameters throw JsonException, which the handler turns into a 400. MaxDepth 5
    /// matches the depth limit used when parsing the document.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 5
    };

    /// <summary>
    /// The lambda captures the single state instance, so every request to this path works on the
    /// same process state.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost(
            "/api/v1/organization-files/physical-composition",
            context => RunAsync(context, state));
    }

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        // Set before any other check, so refusals such as a failed authentication are not cached
        // either.
        context.Response.Headers.CacheControl = "no-store";
        // A null result means the caller is accepted. Any other result is returned unchanged
        // before the body is read, so an unauthenticated caller never sees body-validation errors.
        IResult? unauthorized = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (unauthorized is not null)
        {
            return unauthorized;
        }
        // HasJsonContentType accepts application/json and media types ending in +json. Any other
        // type, or a missing one, gets 415.
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "physical_composition_request_invalid");
        }
        // A request without a Content-Length header, such as a chunked one, has a null length, and
        // the lifted comparison is false, so it passes here and relies on the cap below. A
        // declared 40,000 bytes gets 413.
        if (context.Request.ContentLength > 32_768)
        {
            return Refuse(413, "physical_composition_request_invalid");
        }
        IHttpMaxRequestBodySizeFeature? bodyLimit =
            context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        // The feature is read-only once reading has started or when the server does not allow
        // changes, and then the server's own limit stays in force. If the body grows past the cap
        // while being read, the server throws BadHttpRequestException, which is caught below.
        if (bodyLimit is not null && !bodyLimit.IsReadOnly)
        {
            bodyLimit.MaxRequestBodySize = 32_768;
        }

        try
        {
            // The token from this use cancels the body parse and every state call that follows.
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            using JsonDocument document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 5 },
                use.Token).ConfigureAwait(false);
            // JsonDocument keeps repeated property names, while the deserializer would keep only
            // one of them. Checking the whole tree first turns any repeat into a 400 instead of a
            // silent overwrite.
            if (!UniqueTree(document.RootElement))
            {
                return Refuse(400, "physical_composition_request_invalid");
            }
            // Binding from the parsed element, not the stream, means the tree that passed the
            // duplicate check is exactly what gets bound.
            PhysicalCompositionRequest? request = JsonSerializer.Deserialize<PhysicalCompositionRequest>(
                document.RootElement,
                Json);
            if (request is null || !PhysicalCompositionProtocol.ValidRequest(request))
            {
                return Refuse(400, "physical_composition_request_invalid");
            }
            // Only the exact, case-sensitive action "read" is treated as an observation. Every
            // other action that ValidRequest accepted is handled as a change.
            bool mutate = request.Action != "read";
            // For a change, an account snapshot is taken before the change runs and passed along
            // with the freshly fetched account. A read needs neither.
            UserAccountSnapshot? capturedAccount = mutate
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            // Both checks are repeated after the snapshot await, because the request and the
            // credentials can change while it waits.
            state.Requests.RequireCurrent(use);
            IResult? authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (authenticated is not null)
            {
                return authenticated;
            }

            // GetAccountAsync is awaited before ChangePhysicalCompositionAsync is called, because
            // arguments are evaluated first. A read passes only the request and the token.
            PhysicalCompositionResult result = mutate
                ? await state.ChangePhysicalCompositionAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                    request,
                    capturedAccount,
                    use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalCompositionAsync(request, use.Token)
                    .ConfigureAwait(false);
            // A second check after the state call. A refusal here means the result is dropped,
            // even when a change has already been applied.
            state.Requests.RequireCurrent(use);
            IResult? current = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (current is not null)
            {
                return current;
            }
            // Serializes the result once only to measure it. Anything over 262,144 bytes (256 KiB)
            // is refused. For a change that call has already run, so the reason is
            // account_outcome_uncertain rather than unavailable.
            if (JsonSerializer.SerializeToUtf8Bytes(result, AccountProtocol.Json).Length > 262_144)
            {
                return Refuse(503, mutate ? "account_outcome_uncertain" : "physical_composition_unavailable");
            }
            return TypedResults.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            // Reached for malformed JSON, depth over 5, unknown members, missing required members
            // and quoted numbers.
            return Refuse(400, "physical_composition_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            // Keeps the server's status code, for example 413 when the body cap is exceeded during
            // the parse.
            return Refuse(exception.StatusCode, "physical_composition_request_invalid");
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "account_cloud_not_configured")
        {
            // Only this exact message is mapped. Any other InvalidOperationException propagates
            // out of the handler.
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            // Reported to the client as account_stopping with 503.
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            // File-system and access errors from the state calls become 503
            // account_storage_unavailable.
            return Refuse(503, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Walks the tree recursively. Every object must pass IsUniqueObject, and so must each of its
    /// member values. Arrays pass only if every element does, and scalars always pass. Recursion
    /// depth is bounded by the parse limit of 5.
    /// </summary>
    private static bool UniqueTree(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value)
                && value.EnumerateObject().All(row => UniqueTree(row.Value)),
            JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
            _ => true
        };
    }

    /// <summary>
    /// Failure bodies use the same serializer options as successes, so clients parse one shape. The
    /// payload is null, and the reason and status are passed through.
    /// </summary>
    private static IResult Refuse(int status, string reason)
    {
        return TypedResults.Json(
            new PhysicalCompositionResult(false, null, reason),
            AccountProtocol.Json,
            statusCode: status);
    }
}

internal static class RuntimePhysicalConductorFreightRoutes
{
    /// <summary>
    /// The same strict options as for composition, except MaxDepth 8, which matches the deeper
    /// parse limit below.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // A single command path. Unlike composition there is no read action, and every accepted
        // request goes to the change call.
        app.MapPost(
            "/api/v1/organization-files/physical-conductor-freight/command",
            context => RunAsync(context, state));
    }

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? unauthorized = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (unauthorized is not null)
        {
            return unauthorized;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "physical_conductor_freight_request_invalid");
        }
        // The request cap is 65,536 bytes (64 KiB), twice the composition limit.
        if (context.Request.ContentLength > 65_536)
        {
            return Refuse(413, "physical_conductor_freight_request_invalid");
        }
        IHttpMaxRequestBodySizeFeature? bodyLimit =
            context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodyLimit is not null && !bodyLimit.IsReadOnly)
        {
            bodyLimit.MaxRequestBodySize = 65_536;
        }

        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // The snapshot is always taken, and it is taken before the body is parsed. Its await
            // therefore comes before the parse, and an account that is not initialized fails ahead
            // of any request validation.
            UserAccountSnapshot capturedAccount = await state
                .ObserveInitializedAccountAsync().ConfigureAwait(false);
            using JsonDocument document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            // Depth 8 allows deeper nesting here, and every nested object is still checked for
            // repeated names.
            if (!UniqueTree(document.RootElement))
            {
                return Refuse(400, "physical_conductor_freight_request_invalid");
            }
            PhysicalConductorFreightRequest? request =
                JsonSerializer.Deserialize<PhysicalConductorFreightRequest>(document.RootElement, Json);
            if (request is null || !PhysicalConductorFreightProtocol.ValidRequest(request))
            {
                return Refuse(400, "physical_conductor_freight_request_invalid");
            }
            // The currency and authentication checks run after the parse and snapshot awaits and
            // before anything is changed.
            state.Requests.RequireCurrent(use);
            IResult? authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (authenticated is not null)
            {
                return authenticated;
            }

            // The current account is fetched with the request's token and passed together with the
            // earlier snapshot.
            PhysicalConductorFreightResult result = await state
                .ChangePhysicalConductorFreightAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                    request,
                    capturedAccount,
                    use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? current = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (current is not null)
            {
                return current;
            }
            // The response cap is 1,310,720 bytes (1.25 MiB). Every request here is a change, so
            // an oversized result always reports account_outcome_uncertain.
            if (JsonSerializer.SerializeToUtf8Bytes(result, AccountProtocol.Json).Length > 1_310_720)
            {
                return Refuse(503, "account_outcome_uncertain");
            }
            return TypedResults.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            // Covers malformed JSON, depth over 8, unknown or missing members and quoted numbers.
            return Refuse(400, "physical_conductor_freight_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            // Keeps the server's status, such as 413 when the 64 KiB cap is hit while reading.
            return Refuse(exception.StatusCode, "physical_conductor_freight_request_invalid");
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "account_cloud_not_configured")
        {
            // Only this exact message is mapped here as well.
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            return Refuse(503, "account_storage_unavailable");
        }
    }

    private static bool UniqueTree(JsonElement value)
    {
        return value.ValueKind switch
        {
            JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value)
                && value.EnumerateObject().All(row => UniqueTree(row.Value)),
            JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
            _ => true
        };
    }

    /// <summary>
    /// This result type takes four values, so both payload slots are null on refusal.
    /// </summary>
    private static IResult Refuse(int status, string reason)
    {
        return TypedResults.Json(
            new PhysicalConductorFreightResult(false, null, null, reason),
            AccountProtocol.Json,
            statusCode: status);
    }
}

internal static class RuntimePhysicalControlRoutes
{
    /// <summary>
    /// The same strict options as composition, with MaxDepth 5.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 5
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // Eleven paths share one handler. The path itself is passed on and decides both validation
        // and whether the request changes state.
        string[] paths =
        [
            "/api/v1/organization-files/physical-control/read",
            "/api/v1/organization-files/physical-control/claim-train",
            "/api/v1/organization-files/physical-control/report-restricted",
            "/api/v1/organization-files/physical-control/drive",
            "/api/v1/organization-files/physical-control/function",
            "/api/v1/organization-files/physical-control/stop-train",
            "/api/v1/organization-files/physical-control/stop-all",
            "/api/v1/organization-files/physical-control/end",
            "/api/v1/organization-files/physical-control/lap-start",
            "/api/v1/organization-files/physical-control/lap-reset",
            "/api/v1/organization-files/physical-control/lap-stop"
        ];
        foreach (string path in paths)
        {
            // A foreach variable is fresh on each iteration, so each lambda keeps its own path.
            app.MapPost(path, context => RunAsync(context, state, path));
        }
    }

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? unauthorized = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (unauthorized is not null)
        {
            return unauthorized;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "physical_control_request_invalid");
        }
        // The request cap is 4,096 bytes.
        if (context.Request.ContentLength > 4_096)
        {
            return Refuse(413, "physical_control_request_invalid");
        }
        IHttpMaxRequestBodySizeFeature? bodyLimit =
            context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodyLimit is not null && !bodyLimit.IsReadOnly)
        {
            bodyLimit.MaxRequestBodySize = 4_096;
        }
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // IsPositive classifies the path. Only positive paths capture an account snapshot and
            // go to the change call.
            bool positive = PhysicalControlProtocol.IsPositive(path);
            // As with freight, the snapshot await happens before the body is parsed.
            UserAccountSnapshot? account = positive
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            using JsonDocument document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 5 },
                use.Token).ConfigureAwait(false);
            // Only the root object's property names are checked for repeats here. Nested values
            // are not walked.
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse(400, "physical_control_request_invalid");
            }
            PhysicalControlRequest? request =
                JsonSerializer.Deserialize<PhysicalControlRequest>(document.RootElement, Json);
            // Validation depends on the path, so one request shape can be accepted on one path and
            // refused on another.
            if (request is null || !PhysicalControlProtocol.ValidRequest(request, path))
            {
                return Refuse(400, "physical_control_request_invalid");
            }
            state.Requests.RequireCurrent(use);
            IResult? authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (authenticated is not null)
            {
                return authenticated;
            }
            // The non-positive branch passes the request and path but no token.
            PhysicalControlResult result = positive
                ? await state.ChangePhysicalControlAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                    request,
                    path,
                    account,
                    use.Token).ConfigureAwait(false)
                : await state.ObserveOrStopPhysicalControlAsync(request, path)
                    .ConfigureAwait(false);
            // There is no response-size limit on this endpoint, so the result is serialized as
            // returned once these checks pass.
            state.Requests.RequireCurrent(use);
            IResult? current = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (current is not null)
            {
                return current;
            }
            return TypedResults.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            // Covers malformed JSON, depth over 5, unknown or missing members and quoted numbers.
            return Refuse(400, "physical_control_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            // Keeps the server's status, such as 413 when the 4 KiB cap is hit while reading.
            return Refuse(exception.StatusCode, "physical_control_request_invalid");
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            return Refuse(503, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// The failure shape has three values: success false, a null payload and the reason.
    /// </summary>
    private static IResult Refuse(int status, string reason)
    {
        return TypedResults.Json(
            new PhysicalControlResult(false, null, reason),
            AccountProtocol.Json,
            statusCode: status);
    }
}

internal static class RuntimePhysicalDispatchRoutes
{
    /// <summary>
    /// The same strict options as control, with MaxDepth 5.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 5
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // Seventeen paths share one handler, and the path string decides both validation and which
        // branch runs.
        string[] paths =
        [
            "/api/v1/organization-files/physical-dispatch/read",
            "/api/v1/organization-files/physical-dispatch/begin",
            "/api/v1/organization-files/physical-dispatch/route",
            "/api/v1/organization-files/physical-dispatch/release-route",
            "/api/v1/organization-files/physical-dispatch/turnout",
            "/api/v1/organization-files/physical-dispatch/hold-signal",
            "/api/v1/organization-files/physical-dispatch/release-signal",
            "/api/v1/organization-files/physical-dispatch/attest-turnout",
            "/api/v1/organization-files/physical-dispatch/control",
            "/api/v1/organization-files/physical-dispatch/train-symbol",
            "/api/v1/organization-files/physical-dispatch/signal-aspect",
            "/api/v1/organization-files/physical-dispatch/block-end-lock",
            "/api/v1/organization-files/physical-dispatch/block-end-unlock",
            "/api/v1/organization-files/physical-dispatch/dark-block-clear",
            "/api/v1/organization-files/physical-dispatch/flagman-reset",
            "/api/v1/organization-files/physical-dispatch/clearance",
            "/api/v1/organization-files/physical-dispatch/release-clearance"
        ];
        foreach (string path in paths)
        {
            app.MapPost(path, context => RunAsync(context, state, path));
        }
    }

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? unauthorized = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (unauthorized is not null)
        {
            return unauthorized;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "physical_dispatch_request_invalid");
        }
        // The request cap is 4,096 bytes, the same as control.
        if (context.Request.ContentLength > 4_096)
        {
            return Refuse(413, "physical_dispatch_request_invalid");
        }
        IHttpMaxRequestBodySizeFeature? bodyLimit =
            context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (bodyLimit is not null && !bodyLimit.IsReadOnly)
        {
            bodyLimit.MaxRequestBodySize = 4_096;
        }
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // IsMutation decides whether a snapshot is taken and whether the change call runs.
            // Read-only paths go to ObservePhysicalDispatchAsync, which receives only the request.
            bool positive = PhysicalDispatchProtocol.IsMutation(path);
            UserAccountSnapshot? account = positive
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            using JsonDocument document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 5 },
                use.Token).ConfigureAwait(false);
            // Only the root object's property names are checked for repeats.
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse(400, "physical_dispatch_request_invalid");
            }
            PhysicalDispatchRequest? request =
                JsonSerializer.Deserialize<PhysicalDispatchRequest>(document.RootElement, Json);
            if (request is null || !PhysicalDispatchProtocol.ValidRequest(request, path))
            {
                return Refuse(400, "physical_dispatch_request_invalid");
            }
            state.Requests.RequireCurrent(use);
            IResult? authenticated = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (authenticated is not null)
            {
                return authenticated;
            }
            // For mutations the fetched account, request, path and earlier snapshot are passed
            // together.
            PhysicalDispatchResult result = positive
                ? await state.ChangePhysicalDispatchAsync(
                    await state.GetAccountAsync(use.Token).ConfigureAwait(false),
                    request,
                    path,
                    account,
                    use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalDispatchAsync(request).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? current = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (current is not null)
            {
                return current;
            }
            // Like control, there is no response-size check before the result is returned.
            return TypedResults.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            // Covers malformed JSON, depth over 5, unknown or missing members and quoted numbers.
            return Refuse(400, "physical_dispatch_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "physical_dispatch_request_invalid");
        }
        catch (InvalidOperationException exception) when (
            exception.Message == "account_cloud_not_configured")
        {
            // Only the exact account_cloud_not_configured message is matched.
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            // File-system and access errors become 503 account_storage_unavailable.
            return Refuse(503, "account_storage_unavailable");
        }
        catch (Exception exception) when (RuntimeRouteFailure.Unexpected(
            context,
            path,
            exception))
        {
            // This handler is last, so every exception matched above never reaches it. The filter
            // runs before the stack unwinds. When Unexpected returns true the client gets 500
            // runtime_internal_fault, and when it returns false the exception propagates.
            return Refuse(500, "runtime_internal_fault");
        }
    }

    /// <summary>
    /// The failure shape matches control's: success false, a null payload and the reason, with the
    /// given status.
    /// </summary>
    private static IResult Refuse(int status, string reason)
    {
        return TypedResults.Json(
            new PhysicalDispatchResult(false, null, reason),
            AccountProtocol.Json,
            statusCode: status);
    }
}
