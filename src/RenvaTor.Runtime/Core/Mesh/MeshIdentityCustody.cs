/*
 * Keeps a mesh node's credentials and trust store encrypted on disk under a 32-byte root key from
 * a key store, or only in memory when no usable key is available. OpenAsync gets the key, then
 * either decrypts the existing file through TryRead or creates fresh credentials and saves them at
 * once. Save turns the exported key, certificate, trusted peers and revocations into snake_case
 * JSON and encrypts it. Disk-backed instances hook Save onto the trust store's Changed delegate.
 * Save and Dispose share saveGate, so a save never runs after Dispose has zeroed the root key.
 */
using System.Collections.Immutable;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The node's copy of the mesh identity on disk. The root key lives in
/// the OS credential store under <c>RenvaTorDesktop.Mesh.v1</c> and
/// never here. The whole file is one AES-GCM envelope with the node id
/// bound as associated data. Every write goes to a pending file, is
/// flushed to disk and then atomically replaces the stored file. When
/// the key store cannot supply a key, this run keeps its identity in
/// memory only.
/// </summary>
internal sealed partial class MeshIdentityCustody : IDisposable
{
    internal const string KeyScope = "RenvaTorDesktop.Mesh.v1";
    internal const string DirectoryName = "mesh";
    internal const string FileName = "identity.v1";
    /// <summary>
    /// TryRead rejects any file over 4 MiB (4,194,304 bytes) before allocating a buffer for it.
    /// </summary>
    private const int MaximumFileBytes = 4 * 1024 * 1024;

    /// <summary>
    /// These eight bytes open every envelope and also begin the associated data, so a file in
    /// another format fails the cheap prefix check before any decryption is tried.
    /// </summary>
    private static readonly byte[] Magic = "RCDMSH01"u8.ToArray();
    /// <summary>
    /// Disallow makes a stored file with an unknown property fail to deserialize, which TryRead
    /// treats as unreadable. Property names on disk follow the snake_case policy, so renaming a
    /// record member changes the file format.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 8,
    };

    /// <summary>
    /// Both path and rootKey are null for process-only custody, and Save then returns without
    /// writing.
    /// </summary>
    private readonly string? path;
    private readonly byte[]? rootKey;
    private bool disposed;
    /// <summary>
    /// Serializes saves with each other and with Dispose.
    /// </summary>
    private readonly object saveGate = new();

    private MeshIdentityCustody(
        MeshNodeCredentials credentials, MeshTrustStore trust,
        string custody, string? reason, string? path, byte[]? rootKey)
    {
        Credentials = credentials;
        Trust = trust;
        Custody = custody;
        Reason = reason;
        this.path = path;
        this.rootKey = rootKey;
        // Only disk-backed instances persist trust changes; a process-only trust store is never
        // hooked.
        if (path is not null)
        {
            trust.Changed = Save;
        }
    }

    internal MeshNodeCredentials Credentials { get; }
    internal MeshTrustStore Trust { get; }
    internal string Custody { get; }
    internal string? Reason { get; }

    /// <summary>
    /// Fresh credentials and an empty trust store, with no path or key, so nothing from this
    /// instance ever reaches disk.
    /// </summary>
    internal static MeshIdentityCustody ProcessOnly(
        Guid nodeId, DateTimeOffset now, string reason) =>
        new(
            MeshNodeCredentials.Create(nodeId, now), new MeshTrustStore([], []),
            "process_only", reason, path: null, rootKey: null);

    internal static async Task<MeshIdentityCustody> OpenAsync(
        string dataRoot, Guid nodeId, ICredentialRootKeyStore keyStore,
        TimeProvider clock, CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(dataRoot);
        ArgumentNullException.ThrowIfNull(keyStore);
        ArgumentNullException.ThrowIfNull(clock);
        if (nodeId == Guid.Empty)
        {
            throw new ArgumentException("A node id is required.", nameof(nodeId));
        }
        // A fresh random key is offered to the store, and the finally zeroes it whether or not the
        // store kept it.
        byte[] proposal = RandomNumberGenerator.GetBytes(32);
        CredentialRootKeyResult keyResult;
        try
        {
            // A failing key store degrades to memory custody below.
            keyResult = await keyStore.CreateIfMissingAsync(
                KeyScope, proposal, cancellationToken).ConfigureAwait(false);
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            RuntimeTrace.Write(
                "mesh identity: key store failed (" + exception.GetType().Name
                + "); this run keeps its identity in memory");
            // The filter lets cancellation propagate; every other key-store exception degrades to
            // memory custody.
            return ProcessOnly(nodeId, clock.GetUtcNow(), "mesh_identity_keystore_unavailable");
        }
        finally
        {
            CryptographicOperations.ZeroMemory(proposal);
        }
        using (keyResult)
        {
            // Any status other than Available, or a key not exactly 32 bytes, falls back to memory
            // custody.
            if (keyResult.Status != CredentialRootKeyStatus.Available || keyResult.Key.Length != 32)
            {
                RuntimeTrace.Write("mesh identity: key store unavailable; this run keeps its identity in memory");
                return ProcessOnly(nodeId, clock.GetUtcNow(), "mesh_identity_keystore_unavailable");
            }
            // The key is copied because keyResult is disposed when the using block ends; on
            // success the copy becomes the instance's rootKey.
            byte[]? key = keyResult.Key.ToArray();
            try
            {
                string directory = Path.Combine(dataRoot, DirectoryName);
                WorkingStoreFiles.CreateDirectory(directory);
                string file = Path.Combine(directory, FileName);
                MeshIdentityCustody? loaded = null;
                if (File.Exists(file))
                {
                    loaded = TryRead(file, nodeId, key);
                    if (loaded is null)
                    {
                        // Never a silent wipe: the unreadable file is moved
                        // aside and the loss is logged.
                        string aside = file + ".unreadable-"
                            + clock.GetUtcNow().UtcTicks.ToString(System.Globalization.CultureInfo.InvariantCulture);
                        WorkingImportPersistence.MoveFile(file, aside);
                        RuntimeTrace.Write(
                            "mesh identity: stored identity unreadable with the current key; moved aside, a new identity starts");
                    }
                }
                // Reached both when no file existed and when an unreadable one was just moved
                // aside.
                if (loaded is null)
                {
                    loaded = new MeshIdentityCustody(
                        MeshNodeCredentials.Create(nodeId, clock.GetUtcNow()),
                        new MeshTrustStore([], []),
                        "os_key_store", null, file, key);
                    // Nothing was loaded: establish the identity
                    // immediately so the same key loads it next boot.
                    loaded.Save();
                }
                // Clearing the local hands the array to the returned instance, so the finally does
                // not zero a key that is still in use. If anything throws before this line, the
                // finally zeroes it.
                key = null;
                return loaded;
            }
            finally
            {
                if (key is not null)
                {
                    CryptographicOperations.ZeroMemory(key);
                }
            }
        }
    }

    /// <summary>
    /// Magic followed by the 16-byte Guid gives 24 bytes. Decrypting with another node's id fails
    /// the tag check.
    /// </summary>
    private static byte[] AssociatedData(Guid nodeId)
    {
        byte[] node = nodeId.ToByteArray();
        byte[] associated = new byte[Magic.Length + node.Length];
        Magic.CopyTo(associated, 0);
        node.CopyTo(associated, Magic.Length);
        return associated;
    }

    private void Save()
    {
        if (path is null || rootKey is null)
        {
            return;
        }
        lock (saveGate)
        {
            // After Dispose has zeroed rootKey, a late Changed callback returns here instead of
            // encrypting with an all-zero key.
            if (disposed)
            {
                return;
            }
            (ImmutableArray<MeshTrustRecord> records, ImmutableArray<MeshRevocation> revocations) = Trust.Capture();
            byte[] exported = Credentials.ExportKey();
            byte[]? plain = null;
            try
            {
                StoredIdentity stored = new(
                    Credentials.NodeId,
                    Convert.ToBase64String(exported),
                    Convert.ToBase64String(Credentials.NodeCertificate.RawData),
                    [.. records.Select(record => new StoredPeer(
                        record.NodeId, record.NodeName, Convert.ToBase64String(record.NodeCertificate),
                        record.Source, record.EnrolledAtUtc, record.OrganizationId, record.LayoutId))],
                    [.. revocations.Select(revocation => new StoredRevocation(
                        revocation.NodeId, revocation.Fingerprint, revocation.RevokedAtUtc))]);
                plain = JsonSerializer.SerializeToUtf8Bytes(stored, Json);
                // The layout is magic (8), nonce (12), ciphertext (same length as plain) and tag
                // (16). For example, 1,000 bytes of JSON give a 1,036-byte file.
                byte[] envelope = new byte[Magic.Length + 12 + plain.Length + AesGcm.TagByteSizes.MaxSize];
                Magic.CopyTo(envelope, 0);
                // A new random nonce is drawn for every save, because a GCM nonce must not repeat
                // under one key.
                RandomNumberGenerator.Fill(envelope.AsSpan(Magic.Length, 12));
                using (AesGcm gcm = new(rootKey, AesGcm.TagByteSizes.MaxSize))
                {
                    gcm.Encrypt(
                        envelope.AsSpan(Magic.Length, 12), plain,
                        envelope.AsSpan(Magic.Length + 12, plain.Length),
                        envelope.AsSpan(Magic.Length + 12 + plain.Length, AesGcm.TagByteSizes.MaxSize),
                        AssociatedData(Credentials.NodeId));
                }
                // A leftover pending file is deleted first because CreateNew throws when the file
                // already exists.
                string pending = path + ".pending";
                if (File.Exists(pending))
                {
                    File.Delete(pending);
                }
                using (var output = WorkingStoreFiles.OpenPrivate(pending, FileMode.CreateNew))
                {
                    output.Write(envelope);
                    output.Flush(flushToDisk: true);
                }
                WorkingImportPersistence.ReplaceFile(pending, path);
                // Flushing the directory makes the replacement itself durable, not only the file
                // contents.
                WorkingImportPersistence.FlushDirectory(Path.GetDirectoryName(path));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or InvalidDataException)
            {
                // Failures of these three exception types are only logged; any other exception
                // propagates to whoever triggered the save.
                RuntimeTrace.Write("mesh identity: save failed (" + exception.GetType().Name + ")");
            }
            finally
            {
                CryptographicOperations.ZeroMemory(exported);
                if (plain is not null)
                {
                    CryptographicOperations.ZeroMemory(plain);
                }
            }
        }
    }

    /// <summary>
    /// Opens the stored identity with the root key. Anything that does not open cleanly (too
    /// large, wrong magic, a failed tag, another node's id, unreadable JSON or key material)
    /// gives null, and the caller moves the file aside.
    /// </summary>
    private static MeshIdentityCustody? TryRead(string file, Guid nodeId, byte[] key)
    {
        // The decrypted JSON is zeroed in the outer finally on every path, including failures.
        byte[]? plain = null;
        try
        {
            byte[] envelope;
            using (var input = File.OpenRead(file))
            {
                // The length is checked before the buffer is allocated.
                if (input.Length > MaximumFileBytes)
                {
                    return null;
                }
                envelope = new byte[input.Length];
                input.ReadExactly(envelope);
            }
            int tag = AesGcm.TagByteSizes.MaxSize;
            // The minimum is 8 + 12 + 16 = 36 bytes, which is an envelope with empty ciphertext.
            if (envelope.Length < Magic.Length + 12 + tag || !envelope.AsSpan(0, Magic.Length).SequenceEqual(Magic))
            {
                return null;
            }
            // Everything between the nonce and the trailing tag is ciphertext. For example, a
            // 1,036-byte file gives 1,000 bytes.
            int length = envelope.Length - Magic.Length - 12 - tag;
            plain = new byte[length];
            using (AesGcm gcm = new(key, tag))
            {
                // A wrong key, altered bytes or a different node id in the associated data all
                // make Decrypt throw CryptographicException, which is caught below and gives null.
                gcm.Decrypt(
                    envelope.AsSpan(Magic.Length, 12),
                    envelope.AsSpan(Magic.Length + 12, length),
                    envelope.AsSpan(Magic.Length + 12 + length, tag),
                    plain,
                    AssociatedData(nodeId));
            }
            StoredIdentity? stored = JsonSerializer.Deserialize<StoredIdentity>(plain, Json);
            // The node id inside the plaintext must match the requested node, as well as the
            // associated data.
            if (stored is null || stored.NodeId != nodeId)
            {
                return null;
            }
            // The decoded key bytes are zeroed after Restore, whether it succeeds or throws.
            byte[] pkcs8 = Convert.FromBase64String(stored.Key);
            try
            {
                MeshNodeCredentials credentials = MeshNodeCredentials.Restore(
                    nodeId, pkcs8, Convert.FromBase64String(stored.Certificate));
                // Arrays missing from the JSON come back as default and are treated as empty. Each
                // peer's fingerprint is recomputed from its certificate bytes rather than read
                // from the file.
                MeshTrustStore trust = new(
                    (stored.Trusted.IsDefault ? [] : stored.Trusted).Select(peer => Convert.FromBase64String(peer.Certificate) is var der
                        ? new MeshTrustRecord(peer.NodeId, peer.NodeName, der, MeshCertificates.Fingerprint(der),
                        peer.Source, peer.EnrolledAtUtc, peer.OrganizationId, peer.LayoutId) : null!),
                    (stored.Revoked.IsDefault ? [] : stored.Revoked).Select(revocation => new MeshRevocation(
                        revocation.NodeId, revocation.Fingerprint, revocation.RevokedAtUtc)));
                // The caller's key array becomes this instance's rootKey, so OpenAsync must not
                // zero it afterwards.
                return new MeshIdentityCustody(credentials, trust, "os_key_store", null, file, key);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(pkcs8);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException
            or CryptographicException or JsonException or FormatException or ArgumentException
            or InvalidDataException or NotSupportedException)
        {
            // Only these exception types are turned into null; any other type propagates out of
            // OpenAsync.
            RuntimeTrace.Write("mesh identity: stored identity unreadable (" + exception.GetType().Name + ")");
            return null;
        }
        finally
        {
            if (plain is not null)
            {
                CryptographicOperations.ZeroMemory(plain);
            }
        }
    }

    /// <summary>
    /// A second call returns early. The root key is zeroed under the lock, so it cannot change
    /// during a save already in progress.
    /// </summary>
    public void Dispose()
    {
        lock (saveGate)
        {
            if (disposed)
            {
                return;
            }
            disposed = true;
            if (rootKey is not null)
            {
                CryptographicOperations.ZeroMemory(rootKey);
            }
        }
        Credentials.Dispose();
    }

    /// <summary>
    /// The plaintext shape of the file: Key and each Certificate are Base64 strings, and property
    /// names follow the snake_case policy.
    /// </summary>
    private sealed record StoredIdentity(
        Guid NodeId, string Key, string Certificate,
        ImmutableArray<StoredPeer> Trusted, ImmutableArray<StoredRevocation> Revoked);
    private sealed record StoredPeer(
        Guid NodeId, string NodeName, string Certificate,
        string Source, DateTimeOffset EnrolledAtUtc,
        Guid? OrganizationId, Guid? LayoutId);
    private sealed record StoredRevocation(
        Guid NodeId, string Fingerprint, DateTimeOffset RevokedAtUtc);
}
