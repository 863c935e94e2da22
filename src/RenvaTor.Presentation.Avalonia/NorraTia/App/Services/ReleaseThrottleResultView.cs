namespace NorraTia.App.Services;

/// <summary>
/// The answer to a release, with the reason when it was not released.
/// </summary>
public sealed record ReleaseThrottleResultView(ThrottleReleaseOutcome Outcome, string? Reason = null);
