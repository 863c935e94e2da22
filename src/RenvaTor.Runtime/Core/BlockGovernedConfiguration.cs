using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>A block's behaviour partition lives under its configuration's governed key. Extraction addresses the
/// behaviour document only through this one place so the key cannot drift.</summary>
internal static class BlockGovernedConfiguration
{
    internal const string Key = "blockBehavior";

    /// <summary>The behaviour document of a configuration: the governed partition when present, otherwise the whole
    /// configuration — the v1 block, whose behaviour fields sit at the root. Null when the configuration is invalid.</summary>
    internal static JsonElement? Root(JsonElement configuration) =>
        Governed(configuration, out var governed) switch
        {
            BlockGovernedConfigurationKind.Absent => configuration,
            BlockGovernedConfigurationKind.Present => governed,
            _ => null
        };

    /// <summary>Absent when a configuration carries no partition or a null one; present when the key holds an object
    /// (the v2 shape); invalid when the configuration is not an object or the value under the key is not an
    /// object.</summary>
    internal static BlockGovernedConfigurationKind Governed(JsonElement configuration,
        out JsonElement governed)
    {
        governed = default;
        // A configuration that is not an object has no readable behaviour, so Root answers null
        // for it.
        if (configuration.ValueKind != JsonValueKind.Object) return BlockGovernedConfigurationKind.Invalid;
        var value = RuntimeDefinitionJson.Field(configuration, Key);
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                governed = value;
                return BlockGovernedConfigurationKind.Present;
            // A missing key and an explicit null both mean the v1 shape, whose behaviour fields
            // sit at the root.
            case JsonValueKind.Undefined or JsonValueKind.Null:
                return BlockGovernedConfigurationKind.Absent;
            // A string, number, array or boolean under the key is invalid rather than ignored, so
            // a malformed v2 block never falls back to its root.
            default:
                return BlockGovernedConfigurationKind.Invalid;
        }
    }
}
