/*
 * Serves the read and command POST endpoints for physical-inspection data, with the same
 * gatekeeping as the other organization-file routes. One handler checks headers and size, then
 * parses the body and checks every object in it through UniqueTree. It binds the body strictly to
 * a PhysicalInspectionRequest and validates it against the route before calling the state. Read
 * requests go to ObservePhysicalInspectionAsync with only the request. Commands fetch the account
 * and pass it, together with an account observed earlier, to ChangePhysicalInspectionAsync.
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

internal static class RuntimePhysicalInspectionRoutes
{
    /// <summary>
    /// Each lambda captures its own path, which RunAsync compares with the read route to decide
    /// whether to mutate.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        foreach (var path in new[]
        {
            "/api/v1/organization-files/physical-inspection/read",
            "/api/v1/organization-files/physical-inspection/command"
        })
            app.MapPost(path, (HttpContext context) => RunAsync(context, state, path));
    }
    private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied) return denied;
        if (!context.Request.HasJsonContentType()) return Refuse(415, "physical_inspection_request_invalid");
        // A body declared larger than 65,536 bytes is refused with 413. Undeclared lengths fall
        // through to the writable request-size feature, which caps reading at the same 65,536
        // bytes.
        if (context.Request.ContentLength > 65_536) return Refuse(413, "physical_inspection_request_invalid");
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size)
            size.MaxRequestBodySize = 65_536;
        // The catch list maps JSON errors to 400, read overruns to their own status, and disposal
        // to account_stopping. IO or access errors become account_storage_unavailable, and
        // exceptions not listed propagate.
        try
        {
            var use = state.Requests.RequireUse(context);
            var mutate = path != "/api/v1/organization-files/physical-inspection/read";
            // Only commands observe the initialized account, before the body is read. On the read
            // path the null! placeholder is never passed on.
            var capturedAccount = mutate ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false) : null!;
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            if (!UniqueTree(document.RootElement))
                return Refuse(400, "physical_inspection_request_invalid");
            var request = JsonSerializer.Deserialize<PhysicalInspectionRequest>(
                document.RootElement,
                Json);
            if (request == null || !PhysicalInspectionProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_inspection_request_invalid");
            // Authentication runs again here and after the state call, so a caller who loses
            // access while the awaits run gets the denial instead of a result.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } bound) return bound;
            var result = mutate
                ? await state.ChangePhysicalInspectionAsync(await state.GetAccountAsync(use.Token).ConfigureAwait(false), request,
                    capturedAccount,
                    use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalInspectionAsync(request, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authority)
                return authority;
            // The limit here is 4,456,448 bytes (4,352 KiB). A command already executed cannot
            // report plain failure, so an oversized reply says account_outcome_uncertain.
            if (JsonSerializer.SerializeToUtf8Bytes(
                result,
                AccountProtocol.Json).Length > 4_456_448)
                return Refuse(503, mutate
                    ? "account_outcome_uncertain"
                    : "physical_inspection_unavailable");
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        { return Refuse(400, "physical_inspection_request_invalid"); }
        catch (BadHttpRequestException overflow)
        { return Refuse(overflow.StatusCode, "physical_inspection_request_invalid"); }
        catch (InvalidOperationException notConfigured)
            when (notConfigured.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException)
        { return Refuse(503, "account_stopping"); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }
    /// <summary>
    /// Binding settings are tightened over AccountProtocol.Json: strict numbers, case-sensitive
    /// names, and no unmapped members. Required constructor parameters are enforced, and the depth
    /// limit of 8 matches the parse step.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) { NumberHandling = JsonNumberHandling.Strict, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, MaxDepth = 8 };
    /// <summary>
    /// Recurses through objects and arrays, requiring each object to pass IsUniqueObject. Any
    /// scalar, including null, returns true.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value) && value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true
    };
    /// <summary>
    /// Refusals share the result type of a success, with false, a null payload and a reason, at the
    /// given status.
    /// </summary>
    private static IResult Refuse(int status, string reason)
        => Results.Json(new PhysicalInspectionResult(false, null, reason), AccountProtocol.Json, statusCode: status);
}
