/*
 * Derives the key and the two HMAC proofs for pairing mesh nodes. Key hashes a labelled context
 * with the premaster bytes from MeshSrp.Pad. Transcript flattens both nodes' ids, fingerprints,
 * salt and public values into one byte string. ClientProof and ServerProof MAC that string under
 * the key. Equal checks a base64 proof offered by the peer against the expected one.
 */
using System.Numerics;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core.Mesh;

/// <summary>Proof material for pairing two mesh nodes over a shared secret.</summary>
internal static class MeshPairingProof
{
    internal const string Label = "rsp-mesh-pair-v1";

    /// <summary>
    /// Organization and layout ids are appended in hyphenated D form only when both are present; if
    /// either is null, the identity is just the label and source.
    /// </summary>
    internal static string Identity(
        string source,
        Guid? organizationId,
        Guid? layoutId) =>
        organizationId is { } organization && layoutId is { } layout
            ? $"{Label}|{source}|{organization:D}|{layout:D}"
            : $"{Label}|{source}";

    internal static byte[] Key(MeshSrp.Group group, BigInteger premaster)
    {
        // The label and the "key" tag put domain separation in front of the padded premaster, so
        // this hash differs from other SHA-256 uses of the same secret.
        var context = Encoding.UTF8.GetBytes($"{Label}|key|");
        var secret = MeshSrp.Pad(group, premaster);
        var input = new byte[context.Length + secret.Length];
        var offset = 0;
        context.CopyTo(input, offset);
        offset += context.Length;
        secret.CopyTo(input, offset);
        offset += secret.Length;
        return SHA256.HashData(input);
    }

    internal sealed record Transcript(
        string Identity,
        Guid ClientNodeId,
        Guid ServerNodeId,
        string ClientNodeFingerprint,
        string ServerNodeFingerprint,
        string ClientTlsFingerprint,
        string ServerTlsFingerprint,
        string Salt,
        string ClientPublic,
        string ServerPublic)
    {
        /// <summary>
        /// Both nodes must build these fields in this exact order, or their proofs will not match.
        /// </summary>
        internal byte[] Bytes() => Encoding.UTF8.GetBytes(string.Join(
            '|',
            Label,
            Identity,
            ClientNodeId.ToString("D"),
            ServerNodeId.ToString("D"),
            ClientNodeFingerprint,
            ServerNodeFingerprint,
            ClientTlsFingerprint,
            ServerTlsFingerprint,
            Salt,
            ClientPublic,
            ServerPublic));
    }

    internal static byte[] ClientProof(byte[] key, Transcript transcript)
    {
        // The "client|" and "server|" prefixes make the two proofs differ even with the same key
        // and transcript.
        var context = Encoding.UTF8.GetBytes("client|");
        var input = new byte[context.Length + transcript.Bytes().Length];
        var offset = 0;
        context.CopyTo(input, offset);
        offset += context.Length;
        transcript.Bytes().CopyTo(input, offset);
        offset += transcript.Bytes().Length;
        return HMACSHA256.HashData(key, input);
    }

    internal static byte[] ServerProof(byte[] key, Transcript transcript)
    {
        var context = Encoding.UTF8.GetBytes("server|");
        var input = new byte[context.Length + transcript.Bytes().Length];
        var offset = 0;
        context.CopyTo(input, offset);
        offset += context.Length;
        transcript.Bytes().CopyTo(input, offset);
        offset += transcript.Bytes().Length;
        return HMACSHA256.HashData(key, input);
    }

    internal static bool Equal(ReadOnlySpan<byte> expected, string offeredBase64)
    {
        byte[] offered;
        // Malformed base64 counts as a mismatch instead of throwing.
        try { offered = Convert.FromBase64String(offeredBase64); }
        catch (FormatException) { return false; }
        return offered.Length == expected.Length && CryptographicOperations.FixedTimeEquals(expected, offered);
    }
}
