/*
 * Loads the marker practice rulebook template once from an embedded JSON resource, validates it
 * strictly and compiles it into a rulebook catalog. Load runs from the static Definition
 * initializer, so an invalid resource throws on first use of the class, wrapped in
 * TypeInitializationException. Compile serializes a manifest, the book, one file per rule and a
 * single layout binding into an in-memory path-to-bytes map. It then hands that map to
 * NativeRulebookCatalog.ReadEmbedded together with the caller's organization and layout.
 */
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal static class NativeMarkerPracticeDefaults
{
    internal const string SourceId = "product-marker-practice";

    internal static readonly Guid ProductOrganization = new("00000000-0000-0000-0000-000000000001");

    /// <summary>
    /// Disallow makes deserialization throw on any property the records do not declare, so a stray
    /// template key fails the load instead of being ignored.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
    };

    private static readonly Template Definition = Load();

    internal static Guid BookId => Definition.BookId;

    internal static NativeRulebookCatalog Compile(Guid organization, Guid layout)
    {
        // The book is always owned by ProductOrganization whatever organization is passed in; the
        // caller's values reach only the binding and the catalog read.
        var book = new NativeRulebook(Definition.BookId, ProductOrganization, Definition.Name,
            Definition.Version.ToString(System.Globalization.CultureInfo.InvariantCulture),
            Definition.Citation, "Modern", "Global", "RouteBased", DateOnly.MinValue, default,
            "Published");
        // Write uses Dictionary.Add, so two rules with the same id would throw here, which the
        // distinct-id check in Load rules out.
        var files = new Dictionary<string, ReadOnlyMemory<byte>>();
        Write("rules/manifest.json", new NativeRuleManifest(1, new DateTime(2026, 10, 9, 0, 0, 0,
            DateTimeKind.Utc), 1, 1, Definition.Rules.Length, 1, 0, false, null), files);
        Write($"rules/system_rulebooks/{book.Id:D}.json", book, files);
        foreach (var row in Definition.Rules)
        {
            // ActionParams are stored as compacted JSON text, the same form Load already checked
            // through the parameter compiler.
            var rule = new NativeRule(row.Id, book.Id, row.RuleNumber, row.Name, row.Description,
                row.TriggerType, row.ActionType, default, default, row.Priority, true,
                row.ConditionExpressionText, Compact(row.ActionParams));
            Write($"rules/system_rules/{rule.Id:D}.json", rule, files);
        }

        // Exactly one binding ties the book to the given layout, and sessions and overrides are
        // written as empty arrays.
        Write("rules/layout_bindings.json", new[]
        {
            new NativeRuleBinding(Definition.BindingId, layout, book.Id, 0, default, default, default),
        }, files);
        Write("rules/operating_sessions.json", Array.Empty<NativeRuleSession>(), files);
        Write("rules/overrides.json", Array.Empty<NativeRuleOverride>(), files);
        return NativeRulebookCatalog.ReadEmbedded(organization, layout, files);
    }

    private static Template Load()
    {
        var assembly = typeof(NativeMarkerPracticeDefaults).Assembly;
        // Single throws when zero or more than one resource name ends with this suffix, so any
        // namespace prefix is accepted but an ambiguous match is not.
        var name = assembly.GetManifestResourceNames().Single(item =>
            item.EndsWith(".Rules.NativeMarkerPracticeDefaults.json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(name) ?? throw Invalid();
        // The stream size is bounded to between 1 and 65,536 bytes before any parsing.
        if (stream.Length is <= 0 or > 65_536) throw Invalid();
        var value = JsonSerializer.Deserialize<Template>(stream, Json);
        // The template is rejected unless it is version 3 with non-empty ids, name and citation, a
        // citation of at most 256 chars, and 1 to 64 rows with distinct ids. Every action in the
        // family must have a row, and each row needs a Hook-approved pairing, a non-negative
        // priority and a condition the authoring admission check does not refuse.
        if (value is null || value.Version != 3 || value.BookId == Guid.Empty ||
            value.BindingId == Guid.Empty || string.IsNullOrWhiteSpace(value.Name) ||
            string.IsNullOrWhiteSpace(value.Citation) || value.Citation.Length > 256 ||
            value.Rules is null || value.Rules.Length is <= 0 or > 64 ||
            value.Rules.Select(row => row.Id).Distinct().Count() != value.Rules.Length ||
            !MarkerPracticeActions.Every.All(action => value.Rules.Any(row => row.ActionType == action)) ||
            value.Rules.Any(row => row.Id == Guid.Empty || string.IsNullOrWhiteSpace(row.RuleNumber) ||
                string.IsNullOrWhiteSpace(row.Name) ||
                !MarkerPracticeActions.Hook(row.TriggerType, row.ActionType) || row.Priority < 0 ||
                AutomationAuthoringAdmission.MarkerPracticeConditionRefusal(
                    row.ConditionExpressionText, row.TriggerType) is not null))
            throw Invalid();
        // Parameters are parsed only for their exceptions and the result is discarded, so one
        // malformed row fails the whole load.
        foreach (var row in value.Rules)
            NativeMarkerPracticeParameterCompiler.Read(row.TriggerType, row.ActionType, Compact(row.ActionParams));
        return value;
    }

    internal static string Compact(JsonElement parameters)
    {
        using var stream = new MemoryStream();
        using (var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
        }))
        {
            // The inner using disposes and so flushes the writer before stream.ToArray reads the
            // buffer; without it the output could be empty or truncated.
            parameters.WriteTo(writer);
        }

        return Encoding.UTF8.GetString(stream.ToArray());
    }

    private static InvalidDataException Invalid() =>
        new("marker_practice_default_invalid");

    private static void Write<T>(string path, T value, Dictionary<string, ReadOnlyMemory<byte>> files) =>
        files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));

    private sealed record Template(int Version, Guid BookId, Guid BindingId, string Name,
        string Citation, Row[] Rules);

    private sealed record Row(Guid Id, string RuleNumber, string Name, string TriggerType,
        string ActionType, int Priority, string ConditionExpressionText, JsonElement ActionParams, string? Description = null);
}
