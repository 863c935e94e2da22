/*
 * Parses an optional "measuredLength" object from a JSON element into this record, returning null
 * when the element or that object is missing or the length is unusable. Only the length can reject
 * the row. A missing or malformed timestamp or text field just becomes null, and the text fields
 * are cleaned before they are kept.
 */
using System.Text.Json;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>Specification-typed persisted silent-gauge measurement.</summary>
internal sealed record RuntimeBlockMeasuredLength(
    double LengthMm,
    DateTimeOffset? MeasuredAtUtc,
    string? MeasuredByName,
    string? Device,
    string? Source)
{
    internal const int MaximumLengthMm = 1_000_000;
    internal static RuntimeBlockMeasuredLength? Read(JsonElement source)
    {
        if (source.ValueKind != JsonValueKind.Object) return null;
        var row = RuntimeDefinitionJson.Field(source, "measuredLength");
        if (row.ValueKind != JsonValueKind.Object) return null;
        var length = RuntimeDefinitionJson.Field(row, "lengthMm");
        // The length must be a finite number greater than 0 and at most 1,000,000. For example, 0
        // and -3 are rejected, 1000000 is accepted and 1000000.5 is rejected.
        if (length.ValueKind != JsonValueKind.Number
            || !length.TryGetDouble(out var mm)
            || !double.IsFinite(mm)
            || mm <= 0d
            || mm > MaximumLengthMm)
            return null;
        var measuredAt = RuntimeDefinitionJson.Field(row, "measuredAtUtc");
        // An unparseable timestamp does not reject the measurement. It is stored as null, and a
        // valid one is converted to UTC.
        DateTimeOffset? timestamp = measuredAt.ValueKind == JsonValueKind.String
            && measuredAt.TryGetDateTimeOffset(out var parsed)
            ? parsed.ToUniversalTime()
            : null;
        return new RuntimeBlockMeasuredLength(
            mm,
            timestamp,
            Text(row, "measuredByName"),
            Text(row, "device"),
            Text(row, "source"));
    }

    private static string? Text(JsonElement row, string name)
    {
        var value = RuntimeDefinitionJson.Field(row, name);
        if (value.ValueKind != JsonValueKind.String || value.GetString() is not { } text) return null;
        // Control characters are removed before the 240-character cap, and trimming happens after
        // it. For example, "  abc\n " becomes "  abc " and then "abc", so a result can be shorter
        // than 240.
        text = new string([.. text.Where(character => !char.IsControl(character)).Take(240)]);
        return string.IsNullOrWhiteSpace(text) ? null : text.Trim();
    }
}
