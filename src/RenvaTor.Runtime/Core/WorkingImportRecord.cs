using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The import.json of a working store: binds the SHA-256 of the retained source.rspkg, the signed
/// package's organization, layout and nonce, and the generation the import started at, to this
/// install with an HMAC. Laid out like <see cref="WorkingSealRecord"/>.
/// </summary>
internal sealed record WorkingImportRecord(
    int Version, Guid InstallId, Guid OrganizationId, Guid LayoutId, string PackageNonce,
    long InitialGeneration, string PackageSha256, string Authentication)
{
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };

    internal static WorkingImportRecord Create(
        PackageInspection package, string packageSha256, LocalInstallIdentityStore install, long initialGeneration)
    {
        ArgumentNullException.ThrowIfNull(package);
        ArgumentNullException.ThrowIfNull(install);
        var unsigned = new WorkingImportRecord(
            1, install.InstallId, package.OrganizationId, package.Identity.LayoutId, package.Identity.PackageNonce,
            initialGeneration, packageSha256, "");
        if (!Hex(unsigned.PackageSha256) || initialGeneration < 0)
            throw new InvalidDataException("Import record is invalid.");
        // The HMAC covers the serialization with Authentication empty; DecodeCore recomputes it
        // the same way.
        return unsigned with { Authentication = Convert.ToHexStringLower(install.ComputeHmac(unsigned.SigningBytes())) };
    }

    private byte[] SigningBytes() => JsonSerializer.SerializeToUtf8Bytes(this with { Authentication = "" }, Options);

    internal byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, Options);

    internal static WorkingImportRecord Decode(byte[] bytes, LocalInstallIdentityStore install)
    {
        ArgumentNullException.ThrowIfNull(install);
        // Malformed JSON is reported as InvalidDataException, like every other rejection.
        try { return DecodeCore(bytes, install); }
        catch (JsonException error) { throw new InvalidDataException("Import record JSON is malformed.", error); }
    }

    private static WorkingImportRecord DecodeCore(byte[] bytes, LocalInstallIdentityStore install)
    {
        if (bytes is null || bytes.Length is 0 or > 4096) { throw new InvalidDataException("Import record size is invalid."); }
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Import record is invalid.");
        }
        var properties = document.RootElement.EnumerateObject().ToArray();
        // Exactly 8 distinct names: with Disallow and case-sensitive matching, every field appears
        // exactly once.
        if (properties.Length != 8 ||
            properties.Select(static property => property.Name).Distinct(StringComparer.Ordinal).Count() != 8)
        {
            throw new InvalidDataException("Import record fields are invalid.");
        }
        WorkingImportRecord record = JsonSerializer.Deserialize<WorkingImportRecord>(document.RootElement, Options)
                                     ?? throw new InvalidDataException("Import record is missing.");
        if (record.Version != 1 || record.InstallId != install.InstallId ||
            record.OrganizationId == Guid.Empty || record.LayoutId == Guid.Empty ||
            string.IsNullOrEmpty(record.PackageNonce) || record.InitialGeneration < 0 ||
            !Hex(record.PackageSha256) || !Hex(record.Authentication) ||
            !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(record.Authentication),
                install.ComputeHmac(record.SigningBytes())))
        {
            throw new InvalidDataException("Import record authentication is invalid.");
        }
        return record;
    }

    /// <summary>Exactly 64 lowercase hex digits (32 bytes).</summary>
    private static bool Hex(string value)
    {
        return value is { Length: 64 }
               && value.All(static c => char.IsAsciiDigit(c) ||
                                        (c is >= 'a' and <= 'f'));
    }
}
