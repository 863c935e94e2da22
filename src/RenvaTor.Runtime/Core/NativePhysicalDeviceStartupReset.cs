using System.Buffers.Binary;
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Snapshot of one reset run, identified by ResetId, with total and completed command counts, the
/// device currently being handled (null when there is none) and the failures gathered so far.
/// </summary>
internal sealed record NativePhysicalDeviceResetProgress(
    Guid ResetId,
    string Trigger,
    string Phase,
    int TotalCommands,
    int CompletedCommands,
    string? CurrentDeviceId,
    string? CurrentDeviceName,
    ImmutableArray<NativePhysicalDeviceResetFailure> Failures);

/// <summary>
/// Holds what a startup reset for one layout should command: turnouts and movables, plus failures
/// kept apart from them.
/// </summary>
internal sealed record NativePhysicalDeviceResetPlan(
    Guid LayoutId,
    string StartupPolicy,
    ImmutableArray<NativePhysicalDeviceResetTurnout> Turnouts,
    ImmutableArray<NativePhysicalDeviceResetMovable> Movables,
    ImmutableArray<NativePhysicalDeviceResetFailure> Failures)
{
    /// <summary>
    /// Counts one command per turnout and per movable, so 3 turnouts and 2 movables give 5;
    /// failures add nothing.
    /// </summary>
    internal int TotalCommands => Turnouts.Length + Movables.Length;
}

internal sealed record NativePhysicalDeviceResetFailure(
    string DeviceId,
    string Name,
    string DeviceKind,
    Guid ConnectionId,
    int Address,
    string Reason);

/// <summary>
/// Unlike a failure, this record keys the device by Guid and carries the TargetPosition to command.
/// </summary>
internal sealed record NativePhysicalDeviceResetMovable(
    Guid DeviceId,
    string Name,
    string Kind,
    Guid ConnectionId,
    int Address,
    int TargetPosition,
    string Reason);
