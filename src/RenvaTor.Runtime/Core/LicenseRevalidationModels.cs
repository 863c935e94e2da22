/*
 * Reads identity and license claims from a signed package's JSON and evaluates the license at a
 * given moment. SignedPackageIdentity.Parse is strict: it checks the claims against the header's
 * container version and timestamp, and it throws InvalidDataException on any partial or
 * inconsistent claim. SignedPackageLicense.Parse is lenient and maps each missing or malformed
 * claim to null. It also derives an operating deadline, which Evaluate compares with the supplied
 * time.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

public sealed record SignedPackageIdentity
{
    internal SignedPackageIdentity(
        Guid layoutId,
        string nonce,
        DateTimeOffset exportedAt,
        int manifestSchema,
        int stateSchema,
        long? baseRevision,
        string? editorialDigest)
    {
        LayoutId = layoutId;
        PackageNonce = nonce;
        OriginalExportedAtUtc = exportedAt;
        ManifestSchemaVersion = manifestSchema;
        StateDataSchemaVersion = stateSchema;
        BaseLayoutRevision = baseRevision;
        EditorialBaseSha256 = editorialDigest;
    }

    public Guid LayoutId { get; }

    public string PackageNonce { get; }

    public DateTimeOffset OriginalExportedAtUtc { get; }

    public int ManifestSchemaVersion { get; }

    public int StateDataSchemaVersion { get; }

    public long? BaseLayoutRevision { get; }

    public string? EditorialBaseSha256 { get; }

    /// <summary>
    /// Returns null only when none of the seven required names and neither version-2 field exists.
    /// Any other mix throws, and the two version-2 fields must appear together.
    /// </summary>
    internal static SignedPackageIdentity? Parse(
        JsonElement root,
        ushort containerVersion,
        long headerTimestamp)
    {
        string[] required =
        [
            "LayoutId", "PackageNonce", "OriginalExportedAtUtc",
            "ManifestSchemaVersion", "StateDataSchemaVersion",
            "ContainerFormatVersion", "RulesSectionSha256"
        ];
        var present = required.Count(name => root.TryGetProperty(name, out _));
        var v2Base = root.TryGetProperty("BaseLayoutRevision", out _);
        var v2Digest = root.TryGetProperty("EditorialBaseSha256", out _);
        if (present == 0 && !v2Base && !v2Digest) return null;
        if (present != required.Length || v2Base != v2Digest)
            throw new InvalidDataException("Signed package identity fields are incomplete.");

        var layout = root.GetProperty("LayoutId");
        if (!Guid.TryParse(layout.GetString(), out var layoutId) ||
            layoutId == Guid.Empty)
            throw new InvalidDataException("Signed layout identity is invalid.");
        var nonceElement = root.GetProperty("PackageNonce");
        var nonce = nonceElement.GetString() ?? "";
        // The nonce must be exactly 26 characters, each in the 32-symbol alphabet after
        // upper-casing, so lower-case input passes. It is stored as given.
        if (nonce.Length != 26 || nonce.Any(c => !"0123456789ABCDEFGHJKMNPQRSTVWXYZ".Contains(char.ToUpperInvariant(c))))
            throw new InvalidDataException("Signed package nonce is invalid.");

        var exportedElement = root.GetProperty("OriginalExportedAtUtc");
        // The claim must equal the header's Unix-millisecond timestamp as an instant, because
        // DateTimeOffset equality compares UTC moments. Its offset may differ, and it is stored
        // converted to UTC.
        if (!exportedElement.TryGetDateTimeOffset(out var exported) ||
            exported != DateTimeOffset.FromUnixTimeMilliseconds(headerTimestamp))
            throw new InvalidDataException("Signed export timestamp does not match header.");

        var manifest = ExactInteger(root, "ManifestSchemaVersion", int.MaxValue);
        var stateData = ExactInteger(root, "StateDataSchemaVersion", int.MaxValue);
        // A present BaseLayoutRevision selects manifest 2 with state data 3; otherwise both must
        // be 1.
        if (manifest != (v2Base ? 2 : 1) || stateData != (v2Base ? 3 : 1) ||
            ExactInteger(root, "ContainerFormatVersion", int.MaxValue) != containerVersion)
            throw new InvalidDataException("Signed package schema is unsupported.");

        // The revision cap is 2^53−1, the largest integer a double holds exactly, because
        // ExactInteger reads values through TryGetDouble. The digest is decoded and then
        // re-encoded, so a canonical Base64 form is stored.
        return new SignedPackageIdentity(
            layoutId,
            nonce,
            exported.ToUniversalTime(),
            (int)manifest,
            (int)stateData,
            v2Base ? ExactInteger(root, "BaseLayoutRevision", 9_007_199_254_740_991L) : null,
            v2Base
                ? Convert.ToBase64String(Digest(root.GetProperty("EditorialBaseSha256")))
                : null);
    }

    /// <summary>
    /// The text must decode to exactly 32 bytes. A null string becomes empty, decodes to zero bytes
    /// and fails the length check.
    /// </summary>
    internal static byte[] Digest(JsonElement element)
    {
        var result = Convert.FromBase64String(element.GetString() ?? "");
        if (result.Length != 32)
            throw new InvalidDataException("Signed digest length is invalid.");
        return result;
    }

    /// <summary>
    /// Accepts only finite, whole JSON numbers from zero to the maximum. For example, 2.0 yields 2,
    /// while 2.5, -1 or a quoted "2" throw. The int.MaxValue caps keep the int casts in range.
    /// </summary>
    internal static long ExactInteger(JsonElement root, string name, long maximum)
    {
        var element = root.GetProperty(name);
        if (element.ValueKind != JsonValueKind.Number ||
            !element.TryGetDouble(out var value) ||
            !double.IsFinite(value) ||
            value != Math.Floor(value) ||
            value < 0 ||
            value > maximum)
            throw new InvalidDataException("Signed numeric identity claim is invalid.");
        return (long)value;
    }
}

public sealed record SignedPackageLicense
{
    private SignedPackageLicense(
        bool? isPaid,
        bool? desktopAccessAllowed,
        DateTimeOffset? issued,
        DateTimeOffset? expires,
        int? offlineDays,
        DateTimeOffset? deadline)
    {
        IsPaid = isPaid;
        DesktopAccessAllowed = desktopAccessAllowed;
        IssuedAtUtc = issued;
        ExpiresAtUtc = expires;
        MaxOfflineDays = offlineDays;
        OperatingDeadlineUtc = deadline;
    }

    public bool? IsPaid { get; }

    public bool? DesktopAccessAllowed { get; }

    public DateTimeOffset? IssuedAtUtc { get; }

    public DateTimeOffset? ExpiresAtUtc { get; }

    public int? MaxOfflineDays { get; }

    public DateTimeOffset? OperatingDeadlineUtc { get; }

    /// <summary>
    /// Never throws for bad claims; each absent or ill-typed value becomes null.
    /// </summary>
    internal static SignedPackageLicense Parse(JsonElement root)
    {
        var expires = Instant(root, "ExpiresAt");
        var days = OfflineDays(root);
        // A deadline exists only when both expiry and offline days are known. 864,000,000,000
        // ticks is one day, so 30 days adds 25,920,000,000,000 ticks. If the sum would pass
        // DateTimeOffset.MaxValue, the deadline is clamped to MaxValue instead of throwing.
        DateTimeOffset? deadline = expires is { } expiresAt && days is { } maximumDays
            ? expiresAt.UtcTicks > DateTimeOffset.MaxValue.Ticks - maximumDays * 864_000_000_000L
                ? DateTimeOffset.MaxValue
                : expiresAt.AddTicks(maximumDays * 864_000_000_000L)
            : null;
        return new SignedPackageLicense(
            Boolean(root, "IsPaid"),
            Boolean(root, "DesktopAccessAllowed"),
            Instant(root, "IssuedAt"),
            expires,
            days,
            deadline);
    }

    /// <summary>
    /// The expired flag is reported even when the state is not Expired. With no deadline, nothing
    /// counts as expired.
    /// </summary>
    public PackageLicenseDisposition Evaluate(DateTimeOffset now)
    {
        var expired = OperatingDeadlineUtc is { } deadline && now > deadline;
        var state = DesktopAccessAllowed switch
        {
            null => PackageLicenseState.LegacyWithoutDesktopClaim,
            false => PackageLicenseState.WithoutDesktopAccess,
            true => expired ? PackageLicenseState.Expired : PackageLicenseState.Available
        };
        // For example, an issue time six minutes after now gives true, and exactly five minutes
        // gives false.
        var futureIssue = IssuedAtUtc is { } issued && issued > now &&
            issued - now > TimeSpan.FromMinutes(5);
        return new PackageLicenseDisposition(
            state,
            expired,
            futureIssue,
            OperatingDeadlineUtc);
    }

    private static bool? Boolean(JsonElement root, string name) =>
        root.TryGetProperty(name, out var value)
        && value.ValueKind is JsonValueKind.False or JsonValueKind.True
            ? value.GetBoolean()
            : null;

    /// <summary>
    /// MinValue itself counts as absent.
    /// </summary>
    private static DateTimeOffset? Instant(JsonElement root, string name)
    {
        return root.TryGetProperty(name, out var value)
            && value.ValueKind == JsonValueKind.String
            && value.TryGetDateTimeOffset(out var result)
            && result > DateTimeOffset.MinValue
                ? result.ToUniversalTime()
                : null;
    }

    /// <summary>
    /// The value 0, 366, 7.5 or a string yields null.
    /// </summary>
    private static int? OfflineDays(JsonElement root)
    {
        return root.TryGetProperty("MaxOfflineDays", out var value)
            && value.ValueKind == JsonValueKind.Number
            && value.TryGetDouble(out var result)
            && double.IsFinite(result)
            && result == Math.Floor(result)
            && result is >= 1 and <= 365
                ? (int)result
                : null;
    }
}
