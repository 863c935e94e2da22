/*
 * Holds one finished braking observation as an immutable value: which variant it came from, its
 * scope, direction and timing, the command outcomes, and the gathered evidence.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Record equality compares the ImmutableArray fields by their underlying array, so two summaries
/// holding equal commands in separate arrays are not equal.
/// </summary>
public sealed record LocomotiveBrakingObservationSummary(
    Guid ObservationId,
    Guid SourceVariantId,
    BrakingCaptureScope Scope,
    bool TrainForward,
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    ImmutableArray<BrakingCommandOutcome> RunningCommands,
    ImmutableArray<BrakingCommandOutcome> ServiceStopCommands,
    BrakingDirectedReference Reference,
    BrakingRestEvidence Rest,
    BrakingLoadEvidence Load);
