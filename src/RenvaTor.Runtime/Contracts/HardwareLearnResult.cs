/*
 * Immutable records for a learn operation's outcome, target options, suggestions, bindings and
 * counts keyed by Kind; each record compares by value.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Success and Accepted are independent flags, returned alongside the Learn snapshot and
/// ErrorMessage.
/// </summary>
public sealed record HardwareLearnResult(
    bool Success,
    bool Accepted,
    HardwareLearnSessionSnapshot Learn,
    string ErrorMessage);

public sealed record HardwareLearnTargetOption(
    Guid TargetId,
    string Label,
    string CanonicalAddress);

public sealed record HardwareLearnSuggestedTarget(
    Guid TargetId,
    string Label,
    string CanonicalAddress,
    string MatchReason);

public sealed record HardwareLearnBoundTarget(
    Guid TargetId,
    string Label,
    bool Placed);

public sealed record HardwareLearnKindCount(
    string Kind,
    int Total,
    int NeedsReview,
    int Bound);
