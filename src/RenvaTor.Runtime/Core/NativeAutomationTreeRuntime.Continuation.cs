/*
 * Holds the resumable state of one automation tree run, with each kind of step state kept in its
 * own map keyed by an ordinal step-path string. Callers read and write each kind through
 * TryGet/Set/Clear members, and ClearFrom drops a path and everything beneath it from every map at
 * once. MergePass adds each pass's action counts to running totals, which TerminalSnapshot reports
 * in a result that has no traces. Cancel wipes step state but keeps those totals for
 * CancelledSnapshot, while Reset also zeroes the totals and first correlations.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

internal sealed class NativeAutomationTreeContinuation
{
    /// <summary>
    /// Jumps are counted per (steps path, label) within windows of 60,000 ms, which is one minute.
    /// </summary>
    private const long JumpWindowMilliseconds = 60_000;
    /// <summary>
    /// The 251st jump inside one window makes CountJump return false.
    /// </summary>
    private const int JumpLimit = 250;

    /// <summary>
    /// Position within each steps list; Cursor reports 0 for an absent path, so a new or cleared
    /// path starts at its first step.
    /// </summary>
    private readonly Dictionary<string, int> cursors = new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> deadlines = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ModuleFrame> modules = new(StringComparer.Ordinal);
    private readonly Dictionary<string, RepeatFrame> repeats = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string[]> parallels = new(StringComparer.Ordinal);
    private readonly Dictionary<string, int> selected = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> durations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (NativeAutomationRuleAction Action, DateTimeOffset ReleaseAtUtc)> momentary =
        new(StringComparer.Ordinal);
    private readonly Dictionary<string, DateTimeOffset> elapsedDeadlines = new(StringComparer.Ordinal);
    /// <summary>
    /// Only non-empty correlations are stored here, which HoldsRunning and RunningSteps rely on.
    /// </summary>
    private readonly Dictionary<string, (NativeAutomationRuleAction Action, Guid Correlation)> running = new(
        StringComparer.Ordinal);
    /// <summary>
    /// Keyed by pair, so the same label in two different step lists is counted separately.
    /// </summary>
    private readonly Dictionary<(string StepsPath, string Label), JumpFrame> jumps = new();
    /// <summary>
    /// The last value handed out by NextDrawOrdinal; Cancel and Reset set it back to zero.
    /// </summary>
    private long drawOrdinal;

    internal bool IsRunning { get; private set; }
    internal bool IsCancelled { get; private set; }
    internal int ActionCount { get; private set; }
    internal int AcceptedActionCount { get; private set; }
    internal int CommittedActionCount { get; private set; }
    internal int PendingActionCount { get; private set; }
    internal Guid? FirstActionCorrelationId { get; private set; }
    internal Guid? FirstPendingCorrelationId { get; private set; }

    /// <summary>
    /// Readers do not go through RequirePath; only the setters reject a null or empty path.
    /// </summary>
    internal int Cursor(string path) => cursors.TryGetValue(path, out var value) ? value : 0;

    internal void SetCursor(string path, int index) => cursors[RequirePath(path)] = index;
    /// <summary>
    /// Removes only this exact path; ClearFrom is needed to drop descendants too.
    /// </summary>
    internal void ClearCursor(string path) => cursors.Remove(path);
    internal bool TryGetDeadline(string path, out DateTimeOffset deadline) => deadlines.TryGetValue(path, out deadline);
    internal void SetDeadline(string path, DateTimeOffset deadline) => deadlines[RequirePath(path)] = deadline;
    internal void ClearDeadline(string path) => deadlines.Remove(path);

    internal bool TryGetModule(string path, out ModuleFrame frame) => modules.TryGetValue(path, out frame);

    internal void SetModule(string path, NativeRuleExpressionValue inputs, string scopeText)
    {
        ArgumentNullException.ThrowIfNull(inputs);
        ArgumentNullException.ThrowIfNull(scopeText);
        modules[RequirePath(path)] = new ModuleFrame(inputs, scopeText);
    }

    // Discards every path that is the named path or lies beneath it.
    internal void ClearFrom(string path)
    {
        // Called only to validate, so a bad path throws before any map is changed.
        RequirePath(path);
        RemoveUnder(cursors, path);
        RemoveUnder(deadlines, path);
        RemoveUnder(modules, path);
        RemoveUnder(repeats, path);
        RemoveUnder(parallels, path);
        RemoveUnder(selected, path);
        RemoveUnder(durations, path);
        RemoveUnder(momentary, path);
        RemoveUnder(elapsedDeadlines, path);
        RemoveUnder(running, path);
        // Jump keys are tuples, so RemoveUnder cannot take them and the same prefix rule is
        // applied to StepsPath here: clearing "/a" drops "/a" and "/a/b" but keeps "/ab", and "/"
        // drops every key that starts with "/".
        foreach (var key in jumps.Keys.Where(key =>
                     key.StepsPath == path || key.StepsPath.StartsWith(path == "/" ? "/" : path + "/", StringComparison.Ordinal)).ToArray())
        {
            jumps.Remove(key);
        }
    }

    internal bool TryGetRepeat(string path, out RepeatFrame frame) => repeats.TryGetValue(path, out frame);
    internal void SetRepeat(string path, int boundCount, int completed) =>
        repeats[RequirePath(path)] = new RepeatFrame(boundCount, completed);
    internal bool TryGetParallel(string path, out string[] statuses) => parallels.TryGetValue(path, out statuses);
    internal void SetParallel(string path, string[] statuses) => parallels[RequirePath(path)] = statuses;
    internal bool TryGetSelected(string path, out int index) => selected.TryGetValue(path, out index);
    internal void SetSelected(string path, int index) => selected[RequirePath(path)] = index;
    internal bool TryGetDurationTicks(string path, out long ticks) => durations.TryGetValue(path, out ticks);
    internal void SetDurationTicks(string path, long ticks) => durations[RequirePath(path)] = ticks;

    internal bool TryGetMomentary(string path, out NativeAutomationRuleAction action, out DateTimeOffset releaseAtUtc)
    {
        if (momentary.TryGetValue(path, out var frame))
        {
            (action, releaseAtUtc) = frame;
            return true;
        }
        // When absent, action is a null placeholder, so callers must check the return value first.
        action = null!;
        releaseAtUtc = default;
        return false;
    }

    internal void SetMomentary(string path, NativeAutomationRuleAction action, DateTimeOffset releaseAtUtc)
    {
        ArgumentNullException.ThrowIfNull(action);
        momentary[RequirePath(path)] = (action, releaseAtUtc);
    }

    internal void ClearMomentary(string path) => momentary.Remove(path);

    internal bool TryGetElapsedDeadline(string path, out DateTimeOffset deadline) =>
        elapsedDeadlines.TryGetValue(path, out deadline);
    internal void SetElapsedDeadline(string path, DateTimeOffset deadline) =>
        elapsedDeadlines[RequirePath(path)] = deadline;
    internal void ClearElapsedDeadline(string path) => elapsedDeadlines.Remove(path);

    internal bool TryGetRunning(string path, out NativeAutomationRuleAction action, out Guid correlation)
    {
        if (running.TryGetValue(path, out var frame))
        {
            (action, correlation) = frame;
            return true;
        }
        action = null!;
        correlation = Guid.Empty;
        return false;
    }

    internal void SetRunning(string path, NativeAutomationRuleAction action, Guid correlation)
    {
        ArgumentNullException.ThrowIfNull(action);
        // An empty Guid is refused, since a stored entry must carry a correlation that
        // HoldsRunning can match.
        if (correlation == Guid.Empty)
        {
            throw new ArgumentException("A running step needs its correlation.", nameof(correlation));
        }
        running[RequirePath(path)] = (action, correlation);
    }

    internal void ClearRunning(string path) => running.Remove(path);

    // One window of loop protection: the first jump inside it opens a fresh window, later
    // ones count against it and exhaust past the limit.
    internal bool CountJump(string stepsPath, string label, DateTimeOffset now)
    {
        // The path is validated before the label, and a null label throws.
        var slot = (RequirePath(stepsPath), label ?? throw new ArgumentNullException(nameof(label)));
        // Trace: a first jump at 0 s opens a window with count 1; jumps up to the 250th in that
        // minute return true, and the 251st returns false; a jump at 61 s is past the window and
        // starts over at 1. A gap of exactly 60 s is not greater, so it still counts in the old
        // window.
        if (!jumps.TryGetValue(slot, out var frame) ||
            now - frame.WindowStartedAtUtc > TimeSpan.FromMilliseconds(JumpWindowMilliseconds))
        {
            jumps[slot] = new JumpFrame(now, 1);
            return true;
        }
        // The count keeps rising past the limit, so every later jump in the same window returns
        // false; checked arithmetic throws on overflow.
        var count = checked(frame.Count + 1);
        jumps[slot] = frame with { Count = count };
        return count <= JumpLimit;
    }

    /// <summary>
    /// Scans every in-flight step, so the cost grows with the number of running entries.
    /// </summary>
    /// <summary>The momentary functions still switched on, by step path, for release when the run is dropped.</summary>
    internal IEnumerable<(string Path, NativeAutomationRuleAction Action)> Momentaries =>
        momentary.Select(row => (row.Key, row.Value.Action)).ToArray();

    /// <summary>The dispatched steps still answering "running", for release when the run is dropped.</summary>
    internal IEnumerable<(NativeAutomationRuleAction Action, Guid Correlation)> RunningSteps =>
        running.Values.ToArray();

    /// <summary>
    /// A linear scan over all running entries, matching on correlation alone.
    /// </summary>
    internal bool HoldsRunning(Guid correlation) => running.Values.Any(step => step.Correlation == correlation);

    /// <summary>
    /// Pre-increments, so the first call after construction, Cancel or Reset returns 1.
    /// </summary>
    internal long NextDrawOrdinal() => drawOrdinal = checked(drawOrdinal + 1);

    internal void MergePass(
        int actionCount,
        int acceptedActionCount,
        int committedActionCount,
        int pendingActionCount,
        Guid? firstActionCorrelationId,
        Guid? firstPendingCorrelationId)
    {
        // Totals accumulate across passes; checked arithmetic throws rather than wrapping.
        ActionCount = checked(ActionCount + actionCount);
        AcceptedActionCount = checked(AcceptedActionCount + acceptedActionCount);
        CommittedActionCount = checked(CommittedActionCount + committedActionCount);
        PendingActionCount = checked(PendingActionCount + pendingActionCount);
        // The ??= keeps the first non-empty correlation ever seen; a pass that reports null or
        // Guid.Empty leaves it unset, so a later pass can still fill it.
        FirstActionCorrelationId ??= firstActionCorrelationId is { } action && action != Guid.Empty ? action : null;
        FirstPendingCorrelationId ??= firstPendingCorrelationId is { } pending && pending != Guid.Empty ? pending : null;
    }

    internal void MarkRunning()
    {
        // Clears a cancel flag left by an earlier Cancel so the run can start again.
        IsCancelled = false;
        IsRunning = true;
    }

    internal void Cancel()
    {
        // Totals and first correlations survive here, unlike in Reset, so CancelledSnapshot can
        // still report them.
        IsCancelled = true;
        IsRunning = false;
        cursors.Clear();
        deadlines.Clear();
        modules.Clear();
        repeats.Clear();
        parallels.Clear();
        selected.Clear();
        durations.Clear();
        momentary.Clear();
        running.Clear();
        jumps.Clear();
        elapsedDeadlines.Clear();
        drawOrdinal = 0;
    }

    internal void Reset()
    {
        IsRunning = false;
        IsCancelled = false;
        ActionCount = 0;
        AcceptedActionCount = 0;
        CommittedActionCount = 0;
        PendingActionCount = 0;
        FirstActionCorrelationId = null;
        FirstPendingCorrelationId = null;
        cursors.Clear();
        deadlines.Clear();
        modules.Clear();
        repeats.Clear();
        parallels.Clear();
        selected.Clear();
        durations.Clear();
        momentary.Clear();
        running.Clear();
        jumps.Clear();
        elapsedDeadlines.Clear();
        drawOrdinal = 0;
    }

    /// <summary>
    /// Trace and read arrays are empty and the positional numbers are zero; only the invocation
    /// totals and first correlations come from this object.
    /// </summary>
    internal NativeAutomationTreeResult TerminalSnapshot(string status, string reason)
    {
        return new NativeAutomationTreeResult(
            status,
            reason,
            ImmutableArray<NativeAutomationTreeNodeTrace>.Empty,
            0,
            ImmutableArray<NativeRuleExpressionRead>.Empty,
            0,
            0,
            0,
            null)
        {
            FirstActionCorrelationId = FirstActionCorrelationId,
            FirstPendingCorrelationId = FirstPendingCorrelationId,
            InvocationActionCount = ActionCount,
            InvocationAcceptedActionCount = AcceptedActionCount,
            InvocationCommittedActionCount = CommittedActionCount,
            InvocationPendingActionCount = PendingActionCount
        };
    }

    internal NativeAutomationTreeResult CancelledSnapshot() => TerminalSnapshot("cancelled", "automation_tree_retired");

    private static string RequirePath(string path)
    {
        // Only null or empty is refused; a whitespace path passes.
        if (!String.IsNullOrEmpty(path))
        {
            return path;
        }
        throw new ArgumentException("automation_tree_invalid", nameof(path));
    }

    private static void RemoveUnder<T>(Dictionary<string, T> map, string path)
    {
        // The root covers every path, so the whole map is cleared without scanning.
        if (path == "/")
        {
            map.Clear();
            return;
        }
        // Adding the separator keeps siblings that share a prefix, such as "/ab" under "/a", from
        // being removed.
        var prefix = path + "/";
        // Keys are copied with ToArray first because a dictionary cannot be changed while it is
        // being enumerated.
        foreach (var key in map.Keys.Where(key => key == path || key.StartsWith(prefix, StringComparison.Ordinal)).ToArray())
        {
            map.Remove(key);
        }
    }

    /// <summary>
    /// Yields "True" or "False" from IsRunning alone.
    /// </summary>
    public override string ToString() => IsRunning.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Module inputs and scope text for a path; SetModule refuses a null for either.
    /// </summary>
    internal readonly record struct ModuleFrame(NativeRuleExpressionValue Inputs, string ScopeText);

    /// <summary>
    /// Repeat bound and the number of completed repetitions for a path.
    /// </summary>
    internal readonly record struct RepeatFrame(int BoundCount, int Completed);

    /// <summary>
    /// Start of the current jump window and the jumps counted within it.
    /// </summary>
    internal readonly record struct JumpFrame(DateTimeOffset WindowStartedAtUtc, int Count);
}
