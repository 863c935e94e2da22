/*
 * Serves the organization-files endpoints: one GET that reports the account snapshot, and POST
 * routes that select an organization or a layout, import a file, and open or close a package. Each
 * POST handler authenticates, requires a JSON content type and parses the body into a strictly
 * shaped object. It then hands a closure to RunAsync, which authenticates again, resolves the
 * account owner, runs the operation and wraps its outcome with the current organization-files
 * snapshot. Every Refuse call produces the same OrganizationFilesResult shape, with the reason
 * repeated as the error message.
 */
namespace RenvaTor.Runtime.Host;

using System.Text.Json;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;

internal static class RuntimeOrganizationFilesRoutes
{
    /// <summary>
    /// Registers six routes against one shared RuntimeProcessState; the two select routes share
    /// SelectAsync and differ only in the flag passed to it.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // The GET route has no body to validate and goes straight to RunAsync. Its operation only
        // reads the snapshot: it reports success when the snapshot operates locally, and otherwise
        // reports failure with auth_required.
        app.MapGet("/api/v1/organization-files", context => RunAsync(
            context,
            state,
            (owner, _) =>
            {
                // The snapshot is read once, so the success flag, the returned account and the
                // choice of error all come from the same value.
                var snapshot = owner.Snapshot;
                return Task.FromResult(new RenvaTor.Runtime.Contracts.UserAccountResult(
                    RenvaTor.Runtime.Contracts.UserAccountOperating.OperatesLocally(snapshot),
                    snapshot,
                    RenvaTor.Runtime.Contracts.UserAccountOperating.OperatesLocally(snapshot)
                        ? null
                        : "auth_required"));
            }));
        app.MapPost(
            "/api/v1/organization-files/select-organization",
            context => SelectAsync(context, state, true));
        app.MapPost(
            "/api/v1/organization-files/select-layout",
            context => SelectAsync(context, state, false));
        app.MapPost(
            "/api/v1/organization-files/import",
            context => ImportAsync(context, state));
        app.MapPost(
            "/api/v1/organization-files/open-package",
            context => OpenPackageAsync(context, state));
        app.MapPost(
            "/api/v1/organization-files/close-package",
            context => ClosePackageAsync(context, state));
    }

    private static async Task<IResult> OpenPackageAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        // Authentication runs before the body is read, so an unauthenticated caller never has its
        // body parsed; RunAsync repeats the check later.
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }

        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "account_json_required");
        }

        const long maximumBodyBytes = 64 * 1024;
        // ContentLength is nullable, and a missing header makes this comparison false, so a body
        // sent without Content-Length is not stopped here.
        if (context.Request.ContentLength > maximumBodyBytes)
        {
            return Refuse(413, "organization_files_request_invalid");
        }

        try
        {
            // MaxDepth 2 allows the root object plus one nested level; deeper input throws
            // JsonException, which becomes a 400 below. The token comes from the request use, so
            // cancelling it cancels the read.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new() { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var root = document.RootElement;
            // The body must be exactly one property, sourcePath, holding a string that
            // IsOrganizationImportPath accepts. A JSON null fails the ValueKind test, and any
            // extra property fails the count.
            if (!RenvaTor.Runtime.Core.SidecarJwtSigner.IsUniqueObject(root)
                || root.EnumerateObject().Count() != 1
                || !root.TryGetProperty("sourcePath", out var sourcePath)
                || sourcePath.ValueKind != JsonValueKind.String
                || (sourcePath.GetString() is not { } path
                    || !RuntimeProcessState.IsOrganizationImportPath(path)))
            {
                return Refuse(400, "organization_files_request_invalid");
            }

            // The validated path is captured by the closure, so the open runs only after RunAsync
            // has resolved the owner and authenticated again.
            return await RunAsync(
                context,
                state,
                (owner, token) => state.OpenPackageAsync(owner, path, token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "organization_files_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            // Failures while reading the body keep the framework's own status code, for example
            // 413 when the server's body-size limit is exceeded, but carry this route's reason.
            return Refuse(error.StatusCode, "organization_files_request_invalid");
        }
    }

    private static async Task<IResult> ClosePackageAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }

        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "account_json_required");
        }

        try
        {
            // MaxDepth 1 rejects any nesting, and the Any() test below rejects every property, so
            // the only body accepted is an empty object.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new() { MaxDepth = 1 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            if (!RenvaTor.Runtime.Core.SidecarJwtSigner.IsUniqueObject(document.RootElement)
                || document.RootElement.EnumerateObject().Any())
            {
                return Refuse(400, "organization_files_request_invalid");
            }

            return await RunAsync(
                context,
                state,
                (owner, token) => state.ClosePackageAsync(owner, token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "organization_files_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return Refuse(error.StatusCode, "organization_files_request_invalid");
        }
    }

    private static async Task<IResult> ImportAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "account_json_required");
        }
        if (context.Request.ContentLength > 64 * 1024)
        {
            return Refuse(413, "organization_files_request_invalid");
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new() { MaxDepth = 2 },
                use.Token).ConfigureAwait(false);
            // Exactly three properties are required: organizationId as a non-empty GUID string,
            // sourcePath as a string that IsOrganizationImportPath accepts, and
            // expectedCatalogRevision as a JSON number that fits a long in the range 0 to
            // long.MaxValue - 1. For example, 1.5 fails TryGetInt64, -1 fails the range check, and
            // long.MaxValue itself is refused. The tests short-circuit from left to right, so each
            // out variable is used only after every earlier test has passed.
            if (!RenvaTor.Runtime.Core.SidecarJwtSigner.IsUniqueObject(document.RootElement)
                || document.RootElement.EnumerateObject().Count() != 3
                || !ReadId(document.RootElement, "organizationId", out var organization)
                || !document.RootElement.TryGetProperty("sourcePath", out var sourcePath)
                || sourcePath.ValueKind != JsonValueKind.String
                || sourcePath.GetString() is not { } path
                || !RuntimeProcessState.IsOrganizationImportPath(path)
                || !document.RootElement.TryGetProperty("expectedCatalogRevision", out var revisionValue)
                || revisionValue.ValueKind != JsonValueKind.Number
                || !revisionValue.TryGetInt64(out var revision)
                || revision is < 0 or long.MaxValue)
            {
                return Refuse(400, "organization_files_request_invalid");
            }

            return await RunAsync(
                context,
                state,
                (owner, token) => state.ImportOrganizationFileAsync(
                    owner,
                    organization,
                    path,
                    revision,
                    token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "organization_files_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return Refuse(error.StatusCode, "organization_files_request_invalid");
        }
    }

    /// <summary>
    /// Serves both select routes. With selectOrganization true the body holds only organizationId;
    /// otherwise it holds mountId and layoutId. This handler applies no Content-Length cap of its
    /// own.
    /// </summary>
    private static async Task<IResult> SelectAsync(
        HttpContext context,
        RuntimeProcessState state,
        bool selectOrganization)
    {
        context.Response.Headers.CacheControl = "no-store";
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "account_json_required");
        }

        try
        {
            var use = state.Requests.RequireUse(context);
            using var requestDocument = await JsonDocument.ParseAsync(
                context.Request.Body,
                new() { MaxDepth = 2 },
                use.Token).ConfigureAwait(false);
            var body = requestDocument.RootElement;
            // && binds tighter than ||, so the layoutId test runs only for the layout route. For
            // organization selection, a second property already fails the count of 1.
            if (!RenvaTor.Runtime.Core.SidecarJwtSigner.IsUniqueObject(body)
                || body.EnumerateObject().Count() !=
                    (selectOrganization ? 1 : 2)
                || !ReadId(body, selectOrganization ? "organizationId" : "mountId", out var first)
                || !selectOrganization
                    && !ReadId(body, "layoutId", out _))
            {
                return Refuse(400, "organization_files_request_invalid");
            }

            // layoutId was validated above but its value was discarded, so it is read again here,
            // and GetGuid cannot fail at this point. Organization selection uses Guid.Empty, which
            // its branch never passes on.
            var layoutId = selectOrganization
                ? Guid.Empty
                : body.GetProperty("layoutId").GetGuid();

            return await RunAsync(
                context,
                state,
                (owner, token) => selectOrganization
                    ? state.SelectOrganizationFilesAsync(owner, first, token)
                    : state.SelectOrganizationLayoutAsync(
                        owner,
                        first,
                        layoutId,
                        token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "organization_files_request_invalid");
        }
        catch (BadHttpRequestException error)
        {
            return Refuse(error.StatusCode, "organization_files_request_invalid");
        }
    }

    /// <summary>
    /// This is the shared tail for every route in this file. The session is checked three times:
    /// before resolving the owner, after resolving it, and after the operation. RequireCurrent is
    /// called after each await, so work continues only while it accepts the use.
    /// </summary>
    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        Func<
            RenvaTor.Runtime.Core.OperatorAccountOwner,
            CancellationToken,
            Task<RenvaTor.Runtime.Contracts.UserAccountResult>> operation)
    {
        context.Response.Headers.CacheControl = "no-store";
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }

        try
        {
            var use = state.Requests.RequireUse(context);
            // The owner is resolved with the request's token. Authentication is repeated after
            // this await, so a session that ended while waiting gets its refusal instead of
            // running the operation.
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var finalSessionRefusal = RuntimeEngineStateRoutes.Authenticate(
                context,
                state);
            if (finalSessionRefusal is not null)
            {
                return finalSessionRefusal;
            }
            var result = await operation(owner, use.Token).ConfigureAwait(false);
            // The result is passed to ObserveAccountAsync before the second RequireCurrent call
            // and session check, so this observation happens even when the response turns out to
            // be a refusal.
            await state.ObserveAccountAsync(result).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var routeSessionRefusal = RuntimeEngineStateRoutes.Authenticate(
                context,
                state);
            if (routeSessionRefusal is not null)
            {
                return routeSessionRefusal;
            }
            // The owner snapshot is read both before and after ObserveOrganizationFiles. If it
            // changed in between, or differs from the account the operation returned, the files
            // snapshot cannot be tied to one account. In that case an empty files snapshot with
            // auth_account_changed is returned, still with status 200.
            var ownerSnapshot = owner.Snapshot;
            var filesSnapshot = state.ObserveOrganizationFiles(ownerSnapshot);
            var currentAccount = owner.Snapshot;
            if (currentAccount != ownerSnapshot
                || ownerSnapshot != result.Account)
            {
                return Results.Json(
                    new RenvaTor.Runtime.Contracts.OrganizationFilesResult(
                        false,
                        currentAccount,
                        RenvaTor.Runtime.Contracts.OrganizationFilesSnapshot.Empty,
                        "auth_account_changed"),
                    RenvaTor.Runtime.Contracts.AccountProtocol.Json);
            }
            return Results.Json(
                new RenvaTor.Runtime.Contracts.OrganizationFilesResult(
                    result.Success,
                    ownerSnapshot,
                    filesSnapshot,
                    result.ErrorMessage),
                RenvaTor.Runtime.Contracts.AccountProtocol.Json);
        }
        catch (InvalidOperationException error)
            when (error.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException)
        {
            return Refuse(503, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Accepts only a JSON string that parses as a GUID other than Guid.Empty. On every false
    /// return, id is Guid.Empty.
    /// </summary>
    private static bool ReadId(JsonElement body, string name, out Guid id)
    {
        id = Guid.Empty;
        return body.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.TryGetGuid(out id)
            && id != Guid.Empty;
    }

    /// <summary>
    /// Builds a failed result whose account snapshot carries status Unavailable and the reason,
    /// plus an empty files snapshot, the reason again as the error, and the given HTTP status.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new RenvaTor.Runtime.Contracts.OrganizationFilesResult(
            false,
            new(
                RenvaTor.Runtime.Contracts.UserAccountStatus.Unavailable,
                null,
                null,
                null,
                reason,
                false),
            RenvaTor.Runtime.Contracts.OrganizationFilesSnapshot.Empty,
            reason),
        RenvaTor.Runtime.Contracts.AccountProtocol.Json,
        statusCode: status);
}
