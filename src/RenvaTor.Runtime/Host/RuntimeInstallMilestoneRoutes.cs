/*
 * Serves three authenticated install-milestone HTTP endpoints: one lists an organization's
 * recorded milestones, one asks the shared state which milestones want click counts, and one posts
 * a click count to be settled. Every handler marks its response no-store, runs
 * RuntimeEngineStateRoutes.Authenticate and takes a request use from state.Requests before doing
 * any account work. After each awaited account or store call, it calls RequireCurrent on that use
 * and authenticates again before answering. Known failures become 503 responses: an unconfigured
 * account cloud, an ObjectDisposedException (reported as account_stopping), and storage errors.
 * These keep the body shape of that endpoint's success reply, so clients parse one type per route.
 */
namespace RenvaTor.Runtime.Host;

using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Primitives;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

internal static partial class RuntimeInstallMilestoneRoutes
{
    /// <summary>
    /// Each route lambda captures the same RuntimeProcessState instance. The endpoint builders
    /// returned by MapGet and MapPost are discarded because no further endpoint options are set.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        _ = app.MapGet("/api/v1/install/milestones", context =>
            ReadAsync(context, state));
        _ = app.MapGet("/api/v1/install/milestones/clicks-wanted", context =>
            ClicksWantedAsync(context, state));
        _ = app.MapPost("/api/v1/install/milestones/clicks", context =>
            ClicksAsync(context, state));
    }

    /// <summary>
    /// Delegates the answer to WaitForClicksWantedAsync, passing
    /// InstallMilestonesProtocol.ClicksWantedWait and the request use's token. Unlike the other
    /// handlers, it does not check the account's authorization status itself.
    /// </summary>
    private static async Task<IResult> ClicksWantedAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        // Set before authenticating, so rejection responses are not cached either.
        context.Response.Headers.CacheControl = "no-store";
        // A non-null value is the rejection response for this request and is returned unchanged.
        IResult? method = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (method is not null)
        {
            return method;
        }

        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            OperatorAccountOwner owner =
                await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            FirstRunClicksWanted result =
                await state.WaitForClicksWantedAsync(
                        owner,
                        InstallMilestonesProtocol.ClicksWantedWait,
                        use.Token)
                    .ConfigureAwait(false);
            // The wait can be long. The use is checked again and authentication re-run so that an
            // answer computed under stale credentials is replaced by the rejection.
            state.Requests.RequireCurrent(use);
            IResult? afterWait = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterWait is not null)
            {
                return afterWait;
            }

            // A result with Success false is sent with status 503, but with the same
            // FirstRunClicksWanted body as a success.
            return Results.Json(
                result,
                AccountProtocol.Json,
                statusCode: result.Success ? 200 : 503);
        }
        catch (InvalidOperationException problem)
            when (problem.Message == "account_cloud_not_configured")
        {
            // Only this exact message is matched. Any other InvalidOperationException is not
            // caught here.
            return Results.Json(
                new FirstRunClicksWanted(
                    Success: false,
                    OrganizationId: null,
                    [],
                    [],
                    ErrorMessage: problem.Message),
                AccountProtocol.Json,
                statusCode: 503);
        }
        catch (ObjectDisposedException)
        {
            return Results.Json(
                new FirstRunClicksWanted(
                    Success: false,
                    OrganizationId: null,
                    [],
                    [],
                    ErrorMessage: "account_stopping"),
                AccountProtocol.Json,
                statusCode: 503);
        }
        catch (Exception problem) when (problem is IOException
            or UnauthorizedAccessException
            or InvalidDataException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            // This handler also maps InvalidDataException to install_milestones_unavailable; the
            // other two handlers do not.
            return Results.Json(
                new FirstRunClicksWanted(
                    Success: false,
                    OrganizationId: null,
                    [],
                    [],
                    ErrorMessage: "install_milestones_unavailable"),
                AccountProtocol.Json,
                statusCode: 503);
        }
    }

    /// <summary>
    /// The head reports how many clicks the owner needed to reach a first-run milestone; the
    /// backend settles it on the authorized organization's ledger. Settled is false when there is
    /// nothing to settle on; every failure keeps the receipt shape.
    /// </summary>
    private static async Task<IResult> ClicksAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? method = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (method is not null)
        {
            return method;
        }
        // Non-JSON content is rejected with 415 before the body is read.
        if (!context.Request.HasJsonContentType())
        {
            return Receipt(415, "install_milestone_clicks_invalid");
        }
        // A request with no Content-Length header has a null length. The lifted comparison is then
        // false, so such requests pass this check.
        if (context.Request.ContentLength > 4096)
        {
            return Receipt(413, "install_milestone_clicks_invalid");
        }

        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            // MaxDepth 2 allows the root object plus one nested level. Deeper input throws
            // JsonException, which becomes a 400 receipt below.
            using var document = await System.Text.Json.JsonDocument.ParseAsync(
                context.Request.Body, new System.Text.Json.JsonDocumentOptions { MaxDepth = 2 }, use.Token)
                .ConfigureAwait(false);
            // The root element must pass IsUniqueObject before it is deserialized into the report.
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Receipt(400, "install_milestone_clicks_invalid");
            }
            var report = System.Text.Json.JsonSerializer.Deserialize<FirstRunClicksReport>(
                document.RootElement, AccountProtocol.Json);
            // The milestone must be non-blank and accepted by CountsClicks. Clicks is not
            // range-checked here and is passed through to settlement as received.
            if (report is null || string.IsNullOrWhiteSpace(report.Milestone)
                || !InstallMilestoneProtocol.CountsClicks(report.Milestone))
            {
                return Receipt(400, "install_milestone_clicks_invalid");
            }
            OperatorAccountOwner owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            UserAccountSnapshot account = owner.Snapshot;
            // An account that is not authorized, or that has no organization, gets an
            // auth_required receipt with the default status 200, not an error status.
            if (account.Status != UserAccountStatus.Authorized
                || account.AuthorizedOrganizationId is not Guid organization)
            {
                return Results.Json(new FirstRunClicksReceipt(false, false, "auth_required"), AccountProtocol.Json);
            }
            // Settlement runs against the organization captured from the snapshot above, not one
            // supplied by the client.
            bool settled = await state.SettleInstallMilestoneClicksAsync(
                organization, report.Milestone, report.Clicks, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? afterSettle = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterSettle is not null)
            {
                return afterSettle;
            }
            // The first flag is true once the report got this far; the second carries the
            // settlement outcome.
            return Results.Json(new FirstRunClicksReceipt(true, settled, null), AccountProtocol.Json);
        }
        catch (System.Text.Json.JsonException)
        {
            return Receipt(400, "install_milestone_clicks_invalid");
        }
        catch (BadHttpRequestException problem)
        {
            // The exception's own status code is reused, so body-read failures keep the status
            // Kestrel assigned.
            return Receipt(problem.StatusCode, "install_milestone_clicks_invalid");
        }
        catch (InvalidOperationException problem)
            when (problem.Message == "account_cloud_not_configured")
        {
            return Receipt(503, problem.Message);
        }
        catch (ObjectDisposedException)
        {
            return Receipt(503, "account_stopping");
        }
        catch (Exception problem) when (problem is IOException
            or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            return Receipt(503, "install_milestones_unavailable");
        }
    }

    /// <summary>
    /// Builds every failure receipt in ClicksAsync: both flags false, plus the reason and the HTTP
    /// status given.
    /// </summary>
    private static IResult Receipt(int status, string reason)
    {
        return Results.Json(
            new FirstRunClicksReceipt(false, false, reason),
            AccountProtocol.Json,
            statusCode: status);
    }

    /// <summary>
    /// Lists the authorized organization's milestone rows, ordered by their position in
    /// InstallMilestoneProtocol.All.
    /// </summary>
    private static async Task<IResult> ReadAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        IResult? method = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (method is not null)
        {
            return method;
        }

        try
        {
            RuntimeRequestUse use = state.Requests.RequireUse(context);
            OperatorAccountOwner owner = await state.GetAccountAsync(use.Token)
                .ConfigureAwait(false);
            UserAccountSnapshot account = owner.Snapshot;
            // When the account is unauthorized or has no organization, the reply is a 200 response
            // with an empty list and auth_required.
            if (account.Status != UserAccountStatus.Authorized
                || account.AuthorizedOrganizationId is not Guid organization)
            {
                return Results.Json(
                    new InstallMilestonesResult(
                        false,
                        null,
                        [],
                        ErrorMessage: "auth_required"),
                    AccountProtocol.Json);
            }

            // The organization id was pattern-captured before this read and is reused below to
            // detect an account switch.
            var rows = await state.ReadInstallMilestonesAsync(organization)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            IResult? afterRead = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (afterRead is not null)
            {
                return afterRead;
            }

            // The snapshot is read again after the await. If the authorized organization changed
            // during the read, rows belonging to the old organization are withheld and
            // auth_account_changed is returned.
            if (owner.Snapshot.AuthorizedOrganizationId != organization)
            {
                return Results.Json(
                    new InstallMilestonesResult(
                        false,
                        null,
                        [],
                        ErrorMessage: "auth_account_changed"),
                    AccountProtocol.Json);
            }

            // IndexOf returns -1 for a milestone absent from All, which sorts it first. OrderBy is
            // stable, so ties keep the store's order. For example, with All as [a, b, c] and rows
            // c, x, a, the keys are 2, -1 and 0, giving x, a, c.
            InstallMilestoneEntry[] entries = rows
                .OrderBy(row => InstallMilestoneProtocol.All.IndexOf(row.Milestone))
                .Select(row => new InstallMilestoneEntry(
                    row.Milestone,
                    row.OccurredAtUtc,
                    row.LayoutId,
                    row.State,
                    row.LastReason))
                .ToArray();
            // The organization id is echoed only on success; every failure reply carries null.
            return Results.Json(
                new InstallMilestonesResult(
                    true,
                    organization,
                    [.. entries],
                    null),
                AccountProtocol.Json);
        }
        catch (InvalidOperationException problem)
            when (problem.Message == "account_cloud_not_configured")
        {
            // The exception message itself is the error text, matching the ClicksWanted and Clicks
            // routes.
            return Results.Json(
                new InstallMilestonesResult(false, null, [], problem.Message),
                AccountProtocol.Json,
                statusCode: 503);
        }
        catch (ObjectDisposedException)
        {
            // Disposal of state during the request is reported as account_stopping with 503.
            return Results.Json(
                new InstallMilestonesResult(
                    false,
                    null,
                    [],
                    "account_stopping"),
                AccountProtocol.Json,
                statusCode: 503);
        }
        catch (Exception problem) when (problem is IOException
            or UnauthorizedAccessException
            or Microsoft.Data.Sqlite.SqliteException)
        {
            // File-access and SQLite failures share a single error code, so callers cannot tell
            // which store operation failed.
            return Results.Json(
                new InstallMilestonesResult(
                    false,
                    null,
                    [],
                    "install_milestones_unavailable"),
                AccountProtocol.Json,
                statusCode: 503);
        }
    }
}
