/*
 * Reads one embedded JSON resource describing a default route rulebook, checks it strictly, caches
 * it, and turns it into a rule catalog for a given organization and layout. Load parses the
 * resource once under a lock and caches the resulting Template. The properties and Compile all go
 * through Load, so the first caller pays the parse cost and a malformed resource shows up as
 * InvalidDataException on first use. Compile builds book, rule, binding and session records from
 * the template and serializes each to UTF-8 JSON under fixed paths. It then passes that file map
 * to NativeRulebookCatalog.ReadEmbedded, and Source pairs the resulting catalog with the "default"
 * source id.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal static class NativeRouteOperatingRuleDefaults
{
    internal const string SourceId = "default";
    /// <summary>
    /// These options shape every file Compile serializes, so changing them changes the bytes
    /// ReadEmbedded receives.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        DefaultIgnoreCondition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull,
    };
    /// <summary>
    /// The gate guards loaded, which stays null until a Load succeeds; a Load that throws leaves it
    /// null, so the next call parses again.
    /// </summary>
    private static readonly object gate = new();
    private static Template? loaded;

    internal static int Version => Load().Version;
    internal static string TemplateSha256 => Load().Sha256;
    internal static Guid BookId => Load().BookId;
    /// <summary>
    /// Index 0 is the first rule in resource order, and it always exists because Load rejects an
    /// empty rules array.
    /// </summary>
    internal static Guid RuleId => Load().Rules[0].Id;
    /// <summary>
    /// Builds a new array on each read, so callers never hold the cached rule array itself.
    /// </summary>
    internal static IReadOnlyList<Guid> RuleIds => [.. Load().Rules.Select(static row => row.Id)];
    internal static readonly Guid SwitchDetectorRuleId =
        new("00000000-0000-0000-0000-00000000d005");
    internal static NativeOperatingRuleHook Hook { get; } = new(
        "route.", "BeforeRouteRequest",
        ["authorize"],
        "route_rule_");

    /// <summary>
    /// Load runs before the scope check, so a bad resource throws its own error even when the ids
    /// are empty.
    /// </summary>
    internal static NativeRulebookCatalog Compile(Guid organizationId, Guid layoutId)
    {
        var template = Load();
        if (organizationId == Guid.Empty || layoutId == Guid.Empty)
        {
            throw new InvalidDataException("route_rule_scope_changed");
        }
        // The end date is null, so the book has no expiry here.
        var book = new NativeRulebook(
            template.BookId, new Guid("00000000-0000-0000-0000-000000000001"), template.BookName,
            template.Edition, template.Citation, template.Era, template.Jurisdiction,
            template.AspectParadigm, template.EffectiveFrom, null, template.Status);
        // Only template data is carried over: description and the rule's own effective dates stay
        // null, while priority, active flag and condition text are copied as parsed.
        var rules = template.Rules.Select(row => new NativeRule(
            row.Id, template.BookId, row.RuleNumber, row.Name, Description: null,
            TriggerType: row.TriggerType, ActionType: row.ActionType, EffectiveFrom: null,
            EffectiveTo: null, Priority: row.Priority, IsActive: row.IsActive,
            ConditionExpressionText: row.Condition)).ToArray();
        var binding = new NativeRuleBinding(
            template.BindingId, layoutId, template.BookId, Order: 0, null, null, null);
        var session = new NativeRuleSession(
            template.SessionId, organizationId, "OrgSystem",
            "Native route defaults", template.GeneratedAt);
        // Put uses Add, so a repeated path would throw; each rule path is distinct because Load
        // rejects duplicate rule ids.
        var files = new Dictionary<string, ReadOnlyMemory<byte>>(StringComparer.Ordinal);
        void Put<T>(string path, T value) => files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
        // Only the rules.Length argument varies here; with three template rules it passes 3, and
        // every other argument is a constant.
        Put("rules/manifest.json", new NativeRuleManifest(
            1, template.GeneratedAt, 1, 1, rules.Length, 1, 0, true));
        // The "D" format writes the hyphenated form, so each file name carries the same id text as
        // the record inside it.
        Put($"rules/system_rulebooks/{template.BookId:D}.json", book);
        foreach (var rule in rules) Put($"rules/system_rules/{rule.Id:D}.json", rule);
        Put("rules/layout_bindings.json", new[] { binding });
        Put("rules/operating_sessions.json", new[] { session });
        // An empty overrides array is still written, so the map holds this path even with no
        // overrides.
        Put("rules/overrides.json", Array.Empty<NativeRuleOverride>());
        return NativeRulebookCatalog.ReadEmbedded(organizationId, layoutId, files);
    }

    internal static NativeOperatingRuleSource Source(NativeRulebookCatalog catalog) =>
        new(SourceId, catalog);

    private static Template Load()
    {
        lock (gate)
        {
            if (loaded is not null) return loaded;
            var assembly = typeof(NativeRouteOperatingRuleDefaults).Assembly;
            // Matching by suffix ignores the resource's namespace prefix; if several names match,
            // the first one returned is used.
            var name = assembly.GetManifestResourceNames().FirstOrDefault(name =>
                name.EndsWith(".Rules.NativeRouteOperatingRuleDefaults.json", StringComparison.Ordinal))
                ?? throw new InvalidDataException("route_rule_default_invalid");
            using var stream = assembly.GetManifestResourceStream(name)
                ?? throw new InvalidDataException("route_rule_default_invalid");
            // Rejects an empty resource or one over 65,536 bytes before the buffer is allocated
            // from Length.
            if (stream.Length is <= 0 or > 65_536)
            {
                throw new InvalidDataException("route_rule_default_invalid");
            }
            var bytes = new byte[stream.Length];
            // ReadExactly throws if the stream yields fewer bytes than Length reported.
            stream.ReadExactly(bytes);
            // MaxDepth 8 makes deeper nesting fail at parse time.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            // RequiredInt already refuses zero and negative values; this demands exactly 2.
            if (RequiredInt(root, "version") != 2)
            {
                throw new InvalidDataException("route_rule_default_invalid");
            }
            var book = RequiredObject(root, "book");
            if (!root.TryGetProperty("rules", out var jsonRules) || jsonRules.ValueKind != JsonValueKind.Array
                || jsonRules.GetArrayLength() == 0)
            {
                throw new InvalidDataException("route_rule_default_invalid");
            }
            var rules = new List<TemplateRule>();
            foreach (var row in jsonRules.EnumerateArray())
            {
                var trigger = RequiredText(row, "triggerType");
                var action = RequiredText(row, "actionType");
                // Every row must use the trigger and the "route." plus "authorize" action that
                // Hook is built with; one differing row rejects the whole resource.
                if (trigger != "BeforeRouteRequest" || action != "route.authorize")
                {
                    throw new InvalidDataException("route_rule_default_invalid");
                }
                rules.Add(new(
                    RequiredId(row, "id"), RequiredText(row, "ruleNumber"), RequiredText(row, "name"),
                    trigger, action, RequiredPriority(row, "priority"),
                    RequiredBool(row, "isActive"), RequiredText(row, "conditionExpressionText")));
            }
            // For example, two rows sharing an id give one distinct id against a count of two, so
            // loading fails.
            if (rules.Select(row => row.Id).Distinct().Count() != rules.Count)
            {
                throw new InvalidDataException("route_rule_default_invalid");
            }
            // The stored version is this constant, which equals the value checked above.
            const int Version = 2;
            // The hash covers the raw resource bytes, so a whitespace-only edit changes
            // TemplateSha256 even when the parsed content is the same.
            var hash = Convert.ToHexStringLower(SHA256.HashData(bytes));
            var bookId = RequiredId(root, "bookId");
            var bindingId = RequiredId(root, "bindingId");
            var sessionId = RequiredId(root, "sessionId");
            var generated = RequiredDateTime(root, "generatedAt");
            var bookName = RequiredText(book, "name");
            var edition = RequiredText(book, "edition");
            var citation = RequiredText(book, "citation");
            var era = RequiredText(book, "era");
            var jurisdiction = RequiredText(book, "jurisdiction");
            var paradigm = RequiredText(book, "aspectParadigm");
            // Invariant culture keeps date parsing independent of the machine's locale.
            if (!DateOnly.TryParse(RequiredText(book, "effectiveFrom"),
                    CultureInfo.InvariantCulture, out var effective))
            {
                throw new InvalidDataException("route_rule_default_invalid");
            }
            // The cache is set only after every field has passed its check.
            loaded = new(Version, hash,
                bookId, bindingId, sessionId, generated,
                bookName, edition, citation, era, jurisdiction, paradigm, effective,
                RequiredText(book, "status"), [.. rules]);
            return loaded;
        }
    }

    private static JsonElement RequiredObject(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        return value;
    }

    /// <summary>
    /// Missing, non-string, empty and whitespace-only values are all rejected.
    /// </summary>
    private static string RequiredText(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        return value.GetString()!;
    }

    /// <summary>
    /// Requires a whole number that fits in Int32 and is above zero; 2.5 fails TryGetInt32 and 0
    /// fails the range check.
    /// </summary>
    private static int RequiredInt(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var parsed) || parsed <= 0)
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        return parsed;
    }

    /// <summary>
    /// Unlike RequiredInt, zero and negative priorities are accepted.
    /// </summary>
    private static int RequiredPriority(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.Number
            || !value.TryGetInt32(out var parsed))
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        return parsed;
    }

    private static bool RequiredBool(JsonElement root, string name)
    {
        // Only JSON true or false is accepted; strings such as "true" and numbers fail.
        if (!root.TryGetProperty(name, out var value) || value.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        return value.GetBoolean();
    }

    /// <summary>
    /// The text must first pass RequiredText; then it must parse as a GUID and must not be the
    /// empty GUID.
    /// </summary>
    private static Guid RequiredId(JsonElement root, string name)
    {
        if (!Guid.TryParse(RequiredText(root, name), out var parsed) || parsed == Guid.Empty)
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        return parsed;
    }

    private static DateTime RequiredDateTime(JsonElement root, string name)
    {
        // Text without an offset is read as UTC, and text with an offset is converted, so a value
        // at +02:00 moves back two hours.
        if (!DateTime.TryParse(RequiredText(root, name), CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var value))
        {
            throw new InvalidDataException("route_rule_default_invalid");
        }
        // Marks the result as UTC so later comparisons and serialization treat it that way.
        return DateTime.SpecifyKind(value, DateTimeKind.Utc);
    }

    /// <summary>
    /// Holds the parsed resource after validation; Load creates one instance, and the cache shares
    /// it with every later caller.
    /// </summary>
    private sealed record Template(
        int Version, string Sha256, Guid BookId, Guid BindingId, Guid SessionId,
        DateTime GeneratedAt, string BookName, string Edition, string Citation,
        string Era, string Jurisdiction, string AspectParadigm, DateOnly EffectiveFrom,
        string Status, TemplateRule[] Rules);

    private sealed record TemplateRule(
        Guid Id, string RuleNumber, string Name, string TriggerType, string ActionType,
        int Priority, bool IsActive, string Condition);
}
