/*
 * Serves hardware detection over HTTP. Three endpoints (start, status and cancel) drive a
 * detection run through one shared handler. Two more start and observe a LocoNet inventory for a
 * named port. Each handler sets no-store, authenticates, and checks content type and declared size
 * before reading a body. Body parsing runs under the token of a request use from state.Requests.
 * After parsing, RequireCurrent and authentication are checked again before state is touched, and
 * RunAsync repeats that pair after the state call. Failures come back as JSON result bodies
 * carrying a reason code.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeHardwareDetectionRoutes
{
    /// <summary>
    /// Start, status and cancel all go to RunAsync, which tells them apart only by the path string
    /// passed here. These strings must match the comparisons inside RunAsync exactly, because any
    /// path equal to neither start nor cancel ends up observing.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/hardware/detect/start", (HttpContext context) =>
            RunAsync(context, state, "/api/v1/hardware/detect/start"));
        app.MapGet("/api/v1/hardware/detect/status", (HttpContext context) =>
            RunAsync(context, state, "/api/v1/hardware/detect/status"));
        app.MapPost("/api/v1/hardware/detect/cancel", (HttpContext context) =>
            RunAsync(context, state, "/api/v1/hardware/detect/cancel"));
        app.MapPost(
            "/api/v1/hardware/detect/loconet-inventory",
            (HttpContext context) => InventoryAsync(context, state));
        app.MapGet(
            "/api/v1/hardware/detect/loconet-inventory/status",
            (HttpContext context) => InventoryStatus(context, state));
    }

    private static async Task<IResult> InventoryAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authRejection)
            return authRejection;
        if (!context.Request.HasJsonContentType())
            return RefuseInventory(415, "hardware_detection_request_invalid");
        // Only a declared length above 4096 bytes is refused with 413. A request that states no
        // length passes this check.
        if (context.Request.ContentLength is > 4096)
            return RefuseInventory(413, "hardware_detection_request_invalid");
        try
        {
            // The use's token bounds the body read, and the same use is handed to RequireCurrent
            // before the inventory starts.
            RuntimeRequestUse authorized = state.Requests.RequireUse(context);
            using JsonDocument document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                authorized.Token).ConfigureAwait(false);
            if (document.RootElement.ValueKind is not JsonValueKind.Object)
                return RefuseInventory(
                    400,
                    "hardware_detection_request_invalid");
            string? portId = null;
            // Exactly one property named port with a string value is accepted. Any other name, a
            // non-string value or a second port property is refused with 400. For {"port":"a"} the
            // loop leaves portId as "a".
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                if (property.Name is not "port" ||
                    property.Value.ValueKind is not JsonValueKind.String ||
                    portId is not null)
                    return RefuseInventory(
                        400,
                        "hardware_detection_request_invalid");
                portId = property.Value.GetString();
            }
            // An empty object leaves portId null, so it is refused here along with blank values
            // and values over 256 characters. Only a non-blank id of 1 to 256 characters reaches
            // StartLocoNetInventory.
            if (string.IsNullOrWhiteSpace(portId) || portId.Length > 256)
                return RefuseInventory(
                    400,
                    "hardware_detection_request_invalid");
            // Authentication runs again after the awaited body read, so credentials no longer
            // accepted by then get their rejection instead of a started inventory.
            state.Requests.RequireCurrent(authorized);
            if (RuntimeEngineStateRoutes.Authenticate(context, state)
                is { } afterInventoryParse)
                return afterInventoryParse;
            return InventoryAnswer(state.StartLocoNetInventory(portId));
        }
        catch (JsonException)
        {
            return RefuseInventory(
                400,
                "hardware_detection_request_invalid");
        }
        catch (BadHttpRequestException rejection)
        {
            return RefuseInventory(
                rejection.StatusCode,
                "hardware_detection_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            // A disposed object is reported as account_stopping with 503. IO and access failures
            // below become hardware_detector_unavailable, also with 503.
            return RefuseInventory(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            return RefuseInventory(503, "hardware_detector_unavailable");
        }
    }

    /// <summary>
    /// Reads no body and takes no request use. After authentication it only reports the current
    /// inventory state, using the same 200/503 split as a start.
    /// </summary>
    private static IResult InventoryStatus(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } rejection)
            return rejection;
        try
        {
            return InventoryAnswer(state.ObserveLocoNetInventory());
        }
        catch (ObjectDisposedException)
        {
            return RefuseInventory(503, "account_stopping");
        }
    }

    /// <summary>
    /// A successful result is sent with the default 200. An unsuccessful one keeps its own body but
    /// goes out with 503.
    /// </summary>
    private static IResult InventoryAnswer(
        LocoNetInventoryResult result)
        => result.Success
            ? Results.Json(result, AccountProtocol.Json)
            : Results.Json(
                result,
                AccountProtocol.Json,
                statusCode: StatusCodes.Status503ServiceUnavailable);

    /// <summary>
    /// Refusals always report Running false, so a caller never reads a refusal as a started
    /// inventory.
    /// </summary>
    private static IResult RefuseInventory(int status, string reason)
        => Results.Json(
            new LocoNetInventoryResult(
                Success: false,
                Running: false,
                Inventory: null,
                ErrorMessage: reason),
            AccountProtocol.Json,
            statusCode: status);

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authorizationRejection)
            return authorizationRejection;
        // Only status is read without a body. Start and cancel both require a JSON content type
        // and a JSON object body.
        bool readsBody = path != "/api/v1/hardware/detect/status";
        if (readsBody)
        {
            if (!context.Request.HasJsonContentType())
                return Refuse(
                    StatusCodes.Status415UnsupportedMediaType,
                    "hardware_detection_request_invalid");
            if (context.Request.ContentLength is > 4096)
                return Refuse(
                    StatusCodes.Status413PayloadTooLarge,
                    "hardware_detection_request_invalid");
        }
        try
        {
            RuntimeRequestUse authorized = state.Requests.RequireUse(context);
            string? system = null;
            if (readsBody)
            {
                using JsonDocument document =
                    await JsonDocument.ParseAsync(
                        context.Request.Body,
                        new JsonDocumentOptions { MaxDepth = 2 },
                        authorized.Token).ConfigureAwait(false);
                if (document.RootElement.ValueKind is not JsonValueKind.Object)
                    return Refuse(
                        StatusCodes.Status400BadRequest,
                        "hardware_detection_request_invalid");
                // Only start may carry properties, and only a single string property named system.
                // For cancel any property is refused, so {} is its only accepted body. A start
                // with {} leaves system null and passes null to StartHardwareDetection.
                foreach (JsonProperty property in document.RootElement.EnumerateObject())
                {
                    if (path != "/api/v1/hardware/detect/start" ||
                        property.Name is not "system" ||
                        property.Value.ValueKind is not JsonValueKind.String ||
                        system is not null)
                        return Refuse(
                            StatusCodes.Status400BadRequest,
                            "hardware_detection_request_invalid");
                    system = property.Value.GetString();
                    // An unlisted system name gets its own reason code rather than the general
                    // request error.
                    if (!HardwareDetectionProtocol.SearchableSystems.Contains(system))
                        return Refuse(
                            StatusCodes.Status400BadRequest,
                            "hardware_detection_system_invalid");
                }
            }
            state.Requests.RequireCurrent(authorized);
            if (RuntimeEngineStateRoutes.Authenticate(context, state)
                is { } afterRequestParse)
                return afterRequestParse;
            // Start and cancel are matched by path, and everything else observes, which is how the
            // status GET is answered.
            HardwareDetectionResult result = path == "/api/v1/hardware/detect/start"
                ? state.StartHardwareDetection(system)
                : path == "/api/v1/hardware/detect/cancel"
                    ? state.CancelHardwareDetection()
                    : state.ObserveHardwareDetection();
            // Checked once more after the state call. A rejection here replaces the result in the
            // response, though the start, cancel or observe has already run.
            state.Requests.RequireCurrent(authorized);
            if (RuntimeEngineStateRoutes.Authenticate(context, state)
                is { } afterRequest)
                return afterRequest;
            return result.Success
                ? Results.Json(result, AccountProtocol.Json)
                : Results.Json(
                    result,
                    AccountProtocol.Json,
                    statusCode: StatusCodes.Status503ServiceUnavailable);
        }
        catch (JsonException)
        {
            return Refuse(
                StatusCodes.Status400BadRequest,
                "hardware_detection_request_invalid");
        }
        catch (BadHttpRequestException rejection)
        {
            return Refuse(
                rejection.StatusCode,
                "hardware_detection_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            return Refuse(503, "hardware_detector_unavailable");
        }
    }

    /// <summary>
    /// Builds a failed detection result with a null second field and the reason code. The caller
    /// chooses the status code.
    /// </summary>
    private static IResult Refuse(int status, string reason)
        => Results.Json(
            new HardwareDetectionResult(false, null, reason),
            AccountProtocol.Json,
            statusCode: status);
}
