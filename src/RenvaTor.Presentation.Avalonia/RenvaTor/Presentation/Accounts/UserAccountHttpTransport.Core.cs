using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The transport's core: the backend client and the paired-token provider every call uses
/// (<c>httpClient</c>, <c>tokenProvider</c>), the account calls of <see cref="AccountProtocol"/>, the failure
/// builders the client shares, and the closed-object checks the payload readers run first.
/// </summary>
internal sealed partial class UserAccountHttpTransport
{
    // The bounded backend client (base address of the running backend) and the token provider
    // paired with it; a bearer is sent only when it was issued for that same address.
    private readonly HttpClient httpClient;
    private readonly SidecarTokenProvider tokenProvider;

    internal UserAccountHttpTransport(HttpClient http, SidecarTokenProvider tokens)
    {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(tokens);
        httpClient = http;
        tokenProvider = tokens;
    }

    /// <summary>
    /// The account snapshot a failed call carries: Indeterminate, with the reason, so the client
    /// never mistakes a transport failure for a signed-out or signed-in answer.
    /// </summary>
    internal static UserAccountSnapshot CatalogUnavailable(string reason) =>
        new(UserAccountStatus.Indeterminate, null, null, null, reason, false);

    internal static UserAccountResult Failure(string reason) =>
        new(false, CatalogUnavailable(reason), reason);

    internal static OrganizationAcquisitionResult AcquisitionFailure(string reason) =>
        new(false, CatalogUnavailable(reason), OrganizationAcquisitionSnapshot.Empty, reason);

    /// <summary>
    /// GET /api/v1/account reads the backend's account snapshot; restore, login, sign-out and the
    /// prior-session acknowledgement are POSTs. The answer is one closed object
    /// {success, account, errorMessage}; anything else is account_payload_invalid, a 401 drops the
    /// bearer and reads as account_unpaired. A refusal the backend (or the cloud service behind it)
    /// gives comes back as that refusal, never as a success.
    /// </summary>
    internal async Task<UserAccountResult> SendAccountAsync(string path, object? body,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var bearer = attempt.Token;
        if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            return Failure("account_unpaired");
        using var request = new HttpRequestMessage(
            path == AccountProtocol.SnapshotPath ? HttpMethod.Get : HttpMethod.Post, path);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        if (request.Method == HttpMethod.Post)
            request.Content = new StringContent(
                body is null ? "{}" : JsonSerializer.Serialize(body, body.GetType(), AccountProtocol.Json),
                Encoding.UTF8, "application/json");
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            tokenProvider.InvalidateRejectedToken(bearer);
            return Failure("account_unpaired");
        }
        if (response.Content.Headers.ContentLength is > UserAccountClient.MaximumResponseBytes ||
            response.Content.Headers.ContentType?.MediaType != "application/json")
            return Failure("account_payload_invalid");
        await response.Content.LoadIntoBufferAsync(UserAccountClient.MaximumResponseBytes,
            cancellationToken).ConfigureAwait(false);
        var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (!CompleteKnownObject(root, ["success", "account", "errorMessage"], "SendAccountAsync") ||
                root.GetProperty("success").ValueKind is not (JsonValueKind.True or JsonValueKind.False) ||
                ReadAccount(root.GetProperty("account")) is not { } account ||
                root.GetProperty("errorMessage") is var error &&
                    error.ValueKind is not (JsonValueKind.String or JsonValueKind.Null))
                return Failure("account_payload_invalid");
            var success = root.GetProperty("success").GetBoolean();
            var reason = error.ValueKind == JsonValueKind.String ? error.GetString() : null;
            // A success under a non-success status, or a success that still names a reason, or a
            // refusal without one, cannot be trusted either way.
            if (success && (!response.IsSuccessStatusCode || reason is not null) ||
                !success && string.IsNullOrEmpty(reason))
                return Failure("account_payload_invalid");
            return new UserAccountResult(success, account, reason);
        }
        catch (JsonException)
        {
            return Failure("account_payload_invalid");
        }
    }

    /// <summary>
    /// Reads one account snapshot; null when it is not exactly the snapshot's closed shape.
    /// </summary>
    private static UserAccountSnapshot? ReadAccount(JsonElement element)
    {
        if (!CompleteKnownObject(element, ["status"],
                ["userId", "email", "authorizedOrganizationId", "reason", "remoteLogoutPending", "revision"],
                nameof(ReadAccount)))
            return null;
        try
        {
            var account = element.Deserialize<UserAccountSnapshot>(AccountProtocol.Json);
            return account is null || account.Revision < 0 ? null : account;
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when the value is an object whose member names are distinct and all among
    /// <paramref name="known"/>; members may be absent.
    /// </summary>
    private static bool UniqueKnownObject(JsonElement value, string[] known, string caller)
    {
        if (value.ValueKind != JsonValueKind.Object) return false;
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in value.EnumerateObject())
            if (!seen.Add(property.Name) || Array.IndexOf(known, property.Name) < 0)
                return false;
        return true;
    }

    private static bool CompleteKnownObject(JsonElement value, string[] required, string caller) =>
        CompleteKnownObject(value, required, [], caller);

    /// <summary>
    /// True when the value is an object with every required member, no member twice, and no
    /// member outside the required and optional names.
    /// </summary>
    private static bool CompleteKnownObject(JsonElement value, string[] required, string[] optional,
        string caller)
    {
        if (!UniqueKnownObject(value, [.. required, .. optional], caller)) return false;
        foreach (var name in required)
            if (!value.TryGetProperty(name, out _))
                return false;
        return true;
    }

    /// <summary>
    /// One bounded JSON exchange with the backend: the bearer must be issued for this backend, a
    /// 401 drops it (account_unpaired), the reply must be JSON within <paramref name="maximumBytes"/>
    /// and bind to <typeparamref name="T"/>; a reply <paramref name="invalid"/> rejects, or whose
    /// success contradicts the status code, is account_payload_invalid; otherwise it passes through
    /// <paramref name="clean"/>. Transport faults and cancellation reach the caller.
    /// </summary>
    private async Task<T> SendLocalJsonAsync<T>(HttpMethod method, string path, HttpContent? content,
        long maximumBytes, Func<string, T> failure, Func<T, bool> invalid, Func<T, T> clean,
        CancellationToken cancellationToken) where T : class
    {
        cancellationToken.ThrowIfCancellationRequested();
        var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        var bearer = attempt.Token;
        if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            return failure("account_unpaired");
        using var request = new HttpRequestMessage(method, path) { Content = content };
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
        using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
            cancellationToken).ConfigureAwait(false);
        if (response.StatusCode == HttpStatusCode.Unauthorized)
        {
            tokenProvider.InvalidateRejectedToken(bearer);
            return failure("account_unpaired");
        }
        if (response.Content.Headers.ContentLength > maximumBytes ||
            response.Content.Headers.ContentType?.MediaType != "application/json")
            return failure("account_payload_invalid");
        try
        {
            await response.Content.LoadIntoBufferAsync(maximumBytes, cancellationToken).ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            var result = JsonSerializer.Deserialize<T>(bytes, AccountProtocol.Json);
            if (result is null || invalid(result) ||
                !response.IsSuccessStatusCode && SuccessOf(result))
                return failure("account_payload_invalid");
            return clean(result);
        }
        catch (JsonException)
        {
            return failure("account_payload_invalid");
        }
        catch (HttpRequestException) when (!cancellationToken.IsCancellationRequested)
        {
            // Over the byte bound while buffering.
            return failure("account_payload_invalid");
        }
    }

    // Every result record of these calls leads with its Success flag.
    private static bool SuccessOf<T>(T result) =>
        typeof(T).GetProperty("Success")?.GetValue(result) is true;

    /// <summary>
    /// A catalog read or write: GET with the query, or POST of the body as JSON. The reply is the
    /// closed object {success, account, PAYLOAD, errorMessage} (operatorMessage and detail may
    /// follow), PAYLOAD being the kind <see cref="CatalogPayloads"/> gives for the path; a refusal
    /// must name a reason of <see cref="KnownCatalogReasons"/>.
    /// </summary>
    internal Task<T> SendCatalogAsync<T>(string path, string query, object? body, Func<string, T> failure,
        CancellationToken cancellationToken) where T : class
    {
        if (!CatalogPayloads.TryGetValue(path, out var payload))
            return Task.FromResult(failure("catalog_request_invalid"));
        return SendLocalJsonAsync(body is null ? HttpMethod.Get : HttpMethod.Post, path + query,
            body is null ? null : JsonContent.Create(body, body.GetType(), null, CatalogJson),
            MaximumCatalogBytes, failure,
            result => ReasonOf(result) is { } reason
                ? !KnownCatalogReasons.Contains(reason) || SuccessOf(result)
                : !SuccessOf(result),
            result => result, cancellationToken);
    }

    private const long MaximumCatalogBytes = 4 * 1024 * 1024;

    private static string? ReasonOf<T>(T result) =>
        typeof(T).GetProperty("ErrorMessage")?.GetValue(result) as string;

    /// <summary>
    /// POST /api/v1/organization-acquisition (/open-organization, /refresh, /acquire): the
    /// organization and layout as JSON, the answer an <see cref="OrganizationAcquisitionResult"/>;
    /// the bare path is a GET read of the acquisition state.
    /// </summary>
    internal Task<OrganizationAcquisitionResult> SendAcquisitionAsync(string path, Guid? organizationId,
        Guid? layoutId, CancellationToken cancellationToken)
    {
        HttpContent? content = path == "/api/v1/organization-acquisition" ? null
            : layoutId is { } layout
                ? JsonContent.Create(new { organizationId, layoutId = layout }, options: AccountProtocol.Json)
                : JsonContent.Create(new { organizationId }, options: AccountProtocol.Json);
        return SendLocalJsonAsync(content is null ? HttpMethod.Get : HttpMethod.Post, path, content,
            MaximumCatalogBytes, AcquisitionFailure,
            result => result.Account is null || result.Acquisition is null ||
                result.Success == result.ErrorMessage is { Length: > 0 },
            result => result, cancellationToken);
    }

    /// <summary>POST /api/v1/organization-acquisition/demo-railroad with the action and organization.</summary>
    internal Task<DemoRailroadResult> CreateDemoRailroadAsync(IReadOnlyDictionary<string, string> form,
        CancellationToken cancellationToken) =>
        SendLocalJsonAsync(HttpMethod.Post, "/api/v1/organization-acquisition/demo-railroad",
            JsonContent.Create(form, options: AccountProtocol.Json), MaximumCatalogBytes,
            DemoRailroadFailure,
            result => result.Account is null || result.Acquisition is null ||
                result.Success == result.ErrorMessage is { Length: > 0 },
            result => result, cancellationToken);

    internal static DemoRailroadResult DemoRailroadFailure(string reason) =>
        new(false, CatalogUnavailable(reason), OrganizationAcquisitionSnapshot.Empty, null, null, reason, null);
}
