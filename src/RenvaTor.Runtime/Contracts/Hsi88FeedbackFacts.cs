namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Immutable telemetry facts for the attachment-only HSI-88 transport surface.
/// </summary>
public sealed record Hsi88FeedbackFacts(
    string Firmware,
    int LeftModules,
    int MiddleModules,
    int RightModules,
    int KnownInputs,
    long Polls,
    DateTimeOffset? LastPollUtc,
    DateTimeOffset? LastChangeUtc);
