/*
 * Exposes the hardware-runtime POST endpoints and runs every request through one pipeline:
 * authenticate, limit the body to 4096 bytes, parse and strictly deserialize a shallow JSON
 * object, and check which fields each path needs. Valid requests go to RuntimeProcessState for
 * LocoNet inventory, connect, connection actions, or read/disconnect. Authentication and request
 * currency are checked again after parsing and after the state call, so a result computed across a
 * session change is not returned. Each failure maps to a status code and a reason body shaped for
 * that endpoint kind.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeHardwareRuntimeRoutes
{
    private const string ReadPath = "/api/v1/organization-files/hardware-runtime/read";
    private const string ConnectPath = "/api/v1/organization-files/hardware-runtime/connect";
    private const string DisconnectPath = "/api/v1/organization-files/hardware-runtime/disconnect";
    private const int MaxJsonDepth = 4;

    /// <summary>
    /// Strict number handling rejects quoted numbers, names must match case exactly, and unknown
    /// members throw JsonException, which the handler turns into 400.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, MaxDepth = MaxJsonDepth };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // All eight paths share one handler; each closure captures its own path so the handler can
        // tell which operation it serves.
        foreach (var path in new[] { ReadPath, ConnectPath, DisconnectPath, "/api/v1/organization-files/hardware-runtime/request-status", "/api/v1/organization-files/hardware-runtime/track-power-on", "/api/v1/organization-files/hardware-runtime/track-power-off", "/api/v1/organization-files/hardware-runtime/loconet-inventory", "/api/v1/organization-files/hardware-runtime/loconet-inventory/status" })
            app.MapPost(path, context => RunAsync(context, state, path));
    }

    private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } unauthorized) return unauthorized;
        if (!HttpRequestJsonExtensions.HasJsonContentType(context.Request)) return Refuse(path, 415, "hardware_runtime_request_invalid");
        // A declared length over 4096 is refused at once; bodies without a declared length are
        // capped on the next lines, where going over raises BadHttpRequestException and is
        // answered with that exception's status code.
        if (context.Request.ContentLength is > 4096) return Refuse(path, 413, "hardware_runtime_request_invalid");
        var maximum = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (maximum is not null && !maximum.IsReadOnly) maximum.MaxRequestBodySize = 4096;
        try
        {
            var use = state.Requests.RequireUse(context);
            var connect = path == ConnectPath;
            // The initialized account is captured before the body is read, and only for connect,
            // then handed to ConnectHardwareAsync next to a freshly fetched account.
            var capturedAccount = connect ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false) : null;
            using var document = await JsonDocument.ParseAsync(context.Request.Body, new JsonDocumentOptions { MaxDepth = MaxJsonDepth }, use.Token).ConfigureAwait(false);
            var root = document.RootElement;
            if (!SidecarJwtSigner.IsUniqueObject(root)) return Refuse(path, 400, "hardware_runtime_request_invalid");
            var request = JsonSerializer.Deserialize<HardwareRuntimeRequest>(root, Json);
            // Revisions must be positive and IDs, when present, non-empty; a null ConnectionId
            // passes its empty check. Connect needs ConnectionId, read forbids it, connection and
            // inventory actions need both IDs, and disconnect needs ExpectedRuntimeId. For
            // example, a read request carrying a ConnectionId gets 400.
            if (request is not { MountId: var mount, LayoutId: var layout, ExpectedCatalogRevision: > 0, ExpectedDefinitionRevision: > 0 }
                || mount == Guid.Empty
                || layout == Guid.Empty
                || request.ConnectionId == Guid.Empty
                || request.ExpectedRuntimeId == Guid.Empty
                || (connect && request.ConnectionId is null)
                || (path == ReadPath && request.ConnectionId is not null)
                || ((HardwareRuntimeProtocol.IsConnectionAction(path) || HardwareRuntimeProtocol.IsInventoryAction(path)) && (request.ConnectionId is null || request.ExpectedRuntimeId is null))
                || (path == DisconnectPath && request.ExpectedRuntimeId is null))
                return Refuse(path, 400, "hardware_runtime_request_invalid");

            // Reading the body can take time, so the request is checked to still be current, and
            // authentication runs again before any state is touched.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } stale) return stale;
            // Inventory paths return LocoNetInventoryResult rather than HardwareRuntimeResult, so
            // they are handled before the shared dispatch.
            if (HardwareRuntimeProtocol.IsInventoryAction(path))
            {
                var inventory = await state.ActOnLocoNetInventoryAsync(request!, path, use.Token).ConfigureAwait(false);
                state.Requests.RequireCurrent(use);
                if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } inventoryStale) return inventoryStale;
                return Results.Json(inventory, AccountProtocol.Json);
            }
            // Paths that are neither connect nor a connection action reach
            // ObserveOrDisconnectHardwareAsync, whose flag is true only for the disconnect path.
            var result = connect
                ? await state.ConnectHardwareAsync(await state.GetAccountAsync(use.Token).ConfigureAwait(false), request!, capturedAccount, use.Token).ConfigureAwait(false)
                : HardwareRuntimeProtocol.IsConnectionAction(path)
                    ? await state.ActOnHardwareConnectionAsync(request!, path, use.Token).ConfigureAwait(false)
                    : await state.ObserveOrDisconnectHardwareAsync(request!, path == DisconnectPath, use.Token).ConfigureAwait(false);
            // Checked again after the awaited operation, so a result from a superseded request or
            // session is dropped.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } responseStale) return responseStale;
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException) { return Refuse(path, 400, "hardware_runtime_request_invalid"); }
        catch (BadHttpRequestException failure) { return Refuse(path, failure.StatusCode, "hardware_runtime_request_invalid"); }
        catch (InvalidOperationException failure) when (failure.Message == "account_cloud_not_configured") { return Refuse(path, 503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(path, 503, "account_stopping"); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException) { return Refuse(path, 503, "account_storage_unavailable"); }
        catch (Exception failure) when (RuntimeRouteFailure.Unexpected(context, path, failure)) { return Refuse(path, 500, "runtime_internal_fault"); }
    }

    /// <summary>
    /// Inventory paths get a LocoNetInventoryResult body and all others a HardwareRuntimeResult,
    /// each marked unsuccessful with the reason, so clients always get the shape they expect.
    /// </summary>
    private static IResult Refuse(string path, int status, string reason)
    {
        if (!HardwareRuntimeProtocol.IsInventoryAction(path))
            return Results.Json(new HardwareRuntimeResult(false, null, reason), AccountProtocol.Json, statusCode: status);
        return Results.Json(new LocoNetInventoryResult(false, false, null, reason), AccountProtocol.Json, statusCode: status);
    }
}

/// <summary>
/// Positional record carrying status text, version, data mode, replication status and error,
/// backend, instance ID and whether a session is active.
/// </summary>
internal sealed record RuntimeHealth(string Status, string Version, string DataMode, string MicroNodeTrustReplicationStatus, string MicroNodeTrustReplicationError, string Backend, Guid InstanceId, bool SessionActive);
