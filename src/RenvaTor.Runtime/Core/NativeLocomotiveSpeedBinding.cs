/*
 * Captures, checks and compares a locomotive's link to its decoder catalog entry, sealed by a
 * SHA-256 digest. Capture checks the rolling stock, sorts the catalog state into one of four
 * decoder kinds, and passes each field to Complete, which stamps the digest computed by Digest.
 * Digest hashes a pipe-joined text whose decoder JSON is first rewritten by CanonicalMetadata and
 * WriteCanonical with object members in ordinal order, so formatting alone does not change the
 * hash. Validate recomputes that digest for a stored binding, and Matches compares two bindings
 * through the digest rather than the raw JSON.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Rejects JSON properties that map to no constructor parameter, so a stored binding cannot carry
/// fields that sit outside the digest.
/// </summary>
[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeLocomotiveSpeedBinding(
    [property: JsonRequired] Guid LocomotiveId,
    [property: JsonRequired] double ScaleRatio,
    [property: JsonRequired] string DecoderKind,
    [property: JsonRequired] string MetadataDigest,
    string? DecoderRawJson = null,
    int? Cv3 = null,
    int? Cv4 = null,
    string? UnavailableReason = null)
{
    /// <summary>
    /// The four allowed DecoderKind values; Validate rejects any other string, and only Present may
    /// carry raw JSON and CV values.
    /// </summary>
    internal const string CatalogAbsent = "catalog-absent";
    internal const string Retained = "retained";
    internal const string RowAbsent = "row-absent";
    internal const string Present = "present";

    /// <summary>
    /// Upper bound, in UTF-16 characters, on the raw decoder JSON; Capture and Validate both
    /// enforce it.
    /// </summary>
    private const int MaximumRawLength = 524288;

    /// <summary>
    /// The catalog checks run in order: an unavailable catalog yields Retained with its reason, a
    /// missing catalog CatalogAbsent, a catalog without this locomotive RowAbsent, and only a found
    /// row yields Present with its JSON and CV3/CV4. Bad stock throws before the catalog is read.
    /// </summary>
    internal static NativeLocomotiveSpeedBinding Capture(
        RuntimeRollingStock stock,
        RuntimeDecoderCatalog catalog)
    {
        ArgumentNullException.ThrowIfNull(stock);
        ArgumentNullException.ThrowIfNull(catalog);
        if (stock.Id == Guid.Empty || !stock.IsLocomotive)
        {
            throw Invalid("native_speed_profile_locomotive_invalid");
        }
        // NaN and infinities are refused first because NaN would pass the 1 to 1,000,000 range
        // pattern.
        if (!double.IsFinite(stock.ScaleRatio) ||
            stock.ScaleRatio is < 1 or > 1_000_000)
        {
            throw Invalid("native_speed_profile_scale_invalid");
        }
        if (catalog.IsUnavailable)
        {
            return Complete(stock.Id, stock.ScaleRatio, Retained, null, null, null,
                catalog.UnavailableReason);
        }
        if (!catalog.IsPresent)
        {
            return Complete(stock.Id, stock.ScaleRatio, CatalogAbsent, null, null, null, null);
        }
        if (!catalog.TryGet(stock.Id, out var decoder))
        {
            return Complete(stock.Id, stock.ScaleRatio, RowAbsent, null, null, null, null);
        }
        string raw;
        try
        {
            // GetRawText throws InvalidOperationException for an element whose backing document is
            // unusable; that is reported as a bad binding.
            raw = decoder.Data.GetRawText();
        }
        catch (InvalidOperationException)
        {
            throw Invalid("native_speed_profile_binding_invalid");
        }
        if (raw.Length is 0 or > MaximumRawLength)
        {
            throw Invalid("native_speed_profile_binding_invalid");
        }
        return Complete(
            stock.Id,
            stock.ScaleRatio,
            Present,
            raw,
            Momentum(decoder, "3"),
            Momentum(decoder, "4"),
            null);
    }

    /// <summary>
    /// DecoderRawJson is not compared because MetadataDigest covers its canonical form: JSON
    /// differing only in member order or whitespace compares equal, while any change in content
    /// changes the digest.
    /// </summary>
    internal bool Matches(NativeLocomotiveSpeedBinding current)
    {
        ArgumentNullException.ThrowIfNull(current);
        return LocomotiveId == current.LocomotiveId &&
               ScaleRatio.Equals(current.ScaleRatio) &&
               DecoderKind == current.DecoderKind &&
               MetadataDigest == current.MetadataDigest &&
               Cv3 == current.Cv3 &&
               Cv4 == current.Cv4 &&
               UnavailableReason == current.UnavailableReason;
    }

    /// <summary>
    /// The digest must be 64 lowercase hex characters, as Convert.ToHexStringLower produces, and
    /// CVs must be 0 to 255 when set. Present needs non-empty JSON within the limit and no reason;
    /// other kinds need no JSON or CVs, Retained a non-empty reason and the rest a null or empty
    /// one. Last, the digest is recomputed so any edited field is caught.
    /// </summary>
    internal void Validate(Guid expectedLocomotive)
    {
        if (LocomotiveId == Guid.Empty || LocomotiveId != expectedLocomotive)
        {
            throw Invalid("native_speed_profile_locomotive_invalid");
        }
        if (!double.IsFinite(ScaleRatio) || ScaleRatio is < 1 or > 1_000_000)
        {
            throw Invalid("native_speed_profile_scale_invalid");
        }
        if (DecoderKind is not CatalogAbsent and not Retained and not RowAbsent and not Present ||
            MetadataDigest.Length != 64 ||
            MetadataDigest.Any(static character =>
                !((character is >= '0' and <= '9') ||
                  (character is >= 'a' and <= 'f'))) ||
            Cv3 is < 0 or > 255 ||
            Cv4 is < 0 or > 255)
        {
            throw Invalid("native_speed_profile_binding_invalid");
        }
        if (DecoderKind == Present)
        {
            if (string.IsNullOrEmpty(DecoderRawJson) ||
                DecoderRawJson.Length > MaximumRawLength ||
                UnavailableReason is not null)
            {
                throw Invalid("native_speed_profile_binding_invalid");
            }
        }
        else if (DecoderRawJson is not null || Cv3 is not null || Cv4 is not null ||
                 (DecoderKind == Retained) != !string.IsNullOrEmpty(UnavailableReason))
        {
            throw Invalid("native_speed_profile_binding_invalid");
        }
        if (MetadataDigest !=
            Digest(LocomotiveId, ScaleRatio, DecoderKind, DecoderRawJson, Cv3, Cv4, UnavailableReason))
        {
            throw Invalid("native_speed_profile_binding_invalid");
        }
    }

    /// <summary>
    /// Capture builds bindings only through here, so each captured binding carries a digest of
    /// exactly the values it stores.
    /// </summary>
    private static NativeLocomotiveSpeedBinding Complete(
        Guid locomotiveId,
        double scaleRatio,
        string kind,
        string? raw,
        int? cv3,
        int? cv4,
        string? unavailable)
    {
        return new NativeLocomotiveSpeedBinding(
            locomotiveId,
            scaleRatio,
            kind,
            Digest(locomotiveId, scaleRatio, kind, raw, cv3, cv4, unavailable),
            raw,
            cv3,
            cv4,
            unavailable);
    }

    private static string Digest(
        Guid locomotiveId,
        double scaleRatio,
        string kind,
        string? raw,
        int? cv3,
        int? cv4,
        string? unavailable)
    {
        // A "v2|" prefix, then the fields joined by '|'; a null CV or reason adds an empty
        // segment. Guid "N" gives 32 hex digits without hyphens and G17 a round-trippable double,
        // e.g. 87.0 becomes "87". Canonical JSON comes last.
        var text =
            "v2|" + locomotiveId.ToString("N") + "|" +
            scaleRatio.ToString("G17", CultureInfo.InvariantCulture) + "|" +
            kind + "|" +
            cv3?.ToString(CultureInfo.InvariantCulture) + "|" +
            cv4?.ToString(CultureInfo.InvariantCulture) + "|" +
            unavailable + "|" + CanonicalMetadata(raw);
        return Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(text)));
    }

    /// <summary>
    /// Null yields an empty string so non-Present kinds hash without JSON; unparsable JSON becomes
    /// InvalidDataException.
    /// </summary>
    private static string CanonicalMetadata(string? raw)
    {
        if (raw is null)
        {
            return "";
        }
        try
        {
            using var document = JsonDocument.Parse(raw);
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions { Indented = false });
            WriteCanonical(writer, document.RootElement);
            writer.Flush();
            return Encoding.UTF8.GetString(stream.ToArray());
        }
        catch (JsonException)
        {
            throw Invalid("native_speed_profile_binding_invalid");
        }
    }

    /// <summary>
    /// Sorts object members by ordinal name at every level and keeps array order, e.g.
    /// {"b":1,"a":[2,1]} becomes {"a":[2,1],"b":1}; an undefined kind throws.
    /// </summary>
    private static void WriteCanonical(Utf8JsonWriter writer, JsonElement value)
    {
        switch (value.ValueKind)
        {
            case JsonValueKind.Object:
                writer.WriteStartObject();
                foreach (var member in value.EnumerateObject().OrderBy(row => row.Name, StringComparer.Ordinal))
                {
                    writer.WritePropertyName(member.Name);
                    WriteCanonical(writer, member.Value);
                }
                writer.WriteEndObject();
                break;
            case JsonValueKind.Array:
                writer.WriteStartArray();
                foreach (var item in value.EnumerateArray())
                {
                    WriteCanonical(writer, item);
                }
                writer.WriteEndArray();
                break;
            case JsonValueKind.String:
                writer.WriteStringValue(value.GetString());
                break;
            case JsonValueKind.Number:
                // Numbers are re-emitted, not copied: as Int64 if they fit, else decimal, else
                // double, so the writer chooses their text.
                if (value.TryGetInt64(out var integer))
                {
                    writer.WriteNumberValue(integer);
                }
                else if (value.TryGetDecimal(out var decimalValue))
                {
                    writer.WriteNumberValue(decimalValue);
                }
                else
                {
                    writer.WriteNumberValue(value.GetDouble());
                }
                break;
            case JsonValueKind.True:
                writer.WriteBooleanValue(true);
                break;
            case JsonValueKind.False:
                writer.WriteBooleanValue(false);
                break;
            case JsonValueKind.Null:
                writer.WriteNullValue();
                break;
            default:
                throw Invalid("native_speed_profile_binding_invalid");
        }
    }

    /// <summary>
    /// Reads CV 3 or CV 4 by string key; a missing key or a value outside 0 to 255 gives null
    /// instead of an error.
    /// </summary>
    private static int? Momentum(RuntimeDecoderConfiguration decoder, string key)
    {
        return decoder.CvValues.TryGetValue(key, out var value) && value is >= 0 and <= 255
            ? value
            : null;
    }

    private static InvalidDataException Invalid(string reason)
    {
        return new InvalidDataException(reason);
    }
}
