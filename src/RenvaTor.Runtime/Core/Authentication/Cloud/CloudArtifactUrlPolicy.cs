/*
 * Accepts an artifact URL only when it is an https address whose host is one storage-account label
 * in front of one of three fixed suffixes. IsAllowed judges the raw text before any URI parsing.
 * Require then also insists that System.Uri parses it as absolute https, and returns the parsed
 * value.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Linq;

// The set of places an artifact read grant may point at.
internal static class CloudArtifactUrlPolicy
{
    private static readonly string[] StorageHostSuffixes =
    {
        ".blob.core.windows.net",
        ".blob.core.usgovcloudapi.net",
        ".blob.core.chinacloudapi.cn",
    };

    private const string Scheme = "https://";

    internal static Uri Require(string candidate)
    {
        if (!IsAllowed(candidate)
            || !Uri.TryCreate(candidate, UriKind.Absolute, out var uri)
            || uri.Scheme != Uri.UriSchemeHttps)
        {
            throw new CloudAuthException("cloud_artifact_url_refused");
        }

        return uri;
    }

    internal static bool IsAllowed(string candidate)
    {
        // Length must be 1 to 8192 characters.
        if (string.IsNullOrEmpty(candidate) || candidate.Length > 8192)
        {
            return false;
        }

        foreach (var character in candidate)
        {
            // Control characters, DEL and backslash anywhere in the text fail the check.
            if (character < ' ' || character == '\u007f' || character == '\\')
            {
                return false;
            }
        }

        if (!candidate.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var rest = candidate[Scheme.Length..];
        var pathStart = rest.IndexOf('/');
        if (pathStart <= 0)
        {
            return false;
        }

        var authority = rest[..pathStart];
        // An '@' would introduce user info ahead of the host.
        if (authority.Contains('@', StringComparison.Ordinal))
        {
            return false;
        }

        var colon = authority.IndexOf(':');
        // Any port is dropped before the host is compared, so "acct.blob.core.windows.net:443" is
        // judged as "acct.blob.core.windows.net".
        var host = (colon >= 0 ? authority[..colon] : authority).ToLowerInvariant();
        foreach (var suffix in StorageHostSuffixes)
        {
            // Strictly longer than the suffix: a bare ".blob.core.windows.net"
            // has no account label and names no bucket.
            if (host.Length > suffix.Length && host.EndsWith(suffix, StringComparison.Ordinal))
            {
                // Returns on the first matching suffix. "myacct.blob.core.windows.net" yields
                // "myacct" and passes, while "a.b.blob.core.windows.net" yields "a.b" and fails on
                // the dot.
                var account = host[..^suffix.Length];
                return account.Length > 0
                    && account.All(character => char.IsAsciiLetterLower(character)
                        || char.IsAsciiDigit(character)
                        || character == '-');
            }
        }

        return false;
    }
}
