namespace RenvaTor.Runtime.Core;

/// <summary>
/// A clock frozen at one observed instant, so every time-dependent check of one capture judges the
/// same moment. The instant is kept in UTC.
/// </summary>
internal sealed class CapturedUtcTimeProvider(DateTimeOffset observedAtUtc) : TimeProvider
{
    private readonly DateTimeOffset instant = observedAtUtc.ToUniversalTime();

    public override DateTimeOffset GetUtcNow() => instant;
}
