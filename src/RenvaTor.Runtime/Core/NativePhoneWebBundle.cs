/*
 * Turns a list of files under one bundle root into a route plan for a static web bundle, decides
 * which pre-compressed variant to serve per request, and checks files against a SHA-256 list.
 * PlanRoutes pairs each file with its `.br`/`.gz` siblings, filters out unsafe or oversized paths,
 * then requires a root `index.html` and index text that passes DeclaresThisHost. Verify later
 * takes that plan and the map built by ReadChecksums, and hashes each identity file and variant
 * through the caller's callback. SelectEncoding is called per request with the variant flags of
 * one Asset. All members are static and share no mutable state.
 */
using System.Collections.Immutable;
using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Native PWA web-server contract. The plan is pure route decisions, checksum
/// verification and the host-mode declaration guard, without storage, network or
/// cryptography dependencies.
/// </summary>
public static class NativePhoneWebBundle
{
    /// <summary>
    /// NotAcceptable is 0, so a default value of this enum means nothing can be served.
    /// SelectEncoding ranks codings by its own preference numbers, not by these values.
    /// </summary>
    public enum ContentEncoding
    {
        NotAcceptable = 0,
        Identity = 1,
        Gzip = 2,
        Brotli = 3,
    }

    public const string FolderName = "phone-web";
    public const string RootEnvironmentVariable = "RENVATOR_PHONE_WEB_ROOT";
    /// <summary>
    /// 64 MiB, which is 67,108,864 bytes. PlanRoutes drops any file above this size and leaves out
    /// any compressed variant above it.
    /// </summary>
    public const long MaximumAssetBytes = 64L * 1024 * 1024;

    /// <summary>The one root file whose `renvaTorHead` declaration selects a host
    /// presentation.</summary>
    public const string IndexFileName = "index.html";

    /// <summary>Closed refusal: the bundle is not staged or has no usable assets.</summary>
    public const string NotStaged = "phone_web_bundle_not_staged";

    /// <summary>Bundle checksum map generated next to the assets.</summary>
    public const string ChecksumFileName = "PHONE-WEB-SHA256SUMS.txt";

    /// <summary>
    /// Verify returns this for the first file that has no recorded entry or whose hash differs.
    /// </summary>
    public const string ChecksumMismatch = "phone_web_bundle_checksum_mismatch";

    /// <summary>One servable file. IdentityPath is the file to stream; Brotli/Gzip point
    /// at pre-compressed variants when present. IsIndex marks the document route target.</summary>
    public sealed record Asset(
        string RoutePath,
        string IdentityPath,
        string ContentType,
        string? BrotliPath,
        string? GzipPath,
        bool IsIndex);

    /// <summary>Either a non-empty asset set, or a closed Refusal token (empty root,
    /// missing index.html, missing host-mode declaration, no servable assets). Route
    /// paths are root-absolute and case-sensitive; empty and dot segments and
    /// alternate-data-stream markers are refused per file.</summary>
    public sealed record Plan(ImmutableArray<Asset> Assets, string? Refusal)
    {
        /// <summary>
        /// A Plan with a null refusal but a default or empty asset array still counts as not
        /// servable.
        /// </summary>
        public bool IsServable => Refusal is null && !Assets.IsDefaultOrEmpty;
    }

    /// <summary>MIME type by extension.</summary>
    public static string? ContentType(string path) =>
        Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".html" => "text/html; charset=utf-8",
            ".js" or ".mjs" => "text/javascript; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".webmanifest" => "application/manifest+json",
            ".wasm" => "application/wasm",
            ".png" => "image/png",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".woff" => "font/woff",
            ".woff2" => "font/woff2",
            ".blat" or ".dll" or ".dat" => "application/octet-stream",
            _ => null,
        };

    /// <summary>
    /// Gives the Content-Encoding token for a compressed coding. Identity and NotAcceptable both
    /// give null.
    /// </summary>
    public static string? EncodingToken(ContentEncoding encoding) =>
        encoding switch
        {
            ContentEncoding.Gzip => "gzip",
            ContentEncoding.Brotli => "br",
            _ => null,
        };

    /// <summary>Accept-Encoding negotiation over the files that exist (brotli and gzip
    /// variants pre-compressed at export time; identity streamed from the identity
    /// file). Codings not listed take the wildcard's quality; identity defaults to
    /// acceptable unless the wildcard has quality zero. When nothing acceptable can be
    /// served, NotAcceptable is returned rather than identity.</summary>
    public static ContentEncoding SelectEncoding(string? acceptEncoding, bool brotliAvailable, bool gzipAvailable)
    {
        // -1 marks a coding the header did not list, which is different from an explicit q=0.
        float brotli = -1f, gzip = -1f, identity = -1f, wildcard = -1f;
        foreach (string element in (acceptEncoding ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries))
        {
            // The first piece is the coding name and the rest are parameters. Empty elements, such
            // as the one between ",,", are skipped.
            string[] pieces = element.Split(';', StringSplitOptions.RemoveEmptyEntries);
            if (pieces.Length == 0)
            {
                continue;
            }
            string name = pieces[0].Trim().ToLowerInvariant();
            if (name.Length == 0)
            {
                continue;
            }
            // A coding with no q parameter gets quality 1.
            float quality = 1f;
            for (int i = 1; i < pieces.Length; i++)
            {
                string parameter = pieces[i].Trim().ToLowerInvariant();
                if (parameter.StartsWith("q=", StringComparison.Ordinal))
                {
                    // If the q value does not parse, the scan stops and the quality stays 1, so
                    // "gzip;q=abc" counts as gzip at 1.
                    if (!float.TryParse(parameter[2..].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out float parsed))
                    {
                        break;
                    }
                    // Out-of-range values are pulled into range: q=2 becomes 1, and q=-1 becomes
                    // 0, which refuses that coding.
                    quality = Math.Clamp(parsed, 0f, 1f);
                    break;
                }
            }
            // If a coding is listed twice, the later entry wins. Codings not named here are
            // ignored.
            switch (name)
            {
                case "br": brotli = quality; break;
                case "gzip": gzip = quality; break;
                case "identity": identity = quality; break;
                case "*": wildcard = quality; break;
            }
        }
        // Unlisted codings inherit the wildcard's quality. For "*;q=0.5", brotli and gzip both
        // become 0.5. With no wildcard they stay -1, and Consider skips them.
        if (brotli < 0f) brotli = wildcard;
        if (gzip < 0f) gzip = wildcard;
        // Unlike the others, identity stays acceptable at 1 unless the wildcard sets it to 0 or
        // "identity;q=0" refuses it.
        if (identity < 0f) identity = wildcard == 0f ? 0f : 1f;
        ContentEncoding selected = ContentEncoding.NotAcceptable;
        float selectedQuality = -1f;
        int selectedPreference = -1;
        // Keeps the highest quality seen. When two qualities are within 0.0001, the higher
        // preference wins: brotli 2, then gzip 1, then identity 0.
        void Consider(ContentEncoding encoding, float quality, int preference)
        {
            if (quality <= 0f)
            {
                return;
            }
            if (quality > selectedQuality || (Math.Abs(quality - selectedQuality) < 0.0001f && preference > selectedPreference))
            {
                selected = encoding;
                selectedQuality = quality;
                selectedPreference = preference;
            }
        }
        // Identity is always considered, but the variants only when their files exist. For "gzip,
        // br" with both files present, all three tie at 1 and brotli wins. For "gzip;q=1,
        // br;q=0.8" gzip wins. For "*;q=0" with no variants, the result is NotAcceptable.
        Consider(ContentEncoding.Identity, identity, 0);
        if (gzipAvailable)
        {
            Consider(ContentEncoding.Gzip, gzip, 1);
        }
        if (brotliAvailable)
        {
            Consider(ContentEncoding.Brotli, brotli, 2);
        }
        return selected;
    }

    /// <summary>Declaration guard: exactly one comment-stripped `renvaTorHead`
    /// occurrence, as `window.renvaTorHead`, sets the mode to "sidecar"
    /// (case-insensitive). Duplicates and other presentations do not declare this host.</summary>
    public static bool DeclaresThisHost(string? indexHtml)
    {
        // Null or empty index text never declares the host.
        if (string.IsNullOrEmpty(indexHtml))
        {
            return false;
        }
        // HTML comments are removed first, so a commented-out declaration is not counted.
        string text = StripComments(indexHtml);
        int heads = 0, headIndex = -1;
        // Counts every ordinal, case-sensitive occurrence of the name anywhere in the text,
        // including inside strings or unrelated scripts. A second occurrence rejects at once.
        for (int scan = 0; ;)
        {
            int found = text.IndexOf("renvaTorHead", scan, StringComparison.Ordinal);
            if (found < 0)
            {
                break;
            }
            if (++heads > 1)
            {
                return false;
            }
            headIndex = found;
            scan = found + "renvaTorHead".Length;
        }
        // Also covers a text that never contains the name.
        if (heads != 1 || headIndex < 0)
        {
            return false;
        }
        // Walks back over whitespace, so "window . renvaTorHead" is accepted. Only an
        // identifier exactly equal to "window" before the dot passes; "mywindow." or "x.window."
        // style prefixes fail.
        int before = headIndex - 1;
        while (before >= 0 && char.IsWhiteSpace(text[before]))
        {
            before--;
        }
        if (before < 0 || text[before] != '.')
        {
            return false;
        }
        // Steps over the dot to the identifier in front of it.
        before--;
        while (before >= 0 && char.IsWhiteSpace(text[before]))
        {
            before--;
        }
        // windowEnd sits one past the last character of the identifier run before the dot. If that
        // run reaches the start of the text, before ends at -1 and the slice starts at index 0.
        int windowEnd = before + 1;
        while (before >= 0 && IsIdentifier(text[before]))
        {
            before--;
        }
        if (text[(before + 1)..windowEnd] != "window")
        {
            return false;
        }
        // cursor now points just past the name.
        int cursor = headIndex + "renvaTorHead".Length;
        // Rejects longer identifiers that begin with the name, such as renvaTorHeadX.
        if (cursor < text.Length && IsIdentifier(text[cursor]))
        {
            return false;
        }
        SkipWhitespace(text, ref cursor);
        // The name followed only by whitespace declares nothing.
        if (cursor >= text.Length)
        {
            return false;
        }
        // Property form: window.renvaTorHead.mode = "sidecar", followed only by whitespace and
        // then ';', "</script" or end of text.
        if (text[cursor] == '.')
        {
            cursor++;
            SkipWhitespace(text, ref cursor);
            // Only the exact, case-sensitive property name "mode" is accepted.
            if (!TryReadIdentifier(text, ref cursor, out string assignedProperty) || assignedProperty != "mode")
            {
                return false;
            }
            SkipWhitespace(text, ref cursor);
            // The assignment must be a single '='. After "==", TryReadQuoted sees '=' instead of a
            // quote and fails.
            if (cursor >= text.Length || text[cursor++] != '=')
            {
                return false;
            }
            SkipWhitespace(text, ref cursor);
            // The value must be a quoted string with no backslashes. Only whitespace may separate
            // it from ';', "</script" or the end of the text.
            return TryReadQuoted(text, ref cursor, out string assignedMode)
                && assignedMode.Trim().Equals("sidecar", StringComparison.OrdinalIgnoreCase)
                && IsDeclarationEnd(text, cursor);
        }
        // Object form: window.renvaTorHead = { ... } with exactly one mode key, quoted or bare,
        // whose value is a quoted string equal to "sidecar" (trimmed, case-insensitive).
        if (text[cursor++] != '=')
        {
            return false;
        }
        // The object form needs '=' then '{', with whitespace allowed between them.
        SkipWhitespace(text, ref cursor);
        if (cursor >= text.Length || text[cursor++] != '{')
        {
            return false;
        }
        // modeCount rejects a repeated mode key. declaredMode records whether the one mode value
        // was "sidecar".
        int modeCount = 0;
        bool declaredMode = false;
        // Each pass reads one key, a ':' and a value, then an optional comma. A '}' ends the
        // object and is consumed.
        while (cursor < text.Length)
        {
            SkipWhitespace(text, ref cursor);
            if (cursor < text.Length && text[cursor] == '}')
            {
                cursor++;
                break;
            }
            string key;
            // A quoted key is read with TryReadQuoted, so 'mode' and "mode" match the same as a
            // bare mode.
            if (cursor < text.Length && (text[cursor] == '\'' || text[cursor] == '"'))
            {
                if (!TryReadQuoted(text, ref cursor, out key))
                {
                    return false;
                }
            }
            else if (!TryReadIdentifier(text, ref cursor, out key))
            {
                return false;
            }
            SkipWhitespace(text, ref cursor);
            if (cursor >= text.Length || text[cursor++] != ':')
            {
                return false;
            }
            SkipWhitespace(text, ref cursor);
            if (key == "mode")
            {
                // The mode value must be quoted, so a bare sidecar fails. A second mode key fails
                // on the count.
                if (!TryReadQuoted(text, ref cursor, out string value) || ++modeCount > 1)
                {
                    return false;
                }
                declaredMode = value.Trim().Equals("sidecar", StringComparison.OrdinalIgnoreCase);
            }
            else if (!SkipValue(text, ref cursor))
            {
                return false;
            }
            SkipWhitespace(text, ref cursor);
            // The comma is optional, so a trailing comma before '}' is accepted.
            if (cursor < text.Length && text[cursor] == ',')
            {
                cursor++;
            }
        }
        // Exactly one mode key, set to sidecar, with a proper declaration end after the object.
        return modeCount == 1 && declaredMode && IsDeclarationEnd(text, cursor);
    }

    /// <summary>Verifies every asset file against its bundle checksum entry.
    /// `recorded` is keyed by `/`-separated bundle-root-relative path; hashOf returns a
    /// file's hash or null. Returns null when the bundle matches or no checksums are
    /// recorded, otherwise the closed ChecksumMismatch refusal.</summary>
    public static string? Verify(Plan plan, string bundleRoot, IReadOnlyDictionary<string, string>? recorded, Func<string, string?> hashOf)
    {
        ArgumentNullException.ThrowIfNull(plan);
        ArgumentNullException.ThrowIfNull(hashOf);
        // With no checksum map, no file is checked and the bundle counts as matching.
        if (recorded is null)
        {
            return null;
        }
        // Normalises the root to forward slashes with exactly one trailing slash, e.g.
        // "C:\b\phone-web\" becomes "C:/b/phone-web/".
        string rootForward = (bundleRoot ?? string.Empty).Replace('\\', '/').TrimEnd('/') + "/";
        foreach (Asset asset in plan.Assets)
        {
            // Checks the identity file and each compressed variant that PlanRoutes attached.
            foreach (string? path in new[] { asset.IdentityPath, asset.BrotliPath, asset.GzipPath })
            {
                if (path is null)
                {
                    continue;
                }
                string normalized = path.Replace('\\', '/');
                // "C:/b/phone-web/app/main.js" is looked up as "app/main.js". A path outside the
                // root is looked up unchanged.
                string relative = normalized.StartsWith(rootForward, StringComparison.Ordinal)
                    ? normalized[rootForward.Length..]
                    : normalized;
                // A file with no entry fails the whole bundle, and the first failure is returned.
                if (!recorded.TryGetValue(relative, out string? expected))
                {
                    return ChecksumMismatch;
                }
                string? actual = hashOf(path);
                // A null hash from the callback is a mismatch. Hex case does not matter.
                if (actual is null || !actual.Equals(expected, StringComparison.OrdinalIgnoreCase))
                {
                    return ChecksumMismatch;
                }
            }
        }
        return null;
    }

    /// <summary>Parses `HASH [*]path` lines (leading "./" and slashes stripped, last record wins).</summary>
    public static ImmutableDictionary<string, string> ReadChecksums(IEnumerable<string> lines)
    {
        ArgumentNullException.ThrowIfNull(lines);
        var builder = ImmutableDictionary.CreateBuilder<string, string>(StringComparer.Ordinal);
        foreach (string raw in lines)
        {
            string line = raw.Trim();
            // Blank lines and lines starting with '#' are skipped.
            if (line.Length == 0 || line.StartsWith('#'))
            {
                continue;
            }
            // Splits at the first space. For the usual "hash  path" form, the extra space goes
            // into the path part and is trimmed off.
            int separator = line.IndexOf(' ');
            if (separator <= 0)
            {
                continue;
            }
            string hash = line[..separator].Trim();
            // TrimStart removes the '*' binary-mode marker. Backslashes become '/' so keys match
            // Verify's lookups.
            string path = line[(separator + 1)..].Trim().TrimStart('*').Replace('\\', '/');
            // Repeatedly strips "./" and "/" prefixes: "./a/b.js" becomes "a/b.js", and "/./x"
            // becomes "x".
            while (path.StartsWith("./", StringComparison.Ordinal) || path.StartsWith('/'))
            {
                path = path[(path[0] == '/' ? 1 : 2)..];
            }
            // Only hash fields exactly 64 characters long are kept, the length of a hex SHA-256
            // digest.
            if (hash.Length == 64 && path.Length > 0)
            {
                // A later line for the same path replaces an earlier one.
                builder[path] = hash;
            }
        }
        return builder.ToImmutable();
    }

    /// <summary>Routes the files under one bundle root (paths below the root, with byte
    /// sizes) into a route plan, requiring the index page that declares this host.</summary>
    public static Plan PlanRoutes(string bundleRoot, IReadOnlyList<(string Path, long Length)> files, string? indexHtml)
    {
        ArgumentNullException.ThrowIfNull(files);
        // A null root, an empty root or a bare "/" all trim to empty and are refused.
        string rootForward = (bundleRoot ?? string.Empty).Replace('\\', '/').TrimEnd('/');
        if (rootForward.Length == 0)
        {
            return new Plan(ImmutableArray<Asset>.Empty, "empty_bundle_root");
        }
        string rootPrefix = rootForward + "/";
        // The first pass records compressed sibling sizes keyed by the base path: ".../app.js.br"
        // is stored under ".../app.js".
        var brotliSizes = new Dictionary<string, long>(StringComparer.Ordinal);
        var gzipSizes = new Dictionary<string, long>(StringComparer.Ordinal);
        foreach (var (relative, length) in files)
        {
            string normalized = relative.Replace('\\', '/');
            if (normalized.EndsWith(".br", StringComparison.Ordinal))
            {
                brotliSizes[normalized[..^3]] = length;
            }
            else if (normalized.EndsWith(".gz", StringComparison.Ordinal))
            {
                gzipSizes[normalized[..^3]] = length;
            }
        }
        var builder = ImmutableArray.CreateBuilder<Asset>();
        bool sawIndex = false;
        // The second pass builds the assets. `.br` and `.gz` files have no content type, so they
        // never become assets themselves.
        foreach (var (relative, length) in files)
        {
            string normalized = relative.Replace('\\', '/');
            string? type = ContentType(normalized);
            // Skips unknown types, negative or oversized lengths, and paths not under the root
            // prefix. The prefix match is ordinal and case-sensitive.
            if (type is null || length < 0 || length > MaximumAssetBytes || !normalized.StartsWith(rootPrefix, StringComparison.Ordinal))
            {
                continue;
            }
            string remainder = normalized[rootPrefix.Length..];
            if (remainder.Length == 0)
            {
                continue;
            }
            bool clean = true;
            // An empty segment (from "a//b" or a trailing slash), "." or ".." rejects the file. So
            // does any ':', which covers drive letters and alternate data streams.
            foreach (string segment in remainder.Split('/'))
            {
                if (segment.Length == 0 || segment == "." || segment == ".." || segment.Contains(':'))
                {
                    clean = false;
                    break;
                }
            }
            if (!clean)
            {
                continue;
            }
            // Only a top-level file counts as the index, matched case-insensitively: "INDEX.HTML"
            // counts, but "sub/index.html" does not.
            bool isIndex = remainder.Equals(IndexFileName, StringComparison.OrdinalIgnoreCase);
            sawIndex |= isIndex;
            // The route is the root-relative remainder with a leading '/'. IdentityPath keeps the
            // caller's original separators, and each variant path is that string plus ".br" or
            // ".gz".
            builder.Add(new Asset(
                "/" + remainder,
                relative,
                type,
                brotliSizes.TryGetValue(normalized, out long brotli) && brotli >= 0 && brotli <= MaximumAssetBytes
                    ? relative + ".br" : null,
                gzipSizes.TryGetValue(normalized, out long gzip) && gzip >= 0 && gzip <= MaximumAssetBytes
                    ? relative + ".gz" : null,
                isIndex));
        }
        // Refusals are checked in a fixed order: missing index, then missing declaration, then no
        // assets.
        if (!sawIndex)
        {
            return new Plan(ImmutableArray<Asset>.Empty, "no_index_html");
        }
        // The declaration is checked on the index text the caller passes in, not read from the
        // file list.
        if (!DeclaresThisHost(indexHtml))
        {
            return new Plan(ImmutableArray<Asset>.Empty, "host_mode_declaration_missing");
        }
        if (builder.Count == 0)
        {
            return new Plan(ImmutableArray<Asset>.Empty, "no_servable_assets");
        }
        return new Plan(builder.ToImmutable(), null);
    }

    /// <summary>
    /// Removes every "&lt;!--" … "--&gt;" span: "a&lt;!--x--&gt;b" becomes "ab". An unclosed
    /// comment drops the rest of the text. The close search starts at the opener, so "&lt;!--&gt;"
    /// closes itself.
    /// </summary>
    private static string StripComments(string html)
    {
        var output = new System.Text.StringBuilder(html.Length);
        int index = 0;
        while (index < html.Length)
        {
            int open = html.IndexOf("<!--", index, StringComparison.Ordinal);
            if (open < 0)
            {
                output.Append(html, index, html.Length - index);
                break;
            }
            output.Append(html, index, open - index);
            int close = html.IndexOf("-->", open, StringComparison.Ordinal);
            if (close < 0)
            {
                break;
            }
            index = close + 3;
        }
        return output.ToString();
    }

    /// <summary>
    /// Accepts Unicode letters and digits plus '_' and '$'.
    /// </summary>
    private static bool IsIdentifier(char value) =>
        char.IsLetterOrDigit(value) || value == '_' || value == '$';

    private static void SkipWhitespace(string text, ref int position)
    {
        while (position < text.Length && char.IsWhiteSpace(text[position]))
        {
            position++;
        }
    }

    private static bool TryReadIdentifier(string text, ref int position, out string identifier)
    {
        int start = position;
        while (position < text.Length && IsIdentifier(text[position]))
        {
            position++;
        }
        identifier = text[start..position];
        return identifier.Length > 0;
    }

    /// <summary>
    /// Reads a single- or double-quoted string and leaves position just past the closing quote. Any
    /// backslash or a missing closing quote fails.
    /// </summary>
    private static bool TryReadQuoted(string text, ref int position, out string value)
    {
        value = string.Empty;
        if (position >= text.Length || (text[position] != '\'' && text[position] != '"'))
        {
            return false;
        }
        char quote = text[position++];
        var output = new System.Text.StringBuilder();
        while (position < text.Length)
        {
            char current = text[position++];
            if (current == '\\')
            {
                return false;
            }
            if (current == quote)
            {
                value = output.ToString();
                return true;
            }
            output.Append(current);
        }
        return false;
    }

    /// <summary>
    /// A declaration ends at the end of the text, at ';', or at a case-insensitive "&lt;/script",
    /// with whitespace allowed before any of them.
    /// </summary>
    private static bool IsDeclarationEnd(string text, int position)
    {
        SkipWhitespace(text, ref position);
        return position >= text.Length || text[position] == ';' || text.AsSpan(position).StartsWith("</script", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Skips one object value while tracking quoted strings, backslash escapes and bracket depth.
    /// It stops without consuming a top-level ',' or closing bracket, so "[1,2], mode:" stops at
    /// the ','. Bracket kinds are not matched against each other. Reaching the end of the text
    /// returns false.
    /// </summary>
    private static bool SkipValue(string text, ref int position)
    {
        int depth = 0;
        char quote = '\0';
        bool escaped = false;
        while (position < text.Length)
        {
            char current = text[position];
            if (quote != '\0')
            {
                position++;
                if (escaped)
                {
                    escaped = false;
                }
                else if (current == '\\')
                {
                    escaped = true;
                }
                else if (current == quote)
                {
                    quote = '\0';
                }
                continue;
            }
            if (current == '"' || current == '\'')
            {
                quote = current;
                position++;
            }
            else if (current == '(' || current == '[' || current == '{')
            {
                depth++;
                position++;
            }
            else if (current == ')' || current == ']' || current == '}')
            {
                if (depth == 0)
                {
                    return true;
                }
                depth--;
                position++;
            }
            else if (current == ',' && depth == 0)
            {
                return true;
            }
            else
            {
                position++;
            }
        }
        return false;
    }
}
