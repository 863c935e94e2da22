using Microsoft.AspNetCore.Http;

namespace RenvaTor.Runtime.Host;

/// <summary>The end of an admitted request's response.</summary>
internal static class RuntimeResponseEdge
{
    /// <summary>
    /// Completes the response; with a reason and nothing written yet, the body first carries that
    /// reason with the status already set.
    /// </summary>
    internal static async Task CompleteEdgeAsync(this HttpResponse response, string? reason = null)
    {
        if (reason is not null && !response.HasStarted)
        {
            response.Headers.CacheControl = "no-store";
            await response.WriteAsJsonAsync(new { error = reason }).ConfigureAwait(false);
        }
        await response.CompleteAsync().ConfigureAwait(false);
    }
}
