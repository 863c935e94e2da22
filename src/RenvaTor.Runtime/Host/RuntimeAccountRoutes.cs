/*
 * Maps the account routes onto the backend app and runs each one through a shared pipeline:
 * authenticate, admit the request, read an optional small JSON object body, fetch the account
 * owner, run one owner operation, hand the result to the process state, then recheck the request
 * and the bearer before answering. Every failure the pipeline recognizes becomes the same result
 * shape, with an Unavailable snapshot and a reason code, so the head can always parse the reply.
 * The organizations route follows the same steps without a body or the observation call.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// The operator account as the head's account transport reads it: GET /api/v1/account answers the
/// snapshot; restore, login, sign-out and the prior-session acknowledgement are POSTs that run one
/// transition on the backend's account owner. Every answer is the closed object
/// {success, account, errorMessage} (UserAccountResult in AccountProtocol.Json).
/// </summary>
internal static class RuntimeAccountRoutes
{
    /// <summary>
    /// 16 KiB body cap, enforced twice: against a declared Content-Length before reading, and
    /// through the server's body-size feature for bodies read without one.
    /// </summary>
    private const long MaximumBodyBytes = 16_384;

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // The snapshot GET runs no transition and, being a GET, never reads a body.
        app.MapGet(AccountProtocol.SnapshotPath, (HttpContext context) => RunAsync(context, state,
            static (owner, _, _) => Task.FromResult(new UserAccountResult(true, owner.Snapshot, null)), false));
        // Each account change first closes the hardware and the simulation; a restore resumes the package opened last,
        // and a sign-in forgets it.
        app.MapPost(AccountProtocol.RestorePath, (HttpContext context) => RunAsync(context, state,
            (owner, _, token) => owner.RestoreAsync(token, state.CloseSimulationForAccountChangeAsync, state.ResumePackageDoorAsync), false));
        // Login is the only route that requires a body, so an empty body ends in a JsonException
        // and a 400, and a non-JSON content type ends in a 415.
        app.MapPost(AccountProtocol.LoginPath, (HttpContext context) => RunAsync(context, state,
            (owner, body, token) =>
            {
                // A property of the wrong JSON type throws JsonException here, which RunAsync
                // turns into 400.
                var login = body?.Deserialize<AccountLoginRequest>(AccountProtocol.Json);
                // Email must be non-blank and is trimmed, and the password only has to be
                // non-empty and is passed unchanged. A blank device name falls back to this
                // machine's name.
                return login is null || string.IsNullOrWhiteSpace(login.Email) || string.IsNullOrEmpty(login.Password)
                    ? Task.FromResult(new UserAccountResult(false, owner.Snapshot, "account_payload_invalid"))
                    : owner.LoginAsync(login.Email.Trim(), login.Password,
                        string.IsNullOrWhiteSpace(login.DeviceName) ? Environment.MachineName : login.DeviceName.Trim(),
                        token, state.CloseSimulationForAccountChangeAsync, state.ForgetPackageDoorAfterSignInAsync);
            }, true));
        // Sign-out closes the simulation but passes no package callback, so the last package is
        // neither resumed nor forgotten.
        app.MapPost(AccountProtocol.SignOutPath, (HttpContext context) => RunAsync(context, state,
            (owner, _, token) => owner.SignOutAsync(token, state.CloseSimulationForAccountChangeAsync), false));
        // The acknowledgement closes nothing before it runs.
        app.MapPost(AccountProtocol.AcknowledgePriorSessionPath, (HttpContext context) => RunAsync(context, state,
            static (owner, _, token) => owner.AcknowledgePriorSessionRevocationAsync(token), false));
        app.MapGet(AccountProtocol.OrganizationsPath, (HttpContext context) => OrganizationsAsync(context, state));
    }

    /// <summary>
    /// The organizations the signed-in operator may work in, as {success, account, organizations,
    /// errorMessage}; a refusal keeps the shape with an empty list.
    /// </summary>
    private static async Task<IResult> OrganizationsAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        try
        {
            // The use's token cancels the owner calls, and RequireCurrent throws if the request
            // has gone stale during the awaits. That throw is not caught here.
            var use = state.Requests.RequireUse(context);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            var result = await owner.GetOrganizationsAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            // Authenticating again after the awaits means a bearer that stopped being valid
            // meanwhile gets the denial instead of the result.
            return RuntimeEngineStateRoutes.Authenticate(context, state)
                ?? Results.Json(result, AccountProtocol.Json);
        }
        catch (InvalidOperationException error) when (error.Message == "account_cloud_not_configured")
        {
            // This case is matched only by the exact exception message text.
            return RefuseOrganizations(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return RefuseOrganizations(503, "account_stopping");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return RefuseOrganizations(503, "account_storage_unavailable");
        }
    }

    private static IResult RefuseOrganizations(int status, string reason) => Results.Json(
        new UserOrganizationsResult(false, new UserAccountSnapshot(UserAccountStatus.Unavailable, Reason: reason),
            [], reason),
        AccountProtocol.Json,
        statusCode: status);

    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        Func<OperatorAccountOwner, JsonElement?, CancellationToken, Task<UserAccountResult>> action,
        bool bodyRequired)
    {
        context.Response.Headers.CacheControl = "no-store";
        var denied = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (denied is not null) return denied;
        try
        {
            var use = state.Requests.RequireUse(context);
            JsonElement? body = null;
            if (HttpMethods.IsPost(context.Request.Method))
            {
                // A null ContentLength (a chunked body) compares false here and is left to the
                // feature limit below.
                if (context.Request.ContentLength > MaximumBodyBytes) return Refuse(413, "account_payload_invalid");
                var limits = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
                // The feature turns read-only once the body has started being read, and the limit
                // is then left as it is.
                if (limits is { IsReadOnly: false }) limits.MaxRequestBodySize = MaximumBodyBytes;
                // An optional body is parsed only when its length is declared and positive. A
                // chunked body on such a route is ignored.
                if (bodyRequired || context.Request.ContentLength is > 0)
                {
                    if (!context.Request.HasJsonContentType()) return Refuse(415, "account_payload_invalid");
                    // Nesting deeper than 4 levels throws JsonException, which is answered with
                    // 400.
                    using var document = await JsonDocument.ParseAsync(context.Request.Body,
                        new JsonDocumentOptions { MaxDepth = 4 }, use.Token).ConfigureAwait(false);
                    // A root element that fails SidecarJwtSigner.IsUniqueObject is refused before
                    // any account work.
                    if (!SidecarJwtSigner.IsUniqueObject(document.RootElement)) return Refuse(400, "account_payload_invalid");
                    // Clone keeps the element usable after the using declaration disposes the
                    // document at the end of this block.
                    body = document.RootElement.Clone();
                }
            }
            // Checking currency before fetching the owner means a stale request changes nothing.
            state.Requests.RequireCurrent(use);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            var result = await action(owner, body, use.Token).ConfigureAwait(false);
            // Every result the action returns, failures included, is reported to the process state
            // before the answer.
            await state.ObserveAccountAsync(result).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            return RuntimeEngineStateRoutes.Authenticate(context, state)
                ?? Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Refuse(400, "account_payload_invalid");
        }
        catch (BadHttpRequestException error)
        {
            // The status comes from the exception itself, for example 413 when the body-size
            // feature limit trips during parsing.
            return Refuse(error.StatusCode, "account_payload_invalid");
        }
        catch (InvalidOperationException error) when (error.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return Refuse(503, "account_storage_unavailable");
        }
    }

    private static IResult Refuse(int status, string reason) => Results.Json(
        new UserAccountResult(false, new UserAccountSnapshot(UserAccountStatus.Unavailable, Reason: reason), reason),
        AccountProtocol.Json,
        statusCode: status);
}
