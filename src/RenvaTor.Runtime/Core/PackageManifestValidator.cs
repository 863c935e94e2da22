namespace RenvaTor.Runtime.Core;

/// <summary>
/// Checks a decrypted package's archive against its signed manifest claims and returns the
/// manifest schema version the package was written with.
/// </summary>
public static class PackageManifestValidator
{
    internal const string StateEntry = "state.db";

    /// <summary>
    /// The archive must hold the state database. A signed identity gives the schema version (1, or
    /// 2 with the base-revision claims); a package without one is schema 1.
    /// </summary>
    public static int Validate(RspkgPayload payload, ValidatedPackageArchive archive)
    {
        ArgumentNullException.ThrowIfNull(payload);
        ArgumentNullException.ThrowIfNull(archive);
        if (!archive.Files.TryGetValue(StateEntry, out ReadOnlyMemory<byte> state) || state.IsEmpty)
            throw new InvalidDataException("Package manifest requires a state database.");
        if (payload.Identity is not { } identity)
            return 1;
        // Parse already ties the schema pair to the revision claims; the container format in the
        // claims is the header's, so a schema-2 manifest sits only in a container that can carry it.
        if (identity.ManifestSchemaVersion is not (1 or 2) ||
            (identity.ManifestSchemaVersion == 2) != identity.BaseLayoutRevision.HasValue)
            throw new InvalidDataException("Package manifest schema is unsupported.");
        return identity.ManifestSchemaVersion;
    }
}
