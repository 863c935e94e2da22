namespace RenvaTor.Runtime.Core;

/// <summary>
/// The cloud's refusal of one train-sync batch: its stable reason word and, when it sent one,
/// the error text to show with it.
/// </summary>
internal sealed record DesktopTrainSyncRefusal(string Reason, string? Error = null);
