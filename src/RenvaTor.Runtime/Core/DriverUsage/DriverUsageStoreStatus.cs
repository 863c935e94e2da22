/*
 * Holds a snapshot of driver usage store counts, the last upload's time and reason, and each
 * driver's state.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.DriverUsage;

internal sealed record DriverUsageStoreStatus(
    int PendingConfigurationEvents,
    int PendingUsageEvents,
    int UploadedEvents,
    DateTimeOffset? LastUploadAtUtc,
    string LastUploadReason,
    ImmutableArray<DriverUsageDriverState> Drivers);
