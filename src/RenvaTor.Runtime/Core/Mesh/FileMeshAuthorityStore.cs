/*
 * Keeps one mesh-authority record and an append-only takeover audit in a "mesh" folder under an
 * absolute data root. Load and Save go through the record file: Save writes a fully flushed
 * temporary file and renames it over the record, and Load turns a missing file into the empty
 * record and an oversized, undecodable or ill-formed one into InvalidDataException. The audit is
 * JSON Lines: AppendTakeoverAudit adds one flushed line per takeover, and ReadTakeoverAudit parses
 * every line. Both writers create or check the folder through EnsureDirectory first.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// File-backed <see cref="IMeshAuthorityStore"/>. The authority record is written whole and
/// atomically — a reader, or the node reading back its own write, sees the old record or the
/// new one, never a torn mix, and a record that does not decode or is not well formed reads as
/// corrupt rather than as a mesh that safely never existed.
/// </summary>
internal sealed class FileMeshAuthorityStore : IMeshAuthorityStore
{
    internal const string DirectoryName = "mesh";

    internal const string RecordFileName = "authority.v1.json";

    internal const string AuditFileName = "takeover-audit.v1.jsonl";

    // One record is a few kilobytes; the cap is a denial-of-service guard, not a format limit.
    private const int MaximumRecordBytes = 256 * 1024;

    private readonly string directory;

    internal FileMeshAuthorityStore(string dataRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        // A relative root would resolve against the process's current directory, so it is refused
        // before any path is built.
        if (!Path.IsPathFullyQualified(dataRoot))
        {
            throw new ArgumentException("mesh_authority_absolute_root_required");
        }

        directory = Path.Combine(dataRoot, DirectoryName);
    }

    private string RecordPath => Path.Combine(directory, RecordFileName);

    private string AuditPath => Path.Combine(directory, AuditFileName);

    public MeshAuthorityRecord Load()
    {
        // Only absence reads as the empty record (term 0, no leader); a file that exists but fails
        // any check below throws instead.
        if (!File.Exists(RecordPath))
        {
            return MeshAuthorityRecord.Empty;
        }

        WorkingStoreFiles.RequireFile(RecordPath);
        var bytes = File.ReadAllBytes(RecordPath);
        // The whole file is read before the size test, so the cap bounds decoding and the returned
        // record, not the read itself.
        if (bytes.Length > MaximumRecordBytes)
        {
            throw new InvalidDataException("mesh_authority_record_invalid");
        }

        MeshAuthorityRecord? record;
        try
        {
            record = JsonSerializer.Deserialize<MeshAuthorityRecord>(bytes, MeshWire.Json);
        }
        catch (JsonException)
        {
            throw new InvalidDataException("mesh_authority_record_invalid");
        }

        // The deserializer yields null for a JSON null literal; that and a decoded but
        // inconsistent record fail the same way as bad JSON.
        if (record is null || !record.IsWellFormed)
        {
            throw new InvalidDataException("mesh_authority_record_invalid");
        }

        return record;
    }

    public void Save(MeshAuthorityRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!record.IsWellFormed)
        {
            throw new ArgumentException("mesh_authority_record_invalid", nameof(record));
        }

        EnsureDirectory();
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record, MeshWire.Json);
        // A fresh GUID gives each save its own temporary name, so concurrent saves never share a
        // file, and it sits in the same folder as its rename target.
        var pending = Path.Combine(directory, $"{RecordFileName}.{Guid.NewGuid():N}.tmp");
        try
        {
            using (var stream = WorkingStoreFiles.OpenPrivate(pending, FileMode.CreateNew))
            {
                stream.Write(bytes);
                // Flushing to disk before the rename means the renamed file already holds every
                // byte.
                stream.Flush(flushToDisk: true);
            }

            File.Move(pending, RecordPath, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file is gone, so this only removes one left by
            // a failed write or move; IOException is swallowed so cleanup never hides the original
            // error.
            try
            {
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                }
            }
            catch (IOException)
            {
            }
        }
    }

    public void AppendTakeoverAudit(MeshTakeoverRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!record.IsWellFormed)
        {
            throw new ArgumentException("mesh_takeover_record_invalid", nameof(record));
        }

        EnsureDirectory();
        var line = JsonSerializer.SerializeToUtf8Bytes(record, MeshWire.Json);
        // OpenOrCreate keeps earlier lines, and the seek to the end makes this an append.
        using var stream = WorkingStoreFiles.OpenPrivate(AuditPath, FileMode.OpenOrCreate);
        stream.Seek(0, SeekOrigin.End);
        stream.Write(line);
        stream.WriteByte((byte)'\n');
        stream.Flush(flushToDisk: true);
    }

    public IReadOnlyList<MeshTakeoverRecord> ReadTakeoverAudit()
    {
        if (!File.Exists(AuditPath))
        {
            return [];
        }

        WorkingStoreFiles.RequireFile(AuditPath);
        var records = new List<MeshTakeoverRecord>();
        foreach (var line in File.ReadLines(AuditPath))
        {
            // Blank lines are skipped, but one undecodable or ill-formed line fails the whole read
            // rather than dropping that entry.
            if (line.Length == 0)
            {
                continue;
            }

            MeshTakeoverRecord? record;
            try
            {
                record = JsonSerializer.Deserialize<MeshTakeoverRecord>(line, MeshWire.Json);
            }
            catch (JsonException)
            {
                throw new InvalidDataException("mesh_takeover_audit_invalid");
            }

            if (record is null || !record.IsWellFormed)
            {
                throw new InvalidDataException("mesh_takeover_audit_invalid");
            }

            records.Add(record);
        }

        return records;
    }

    private void EnsureDirectory()
    {
        // A folder that already exists must still pass RequireDirectory; a new one is created
        // through WorkingStoreFiles.
        if (!Directory.Exists(directory))
        {
            WorkingStoreFiles.CreateDirectory(directory);
            return;
        }

        WorkingStoreFiles.RequireDirectory(directory);
    }
}
