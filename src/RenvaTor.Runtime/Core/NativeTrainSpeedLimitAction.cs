/*
 * Holds one speed-limit rule action: its rule identity, citation details, raw and authored
 * parameters, optional step and mph limits, a block-limit flag and evidence.
 */
using System.Collections.Concurrent;
using System.Collections.Frozen;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeTrainSpeedLimitAction(
    Guid RuleId,
    Guid? RulebookId,
    Guid? OverrideId,
    string RuleNumber,
    string Name,
    string ActionType,
    string Citation,
    string Edition,
    string Era,
    string Jurisdiction,
    string ActionParamsJson,
    string AuthoredReason,
    int? MaximumStep,
    decimal? MaximumSpeedMph,
    bool UsesBlockSpeedLimit,
    NativeOperatingRuleEvidence? Evidence);
