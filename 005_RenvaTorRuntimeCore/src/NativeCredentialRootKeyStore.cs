using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The platform key store for credential root keys: on Windows each scope's 32-byte key is kept
/// under the user's local application data, protected with current-user DPAPI (the scope is the
/// entropy, so a key file copied to another scope or user does not open). No other platform offers
/// a current-user key store this runtime can reach without a prompt, so there every request answers
/// Unavailable and callers fall back as they do for any unavailable key.
/// </summary>
internal sealed class NativeCredentialRootKeyStore : ICredentialRootKeyStore
{
    private const int KeyLength = 32;
    private const int MaximumProtectedLength = 4096;
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly string directory;

    internal NativeCredentialRootKeyStore(string? directory = null)
    {
        this.directory = directory ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "RenvaTorDesktop", "credential-root-keys");
    }

    public async Task<CredentialRootKeyResult> ReadAsync(string keyScope, CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyScope);
        if (!OperatingSystem.IsWindows())
            return new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_store_unsupported");
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try { return ReadCore(keyScope); }
        finally { Gate.Release(); }
    }

    public async Task<CredentialRootKeyResult> CreateIfMissingAsync(string keyScope, ReadOnlyMemory<byte> proposedKey,
        CancellationToken cancellationToken = default)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(keyScope);
        if (proposedKey.Length != KeyLength)
            throw new ArgumentException("A 256-bit key is required.", nameof(proposedKey));
        if (!OperatingSystem.IsWindows())
            return new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_store_unsupported");
        await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            // An existing key always wins over the proposal, so two openers agree on one key.
            var existing = ReadCore(keyScope);
            if (existing.Status != CredentialRootKeyStatus.Missing) return existing;
            existing.Dispose();
            var plain = proposedKey.ToArray();
            try
            {
                var entropy = Entropy(keyScope);
                var protectedKey = PlatformReceiptProtection.Transform(plain, true, entropy, "RenvaTorDesktop credential root key");
                Directory.CreateDirectory(directory);
                var path = PathFor(keyScope);
                try
                {
                    // CreateNew refuses to replace a key another process wrote in between; that key
                    // is then read and returned instead.
                    using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        stream.Write(protectedKey);
                        stream.Flush(flushToDisk: true);
                    }
                }
                catch (IOException) when (File.Exists(path))
                {
                    return ReadCore(keyScope);
                }
                return new(CredentialRootKeyStatus.Available, plain);
            }
            catch (Exception exception) when (exception is CryptographicException or IOException or UnauthorizedAccessException)
            {
                return new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_store_failed");
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        finally { Gate.Release(); }
    }

    private CredentialRootKeyResult ReadCore(string keyScope)
    {
        var path = PathFor(keyScope);
        byte[] protectedKey;
        try
        {
            var info = new FileInfo(path);
            if (!info.Exists) return new(CredentialRootKeyStatus.Missing);
            if (info.Length is 0 or > MaximumProtectedLength)
                return new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_invalid");
            protectedKey = File.ReadAllBytes(path);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_store_failed");
        }

        byte[]? plain = null;
        try
        {
            plain = PlatformReceiptProtection.Transform(protectedKey, false, Entropy(keyScope), "RenvaTorDesktop credential root key");
            return plain.Length == KeyLength
                ? new(CredentialRootKeyStatus.Available, plain)
                : new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_invalid");
        }
        catch (CryptographicException)
        {
            return new(CredentialRootKeyStatus.Unavailable, failureReason: "credential_root_key_unreadable");
        }
        finally
        {
            if (plain is not null) CryptographicOperations.ZeroMemory(plain);
        }
    }

    private string PathFor(string keyScope)
        => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyScope))) + ".key");

    private static byte[] Entropy(string keyScope) => Encoding.UTF8.GetBytes("RenvaTorDesktop.credential-root-key\n" + keyScope);
}
