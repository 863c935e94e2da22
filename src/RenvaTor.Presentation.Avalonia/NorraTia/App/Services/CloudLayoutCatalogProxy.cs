using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services;

/// <summary>A parent-owned session grant held for the whole Operate activity.</summary>
public sealed record ActiveSessionContext(
    Guid OpsSessionId,
    Guid LayoutId,
    long LeaseGeneration,
    OperateSessionAdmissionReceipt? AdmissionReceipt = null);

/// <summary>Whether a Parent activation attempt actually relinquished prior write authority.</summary>
public sealed record SessionContextActivation(
    bool Success,
    string? Error,
    bool MayStartFreshAdmission = false)
{
    public static readonly SessionContextActivation Ok = new(true, null);
    /// <summary>
    /// MayStartFreshAdmission is false unless the caller opts in.
    /// </summary>
    public static SessionContextActivation Fail(string error, bool mayStartFreshAdmission = false)
        => new(false, error, mayStartFreshAdmission);
}

/// <summary>Whether a shutdown-safe Parent release was actually confirmed.</summary>
public sealed record SessionContextRelease(bool Success, string? Error)
{
    public static readonly SessionContextRelease Ok = new(true, null);
    public static SessionContextRelease Fail(string error) => new(false, error);
}

/// <summary>
/// Typed result of a Parent session resume. Expected outcomes are values,
/// not exceptions; <paramref name="Active"/> says whether the Parent
/// authority container acquired the new session.
/// </summary>
public sealed record SessionContextResult(
    bool Accepted,
    long LeaseGeneration,
    bool Active = false,
    string? Reason = null,
    Guid? SessionId = null,
    Guid? LayoutId = null,
    OperateSessionAdmissionReceipt? AdmissionReceipt = null)
{
    /// <summary>
    /// A refusal always carries generation 0 and Active false, so it can never pass as a held
    /// lease.
    /// </summary>
    public static SessionContextResult Refused(string reason) => new(false, 0, false, reason);
}

/// <summary>
/// Owns the Parent-side proof that a Child session holds its exact Layout
/// lease. Revoking cancels the token so in-flight work observes the loss of
/// authority; disposing releases the underlying cancellation source.
/// </summary>
public sealed class HeldSessionContext(Guid opsSessionId, Guid layoutId, long leaseGeneration) : IDisposable
{
    private int _disposed;
    private readonly CancellationTokenSource _revocation = new();

    public Guid OpsSessionId { get; } = opsSessionId;
    public Guid LayoutId { get; } = layoutId;
    public long LeaseGeneration { get; } = leaseGeneration;
    /// <summary>
    /// Read this before Dispose, because a disposed source throws on Token access.
    /// </summary>
    public CancellationToken CancellationToken => _revocation.Token;
    /// <summary>
    /// A lease generation of zero or less, or an empty session or layout id, never counts as held.
    /// A default-constructed context is therefore not held.
    /// </summary>
    public bool IsHeld => OpsSessionId != Guid.Empty && LayoutId != Guid.Empty && LeaseGeneration > 0;

    /// <summary>Publish proof of authority loss for all in-flight Child work.</summary>
    public void Revoke()
    {
        // The disposed flag is checked first because cancelling a disposed source throws. After
        // Dispose, Revoke does nothing and cancels nothing.
        if (Volatile.Read(ref _disposed) == 0) _revocation.Cancel();
    }

    public void Dispose()
    {
        // The exchange lets only the first of any repeated or concurrent Dispose calls dispose the
        // source.
        if (Interlocked.Exchange(ref _disposed, 1) == 0) _revocation.Dispose();
    }
}

/// <summary>
/// Outcome of a Parent-owned catalog refresh.
/// </summary>
public sealed record LayoutRefreshResult(
    LayoutRefreshOutcome Outcome,
    string Message,
    string? ReasonCode = null);
