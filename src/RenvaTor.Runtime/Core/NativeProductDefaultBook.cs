/*
 * Loads one embedded JSON rulebook template from the assembly's resources, checks its shape and
 * limits, and stamps it with a SHA-256 of the raw bytes. Compile then writes the book, one rule
 * per row, a single layout binding, empty sessions and overrides, and a manifest into an in-memory
 * map of paths to JSON bytes. It hands that map to NativeRulebookCatalog.ReadEmbedded, so the
 * template is read the same way as a stored rulebook. The same serializer options are used to read
 * the template and to write each compiled file.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// One embedded product rulebook template (Rules/&lt;Name&gt;.json): the book, its binding and its
/// rows. It compiles to a catalog through the same reader as any stored rulebook.
/// </summary>
internal sealed record NativeProductDefaultBook(
    int Version,
    Guid BookId,
    Guid BindingId,
    string Name,
    string Citation,
    NativeProductDefaultBook.Row[] Rules)
{
    /// <summary>
    /// Because unmapped members are disallowed, any unknown property in a template raises a
    /// JsonException, which Load turns into the invalid code.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow
    };

    internal static readonly Guid ProductOrganization = new("00000000-0000-0000-0000-000000000001");

    /// <summary>Lower-case hex SHA-256 of the embedded template bytes.</summary>
    [JsonIgnore]
    internal string TemplateSha256 { get; private init; } = "";

    internal sealed record Row(
        Guid Id,
        string RuleNumber,
        string Name,
        string TriggerType,
        string ActionType,
        int Priority,
        string ConditionExpressionText,
        JsonElement? ActionParams);

    /// <summary>
    /// Reads the template named name. A missing, oversized or malformed template, or a row the
    /// family does not admit, fails with the family's invalid code.
    /// </summary>
    internal static NativeProductDefaultBook Load(string name, string invalid, Func<Row, bool> admits)
    {
        var assembly = typeof(NativeProductDefaultBook).Assembly;
        // Matching only the suffix lets the resource's leading namespace vary, and the ordinal
        // comparison makes the name case-sensitive.
        var resource = assembly.GetManifestResourceNames().Single(row =>
            row.EndsWith(".Rules." + name + ".json", StringComparison.Ordinal));
        using var stream = assembly.GetManifestResourceStream(resource) ?? throw new InvalidDataException(invalid);
        // The size is checked before the buffer is allocated, so an empty template is rejected and
        // at most 65,536 bytes are ever read.
        if (stream.Length is <= 0 or > 65_536) throw new InvalidDataException(invalid);
        var bytes = new byte[stream.Length];
        stream.ReadExactly(bytes);
        NativeProductDefaultBook? template;
        try { template = JsonSerializer.Deserialize<NativeProductDefaultBook>(bytes, Json); }
        catch (JsonException) { throw new InvalidDataException(invalid); }
        // Each row's basic checks run before admits, so the family callback only sees rows with a
        // non-empty id, rule number, name and condition and a priority of zero or more.
        if (template is null || template.Version < 1 || template.BookId == Guid.Empty ||
            template.BindingId == Guid.Empty || string.IsNullOrWhiteSpace(template.Name) ||
            string.IsNullOrWhiteSpace(template.Citation) || template.Citation.Length > 256 ||
            template.Rules is not { Length: > 0 and <= 64 } ||
            template.Rules.Select(row => row.Id).Distinct().Count() != template.Rules.Length ||
            template.Rules.Any(row => row is null || row.Id == Guid.Empty ||
                string.IsNullOrWhiteSpace(row.RuleNumber) || string.IsNullOrWhiteSpace(row.Name) ||
                string.IsNullOrWhiteSpace(row.ConditionExpressionText) || row.Priority < 0 || !admits(row)))
            throw new InvalidDataException(invalid);
        // The hash covers the raw resource bytes, not a re-serialized form, so any byte change in
        // the template changes it.
        return template with { TemplateSha256 = Convert.ToHexStringLower(SHA256.HashData(bytes)) };
    }

    /// <summary>The book bound to the given layout, with no sessions and no overrides.</summary>
    internal NativeRulebookCatalog Compile(Guid organization, Guid layout)
    {
        // The book is attributed to ProductOrganization, not to the caller's organization, and its
        // version text is the template Version in invariant digits.
        var book = new NativeRulebook(BookId, ProductOrganization, Name,
            Version.ToString(CultureInfo.InvariantCulture), Citation, "Modern", "Global", "RouteBased",
            DateOnly.MinValue, null, "Published");
        // Add throws on a repeated path, and rule paths cannot collide because Load rejects
        // duplicate row ids.
        var files = new Dictionary<string, ReadOnlyMemory<byte>>();
        Write("rules/manifest.json", new NativeRuleManifest(
            1, new(2026, 10, 20, 0, 0, 0, DateTimeKind.Utc), 1, 1, Rules.Length, 1, 0, false, null));
        Write($"rules/system_rulebooks/{book.Id:D}.json", book);
        foreach (var row in Rules)
        {
            var rule = new NativeRule(row.Id, book.Id, row.RuleNumber, row.Name, null, row.TriggerType,
                row.ActionType, null, null, row.Priority, true, row.ConditionExpressionText,
                row.ActionParams is { } parameters ? NativeMarkerPracticeDefaults.Compact(parameters) : null);
            Write($"rules/system_rules/{rule.Id:D}.json", rule);
        }
        // A single binding ties the caller's layout to this book, using the template's BindingId.
        Write("rules/layout_bindings.json", new[] { new NativeRuleBinding(BindingId, layout, book.Id, 0, null, null, null) });
        Write("rules/operating_sessions.json", Array.Empty<NativeRuleSession>());
        Write("rules/overrides.json", Array.Empty<NativeRuleOverride>());
        // The caller's organization and layout go to the reader, while the book itself keeps
        // ProductOrganization.
        return NativeRulebookCatalog.ReadEmbedded(organization, layout, files);

        void Write<T>(string path, T value) => files.Add(path, JsonSerializer.SerializeToUtf8Bytes(value, Json));
    }
}
