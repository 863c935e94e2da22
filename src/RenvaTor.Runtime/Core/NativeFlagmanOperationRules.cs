/*
 * Compiles each flagman's ON and OFF operation JSON into automation rules. A non-empty list whose
 * items all carry a "kind" becomes a Sequence behavior tree, guarded by a FlagmanOn or FlagmanOff
 * condition on that flagman. Any list holding an imported item (opcode/targetUid/verb form) is
 * skipped by Compile and reported by AuthoringWarnings instead. ReadList is the validator both
 * paths share, so malformed JSON throws InvalidDataException from either one. Identity derives the
 * rule Guid from flagman id and edge, which lets Baseline seed latch states for the same rules
 * Compile produces.
 */
namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

internal static class NativeFlagmanOperationRules
{
    /// <summary>
    /// Used both as the rule domain and as the hash prefix in Identity, so changing it changes
    /// every flagman rule id.
    /// </summary>
    internal const string Domain = "flagman-operations";

    /// <summary>
    /// Yields up to two rules per flagman, ON then OFF. The node counter is passed by reference
    /// into every tree read, so it accumulates across all flagmen rather than restarting per rule.
    /// </summary>
    internal static ImmutableArray<NativeAutomationRuleDefinition> Compile(AutomationDefinitions definitions)
    {
        var result = ImmutableArray.CreateBuilder<NativeAutomationRuleDefinition>();
        var total = 0;
        foreach (var flagman in definitions.Flagmen)
        {
            Row(flagman, true, flagman.OnOperationsJson, ref total);
            Row(flagman, false, flagman.OffOperationsJson, ref total);
        }

        return result.ToImmutable();

        void Row(AutomationDefinitions.Flagman flagmanRow, bool on, string json, ref int totalNodes)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return;
            }

            // A list mixing canonical and imported items counts as imported, so the whole list is
            // skipped, not just its imported items.
            var (list, imported) = ReadList(json);
            // Empty operations and imported lists do not become rules.
            if (list.Count == 0 || imported)
            {
                return;
            }

            var children = new JsonArray();
            foreach (var element in list)
            {
                var rawAction = element as JsonObject ?? throw new InvalidDataException("automation_flagman_operations_invalid");
                if (rawAction["kind"] == null)
                {
                    throw new InvalidDataException("automation_flagman_operation_requires_canonical_action");
                }

                // A JsonNode can have only one parent, and each item still belongs to list, so it
                // is cloned before being added to the new array.
                children.Add(rawAction.DeepClone());
            }

            // Wrapping the actions in one Sequence keeps their authored order inside a single
            // behavior tree.
            var wrapper = new JsonObject { ["kind"] = "Sequence", ["children"] = children };
            var behavior = NativeAutomationTreeNode.Read(wrapper.ToJsonString(), ref totalNodes, 36);
            // The anonymous object serializes with its PascalCase property names, and the target
            // is the flagman id in hyphenated "D" form, the same string used for the dependency
            // below.
            var condition = RuleConditionTree.Read(JsonSerializer.Serialize(
                new
                {
                    Operator = "AND",
                    Conditions = new[]
                    {
                        new { Type = on ? "FlagmanOn" : "FlagmanOff", Target = flagmanRow.Id.ToString("D") }
                    }
                }));

            var ruleId = Identity(flagmanRow.Id, on);
            result.Add(new NativeAutomationRuleDefinition(
                ruleId,
                Domain,
                flagmanRow.Id,
                flagmanRow.Name + (on ? " ON operations" : " OFF operations"),
                0,
                NativeAutomationRuleCondition.FromTree(condition),
                null,
                null,
                ImmutableCollectionsMarshal.AsImmutableArray([new NativeAutomationRuleDependency(NativeAutomationRuleDependencyKind.Flagman, flagmanRow.Id.ToString("D"))]))
            {
                BehaviorTree = behavior,
                Slug = "flagman-" + ruleId.ToString("N")
            });
        }
    }

    /// <summary>
    /// Emits one warning per imported list, capped at 127 individual lines; the rest are only
    /// counted and summarized in one final line. For example, 130 imported lists give 127 warnings
    /// plus "3 more imported flagman operation lists…", so at most 128 entries.
    /// </summary>
    internal static ImmutableArray<string> AuthoringWarnings(AutomationDefinitions definitions)
    {
        var warnings = ImmutableArray.CreateBuilder<string>();
        var omitted = 0;
        foreach (var flagman in definitions.Flagmen)
        {
            Add(flagman, "ON", flagman.OnOperationsJson);
            Add(flagman, "OFF", flagman.OffOperationsJson);
        }

        if (omitted > 0)
        {
            warnings.Add($"{omitted} more imported flagman operation lists need reviewed re-authoring with Melraren.");
        }

        return warnings.ToImmutable();

        void Add(AutomationDefinitions.Flagman flagmanRow, string edge, string json)
        {
            // ReadList still runs here, so a malformed list throws during the warning pass just as
            // it does in Compile.
            if (string.IsNullOrWhiteSpace(json) || !ReadList(json).Imported)
            {
                return;
            }

            if (warnings.Count == 127)
            {
                omitted++;
                return;
            }

            // Control characters, including newlines, are stripped and the name is cut to 120
            // characters, which keeps each warning on one bounded line.
            var label = new string(flagmanRow.Name.Where(c => !char.IsControl(c)).Take(120).ToArray());
            warnings.Add($"Flagman {label} ({flagmanRow.Id:D}) {edge} operations are imported documentation. Ask Melraren to create a reviewed rule before relying on them.");
        }
    }

    /// <summary>
    /// Enforces a limit of 65,536 UTF-16 characters and 256 items, and accepts only an array of
    /// objects. Input that is not valid JSON makes JsonNode.Parse throw, and a bare "null" parses
    /// to null, which fails the array check. The returned flag is true when at least one item is in
    /// imported form.
    /// </summary>
    private static (JsonArray List, bool Imported) ReadList(string json)
    {
        if (json.Length > 65_536)
        {
            throw new InvalidDataException("automation_flagman_operations_limit");
        }

        if (JsonNode.Parse(json) is not JsonArray list)
        {
            throw new InvalidDataException("automation_flagman_operations_invalid");
        }

        if (list.Count > 256)
        {
            throw new InvalidDataException("automation_flagman_operations_limit");
        }

        var imported = false;
        foreach (var element in list)
        {
            if (element is not JsonObject item)
            {
                throw new InvalidDataException("automation_flagman_operations_invalid");
            }

            // An item with a non-blank string "kind" is accepted without any key check, so
            // canonical actions may carry any other fields.
            if (item["kind"] is JsonValue kind && kind.TryGetValue<string>(out var kindText) && !string.IsNullOrWhiteSpace(kindText))
            {
                continue;
            }

            // An imported item needs unsigned-integer opcode and targetUid and a string verb, and
            // may carry only these five keys. A blank or non-string "kind" therefore fails here,
            // because "kind" is not an allowed key.
            if (item["opcode"] is not JsonValue opcodeNode || !opcodeNode.TryGetValue<uint>(out _)
                || item["targetUid"] is not JsonValue targetNode || !targetNode.TryGetValue<uint>(out _)
                || item["verb"] is not JsonValue verbNode || !verbNode.TryGetValue<string>(out _)
                || item.Any(pair => pair.Key is not ("opcode" or "targetUid" or "verb" or "targetName" or "paramsHex"))
                || !OptionalText(item["targetName"])
                || !OptionalText(item["paramsHex"]))
            {
                throw new InvalidDataException("automation_flagman_operation_requires_canonical_action");
            }

            imported = true;
        }

        return (list, imported);
    }

    /// <summary>
    /// An absent key and an explicit JSON null both read as a null node and are accepted; any other
    /// value must be a string.
    /// </summary>
    private static bool OptionalText(JsonNode? value) => value is null || value is JsonValue node && node.TryGetValue<string>(out _);

    /// <summary>
    /// Hashes "flagman-operations:&lt;id D&gt;:True" or "…:False" (bool.ToString casing) with
    /// SHA-256 and keeps the first 16 bytes. The result is deterministic, so a recompile keeps the
    /// same rule ids.
    /// </summary>
    internal static Guid Identity(Guid flagman, bool on) =>
        new(SHA256.HashData(Encoding.UTF8.GetBytes(Domain + ":" + flagman.ToString("D") + ":" + on)).AsSpan(0, 16));

    /// <summary>
    /// Lazily yields two latch states per flagman: the ON rule is latched to the flagman's current
    /// state and the OFF rule to its opposite. A flagman missing from the snapshot counts as off,
    /// giving ON false and OFF true. States are yielded even for flagmen whose lists produced no
    /// rule.
    /// </summary>
    internal static IEnumerable<SavedRuleLatchState> Baseline(AutomationDefinitions definitions, AutomationStateRuntime.Snapshot snapshot)
    {
        foreach (var flagman in definitions.Flagmen)
        {
            var state = snapshot.Flagmen.GetValueOrDefault(flagman.Id)?.IsOn ?? false;
            yield return new SavedRuleLatchState(Identity(flagman.Id, true).ToString("D"), state, true, 0, DateTimeOffset.UnixEpoch);
            yield return new SavedRuleLatchState(Identity(flagman.Id, false).ToString("D"), !state, true, 0, DateTimeOffset.UnixEpoch);
        }
    }
}
