/*
 * Immutable records carry one layout's state within a session, as turnout, block, signal and train
 * entries tagged with a last sequence number.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// BlockId is nullable, so a train may have no block.
/// </summary>
public sealed record CloudOpsTrainState(
    Guid TrainId,
    string Name,
    int Speed,
    string Direction,
    Guid? BlockId);

/// <summary>
/// Record equality compares ImmutableArray members by their backing array, not their contents, so
/// two equal-looking states can compare unequal.
/// </summary>
public sealed record CloudOpsLayoutState(
    Guid SessionId,
    Guid LayoutId,
    long LastSequenceNumber,
    ImmutableArray<CloudOpsStateEntry> TurnoutPositions,
    ImmutableArray<CloudOpsBlockEntry> BlockOccupancy,
    ImmutableArray<CloudOpsStateEntry> SignalAspects,
    ImmutableArray<CloudOpsTrainState> Trains);
