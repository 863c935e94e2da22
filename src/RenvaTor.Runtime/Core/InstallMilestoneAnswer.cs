/*
 * Immutable result pairing an install milestone outcome with a reason and operator message, both
 * null unless passed.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record InstallMilestoneAnswer(
    InstallMilestoneOutcome Outcome,
    string? Reason = null,
    string? OperatorMessage = null);
