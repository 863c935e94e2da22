/*
 * Serves two POST endpoints through one handler that differ only in the save flag: read returns
 * the hardware connections of a mounted organization layout, and save writes or clears one
 * connection. The handler authenticates, limits body size, and checks the JSON shape strictly
 * before deserializing. After each awaited state call it checks again that the request is current
 * and authenticated. Before replying it compares the account and the live organization-file
 * snapshot with what the operation measured, and swaps the result for a failure when either has
 * changed.
 */
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.StaticFiles;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// Registers organization-file hardware connection read and save endpoints on the running sidecar.
internal static class RuntimeHardwareConnectionsRoutes
{
    internal static void Map(Microsoft.AspNetCore.Builder.WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/hardware-connections/read", (Microsoft.AspNetCore.Http.HttpContext context) => RunAsync(context, state, false));
        app.MapPost("/api/v1/organization-files/hardware-connections/save", (Microsoft.AspNetCore.Http.HttpContext context) => RunAsync(context, state, true));
    }

    /// <summary>
    /// Authentication runs first and is repeated after each awaited state call, so a session that
    /// ends mid-request is refused rather than answered.
    /// </summary>
    private static async Task<Microsoft.AspNetCore.Http.IResult> RunAsync(Microsoft.AspNetCore.Http.HttpContext context, RuntimeProcessState state, bool save)
    {
        context.Response.Headers.CacheControl = "no-store";
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        if (!context.Request.HasJsonContentType()) return Refuse(415, "account_json_required");
        // A declared length above 2 MiB is refused at once; the feature cap below also bounds
        // bodies sent without a length header, when the server still allows changing it.
        if (context.Request.ContentLength is > 2097152) return Refuse(413, "organization_hardware_connections_request_invalid");
        var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = 2097152;
        try
        {
            // The token from this use cancels the parse and every state call that follows.
            var use = state.Requests.RequireUse(context);
            var requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            JsonElement body = document.RootElement;
            if (!ValidObject(body, save)) return Refuse(400, "organization_hardware_connections_request_invalid");
            SaveHardwareConnectionRequest? write = null;
            ReadHardwareConnectionsRequest read;
            if (save)
            {
                write = JsonSerializer.Deserialize<SaveHardwareConnectionRequest>(body, Json)!;
                // Exactly one of Connection and ClearConnectionId must be set: both null gives
                // true == true, and both set gives false == false, so both are refused. An empty
                // clear id is also refused.
                if ((write.Connection is null) == (write.ClearConnectionId is null) || write.ClearConnectionId == Guid.Empty) return Refuse(400, "organization_hardware_connections_request_invalid");
                // The save request is projected onto a read request so that the id and revision
                // checks below apply to both endpoints alike.
                read = new ReadHardwareConnectionsRequest(
                    write.MountId,
                    write.LayoutId,
                    write.ExpectedCatalogRevision,
                    write.ExpectedDefinitionRevision);
            }
            else
            {
                read = JsonSerializer.Deserialize<ReadHardwareConnectionsRequest>(body, Json)!;
            }
            // Ids must be non-empty and expected revisions positive; a revision of 0 is refused.
            if (read.MountId == Guid.Empty || read.LayoutId == Guid.Empty || read.ExpectedCatalogRevision <= 0 || read.ExpectedDefinitionRevision <= 0) return Refuse(400, "organization_hardware_connections_request_invalid");
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            // The account lookup awaited, so currency and authentication are checked again before
            // work is done for it.
            state.Requests.RequireCurrent(use);
            auth = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (auth is not null) return auth;
            var result = write is null ? await state.ReadHardwareConnectionsAsync(owner, read, requestAccount, use.Token).ConfigureAwait(false)
                : await state.SaveHardwareConnectionAsync(owner, write, requestAccount, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            auth = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (auth is not null) return auth;
            // The snapshot is read before and after observing the files. If either read differs
            // from the other or from the account the operation used, the reply carries empty files
            // and auth_account_changed.
            var account = owner.Snapshot;
            var liveFiles = state.ObserveOrganizationFiles(account);
            var currentAccount = owner.Snapshot;
            if (account != currentAccount || account != result.Account)
                return Microsoft.AspNetCore.Http.Results.Json(new HardwareConnectionsResult(false, currentAccount, OrganizationFilesSnapshot.Empty, null,
                    "auth_account_changed"), Json);
            // A result with no measured catalog goes out with the live files. Otherwise the live
            // mount, organization, selected layout and both revisions must match, and the mount
            // must not be changing or stopping.
            if (result.Catalog is not { } measured
                || (liveFiles.MountId == measured.MountId
                && liveFiles.OrganizationId == measured.OrganizationId
                && liveFiles.SelectedLayoutId == measured.LayoutId
                && liveFiles.CatalogRevision == measured.CatalogRevision
                && !liveFiles.IsChanging
                && !liveFiles.IsStopping
                && liveFiles.Layouts.Any(row => row.LayoutId == measured.LayoutId && row.DefinitionRevision == measured.DefinitionRevision)))
                return Microsoft.AspNetCore.Http.Results.Json(result with { Files = liveFiles }, Json);
            // Live files that no longer match the measured catalog are still returned, so the
            // caller can see the new state alongside the failure.
            return Microsoft.AspNetCore.Http.Results.Json(new HardwareConnectionsResult(false, currentAccount, liveFiles, null,
                "organization_mount_changed"), Json);
        }
        catch (JsonException) { return Refuse(400, "organization_hardware_connections_request_invalid"); }
        catch (Microsoft.AspNetCore.Http.BadHttpRequestException fault) { return Refuse(fault.StatusCode, "organization_hardware_connections_request_invalid"); }
        catch (InvalidOperationException fault) when (fault.Message == "account_cloud_not_configured") { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return Refuse(503, "account_stopping"); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException) { return Refuse(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Strict number handling refuses quoted numbers, unmapped members are refused, and names must
    /// match case exactly, so ValidObject and deserialization agree on the accepted shape.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) { NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict, UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow, PropertyNameCaseInsensitive = false, MaxDepth = 8 };

    /// <summary>
    /// The four required names must all be present. The only others allowed are connection and
    /// clearConnectionId, and only on save. A null connection passes here and is judged at the
    /// exclusivity check in RunAsync.
    /// </summary>
    private static bool ValidObject(JsonElement body, bool save)
    {
        if (!SidecarJwtSigner.IsUniqueObject(body)) return false;
        string[] required = ["mountId", "layoutId", "expectedCatalogRevision", "expectedDefinitionRevision"];
        if (required.Any(name => !body.TryGetProperty(name, out _))
            || body.EnumerateObject().Any(row => !required.Contains(row.Name) && (!save || row.Name is not ("connection" or "clearConnectionId")))) return false;
        if (!save || !body.TryGetProperty("connection", out var connection) || connection.ValueKind == JsonValueKind.Null) return true;
        string[] fields = ["mode", "port", "baudRate", "connectionId", "layoutId", "driverType", "displayName",
            "connectionString", "driverConfig", "canTrackPower", "canLocoControl", "canTurnoutControl", "canDetection",
            "canSignalControl", "canRailCom", "canProgramming", "isPrimary", "isEnabled", "autoConnect", "sortOrder", "source", "slotNumber"];
        // Matching the member count to the field list, with every listed field present, means no
        // extra members. Only slotNumber may be null.
        return SidecarJwtSigner.IsUniqueObject(connection) && connection.EnumerateObject().Count() == fields.Length
            && fields.All(name => connection.TryGetProperty(name, out var value) && (value.ValueKind != JsonValueKind.Null || name == "slotNumber"));
    }

    /// <summary>
    /// Refusals carry a signed-out account with the reason and empty files, in the same shape as
    /// success, and the HTTP status is set explicitly.
    /// </summary>
    private static Microsoft.AspNetCore.Http.IResult Refuse(int status, string reason)
        => Microsoft.AspNetCore.Http.Results.Json(
            new HardwareConnectionsResult(false, new UserAccountSnapshot(UserAccountStatus.SignedOut, null, null, null, reason, false),
                OrganizationFilesSnapshot.Empty, null, reason),
            Json,
            statusCode: status);
}
