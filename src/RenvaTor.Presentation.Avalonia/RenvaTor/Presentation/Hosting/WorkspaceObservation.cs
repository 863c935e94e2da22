using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using NorraTia.App.Services.Pairing;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// Loopback framing for the authenticated runtime projection. It only
/// authenticates and reads bytes.
/// </summary>
internal sealed class WorkspaceHttpTransport : IWorkspaceTransport
{
    /// <summary>
    /// Upper bound for timeoutMs. With the default 10 s deadline, an 8000 ms poll leaves about 2 s
    /// for the token and the HTTP exchange.
    /// </summary>
    private const int MaximumTimeoutMs = 8000;
    /// <summary>
    /// 16384 bytes caps both the declared length and the buffered body.
    /// </summary>
    private const long MaximumSnapshotBytes = 16384;

    private readonly HttpClient http;
    private readonly SidecarTokenProvider tokens;
    private readonly TimeSpan? requestTimeout;

    public WorkspaceHttpTransport(
        HttpClient http,
        SidecarTokenProvider tokens,
        TimeSpan? requestTimeout = null)
    {
        this.http = http;
        this.tokens = tokens;
        this.requestTimeout = requestTimeout;
    }

    public Task<WorkspaceSnapshot> GetSnapshotAsync(CancellationToken cancellationToken) =>
        SendAsync("/api/v1/runtime/workspace", cancellationToken);

    public Task<WorkspaceSnapshot> PollAsync(
        Guid instanceId,
        long afterRevision,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        // The SDK validates before exposing the query string. This guard keeps
        // an injected presentation transport fail-closed as well.
        if (instanceId == Guid.Empty ||
            afterRevision < 0 ||
            timeoutMs is < 0 or > MaximumTimeoutMs)
            throw new ArgumentException("workspace_query_invalid");

        return SendAsync(
            "/api/v1/runtime/workspace/changes?instance_id=" + instanceId.ToString("D") +
            "&after_revision=" + afterRevision.ToString(System.Globalization.CultureInfo.InvariantCulture) +
            "&timeout_ms=" + timeoutMs.ToString(System.Globalization.CultureInfo.InvariantCulture),
            cancellationToken);
    }

    private async Task<WorkspaceSnapshot> SendAsync(string path, CancellationToken cancellationToken)
    {
        // Combine caller cancellation with the local timeout, and cancel the
        // actual HTTP/token I/O instead of merely abandoning an awaiter.
        await using var deadline = new OwnedWorkspaceCancellation(
            cancellationToken,
            requestTimeout ?? TimeSpan.FromSeconds(10));
        var token = deadline.Token;
        try
        {
            // Read the body only under the complete byte ceiling. We also
            // authenticate again after a 401 so cross-boundary unpair beats the
            // corresponding stop-drain rejection.
            for (var attempt = 0; attempt < 2; attempt++)
            {
                // Checked around each await so a request is not started after the deadline has
                // passed.
                token.ThrowIfCancellationRequested();
                var authentication = await tokens.GetBearerTokenResultAsync(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                var bearer = authentication.Token;
                // A token issued for a different base address counts as unpaired and is never
                // sent.
                if (bearer is null || !authentication.IsFor(http.BaseAddress))
                    throw new WorkspaceReadException("workspace_unpaired");

                using var request = new HttpRequestMessage(HttpMethod.Get, path);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);

                using var response = await http.SendAsync(
                    request,
                    HttpCompletionOption.ResponseHeadersRead,
                    token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();

                // A second 401 is not retried; it falls through to ReadRefusal, which reports
                // workspace_unpaired.
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0)
                {
                    // Drops the rejected bearer so the next attempt fetches a fresh one.
                    tokens.InvalidateRejectedToken(bearer);
                    token.ThrowIfCancellationRequested();
                    continue;
                }

                // A missing or dishonest length is still materialized through
                // a bounded buffer. Cancelling mid-read cannot publish a prefix.
                var contentLength = response.Content.Headers.ContentLength;
                // A null Content-Length does not match this pattern, so only a declared oversize
                // is rejected before reading.
                if (contentLength is > MaximumSnapshotBytes)
                    throw new WorkspaceReadException("workspace_payload_invalid");
                await response.Content.LoadIntoBufferAsync(
                    MaximumSnapshotBytes,
                    token).ConfigureAwait(false);
                var bytes = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
                token.ThrowIfCancellationRequested();
                // The body is read before the status check so a refusal reason can be parsed, and
                // it is capped the same way.
                if (!response.IsSuccessStatusCode)
                    throw new WorkspaceReadException(ReadRefusal(bytes, response.StatusCode));
                // Malformed or invalid JSON maps to the same reason as an oversized payload.
                try { return WorkspaceProtocol.Deserialize(bytes); }
                catch (JsonException) { throw new WorkspaceReadException("workspace_payload_invalid"); }
            }
            throw new WorkspaceReadException("workspace_unpaired");
        }
        catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested)
        {
            throw new WorkspaceReadException("workspace_timeout");
        }
        catch (HttpRequestException exception)
        {
            // A body that overflows the buffering ceiling is reported like an oversized
            // Content-Length; every other transport failure is workspace_unavailable.
            throw new WorkspaceReadException(
                exception.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "workspace_payload_invalid"
                    : "workspace_unavailable");
        }
    }

    private static string ReadRefusal(byte[] bytes, HttpStatusCode status)
    {
        if (status == HttpStatusCode.Unauthorized)
            return "workspace_unpaired";

        try
        {
            // Depth is bounded because the refusal body comes from another local process.
            using var document = JsonDocument.Parse(
                bytes,
                new JsonDocumentOptions { MaxDepth = 8 });

            // Only a known refusal reason is passed on; unexpected detail is
            // treated as unavailable rather than copied into product error state.
            if (document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("reason", out var reason) &&
                reason.ValueKind == JsonValueKind.String &&
                reason.GetString() is { } value and
                    ("runtime_instance_mismatch" or
                     "workspace_stale" or
                     "workspace_query_invalid" or
                     "workspace_wait_capacity" or
                     "runtime_storage_unavailable" or
                     "runtime_stopping" or
                     "loopback_only"))
            {
                return value;
            }
        }
        catch (JsonException)
        {
            // Another local process must not choose product truth.
        }

        return "workspace_unavailable";
    }
}

/// <summary>
/// Last publication visible to Presentation. It is deliberately an atomic pair:
/// neither snapshot nor failure reason can be refreshed alone.
/// </summary>
public sealed record WorkspaceObservation(
    WorkspaceSnapshot? Snapshot,
    string? FailureReason);

/// <summary>
/// Single writer of the accepted workspace projection. A valid publication is
/// checked against the last accepted revision and authentication revision.
/// </summary>
internal sealed class WorkspaceObservationOwner : IWorkspaceObservationSource
{
    private readonly object gate = new();
    private WorkspaceObservation current = new(null, "workspace_unobserved");
    private WorkspaceSnapshot? lastAccepted;
    private long epoch;
    private Guid instance;
    /// <summary>
    /// Starts retired with epoch 0, so Publish and Withdraw do nothing until Begin hands out an
    /// epoch.
    /// </summary>
    private bool retired = true;

    public WorkspaceObservation Current
    {
        // The lock returns the latest published pair as one unit.
        get { lock (gate) return current; }
    }

    internal long Begin(Guid instanceId)
    {
        if (instanceId == Guid.Empty)
            throw new ArgumentException("workspace_instance_invalid");
        lock (gate)
        {
            // Overflow throws instead of wrapping, so an old epoch value can never become current
            // again.
            checked { epoch++; }
            instance = instanceId;
            retired = false;
            // A new Runtime lifecycle has unknown evidence until authenticated
            // bytes arrive. Retaining an earlier instance's last-accepted marker
            // would let its advanced revision shadow the new monotonic lineage.
            lastAccepted = null;
            current = new WorkspaceObservation(null, "workspace_unobserved");
            return epoch;
        }
    }

    internal bool Publish(long expectedEpoch, WorkspaceSnapshot snapshot)
    {
        // The transport owns decoding. This guard keeps the same owner safe for
        // in-process callers that bypass that seam.
        try { WorkspaceProtocol.Validate(snapshot); }
        catch (JsonException)
        {
            throw new WorkspaceReadException("workspace_payload_invalid");
        }

        lock (gate)
        {
            // A stale or retired caller is ignored quietly, while contradictory data from the
            // current lifecycle throws.
            if (expectedEpoch != epoch || retired) return false;
            // Data from another runtime instance is an error, not a stale result.
            if (snapshot.InstanceId != instance)
                throw new WorkspaceReadException("runtime_instance_mismatch");

            if (lastAccepted is { } previous)
            {
                if (snapshot.Revision < previous.Revision)
                    throw new WorkspaceReadException("workspace_revision_regressed");
                if (snapshot.AuthenticationRevision < previous.AuthenticationRevision)
                    throw new WorkspaceReadException("workspace_authentication_regressed");
                // Record equality: a repeated revision must carry identical content, not just the
                // same number.
                if (snapshot.Revision == previous.Revision && snapshot != previous)
                    throw new WorkspaceReadException("workspace_revision_conflict");
                // Within one authentication revision, the authentication state and user must not
                // change.
                if (snapshot.AuthenticationRevision == previous.AuthenticationRevision &&
                    (snapshot.State.Authentication != previous.State.Authentication ||
                     snapshot.State.UserId != previous.State.UserId))
                    throw new WorkspaceReadException("workspace_authentication_conflict");
            }

            lastAccepted = snapshot;
            // Reuses the existing observation when nothing changed, so readers keep the same
            // reference.
            if (current.Snapshot != snapshot || current.FailureReason is not null)
                current = new WorkspaceObservation(snapshot, null);
            return true;
        }
    }

    internal void Withdraw(long expectedEpoch, string reason)
    {
        lock (gate)
        {
            // The last accepted snapshot is retained so a reconnect can detect
            // impossible lineages before replacing it.
            if (expectedEpoch != epoch || retired) return;
            // lastAccepted is left as is, so later publications are still checked against it.
            if (current.Snapshot is not null || current.FailureReason != reason)
                current = new WorkspaceObservation(null, reason);
        }
    }

    internal void Retire(long expectedEpoch)
    {
        lock (gate)
        {
            if (expectedEpoch != epoch || retired) return;
            retired = true;
            // After this, calls carrying the same epoch are ignored until Begin starts a new
            // lifecycle.
            current = new WorkspaceObservation(null, "workspace_stopped");
        }
    }
}
