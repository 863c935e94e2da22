/*
 * Two immutable positional records carry data only, with no checks on any value.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// FailureCount is stored apart from Failures, so nothing here keeps it equal to the array's
/// length.
/// </summary>
public sealed record PhysicalStartupResetProgress(
    Guid ResetId,
    string Trigger,
    string Phase,
    int TotalCommands,
    int CompletedCommands,
    string CurrentDeviceName,
    int FailureCount,
    ImmutableArray<PhysicalStartupDeviceFailure> Failures);

public sealed record PhysicalStartupResult(
    bool Success,
    PhysicalStartupSnapshot Startup,
    string ErrorMessage);
