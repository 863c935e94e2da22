namespace RenvaTor.Runtime.Core;

/// <summary>
/// One problem found while deriving the signal topology: its reason code, the node it concerns, and
/// the mast it concerns (null: it applies to the whole layout).
/// </summary>
internal sealed record SignalTopologyIssue(string Reason, string? NodeId, string? MastId = null);
