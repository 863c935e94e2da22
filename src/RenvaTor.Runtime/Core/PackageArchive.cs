/*
 * Turns a ZIP package archive into a dictionary of in-memory files, then decides from a package's
 * SQLite schema whether crew authority validation applies. The reader makes two passes: the first
 * checks the entry count, file type bits, path collisions, declared sizes and compression ratios
 * without decompressing anything, and the second reads each file and checks its exact length and
 * CRC-32. Any failure in the read pass zeroes every buffer filled so far before the exception
 * escapes. The crew policy accepts signed crew evidence only when it has a base table, and
 * otherwise rejects any crew objects or crew mutation history.
 */
using System.Formats.Asn1;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal sealed record PackageArchiveLimits(
    int Entries,
    long EntryBytes,
    long TotalBytes,
    long CompressionRatio)
{
    /// <summary>
    /// Defaults are 10,000 entries, 100 MiB per entry, 500 MiB in total and a 1000:1 ratio.
    /// </summary>
    public static PackageArchiveLimits Default { get; } =
        new(10_000, 100L * 1024 * 1024, 500L * 1024 * 1024, 1000);
}

public static class PackageArchiveReader
{
    public static ValidatedPackageArchive Validate(
        RspkgPayload payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        return Validate(
            payload.Archive,
            PackageArchiveLimits.Default);
    }

    internal static ValidatedPackageArchive Validate(
        ReadOnlyMemory<byte> bytes,
        PackageArchiveLimits limits)
    {
        ArgumentNullException.ThrowIfNull(limits);
        if (bytes.IsEmpty)
            throw new InvalidDataException(
                "Package archive is empty.");
        if (limits.Entries <= 0 ||
            limits.EntryBytes <= 0 ||
            limits.TotalBytes <= 0 ||
            limits.CompressionRatio <= 0)
            throw new ArgumentOutOfRangeException(nameof(limits));

        // Reuses the backing array when the memory exposes one, and copies the bytes only when it
        // does not.
        if (!System.Runtime.InteropServices
            .MemoryMarshal.TryGetArray(
                bytes,
                out var segment))
            segment = new ArraySegment<byte>(
                bytes.ToArray());
        using var stream =
            new MemoryStream(
                segment.Array,
                segment.Offset,
                segment.Count,
                writable: false);
        using var archive = new ZipArchive(
            stream,
            ZipArchiveMode.Read,
            leaveOpen: false);
        if (archive.Entries.Count > limits.Entries)
            throw new InvalidDataException(
                "Package archive has too many entries.");

        // The key is the normalized path, compared case-insensitively so "a/b" and "A/B" collide,
        // and the value records whether that path was a directory.
        var names = new Dictionary<string, bool>(
            StringComparer.OrdinalIgnoreCase);
        var entries = new List<(
            ZipArchiveEntry? Entry,
            string Name)>();
        long declared = 0;
        foreach (var entry in archive.Entries)
        {
            var directory =
                entry.FullName.EndsWith('/') ||
                entry.FullName.EndsWith('\\');
            var normalized = Normalize(
                entry.FullName,
                directory);
            // The upper 16 bits hold Unix mode bits; when they are set, the file type must match
            // the entry, a directory for paths ending in a slash and a regular file otherwise.
            int mode = (entry.ExternalAttributes >> 16) & 0xf000;
            if (mode != 0 && mode != (directory ?
                0x4000 :
                0x8000))
                throw new InvalidDataException(
                    "Package archive contains a special file.");
            if ((entry.ExternalAttributes & 0x0400) != 0 ||
                entry.IsEncrypted)
                throw new InvalidDataException(
                    "Package archive entry is aliased or encrypted.");
            // Repeated directory entries are tolerated, but a repeated file, or a file and a
            // directory with the same path, is rejected.
            if (names.TryGetValue(
                    normalized,
                    out var priorDirectory))
            {
                if (!priorDirectory || !directory)
                    throw new InvalidDataException(
                        "Package archive paths collide.");
                continue;
            }
            names.Add(normalized, directory);
            if (directory)
            {
                continue;
            }
            // Comparing against TotalBytes minus the running total avoids overflow; the
            // int.MaxValue bound lets a single byte array hold the entry.
            if (entry.Length < 0 ||
                entry.Length > limits.EntryBytes ||
                entry.Length > int.MaxValue ||
                entry.Length >
                    limits.TotalBytes - declared)
                throw new InvalidDataException(
                    "Package archive exceeds decompression limits.");
            // Integer division, so 2,000,000 bytes from 1,000 compressed gives 2000 and is
            // rejected at the default 1000; an entry with zero compressed length skips this check.
            if (entry.CompressedLength > 0 &&
                entry.Length /
                entry.CompressedLength >
                    limits.CompressionRatio)
                throw new InvalidDataException(
                    "Package archive compression ratio is excessive.");
            declared += entry.Length;
            entries.Add((entry, normalized));
        }
        // For "a/b/c" this looks up "a" and then "a/b", and fails if either was recorded as a
        // file.
        foreach (var name in names.Keys)
        {
            var index = name.IndexOf('/');
            while (index >= 0)
            {
                if (names.TryGetValue(
                        name[..index],
                        out var directory) &&
                    !directory)
                    throw new InvalidDataException(
                        "Package file conflicts with a parent directory.");
                index = name.IndexOf(
                    '/',
                    index + 1);
            }
        }

        var result = new Dictionary<string, byte[]>(
            StringComparer.Ordinal);
        try
        {
            foreach (var (entry, name) in entries)
            {
#pragma warning disable CA2000
                var buffer = new byte[
                    checked((int)entry.Length)];
                // The buffer is added before reading so the catch block zeroes it even when the
                // read fails partway.
                result.Add(name, buffer);
                using var source = entry.Open();
                source.ReadExactly(buffer);
                // ReadExactly fails on a short stream, and the extra ReadByte catches a stream
                // longer than the declared length.
                if (source.ReadByte() != -1 ||
                    Crc32(buffer) != entry.Crc32)
                    throw new InvalidDataException(
                        "Package entry length or checksum is invalid.");
            }
            return new ValidatedPackageArchive(result);
        }
        catch
        {
            // Clears every buffer allocated so far, then rethrows the original exception
            // unchanged.
            foreach (var value in result.Values)
                CryptographicOperations.ZeroMemory(value);
            throw;
        }
#pragma warning restore CA2000
    }

    private static string Normalize(
        string name,
        bool directory)
    {
        // Backslashes become slashes and text goes to composed Unicode form, so different
        // spellings of the same path compare equal in the collision checks.
        var normalized = name
            .Replace('\\', '/')
            .Normalize(NormalizationForm.FormC);
        if (string.IsNullOrEmpty(normalized) ||
            normalized.StartsWith('/'))
            throw new InvalidDataException(
                "Package archive path is unsafe.");
        // Only the trailing slash of a directory is dropped, so "a/" becomes "a" and any remaining
        // empty segment, such as in "a//b", still fails below.
        if (directory)
            normalized = normalized.TrimEnd('/');
        var parts = normalized.Split('/');
        foreach (var part in parts)
        {
            if (part.Length == 0 ||
                part is "." or ".." ||
                part.EndsWith('.') ||
                part.EndsWith(' ') ||
                part.Any(character =>
                    character < ' ' ||
                    "<>:\"|?*".Contains(character)))
                throw new InvalidDataException(
                    "Package archive path is not portable.");
            // Reserved device names are matched on the text before the first dot, so "con.txt" and
            // "COM1.log" are rejected while "COM0" and "console" pass.
            var stem = part.Split('.')[0].ToUpperInvariant();
            if (stem is
                "CON" or "PRN" or "AUX" or "NUL" ||
                stem.Length == 4 &&
                    (stem.StartsWith("COM") ||
                     stem.StartsWith("LPT")) &&
                    stem[3] is >= '1' and <= '9')
                throw new InvalidDataException(
                    "Package archive path is reserved.");
        }
        // The parts are not changed by the loop, so this returns the same string that was split.
        return string.Join('/', parts);
    }

    private static readonly uint[] CrcTable = CreateCrcTable();

    /// <summary>
    /// Computes the standard ZIP CRC-32 over the buffer with a byte table, so the result can be
    /// compared directly with the entry's stored checksum.
    /// </summary>
    private static uint Crc32(ReadOnlySpan<byte> data)
    {
        uint crc = 0xffffffff;
        foreach (var item in data)
            crc = CrcTable[(crc ^ item) & 0xff] ^ (crc >> 8);
        return ~crc;
    }

    private static uint[] CreateCrcTable()
    {
        var result = new uint[256];
        for (uint index = 0; index < result.Length; index++)
        {
            uint value = index;
            for (int bit = 0; bit < 8; bit++)
            {
                value = (value & 1) != 0 ?
                    0xedb88320 ^ (value >> 1) :
                    value >> 1;
            }
            result[index] = value;
        }
        return result;
    }
}

public sealed record PackageCrewInspection(
    PackageInspection Package,
    CrewAuthorityInspection Crew);

internal static class PackageCrewPresencePolicy
{
    /// <summary>
    /// Returns true when the payload carries crew authority and the database has the matching base
    /// table, and false when neither crew objects nor crew-change rows are present; every other
    /// combination throws.
    /// </summary>
    internal static bool RequiresValidation(
        string databasePath,
        RspkgPayload payload)
    {
        using var connection =
                PackageSnapshotDatabase.Open(
                    databasePath);
        try
        {
            using var command = connection.CreateCommand();
            command.CommandText =
                """
                SELECT name,type FROM sqlite_master
                WHERE name COLLATE NOCASE IN ('offline_crew_authority_base','offline_crew_authority')
                """;
            var objects =
                new Dictionary<string, string>(
                    StringComparer.OrdinalIgnoreCase);
            using (var reader =
                command.ExecuteReader())
            while (reader.Read())
            {
                // A second row with the same name under case-insensitive comparison makes the crew
                // objects ambiguous and fails the inspection.
                if (!objects.TryAdd(
                    reader.GetString(0),
                    reader.GetString(1)))
                    throw new InvalidDataException(
                        "Crew evidence objects are ambiguous.");
            }
            if (payload.CrewAuthority is not null)
            {
                // With signed crew evidence, the base object must be a table; a view or a missing
                // object fails.
                if (objects.GetValueOrDefault(
                        "offline_crew_authority_base") !=
                    "table")
                    throw new InvalidDataException(
                        "Signed crew evidence requires an immutable base table.");
                return true;
            }

            // Without signed evidence, any crew object in the schema is rejected.
            if (objects.Count != 0)
                throw new InvalidDataException(
                    "Crew evidence is not issuer-bound.");
            command.CommandText =
                "SELECT type FROM sqlite_master WHERE name COLLATE NOCASE='pending_changes'";
            var pending = command.ExecuteScalar();
            // A pending_changes object that exists but is not a table is rejected before it is
            // queried.
            if (pending is not null &&
                (pending is not string type ||
                 type != "table"))
                throw new InvalidDataException(
                    "Pending changes must be a real table.");
            if (pending is not null)
            {
                command.CommandText =
                    "SELECT EXISTS(SELECT 1 FROM pending_changes WHERE change_type=10)";
                if (Convert.ToInt64(
                        command.ExecuteScalar(),
                        System.Globalization.CultureInfo.InvariantCulture) !=
                    0)
                    throw new InvalidDataException(
                        "Crew mutation history is not issuer-bound.");
            }
            return false;
        }
        catch (SqliteException exception)
        {
            // SQLite errors are rewrapped so callers see the same exception type as for the other
            // rejections in this method.
            throw new InvalidDataException(
                "Package crew evidence could not be inspected.",
                exception);
        }
    }
}
