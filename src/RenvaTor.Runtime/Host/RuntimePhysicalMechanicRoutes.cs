/*
 * Maps the physical-mechanic read and command POST routes onto one handler that turns a small JSON
 * body into a state call. The handler rejects requests that fail authentication, lack a JSON
 * content type or declare more than 65,536 bytes. It then parses the body to depth 8, checks each
 * object through UniqueTree and binds it strictly before PhysicalMechanicProtocol validates it for
 * the route. Reads call ObservePhysicalMechanicAsync. Commands call ChangePhysicalMechanicAsync
 * with the freshly fetched account and the one observed before parsing.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Routing;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhysicalMechanicRoutes
{
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // Both routes share RunAsync. The captured path is what later separates a read from a
        // command.
        foreach (var path in new[]
        {
            "/api/v1/organization-files/physical-mechanic/read",
            "/api/v1/organization-files/physical-mechanic/command"
        })
            app.MapPost(path, (HttpContext context) => RunAsync(context, state, path));
    }
    private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied) return denied;
        if (!context.Request.HasJsonContentType()) return Refuse(415, "physical_mechanic_request_invalid");
        // Requests whose Content-Length is over 65,536 bytes get 413. When no length is sent, the
        // body-size feature set below limits the read to the same 65,536 bytes, provided the
        // feature is still writable.
        if (context.Request.ContentLength > 65_536) return Refuse(413, "physical_mechanic_request_invalid");
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size)
            size.MaxRequestBodySize = 65_536;
        // Inside this block, known failures turn into refusals: 400 for bad JSON, the exception's
        // own status for read overruns, and 503 reasons for cloud configuration, disposal and
        // storage errors. Other exceptions propagate.
        try
        {
            var use = state.Requests.RequireUse(context);
            var mutate = path != "/api/v1/organization-files/physical-mechanic/read";
            // The account is observed before reading only on the command path. A read leaves null!
            // here and never uses it.
            var capturedAccount = mutate ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false) : null!;
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            if (!UniqueTree(document.RootElement))
                return Refuse(400, "physical_mechanic_request_invalid");
            var request = JsonSerializer.Deserialize<PhysicalMechanicRequest>(
                document.RootElement,
                Json);
            if (request == null || !PhysicalMechanicProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_mechanic_request_invalid");
            // After the body is read, the use must still be current and the caller still
            // authenticated before the mechanic state is read or changed.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } bound) return bound;
            var result = mutate
                ? await state.ChangePhysicalMechanicAsync(await state.GetAccountAsync(use.Token).ConfigureAwait(false), request,
                    capturedAccount,
                    use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalMechanicAsync(request, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authority)
                return authority;
            // An oversized result is refused only after measuring it against 4,456,448 bytes. A
            // command has then already run, hence account_outcome_uncertain, while a read reports
            // physical_mechanic_unavailable.
            if (JsonSerializer.SerializeToUtf8Bytes(
                result,
                AccountProtocol.Json).Length > 4_456_448)
                return Refuse(503, mutate
                    ? "account_outcome_uncertain"
                    : "physical_mechanic_unavailable");
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        { return Refuse(400, "physical_mechanic_request_invalid"); }
        catch (BadHttpRequestException overflow)
        { return Refuse(overflow.StatusCode, "physical_mechanic_request_invalid"); }
        catch (InvalidOperationException notConfigured)
            when (notConfigured.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException)
        { return Refuse(503, "account_stopping"); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }
    /// <summary>
    /// Strict binding rejects quoted numbers, differently cased names, unknown members and missing
    /// required constructor parameters by throwing JsonException.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) { NumberHandling = JsonNumberHandling.Strict, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, MaxDepth = 8 };
    /// <summary>
    /// Every object in the tree, at any depth, must pass IsUniqueObject. Array elements are walked
    /// one by one, and scalars always pass.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value) && value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true
    };
    /// <summary>
    /// Each refusal is a PhysicalMechanicResult with false, a null payload and the reason, sent
    /// with the given status.
    /// </summary>
    private static IResult Refuse(int status, string reason)
        => Results.Json(new PhysicalMechanicResult(false, null, reason), AccountProtocol.Json, statusCode: status);
}
