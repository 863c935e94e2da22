/*
 * Turns a panel-definition JSON string into a PanelDefinition. Parse reads and checks the schema
 * version, role, accent and a non-empty sections array in turn, then reads each section's id,
 * kind, title label, optional binding and optional tileCount. ParseDocument, RequiredString,
 * ParseLabel and TryParseEnumName are the helpers Parse uses for each of these reads. Checking
 * stops at the first problem, which is raised as a PanelDefinitionException.
 */
using System.Text.Json;
using NorraTia.Domain.Enums;

namespace NorraTia.Domain.PanelDefinitions;

/// <summary>
/// Parses the declarative workspace-panel JSON into an immutable <see cref="PanelDefinition"/>.
///
/// <para>The section vocabulary is closed: a section kind must name a declared
/// <see cref="PanelSectionKind"/>. The parse validates strictly up front and fails loud with a
/// <see cref="PanelDefinitionException"/>.</para>
/// </summary>
public static class PanelDefinitionParser
{
    /// <summary>
    /// The schema version this build understands. A definition declaring any other version is
    /// refused.
    /// </summary>
    public const int SupportedSchemaVersion = 1;

    /// <summary>Parses and validates a panel definition document.</summary>
    /// <exception cref="PanelDefinitionException">The document is malformed, declares an
    /// unsupported schema version, or references an unknown section kind or era.</exception>
    public static PanelDefinition Parse(string json)
    {
        using JsonDocument document = ParseDocument(json);
        // The using disposes the document when Parse returns, so everything kept is first copied
        // out into strings, enums and ints.
        JsonElement root = document.RootElement;
        if (root.ValueKind != JsonValueKind.Object
            || !root.TryGetProperty("schemaVersion", out JsonElement versionElement)
            || versionElement.ValueKind != JsonValueKind.Number
            || !versionElement.TryGetInt32(out int schemaVersion)
            || schemaVersion != SupportedSchemaVersion)
        {
            throw new PanelDefinitionException($"schemaVersion is required and must be {SupportedSchemaVersion}.");
        }

        // Lowercased with the invariant culture, so "Analytics" becomes "analytics"; the binding
        // is not lowercased, so "Analytics.briefing" would then fail PanelBindingKeys.Validate's
        // ordinal check against "analytics.".
        string role = RequiredString(root, "role").ToLowerInvariant();

        // Unlike role, the accent is kept exactly as written.
        string accent = RequiredString(root, "accent");
        if (!root.TryGetProperty("sections", out JsonElement sectionsElement)
            || sectionsElement.ValueKind != JsonValueKind.Array
            || sectionsElement.GetArrayLength() == 0)
        {
            throw new PanelDefinitionException("A panel definition requires at least one section.");
        }

        List<PanelSection> sections = [];
        foreach (JsonElement sectionElement in sectionsElement.EnumerateArray())
        {
            string id = RequiredString(sectionElement, "id");
            string kindName = RequiredString(sectionElement, "kind");
            // Kind names match case-insensitively ("kpistrip" is KpiStrip), while era keys in
            // ParseLabel must match exactly.
            if (!TryParseEnumName(kindName, ignoreCase: true, out PanelSectionKind kind))
            {
                throw new PanelDefinitionException($"Section '{id}': unknown kind '{kindName}'.");
            }

            PanelLabel title = ParseLabel(sectionElement, id);
            // An absent or JSON-null binding becomes the empty string, which
            // PanelBindingKeys.Validate skips.
            string binding = string.Empty;
            if (sectionElement.TryGetProperty("binding", out JsonElement bindingElement)
                && bindingElement.ValueKind is not JsonValueKind.Null)
            {
                if (bindingElement.ValueKind is not JsonValueKind.String)
                {
                    throw new PanelDefinitionException($"Section '{id}': 'binding' must be a string.");
                }

                binding = bindingElement.GetString()!;
            }

            int? tileCount = null;
            if (sectionElement.TryGetProperty("tileCount", out JsonElement tileCountElement)
                && tileCountElement.ValueKind is not JsonValueKind.Null)
            {
                // TryGetInt32 refuses fractions such as 2.5 and numbers outside the int range
                // instead of rounding or clipping them.
                if (tileCountElement.ValueKind is not JsonValueKind.Number || !tileCountElement.TryGetInt32(out int parsedTileCount))
                {
                    throw new PanelDefinitionException($"Section '{id}': 'tileCount' must be an integer.");
                }

                tileCount = parsedTileCount;
            }

            // Static and Context sections may omit a binding; every other kind requires one.
            if (kind is not PanelSectionKind.Static
                && kind is not PanelSectionKind.Context
                && string.IsNullOrWhiteSpace(binding))
            {
                throw new PanelDefinitionException($"Section '{id}' ({kind}) requires a binding.");
            }

            // A whitespace-only binding counts as missing for the kinds that need one, but a
            // Static or Context section keeps it as written.
            sections.Add(new PanelSection(id, kind, title, binding, tileCount));
        }

        return new PanelDefinition(SupportedSchemaVersion, role, accent, sections);
    }

    // A label is {"default": "...", "byEra": {"<era>": "..."}} — era keys are RailroadEra names.
    private static PanelLabel ParseLabel(JsonElement section, string sectionId)
    {
        if (!section.TryGetProperty("title", out JsonElement titleElement))
        {
            throw new PanelDefinitionException($"Section '{sectionId}' requires a title.");
        }

        string defaultLabel = RequiredString(titleElement, "default");
        Dictionary<string, string>? byEra = null;
        // With no byEra property the label gets a null map; an empty byEra object gives an empty
        // dictionary.
        if (titleElement.TryGetProperty("byEra", out JsonElement byEraElement))
        {
            if (byEraElement.ValueKind is not JsonValueKind.Object)
            {
                throw new PanelDefinitionException($"Section '{sectionId}': 'byEra' must be an object.");
            }

            byEra = [];
            foreach (JsonProperty era in byEraElement.EnumerateObject())
            {
                // Era keys are case-sensitive and are stored exactly as written.
                if (!TryParseEnumName(era.Name, ignoreCase: false, out RailroadEra _))
                {
                    throw new PanelDefinitionException($"Section '{sectionId}': '{era.Name}' is not a RailroadEra (ADR-0122 5-era model).");
                }

                if (era.Value.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
                {
                    throw new PanelDefinitionException($"Section '{sectionId}': era label '{era.Name}' must be a string.");
                }

                byEra[era.Name] = era.Value.GetString()
                    ?? throw new PanelDefinitionException($"Section '{sectionId}': era label '{era.Name}' is null.");
            }
        }

        return new PanelLabel(defaultLabel, byEra);
    }

    private static JsonDocument ParseDocument(string json)
    {
        try
        {
            // With default options, comments and trailing commas are JSON errors; a null string
            // throws ArgumentNullException, which this catch does not wrap.
            return JsonDocument.Parse(json);
        }
        catch (JsonException ex)
        {
            // Only the message text is carried over; the JsonException is not attached as an inner
            // exception.
            throw new PanelDefinitionException($"The panel definition is not valid JSON: {ex.Message}");
        }
    }

    private static bool TryParseEnumName<TEnum>(string value, bool ignoreCase, out TEnum result)
        where TEnum : struct, Enum
    {
        // Both false paths leave result at the enum's default value.
        result = default;
        // Enum.TryParse accepts numeric literals, but a definition's enum field is a vocabulary
        // of names: a token starting with a digit or a sign names nothing and is refused.
        ReadOnlySpan<char> literalCandidate = value.AsSpan().Trim();
        // This screen runs on a trimmed copy, so " 3" and "-1" are refused even though
        // Enum.TryParse would read them as numbers.
        if (literalCandidate.Length == 0 || char.IsDigit(literalCandidate[0]) || literalCandidate[0] is '+' or '-')
        {
            return false;
        }

        // Enum.TryParse also reads comma lists such as "A, B" as the members' combined value;
        // IsDefined then refuses that value unless it happens to equal a declared member.
        return Enum.TryParse(value, ignoreCase, out result) && Enum.IsDefined(result);
    }

    private static string RequiredString(JsonElement el, string name)
    {
        // A whitespace-only value is refused, but a value that passes is returned untrimmed.
        if (el.ValueKind is not JsonValueKind.Object
            || !el.TryGetProperty(name, out JsonElement value)
            || value.ValueKind is not JsonValueKind.String
            || string.IsNullOrWhiteSpace(value.GetString()))
        {
            throw new PanelDefinitionException($"Missing or empty required string '{name}'.");
        }

        return value.GetString()!;
    }
}
