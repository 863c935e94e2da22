/*
 * Immutable record of one rolling-stock usage entry: session, scale-mile delta, run seconds and
 * time.
 */
using System;

namespace RenvaTor.Runtime.Core
{
    internal sealed record UnitUsageFact(
        Guid RollingStockId,
        Guid SessionId,
        decimal ScaleMilesDelta,
        int RunSeconds,
        DateTimeOffset OccurredAt);
}
