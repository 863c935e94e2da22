/*
 * Serves two POST endpoints that read or save industry spots for one organization layout. Both
 * share one pipeline: authenticate, check the JSON body's shape, deserialize it into a read or
 * save request, and call the process state. Authentication is checked again after each await, so
 * the request stops if its access is lost partway through. Before replying, the account snapshot
 * and organization files are compared with the result, so a stale result is reported as a changed
 * account or mount rather than returned. Every refusal uses the same result shape with a reason
 * code.
 */
using System.Linq;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Net.Http.Headers;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using SourceHttp = Microsoft.AspNetCore.Http.Results;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeIndustrySpotsRoutes
{
    /// <summary>
    /// Built on the shared account options but stricter: numbers must be JSON numbers and not
    /// strings, unknown members throw, and names must match exactly in case.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 8,
    };

    /// <summary>
    /// The read and save routes differ only in the save flag passed to RunAsync.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/industry-spots/read",
            (HttpContext context) => RunAsync(context, state, save: false));
        app.MapPost("/api/v1/organization-files/industry-spots/save",
            (HttpContext context) => RunAsync(context, state, save: true));
    }

    private static async Task<IResult> RunAsync(
        HttpContext context, RuntimeProcessState state, bool save)
    {
        context.Response.Headers.CacheControl = "no-store";
        var authenticationFailure = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (authenticationFailure is not null) return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(StatusCodes.Status415UnsupportedMediaType, "account_json_required");
        // A missing Content-Length compares as false against the limit, so chunked bodies pass
        // this check and are only bounded by the parse settings below.
        if (context.Request.ContentLength > 65_536L)
            return Refuse(StatusCodes.Status413RequestEntityTooLarge,
                "organization_industry_spots_request_invalid");
        try
        {
            var use = state.Requests.RequireUse(context);
            var requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            // The depth limit matches the serializer options, so nesting deeper than 8 fails here
            // as a JsonException and is refused with 400.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            var body = document.RootElement;
            // The shape is checked on the raw element before deserializing, so missing or extra
            // keys are rejected even where the serializer would tolerate them.
            if (!ValidObject(body, save)) return Refuse(400,
                "organization_industry_spots_request_invalid");
            SaveIndustrySpotRequest? write = null;
            ReadIndustrySpotsRequest read;
            if (save)
            {
                write = JsonSerializer.Deserialize<SaveIndustrySpotRequest>(body, Json)!;
                // Exactly one of spot or removeSpotId must be present: both null gives true ==
                // true, and both set gives false == false, and either case is refused.
                if ((write.Spot is null) == (write.RemoveSpotId is null)
                    || write.RemoveSpotId == Guid.Empty
                    || (write.Spot is not null
                        && !OrganizationIndustrySpots.ValidDefinition(write.Spot)))
                    return Refuse(400, "organization_industry_spots_request_invalid");
                // The save request's keys are copied into a read request so that the same checks
                // below apply to both routes.
                read = new(
                    write.MountId,
                    write.LayoutId,
                    write.ExpectedCatalogRevision,
                    write.ExpectedDefinitionRevision);
            }
            else read = JsonSerializer.Deserialize<ReadIndustrySpotsRequest>(body, Json)!;
            // Revisions must be at least 1, so a client that sends 0 as the expected revision is
            // refused.
            if (read.MountId == Guid.Empty || read.LayoutId == Guid.Empty
                || read.ExpectedCatalogRevision <= 0
                || read.ExpectedDefinitionRevision <= 0)
                return Refuse(400, "organization_industry_spots_request_invalid");
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            // The use is checked again after the account await, and authentication is redone,
            // before any read or write runs.
            state.Requests.RequireCurrent(use);
            var ownerFailure = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (ownerFailure is not null) return ownerFailure;
            var result = write is null
                ? await state.ReadIndustrySpotsAsync(
                    owner, read, requestAccount, use.Token).ConfigureAwait(false)
                : await state.SaveIndustrySpotAsync(
                    owner, write, requestAccount, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var resultFailure = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (resultFailure is not null) return resultFailure;
            // The account snapshot is taken on both sides of observing the files; if it moved, or
            // differs from the account the operation used, the files are withheld.
            var before = owner.Snapshot;
            var files = state.ObserveOrganizationFiles(before);
            var after = owner.Snapshot;
            if (before != after || before != result.Account)
                return SourceHttp.Json(new IndustrySpotsResult(
                    false, after,
                    OrganizationFilesSnapshot.Empty, null,
                    "auth_account_changed"), Json);
            var catalog = result.Catalog;
            // A returned catalog must still match the mount, organization, selected layout,
            // catalog revision, and a layout row with the same definition revision, and the mount
            // must be neither changing nor stopping.
            if (catalog is not null && (files.MountId != catalog.MountId
                || files.OrganizationId != catalog.OrganizationId
                || files.SelectedLayoutId != catalog.LayoutId
                || files.CatalogRevision != catalog.CatalogRevision
                || files.IsChanging || files.IsStopping
                || !files.Layouts.Any(row => row.LayoutId == catalog.LayoutId
                    && row.DefinitionRevision == catalog.DefinitionRevision)))
                return SourceHttp.Json(new IndustrySpotsResult(
                    false, after, files, null, "organization_mount_changed"),
                    Json);
            // The successful result is returned with the files observed here in place of any files
            // set by the operation.
            return SourceHttp.Json(result with { Files = files }, Json);
        }
        catch (JsonException) { return Refuse(400, "organization_industry_spots_request_invalid"); }
        catch (BadHttpRequestException ex)
        { return Refuse(ex.StatusCode, "organization_industry_spots_request_invalid"); }
        catch (InvalidOperationException caught) when (caught.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(
            StatusCodes.Status503ServiceUnavailable, "account_stopping"); }
        catch (Exception caught) when (caught is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Returns true only when the top level has all four keys and, on save, nothing else besides
    /// spot and removeSpotId.
    /// </summary>
    private static bool ValidObject(JsonElement body, bool save)
    {
        if (!SidecarJwtSigner.IsUniqueObject(body)) return false;
        var required = new[]
        {
            "mountId", "layoutId", "expectedCatalogRevision",
            "expectedDefinitionRevision",
        };
        if (required.Any(name => !body.TryGetProperty(name, out _)) || body.EnumerateObject().Any(
                row => !required.Contains(row.Name)
                    && (!save || row.Name is not ("spot" or "removeSpotId"))))
            return false;
        // A null or absent spot passes here; the exactly-one rule in RunAsync handles it.
        if (!save || !body.TryGetProperty("spot", out var spot)
            || spot.ValueKind == JsonValueKind.Null) return true;
        var names = new[]
        {
            "spotId", "industryNodeId", "name", "edgeId", "fromMm", "toMm",
            "capacityCars", "acceptedCarTypes", "operation", "commodity",
            "minimumCycles", "maximumCycles",
        };
        // A spot must have all twelve names and no others: the count check excludes extras once
        // uniqueness and presence are confirmed.
        return SidecarJwtSigner.IsUniqueObject(spot)
            && spot.EnumerateObject().Count() == names.Length
            && names.All(name => spot.TryGetProperty(name, out _));
    }

    /// <summary>
    /// Refusals carry an unavailable account snapshot and empty files, with the reason both in the
    /// snapshot and as the result's reason.
    /// </summary>
    private static IResult Refuse(int status, string reason) =>
        SourceHttp.Json(new IndustrySpotsResult(
            false,
            new UserAccountSnapshot(
                UserAccountStatus.Unavailable, null, null, null, reason, false),
            OrganizationFilesSnapshot.Empty,
            null,
            reason), Json, statusCode: status);
}
