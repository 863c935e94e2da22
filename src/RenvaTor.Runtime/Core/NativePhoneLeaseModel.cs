/*
 * Immutable records describe lease operation results: a status code numbered like HTTP with an
 * optional lease or reason, a three-way lapse outcome, and a snapshot of one lease's state.
 */
using System;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhoneLeaseResult(int Status, NativePhoneLease? Lease, string? Reason)
{
    /// <summary>
    /// Admitted and Leased both use status 200, but only Leased carries a lease, so callers cannot
    /// infer Lease is set from the status alone.
    /// </summary>
    internal static NativePhoneLeaseResult Admitted { get; } = new(Status: 200, Lease: null, Reason: null);
    internal static NativePhoneLeaseResult Leased(NativePhoneLease lease) => new(200, lease, null);
    internal static NativePhoneLeaseResult Unauthorized(string reason) => new(401, null, reason);
    internal static NativePhoneLeaseResult Conflict(string reason) => new(409, null, reason);
    internal static NativePhoneLeaseResult Unavailable(string reason) => new(503, null, reason);
}

internal sealed record NativePhoneLapseOutcome(bool Done, bool Terminal, string? Reason)
{
    /// <summary>
    /// Done and Terminal are never both true: Completed sets Done, Ended sets Terminal, and Retry
    /// sets neither.
    /// </summary>
    internal static NativePhoneLapseOutcome Completed(string? reason = null) => new(Done: true, Terminal: false, reason);
    internal static NativePhoneLapseOutcome Ended(string reason) => new(Done: false, Terminal: true, reason);
    internal static NativePhoneLapseOutcome Retry(string reason) => new(Done: false, Terminal: false, reason);
}

internal sealed record NativePhoneLeaseSnapshot(Guid LeaseId, DateTimeOffset ExpiresAt, bool Lapsed, bool Acting, int Attempts, string? FailedReason, string? LastOutcome);
