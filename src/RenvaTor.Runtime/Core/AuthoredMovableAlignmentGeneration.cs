/*
 * Turns a turntable definition's JSON fields, plus a kind and a confirmation number, into a short
 * marker. Build writes each relevant value into one pipe-separated text with section tags, then
 * hashes it with SHA-256. The helpers keep that text stable: they format numbers with the
 * invariant culture, fill defaults for blank fields, and round angles to three decimals. Each list
 * is sorted before it is written, so reordering entries that have distinct sort keys leaves the
 * marker unchanged.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Computes the durable content markers for projected turntable index-alignment records. The durable
/// alignment state keeps only these short lowercase local hashes of a canonical text form of the definition.
/// </summary>
internal static class AuthoredMovableAlignmentGeneration
{
    internal static string Build(
        JsonElement data,
        JsonElement[] positions,
        JsonElement[] exits,
        JsonElement feedback,
        JsonElement[] contacts,
        int kind,
        int confirmation)
    {
        StringBuilder basis = new("tt1|");
        basis.Append(Integer(kind)).Append('|');
        // Blank, whitespace-only and absent text all become the default, and other text is trimmed
        // and lowercased, so "  Generic " and "generic" give the same marker.
        basis.Append(Normalize(RuntimeDefinitionJson.Text(data, "controllerType", "", true), "generic")).Append('|');
        basis.Append(Normalize(RuntimeDefinitionJson.Text(data, "maerklin7686Mode", "", true), "simplified")).Append('|');
        basis.Append(Integer(RuntimeDefinitionJson.Number(data, "dccAddress", 0))).Append('|');
        basis.Append(Integer(RuntimeDefinitionJson.Number(data, "dccAddressCount", 1))).Append('|');
        basis.Append(Angle(RuntimeDefinitionJson.Coordinate(data, "track0OffsetDeg"))).Append("|P");

        // OrderBy is stable, so positions that share an index keep their input order, and the
        // marker then depends on that order.
        foreach (JsonElement position in positions.OrderBy(position => RuntimeDefinitionJson.Number(position, "index", 0)))
        {
            basis.Append(Integer(RuntimeDefinitionJson.Number(position, "index", 0))).Append(',');
            basis.Append(Angle(RuntimeDefinitionJson.Coordinate(position, "angleDeg"))).Append(',');
            // An absent or null address is written as -1, so it differs from an explicit 0.
            basis.Append(Integer(NullableNumber(position, "dccAddress") ?? -1)).Append(',');
            basis.Append(RuntimeDefinitionJson.Flag(position, "isVirtual", false) ? '1' : '0').Append(',');
            basis.Append(Integer(NullableNumber(position, "physicalPositionNumber") ?? -1)).Append(';');
        }

        basis.Append("|T");
        foreach (JsonElement exit in exits.OrderBy(exit => RuntimeDefinitionJson.Number(exit, "position", 0)))
        {
            basis.Append(Integer(RuntimeDefinitionJson.Number(exit, "position", 0))).Append(',');
            // A missing headPositionIndex falls back to the exit's own position. A missing
            // oppositePositionIndex falls back to oppositePosition, and then to 0.
            basis.Append(Integer(NullableNumber(exit, "headPositionIndex") ?? RuntimeDefinitionJson.Number(exit, "position", 0))).Append(',');
            basis.Append(Integer(NullableNumber(exit, "oppositePositionIndex") ?? RuntimeDefinitionJson.Number(exit, "oppositePosition", 0))).Append(',');
            basis.Append(RuntimeDefinitionJson.Flag(exit, "enabled", false) ? '1' : '0').Append(';');
        }

        basis.Append("|F");
        // Any non-object feedback writes only '-' and skips the contacts entirely, even when
        // contacts are given.
        if (feedback.ValueKind == JsonValueKind.Object)
        {
            basis.Append(Integer(RuntimeDefinitionJson.Number(feedback, "feedbackAddress", 0))).Append(',');
            basis.Append(Integer(RuntimeDefinitionJson.Number(feedback, "feedbackAddressCount", 0))).Append(',');
            basis.Append(Integer(RuntimeDefinitionJson.Number(feedback, "feedbackId", 0))).Append(',');
            // Contacts are sorted by role with ordinal comparison, and role text is not
            // normalized, so its letter case changes both the order and the marker.
            foreach (JsonElement contact in contacts
                .OrderBy(contact => RuntimeDefinitionJson.Text(contact, "role", "Reached", false), StringComparer.Ordinal)
                .ThenBy(contact => RuntimeDefinitionJson.Number(contact, "digitalSystemId", 0))
                .ThenBy(contact => RuntimeDefinitionJson.Number(contact, "address", 0)))
            {
                basis.Append(RuntimeDefinitionJson.Text(contact, "role", "Reached", false)).Append(':');
                basis.Append(Integer(RuntimeDefinitionJson.Number(contact, "digitalSystemId", 0))).Append(':');
                basis.Append(Integer(RuntimeDefinitionJson.Number(contact, "address", 0))).Append(';');
            }
        }
        else
        {
            basis.Append('-');
        }

        basis.Append("|M").Append(Integer(confirmation));
        // The marker keeps 16 hex digits, which is the first 8 bytes of the digest, so the result
        // is always 20 characters including the prefix.
        return "tt1:" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(basis.ToString()))).ToLowerInvariant()[..16];
    }

    private static int? NullableNumber(JsonElement data, string key)
    {
        JsonValueKind kind = RuntimeDefinitionJson.Field(data, key).ValueKind;
        // Undefined and Null both count as absent. Any other kind goes through Number with a
        // default of 0.
        return kind is JsonValueKind.Undefined or JsonValueKind.Null ? null : RuntimeDefinitionJson.Number(data, key, 0);
    }

    private static string Integer(int number) => number.ToString(System.Globalization.CultureInfo.InvariantCulture);

    private static string Normalize(string value, string absent) =>
        string.IsNullOrWhiteSpace(value) ? absent : value.Trim().ToLowerInvariant();

    private static string Angle(double number)
    {
        // Keep the persisted canonical marker insensitive to negative-zero floating-point presentation.
        double rounded = Math.Round(number, 3, MidpointRounding.AwayFromZero);
        // For example, -0.0004 rounds to negative zero. Reassigning it makes "F3" print "0.000"
        // rather than "-0.000", and 12.3456 prints as "12.346".
        if (rounded == 0) rounded = 0;
        return rounded.ToString("F3", System.Globalization.CultureInfo.InvariantCulture);
    }
}
