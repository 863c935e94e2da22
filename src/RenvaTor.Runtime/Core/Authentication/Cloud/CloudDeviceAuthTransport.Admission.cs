using System.Net.Http;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// Construction, admission and disposal: every cloud request runs through <see cref="Admit{T}(Func{CloudRequestCancellation, Task{CloudAuthResult{T}}}, CancellationToken)"/>,
/// which bounds how many run at once, gives each its own deadline-bounded cancellation and lets
/// disposal cancel and drain the requests still in flight before the HTTP client goes.
/// </summary>
internal sealed partial class CloudDeviceAuthTransport
{
    internal static readonly TimeSpan DefaultRequestTimeout = TimeSpan.FromSeconds(30);
    internal const int DefaultCapacity = 16;

    /// <summary>0 while open; 1 once disposal has begun. Read with Interlocked.</summary>
    private int disposalState;

    internal CloudDeviceAuthTransport(Uri origin, Guid nodeId)
        : this(origin, nodeId, new HttpClient(), DefaultRequestTimeout, DefaultCapacity)
    {
    }

    internal CloudDeviceAuthTransport(Uri origin, Guid nodeId, HttpClient client, TimeSpan requestTimeout, int capacity)
    {
        ArgumentNullException.ThrowIfNull(client);
        if (nodeId == Guid.Empty)
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        if (requestTimeout <= TimeSpan.Zero || capacity < 1)
        {
            throw new ArgumentOutOfRangeException(requestTimeout <= TimeSpan.Zero ? nameof(requestTimeout) : nameof(capacity));
        }
        this.origin = CloudAuthProtocol.Origin(origin, allowLoopbackHttp: true);
        this.nodeId = nodeId;
        this.client = client;
        // Each request carries its own deadline, so the client's own timeout is not used.
        this.client.Timeout = Timeout.InfiniteTimeSpan;
        this.requestTimeout = requestTimeout;
        this.capacity = capacity;
    }

    internal Uri Origin => origin;

    internal Guid NodeId => nodeId;

    private Task<CloudAuthResult<T>> Admit<T>(
        CancellationToken cancellationToken, Func<CloudRequestCancellation, Task<CloudAuthResult<T>>> send)
        where T : class
        => Admit(send, cancellationToken);

    /// <summary>
    /// Runs one request. A transport being disposed refuses new work with ObjectDisposedException;
    /// a full transport answers Unavailable without sending anything. The caller's token cancels
    /// through the request's own cancellation, so a canceled request still settles through send.
    /// </summary>
    private async Task<CloudAuthResult<T>> Admit<T>(
        Func<CloudRequestCancellation, Task<CloudAuthResult<T>>> send, CancellationToken cancellationToken)
        where T : class
    {
        ArgumentNullException.ThrowIfNull(send);
        cancellationToken.ThrowIfCancellationRequested();
        var use = new CloudRequestCancellation(requestTimeout);
        lock (gate)
        {
            if (Volatile.Read(ref disposalState) != 0)
            {
                _ = use.CloseAsync();
                throw new ObjectDisposedException(nameof(CloudDeviceAuthTransport));
            }
            if (requests.Count >= capacity)
            {
                _ = use.CloseAsync();
                return new CloudAuthResult<T>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable");
            }
            requests.Add(use);
        }

        try
        {
            using (cancellationToken.Register(static state => _ = ((CloudRequestCancellation)state!).RequestAsync(), use))
            {
                return await send(use).ConfigureAwait(false);
            }
        }
        finally
        {
            try
            {
                await use.CloseAsync().ConfigureAwait(false);
            }
            catch
            {
                lock (gate)
                {
                    cleanupFailed = true;
                }
            }
            lock (gate)
            {
                requests.Remove(use);
                if (Volatile.Read(ref disposalState) != 0 && requests.Count == 0)
                {
                    drained.TrySetResult();
                }
            }
        }
    }

    public void Dispose() => DisposeAsync().AsTask().GetAwaiter().GetResult();

    /// <summary>
    /// Refuses new requests, cancels those in flight, waits for them to settle and then releases
    /// the HTTP client. Repeated calls wait for the same drain.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        CloudRequestCancellation[] pending;
        bool first;
        lock (gate)
        {
            first = Interlocked.Exchange(ref disposalState, 1) == 0;
            disposed = true;
            pending = [.. requests];
            if (requests.Count == 0)
            {
                drained.TrySetResult();
            }
        }

        foreach (var request in pending)
        {
            try
            {
                await request.RequestAsync().ConfigureAwait(false);
            }
            catch
            {
                lock (gate)
                {
                    cleanupFailed = true;
                }
            }
        }

        await drained.Task.ConfigureAwait(false);
        if (!first)
        {
            return;
        }

        lock (gate)
        {
            cleanupStarted = true;
        }
        try
        {
            client.Dispose();
        }
        catch
        {
            lock (gate)
            {
                cleanupFailed = true;
            }
        }
    }
}
