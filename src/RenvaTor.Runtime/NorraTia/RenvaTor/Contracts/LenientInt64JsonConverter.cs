namespace NorraTia.RenvaTor.Contracts;

using System;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Reads a cursor/generation value that may arrive either as a JSON number or as a
/// quoted numeric string: a number reads straight as a long (or truncated from a double), a string
/// is parsed as a long and then as a double, an unparseable string or a null token reads as 0.
/// Any other token type throws a <see cref="JsonException"/>.</summary>
public sealed class LenientInt64JsonConverter : JsonConverter<long>
{
    public override long Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.Number:
                // Fractional or non-Int64 numbers go through double and are truncated toward zero,
                // so 12.9 reads as 12.
                return reader.TryGetInt64(out var asInt) ? asInt : (long)reader.GetDouble();
            case JsonTokenType.String:
                {
                    var s = reader.GetString();
                    // Both string parses use the invariant culture's number format.
                    if (long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out var asLong))
                    {
                        return asLong;
                    }

                    if (double.TryParse(s, NumberStyles.Float | NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var asDouble))
                    {
                        return (long)asDouble;
                    }

                    // An empty or unparseable string reads as 0, the same as null, so callers
                    // cannot tell these apart from a real cursor of 0.
                    return 0L;
                }
            case JsonTokenType.Null:
                return 0L;
            default:
                throw new JsonException($"Expected a number for a wire cursor/generation, found {reader.TokenType}.");
        }
    }

    public override void Write(Utf8JsonWriter writer, long value, JsonSerializerOptions options)
    {
        // Always written in the canonical numeric form, whatever form was read.
        writer.WriteNumberValue(value);
    }
}
