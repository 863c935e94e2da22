/*
 * Serves the authenticated mesh transport endpoints: a status read, a session pin read, adding or
 * removing an endpoint, and revoking a peer by node ID. Each handler sets no-store, authenticates,
 * and takes a request use from state.Requests. Before answering, it calls RequireCurrent and
 * authenticates again. The POST handlers also check the content type and a 1024-byte declared
 * length, and parse the body under the use's token. Failures come back as a MeshTransportReceipt
 * with false as its first field. An InvalidOperationException whose message is
 * mesh_transport_not_configured is answered 409.
 */
namespace RenvaTor.Runtime.Host;

using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Contracts.Mesh;
using RenvaTor.Runtime.Core;

internal static class RuntimeMeshTransportRoutes
{
    /// <summary>
    /// This is the limit on the declared Content-Length for the endpoint and revoke POSTs. A body
    /// with no declared length is not stopped by this check.
    /// </summary>
    internal const int MaximumRequestBytes = 1024;

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/mesh/transport", (HttpContext context) => StatusAsync(context, state));
        app.MapGet("/api/v1/mesh/transport/session-pin", (HttpContext context) => SessionPin(context, state));
        // Add and remove share one handler. The remove flag changes how pin is validated and which
        // state method runs.
        app.MapPost("/api/v1/mesh/transport/endpoints", async (HttpContext context) =>
            await EndpointAsync(context, state, remove: false));
        app.MapPost("/api/v1/mesh/transport/endpoints/remove", async (HttpContext context) =>
            await EndpointAsync(context, state, remove: true));
        app.MapPost("/api/v1/mesh/transport/revoke", async (HttpContext context) =>
            await RevokeAsync(context, state));
    }

    private static async Task<IResult> StatusAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // The status read is awaited under the use token, and RequireCurrent and the second
            // authentication follow it. A denial at that point replaces the snapshot.
            MeshTransportStatus snapshot = await state.ReadMeshTransportStatusAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            return RuntimeEngineStateRoutes.Authenticate(context, state) ?? Results.Json(
                snapshot, AccountProtocol.Json);
        }
        catch (InvalidOperationException ex) when (ex.Message == "mesh_transport_not_configured")
        {
            return Receipt(409, "mesh_transport_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Receipt(503, "mesh_transport_stopping");
        }
    }

    private static IResult SessionPin(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // The session pin is read synchronously, with the same not-configured and stopping
            // mappings as the status read.
            MeshSessionPin snapshot = state.ReadMeshSessionPin();
            state.Requests.RequireCurrent(use);
            return RuntimeEngineStateRoutes.Authenticate(context, state) ?? Results.Json(
                snapshot, AccountProtocol.Json);
        }
        catch (InvalidOperationException ex) when (ex.Message == "mesh_transport_not_configured")
        {
            return Receipt(409, "mesh_transport_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Receipt(503, "mesh_transport_stopping");
        }
    }

    private static async Task<IResult> EndpointAsync(HttpContext context, RuntimeProcessState state,
        bool remove)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        if (!context.Request.HasJsonContentType()) return Receipt(415, "mesh_transport_request_invalid");
        if (context.Request.ContentLength > MaximumRequestBytes)
            return Receipt(413, "mesh_transport_request_invalid");
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            using JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 }, use.Token).ConfigureAwait(false);
            MeshEndpointRequest request;
            JsonElement root = body.RootElement;
            // The body must be an object with exactly three properties: host as a string, port as
            // a number that fits an int, and pin as a string or null. For removal, pin must be
            // null. For example, {"host":"h","port":443,"pin":null} passes for both add and
            // remove, while "pin":"p" passes only for add. A port of 1.5 or 3000000000 fails
            // TryGetInt32 and answers 400.
            if (root.ValueKind != JsonValueKind.Object || !SidecarJwtSigner.IsUniqueObject(root) ||
                root.EnumerateObject().Count() != 3 ||
                !root.TryGetProperty("host", out JsonElement hostElement) ||
                hostElement.ValueKind != JsonValueKind.String ||
                !root.TryGetProperty("port", out JsonElement portElement) || !portElement.TryGetInt32(out int port) ||
                !root.TryGetProperty("pin", out JsonElement pinElement) ||
                pinElement.ValueKind is not (JsonValueKind.String or JsonValueKind.Null) || remove &&
                pinElement.ValueKind is not JsonValueKind.Null)
                return Receipt(400, "mesh_transport_request_invalid");
            // GetString returns null for a JSON null pin, so that pin reaches MeshEndpointRequest
            // as null. IsWellFormed then applies the request's own checks.
            request = new MeshEndpointRequest(hostElement.GetString()!, port, pinElement.GetString());
            if (!request.IsWellFormed) return Receipt(400, "mesh_transport_request_invalid");
            // RequireCurrent and the repeated authentication run after the parse and before the
            // state change.
            state.Requests.RequireCurrent(use);
            IResult? currentDenied = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (currentDenied is not null) return currentDenied;
            // A receipt that the state refuses is answered 400, not 409.
            MeshTransportReceipt receipt = remove
                ? state.RemoveMeshEndpoint(request)
                : state.AddMeshEndpoint(request);
            return Results.Json(receipt, AccountProtocol.Json,
                statusCode: receipt.Accepted ? 200 : 400);
        }
        catch (JsonException)
        {
            return Receipt(400, "mesh_transport_request_invalid");
        }
        catch (BadHttpRequestException ex)
        {
            return Receipt(ex.StatusCode, "mesh_transport_request_invalid");
        }
        catch (InvalidOperationException ex) when (ex.Message == "mesh_transport_not_configured")
        {
            return Receipt(409, "mesh_transport_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Receipt(503, "mesh_transport_stopping");
        }
    }

    private static async Task<IResult> RevokeAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        if (!context.Request.HasJsonContentType()) return Receipt(415, "mesh_transport_request_invalid");
        if (context.Request.ContentLength > MaximumRequestBytes)
            return Receipt(413, "mesh_transport_request_invalid");
        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            Guid nodeId;
            // The document lives only inside this block; nodeId is a value copied out of it, so it
            // stays usable after disposal.
            using (JsonDocument body = await JsonDocument.ParseAsync(context.Request.Body,
                       new JsonDocumentOptions { MaxDepth = 1 }, use.Token).ConfigureAwait(false))
            {
                JsonElement root = body.RootElement;
                // The body must be exactly one nodeId property holding a GUID in the hyphenated D
                // format, 8-4-4-4-12 hex digits. Braced or unhyphenated forms, and Guid.Empty,
                // answer 400.
                if (root.ValueKind != JsonValueKind.Object || !SidecarJwtSigner.IsUniqueObject(root) ||
                    root.EnumerateObject().Count() != 1 || !root.TryGetProperty("nodeId", out JsonElement node) ||
                    node.ValueKind != JsonValueKind.String ||
                    !Guid.TryParseExact(node.GetString(), "D", out nodeId) || nodeId == Guid.Empty)
                    return Receipt(400, "mesh_transport_request_invalid");
            }
            // Here the revocation runs before RequireCurrent and the second authentication. A
            // denial at that point replaces the receipt of a call that has already run.
            MeshTransportReceipt receipt = await state.RevokeMeshPeerAsync(nodeId, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            return RuntimeEngineStateRoutes.Authenticate(context, state) ?? Results.Json(
                receipt, AccountProtocol.Json,
                statusCode: receipt.Accepted ? 200 :
                    receipt.Reason == "mesh_revocation_requires_admin" ? 403 : 400);
        }
        catch (JsonException)
        {
            return Receipt(400, "mesh_transport_request_invalid");
        }
        catch (BadHttpRequestException ex)
        {
            return Receipt(ex.StatusCode, "mesh_transport_request_invalid");
        }
        catch (InvalidOperationException ex) when (ex.Message == "mesh_transport_not_configured")
        {
            return Receipt(409, "mesh_transport_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Receipt(503, "mesh_transport_stopping");
        }
    }

    /// <summary>
    /// Builds the refusal receipt, with a null third field, that every error answer in this file
    /// returns.
    /// </summary>
    private static IResult Receipt(int status, string reason) => Results.Json(
        new MeshTransportReceipt(false, reason, null), AccountProtocol.Json, statusCode: status);
}
