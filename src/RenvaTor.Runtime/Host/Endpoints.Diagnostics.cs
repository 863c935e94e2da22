/*
 * Looks up the public key and key id for a request origin by matching its absolute URI against a
 * fixed, case-insensitive table; a null or unlisted origin gets a pair of nulls.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenvaTor.Runtime.Host;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Host;

internal static class DriverUsageAirgapRecipients
{
    internal const string WebsitePublicKey = "EZzMh9XN6r0NRqENMlroX5t8/1mnpwMBLio8lNM14yc=";
    internal const string WebsiteKeyId = "telemetry-airgap-x25519-v1";

    // These keys are public route metadata only.
    private static readonly IReadOnlyDictionary<string, (string Key, string KeyId)> Known =
        new Dictionary<string, (string, string)>(StringComparer.OrdinalIgnoreCase)
        {
            // Both entries share one key and key id, so either route yields an identical pair.
            ["https://www.norratia.com/"] = (WebsitePublicKey, WebsiteKeyId),
            ["https://test.norratia.com/"] = (WebsitePublicKey, WebsiteKeyId)
        };

    internal static (string? Key, string? KeyId) For(Uri? origin)
    {
        // Only an exact AbsoluteUri match counts, so an origin with a path or query falls through
        // to (null, null).
        return origin is not null && Known.TryGetValue(origin.AbsoluteUri, out var route)
            ? route
            : (null, null);
    }
}
