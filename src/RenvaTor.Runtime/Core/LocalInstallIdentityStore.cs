using System.IO;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The installation's own identity under one private directory: its id, its Ed25519 signing key and
/// its HMAC key. The identity file is created on first use and read back afterwards; an older
/// envelope is rewritten in the current form.
/// </summary>
public sealed class LocalInstallIdentityStore : IDisposable
{
    internal const string FileName = "install-identity.json";

    private readonly InstallIdentityRecord record;

    internal LocalInstallIdentityStore(string root)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        WorkingStoreFiles.CreateDirectory(root);
        var path = Path.Combine(root, FileName);
        if (File.Exists(path))
        {
            record = InstallIdentityDiskCodec.Decode(ReadAll(path), out var needsMigration);
            if (needsMigration) Write(path, record);
        }
        else
        {
            record = InstallIdentityRecord.Generate();
            Write(path, record);
        }
    }

    internal Guid InstallId => record.InstallId;

    internal byte[] PublicKey => record.PublicKeyBytes;

    internal byte[] SignDigest(ReadOnlySpan<byte> digest) => record.SignDigest(digest);

    internal byte[] SignTelemetryBatch(ReadOnlySpan<byte> hashes) => record.SignTelemetryBatch(hashes);

    internal byte[] ComputeHmac(ReadOnlySpan<byte> message) => record.ComputeHmac(message);

    public void Dispose() => record.Dispose();

    private static byte[] ReadAll(string path)
    {
        using var stream = WorkingStoreFiles.OpenPrivate(path, FileMode.Open);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return buffer.ToArray();
    }

    /// <summary>The record is written beside the file first and then moved over it.</summary>
    private static void Write(string path, InstallIdentityRecord identity)
    {
        var temporary = path + ".tmp";
        if (File.Exists(temporary)) File.Delete(temporary);
        var bytes = InstallIdentityDiskCodec.Encode(identity);
        using (var stream = WorkingStoreFiles.OpenPrivate(temporary, FileMode.CreateNew))
        {
            stream.Write(bytes);
            stream.Flush(true);
        }
        File.Move(temporary, path, true);
    }
}
