/*
 * Kinds of rule dependency and queued rule event; a level-triggered rule is sampled when an
 * event's kind and target match a dependency.
 */
namespace RenvaTor.Runtime.Core;

internal enum NativeAutomationRuleDependencyKind
{
    AccumulatorThreshold,
    Block,
    Clock,
    Control,
    ControlChange,
    Counter,
    CounterChange,
    CrossRule,
    Flagman,
    MarkerReached,
    Method,
    OperationEvent,
    Route,
    Schedule,
    Scheduled,
    Sensor,
    Signal,
    StateCondition,
    Turnout,
    TurnoutSet,
    VirtualContact,
}
