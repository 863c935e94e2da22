/*
 * Serves two POST endpoints that read or save block stop geometry through the runtime process
 * state. Each request is authenticated and size-limited, then parsed into a JSON document. The
 * document is checked against an exact property allow-list, deserialized with strict options and
 * passed to the state's read or save method. Authentication and request currency are checked again
 * after the account lookup and after the operation, and the serialized result is size-checked
 * before it is returned. Refusals and caught exceptions come back as a failed result whose reason
 * also appears in the account snapshot.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeBlockStopGeometryRoutes
{
    /// <summary>
    /// Numbers sent as strings and unknown members are rejected, and names are case-sensitive. The
    /// depth limit of 12 matches the JsonDocument parse below, so both layers enforce the same
    /// nesting limit.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 12,
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/block-stop-geometry/read",
            context => RunAsync(context, state, save: false));
        app.MapPost("/api/v1/organization-files/block-stop-geometry/save",
            context => RunAsync(context, state, save: true));
    }

    /// <summary>
    /// Authentication comes first, then the body's shape, then the account's own read or save;
    /// authentication and request currency are checked again after every await.
    /// </summary>
    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        bool save)
    {
        // This header is set before any early return, so refusals are not cached either.
        context.Response.Headers.CacheControl = "no-store";
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        if (!context.Request.HasJsonContentType()) return Refuse(415, "account_json_required");
        // The declared length is checked up front, and the body limit is also set to 2 MiB so
        // chunked bodies without a length are capped while reading.
        if (context.Request.ContentLength is > 2097152) return Refuse(413, "block_stop_geometry_request_shape_invalid");
        var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // The cap is applied only when the feature exists and is still writable; otherwise only
        // the declared-length check above applies.
        if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = 2097152;
        try
        {
            // This use's token cancels parsing and the account calls, and RequireCurrent later
            // checks the same use.
            var use = state.Requests.RequireUse(context);
            var requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 12 },
                use.Token).ConfigureAwait(false);
            // The shape check runs before deserialization, so missing or unexpected properties get
            // the shape_invalid code rather than a route-specific one.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !ValidObject(document.RootElement, save))
                return Refuse(400, "block_stop_geometry_request_shape_invalid");
            // The owner is loaded only after the body validates, and the follow-up checks guard
            // against changes during that await.
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            auth = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (auth is not null) return auth;
            BlockStopGeometryResult result;
            if (save)
            {
                var saveRequest = document.RootElement.Deserialize<SaveBlockStopGeometryRequest>(Json);
                if (saveRequest is null)
                    return Refuse(400, "save_block_stop_geometry_request_invalid");
                result = await state.SaveBlockStopGeometryAsync(owner, saveRequest, requestAccount, use.Token)
                    .ConfigureAwait(false);
            }
            else
            {
                var readRequest = document.RootElement.Deserialize<ReadBlockStopGeometryRequest>(Json);
                if (readRequest is null)
                    return Refuse(400, "read_block_stop_geometry_request_invalid");
                result = await state.ReadBlockStopGeometryAsync(owner, readRequest, requestAccount, use.Token)
                    .ConfigureAwait(false);
            }
            state.Requests.RequireCurrent(use);
            auth = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (auth is not null) return auth;
            // An oversized result throws InvalidDataException, which the catch below turns into a
            // 503 carrying that message.
            RequireResponseCapacity(result);
            return Results.Json(result, Json);
        }
        catch (JsonException)
        {
            // This covers malformed JSON from ParseAsync and strict-option failures from
            // Deserialize.
            return Refuse(400, save ? "save_block_stop_geometry_request_invalid" : "read_block_stop_geometry_request_invalid");
        }
        catch (BadHttpRequestException fault) { return Refuse(fault.StatusCode, "block_stop_geometry_request_shape_invalid"); }
        catch (InvalidOperationException fault) when (fault.Message == "account_cloud_not_configured") { return Refuse(503, "account_cloud_not_configured"); }
        catch (InvalidDataException caught) { return Refuse(503, caught.Message); }
        catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException) { return Refuse(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// The whole result is serialized once only to measure it. The limit is 4194304 bytes, so a
    /// result of exactly that size passes.
    /// </summary>
    internal static void RequireResponseCapacity(BlockStopGeometryResult result)
    {
        if (JsonSerializer.SerializeToUtf8Bytes(result, Json).Length
            > 4 * 1024 * 1024)
            throw new InvalidDataException(
                "organization_stop_geometry_response_limit");
    }

    /// <summary>
    /// A read needs mountId, layoutId, expectedCatalogRevision and expectedDefinitionRevision, and
    /// may add offset, filter or blockId. A save also needs edit and may add offset or filter, but
    /// a top-level blockId fails it. For example, a read body without expectedDefinitionRevision
    /// returns false.
    /// </summary>
    private static bool ValidObject(JsonElement body, bool save)
    {
        if (!SidecarJwtSigner.IsUniqueObject(body))
            return false;
        var required = save
            ? new[] { "mountId", "layoutId", "expectedCatalogRevision",
                      "expectedDefinitionRevision", "edit" }
            : new[] { "mountId", "layoutId", "expectedCatalogRevision",
                      "expectedDefinitionRevision" };
        if (required.Any(name => !body.TryGetProperty(name, out _))
            || body.EnumerateObject().Any(row => !required.Contains(row.Name)
                && row.Name is not ("offset" or "filter")
                && (save || row.Name != "blockId")))
            return false;
        if (!save)
            return true;
        var edit = body.GetProperty("edit");
        var editNames = new[]
        {
            "bindingId", "blockId", "edgeId", "sourceNodeId", "targetNodeId",
            "edgeLengthMm", "entryOffsetMm", "exitOffsetMm", "referenceKind",
            "referenceId", "referenceOffsetMm", "expectedSourceSha256",
            "explicitlyReplacesSource", "markers",
        };
        // edit must hold exactly these 14 names, or these plus entryEnd for 15.
        if (!ExactShape(edit, editNames)
            && !ExactShape(edit, [.. editNames, "entryEnd"]))
            return false;
        var markers = edit.GetProperty("markers");
        // The array must hold 1 to 32 markers, each with exactly these four properties, so 0 or 33
        // markers fail.
        return markers.ValueKind == JsonValueKind.Array
            && markers.GetArrayLength() is >= 1 and <= 32
            && markers.EnumerateArray().All(row => ExactShape(
                row,
                "markerId",
                "type",
                "distanceMm",
                "rampMm"));
    }

    /// <summary>
    /// Matching the count with every listed name present leaves no room for other properties, as
    /// long as the listed names are distinct.
    /// </summary>
    private static bool ExactShape(
        JsonElement value,
        params string[] names) =>
        SidecarJwtSigner.IsUniqueObject(value)
        && value.EnumerateObject().Count() == names.Length
        && names.All(name => value.TryGetProperty(name, out _));

    /// <summary>
    /// Every refusal is an unsuccessful result with Unavailable status, an empty files snapshot and
    /// the same reason in both places.
    /// </summary>
    private static IResult Refuse(int status, string reason) =>
        Results.Json(
            new BlockStopGeometryResult(
                false,
                new UserAccountSnapshot(
                    UserAccountStatus.Unavailable,
                    null,
                    null,
                    null,
                    reason,
                    false),
                OrganizationFilesSnapshot.Empty,
                null,
                reason),
            Json,
            statusCode: status);
}
