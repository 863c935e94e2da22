namespace NorraTia.App.Services;

/// <summary>
/// The answer to an assignment: accepted on an address with the engine's verdict, or the reason and
/// where it came from.
/// </summary>
public sealed record AssignThrottleResultView(bool Accepted, int VirtualAddress, string? Verdict = null, string? Reason = null, ThrottleOutcomeOrigin ReasonOrigin = ThrottleOutcomeOrigin.Host);
