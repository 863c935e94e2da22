/*
 * Turns resolved mDNS TXT attributes into a SidecarEndpoint. ToEndpoint reads each attribute
 * through GetOrNull, which scans the dictionary for the first case-insensitive key match. It then
 * parses version with ParseMajor and the bounds with ParseInteger.
 */
using System.Collections.Generic;

namespace NorraTia.App.Services.Pairing;

/// <summary>
/// Pure, unit-testable extraction of the sidecar's attribute vocabulary
/// (protocol/pair/version/min_version/max_version/cert_sha256) from
/// resolved mDNS TXT hints. Keys are matched case-insensitively and blank
/// values count as missing.
/// </summary>
public static class MdnsTxtHints
{
    public static bool IsConforming(IReadOnlyDictionary<string, string> txt)
    {
        // A record counts as conforming whenever version is non-blank, even if that text does not
        // parse as a number.
        return !string.IsNullOrWhiteSpace(GetOrNull(txt, "version"));
    }

    public static SidecarEndpoint ToEndpoint(string instanceName, string host, int port,
        IReadOnlyDictionary<string, string> txt)
    {
        string protocol = GetOrNull(txt, "protocol") ?? "http";
        string? certHex = GetOrNull(txt, "cert_sha256");
        // A missing or unparsable version ends up as ProtocolVersion 0 in the endpoint.
        int? version = ParseMajor(GetOrNull(txt, "version"));
        int? minVersion = ParseInteger(GetOrNull(txt, "min_version"));
        int? maxVersion = ParseInteger(GetOrNull(txt, "max_version"));
        string? pair = GetOrNull(txt, "pair");
        // Only a pair value of exactly "0" after trimming gives false; an absent key or any other
        // value, such as "no", gives true.
        bool pairable = pair == null || !string.Equals(pair.Trim(), "0", System.StringComparison.Ordinal);

        return new SidecarEndpoint(
            InstanceName: instanceName ?? string.Empty,
            Host: host ?? string.Empty,
            Port: port,
            PairingRequired: pairable,
            Protocol: protocol,
            CertSha256: certHex,
            ProtocolVersion: version ?? 0,
            MinimumProtocolVersion: minVersion,
            MaximumProtocolVersion: maxVersion);
    }

    private static int? ParseMajor(string? value)
    {
        if (string.IsNullOrWhiteSpace(value)) return null;
        // Only the text before the first dot is parsed, so "2.1.0" gives 2, while ".5" gives null
        // because the empty prefix fails to parse.
        var majorText = value!.IndexOf('.') is var dot && dot >= 0
            ? value.Substring(0, dot)
            : value;
        return int.TryParse(majorText.Trim(), out var major) ? major : null;
    }

    /// <summary>
    /// The bounds must be whole integers: "3.1" yields null rather than 3.
    /// </summary>
    private static int? ParseInteger(string? value)
        => int.TryParse(value?.Trim(), out var number) ? number : null;

    private static string? GetOrNull(IReadOnlyDictionary<string, string>? map, string key)
    {
        if (map == null) return null;
        foreach (var pair in map)
        {
            // When keys differ only by case, the first one met in enumeration order wins.
            if (string.Equals(pair.Key, key, System.StringComparison.OrdinalIgnoreCase))
            {
                return string.IsNullOrWhiteSpace(pair.Value) ? null : pair.Value;
            }
        }
        return null;
    }
}
