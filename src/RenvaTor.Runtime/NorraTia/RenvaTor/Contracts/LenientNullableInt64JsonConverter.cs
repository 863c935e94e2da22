namespace NorraTia.RenvaTor.Contracts;

using System;
using System.Text.Json;
using System.Text.Json.Serialization;

/// <summary>Nullable counterpart of <see cref="LenientInt64JsonConverter"/>: a null token reads as
/// null, every other token goes through the same lenient number-or-quoted-string parsing.</summary>
public sealed class LenientNullableInt64JsonConverter : JsonConverter<long?>
{
    public override long? Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
    {
        // Null is handled here first because the inner converter maps null to 0, which would lose
        // the null.
        return reader.TokenType == JsonTokenType.Null ? null : Inner.Read(ref reader, typeof(long), options);
    }

    public override void Write(Utf8JsonWriter writer, long? value, JsonSerializerOptions options)
    {
        if (!value.HasValue)
        {
            writer.WriteNullValue();
        }
        else
        {
            writer.WriteNumberValue(value.Value);
        }
    }

    /// <summary>
    /// The converter keeps no state, so one shared instance serves every read.
    /// </summary>
    private static readonly LenientInt64JsonConverter Inner = new();
}
