/*
 * Per-node turntable snapshot in which the position and the target may be absent.
 */
using System;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record SimulatedTurntableObservation(
    Guid NodeId,
    decimal? Position,
    int? Target,
    bool Moving);
