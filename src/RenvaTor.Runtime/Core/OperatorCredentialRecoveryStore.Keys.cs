/*
 * Holds the status of a root key lookup with a private copy of the key bytes; Dispose zeroes that
 * copy, and ToString shows only the status, leaving the key and failure reason out.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core;

internal sealed class CredentialRootKeyResult : IDisposable
{
    private readonly byte[] key;

    internal CredentialRootKeyStatus Status { get; }
    internal ReadOnlyMemory<byte> Key => key;
    internal string? FailureReason { get; }

    internal CredentialRootKeyResult(CredentialRootKeyStatus status, ReadOnlySpan<byte> key = default, string? failureReason = null)
    {
        Status = status;
        // Copying lets the caller clear its own span; when no key is given the array is empty.
        this.key = key.ToArray();
        FailureReason = failureReason;
    }

    public void Dispose() => CryptographicOperations.ZeroMemory(key);
    public override string ToString() => $"CredentialRootKeyResult {{ Status = {Status} }}";
}
