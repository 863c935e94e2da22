/*
 * Handles four physical-freight endpoints for organization files: read, setout, pickup and
 * begin-coupling. All four run through one guarded JSON POST pipeline. The body is capped,
 * depth-limited, checked for unique objects at every level, deserialized strictly and validated
 * against the path. Every path except read is treated as a mutation: it observes the initialized
 * account first and then calls ChangePhysicalFreightAsync with the path. Read calls
 * ObservePhysicalFreightAsync. Authentication and the request use are rechecked after parsing and
 * after the state call, and failures come back as a PhysicalFreightResult carrying a reason code.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
namespace RenvaTor.Runtime.Host;
internal static class RuntimePhysicalFreightRoutes
{
    internal static void Map(
        WebApplication app,
        RuntimeProcessState state)
    {
        // Each path is captured in its own lambda, so RunAsync knows which of the four endpoints
        // was hit.
        foreach (var path in new[]
                 {
                     "/api/v1/organization-files/physical-freight/read",
                     "/api/v1/organization-files/physical-freight/setout",
                     "/api/v1/organization-files/physical-freight/pickup",
                     "/api/v1/organization-files/physical-freight/begin-coupling"
                 })
        {
            app.MapPost(path, context => RunAsync(
                context,
                state,
                path));
        }
    }
    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(
                context,
                state) is { } denied)
        {
            return denied;
        }
        // Refused before the body is touched, so a non-JSON request never reaches the parser.
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(415, "physical_freight_request_invalid");
        }
        // A chunked request has a null ContentLength and passes this comparison. It is then held
        // to the same 32768 bytes by the body-size feature below, if that feature is writable.
        if (context.Request.ContentLength > MaxRequest)
        {
            return Refuse(413, "physical_freight_request_invalid");
        }
        var limit = context.Features
            .Get<IHttpMaxRequestBodySizeFeature>();
        if (limit is not null && !limit.IsReadOnly)
        {
            limit.MaxRequestBodySize = MaxRequest;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            // Setout, pickup and begin-coupling all count as mutations. Only the exact read path
            // takes the observe branch.
            var mutate = path !=
                "/api/v1/organization-files/physical-freight/read";
            // The account observed here is captured before the body is parsed and later handed to
            // the change as a separate argument.
            var account = mutate
                ? await state.ObserveInitializedAccountAsync()
                    .ConfigureAwait(false)
                : null;
            using var document = await JsonDocument.ParseAsync(
                    context.Request.Body,
                    new JsonDocumentOptions
                    {
                        MaxDepth = 5
                    },
                    use.Token)
                .ConfigureAwait(false);
            if (!UniqueTree(document.RootElement))
            {
                return Refuse(400, "physical_freight_request_invalid");
            }
            // With the strict options, unknown members, quoted numbers and names that differ only
            // in case all throw JsonException and are answered with 400.
            var request = JsonSerializer.Deserialize<PhysicalFreightRequest>(
                document.RootElement,
                Json);
            if (request is null ||
                !PhysicalFreightProtocol.ValidRequest(
                    request,
                    path))
            {
                return Refuse(400, "physical_freight_request_invalid");
            }
            // The use is checked again after the awaited parse and validation, before
            // authentication is rerun and state is changed or read.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(
                    context,
                    state) is { } callerDenied)
            {
                return callerDenied;
            }
            // A mutation passes the path on, so the change call can tell setout, pickup and
            // begin-coupling apart.
            var result = mutate
                ? await state.ChangePhysicalFreightAsync(
                        await state.GetAccountAsync(use.Token)
                            .ConfigureAwait(false),
                        request,
                        path,
                        account!,
                        use.Token)
                    .ConfigureAwait(false)
                : await state.ObservePhysicalFreightAsync(
                        request,
                        use.Token)
                    .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is
                { } finalDenied)
            {
                return finalDenied;
            }
            // Results over 262144 bytes are withheld. For a mutation the change has already run,
            // so the caller gets "account_outcome_uncertain" rather than a request error.
            if (JsonSerializer.SerializeToUtf8Bytes(
                    result,
                    AccountProtocol.Json)
                .Length > MaxResponse)
            {
                return Refuse(
                    503,
                    mutate
                        ? "account_outcome_uncertain"
                        : "physical_freight_unavailable");
            }
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Refuse(400, "physical_freight_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            // Reading past the body limit surfaces here, and its status code is passed through
            // unchanged.
            return Refuse(
                exception.StatusCode,
                "physical_freight_request_invalid");
        }
        catch (InvalidOperationException exception)
            when (exception.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            // This handler is reached only because the exact-message filter above rejects it, even
            // though ObjectDisposedException is an InvalidOperationException.
            return Refuse(503, "account_stopping");
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
            return Refuse(503, "account_storage_unavailable");
        }
    }
    /// <summary>
    /// Checks every object in the parsed tree with IsUniqueObject, recursing through property
    /// values and array items. Scalars are accepted.
    /// </summary>
    private static bool UniqueTree(
        JsonElement value) =>
        value.ValueKind switch
        {
            JsonValueKind.Object =>
                RenvaTor.Runtime.Core.
                    SidecarJwtSigner.IsUniqueObject(value) &&
                value.EnumerateObject().All(
                    row => UniqueTree(row.Value)),
            JsonValueKind.Array =>
                value.EnumerateArray().All(UniqueTree),
            _ => true
        };
    /// <summary>
    /// A refusal always has success false and a null payload, and is written at the given status.
    /// </summary>
    private static IResult Refuse(
        int status,
        string reason) =>
        Results.Json(
            new PhysicalFreightResult(
                false,
                null,
                reason),
            AccountProtocol.Json,
            statusCode: status);
    private const long MaxRequest = 32768;
    private const int MaxResponse = 262144;
    /// <summary>
    /// Input-only options derived from AccountProtocol.Json, with the same depth limit of 5 as the
    /// document parse.
    /// </summary>
    private static readonly JsonSerializerOptions Json =
        new(AccountProtocol.Json)
        {
            NumberHandling =
                System.Text.Json.Serialization
                    .JsonNumberHandling.Strict,
            PropertyNameCaseInsensitive = false,
            UnmappedMemberHandling =
                System.Text.Json.Serialization
                    .JsonUnmappedMemberHandling.Disallow,
            RespectRequiredConstructorParameters = true,
            MaxDepth = 5
        };
}
