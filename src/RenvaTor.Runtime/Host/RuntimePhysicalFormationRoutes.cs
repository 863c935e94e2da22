/*
 * Handles the read and save endpoints for an organization's physical formation as JSON POST
 * handlers that share one pipeline. A request is authenticated and size-capped. Its body is then
 * parsed with a depth limit, checked object by object, deserialized strictly and validated against
 * its path before any state is touched. Save calls ChangePhysicalFormationAsync and read calls
 * ObservePhysicalFormationAsync. The request use and authentication are checked again after
 * parsing and after that call. A rejected check or a caught exception becomes a
 * PhysicalFormationResult with false, no payload and a reason code.
 */
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
namespace RenvaTor.Runtime.Host;
internal static class RuntimePhysicalFormationRoutes
{
    internal static void Map(
        WebApplication app,
        RuntimeProcessState state)
    {
        // Both paths share RunAsync. The captured path later chooses between save and read and is
        // passed to request validation.
        foreach (var path in new[]
                 {
                     "/api/v1/organization-files/physical-formation/read",
                     "/api/v1/organization-files/physical-formation/save"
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
        // This is set before any check, so refusals carry no-store as well.
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(
                context,
                state) is { } denied)
        {
            return denied;
        }
        if (!context.Request.HasJsonContentType())
        {
            return Refuse(
                415,
                "physical_formation_request_invalid");
        }
        // ContentLength is null for a chunked body, and null > 32768 is false. Such a request
        // passes here and is capped only by the body-size feature below.
        if (context.Request.ContentLength > MaxRequest)
        {
            return Refuse(
                413,
                "physical_formation_request_invalid");
        }
        var limit = context.Features
            .Get<IHttpMaxRequestBodySizeFeature>();
        // When the server exposes a writable limit, capping it at the same 32768 bytes makes
        // reading past it throw BadHttpRequestException. That exception is caught below and keeps
        // its own status.
        if (limit is not null && !limit.IsReadOnly)
        {
            limit.MaxRequestBodySize = MaxRequest;
        }
        try
        {
            // The use returned here supplies the token for parsing and for the state calls.
            // RequireCurrent checks it again after each awaited stage.
            var use = state.Requests.RequireUse(context);
            var save = path ==
                "/api/v1/organization-files/physical-formation/save";
            // For save, the initialized account is observed before the body is read. It is passed
            // to the change together with a second account fetched just before it. For read it
            // stays null.
            var account = save
                ? await state.ObserveInitializedAccountAsync()
                    .ConfigureAwait(false)
                : null;
            // Nesting deeper than 5 makes ParseAsync throw JsonException, which is answered with
            // 400.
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
                return Refuse(
                    400,
                    "physical_formation_request_invalid");
            }
            // With the strict options, quoted numbers, wrongly cased names and unknown properties
            // all throw JsonException. A body that is the literal null yields null and is refused
            // below.
            var request = JsonSerializer.Deserialize<
                PhysicalFormationRequest
            >(document.RootElement, Json);
            if (request is null ||
                !PhysicalFormationProtocol.ValidRequest(
                    request,
                    path))
            {
                return Refuse(
                    400,
                    "physical_formation_request_invalid");
            }
            state.Requests.RequireCurrent(use);
            // Authentication runs again after the awaited parse, so a denial that arises in the
            // meantime is returned instead of acting on the request.
            if (RuntimeEngineStateRoutes.Authenticate(
                    context,
                    state) is { } callerDenied)
            {
                return callerDenied;
            }
            var result = save
                ? await state.ChangePhysicalFormationAsync(
                        await state.GetAccountAsync(use.Token)
                            .ConfigureAwait(false),
                        request,
                        account!,
                        use.Token)
                    .ConfigureAwait(false)
                : await state.ObservePhysicalFormationAsync(
                        request,
                        use.Token)
                    .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(
                    context,
                    state) is { } finalDenied)
            {
                return finalDenied;
            }
            // The result is serialized here only to measure its size. Above 262144 bytes it is not
            // sent. For save the change has already returned by this point, so the refusal reports
            // an uncertain outcome.
            if (JsonSerializer.SerializeToUtf8Bytes(
                    result,
                    AccountProtocol.Json)
                .Length > MaxResponse)
            {
                return Refuse(
                    503,
                    save
                        ? "account_outcome_uncertain"
                        : "physical_formation_unavailable");
            }
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        {
            return Refuse(
                400,
                "physical_formation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(
                exception.StatusCode,
                "physical_formation_request_invalid");
        }
        catch (InvalidOperationException exception)
            when (exception.Message ==
                "account_cloud_not_configured")
        {
            return Refuse(
                503,
                "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            // ObjectDisposedException is itself an InvalidOperationException. It reaches this
            // handler because the message filter above fails.
            return Refuse(
                503,
                "account_stopping");
        }
        catch (Exception exception)
            when (exception is IOException or
                UnauthorizedAccessException)
        {
            // Exceptions of other types are not caught here and leave this handler.
            return Refuse(
                503,
                "account_storage_unavailable");
        }
    }
    /// <summary>
    /// Recurses through the whole tree. Every object, including those inside arrays, must pass
    /// IsUniqueObject, and so must all of its values. Scalars and null pass as they are.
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
    private static IResult Refuse(
        int status,
        string reason) =>
        Results.Json(
            new PhysicalFormationResult(
                false,
                null,
                reason),
            AccountProtocol.Json,
            statusCode: status);
    /// <summary>
    /// 32768 bytes is 32 KiB, used for both the declared-length check and the server body limit.
    /// </summary>
    private const long MaxRequest = 32768;
    /// <summary>
    /// 262144 bytes is 256 KiB, compared with the UTF-8 length of the serialized result.
    /// </summary>
    private const int MaxResponse = 262144;
    /// <summary>
    /// This is a copy of AccountProtocol.Json tightened for input only. Responses are still written
    /// with AccountProtocol.Json itself.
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
