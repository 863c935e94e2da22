using System.IO;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Holds the one durable admission record (the bearer of the current local session) in a private
/// directory. A save writes a temporary file, flushes it and moves it over the record, so a crash
/// leaves either the old record or the new one. An unreadable or invalid record is refused, never
/// guessed at.
/// </summary>
public sealed class AtomicAdmissionStore
{
    internal const string FileName = "admission.json";

    private readonly object gate = new();
    private readonly string path;
    private readonly Action<AdmissionStoreCheckpoint>? checkpoint;

    internal AtomicAdmissionStore(string root, Action<AdmissionStoreCheckpoint>? checkpoint = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        WorkingStoreFiles.CreateDirectory(root);
        Root = root;
        path = Path.Combine(root, FileName);
        this.checkpoint = checkpoint;
    }

    internal string Root { get; }

    /// <summary>The stored record, or null when none is stored.</summary>
    internal DurableAdmissionRecord? Load()
    {
        lock (gate)
        {
            if (!File.Exists(path)) return null;
            byte[] bytes;
            using (var stream = WorkingStoreFiles.OpenPrivate(path, FileMode.Open))
            using (var buffer = new MemoryStream())
            {
                stream.CopyTo(buffer);
                bytes = buffer.ToArray();
            }
            DurableAdmissionRecord? record;
            try { record = JsonSerializer.Deserialize<DurableAdmissionRecord>(bytes); }
            catch (JsonException error) { throw new InvalidDataException("admission_record_invalid", error); }
            if (record is null || !AdmissionReceiptPolicy.IsValid(record))
                throw new InvalidDataException("admission_record_invalid");
            return record;
        }
    }

    internal void Save(DurableAdmissionRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        if (!AdmissionReceiptPolicy.IsValid(record)) throw new InvalidDataException("admission_record_invalid");
        var bytes = JsonSerializer.SerializeToUtf8Bytes(record);
        lock (gate)
        {
            var temporary = path + ".tmp";
            checkpoint?.Invoke(AdmissionStoreCheckpoint.BeforeWrite);
            if (File.Exists(temporary)) File.Delete(temporary);
            using (var stream = WorkingStoreFiles.OpenPrivate(temporary, FileMode.CreateNew))
            {
                stream.Write(bytes, 0, bytes.Length / 2);
                checkpoint?.Invoke(AdmissionStoreCheckpoint.DuringWrite);
                stream.Write(bytes, bytes.Length / 2, bytes.Length - bytes.Length / 2);
                stream.Flush(true);
            }
            checkpoint?.Invoke(AdmissionStoreCheckpoint.AfterFlush);
            File.Move(temporary, path, true);
            checkpoint?.Invoke(AdmissionStoreCheckpoint.AfterReplace);
            checkpoint?.Invoke(AdmissionStoreCheckpoint.AfterDirectoryFlush);
        }
    }

    internal void Clear()
    {
        lock (gate)
        {
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
