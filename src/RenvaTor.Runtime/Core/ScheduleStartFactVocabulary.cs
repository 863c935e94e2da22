using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using ExpressionValueKind = RenvaTor.Runtime.Core.NativeRuleExpressionValueKind;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Names of the facts a schedule start gate may check, as ScheduleStartFacts projects them, and
/// the value kinds each fact may take.
/// </summary>
internal static class ScheduleStartFactVocabulary
{
    internal const string EditMode = "railroad.editMode";
    internal const string AllLocked = "schedules.allLocked";
    internal const string Pending = "schedules.pending";
    internal const string PendingLimit = "schedules.pendingLimit";
    internal const string Decommissioned = "schedule.decommissioned";
    internal const string StartCondition = "schedule.startCondition";
    internal const string StartOldestTrain = "schedule.startOldestTrain";

    /// <summary>
    /// Keys match ordinally, so case must be exact. Pending is the only fact that is never Null.
    /// </summary>
    internal static FrozenDictionary<string, ExpressionValueKind[]> Facts { get; } =
        new Dictionary<string, ExpressionValueKind[]>(StringComparer.Ordinal)
        {
            [EditMode] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [AllLocked] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [Pending] = [ExpressionValueKind.Number],
            [PendingLimit] = [ExpressionValueKind.Number, ExpressionValueKind.Null],
            [Decommissioned] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
            [StartCondition] = [ExpressionValueKind.String, ExpressionValueKind.Null],
            [StartOldestTrain] = [ExpressionValueKind.Boolean, ExpressionValueKind.Null],
        }.ToFrozenDictionary(StringComparer.Ordinal);
}
