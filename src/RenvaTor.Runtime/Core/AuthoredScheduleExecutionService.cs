/*
 * Immutable records describing a schedule member with its per-direction flags, timings, event
 * operations by slot, an entry condition tree and side settings.
 */
using RenvaTor.Runtime.Contracts;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core;

internal sealed record AuthoredScheduleMember(
    Guid MemberId,
    Guid BlockId,
    bool StartForward,
    bool StartReverse,
    bool DestinationForward,
    bool DestinationReverse,
    bool UsageForward,
    bool UsageReverse,
    bool CriticalSection,
    int WaitingTimeMs,
    int AdditionalStartDelayMs,
    string ConditionJson,
    ImmutableDictionary<string, string> Events,
    JsonElement Data,
    string UnsupportedReason)
{
    internal RuleConditionTree EntryCondition { get; init; }

    /// <summary>
    /// A slot that is missing and a slot mapped to an empty string both return null.
    /// </summary>
    internal string? OperationsAt(string slot) => Events.TryGetValue(slot, out var value) && !string.IsNullOrEmpty(value) ? value : null;

    internal AuthoredScheduleSides Sides { get; init; }
}

internal sealed record AuthoredScheduleSides(bool StartA, bool StartB, bool DestinationA, bool DestinationB, bool UsageA, bool UsageB)
{
    /// <summary>
    /// Picks a side flag by end: 1 returns b, 2 returns a, and any other value, null included,
    /// needs both, so Side(true, false, null) is false.
    /// </summary>
    internal static bool Side(bool a, bool b, int? end) => end == 1 ? b : end == 2 ? a : a && b;
}

internal sealed record AuthoredScheduleOperation(string Domain, string TargetId, string ActionJson, JsonElement Data);
