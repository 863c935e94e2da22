/*
 * Serves a driver-usage status read and a driver-usage export, both behind the shared loopback and
 * bearer check. The status read passes the account's authorized organization only when an
 * initialized account operates locally, and null otherwise. The export binds the body with the
 * shared protocol options, requires a non-empty organization id, and asks MayExportDriverUsage
 * whether that organization may be exported for the observed account. Both recheck request
 * currency and authentication after their work, and both map storage and I/O failures to
 * fixed-shape 503 bodies.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeDriverUsageRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet(
            "/api/v1/driver-usage/status",
            (HttpContext context) => StatusAsync(context, state));
        app.MapPost(
            "/api/v1/driver-usage/export",
            (HttpContext context) => ExportAsync(context, state));
    }

    private static async Task<IResult> StatusAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied)
        {
            return denied;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            var account = await state.ObserveInitializedAccountAsync()
                .ConfigureAwait(false);
            // No initialized account, or one that does not operate locally, gives null rather than
            // a refusal, and the status read still runs with it.
            Guid? organization = account is not null
                && UserAccountOperating.OperatesLocally(account)
                ? account.AuthorizedOrganizationId
                : null;
            var status = await state.ReadDriverUsageStatusAsync(
                    organization, use.Token)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            // Authentication is repeated after the read, so a caller whose access lapsed meanwhile
            // gets that refusal instead of the status.
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } deniedAfter)
            {
                return deniedAfter;
            }
            return Results.Json(status, AccountProtocol.Json);
        }
        catch (ObjectDisposedException)
        {
            return Status("account_stopping");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
        {
            return Status("driver_usage_unavailable");
        }
    }

    private static async Task<IResult> ExportAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied)
        {
            return denied;
        }
        // The content type is checked before any body bytes are read, so a non-JSON body gets 415
        // without parsing.
        if (!context.Request.HasJsonContentType())
        {
            return Export(415, "account_json_required");
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            // Binds with AccountProtocol.Json directly, with no separate depth or duplicate-key
            // pass like the crew paperwork route's.
            var request = await context.Request.ReadFromJsonAsync<DriverUsageExportRequest>(
                    AccountProtocol.Json, use.Token)
                .ConfigureAwait(false);
            // An all-zero organization id counts as missing.
            if (request is null || request.OrganizationId == Guid.Empty)
            {
                return Export(400, "driver_usage_request_invalid");
            }
            var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            // The decision rests only on MayExportDriverUsage; a null account is passed to it as
            // is.
            if (!state.MayExportDriverUsage(request.OrganizationId, account))
            {
                return Export(403, "driver_usage_organization_not_open");
            }
            var result = await state.ExportDriverUsageAsync(request, use.Token)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } afterDenied)
            {
                return afterDenied;
            }
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Export(400, "driver_usage_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Export(exception.StatusCode, "driver_usage_request_invalid");
        }
        catch (ObjectDisposedException)
        {
            return Export(503, "account_stopping");
        }
        catch (Exception exception) when (
            exception is IOException or UnauthorizedAccessException
            or InvalidDataException or Microsoft.Data.Sqlite.SqliteException)
        {
            return Export(503, "driver_usage_unavailable");
        }
    }

    /// <summary>
    /// Builds a 503 status body reporting recording_failed, zero for all three counts, an empty
    /// driver list, and the reason in both the third and the last position.
    /// </summary>
    internal static IResult Status(string reason) => Results.Json(
        new DriverUsageStatus(
            false,
            "recording_failed",
            reason,
            null,
            0,
            0,
            0,
            null,
            null,
            false,
            null,
            ImmutableArray<DriverUsageDriverLine>.Empty,
            reason),
        AccountProtocol.Json,
        statusCode: 503);

    /// <summary>
    /// Export refusal body: false flag, two nulls, zero counts and the reason, with the status code
    /// chosen by the caller.
    /// </summary>
    internal static IResult Export(int status, string reason) => Results.Json(
        new DriverUsageExportResult(false, null, null, 0, 0, reason),
        AccountProtocol.Json,
        statusCode: status);
}
