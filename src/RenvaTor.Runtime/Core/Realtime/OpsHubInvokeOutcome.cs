namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// How one result-carrying hub invocation ended. When Completed, Result is the decoded return
/// value (null for a void hub method); otherwise Error is the hub's own error payload, verbatim,
/// and is empty when nothing was sent.
/// </summary>
internal sealed record OpsHubInvokeOutcome(bool Completed, object? Result, string Error);
