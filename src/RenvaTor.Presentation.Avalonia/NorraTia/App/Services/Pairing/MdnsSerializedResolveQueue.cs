using System;
using System.Collections.Generic;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Deterministic FIFO scheduler for mDNS resolution: at most one request is
/// active at a time and the rest wait in order. This collection-only model
/// owns the serialized state machine and makes no resolver or UI calls.
///
/// All state is guarded by one private monitor. Methods never invoke the
/// caller's request, never retry, and return a newly selected request only
/// when the caller should issue exactly one real resolver operation for it.
/// A request that has been handed to the caller remains the single active
/// operation until Complete is called with its token; RetirePending only
/// drops pending work, never the active request.
/// </summary>
public sealed class MdnsSerializedResolveQueue<TRequest>
{
    private readonly object _gate = new();
    private readonly Queue<WorkItem> _pending = new();
    private WorkItem? _active;
    private long _sequence;

    /// <summary>
    /// Adds a request to the back of the queue. Returns true when the queue
    /// was idle and the request should start immediately (exactly one real
    /// resolver operation for it). Otherwise the request waits its turn and
    /// the method returns false (no work to start).
    /// </summary>
    public bool Enqueue(TRequest request, out WorkItem workToStart)
    {
        ArgumentNullException.ThrowIfNull(request);
        lock (_gate)
        {
            // Tokens come from a monotonically increasing counter, so a stale token from an
            // earlier request never matches the current active one.
            var item = new WorkItem(++_sequence, request);
            if (_active != null)
            {
                _pending.Enqueue(item);
                workToStart = default;
                return false;
            }
            _active = item;
            workToStart = item;
            return true;
        }
    }

    /// <summary>
    /// Completes the active operation identified by its token.
    /// If more work is pending, returns the next request for the caller to
    /// start; if empty, the queue is idle. A mismatched or already-consumed
    /// token returns false without changing state.
    /// </summary>
    public bool Complete(long token, out WorkItem workToStart)
    {
        lock (_gate)
        {
            // A duplicate or late Complete for a finished request is ignored here, which keeps a
            // second resolver completion from advancing the queue twice.
            if (_active == null || _active.Value.Token != token)
            {
                workToStart = default;
                return false;
            }
            // With nothing pending the queue goes idle, so the next Enqueue starts immediately
            // instead of waiting.
            if (_pending.Count == 0)
            {
                _active = null;
                workToStart = default;
                return false;
            }
            // The next request becomes active before the lock is released, so no concurrent
            // Enqueue can start a second operation in between.
            var next = _pending.Dequeue();
            _active = next;
            workToStart = next;
            return true;
        }
    }

    /// <summary>
    /// Drops every pending (not-yet-started) request without disturbing the
    /// active one.
    /// </summary>
    public void RetirePending()
    {
        lock (_gate)
        {
            // The active request is left in place, so its Complete still works and returns idle
            // once pending is empty.
            _pending.Clear();
        }
    }

    /// <summary>A token/request pair. Immutable value type.</summary>
    public readonly record struct WorkItem(long Token, TRequest Request);
}
