/*
 * Builds a block's occupancy definition from its JSON configuration and works out which detector
 * addresses feed it. Read parses the configuration and returns one of three results: a resolved
 * definition with a condition tree, an unresolved one that carries a reason code, or null when the
 * block has no occupancy setup. Resolved collects input addresses from the condition's sensor
 * targets through the detector lookup. WithTriggerInputs runs later and adds the addresses read by
 * each flagman's trigger rule, or records why those inputs can't be listed.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// A resolved definition has a Condition and a null UnresolvedReason. An unresolved one has a null
/// Condition and may hold only the flagman IDs parsed before parsing stopped.
/// </summary>
internal sealed record LogicalBlockOccupancyDefinition(RuleConditionTree? Condition, ImmutableArray<Guid> FlagmanIds, string? UnresolvedReason)
{
    internal ImmutableArray<Guid> IndicatorContacts { get; init; } = ImmutableArray<Guid>.Empty;
    internal ImmutableArray<SensorAddress> InputAddresses { get; init; } = ImmutableArray<SensorAddress>.Empty;
    /// <summary>
    /// WithTriggerInputs sets this to a reason code when the inputs can't be listed and clears it
    /// to null when it succeeds.
    /// </summary>
    internal string? InputsNotEnumerable { get; init; }

    internal LogicalBlockOccupancyDefinition WithTriggerInputs(NativeAutomationRuleCatalog rules,
        IReadOnlyDictionary<Guid, AutomationDefinitions.Flagman> flagmen,
        ILookup<Guid, RuntimeHardwareBinding> detectors)
    {
        ArgumentNullException.ThrowIfNull(rules);
        ArgumentNullException.ThrowIfNull(flagmen);
        ArgumentNullException.ThrowIfNull(detectors);
        // Unresolved or condition-less definitions pass through unchanged.
        if (UnresolvedReason != null || Condition == null) return this;
        // The block's own flagman IDs are formatted as "D" strings and compared
        // case-insensitively, so the condition check can take these flagmen into account.
        var flagmanIds = FlagmanIds.Select(id => id.ToString("D")).ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!Condition.ReadsOnlySensors(flagmanIds)) return this with { InputsNotEnumerable = "occupancy_inputs_condition_reads_other_facts" };
        // Starts from the addresses Resolved already found, so trigger inputs are added to them
        // rather than replacing them.
        var addresses = InputAddresses.ToBuilder();
        foreach (var flagmanId in FlagmanIds)
        {
            // The first flagman that fails stops the scan. Any addresses gathered so far are
            // discarded, because only the reason is set on the returned copy.
            var (selected, issue) = FlagmanTrigger.Select(rules, flagmanId, Array.Empty<Guid>());
            if (selected == null) return this with { InputsNotEnumerable = InputsNotEnumerableReasons.Trigger(issue) };
            // A flagman missing from the dictionary reports Memory(null).
            if (!flagmen.TryGetValue(flagmanId, out var flagman) || flagman.Mode != AutomationDefinitions.Memory.Automatic)
                return this with { InputsNotEnumerable = InputsNotEnumerableReasons.Memory(flagman?.Mode) };
            // OfType skips a null trigger or a null condition.
            foreach (var expression in new[] { selected.Trigger, selected.Condition }.OfType<NativeAutomationRuleCondition>())
            {
                if (expression.IsExpression || expression.IsRuntimeOccurrence || expression.Tree is not { } tree || !tree.ReadsOnlySensors(null))
                    return this with { InputsNotEnumerable = "occupancy_inputs_flagman_trigger_reads_other_facts" };
                // Targets that aren't GUIDs contribute nothing. The lookup indexer yields an empty
                // sequence for a detector with no bindings.
                addresses.AddRange(tree.SensorTargets().SelectMany(target => Guid.TryParse(target, out var sensorId) ? detectors[sensorId] : Array.Empty<RuntimeHardwareBinding>()).Select(binding => binding.DetectorAddress()));
            }
        }
        // Distinct means a detector read by both the block condition and a trigger appears once.
        return this with { InputAddresses = ImmutableCollectionsMarshal.AsImmutableArray(addresses.Distinct().ToArray()), InputsNotEnumerable = null };
    }

    internal static LogicalBlockOccupancyDefinition? Read(Guid blockId, string configJson, ILookup<Guid, RuntimeHardwareBinding> detectors)
    {
        // A blank configuration means the block has no occupancy definition.
        if (string.IsNullOrWhiteSpace(configJson)) return null;
        using var document = JsonDocument.Parse(configJson);
        var root = BlockGovernedConfiguration.Root(document.RootElement) ?? throw new InvalidDataException("block_occupancy_configuration_invalid");
        var sensors = RuntimeDefinitionJson.Rows(RuntimeDefinitionJson.Field(root, "ownedSensors")).ToArray();
        // Rows whose kind is flagman or delayedaction, in any case, count as flagmen, and every
        // other row counts as a sensor. A row without a kind throws.
        var flagmen = sensors.Where(row => (RuntimeDefinitionJson.Text(row, "kind", absent: null!) ?? throw new InvalidDataException("Runtime field kind is required.")).ToLowerInvariant() is "flagman" or "delayedaction").ToArray();
        var indicatorField = RuntimeDefinitionJson.Field(root, "indicators");
        // A null or absent indicators field yields no indicators. Each entry must be a non-empty
        // GUID string, otherwise parsing throws, and duplicates are removed.
        var indicators = indicatorField.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
            ? Array.Empty<Guid>()
            : indicatorField.EnumerateArray()
                .Select(row => row.ValueKind == JsonValueKind.String && Guid.TryParse(row.GetString(), out var id) && id != Guid.Empty
                    ? id
                    : throw new InvalidDataException("block_sensor_binding_invalid"))
                .Distinct()
                .ToArray();
        var indicatorIds = indicators.ToImmutableArray();
        // The field must be present, but an empty string is allowed and means no explicit
        // condition.
        var conditionJson = (RuntimeDefinitionJson.Text(root, "occupancyConditionJson", absent: null!) ?? throw new InvalidDataException("Runtime field occupancyConditionJson is required."));
        var hasFlagmanUse = RuntimeDefinitionJson.Rows(RuntimeDefinitionJson.Field(root, "sensors"))
            .Any(row => RuntimeDefinitionJson.Field(row, "useFlagman").ValueKind == JsonValueKind.True);
        var hasDetector = detectors[blockId].Any();
        // For example, 3 owned rows with 1 flagman give sensorCount 2.
        var sensorCount = sensors.Length - flagmen.Length;
        // With nothing configured, the result is null unless the block owns sensors but has no
        // detector binding.
        if (flagmen.Length == 0 && conditionJson.Length == 0 && indicators.Length == 0 && !hasFlagmanUse)
            return !hasDetector && sensorCount > 0 ? new(null, ImmutableArray<Guid>.Empty, "block_sensor_binding_required") : null;
        var builder = ImmutableArray.CreateBuilder<Guid>();
        foreach (var row in flagmen)
        {
            // The first invalid or empty flagman ID ends parsing, and the IDs parsed before it are
            // kept.
            if (!Guid.TryParse((RuntimeDefinitionJson.Text(row, "flagmanId", absent: null!) ?? throw new InvalidDataException("Runtime field flagmanId is required.")), out var id) || id == Guid.Empty)
                return new(null, builder.ToImmutable(), "block_flagman_binding_required")
                {
                    IndicatorContacts = indicatorIds
                };
            builder.Add(id);
        }
        if (hasFlagmanUse)
            return new LogicalBlockOccupancyDefinition(null, builder.ToImmutable(), "block_flagman_binding_required")
            {
                IndicatorContacts = indicatorIds
            };
        // An explicit condition wins, and the binding checks below are skipped.
        if (conditionJson.Length > 0) return Resolved(RuleConditionTree.Read(conditionJson), builder.ToImmutable(), indicatorIds, detectors);
        // Every indicator needs at least one detector binding.
        if ((sensorCount > 0 && !hasDetector) || indicators.Any(indicator => !detectors[indicator].Any()))
            return new(null, builder.ToImmutable(), "block_sensor_binding_required"){IndicatorContacts = indicatorIds};
        // At least one clause always exists here, because the all-empty case returned earlier. A
        // block with a detector, one indicator and one flagman gets an OR of three clauses, while
        // a single clause is used without the OR wrapper.
        var clauses = new List<object>();
        if (hasDetector) clauses.Add(new { kind = "SensorActive", targetId = blockId.ToString("D") });
        clauses.AddRange(indicators.Select(indicator => new { kind = "SensorActive", targetId = indicator.ToString("D") }));
        clauses.AddRange(builder.Select(id => new { kind = "FlagmanOn", targetId = id.ToString("D") }));
        return Resolved(RuleConditionTree.Read(JsonSerializer.Serialize(clauses.Count == 1 ? clauses[0] : new { kind = "OR", clauses })), builder.ToImmutable(), indicatorIds, detectors);
    }

    /// <summary>
    /// Input addresses come only from the condition's sensor targets that parse as GUIDs, with
    /// duplicates removed.
    /// </summary>
    private static LogicalBlockOccupancyDefinition Resolved(RuleConditionTree condition, ImmutableArray<Guid> flagmen, ImmutableArray<Guid> contacts, ILookup<Guid, RuntimeHardwareBinding> detectors)
    {
        return new LogicalBlockOccupancyDefinition(condition, flagmen, null)
        {
            IndicatorContacts = contacts,
            InputAddresses = ImmutableCollectionsMarshal.AsImmutableArray(condition.SensorTargets()
                .SelectMany(target => Guid.TryParse(target, out var sensorId) ? detectors[sensorId] : Array.Empty<RuntimeHardwareBinding>())
                .Select(binding => binding.DetectorAddress())
                .Distinct()
                .ToArray())
        };
    }
}
