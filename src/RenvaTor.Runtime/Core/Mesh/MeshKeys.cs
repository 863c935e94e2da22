using System.Collections.Concurrent;
using System.Linq;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts.Mesh;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>
/// The local mesh-operate signer: one ECDSA P-256 key held for the process, whose public half
/// peers pin while paired.
/// </summary>
internal sealed class EcdsaMeshSigner : IMeshSigner, IDisposable
{
    private readonly ECDsa key;

    internal EcdsaMeshSigner(ECDsa key)
    {
        this.key = key ?? throw new ArgumentNullException(nameof(key));
        // KeySize 256 is the check used for P-256; other sizes are refused before a fingerprint is
        // taken.
        if (key.KeySize != 256)
        {
            throw new ArgumentException("A mesh signing key is ECDSA P-256.", nameof(key));
        }

        Fingerprint = FingerprintOf(key);
    }

    public string Fingerprint { get; }

    public byte[] Sign(ReadOnlySpan<byte> data) =>
        key.SignData(data, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);

    /// <summary>
    /// The fingerprint is lowercase hex of SHA-256 over the public key info, 64 characters, so
    /// equal keys give equal strings.
    /// </summary>
    internal static string FingerprintOf(ECDsa key) =>
        Convert.ToHexStringLower(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));

    public void Dispose() => key.Dispose();
}

/// <summary>
/// The peer public keys a node currently trusts: fingerprint → (node id, key), bound while the
/// peer is paired and dropped on revoke.
/// </summary>
/// <remarks>
/// A node verifies an operate certificate with the key pinned for the node it names, never with
/// a key it reads out of the record itself: quorum over self-attesting keys would prove nothing,
/// and a key learned from one peer could not speak for another. Pinning binds fingerprint and
/// node id by key, so a registration that reuses a fingerprint under a different node id cannot
/// widen what was pinned — it fails instead of replacing.
/// </remarks>
internal sealed class MeshPeerKeyring : IMeshPeerVerifier, IDisposable
{
    private readonly ConcurrentDictionary<string, Peer> peers = new(StringComparer.Ordinal);

    /// <summary>Pins a peer's key and returns its fingerprint.</summary>
    internal string Register(Guid nodeId, ReadOnlySpan<byte> subjectPublicKeyInfo)
    {
        if (nodeId == Guid.Empty)
        {
            throw new ArgumentException("A paired peer needs its node id.", nameof(nodeId));
        }

        var key = ECDsa.Create();
        try
        {
            key.ImportSubjectPublicKeyInfo(subjectPublicKeyInfo, out _);
            if (key.KeySize != 256)
            {
                throw new ArgumentException("A mesh signing key is ECDSA P-256.");
            }

            var fingerprint = EcdsaMeshSigner.FingerprintOf(key);
            // On a race or repeat registration the first pinned peer wins; a later key for the
            // same fingerprint is discarded.
            var stored = peers.GetOrAdd(fingerprint, new Peer(nodeId, key));
            if (!ReferenceEquals(stored.Key, key))
            {
                // Only the losing key is disposed; the stored key stays owned by the keyring until
                // revoke.
                key.Dispose();
            }

            // The same key under the same node id returns its fingerprint again; under another
            // node id it throws and the pin is unchanged.
            return stored.NodeId == nodeId
                ? fingerprint
                : throw new InvalidOperationException("The fingerprint is already paired with another node.");
        }
        catch
        {
            // This also runs after the mismatch throw, when the key was already disposed above;
            // disposing an ECDsa twice is harmless.
            key.Dispose();
            throw;
        }
    }

    /// <summary>Drops a pinned key; returns false for a key that was never pinned.</summary>
    internal bool Revoke(string fingerprint)
    {
        if (!peers.TryRemove(fingerprint, out var peer))
        {
            return false;
        }

        // A verification already holding the key finishes first; later lookups find nothing.
        lock (peer)
        {
            peer.Key.Dispose();
        }

        return true;
    }

    public bool Verify(Guid nodeId, string fingerprint, ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // The node id must match the pinned one, so a known key cannot vouch for a different node.
        if (fingerprint is null ||
            !peers.TryGetValue(fingerprint, out var peer) ||
            peer.NodeId != nodeId)
        {
            return false;
        }

        lock (peer)
        {
            try
            {
                return peer.Key.VerifyData(
                    data,
                    signature,
                    HashAlgorithmName.SHA256,
                    DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
            }
            catch (ObjectDisposedException)
            {
                // Revoked while the verification was queued: the caller's answer is the same
                // as for a key that was never trusted.
                return false;
            }
        }
    }

    public void Dispose()
    {
        // A snapshot of the keys lets revoke remove entries while the loop runs.
        foreach (var fingerprint in peers.Keys.ToArray())
        {
            _ = Revoke(fingerprint);
        }
    }

    private sealed class Peer(Guid nodeId, ECDsa key)
    {
        internal Guid NodeId { get; } = nodeId;

        internal ECDsa Key { get; } = key;
    }
}
