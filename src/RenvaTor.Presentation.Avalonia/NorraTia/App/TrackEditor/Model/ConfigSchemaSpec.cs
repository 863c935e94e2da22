namespace NorraTia.App.TrackEditor.Model;

/// <summary>The structured form <see cref="ConfigSchemaParser"/> derives from a layout config's JSON Schema.</summary>
public sealed record ConfigSchemaSpec(IReadOnlyList<ConfigFieldSpec> Fields, string? GovernedKey);

/// <summary>One recognised property of the schema: its key, label, kind, bounds and enum options.</summary>
public sealed record ConfigFieldSpec(
    string Key,
    string Label,
    ConfigFieldKind Kind,
    bool Required,
    double? Minimum,
    double? Maximum,
    IReadOnlyList<ConfigEnumOption>? Options,
    string? Description);

/// <summary>One member of a schema <c>enum</c>: the raw value as written and its label.</summary>
public sealed record ConfigEnumOption(string Value, string Label);

/// <summary>The kinds of schema property a form field is made for.</summary>
public enum ConfigFieldKind
{
    Text,
    Integer,
    Number,
    Bool,
    Enum,
}
