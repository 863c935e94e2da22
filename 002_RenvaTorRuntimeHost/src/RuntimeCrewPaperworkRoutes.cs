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
    /// Strict options for crew paperwork bodies: numbers must be JSON numbers, names must match
    /// case exactly, unknown members and missing required constructor parameters fail, and nesting
    /// is capped at 7 levels.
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
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 7,
                }, use.Token).ConfigureAwait(false);
            // Duplicate property names are refused before binding so the deserializer never has to
            // pick between repeated keys.
            if (!UniqueTree(document.RootElement))
            {
                return Refuse(400, "export_tree_invalid");
            }
            // Deserializes again from the raw text of the parsed root, so the request is bound
            // under the strict options above and not under the shared protocol options.
            var request = JsonSerializer.Deserialize<CrewPaperworkExportRequest>(
                document.RootElement.GetRawText(), Json);
            if (request is null || request.OrganizationId == Guid.Empty)
            {
                return Refuse(400, "paperwork_invalid");
            }
            var account = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            // Every field of the live account must match this request, including the fingerprint
            // of this request's token, before an owner is resolved; any mismatch gives the same
            // 403.
            if (account.DisposalIntent is not null
                || account.Platform != RuntimeProtocol.WindowsPlatform
                || account.Status is not (AccountStatus.SignedIn or AccountStatus.Limited)
                || account.Scope != AccountScope.HostedAccount
                || account.TokenFingerprintSha256 != AccountFingerprint.ComputeSha256(use.Token)
                || !ManifestFacts.TryLocalAccount(
                    UntrustedValueValidation.WithoutInvariantBreak(() => account.ToAccountSummary()),
                    out var principal))
            {
                return Refuse(403, "owner_live_tuple_missing");
            }
            // The export runs inside the owner's workspace authorization, and the request use is
            // rechecked afterwards so a result is not returned for a use that is no longer
            // current.
            return await state.WorkspaceState.AuthorizeAsync(principal.Owner, async () =>
            {
                var result = await state.ExportCrewPaperworkAsync(request, principal.Owner, use.Token)
                    .ConfigureAwait(false);
                state.Requests.RequireCurrent(use);
                return Results.Json(result, AccountProtocol.Json);
            }).ConfigureAwait(false);
        }
        catch (ObjectDisposedException)
        {
            return Refuse(503, "account_stopping");
        }
        catch (ArgumentOutOfRangeException)
        {
            return Refuse(400, "account_json_bounds_invalid");
        }
        catch (InvalidOperationException exception)
        {
            // Only the exact reason instance from EngineInputPolicy maps to 413; an
            // InvalidOperationException whose message merely has equal text still maps to 503.
            return Refuse(ReferenceEquals(exception.Message, EngineInputPolicy.ReferenceLimitReason)
                ? (int)HttpStatusCode.RequestEntityTooLarge
                : 503, "paperwork_invalid");
        }
        catch (JsonException)
        {
            return Refuse(400, "paperwork_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "paperwork_invalid");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or InvalidDataException or VersionConflictException)
        {
            return Refuse(503, "export_failed");
        }
    }

    /// <summary>
    /// Recursively checks every object at every depth for unique names; arrays are walked into and
    /// scalars always pass.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value)
            && value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true,
    };

    /// <summary>
    /// Every refusal keeps the result shape, with success false and the reason string, so callers
    /// parse one schema whatever the status.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new CrewPaperworkExportResult(false, null, reason),
        AccountProtocol.Json,
        statusCode: status);
}
