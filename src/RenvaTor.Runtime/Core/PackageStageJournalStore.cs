namespace RenvaTor.Runtime.Core;

/// <summary>
/// The journal of package stages (a package being installed over, or rolled back to, the active
/// layout). While a stage for a layout is open, ordinary admission to that layout is fenced; only
/// the transition that holds the stage's activation (or rollback) token may read it. All checks
/// run under the journal's exclusive gate, which callers also take around their own reads.
/// </summary>
internal sealed class PackageStageJournalStore
{
    internal const string StagePendingReason = "package_stage_pending";
    internal const string TransitionTokenReason = "package_transition_token_invalid";

    private readonly object gate = new();
    private readonly List<PackageStageRecord> records = [];

    internal PackageStageJournalStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        Root = root;
    }

    internal string Root { get; }

    internal T ExecuteExclusive<T>(Func<T> work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (gate) return work();
    }

    internal void ExecuteExclusive(Action work)
    {
        ArgumentNullException.ThrowIfNull(work);
        lock (gate) work();
    }

    /// <summary>
    /// Why ordinary admission to <paramref name="layout"/> is fenced, or null. A stage counts while
    /// it is open and, when an observation time is given, not yet expired at that time.
    /// </summary>
    internal string? AdmissionFence(Guid layout, DateTimeOffset? observedAtUtc = null)
    {
        lock (gate)
            return records.Any(row => row.LayoutId == layout && Open(row, observedAtUtc)) ? StagePendingReason : null;
    }

    /// <summary>
    /// Null when an open stage of <paramref name="layout"/> carries <paramref name="token"/> as its
    /// activation token (or, when restoring the previous package, its rollback token).
    /// </summary>
    internal string? TransitionAdmissionFence(Guid layout, string token, bool restoringPrevious)
    {
        if (string.IsNullOrEmpty(token)) return TransitionTokenReason;
        lock (gate)
            return records.Any(row => row.LayoutId == layout && Open(row, null)
                && string.Equals(restoringPrevious ? row.RollbackToken : row.ActivationToken, token, StringComparison.Ordinal))
                ? null : TransitionTokenReason;
    }

    private static bool Open(PackageStageRecord row, DateTimeOffset? observedAtUtc) =>
        row.State != PackageStageState.Passive && (observedAtUtc is not { } at || row.ExpiresAtUtc > at);
}
