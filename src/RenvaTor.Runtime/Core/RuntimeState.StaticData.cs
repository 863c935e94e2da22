/*
 * Keeps per-rule runtime memory for automation rules: invocation counters, scheduled-through
 * minutes, enabled overrides, consumed accumulator-threshold markers and cooldowns keyed by rule
 * position, path and scope. The store holds parallel arrays sized once from the rule definitions,
 * and every method addresses a rule by its index in that list. All optional state is charged
 * against a running byte estimate capped at MaximumStateBytes, and mutators report invalid input
 * or an exhausted budget as a reason string or an InvalidDataException. Cooldowns take two steps:
 * ReserveCooldown charges bytes and holds a slot, then ArmCooldown sets its ready time or
 * ReleaseReservation(s) refunds it. Capture emits rows for rules with non-default state in a fixed
 * order, and Restore loads such rows back.
 */
using System.Collections.Immutable;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Serialized row for one rule; the three optional properties are left out of JSON when null, so a
/// row carries only state that differs from defaults. Capture fills Enabled only with an override
/// that differs from the rule's initial value.
/// </summary>
internal sealed record NativeAutomationRuleMemoryState(
    Guid RuleId,
    long InvocationOrdinal,
    ImmutableArray<NativeAutomationCooldownState> Cooldowns)
{
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateTimeOffset? ScheduledThroughUtc { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? Enabled { get; init; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public NativeAutomationAccumulatorThresholdMarker? AccumulatorThreshold { get; init; }
}

internal sealed class NativeAutomationRuleMemoryStore
{
    /// <summary>
    /// Byte constants are accounting charges added to usedBytes per piece of state, not measured
    /// serialized sizes.
    /// </summary>
    internal const int MaximumRecords = 4096;
    internal const int MaximumCooldowns = 4096;
    internal const int MaximumPathLength = 512;
    internal const int MaximumStateBytes = 1_048_576;
    internal const int MetadataReserveBytes = 2048;
    internal const int RuleRecordBytes = 192;
    internal const int ScheduledRecordBytes = 48;
    internal const int EnabledOverrideBytes = 16;
    internal const int ThresholdMarkerFixedBytes = 64;
    internal const int CooldownFixedBytes = 128;
    internal const int CurrentMetadataVersion = 5;
    /// <summary>
    /// Reason codes returned by the mutators or used as InvalidDataException messages.
    /// </summary>
    internal const string OverflowReason = "automation_rule_invocation_overflow";
    internal const string LimitReason = "automation_rule_memory_limit";
    internal const string InvalidReason = "automation_rule_memory_invalid";
    internal const string UnknownReason = "automation_rule_memory_unknown";
    internal const string DuplicateReason = "automation_rule_memory_duplicate";
    /// <summary>
    /// Parallel arrays, all of length rules.Length, indexed by the rule's position in the
    /// constructor's list.
    /// </summary>
    private readonly Guid[] identities;
    private readonly long[] ordinals;
    private readonly bool[] scheduled;
    private readonly bool[] threshold;
    private readonly string?[] thresholdAddresses;
    private readonly NativeAutomationAccumulatorThresholdMarker?[] thresholdMarkers;
    private readonly bool[] initialEnabled;
    private readonly bool?[] overrides;
    private readonly DateTimeOffset?[] scheduledThrough;
    /// <summary>
    /// Armed cooldowns map to their ready time; reserved holds keys already charged but not yet
    /// armed. ReserveCooldown caps their combined count at MaximumCooldowns.
    /// </summary>
    private readonly Dictionary<(int Rule, string Path, Guid Scope), DateTimeOffset> cooldowns = new();
    private readonly HashSet<(int Rule, string Path, Guid Scope)> reserved = new();
    /// <summary>
    /// Running total of charged bytes, kept at or below MaximumStateBytes by every charging path.
    /// </summary>
    private int usedBytes;

    internal NativeAutomationRuleMemoryStore(
        ImmutableArray<NativeAutomationRuleDefinition> rules)
    {
        // A default ImmutableArray has no backing array, so it is rejected before Length is read.
        if (rules.IsDefault || rules.Length > MaximumRecords)
        {
            throw new InvalidDataException(InvalidReason);
        }
        identities = new Guid[rules.Length];
        ordinals = new long[rules.Length];
        scheduled = new bool[rules.Length];
        threshold = new bool[rules.Length];
        thresholdAddresses = new string?[rules.Length];
        thresholdMarkers = new NativeAutomationAccumulatorThresholdMarker?[rules.Length];
        initialEnabled = new bool[rules.Length];
        overrides = new bool?[rules.Length];
        scheduledThrough = new DateTimeOffset?[rules.Length];
        for (var index = 0; index < rules.Length; index++)
        {
            identities[index] = rules[index].Id;
            scheduled[index] = rules[index].Trigger.IsScheduled;
            var accumulatorThreshold = rules[index].Trigger.AccumulatorThresholdTrigger;
            threshold[index] = accumulatorThreshold is not null;
            thresholdAddresses[index] = accumulatorThreshold?.AccumulatorKey;
            initialEnabled[index] = rules[index].InitiallyEnabled;
            if (scheduled[index])
            {
                // Scheduled rules pay their record cost up front, so later scheduled-through
                // updates never change usedBytes.
                usedBytes = checked(usedBytes + ScheduledRecordBytes);
            }
        }
        // Example: 10 rules, 3 scheduled gives 3*48 + 2048 + 10*192 = 4112 bytes. At the 4096-rule
        // maximum, all scheduled, the total is 985088, still under the cap.
        usedBytes = checked(usedBytes + BaseReserveBytes(rules.Length));
        if (usedBytes > MaximumStateBytes)
        {
            throw new InvalidDataException(LimitReason);
        }
    }

    internal long InvocationOrdinal(int index) => ordinals[index];

    internal DateTimeOffset? ScheduledThroughUtc(int index) => scheduledThrough[index];

    /// <summary>
    /// An override, when present, wins over the definition's initial value.
    /// </summary>
    internal bool IsEnabled(int index) => overrides[index] ?? initialEnabled[index];

    internal string? SetEnabled(int index, bool enabled)
    {
        if ((uint)index >= (uint)ordinals.Length)
        {
            return InvalidReason;
        }
        // A request equal to the initial value is stored as no override, so the 16-byte charge
        // exists only while the state differs. Example: initialEnabled true, SetEnabled(false)
        // adds 16; SetEnabled(true) then removes the override and refunds 16.
        bool? requested = enabled == initialEnabled[index] ? null : enabled;
        var current = overrides[index];
        if (current == requested)
        {
            return null;
        }
        if (requested is not null && current is null)
        {
            // The check is written as usedBytes > Max - cost so it cannot overflow the way
            // usedBytes + cost could.
            if (usedBytes > MaximumStateBytes - EnabledOverrideBytes)
            {
                return LimitReason;
            }
            usedBytes += EnabledOverrideBytes;
        }
        else if (requested is null && current is not null)
        {
            usedBytes -= EnabledOverrideBytes;
        }
        overrides[index] = requested;
        return null;
    }

    internal static int BaseReserveBytes(int ruleCount) =>
        checked(MetadataReserveBytes + ruleCount * RuleRecordBytes);

    internal static int CooldownReservationBytes(string path) =>
        checked(CooldownFixedBytes + path.Length);

    internal static int ThresholdMarkerBytes(string address) =>
        checked(ThresholdMarkerFixedBytes + address.Length);

    /// <summary>
    /// Accepts "/" or a slash-separated list of non-empty decimal segments with no leading zeros,
    /// ASCII only, at most 512 characters. Example: "/0/12" passes; "/01", "/a", "/1/" and "//"
    /// fail.
    /// </summary>
    internal static bool IsStaticPath(string? path)
    {
        if (string.IsNullOrEmpty(path) || path.Length > MaximumPathLength || path[0] != '/')
        {
            return false;
        }
        foreach (var value in path)
        {
            if (value > 0x7f)
            {
                return false;
            }
        }
        if (path == "/")
        {
            return true;
        }
        var start = 1;
        // The loop runs to path.Length inclusive, so the end of the string closes the last segment
        // like a slash would.
        for (var index = 1; index <= path.Length; index++)
        {
            if (index != path.Length && path[index] != '/')
            {
                continue;
            }
            var length = index - start;
            // A zero-length segment comes from a doubled or trailing slash; a leading '0' is
            // allowed only in the segment "0" itself.
            if (length == 0 || (path[start] == '0' && length > 1))
            {
                return false;
            }
            for (var cursor = start; cursor < index; cursor++)
            {
                if (path[cursor] is < '0' or > '9')
                {
                    return false;
                }
            }
            start = index + 1;
        }
        return true;
    }

    /// <summary>
    /// Requires a zero offset, a non-minimum value and a whole minute. Example: 12:30:00 passes,
    /// while 12:30:15 fails because its ticks are not a multiple of TicksPerMinute.
    /// </summary>
    internal static bool IsScheduledThroughUtc(DateTimeOffset value) =>
        value.Offset == TimeSpan.Zero &&
        value != DateTimeOffset.MinValue &&
        value.UtcTicks % TimeSpan.TicksPerMinute == 0;

    /// <summary>
    /// Increments the rule's ordinal, so the first invocation gets 1. At long.MaxValue it refuses
    /// with OverflowReason rather than wrapping.
    /// </summary>
    internal bool TryBeginInvocation(int index, out string? reason)
    {
        if ((uint)index >= (uint)ordinals.Length)
        {
            reason = InvalidReason;
            return false;
        }
        if (ordinals[index] == long.MaxValue)
        {
            reason = OverflowReason;
            return false;
        }
        ordinals[index]++;
        reason = null;
        return true;
    }

    /// <summary>
    /// Only armed cooldowns block, and only while now is strictly before the ready time;
    /// reservations never block. Armed entries stay after they expire and simply stop blocking.
    /// </summary>
    internal bool IsBlocked(int index, string path, Guid scopeId, DateTimeOffset now) =>
        cooldowns.TryGetValue((index, path, scopeId), out var readyAt) && now < readyAt;

    internal string? ReserveCooldown(int index, string path, Guid scopeId)
    {
        if ((uint)index >= (uint)ordinals.Length ||
            scopeId == Guid.Empty ||
            !IsStaticPath(path))
        {
            return InvalidReason;
        }
        // A key that is already armed or reserved succeeds without a second charge.
        var key = (index, path, scopeId);
        if (cooldowns.ContainsKey(key) || reserved.Contains(key))
        {
            return null;
        }
        // Reservations count toward the cap, so pending slots cannot be used to exceed it.
        if (cooldowns.Count + reserved.Count >= MaximumCooldowns)
        {
            return LimitReason;
        }
        var bytes = CooldownReservationBytes(path);
        if (usedBytes > MaximumStateBytes - bytes)
        {
            return LimitReason;
        }
        reserved.Add(key);
        usedBytes += bytes;
        return null;
    }

    /// <summary>
    /// Moves a key from reserved to armed without touching usedBytes, so the reservation's charge
    /// carries over. An existing ready time for the same key is overwritten.
    /// </summary>
    internal void ArmCooldown(int index, string path, Guid scopeId, DateTimeOffset readyAtUtc)
    {
        var key = (index, path, scopeId);
        reserved.Remove(key);
        cooldowns[key] = readyAtUtc;
    }

    /// <summary>
    /// Refunds only a live reservation; an armed cooldown with the same key is left as it is.
    /// </summary>
    internal void ReleaseReservation(int index, string path, Guid scopeId)
    {
        if (reserved.Remove((index, path, scopeId)))
        {
            usedBytes -= CooldownReservationBytes(path);
        }
    }

    internal void ReleaseReservations(int index)
    {
        if ((uint)index >= (uint)ordinals.Length || reserved.Count == 0)
        {
            return;
        }
        // Matching keys are collected first because removing from a HashSet while enumerating it
        // would throw.
        List<(int Rule, string Path, Guid Scope)>? released = null;
        foreach (var key in reserved)
        {
            if (key.Rule != index)
            {
                continue;
            }
            released ??= [];
            released.Add(key);
        }
        if (released is null)
        {
            return;
        }
        foreach (var key in released)
        {
            reserved.Remove(key);
            usedBytes -= CooldownReservationBytes(key.Path);
        }
    }

    /// <summary>
    /// Only moves the scheduled-through minute forward; an earlier or equal minute is ignored.
    /// Costs no bytes because scheduled rules were charged at construction.
    /// </summary>
    internal void MarkScheduledThrough(int index, DateTimeOffset scheduledAtUtc)
    {
        if ((uint)index >= (uint)scheduledThrough.Length ||
            !scheduled[index] ||
            !IsScheduledThroughUtc(scheduledAtUtc))
        {
            throw new InvalidDataException(InvalidReason);
        }
        if (scheduledThrough[index] is { } current && scheduledAtUtc <= current)
        {
            return;
        }
        scheduledThrough[index] = scheduledAtUtc;
    }

    /// <summary>
    /// Unlike MarkScheduledThrough, this overwrites unconditionally and can move the minute
    /// backwards.
    /// </summary>
    internal void SetModelClockThrough(int index, DateTimeOffset minute)
    {
        if ((uint)index >= (uint)scheduledThrough.Length ||
            !scheduled[index] ||
            !IsScheduledThroughUtc(minute))
        {
            throw new InvalidDataException(InvalidReason);
        }
        scheduledThrough[index] = minute;
    }

    /// <summary>
    /// True only when the stored marker matches both the address (ordinal comparison) and the reset
    /// generation. An out-of-range index or null address yields false instead of throwing.
    /// </summary>
    internal bool HasConsumedThreshold(
        int index,
        string address,
        long resetGeneration) =>
        (uint)index < (uint)thresholdMarkers.Length &&
        address is not null &&
        thresholdMarkers[index] is { } marker &&
        marker.ResetGeneration == resetGeneration &&
        string.Equals(
            marker.AccumulatorAddress,
            address,
            StringComparison.Ordinal);

    /// <summary>
    /// Each rule keeps at most one marker. Replacing it adjusts the charge by the difference in
    /// address length. Example: replacing a 3-character address (charged 67) with a 6-character one
    /// adds 3, and a shorter one refunds the difference.
    /// </summary>
    internal string? MarkThresholdConsumed(
        int index,
        string address,
        long resetGeneration)
    {
        if ((uint)index >= (uint)thresholdMarkers.Length ||
            !threshold[index] ||
            resetGeneration < 0 ||
            !NativeAutomationAccumulatorThresholdMarker.IsValid(
                new NativeAutomationAccumulatorThresholdMarker(address, resetGeneration),
                thresholdAddresses[index] ?? string.Empty))
        {
            return InvalidReason;
        }
        // Re-marking the same address and generation is a no-op success.
        if (thresholdMarkers[index] is { } current &&
            current.ResetGeneration == resetGeneration &&
            string.Equals(
                current.AccumulatorAddress,
                address,
                StringComparison.Ordinal))
        {
            return null;
        }
        if (thresholdMarkers[index] is null)
        {
            var bytes = ThresholdMarkerBytes(address);
            if (usedBytes > MaximumStateBytes - bytes)
            {
                return LimitReason;
            }
            usedBytes += bytes;
        }
        else if (thresholdMarkers[index]!.AccumulatorAddress.Length != address.Length)
        {
            var growth = address.Length - thresholdMarkers[index]!.AccumulatorAddress.Length;
            if (growth > 0 && usedBytes > MaximumStateBytes - growth)
            {
                return LimitReason;
            }
            usedBytes += growth;
        }
        thresholdMarkers[index] = new NativeAutomationAccumulatorThresholdMarker(
            address,
            resetGeneration);
        return null;
    }

    /// <summary>
    /// Validates each row, maps RuleId to an index through byId and charges its state, throwing
    /// InvalidDataException with a reason code on the first bad row. Rows before the failing one
    /// remain applied.
    /// </summary>
    internal void Restore(
        IEnumerable<NativeAutomationRuleMemoryState> rows,
        IReadOnlyDictionary<Guid, int> byId)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(byId);
        var seen = new HashSet<Guid>();
        foreach (var row in rows)
        {
            // A default Cooldowns array is rejected because it cannot be enumerated.
            if (row is null || row.RuleId == Guid.Empty || row.InvocationOrdinal < 0 || row.Cooldowns.IsDefault)
            {
                throw new InvalidDataException(InvalidReason);
            }
            if (!seen.Add(row.RuleId))
            {
                throw new InvalidDataException(DuplicateReason);
            }
            if (!byId.TryGetValue(row.RuleId, out var index))
            {
                throw new InvalidDataException(UnknownReason);
            }
            if (row.ScheduledThroughUtc is { } throughUtc)
            {
                if (!scheduled[index] ||
                    !IsScheduledThroughUtc(throughUtc))
                {
                    throw new InvalidDataException(InvalidReason);
                }
                // No charge here; the scheduled record was paid at construction.
                scheduledThrough[index] = throughUtc;
            }
            if (row.AccumulatorThreshold is { } marker)
            {
                if (!threshold[index] ||
                    !NativeAutomationAccumulatorThresholdMarker.IsValid(
                        marker,
                        thresholdAddresses[index] ?? string.Empty))
                {
                    throw new InvalidDataException(InvalidReason);
                }
                var markerBytes = ThresholdMarkerBytes(marker.AccumulatorAddress);
                if (usedBytes > MaximumStateBytes - markerBytes)
                {
                    throw new InvalidDataException(LimitReason);
                }
                usedBytes += markerBytes;
                thresholdMarkers[index] = marker;
            }
            ordinals[index] = row.InvocationOrdinal;
            if (row.Enabled is { } persistedEnabled)
            {
                var enabled = persistedEnabled;
                // A persisted value equal to the rule's initial value creates no override,
                // matching SetEnabled's rule.
                if (enabled != initialEnabled[index])
                {
                    if (usedBytes > MaximumStateBytes - EnabledOverrideBytes)
                    {
                        throw new InvalidDataException(LimitReason);
                    }
                    usedBytes += EnabledOverrideBytes;
                    overrides[index] = enabled;
                }
            }
            foreach (var cooldown in row.Cooldowns)
            {
                // Cooldowns must use a valid static path, a non-empty scope and a UTC, non-minimum
                // ready time; unlike scheduled minutes, ready times need not fall on a whole
                // minute.
                if (cooldown is null ||
                    !IsStaticPath(cooldown.Path) ||
                    cooldown.ScopeId == Guid.Empty ||
                    cooldown.ReadyAtUtc.Offset != TimeSpan.Zero ||
                    cooldown.ReadyAtUtc == DateTimeOffset.MinValue)
                {
                    throw new InvalidDataException(InvalidReason);
                }
                // Restored cooldowns go straight to armed, so only armed entries are counted here.
                if (cooldowns.Count >= MaximumCooldowns)
                {
                    throw new InvalidDataException(LimitReason);
                }
                var cooldownBytes = CooldownReservationBytes(cooldown.Path);
                if (usedBytes > MaximumStateBytes - cooldownBytes)
                {
                    throw new InvalidDataException(LimitReason);
                }
                var key = (index, cooldown.Path, cooldown.ScopeId);
                // TryAdd rejects the same path and scope listed twice for one rule.
                if (!cooldowns.TryAdd(key, cooldown.ReadyAtUtc))
                {
                    throw new InvalidDataException(DuplicateReason);
                }
                usedBytes += cooldownBytes;
            }
        }
    }

    /// <summary>
    /// Groups armed cooldowns by rule index. Pending reservations are not captured.
    /// </summary>
    internal ImmutableArray<NativeAutomationRuleMemoryState> Capture()
    {
        var result = ImmutableArray.CreateBuilder<NativeAutomationRuleMemoryState>();
        var byIndex = cooldowns.GroupBy(pair => pair.Key.Rule)
            .ToDictionary(
                group => group.Key,
                group => group.ToArray());
        for (var index = 0; index < identities.Length; index++)
        {
            // A rule with no invocations, no scheduled minute, no cooldowns, no override and no
            // marker is left out; on Restore it keeps its defaults.
            if (ordinals[index] == 0 &&
                scheduledThrough[index] is null &&
                !byIndex.ContainsKey(index) &&
                overrides[index] is null &&
                thresholdMarkers[index] is null)
            {
                continue;
            }
            var cooldown = ImmutableArray<NativeAutomationCooldownState>.Empty;
            if (byIndex.TryGetValue(index, out var pairs))
            {
                // Cooldowns are sorted by path, then by the scope's "D" text, both ordinal, so the
                // output does not depend on dictionary order.
                cooldown = pairs
                    .OrderBy(pair => pair.Key.Path, StringComparer.Ordinal)
                    .ThenBy(pair => pair.Key.Scope.ToString("D"), StringComparer.Ordinal)
                    .Select(pair => new NativeAutomationCooldownState(
                        pair.Key.Path,
                        pair.Key.Scope,
                        pair.Value))
                    .ToImmutableArray();
            }
            result.Add(new NativeAutomationRuleMemoryState(
                identities[index],
                ordinals[index],
                cooldown)
            {
                ScheduledThroughUtc = scheduledThrough[index],
                Enabled = overrides[index],
                AccumulatorThreshold = thresholdMarkers[index]
            });
        }
        return result.ToImmutable();
    }
}
