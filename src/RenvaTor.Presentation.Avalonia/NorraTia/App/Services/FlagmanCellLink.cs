using System;

namespace NorraTia.App.Services;

/// <summary>
/// Reads platform-lamp state out of a track-editor cell's authored
/// configuration.
///
/// <para>The metadata carries the flagman as its OWN GUID, and that id is
/// what the lamp's live state is keyed by.</para>
/// </summary>
public static class FlagmanCellLink
{
    // The metadata key the flagman's id is authored under.
    private const string ConfigKey = "flagmanId";

    /// <summary>
    /// The flagman's own id, or <c>null</c> for empty or malformed metadata,
    /// or metadata that carries no such id.
    /// </summary>
    public static Guid? Read(string? configJson)
    {
        // Blank or whitespace-only metadata counts as no id, and the parser is never called.
        if (string.IsNullOrWhiteSpace(configJson))
        {
            return null;
        }

        try
        {
            using var document = System.Text.Json.JsonDocument.Parse(configJson);
            // Valid JSON that is not an object, such as an array or a bare string, also gives
            // null.
            if (document.RootElement.ValueKind != System.Text.Json.JsonValueKind.Object)
            {
                return null;
            }

            // The id must be a JSON string that parses as a GUID; a number or a malformed GUID
            // gives null.
            return document.RootElement.TryGetProperty(ConfigKey, out var value)
                && value.ValueKind == System.Text.Json.JsonValueKind.String
                && Guid.TryParse(value.GetString(), out var id)
                    ? id
                    : null;
        }
        catch (System.Text.Json.JsonException)
        {
            // An authored document is hand-editable, so a sloppy file must not
            // take the board down: that lamp just reads as "no state yet".
            return null;
        }
    }
}
