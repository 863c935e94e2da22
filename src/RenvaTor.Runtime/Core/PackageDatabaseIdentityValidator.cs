/*
 * Reads the organization_id and layout_id rows of the staged database's schema_meta table and
 * requires them to match the payload's organization and the layout of its signed identity. Every
 * failure, including a SQLite error while reading, surfaces as InvalidDataException.
 */
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Checks that a package's staged state database names the organization and layout its envelope
/// signs, so a database from another package cannot travel under this signature.
/// </summary>
internal static class PackageDatabaseIdentityValidator
{
    internal static void Validate(string databasePath, RspkgPayload payload)
    {
        ArgumentNullException.ThrowIfNull(databasePath);
        ArgumentNullException.ThrowIfNull(payload);
        // The identity is checked before the database is opened, so a package with no signed
        // identity fails without touching the file.
        SignedPackageIdentity identity = payload.Identity
            ?? throw new InvalidDataException("package_offline_identity_missing");
        using var connection = PackageSnapshotDatabase.Open(databasePath);
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText = "SELECT type FROM sqlite_master WHERE name='schema_meta' COLLATE NOCASE";
            // Only a table counts: a view or index named schema_meta fails here. The name is
            // matched case-insensitively.
            if (command.ExecuteScalar() is not "table")
                throw new InvalidDataException("Package database has no identity metadata.");
            // LIMIT 3 with two keys lets a repeated key come back as a third row, which TryAdd
            // refuses.
            command.CommandText =
                "SELECT key,value FROM schema_meta WHERE key IN ('organization_id','layout_id') ORDER BY key LIMIT 3";
            var metadata = new Dictionary<string, string>(StringComparer.Ordinal);
            using (var reader = command.ExecuteReader())
                while (reader.Read())
                {
                    // Values must be stored as text. A NULL key or value, or an integer or blob
                    // value, is rejected rather than converted.
                    if (reader.IsDBNull(0) || reader.IsDBNull(1) ||
                        reader.GetFieldType(1) != typeof(string) ||
                        !metadata.TryAdd(reader.GetString(0), reader.GetString(1)))
                        throw new InvalidDataException("Package database identity metadata is malformed or duplicated.");
                }
            // The WHERE clause admits only the two keys, so a count of 2 means each is present
            // once and the indexers below cannot miss. A Guid that fails to parse fails the same
            // way as a mismatch.
            if (metadata.Count != 2 ||
                !Guid.TryParse(metadata["organization_id"], out Guid organization) ||
                organization != payload.OrganizationId ||
                !Guid.TryParse(metadata["layout_id"], out Guid layout) ||
                layout != identity.LayoutId)
                throw new InvalidDataException("Package database identity differs from the signed package.");
        }
        catch (SqliteException exception)
        {
            throw new InvalidDataException("Package database identity could not be inspected.", exception);
        }
    }
}
