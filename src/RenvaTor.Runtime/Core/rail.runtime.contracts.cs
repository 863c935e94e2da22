/*
 * Two positional records that carry fixed identifiers and names, and compare by value.
 */
using System;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalAutomationSignalHold(Guid RuleId, string HoldKey, Guid SignalNodeId);

/// <summary>
/// Equality compares all five values, including both names and BlockIsSource.
/// </summary>
internal sealed record NativePhysicalBlockEnd(
    Guid EdgeId,
    Guid NeighbourNodeId,
    string NeighbourName,
    string PortName,
    bool BlockIsSource);
