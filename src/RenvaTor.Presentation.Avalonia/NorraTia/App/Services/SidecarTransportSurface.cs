/*
 * Groups seven strings, one per named sidecar transport outcome, into one immutable value.
 */
namespace NorraTia.App.Services;

/// <summary>
/// As a positional record, two instances are equal when all seven strings match.
/// </summary>
public sealed record SidecarTransportSurface(
    string NothingWasSent,
    string AnswerNotUsed,
    string OutcomeUnknown,
    string EngineRefused,
    string UnknownNextStep,
    string RetryLower,
    string RetrySentence);
