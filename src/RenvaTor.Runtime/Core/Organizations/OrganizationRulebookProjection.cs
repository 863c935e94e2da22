/*
 * Turns a set of imported rulebook files into one stored byte artifact plus a provenance record,
 * and later checks that record against a layout's artifacts to rebuild the catalog. Materialize
 * sets the status with a trial read. Read repeats the same read, and the status it gets must match
 * the recorded one. Status and Reason convert between exception messages, short status words and
 * reason codes, so both directions share one vocabulary.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationRulebookCapture(
    OrganizationRulebookScope Scope,
    OrganizationImportedRulebookProvenance Provenance,
    NativeRulebookCatalog? Catalog,
    string? Reason)
{
    internal bool NativeOrigin { get; init; }
}

internal sealed record OrganizationRulebookRefreshSource(OrganizationRulebookScope Scope, string ProvenanceJson);

internal static class OrganizationRulebookProjection
{
    /// <summary>
    /// Read finds this key ignoring case but then requires the exact spelling, so a key that
    /// differs only in case is rejected.
    /// </summary>
    internal const string ArtifactPath = "import/rulebook-source.bin";

    internal static (OrganizationImportedRulebookProvenance Provenance, ImmutableArray<byte> Bytes)
        Materialize(
            Guid organizationId,
            Guid layoutId,
            IReadOnlyDictionary<string, ReadOnlyMemory<byte>> files)
    {
        ImmutableArray<byte> bytes;
        try
        {
            // A size-limit failure here yields status "limit" with no hash and no bytes, so
            // nothing is stored.
            bytes = NativeRulebookSource.Encode(files);
        }
        catch (InvalidDataException exception) when (exception.Message == "native_rulebook_size_limit")
        {
            return (
                new OrganizationImportedRulebookProvenance(
                    1,
                    "limit",
                    null),
                ImmutableArray<byte>.Empty);
        }

        if (bytes.IsEmpty)
        {
            return (
                new OrganizationImportedRulebookProvenance(
                    1,
                    "absent",
                    null),
                ImmutableArray<byte>.Empty);
        }

        var status = "available";
        try
        {
            // The parsed catalog is discarded; this read only decides the status. A parse failure
            // still keeps the bytes and hash, recorded as unsupported or malformed.
            _ = NativeRulebookCatalog.ReadSource(organizationId, layoutId, bytes);
        }
        catch (InvalidDataException exception)
            when (exception.Message.StartsWith("native_rulebook_", StringComparison.Ordinal))
        {
            status = Status(exception.Message);
        }

        return (
            new OrganizationImportedRulebookProvenance(
                1,
                status,
                NativeRulebookSource.Hash(bytes)),
            bytes);
    }

    internal static NativeRulebookCatalog? Read(
        OrganizationLayoutDesign layout,
        OrganizationImportedRulebookProvenance proof)
    {
        var artifacts = layout.Artifacts.Where(
            row => row.Key.Equals(ArtifactPath, StringComparison.OrdinalIgnoreCase)).ToArray();
        if (proof.SchemaVersion != 1 ||
            proof.Status is not ("available" or "absent" or "unsupported" or "malformed" or "limit"))
            throw Invalid();

        // A missing hash is valid only when nothing was stored: no artifact, and status "absent"
        // or "limit".
        if (proof.SourceSha256 is null)
        {
            if (artifacts.Length != 0 || proof.Status is not ("absent" or "limit"))
                throw Invalid();
            return null;
        }

        // A hash must be 64 lowercase hex characters over exactly one non-empty artifact of at
        // most 16 MiB under the exact path.
        if (proof.Status == "absent" ||
            proof.SourceSha256.Length != 64 ||
            proof.SourceSha256.Any(c => !char.IsAsciiHexDigitLower(c)) ||
            artifacts.Length != 1 ||
            artifacts[0].Key != ArtifactPath ||
            artifacts[0].Value.IsDefaultOrEmpty ||
            artifacts[0].Value.Length > 16_777_216 ||
            NativeRulebookSource.Hash(artifacts[0].Value) != proof.SourceSha256)
            throw Invalid();

        NativeRulebookCatalog? catalog = null;
        var status = "available";
        try
        {
            catalog = NativeRulebookCatalog.ReadSource(
                layout.OrganizationId,
                layout.LayoutId,
                artifacts[0].Value);
        }
        catch (InvalidDataException exception)
            when (exception.Message.StartsWith("native_rulebook_", StringComparison.Ordinal))
        {
            status = Status(exception.Message);
        }

        // The re-read must give the recorded status. For example, provenance says "available" but
        // parsing now reports unsupported, giving "unsupported", so this throws. Non-available
        // statuses return a null catalog.
        if (status != proof.Status)
            throw Invalid();
        return catalog;
    }

    internal static string? Reason(OrganizationImportedRulebookProvenance proof) =>
        proof.Status switch
        {
            "available" => null,
            "absent" => "native_rulebook_absent",
            "unsupported" => "native_rulebook_unsupported",
            "malformed" => "native_rulebook_malformed",
            "limit" => "native_rulebook_size_limit",
            _ => throw Invalid(),
        };

    /// <summary>
    /// Any other native_rulebook_ message, including unknown ones, counts as malformed.
    /// </summary>
    private static string Status(string reason) =>
        reason switch
        {
            "native_rulebook_unsupported" => "unsupported",
            "native_rulebook_size_limit" => "limit",
            _ => "malformed",
        };


    private static InvalidDataException Invalid() =>
        new("organization_rulebook_source_invalid");
}
