/*
 * Parses a JSON rule bundle into validated custom signal rules and indexes them by signal node.
 * Read checks the manifest version and that the declared ruleCount equals the rules array length.
 * It then validates each row: a unique id, a signal node among the supplied ids, a known override,
 * non-negative aspect metadata, bounded text and a running total of condition nodes. Any violation
 * throws InvalidDataException, so a bundle is accepted whole or not at all. The private
 * constructor groups rules per signal in the order ForSignal returns; a null input yields the
 * shared Empty bundle.
 */
using System.Collections.Frozen;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed record CustomSignalRule(
    Guid Id,
    Guid SignalNodeId,
    string Name,
    int Priority,
    SignalRuleOverrideType OverrideType,
    string AspectCode,
    string AspectName,
    int Restrictiveness,
    int? MaxSpeedMph,
    RuleConditionTree Trigger,
    RuleConditionTree? Condition);

internal sealed class CustomSignalRuleBundle
{
    /// <summary>
    /// Checked against the array length before any row is parsed.
    /// </summary>
    internal const int MaximumRules = 10_000;
    /// <summary>
    /// Sums trigger and condition nodes across every rule, so a bundle with few rules but very
    /// large trees is still rejected.
    /// </summary>
    internal const int MaximumTotalNodes = 65_536;
    /// <summary>
    /// Built with no rules, so ForSignal returns an empty list for any id.
    /// </summary>
    internal static CustomSignalRuleBundle Empty { get; } = new([]);

    internal IReadOnlyList<CustomSignalRule> Rules { get; }

    private readonly IReadOnlyDictionary<Guid, IReadOnlyList<CustomSignalRule>> bySignal;

    private CustomSignalRuleBundle(CustomSignalRule[] rules)
    {
        Rules = Array.AsReadOnly(rules);
        // Ordered by ascending Priority, with ties broken by the id's "D" text compared ordinally,
        // so two priority-5 rules keep the same order whatever their order in the input.
        bySignal = rules.GroupBy(r => r.SignalNodeId)
            .ToFrozenDictionary(g => g.Key, g => (IReadOnlyList<CustomSignalRule>)Array.AsReadOnly(g.OrderBy(r => r.Priority).ThenBy(r => r.Id.ToString("D"), StringComparer.Ordinal).ToArray()));
    }

    /// <summary>
    /// A signal with no rules gets an empty list rather than null.
    /// </summary>
    internal IReadOnlyList<CustomSignalRule> ForSignal(Guid id) => bySignal.GetValueOrDefault(id) ?? [];

    internal static CustomSignalRuleBundle Read(ReadOnlyMemory<byte>? bytes, IEnumerable<Guid> signalNodeIds)
    {
        if (bytes is null)
        {
            return Empty;
        }

        // Passes a bound of 16 MiB (16,777,216) to the parser.
        JsonElement root = RuntimeDefinitionJson.Parse(bytes.Value, 16 * 1024 * 1024);
        JsonElement manifest = RuntimeDefinitionJson.Field(root, "manifest");
        if (RuntimeDefinitionJson.Number(manifest, "schemaVersion", 0) != 1
            || RuntimeDefinitionJson.Text(manifest, "engineMinVersion") != "1.0")
        {
            throw new InvalidDataException("Custom signal rule bundle version is unsupported.");
        }

        JsonElement rows = RuntimeDefinitionJson.Field(root, "rules");
        if (rows.ValueKind != JsonValueKind.Array
            || rows.GetArrayLength() > MaximumRules
            || RuntimeDefinitionJson.Number(manifest, "ruleCount", -1) != rows.GetArrayLength())
        {
            throw new InvalidDataException("Custom signal rule count is invalid.");
        }

        // Rows are rejected if their signal is not in this set; ids catches a repeated rule id,
        // because Add returns false for it.
        HashSet<Guid> signals = signalNodeIds.ToHashSet();
        HashSet<Guid> ids = [];
        int nodeCount = 0;
        List<CustomSignalRule> result = [];
        foreach (JsonElement row in RuntimeDefinitionJson.Rows(rows))
        {
            Guid id = RuntimeDefinitionJson.Id(row, "id");
            Guid signal = RuntimeDefinitionJson.Id(row, "signalMastGraphNodeId");
            if (!ids.Add(id) || !signals.Contains(signal))
            {
                throw new InvalidDataException("Custom signal rule identity is duplicated or its signal node is unresolved.");
            }

            // Upper-casing makes the match case-insensitive, so "restrict" maps to Restrict.
            string overrideName = Required(row, "overrideType").ToUpperInvariant();
            SignalRuleOverrideType overrideType = overrideName switch
            {
                "REPLACE" => SignalRuleOverrideType.Replace,
                "RESTRICT" => SignalRuleOverrideType.Restrict,
                "UPGRADE" => SignalRuleOverrideType.Upgrade,
                _ => throw new InvalidDataException("Custom signal rule override is unknown.")
            };
            int restrictiveness = RuntimeDefinitionJson.Number(row, "resultingAspectRestrictiveness", -1);
            JsonElement maximumElement = RuntimeDefinitionJson.Field(row, "resultingAspectMaxSpeedMph");
            // A null or absent speed becomes null; the "is < 0" test below then applies only to a
            // present value.
            int? maximum = maximumElement.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                ? null
                : RuntimeDefinitionJson.Number(row, "resultingAspectMaxSpeedMph", 0);
            if (restrictiveness < 0 || maximum is < 0)
            {
                throw new InvalidDataException("Custom signal rule aspect metadata is invalid.");
            }

            RuleConditionTree trigger = RuleConditionTree.Read(RuntimeDefinitionJson.Text(row, "triggerJson"));
            string conditionJson = RuntimeDefinitionJson.Text(row, "conditionJson");
            // An empty conditionJson means the rule has no condition tree.
            RuleConditionTree? condition = conditionJson.Length == 0 ? null : RuleConditionTree.Read(conditionJson);
            // The checked addition throws on overflow instead of wrapping. With a running total of
            // 65,000, a rule with 600 more nodes reaches 65,600 and fails the bound.
            nodeCount = checked(nodeCount + trigger.NodeCount + (condition?.NodeCount ?? 0));
            if (nodeCount > MaximumTotalNodes)
            {
                throw new InvalidDataException("Custom signal bundle exceeds its total condition bound.");
            }

            result.Add(new CustomSignalRule(id, signal, Required(row, "name"), RuntimeDefinitionJson.Number(row, "priority", 100), overrideType, Required(row, "resultingAspectCode"), Required(row, "resultingAspectName"), restrictiveness, maximum, trigger, condition));
        }

        return new CustomSignalRuleBundle([.. result]);
    }

    private static string Required(JsonElement row, string name)
    {
        string value = RuntimeDefinitionJson.Text(row, name);
        // Rejects null or whitespace-only text, text longer than 1024 characters, and any control
        // character such as a tab or newline.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 1024 || value.Any(char.IsControl))
        {
            throw new InvalidDataException($"Custom signal rule requires bounded nonblank {name}.");
        }

        return value;
    }
}
