/*
 * Opens a node identity store on a background task, keeps its latest snapshot, and runs at most
 * one verification at a time, which concurrent readers share. NodeIdentityFiles does the file
 * work, and this class decides when that work runs and what readers see. Checkpoint callbacks run
 * inside AsyncLocal frames, so reading or awaiting Drained from inside one of this store's
 * callbacks throws instead of waiting on itself. Disposal marks the store unavailable at once but
 * releases the files only when no verification is running, and Drained completes after that
 * release.
 */
namespace RenvaTor.Runtime.Core;

using System;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

internal sealed class BackendNodeIdentityStore : IDisposable, IAsyncDisposable
{
    internal const int MaximumRecordBytes = 1024;
    internal const string MarkerFileName = "node-initialization.v1";
    internal const string RecordFileName = "node-identity.v1";
    /// <summary>
    /// Chain of callback frames for the current async flow; AsyncLocal values flow into tasks
    /// started inside a callback, so each frame also carries an Active flag that is cleared on
    /// leave.
    /// </summary>
    private static readonly AsyncLocal<CallbackFrame?> Callbacks = new();
    private readonly Action<NodeIdentityCheckpoint>? checkpoint;
    private readonly object gate = new();
    /// <summary>
    /// Completed by Cleanup once the files are released, or faulted if releasing them throws.
    /// </summary>
    private readonly TaskCompletionSource drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private NodeIdentityFiles? files;
    /// <summary>
    /// Starts unavailable and Initialize replaces it; once it becomes unavailable, ReadAsync
    /// returns it without verifying again.
    /// </summary>
    private NodeIdentitySnapshot current = Unavailable("node_identity_unavailable");
    /// <summary>
    /// Non-null while a verification runs; concurrent readers share this task, and cleanup waits
    /// for it to clear.
    /// </summary>
    private Task<NodeIdentitySnapshot>? verification;
    private bool disposed;
    /// <summary>
    /// Lets Cleanup run once, whichever of Dispose and VerifyOwned claims it first.
    /// </summary>
    private bool cleanupClaimed;
    private BackendNodeIdentityStore(Action<NodeIdentityCheckpoint>? checkpoint) => this.checkpoint = checkpoint;
    internal Task Drained
    {
        get
        {
            this.RequireOutsideCallback("node_identity_reentrant_drain");
            return this.drained.Task;
        }
    }
    internal static Task<BackendNodeIdentityStore> OpenAsync(
        string privateDirectory,
        Action<NodeIdentityCheckpoint>? checkpoint = null,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(privateDirectory);
        if (!Path.IsPathFullyQualified(privateDirectory)) throw new ArgumentException("node_identity_absolute_root_required");
        cancellationToken.ThrowIfCancellationRequested();
        // Initialization does blocking file I/O, so it runs on the thread pool; if cancellation is
        // seen after it finishes, the new store is disposed and drained before the exception is
        // thrown.
        return Task.Run(
            async () =>
            {
                var store = new BackendNodeIdentityStore(checkpoint);
                store.Initialize(privateDirectory);
                if (cancellationToken.IsCancellationRequested)
                {
                    await store.DisposeAsync().ConfigureAwait(false);
                    cancellationToken.ThrowIfCancellationRequested();
                }
                return store;
            });
    }
    private void Initialize(string directory)
    {
        CallbackFrame frame = this.EnterCallback();
        try
        {
            this.files = new NodeIdentityFiles(directory);
            this.current = new NodeIdentitySnapshot(NodeIdentityAvailability.Available, this.files.Initialize(this.checkpoint), null);
        }
        catch (Exception)
        {
            // Any failure leaves an open but unavailable store, so callers get a reason from
            // ReadAsync instead of an exception from OpenAsync.
            this.current = Unavailable("node_identity_initialization_unavailable");
        }
        finally
        {
            LeaveCallback(frame);
        }
    }
    internal Task<NodeIdentitySnapshot> ReadAsync(CancellationToken cancellationToken = default)
    {
        this.RequireOutsideCallback("node_identity_reentrant_read");
        cancellationToken.ThrowIfCancellationRequested();
        TaskCompletionSource<NodeIdentitySnapshot> completion;
        lock (this.gate)
        {
            ObjectDisposedException.ThrowIf(this.disposed, this);
            // Joins the running verification; a reader's cancellation ends only its own wait, not
            // the shared verification.
            if (this.verification is not null) return this.verification.WaitAsync(cancellationToken);
            if (this.current.Availability is NodeIdentityAvailability.Unavailable) return Task.FromResult(this.current);
            completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
            this.verification = completion.Task;
        }
        // The task is published under the lock before verification starts, so readers that arrive
        // meanwhile join it.
        _ = Task.Run(() => this.VerifyOwned(completion));
        return completion.Task.WaitAsync(cancellationToken);
    }
    private void VerifyOwned(TaskCompletionSource<NodeIdentitySnapshot> completion)
    {
        CallbackFrame frame = this.EnterCallback();
        NodeIdentitySnapshot snapshot;
        try { snapshot = new(NodeIdentityAvailability.Available, this.files!.Verify(this.checkpoint), null); }
        catch (Exception) { snapshot = Unavailable("node_identity_evidence_unavailable"); }
        finally { LeaveCallback(frame); }
        bool cleanup;
        lock (this.gate)
        {
            // A dispose that happened during verification overrides that verification's result.
            this.current = this.disposed ? Unavailable("node_identity_disposed") : snapshot;
            this.verification = null;
            completion.TrySetResult(this.current);
            // Dispose skips cleanup while a verification is pending, so the verifier claims it
            // here after clearing the verification field.
            cleanup = this.ClaimCleanup();
        }
        if (cleanup) this.Cleanup();
    }
    public void Dispose()
    {
        bool cleanup;
        lock (this.gate)
        {
            this.disposed = true;
            this.current = Unavailable("node_identity_disposed");
            cleanup = this.ClaimCleanup();
        }
        if (cleanup) _ = Task.Run(this.Cleanup);
    }
    private bool ClaimCleanup()
    {
        // Cleanup is due only after disposal, with no verification running, and only if no one has
        // claimed it yet.
        if (!this.disposed || this.verification is not null || this.cleanupClaimed) return false;
        this.cleanupClaimed = true;
        return true;
    }
    private void Cleanup()
    {
        try
        {
            this.files?.Dispose();
            this.drained.TrySetResult();
        }
        catch (Exception) { this.drained.TrySetException(new IOException("node_identity_cleanup_failed")); }
    }
    public ValueTask DisposeAsync()
    {
        this.Dispose();
        // Drained throws when called from inside one of this store's callbacks, and by then
        // Dispose has already marked the store disposed.
        return new(this.Drained);
    }
    private static NodeIdentitySnapshot Unavailable(string reason) => new(NodeIdentityAvailability.Unavailable, null, reason);
    private CallbackFrame EnterCallback()
    {
        CallbackFrame frame = new(this, Callbacks.Value);
        Callbacks.Value = frame;
        return frame;
    }
    private static void LeaveCallback(CallbackFrame frame)
    {
        // Cleared so that copies of this frame that flowed into tasks started during the callback
        // no longer count as being inside it.
        frame.Active = false;
        Callbacks.Value = frame.Parent;
    }
    private void RequireOutsideCallback(string reason)
    {
        // Walks the whole chain, so a callback of this store that is nested under another store's
        // callback is still detected.
        for (CallbackFrame? frame = Callbacks.Value; frame is not null; frame = frame.Parent)
            if (frame.Active && ReferenceEquals(frame.Owner, this)) throw new InvalidOperationException(reason);
    }
    private sealed class CallbackFrame(BackendNodeIdentityStore owner, CallbackFrame? parent)
    {
        internal volatile bool Active = true;
        internal BackendNodeIdentityStore Owner { get; } = owner;
        internal CallbackFrame? Parent { get; } = parent;
    }
}
