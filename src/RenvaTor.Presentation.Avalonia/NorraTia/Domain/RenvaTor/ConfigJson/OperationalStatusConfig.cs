using System.Text.Json;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Reads the optional <see cref="OperationalStatus"/> marker a control host may carry on
/// its runtime config blob's root object, so an editor can pre-select the right status
/// when re-opened from persisted state.
///
/// Read-only and tolerant by design: a malformed or absent blob, a non-object root, a
/// missing key, or an unrecognized enum value all return null.
///
/// The marker is stored as the enum member's name and parsed case-insensitively.
/// </summary>
public static class OperationalStatusConfig
{
    /// <summary>
    /// Root-object property holding the status marker.
    /// </summary>
    public const string ConfigKey = "operationalStatus";

    public static OperationalStatus? Read(string? configJson)
    {
        if (string.IsNullOrWhiteSpace(configJson))
            return null;

        try
        {
            using var doc = JsonDocument.Parse(configJson);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            // Only a string value counts; a numeric enum value returns null and is not mapped.
            if (!doc.RootElement.TryGetProperty(ConfigKey, out var prop)
                || prop.ValueKind != JsonValueKind.String)
                return null;

            // With ignoreCase, "inService" and "INSERVICE" both match. Enum.TryParse also accepts
            // numeric strings, such as "1".
            return Enum.TryParse<OperationalStatus>(prop.GetString(), ignoreCase: true, out var status)
                ? status
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}
