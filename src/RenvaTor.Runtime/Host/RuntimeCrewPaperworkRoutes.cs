/*
 * Serves one POST endpoint that exports crew paperwork for the organization the observed account
 * is authorized for. A request passes these steps in order: the loopback and bearer check, a JSON
 * content-type check, a bounded parse, a uniqueness walk over every object, strict binding, and an
 * organization match against the account. Only then is the owner account fetched and the export
 * run, and authentication is repeated before the result is sent.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeCrewPaperworkRoutes
{
    /// <summary>
    /// Stricter copy of the shared protocol options: numbers must be real JSON numbers, property
    /// names must match case exactly, and an unknown member or a missing required constructor
    /// parameter throws JsonException, which ends as 400 paperwork_invalid.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 7,
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/crew-paperwork/export", (HttpContext context) => RunAsync(context, state));
    }

    private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var refusal = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (refusal is not null)
        {
            return refusal;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "account_json_required");
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            // Parsing into a document first lets the depth limit and the uniqueness walk run
            // before binding; nesting past 7 levels, comments or trailing commas throw
            // JsonException and also end as 400.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 7,
                }, use.Token).ConfigureAwait(false);
            if (!UniqueTree(document.RootElement))
            {
                return Refuse(400, "export_tree_invalid");
            }
            // Binds from the raw text of the already checked root, so the request body stream is
            // read only once.
            var request = JsonSerializer.Deserialize<CrewPaperworkExportRequest>(
                document.RootElement.GetRawText(), Json);
            if (request is null || request.OrganizationId == Guid.Empty)
            {
                return Refuse(400, "paperwork_invalid");
            }
            var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            // The live account must operate locally for the request's organization before an
            // owner is resolved; any mismatch gives the same 403.
            if (account is null || !UserAccountOperating.OperatesLocally(account)
                || account.AuthorizedOrganizationId != request.OrganizationId)
            {
                return Refuse(403, "owner_live_tuple_missing");
            }
            // The request use is rechecked after the export so a result is not returned for a
            // use that is no longer current.
            state.Requests.RequireCurrent(use);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            var result = await state.ExportCrewPaperworkAsync(owner, request, account, use.Token)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            // A caller whose access lapsed while the export ran gets the refusal instead of the
            // result.
            return RuntimeEngineStateRoutes.Authenticate(context, state)
                ?? Results.Json(result, AccountProtocol.Json);
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (ArgumentOutOfRangeException)
        {
            return Refuse(400, "account_json_bounds_invalid");
        }
        catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (JsonException)
        {
            return Refuse(400, "paperwork_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            // Keeps the status code carried by the exception instead of forcing 400.
            return Refuse(exception.StatusCode, "paperwork_invalid");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException)
        {
            return Refuse(503, "export_failed");
        }
    }

    /// <summary>
    /// True when every object at any depth passes SidecarJwtSigner.IsUniqueObject; arrays are
    /// walked element by element and scalars always pass, so for {"a":[{"b":1}]} the outer object,
    /// the array and the inner object are all visited.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value)
            && value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true,
    };

    /// <summary>
    /// Every refusal has the same body shape, a false flag, a null second value and the reason,
    /// whatever the status.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new CrewPaperworkExportResult(false, null, reason),
        AccountProtocol.Json,
        statusCode: status);
}
