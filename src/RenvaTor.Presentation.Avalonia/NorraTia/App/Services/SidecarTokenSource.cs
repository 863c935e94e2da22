using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Supplies the bearer token for the paired sidecar.
/// </summary>
public interface IPairedSidecarToken
{
    /// <summary>The bearer token, or null when none is stored (UnpairedSidecarToken). Refetch per
    /// request so a token saved in Settings takes effect without a reload.</summary>
    Task<string?> GetBearerTokenAsync(CancellationToken cancellationToken = default);

    /// <summary>
    /// Wraps <see cref="GetBearerTokenAsync"/> in a result: a failed attempt when no token is
    /// available, otherwise a successful attempt carrying the token.
    /// </summary>
    public async Task<Pairing.SidecarTokenAttempt> GetBearerTokenResultAsync(
        CancellationToken cancellationToken = default)
    {
        // The token is fetched fresh on each call, so a newly saved token needs no restart.
        var token = await GetBearerTokenAsync(cancellationToken).ConfigureAwait(false);
        // A whitespace-only token counts as missing and gives a failed attempt, not an empty
        // bearer header.
        return string.IsNullOrWhiteSpace(token)
            ? Pairing.SidecarTokenAttempt.Failed(null)
            : Pairing.SidecarTokenAttempt.Succeeded(token);
    }

    /// <summary>
    /// Token result used by the stop client. The default is the ordinary token result.
    /// </summary>
    public Task<Pairing.SidecarTokenAttempt> GetStopBearerTokenResultAsync(
        CancellationToken cancellationToken = default)
        => GetBearerTokenResultAsync(cancellationToken);
}

/// <summary>
/// Null-object IPairedSidecarToken: there is no secret, so callers keep no-token behavior.
/// </summary>
public sealed class UnpairedSidecarToken : IPairedSidecarToken
{
    /// <summary>
    /// Always null, so every token result from this source is a failed attempt.
    /// </summary>
    public Task<string?> GetBearerTokenAsync(CancellationToken cancellationToken = default) => Task.FromResult<string?>(null);
}
