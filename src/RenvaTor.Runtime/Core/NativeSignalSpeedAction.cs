/*
 * Describes one speed action a rule produced for a signal, with its step, speed cap, flags,
 * evidence and JSON parameters.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record NativeSignalSpeedAction(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    int? Step,
    bool PrepareToStopAtNextSignal,
    bool ThroughTurnout,
    string ActionParamsJson,
    NativeOperatingRuleEvidence Evidence,
    decimal? MaximumSpeedMph = null,
    string ActionType = "SetSignalMaxSpeedStep",
    NativeOperatingRuleInvocation? Invocation = null);
