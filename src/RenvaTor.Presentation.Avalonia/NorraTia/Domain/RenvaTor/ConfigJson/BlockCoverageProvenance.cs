using System.Text.Json;
using System.Text.Json.Nodes;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Typed carrier for design-time coverage provenance: Blocks the system adds to close
/// feedback-coverage gaps.
///
/// Persisted under the <see cref="ConfigKey"/> object (key matched through
/// <c>BlockConfigurationProjection.ResolveKey</c>) on the Block config blob's root
/// object. Only entries whose origin is <see cref="SystemOrigin"/> are read back.
/// </summary>
public class BlockCoverageProvenance
{
    public const string ConfigKey = "coverage";
    public const string SystemOrigin = "system";
    public const string AddedByImport = "import";
    public const string AddedByEditor = "editor";
    public const string AddedByCoveragePass = "coverage-pass";

    /// <summary>
    /// Defaults to the system origin, so a new instance needs no extra step to be read back.
    /// </summary>
    public string Origin { get; set; } = SystemOrigin;

    /// <summary>Free-text; see the AddedBy* constants.</summary>
    public string AddedBy { get; set; } = string.Empty;

    /// <summary>UTC timestamp so we can sweep our additions in a clean-up pass.</summary>
    public DateTime AddedAtUtc { get; set; }

    /// <summary>True once the operator has confirmed the system-added Block.</summary>
    public bool Confirmed { get; set; }

    /// <summary>True when the Block was added on request.</summary>
    public bool AddedOnRequest { get; set; }

    /// <summary>
    /// Reads the Block config blob's root object and extracts the optional coverage
    /// sub-object if present and of system origin, otherwise returns null.
    /// Tolerates unrecognised sub-keys and missing keys gracefully.
    /// </summary>
    public static BlockCoverageProvenance? Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return null;

        try
        {
            if (JsonNode.Parse(configJson) is not JsonObject root)
                return null;

            // A missing key resolves to null, and a non-object value under the key also reads as
            // absent.
            var coverageKey = BlockConfigurationProjection.ResolveKey(root, ConfigKey);
            if (coverageKey is null || root[coverageKey] is not JsonObject block)
                return null;

            var origin = ReadString(block, "origin");
            // The comparison is ordinal and case-sensitive, so "System" is rejected even though
            // key lookup is case-tolerant.
            if (!string.Equals(origin, SystemOrigin, StringComparison.Ordinal))
                return null;

            return new BlockCoverageProvenance
            {
                Origin = SystemOrigin,
                AddedBy = ReadString(block, "addedBy") ?? string.Empty,
                AddedAtUtc = ReadDate(block, "addedAtUtc") ?? default,
                Confirmed = ReadBool(block, "confirmed"),
                AddedOnRequest = ReadBool(block, "addedOnRequest"),
            };
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string? ReadString(JsonObject node, string key)
    {
        var resolvedKey = BlockConfigurationProjection.ResolveKey(node, key);
        if (resolvedKey is null || node[resolvedKey] is not JsonValue value ||
            !value.TryGetValue<string>(out var text))
        {
            return null;
        }

        return text;
    }

    private static bool ReadBool(JsonObject node, string key)
    {
        var resolvedKey = BlockConfigurationProjection.ResolveKey(node, key);
        // Only a JSON true yields true; a missing key, a string "true" or any other value reads as
        // false.
        return resolvedKey is not null &&
               node[resolvedKey] is JsonValue value &&
               value.TryGetValue<bool>(out var flag) &&
               flag;
    }

    private static DateTime? ReadDate(JsonObject node, string key)
    {
        var resolvedKey = BlockConfigurationProjection.ResolveKey(node, key);
        if (resolvedKey is null || node[resolvedKey] is not JsonValue value ||
            !value.TryGetValue<DateTime>(out var timestamp))
        {
            return null;
        }

        return timestamp;
    }
}
