/*
 * Builds the built-in yard rule catalog from one embedded JSON template. The template is read and
 * checked once, when the class first initializes. Compile turns it into a set of in-memory JSON
 * files: one rulebook, one rule, a binding of that rulebook to the given layout, and empty
 * sessions and overrides. NativeRulebookCatalog then reads those files back. Hook ties the trigger
 * to CompileParameters, which accepts only rules that carry no parameters.
 */
using RenvaTor.Runtime.Contracts;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;
internal static class NativeYardmasterBuildDefaults
{
    /// <summary>
    /// Load and Write share these options, so template and catalog files are both camelCase.
    /// Disallow makes an unknown property in the template throw during deserialization.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
    /// <summary>
    /// Static initializers run in textual order, so Json is already set when Load runs here. Moving
    /// this line above Json would make Load deserialize with null options.
    /// </summary>
    private static readonly Template Definition = Load();
    internal const string SourceId = "yard-plan";
    internal static Guid BookId => Definition.BookId;
    /// <summary>
    /// Returns Bound only for rules without scope or action parameters. Every other case is refused
    /// with the same reason.
    /// </summary>
    private static NativeOperatingRuleParameterCompilation CompileParameters(NativeRule row)
    {
        // Any non-empty scope JSON is refused, whatever its content.
        if (!string.IsNullOrEmpty(row.AppliesToJson)) return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
        if (!string.IsNullOrEmpty(row.ActionParamsJson))
        {
            try
            {
                using JsonDocument document = JsonDocument.Parse(row.ActionParamsJson, new() { MaxDepth = 8 });
                JsonElement root = document.RootElement;
                // Only JSON null or an empty object passes. For example, "{}" and "null" are
                // accepted, while "[]" and "{\"a\":1}" are refused.
                if (root.ValueKind != JsonValueKind.Null && (root.ValueKind != JsonValueKind.Object || root.EnumerateObject().Any()))
                    return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported"));
            }
            catch (JsonException) { return NativeOperatingRuleParameterCompilation.Refuse(Hook.Reason("parameters_unsupported")); }
        }
        // The bound function returns its context unchanged, because there are no parameters to
        // apply.
        return NativeOperatingRuleParameterCompilation.Bound(new((context) => context));
    }
    /// <summary>
    /// Each Write adds a new path to files. A repeated path would throw, because Dictionary.Add
    /// rejects duplicate keys.
    /// </summary>
    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout)
    {
        DateTime effective = new(2026, 9, 21, 0, 0, 0, DateTimeKind.Utc);
        Dictionary<string, ReadOnlyMemory<byte>> files = new();
        NativeRulebook book = new(
            Definition.BookId,
            new Guid("00000000-0000-0000-0000-000000000001"),
            Definition.Name,
            Definition.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Definition.Citation,
            "Modern",
            "Global",
            "RouteBased",
            DateOnly.MinValue,
            null,
            "Published");
        NativeRule rule = new(
            Definition.RuleId,
            Definition.BookId,
            "YARD-PLAN",
            Definition.Name,
            null,
            Hook.TriggerType,
            "yard.authorize",
            null,
            null,
            0,
            true,
            Definition.ConditionExpressionText);
        Write("rules/manifest.json", new NativeRuleManifest(
            1, effective, 1, 1, 1, 1, 0, false, null), files);
        Write($"rules/system_rulebooks/{book.Id:D}.json", book, files);
        Write($"rules/system_rules/{rule.Id:D}.json", rule, files);
        // Binds the rulebook to the layout passed in, so each caller's catalog covers only its own
        // layout.
        Write("rules/layout_bindings.json", new[] {
            new NativeRuleBinding(
                Definition.BindingId, layout, book.Id, 0, null, null, null) }, files);
        Write("rules/operating_sessions.json", Array.Empty<NativeRuleSession>(), files);
        Write("rules/overrides.json", Array.Empty<NativeRuleOverride>(), files);
        return NativeRulebookCatalog.ReadEmbedded(organization, layout, files);
    }
    private static Template Load()
    {
        Assembly assembly = typeof(NativeYardmasterBuildDefaults).Assembly;
        // Single throws unless exactly one resource name ends with this suffix.
        string name = assembly.GetManifestResourceNames().Single(row =>
            row.EndsWith(".Rules.NativeYardmasterBuildDefaults.json", StringComparison.Ordinal));
        using Stream stream = assembly.GetManifestResourceStream(name) ?? throw new InvalidDataException("yard_rule_default_invalid");
        // Empty streams and streams over 65,536 bytes are rejected before parsing.
        if (stream.Length is <= 0 or > 64 * 1024) throw new InvalidDataException("yard_rule_default_invalid");
        Template? parsed = JsonSerializer.Deserialize<Template>(stream, Json);
        // The template must be version 1, have non-empty ids, and have non-blank name, citation
        // and condition text.
        if (parsed is null || parsed.Version != 1 || parsed.BookId == Guid.Empty || parsed.RuleId == Guid.Empty ||
            parsed.BindingId == Guid.Empty || string.IsNullOrWhiteSpace(parsed.Name) || string.IsNullOrWhiteSpace(parsed.Citation) ||
            string.IsNullOrWhiteSpace(parsed.ConditionExpressionText)) throw new InvalidDataException("yard_rule_default_invalid");
        return parsed;
    }
    private sealed record Template(int Version, Guid BookId, Guid RuleId, Guid BindingId, string Name, string Citation,
        string ConditionExpressionText);
    /// <summary>
    /// Compile takes Hook.TriggerType for the rule, and NativeYardmasterBuildRules builds its
    /// evaluator on this hook.
    /// </summary>
    internal static NativeOperatingRuleHook Hook { get; } = new("yard.", "BeforeYardmasterBuild", new[] {
        "authorize" }, "yard_rule_", CompileParameters, false, true);
    private static void Write<T>(string path, T value, Dictionary<string, ReadOnlyMemory<byte>> files) => files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
}
