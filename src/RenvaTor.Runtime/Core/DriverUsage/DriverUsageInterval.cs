using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>
/// One flushed summary interval.
/// </summary>
internal sealed record DriverUsageInterval(Guid OrganizationId, string DriverId, DateTimeOffset PeriodStart,
    DateTimeOffset PeriodEnd, int MinutesConnected, int ConnectCount, int ErrorCount, ImmutableArray<DriverUsageCounter> Counters);
