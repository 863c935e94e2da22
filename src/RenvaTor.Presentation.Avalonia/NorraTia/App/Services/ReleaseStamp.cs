using System;
using System.IO;
using System.Text.Json;

namespace NorraTia.App.Services;

/// <summary>What the build actually shipped: the operator's release label and the two cohort fingerprint SHAs,
/// read back from the <c>release-stamp.json</c> the CLI build writes next to the binaries. <see cref="BuiltUtc"/> is
/// recorded alongside but is deliberately not what the cohort SHAs identify.</summary>
public sealed record ReleaseStamp(string Label, string HostCohortSha, string EngineCohortSha, DateTimeOffset BuiltUtc)
{
    /// <summary>The default stamp file name.</summary>
    public const string FileName = "release-stamp.json";

    /// <summary>A nine-character short form of the Host cohort fingerprint SHA.</summary>
    public string ShortHostCohortSha => HostCohortSha[..9];
    /// <summary>A nine-character short form of the Engine cohort fingerprint SHA.</summary>
    public string ShortEngineCohortSha => EngineCohortSha[..9];

    /// <summary>Tries to read the stamp from the run's directory (which the shipped layout keeps at the app root, next
    /// to this binary), returning <c>null</c> when the file is absent or any required field is missing, empty,
    /// or not a full-length hexadecimal cohort SHA.</summary>
    public static ReleaseStamp? TryRead() => TryRead(AppContext.BaseDirectory);

    /// <summary>Tries to read the stamp from the provided directory, returning <c>null</c> when the file is absent
    /// or any required field is missing, empty, or not a full-length hexadecimal cohort SHA.</summary>
    public static ReleaseStamp? TryRead(string directory) => TryReadFile(Path.Combine(directory, FileName));

    /// <summary>Tries to read a stamp file exactly at the supplied path. Malformed, partial, non-hexadecimal, or
    /// invalid-time files fail closed; short-SHA fields are computed and never trusted from disk.</summary>
    public static ReleaseStamp? TryReadFile(string path)
    {
        try
        {
            if (!File.Exists(path)) return null;
            // A parse failure, or the file vanishing after the Exists check, lands in the catch
            // and yields null.
            using var document = JsonDocument.Parse(File.ReadAllBytes(path));
            var root = document.RootElement;
            // TryGetProperty throws on arrays and scalars, so a non-object root is rejected before
            // any field is read.
            if (root.ValueKind != JsonValueKind.Object) return null;
            if (!TryGetNonEmptyString(root, "label", out var label)
                || !TryGetCohortSha(root, "hostCohortSha", out var hostSha)
                || !TryGetCohortSha(root, "engineCohortSha", out var engineSha)
                || !root.TryGetProperty("builtUtc", out var builtUtc)
                || builtUtc.ValueKind != JsonValueKind.String
                || !builtUtc.TryGetDateTimeOffset(out var built))
                return null;
            return new ReleaseStamp(label, hostSha, engineSha, built);
        }
        catch
        {
            // A partially parsed object could contain an invalid required field after an otherwise valid earlier one;
            // the whole stamp is therefore untrusted and reported as truly absent.
            return null;
        }
    }

    /// <summary>True for a non-empty string property.</summary>
    private static bool TryGetNonEmptyString(JsonElement root, string name, out string value)
    {
        // The out value must be assigned on every path. The empty placeholder is never returned
        // alongside true.
        value = string.Empty;
        if (!root.TryGetProperty(name, out var element) || element.ValueKind != JsonValueKind.String)
            return false;
        var text = element.GetString();
        // A whitespace-only value counts as missing.
        if (string.IsNullOrWhiteSpace(text)) return false;
        value = text;
        return true;
    }

    /// <summary>True for a non-empty hexadecimal 40-character cohort fingerprint SHA.</summary>
    private static bool TryGetCohortSha(JsonElement root, string name, out string value)
    {
        // Exactly 40 characters is checked before the hex scan, and it is what lets
        // ShortHostCohortSha and ShortEngineCohortSha take [..9] without throwing on a stamp read
        // from disk.
        if (!TryGetNonEmptyString(root, name, out value) || value.Length != 40) return false;
        foreach (var character in value)
        {
            // Upper- and lower-case hex digits both pass, and the value is kept in the case it was
            // written.
            if (!Uri.IsHexDigit(character)) return false;
        }
        return true;
    }
}
