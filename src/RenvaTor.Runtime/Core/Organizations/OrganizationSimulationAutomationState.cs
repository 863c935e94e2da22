/*
 * Loads and saves a versioned automation state kept under one key of an organization's operational
 * JSON object. Read looks up the key, enforces a byte cap, deserializes the record, then checks
 * digests, latch ids and per-rule memory against what the schema version allows. Version 1
 * payloads come back with memory cleared, while later versions keep memory once ValidateMemory
 * passes. Write serializes the record and applies the same byte cap before returning the node.
 */
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationSimulationAutomationState(
    int SchemaVersion,
    string SourceSha256,
    ImmutableArray<string> OwnedLatchIds)
{
    /// <summary>
    /// Read also accepts versions 1 through 4; each step from 3 to 5 unlocks one optional memory
    /// field: scheduled marker, then enabled override, then threshold marker.
    /// </summary>
    internal const int CurrentSchemaVersion = 5;
    /// <summary>
    /// 1024 * 1024 = 1,048,576 bytes, measured in both Read and Write on the UTF-8 encoding of the
    /// JSON text.
    /// </summary>
    internal const int MaximumBytes = 1024 * 1024;
    internal const string OperationalKey = "nativeAutomationRules";

    /// <summary>
    /// Read returns this when the key is missing or holds JSON null; its empty digest passes
    /// Digest, which accepts the empty string.
    /// </summary>
    internal static OrganizationSimulationAutomationState Absent { get; } = new(
        CurrentSchemaVersion,
        string.Empty,
        ImmutableArray<string>.Empty);

    /// <summary>
    /// This is not a constructor parameter, so a payload without this property keeps the empty
    /// default, which Digest accepts.
    /// </summary>
    public string TablesSourceSha256 { get; init; } = String.Empty;
    public ImmutableArray<NativeAutomationRuleMemoryState> Memory { get; init; } = ImmutableArray<NativeAutomationRuleMemoryState>.Empty;

    internal static OrganizationSimulationAutomationState Read(JsonObject operationalData)
    {
        ArgumentNullException.ThrowIfNull(operationalData);
        // A property whose name matches the key only case-insensitively is rejected rather than
        // ignored, so two spellings can never hold competing state.
        if (operationalData.Any(row => string.Equals(row.Key, OperationalKey, StringComparison.OrdinalIgnoreCase) && row.Key != OperationalKey))
        {
            throw new InvalidDataException("simulation_automation_state_invalid");
        }
        if (!operationalData.TryGetPropertyValue(OperationalKey, out var node) || node is null)
        {
            return Absent;
        }
        // The cap is checked before deserializing, so an oversized payload fails with the capacity
        // code instead of being parsed.
        if (Encoding.UTF8.GetByteCount(node.ToJsonString(AccountProtocol.Json)) > MaximumBytes)
        {
            throw new InvalidDataException("simulation_automation_state_capacity");
        }
        OrganizationSimulationAutomationState state;
        try
        {
            state = JsonSerializer.Deserialize<OrganizationSimulationAutomationState>(node, AccountProtocol.Json)
                ?? throw new InvalidDataException("simulation_automation_state_invalid");
        }
        catch (JsonException exception)
        {
            // Malformed JSON gets the same invalid code as a failed validation, with the original
            // exception kept as the inner one.
            throw new InvalidDataException("simulation_automation_state_invalid", exception);
        }
        // Both digests may be empty or 64 lowercase hex characters. Latch ids must be non-blank
        // and unique under ordinal comparison, with at most 4096 of them, and a missing (default)
        // latch array is rejected.
        if (state.SchemaVersion is not (1 or 2 or 3 or 4 or CurrentSchemaVersion)
            || state.OwnedLatchIds.IsDefault || state.OwnedLatchIds.Length > 4096
            || state.SourceSha256 is null || !Digest(state.SourceSha256)
            || state.TablesSourceSha256 is null || !Digest(state.TablesSourceSha256)
            || state.OwnedLatchIds.Any(string.IsNullOrWhiteSpace)
            || state.OwnedLatchIds.Distinct(StringComparer.Ordinal).Count() != state.OwnedLatchIds.Length)
        {
            throw new InvalidDataException("simulation_automation_state_invalid");
        }
        // Version 1 has no memory markers, so any scheduled, enabled or threshold value makes the
        // payload invalid; otherwise memory is replaced with an empty array and any remaining
        // entries are dropped.
        if (state.SchemaVersion == 1)
        {
            if (HasScheduledMarker(state.Memory) || HasEnabledOverride(state.Memory) || HasThresholdMarker(state.Memory))
            {
                throw new InvalidDataException("simulation_automation_state_invalid");
            }
            return state with { Memory = ImmutableArray<NativeAutomationRuleMemoryState>.Empty };
        }
        // The flags by version: 2 allows none of the three markers, 3 allows scheduled, 4 adds
        // enabled, and 5 adds threshold.
        ValidateMemory(
            state.Memory,
            state.SchemaVersion >= 3,
            state.SchemaVersion >= 4,
            state.SchemaVersion >= CurrentSchemaVersion);
        return state;
    }

    private static void ValidateMemory(
        ImmutableArray<NativeAutomationRuleMemoryState> memory,
        bool scheduledMarkers,
        bool enabledOverrides,
        bool thresholdMarkers)
    {
        // Unlike the version 1 path, a missing memory array is an error here.
        if (memory.IsDefault)
        {
            throw new InvalidDataException("simulation_automation_state_invalid");
        }
        if (memory.Length > 4096)
        {
            throw new InvalidDataException("automation_rule_memory_limit");
        }
        // Each rule id may appear only once, and Guid.Empty is refused.
        var ruleIds = new HashSet<Guid>();
        var cooldowns = 0;
        foreach (var item in memory)
        {
            if (item is null || item.RuleId == Guid.Empty || item.InvocationOrdinal < 0
                || item.Cooldowns.IsDefault || !ruleIds.Add(item.RuleId))
            {
                throw new InvalidDataException("simulation_automation_state_invalid");
            }
            if (item.ScheduledThroughUtc is { } scheduledThroughUtc &&
                (!scheduledMarkers || !NativeAutomationRuleMemoryStore.IsScheduledThroughUtc(scheduledThroughUtc)))
            {
                throw new InvalidDataException("simulation_automation_state_invalid");
            }
            if (item.Enabled is not null && !enabledOverrides)
            {
                throw new InvalidDataException("simulation_automation_state_invalid");
            }
            if (item.AccumulatorThreshold is { } marker &&
                (!thresholdMarkers || marker.ResetGeneration < 0 ||
                 string.IsNullOrEmpty(marker.AccumulatorAddress) ||
                 marker.AccumulatorAddress.Length > 512 ||
                 marker.AccumulatorAddress.Any(char.IsControl)))
            {
                throw new InvalidDataException("simulation_automation_state_invalid");
            }
            // The count accumulates across all rules, so the 4096 limit is shared: 3000 cooldowns
            // on one rule plus 1200 on the next gives 4200 and fails on the second rule.
            cooldowns = checked(cooldowns + item.Cooldowns.Length);
            if (cooldowns > 4096)
            {
                throw new InvalidDataException("automation_rule_memory_limit");
            }
            // A (path, scope) pair must be unique within one rule, but the same pair may appear
            // under two different rules.
            var paths = new HashSet<(string Path, Guid ScopeId)>();
            foreach (var cooldown in item.Cooldowns)
            {
                // Ready times must carry a zero offset (UTC) and must not equal
                // DateTimeOffset.MinValue.
                if (cooldown is null || !NativeAutomationRuleMemoryStore.IsStaticPath(cooldown.Path)
                    || cooldown.ScopeId == Guid.Empty || cooldown.ReadyAtUtc.Offset != TimeSpan.Zero
                    || cooldown.ReadyAtUtc == DateTimeOffset.MinValue
                    || !paths.Add((cooldown.Path, cooldown.ScopeId)))
                {
                    throw new InvalidDataException("simulation_automation_state_invalid");
                }
            }
        }
    }

    private static bool HasScheduledMarker(ImmutableArray<NativeAutomationRuleMemoryState> memory)
    {
        // Default or empty memory counts as having no markers, which lets a version 1 payload
        // without a memory array pass.
        if (memory.IsDefaultOrEmpty)
        {
            return false;
        }
        foreach (var item in memory)
        {
            if (item?.ScheduledThroughUtc is not null)
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasEnabledOverride(ImmutableArray<NativeAutomationRuleMemoryState> memory)
    {
        if (memory.IsDefaultOrEmpty)
        {
            return false;
        }
        foreach (var item in memory)
        {
            if (item?.Enabled is not null)
            {
                return true;
            }
        }
        return false;
    }

    private static bool HasThresholdMarker(ImmutableArray<NativeAutomationRuleMemoryState> memory)
    {
#pragma warning disable RC073 // V1-era adopters normalize this optional-field absence before ordinary validation.
        if (memory.IsDefaultOrEmpty)
#pragma warning restore RC073
        {
            return false;
        }
        foreach (var item in memory)
        {
            if (item?.AccumulatorThreshold is not null)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Accepts the empty string or exactly 64 characters from 0-9 and a-f. Because "and" binds
    /// tighter than "or", the pattern flags anything below '0', between '9' and 'a', or above 'f',
    /// so "A" fails while "a" passes.
    /// </summary>
    private static bool Digest(string value) =>
        value.Length == 0 || (value.Length == 64 && !value.Any(character =>
            character is < '0' or > '9' and < 'a' or > 'f'));

    internal JsonNode Write()
    {
        var node = JsonSerializer.SerializeToNode(this, AccountProtocol.Json)
            ?? throw new InvalidDataException("simulation_automation_state_invalid");
        // The same 1,048,576-byte cap as in Read applies, so an oversized state fails here with
        // the capacity code instead of being returned.
        if (Encoding.UTF8.GetByteCount(node.ToJsonString(AccountProtocol.Json)) > MaximumBytes)
        {
            throw new InvalidDataException("simulation_automation_state_capacity");
        }
        return node;
    }
}
