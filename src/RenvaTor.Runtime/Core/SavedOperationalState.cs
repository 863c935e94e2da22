/*
 * Immutable snapshot of a layout's running state. It is keyed by LayoutId and stamped with its
 * capture time, and holds saved entries for trains, blocks, turnouts, devices, consists, rules,
 * counters, flagmen and schedule runs, plus fast-clock settings and the last device reset.
 */
using System.Collections.Immutable;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record SavedOperationalState(
    Guid LayoutId,
    DateTimeOffset CapturedAtUtc,
    ImmutableArray<SavedTrainState> Trains,
    ImmutableArray<SavedBlockState> Blocks,
    ImmutableArray<SavedTurnoutState> Turnouts,
    ImmutableArray<SavedMovableDeviceState> MovableDevices,
    DateTimeOffset FastClockTime,
    float FastClockRatio,
    bool FastClockRunning,
    ImmutableArray<SavedConsistState> Consists,
    Guid LastDeviceResetId,
    string LastDeviceResetOutcome,
    ImmutableArray<SavedDeviceResetFailure> DeviceResetFailures,
    ImmutableArray<SavedRuleLatchState> RuleLatches,
    ImmutableArray<SavedCounterState> Counters,
    ImmutableArray<SavedFlagmanState> Flagmen,
    ImmutableArray<SavedScheduleRunState> ScheduleRuns)
{
    /// <summary>
    /// These four collections sit outside the positional constructor and default to empty, so
    /// omitting them in an initializer or with-expression gives empty arrays rather than default
    /// ImmutableArray values.
    /// </summary>
    internal ImmutableArray<SavedControlState> Controls { get; init; } =
        [];

    internal ImmutableArray<SavedSignalAspectState> SignalAspects { get; init; } =
        [];

    internal ImmutableArray<SavedBlockEndLockState> BlockEndLocks { get; init; } =
        [];

    internal ImmutableArray<SavedSharedBlockState> SharedBlocks { get; init; } =
        [];
}
