using System.Globalization;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Strict readers for the NPC crew projection rows. Every field must have exactly the expected JSON
/// kind and bounds; anything else is refused with an InvalidDataException, never guessed at.
/// </summary>
internal static class NpcCrewJson
{
    private const string FieldInvalid = "npc_crew_field_invalid";

    internal static InvalidDataException Invalid(string reason) => new(reason);

    /// <summary>A copy of the element that owns its own memory, independent of its document.</summary>
    internal static JsonElement Detach(JsonElement value) => value.Clone();

    /// <summary>Parses nested JSON text of at most <paramref name="maximumBytes"/> UTF-8 bytes.</summary>
    internal static JsonElement Parse(string text, int maximumBytes, string reason)
    {
        if (text is null || Encoding.UTF8.GetByteCount(text) > maximumBytes) throw Invalid(reason);
        try
        {
            using var document = JsonDocument.Parse(text);
            return document.RootElement.Clone();
        }
        catch (JsonException) { throw Invalid(reason); }
    }

    /// <summary>The object must carry exactly these fields, each once.</summary>
    internal static void Exact(JsonElement row, IReadOnlyCollection<string> fields)
    {
        if (row.ValueKind != JsonValueKind.Object) throw Invalid(FieldInvalid);
        var seen = new HashSet<string>(StringComparer.Ordinal);
        foreach (var property in row.EnumerateObject())
            if (!fields.Contains(property.Name) || !seen.Add(property.Name)) throw Invalid(FieldInvalid);
        if (seen.Count != fields.Count) throw Invalid(FieldInvalid);
    }

    internal static JsonElement Field(JsonElement row, string name) =>
        row.ValueKind == JsonValueKind.Object && row.TryGetProperty(name, out var value) ? value : throw Invalid(FieldInvalid);

    /// <summary>The field, which must be a JSON array.</summary>
    internal static JsonElement Rows(JsonElement row, string name)
    {
        var value = Field(row, name);
        return value.ValueKind == JsonValueKind.Array ? value : throw Invalid(FieldInvalid);
    }

    /// <summary>The field must be JSON null.</summary>
    internal static void Null(JsonElement row, string name)
    {
        if (Field(row, name).ValueKind != JsonValueKind.Null) throw Invalid(FieldInvalid);
    }

    internal static bool Flag(JsonElement row, string name) => Field(row, name).ValueKind switch
    {
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        _ => throw Invalid(FieldInvalid),
    };

    /// <summary>A whole number from <paramref name="minimum"/> to <paramref name="maximum"/>.</summary>
    internal static long Integer(JsonElement value, long minimum, long maximum) =>
        value.ValueKind == JsonValueKind.Number && value.TryGetInt64(out var number) && number >= minimum && number <= maximum
            ? number : throw Invalid(FieldInvalid);

    internal static int Int32(JsonElement row, string name) => (int)Integer(Field(row, name), int.MinValue, int.MaxValue);

    /// <summary>
    /// Text of at most <paramref name="maximum"/> characters; when <paramref name="required"/> it
    /// must not be blank.
    /// </summary>
    internal static string Text(JsonElement row, string name, int maximum, bool required)
    {
        var value = Field(row, name);
        if (value.ValueKind != JsonValueKind.String) throw Invalid(FieldInvalid);
        var text = value.GetString()!;
        if (text.Length > maximum || required && string.IsNullOrWhiteSpace(text)) throw Invalid(FieldInvalid);
        return text;
    }

    /// <summary>Null, or text of at most <paramref name="maximum"/> characters.</summary>
    internal static string? OptionalText(JsonElement row, string name, int maximum) =>
        Field(row, name).ValueKind == JsonValueKind.Null ? null : Text(row, name, maximum, false);

    /// <summary>A non-empty identity.</summary>
    internal static Guid Id(JsonElement row, string name) =>
        OptionalId(row, name) ?? throw Invalid(FieldInvalid);

    /// <summary>Null, or a non-empty identity.</summary>
    internal static Guid? OptionalId(JsonElement row, string name)
    {
        var value = Field(row, name);
        if (value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.String && Guid.TryParse(value.GetString(), out var id) && id != Guid.Empty
            ? id : throw Invalid(FieldInvalid);
    }

    /// <summary>A UTC timestamp (zero offset).</summary>
    internal static DateTimeOffset Utc(JsonElement row, string name) =>
        OptionalUtc(row, name) ?? throw Invalid(FieldInvalid);

    /// <summary>Null, or a UTC timestamp (zero offset).</summary>
    internal static DateTimeOffset? OptionalUtc(JsonElement row, string name)
    {
        var value = Field(row, name);
        if (value.ValueKind == JsonValueKind.Null) return null;
        return value.ValueKind == JsonValueKind.String
            && DateTimeOffset.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at)
            && at.Offset == TimeSpan.Zero
            ? at : throw Invalid(FieldInvalid);
    }

    /// <summary>A time of day as hh:mm:ss, from 00:00:00 to 23:59:59.</summary>
    internal static TimeSpan Shift(JsonElement row, string name)
    {
        var value = Field(row, name);
        return value.ValueKind == JsonValueKind.String
            && TimeSpan.TryParseExact(value.GetString(), @"hh\:mm\:ss", CultureInfo.InvariantCulture, out var time)
            ? time : throw Invalid(FieldInvalid);
    }

    /// <summary>Whether <paramref name="value"/> lies more than five minutes after <paramref name="reference"/>.</summary>
    internal static bool MoreThanFiveMinutesAfter(DateTimeOffset value, DateTimeOffset reference) =>
        value - reference > TimeSpan.FromMinutes(5);
}
