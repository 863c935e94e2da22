/*
 * Serves the package roster list as a GET that takes no input, so any query string or declared
 * body is refused with 400. After authenticating, it captures the initialized account and resolves
 * the owner, then checks the session again. Both accounts are passed to ReadPackageRosterAsync,
 * and RequireCurrent and the session are checked once more before answering. A failed roster
 * result is still returned as its own body, but with status 503.
 */
namespace RenvaTor.Runtime.Host;

using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Contracts;

internal static class RuntimePackageRosterRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/operate/package/roster/list", context => ListAsync(
            context,
            state));
    }

    private static async Task<IResult> ListAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var sessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (sessionRefusal is not null)
        {
            return sessionRefusal;
        }
        // A body sent without Content-Length has a null ContentLength, so it is not caught by this
        // comparison.
        if (context.Request.QueryString.HasValue
            || context.Request.ContentLength > 0)
        {
            return Refuse(400, "package_roster_request_invalid");
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            var requestAccount = await state.ObserveInitializedAccountAsync()
                .ConfigureAwait(false);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var finalSessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (finalSessionRefusal is not null)
            {
                return finalSessionRefusal;
            }
            var result = await state.ReadPackageRosterAsync(
                owner,
                requestAccount,
                use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            var routeSessionRefusal = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (routeSessionRefusal is not null)
            {
                return routeSessionRefusal;
            }
            // A successful result is sent with 200. An unsuccessful one keeps its body but is sent
            // with 503, the same status used for the stopping and storage refusals below.
            return result.Success
                ? Results.Json(
                    result,
                    AccountProtocol.Json)
                : Results.Json(
                    result,
                    AccountProtocol.Json,
                    statusCode: 503);
        }
        catch (BadHttpRequestException error)
        {
            return Refuse(error.StatusCode, "package_roster_request_invalid");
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
    /// Refusals carry no roster, only the failure flag and the reason.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new PackageRosterResult(false, null, reason),
        AccountProtocol.Json,
        statusCode: status);
}
