/*
 * Immutable node capability outcome with an optional reason that is null when omitted.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NodeCapabilityAnswer(
    NodeCapabilityOutcome Outcome,
    string? Reason = null);
