namespace NorraTia.App.Services;

/// <summary>
/// One quiesce status poll: whether it succeeded, and the gates that still hold a switch back.
/// Gates mean nothing when the poll failed.
/// </summary>
public sealed record QuiesceStatusView(bool PollSucceeded, IReadOnlyList<string> Gates);
