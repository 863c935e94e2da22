/*
 * Immutable records carry the outcome of evaluating a native automation tree. An argument pairs a
 * name and its text with a rule expression. A result holds a status word, a reason, per-node
 * traces and expression reads with their counts, and a failure reason. Each node trace records a
 * path, kind, status and optional module, scope, target and correlation ids.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeAutomationTreeArgument(
    string Name,
    string Text,
    NativeRuleExpression Expression);

internal sealed record NativeAutomationTreeResult(
    string Status,
    string Reason,
    ImmutableArray<NativeAutomationTreeNodeTrace> Nodes,
    int NodeCount,
    ImmutableArray<NativeRuleExpressionRead> Reads,
    int ReadCount,
    int ActionCount,
    int AcceptedActionCount,
    string FailureReason)
{
    // Status word set: Success / False / Unavailable / Refused / Pending /
    // Interrupted / Running / Cancelled.
    internal const string Success = "success";
    internal const string False = "false";
    internal const string Unavailable = "unavailable";
    internal const string Refused = "refused";
    internal const string Pending = "pending";
    internal const string Interrupted = "interrupted";
    internal const string Running = "running";
    internal const string Cancelled = "cancelled";

    /// <summary>
    /// These counters and ids sit outside the positional parameters and are init-only, so a result
    /// built without them keeps zero counts and null ids.
    /// </summary>
    internal int CommittedActionCount { get; init; }
    internal int PendingActionCount { get; init; }
    internal Guid? FirstPendingCorrelationId { get; init; }
    internal Guid? FirstActionCorrelationId { get; init; }
    internal int InvocationActionCount { get; init; }
    internal int InvocationAcceptedActionCount { get; init; }
    internal int InvocationCommittedActionCount { get; init; }
    internal int InvocationPendingActionCount { get; init; }
}

internal sealed record NativeAutomationTreeNodeTrace(
    string Path,
    string Kind,
    string Status,
    string Reason,
    Guid? ModuleId,
    Guid? ScopeId,
    string? ActionType,
    Guid? TargetId,
    Guid? CorrelationId)
{
    /// <summary>
    /// Init-only and null unless set, so positional construction leaves it empty.
    /// </summary>
    internal string? TargetResourceId { get; init; }
}
