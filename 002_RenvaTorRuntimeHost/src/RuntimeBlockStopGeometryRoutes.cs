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
    /// Starts from the account protocol options but refuses numbers written as strings, unknown
    /// members and names that differ only in case, and caps nesting at 12 levels.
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
    /// Order matters: mounted session, drain state, account status, body shape, revision, then
    /// sidecar capacity, so cheap refusals come before any sidecar work.
    /// </summary>
    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        bool save)
    {
        var session = RuntimeActiveOwnerSession.EnforceMounted(
            context,
            state,
            $"organization_stop_geometry_{(save ? "save" : "read")}");
        if (session.ErrorResult is not null)
            return session.ErrorResult;
        if (session.Session is null)
            return Refuse(503, "active_account_unavailable");

        // When draining, the session is released early, but BeginRequest still runs so its refusal
        // reason can be reported, falling back to http_shutdown_draining.
        var draining = state.IsHttpDraining;
        if (draining)
            session.Session.Dispose();
        using var use = state.BeginRequest();
        if (draining)
            return Refuse(503, use.RefusalReason ?? "http_shutdown_draining");

        using var call = new OperatorAccountCallLease(session.Session);
        UserAccountSnapshot account;
        try
        {
            account = await call.AccountTask.ConfigureAwait(false);
        }
        catch (InvalidOperationException caught)
        {
            return Refuse(503, caught.Message);
        }
        // Only a mounted organization may proceed; any other status is a 409 carrying the
        // account's own reason when present.
        if (account.Status != UserAccountStatus.Mounted)
            return Refuse(409, account.StateReason ?? "organization_not_mounted");

        JsonDocument document;
        try
        {
            document = await RuntimeJsonRequest.ReadStrictAsync(
                    context,
                    use,
                    RuntimeProcessState.HttpBodyLimitBytes)
                .ConfigureAwait(false);
        }
        catch (RuntimeJsonBodyRefusedException caught)
        {
            return RuntimeJsonRequest.RefusalResult(caught, Refuse);
        }
        catch (InvalidDataException caught)
        {
            return Refuse(400, caught.Message);
        }
        using (document)
        {
            // The raw shape is checked before deserializing, so missing, duplicate or unexpected
            // keys are refused with one shape reason.
            if (document.RootElement.ValueKind != JsonValueKind.Object
                || !ValidObject(document.RootElement, save))
                return Refuse(400, "block_stop_geometry_request_shape_invalid");

            ReadBlockStopGeometryRequest? readRequest = null;
            SaveBlockStopGeometryRequest? saveRequest = null;
            if (save)
            {
                saveRequest = RuntimeJsonRequest.Deserialize<SaveBlockStopGeometryRequest>(document, Json);
                if (saveRequest is null)
                    return Refuse(400, "save_block_stop_geometry_request_invalid");
            }
            else
            {
                readRequest = RuntimeJsonRequest.Deserialize<ReadBlockStopGeometryRequest>(document, Json);
                if (readRequest is null)
                    return Refuse(400, "read_block_stop_geometry_request_invalid");
            }

            // Only saves compare the expected definition revision here; a stale revision is a
            // conflict, not a bad request.
            if (save
                && saveRequest!.ExpectedDefinitionRevision
                    != account.OrganizationDefinitionRevision)
                return Refuse(409, "block_stop_geometry_revision_conflict");

            var owner = RuntimeOperatorOwnerRequest.OwnerFrom(state, account);
            using var operation = state.Files.Lease.StartBlockStopGeometryOperation();
            // Waits at most 2 seconds for a sidecar slot; a null gate means capacity ran out or
            // the request was cancelled.
            using var gate = await RuntimeSidecarRequestGate.EnterAsync(
                    state.Files,
                    TimeSpan.FromSeconds(2),
                    use.Cancellation)
                .ConfigureAwait(false);
            if (gate is null)
                return Refuse(503, use.Cancellation.IsCancellationRequested
                    ? "http_shutdown_draining"
                    : "sidecar_request_capacity_unavailable");

            // The token is bound to the account's state version and lives for the signer's maximum
            // allowed lifetime.
            var token = RuntimeRuntimeIdentity.Mint(
                state.Identity,
                RuntimeAudience.Sidecar,
                account.StateVersion,
                TimeSpan.FromSeconds(SidecarJwtSigner.MaximumTtlSeconds));
            using var principal = RuntimePrincipal.CreateLiveAccountPrincipal(
                owner.Value,
                account);
            var timeout = TimeSpan.FromSeconds(RuntimeProcessState.RequestDeadlineSeconds);
            Task<BlockStopGeometryResult> work = save
                ? operation.SaveAsync(
                    owner.Value,
                    state.Sidecar,
                    token,
                    principal,
                    state.Identity.PlatformId,
                    state.Identity.InstallationId,
                    saveRequest!,
                    timeout,
                    use.Cancellation)
                : operation.ReadAsync(
                    owner.Value,
                    state.Sidecar,
                    token,
                    principal,
                    state.Identity.PlatformId,
                    state.Identity.InstallationId,
                    readRequest!,
                    timeout,
                    use.Cancellation);
            try
            {
                var result = await work.ConfigureAwait(false);
                await call.CompleteNotMutatedAsync().ConfigureAwait(false);
                if (!result.Success)
                    return Refuse(409, result.Reason ?? "organization_stop_geometry_refused");
                var geometry = result.Geometry;
                // Sidecar output is checked before returning: every marker needs a non-empty id,
                // type stop or brake, and non-negative distance and ramp, ids must be unique, and
                // the layout with that revision must be listed. A failure is a 503 because the
                // fault is not the caller's.
                if (geometry is null
                    || !geometry.Markers.All(row => row is not null
                        && row.MarkerId != Guid.Empty
                        && (row.Type is "stop" or "brake")
                        && row.DistanceMm >= 0d
                        && row.RampMm >= 0d)
                    || geometry.Markers.Select(row => row.MarkerId).Distinct().Count()
                        != geometry.Markers.Count()
                    || !result.Files.Layouts.Any(row => row.LayoutId == geometry.LayoutId
                        && row.DefinitionRevision == geometry.DefinitionRevision))
                    return Refuse(503, "organization_stop_geometry_response_invalid");
                RequireResponseCapacity(result);
                return Results.Json(result, Json);
            }
            catch (InvalidDataException caught)
            {
                // Work has already finished whenever this handler runs, so the await never waits;
                // any fault it carries gives way to the refusal.
                try { await work.ConfigureAwait(false); }
                catch { /* The refusal below is the visible outcome. */ }
                return Refuse(503, caught.Message);
            }
            catch (Exception caught) when (caught is FileTransactionConflictException
                or OrganizationStopGeometryConflictException
                or OrganizationReferenceConflictException
                or OrganizationLocalMutationTimedOutException)
            {
                try { await work.ConfigureAwait(false); }
                catch { /* Conflict wins. */ }
                return Refuse(409, caught.Message);
            }
        }
    }

    /// <summary>
    /// The response is serialized with the same options and measured; above 4,194,304 bytes it
    /// throws, which the caller turns into a 503.
    /// </summary>
    internal static void RequireResponseCapacity(BlockStopGeometryResult result)
    {
        if (JsonSerializer.SerializeToUtf8Bytes(result, Json).Length
            > 4 * 1024 * 1024)
            throw new InvalidDataException(
                "organization_stop_geometry_response_limit");
    }

    private static bool ValidObject(JsonElement body, bool save)
    {
        if (!SidecarJwtSigner.IsUniqueObject(body))
            return false;
        var required = save
            ? new[] { "mountId", "layoutId", "expectedCatalogRevision",
                      "expectedDefinitionRevision", "edit" }
            : new[] { "mountId", "layoutId", "expectedCatalogRevision",
                      "expectedDefinitionRevision" };
        // Read may also carry offset, filter and blockId; save may carry only offset and filter
        // beyond its required keys.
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
        // The edit must have exactly these 14 keys, or these plus entryEnd.
        if (!ExactShape(edit, editNames)
            && !ExactShape(edit, [.. editNames, "entryEnd"]))
            return false;
        var markers = edit.GetProperty("markers");
        // A save needs 1 to 32 markers, each with exactly four keys.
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
    /// True only for an object whose keys are unique and exactly the given names, no more and no
    /// fewer.
    /// </summary>
    private static bool ExactShape(
        JsonElement value,
        params string[] names) =>
        SidecarJwtSigner.IsUniqueObject(value)
        && value.EnumerateObject().Count() == names.Length
        && names.All(name => value.TryGetProperty(name, out _));

    /// <summary>
    /// Every refusal reports the reason twice, in an unavailable account snapshot and in the
    /// result, with empty files.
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
