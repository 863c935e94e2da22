/*
 * Builds a fixed train-reversal rulebook catalog from a JSON resource embedded in the assembly.
 * The resource is loaded and checked once, during static initialization, so a malformed resource
 * makes the type's initialization fail on first use. Compile then serializes a rulebook, a
 * manifest, one file per rule and one layout binding into an in-memory path-to-bytes map, and
 * hands that map to NativeRulebookCatalog.ReadEmbedded.
 */
namespace RenvaTor.Runtime.Core;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
/// <summary>Separate immutable train-reversal book.</summary>
internal static class NativeTrainReversalDefaults
{
    internal const string SourceId = "product-train-reversal";
    internal static readonly Guid ProductOrganization = new("00000000-0000-0000-0000-000000000001");
    /// <summary>
    /// Disallowing unmapped members makes any unknown property in the resource fail
    /// deserialization; the same options also shape the JSON files written by Compile.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    private static readonly Template Definition = Load();
    internal static Guid BookId => Definition.BookId;
    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout)
    {
        var book = new NativeRulebook(Definition.BookId, ProductOrganization,
            Definition.Name, Definition.Version.ToString(CultureInfo.InvariantCulture), Definition.Citation,
            "Modern", "Global", "RouteBased", DateOnly.MinValue, null, "Published");
        // Paths are dictionary keys, so Add throws on a duplicate path; the distinct-Id check in
        // Load keeps rule paths unique.
        var files = new Dictionary<string, ReadOnlyMemory<byte>>();
        void Add<T>(string path, T value) =>
            files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
        // The manifest's rule count comes from the definition, so it matches the rule files
        // written below.
        Add("rules/manifest.json", new NativeRuleManifest(1,
            new DateTime(2026, 10, 20, 0, 0, 0, DateTimeKind.Utc), 1, 1, Definition.Rules.Length, 1, 0, false, null));
        Add($"rules/system_rulebooks/{book.Id:D}.json", book);
        foreach (var row in Definition.Rules)
        {
            var rule = new NativeRule(row.Id, book.Id, row.RuleNumber, row.Name, null,
                row.TriggerType, row.ActionType, null, null, row.Priority, true,
                row.ConditionExpressionText,
                NativeMarkerPracticeDefaults.Compact(row.ActionParams),
                null, null, null);
            Add($"rules/system_rules/{rule.Id:D}.json", rule);
        }
        // Binds the book to the requested layout, using the same binding id for every layout.
        Add("rules/layout_bindings.json", new[] { new NativeRuleBinding(
            Definition.BindingId, layout, book.Id, 0, null, null, null) });
        Add("rules/operating_sessions.json", Array.Empty<NativeRuleSession>());
        Add("rules/overrides.json", Array.Empty<NativeRuleOverride>());
        return NativeRulebookCatalog.ReadEmbedded(organization, layout, files);
    }
    private sealed record Template(int Version, Guid BookId, Guid BindingId,
        string Name, string Citation, Row[] Rules);
    private sealed record Row(Guid Id, string RuleNumber, string Name,
        string TriggerType, string ActionType, int Priority,
        string? ConditionExpressionText, JsonElement ActionParams);
    private static Template Load()
    {
        var assembly = typeof(NativeTrainReversalDefaults).Assembly;
        // Single throws if no resource, or more than one, ends with this suffix.
        var name = assembly.GetManifestResourceNames().Single(name =>
            name.EndsWith(".Rules.NativeTrainReversalDefaults.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        // Rejects an empty stream, or one larger than 64 KiB, before parsing.
        if (stream.Length is <= 0 or > 64 * 1024) throw Invalid();
        var parsed = JsonSerializer.Deserialize<Template>(stream, Json);
        // Besides the required text fields, this demands version 1, between 1 and 64 rules with
        // unique non-empty ids, non-negative priorities, a trigger and action pair that
        // TrainReversalActions.Hook accepts, and a condition that AutomationAuthoringAdmission
        // does not refuse.
        if (parsed is not { Version: 1 } || parsed.BookId == Guid.Empty ||
            parsed.BindingId == Guid.Empty || string.IsNullOrWhiteSpace(parsed.Name) ||
            string.IsNullOrWhiteSpace(parsed.Citation) || parsed.Citation.Length > 256 ||
            parsed.Rules is not { Length: > 0 and <= 64 } ||
            parsed.Rules.Select(row => row.Id).Distinct().Count() != parsed.Rules.Length ||
            parsed.Rules.Any(row => row.Id == Guid.Empty || string.IsNullOrWhiteSpace(row.RuleNumber) ||
                string.IsNullOrWhiteSpace(row.Name) || !TrainReversalActions.Hook(row.TriggerType, row.ActionType) ||
                row.Priority < 0 || AutomationAuthoringAdmission.TrainReversalConditionRefusal(
                    row.ConditionExpressionText) is not null))
            throw Invalid();
        // Each rule's compacted parameters are read only to check them; the result is discarded,
        // and any exception stops loading.
        foreach (var row in parsed.Rules)
            NativeTrainReversalParameterCompiler.Read(NativeMarkerPracticeDefaults.Compact(row.ActionParams));
        return parsed;
    }
    private static InvalidDataException Invalid() =>
        new("train_reversal_rule_default_invalid");
}
