using System.Buffers.Binary;
using System.IO.Compression;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core;

public static class RspkgEnvelopeReader
{
    /// <summary>
    /// Equals 528 MiB.
    /// </summary>
    public const int MaximumPackageBytes = 553_648_128;

    internal const string SignatureInvalidMessage = "Package signature is invalid.";

    internal const string TruncatedPrefix = "Truncated ";

    private static void RequireHash(ReadOnlySpan<byte> bytes, ReadOnlySpan<byte> expected, string message)
    {
        byte[] actual = SHA256.HashData(bytes);
        // Fixed-time comparison keeps timing from showing how many hash bytes match; any mismatch
        // throws.
        if (expected.Length != actual.Length || !CryptographicOperations.FixedTimeEquals(actual, expected))
            throw new CryptographicException(message);
    }
}
