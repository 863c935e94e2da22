/*
 * Holds one backend token in `current` and hands it out, bound to the HttpClient's base address.
 * Reads and writes of `current` and `disposed` happen under the `gate` lock. The `fetch` semaphore
 * lets only one caller at a time refresh or pair. A caller queued on `fetch` reads `current` after
 * acquiring it, so it reuses the token the previous caller just fetched. The invalidation methods
 * and Dispose take only `gate`, so they can run while a fetch is in flight.
 */
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// The head's bearer for its own backend: paired once over the loopback listener
/// (<see cref="PairingContract.PairPath"/>), refreshed (<see cref="PairingContract.RefreshPath"/>)
/// shortly before it expires, and bound to the backend's root address so it is never presented
/// elsewhere. A token the backend rejected is dropped, and the next read pairs again.
/// </summary>
public sealed class SidecarTokenProvider : ISidecarBearerTokenProvider, IDisposable
{
    private const string Display = "RenvaTor Desktop";
    /// <summary>
    /// A token with 45 s left is reused as is; one with 30 s or less left is refreshed first.
    /// </summary>
    private static readonly TimeSpan RefreshMargin = TimeSpan.FromSeconds(30);

    private readonly HttpClient http;
    private readonly TimeProvider clock;
    private readonly SemaphoreSlim fetch = new(1, 1);
    private readonly object gate = new();
    private PairResponse? current;
    private bool disposed;

    public SidecarTokenProvider(HttpClient http, TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(http);
        this.http = http;
        clock = timeProvider ?? TimeProvider.System;
    }

    /// <summary>The bearer, or null when the backend gave none.</summary>
    public async Task<string?> GetBearerTokenAsync(CancellationToken cancellationToken = default)
        => (await GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false)).Token;

    public async Task<SidecarTokenAttempt> GetBearerTokenResultAsync(CancellationToken cancellationToken = default)
    {
        // The wait sits outside the try, so a cancelled wait never reaches Release for a slot it
        // did not take.
        await fetch.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            PairResponse? held;
            lock (gate)
            {
                if (disposed)
                {
                    return SidecarTokenAttempt.Failed("sidecar_token_disposed");
                }

                held = current;
            }

            if (held is not null && held.ExpiresAt - RefreshMargin > clock.GetUtcNow())
            {
                return Bound(held.Token);
            }

            PairResponse? next = null;
            if (held is not null)
            {
                // A refused or failed refresh returns null, and the line below then pairs from
                // scratch.
                next = await SendAsync(PairingContract.RefreshPath, held.Token, null, cancellationToken).ConfigureAwait(false);
            }

            next ??= await SendAsync(PairingContract.PairPath, null, new PairRequest(Display, Role: ""), cancellationToken).ConfigureAwait(false);
            lock (gate)
            {
                // Disposal during the network call discards the new token instead of storing it.
                if (disposed)
                {
                    return SidecarTokenAttempt.Failed("sidecar_token_disposed");
                }

                // A null result is stored too, which drops a stale token so the next read pairs
                // again.
                current = next;
            }

            return next is null
                ? SidecarTokenAttempt.Failed("sidecar_token_unavailable")
                : Bound(next.Token);
        }
        finally
        {
            fetch.Release();
        }
    }

    /// <summary>
    /// Drops the held token when it is the one the backend refused; a newer token is kept.
    /// </summary>
    public void InvalidateRejectedToken(string token)
    {
        lock (gate)
        {
            if (current is not null && string.Equals(current.Token, token, StringComparison.Ordinal))
            {
                current = null;
            }
        }
    }

    public void Invalidate()
    {
        lock (gate)
        {
            current = null;
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            disposed = true;
            current = null;
        }
    }

    /// <summary>
    /// With no base address set, the token is returned without a binding.
    /// </summary>
    private SidecarTokenAttempt Bound(string token)
        => http.BaseAddress is { } target
            ? SidecarTokenAttempt.Succeeded(token).BindTo(target)
            : SidecarTokenAttempt.Succeeded(token);

    /// <summary>
    /// Null for any refusal or unreadable answer; only the caller's cancellation is thrown.
    /// </summary>
    private async Task<PairResponse?> SendAsync(string path, string? bearer, PairRequest? body, CancellationToken cancellationToken)
    {
        try
        {
            using var request = new HttpRequestMessage(HttpMethod.Post, path);
            if (bearer is not null)
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            }

            // A refresh sends an empty JSON object as its body.
            request.Content = body is null
                ? JsonContent.Create(new { })
                : JsonContent.Create(body);
            using var response = await http.SendAsync(request, cancellationToken).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            var paired = await response.Content.ReadFromJsonAsync<PairResponse>(cancellationToken).ConfigureAwait(false);
            // A blank token counts as a failed answer.
            return string.IsNullOrWhiteSpace(paired?.Token) ? null : paired;
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException
            || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested))
        {
            // A cancellation not requested by the caller, such as the HttpClient's own timeout,
            // ends here as null. The caller's own cancellation propagates.
            return null;
        }
    }
}
