/*
 * Serves two authenticated POST endpoints that read or change physical-industry data through
 * RuntimeProcessState, using one handler that branches only on the mapped path. A request passes
 * header, size and authentication checks. It is then parsed, walked by UniqueTree, strictly bound
 * and validated by PhysicalIndustryProtocol, and handed to the state's observe or change method.
 * Authentication and the request use are checked again after each long await, and every failure is
 * answered with a PhysicalIndustryResult from Refuse.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhysicalIndustryRoutes
{
    /// <summary>
    /// Each closure captures its own path. Any path other than the read route is treated as a
    /// command.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        foreach (var path in new[]
        {
            "/api/v1/organization-files/physical-industry/read",
            "/api/v1/organization-files/physical-industry/command"
        })
            app.MapPost(path, (HttpContext context) => RunAsync(context, state, path));
    }

    private static async Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, string path)
    {
        // This is set before any check, so refusals are not cached either.
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied) return denied;
        if (!context.Request.HasJsonContentType()) return Refuse(415, "physical_industry_request_invalid");
        // A declared length over 65,536 bytes (64 KiB) is refused before reading. A missing
        // Content-Length makes this comparison false, so the cap below bounds such bodies. Reading
        // past that cap throws BadHttpRequestException, and the reply uses that exception's own
        // status.
        if (context.Request.ContentLength > 65_536) return Refuse(413, "physical_industry_request_invalid");
        if (context.Features.Get<IHttpMaxRequestBodySizeFeature>() is { IsReadOnly: false } size)
            size.MaxRequestBodySize = 65_536;
        // Only the listed exceptions become refusals. InvalidOperationException is matched only on
        // the exact message account_cloud_not_configured, and anything else propagates.
        try
        {
            var use = state.Requests.RequireUse(context);
            var mutate = path != "/api/v1/organization-files/physical-industry/read";
            // For this resource the account is observed on both routes, before the body is read.
            // It is later passed next to the account fetched after validation.
            var capturedAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            if (!UniqueTree(document.RootElement))
                return Refuse(400, "physical_industry_request_invalid");
            var request = JsonSerializer.Deserialize<PhysicalIndustryRequest>(
                document.RootElement,
                Json);
            if (request == null || !PhysicalIndustryProtocol.ValidRequest(request, path))
                return Refuse(400, "physical_industry_request_invalid");
            // The use and the caller's authentication must still hold after the body is read and
            // before any account state is touched.
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } bound) return bound;
            var account = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            var result = mutate
                ? await state.ChangePhysicalIndustryAsync(
                    account,
                    request,
                    capturedAccount,
                    use.Token).ConfigureAwait(false)
                : await state.ObservePhysicalIndustryAsync(
                    account,
                    request,
                    capturedAccount,
                    use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authority)
                return authority;
            // The result is serialized once just to measure it against 4,194,304 bytes (4 MiB),
            // then again by Results.Json. A command has already run by this point, so an oversized
            // reply reports the outcome as uncertain.
            if (JsonSerializer.SerializeToUtf8Bytes(
                result,
                AccountProtocol.Json).Length > 4_194_304)
                return Refuse(503, mutate
                    ? "account_outcome_uncertain"
                    : "physical_industry_unavailable");
            return Results.Json(result, AccountProtocol.Json);
        }
        catch (JsonException)
        { return Refuse(400, "physical_industry_request_invalid"); }
        catch (BadHttpRequestException overflow)
        { return Refuse(overflow.StatusCode, "physical_industry_request_invalid"); }
        catch (InvalidOperationException notConfigured)
            when (notConfigured.Message == "account_cloud_not_configured")
        { return Refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException)
        { return Refuse(503, "account_stopping"); }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        { return Refuse(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Copies the shared options but binds strictly: numbers may not be quoted and names are
    /// case-sensitive. Unknown members or missing required constructor parameters throw
    /// JsonException, which becomes a 400.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json) { NumberHandling = JsonNumberHandling.Strict, PropertyNameCaseInsensitive = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow, RespectRequiredConstructorParameters = true, MaxDepth = 8 };
    /// <summary>
    /// Scalars pass, and arrays pass only when every element does. Objects must pass IsUniqueObject
    /// and have every property value pass recursively. All stops at the first failure.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value) && value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true
    };
    private static IResult Refuse(int status, string reason)
        => Results.Json(new PhysicalIndustryResult(false, null, reason), AccountProtocol.Json, statusCode: status);
}
