/*
 * Binds one rule invocation to a shared rule memory store and a tree continuation: cooldown
 * checks, reservations and arming go to the store under the fixed rule index, while draw ordinals
 * come from the continuation.
 */
namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationTreeMemory(
    NativeAutomationRuleMemoryStore store,
    int ruleIndex,
    Guid layoutId,
    Guid ruleId,
    long invocationOrdinal,
    NativeAutomationTreeContinuation continuation,
    INativeAutomationRandomSource? random = null)
{
    private readonly NativeAutomationRuleMemoryStore store = store ?? throw new ArgumentNullException(nameof(store));
    private readonly NativeAutomationTreeContinuation continuation = continuation ?? throw new ArgumentNullException(nameof(continuation));

    /// <summary>
    /// Runs after the null checks on store and continuation, so an empty layout or rule id, or an
    /// ordinal of zero or below, throws here.
    /// </summary>
    public Guid LayoutId { get; } = layoutId == Guid.Empty || ruleId == Guid.Empty || invocationOrdinal <= 0
        ? throw new ArgumentException("automation_rule_memory_invalid")
        : layoutId;
    public Guid RuleId { get; } = ruleId;
    public long InvocationOrdinal { get; } = invocationOrdinal;
    /// <summary>
    /// Without an injected source, an unseeded NativeAutomationRandomSource over Random.Shared is
    /// used, so its draws are not reproducible.
    /// </summary>
    public INativeAutomationRandomSource Random { get; } = random ?? new NativeAutomationRandomSource();
    public DateTimeOffset? ElapsedUtc { get; init; }

    /// <summary>
    /// Draw ordinals come from the continuation, not from Random.
    /// </summary>
    public long NextDrawOrdinal() => continuation.NextDrawOrdinal();

    public bool IsBlocked(string path, Guid scopeId, DateTimeOffset now) =>
        store.IsBlocked(ruleIndex, path, scopeId, now);

    public string ReserveCooldown(string path, Guid scopeId) =>
        store.ReserveCooldown(ruleIndex, path, scopeId);

    public void ArmCooldown(string path, Guid scopeId, DateTimeOffset readyAtUtc) =>
        store.ArmCooldown(ruleIndex, path, scopeId, readyAtUtc);

    public void ReleaseReservation(string path, Guid scopeId) =>
        store.ReleaseReservation(ruleIndex, path, scopeId);

    public void ReleaseReservations() => store.ReleaseReservations(ruleIndex);
}
