/*
 * Pairs a rolling stock identifier with the maximum number of baggage pieces it holds.
 */
using System;

namespace RenvaTor.Runtime.Contracts;

public sealed record SimulationBaggageCapacity(
    Guid RollingStockId,
    int MaximumPieces);
