/*
 * Registers two POST routes that take a small JSON rule-notification triage request and pass it to
 * the process state, returning the state's result as JSON. Each request is authenticated, checked
 * for JSON content type and size, parsed with a depth limit, screened at the root, strictly
 * deserialized and validated before the state call. Authentication is rerun after validation and
 * again after triage. Known failures become a 400 with a reason string.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// HTTP adapter for operator-triaged guided rule notifications.
/// Host code must not calculate rail, life, reward, progression, or jackpot state.
/// </summary>
internal static class RuntimeRuleNotificationRoutes
{
    /// <summary>
    /// Strict options reject unknown members, enforce required constructor parameters, match names
    /// case-sensitively and cap depth at 3, the same limit as the document parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 3
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        string[] paths =
        [
            "/api/v1/organization-files/physical-control/notifications/triage",
            "/api/v1/simulation-session/notifications/triage"
        ];
        for (var index = 0; index < paths.Length; index++)
        {
            // Copying into a loop-scoped local gives each lambda its own path; capturing index
            // would leave every route with the final value of the shared loop variable.
            var path = paths[index];
            app.MapPost(path, (HttpContext context) => Run(context, state, path));
        }
    }

    private static async Task<IResult> Run(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } failure)
        {
            return failure;
        }
        // A missing ContentLength, as with chunked bodies, passes this check, so the body-size cap
        // below is what limits such requests.
        if (!context.Request.HasJsonContentType() || context.Request.ContentLength > 4096)
        {
            return Refuse("rule_notification_request_invalid");
        }
        var body = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
        if (body is { IsReadOnly: false })
        {
            // When the server feature is read-only, the cap cannot be applied and only the header
            // check above limits size.
            body.MaxRequestBodySize = 4096;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            var account = owner.Snapshot;
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 3 },
                use.Token).ConfigureAwait(false);
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
            {
                return Refuse("rule_notification_request_invalid");
            }
            var request = JsonSerializer.Deserialize<RuleNotificationTriageRequest>(
                document.RootElement, Json);
            if (!RuleNotificationProtocol.ValidRequest(request))
            {
                return Refuse("rule_notification_request_invalid");
            }
            state.Requests.RequireCurrent(use);
            // Repeated here and after triage, so a credential change during an await stops the
            // response.
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } currentFailure)
            {
                return currentFailure;
            }

            var result = await state.TriageRuleNotificationsAsync(
                owner, account, request!, path, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } storedFailure)
            {
                return storedFailure;
            }
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (Exception exception) when (
            exception is JsonException
            or BadHttpRequestException
            or ArgumentException)
        {
            return Refuse("rule_notification_request_invalid");
        }
        catch (Exception exception) when (
            exception is IOException
            or UnauthorizedAccessException
            or ObjectDisposedException)
        {
            return Refuse("rule_notification_storage_unavailable");
        }
        catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
        {
            return Refuse(exception.Message);
        }
    }

    /// <summary>
    /// Every refusal is a 400 whose result has false and two null fields plus the reason.
    /// </summary>
    private static IResult Refuse(string reason)
    {
        return Results.Json(new RuleNotificationTriageResult(
            false, null, null, reason), AccountProtocol.Json, statusCode: 400);
    }

}
