/*
 * Carries optional lookup delegates keyed by string identifiers that rule evaluation can query.
 * Any property may be left null. Nullable results let a lookup give no answer rather than a
 * definite true, false, code or number.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>Read-only simulator facts and external inputs used by Rule evaluation.</summary>
internal sealed record RuleConditionContext
{
    internal Func<string, bool?>? IsSensorActive { get; init; }
    internal Func<string, bool?>? IsBlockOccupied { get; init; }
    internal Func<string, bool?>? IsTurnoutReverse { get; init; }
    internal Func<string, string?>? SignalAspectCode { get; init; }
    internal Func<string, bool?>? IsRouteLocked { get; init; }
    internal Func<string, bool?>? IsTurnoutSetSet { get; init; }
    internal Func<string, bool?>? IsScheduleRunning { get; init; }
    internal Func<string, bool?>? IsScheduleActiveOutward { get; init; }
    internal Func<string, bool?>? IsFlagmanOn { get; init; }
    internal Func<string, bool?>? IsVirtualContactOn { get; init; }
    internal Func<string, bool?>? IsCounterOn { get; init; }
    internal Func<string, bool?>? IsSwitchOn { get; init; }
    internal Func<string, bool?>? IsPushButtonPressed { get; init; }
    /// <summary>
    /// Returns a numeric count, whereas IsCounterOn only gives an on or off state.
    /// </summary>
    internal Func<string, int?>? CounterValue { get; init; }
    internal Func<string, string?>? MethodOfOperationCode { get; init; }
}
