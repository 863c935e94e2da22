using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Realtime;

/// <summary>
/// The small JSON writer the mirror builds its payloads with: strings are escaped the way
/// System.Text.Json escapes them, and objects are assembled from already-encoded values.
/// </summary>
internal static class OpsMirrorJson
{
    /// <summary>Appends <paramref name="value"/> as a quoted, escaped JSON string.</summary>
    internal static void AppendString(StringBuilder builder, string? value)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Append('"').Append(JavaScriptEncoder.Default.Encode(value ?? string.Empty)).Append('"');
    }

    internal static string String(string? value)
    {
        var builder = new StringBuilder();
        AppendString(builder, value);
        return builder.ToString();
    }

    /// <summary>An object of the pairs in their given order; each value is already JSON text.</summary>
    internal static string Object(IEnumerable<KeyValuePair<string, string>> pairs)
    {
        var builder = new StringBuilder();
        builder.Append('{');
        var first = true;
        foreach (var pair in pairs)
        {
            if (!first)
            {
                builder.Append(',');
            }
            first = false;
            AppendString(builder, pair.Key);
            builder.Append(':').Append(pair.Value);
        }
        builder.Append('}');
        return builder.ToString();
    }

    /// <summary>The pairs ordered by key (ordinal), so equal payloads encode to equal text.</summary>
    internal static IEnumerable<KeyValuePair<string, string>> Sorted(IEnumerable<KeyValuePair<string, string>> pairs)
        => pairs.OrderBy(pair => pair.Key, StringComparer.Ordinal);

    /// <summary>A scalar element as compact JSON text; an undefined element is <c>null</c>.</summary>
    internal static string Value(JsonElement value)
        => value.ValueKind == JsonValueKind.Undefined ? "null" : value.GetRawText();
}
