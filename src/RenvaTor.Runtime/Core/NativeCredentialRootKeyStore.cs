using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The platform key store for credential root keys: each scope's 32-byte key is kept under the
/// user's local application data. On Windows it is protected with current-user DPAPI (the scope is
/// the entropy, so a key file copied to another scope or user does not open). Elsewhere, as the
/// install identity is there, it is a plain file only its owner may read (directory 0700, file 0600).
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
                var path = PathFor(keyScope);
                try
                {
                    if (!OperatingSystem.IsWindows())
                    {
                        WriteOwnerOnly(path, plain);
                        return new(CredentialRootKeyStatus.Available, plain);
                    }
                    var entropy = Entropy(keyScope);
                    var protectedKey = PlatformReceiptProtection.Transform(plain, true, entropy, "RenvaTorDesktop credential root key");
                    Directory.CreateDirectory(directory);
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
            plain = OperatingSystem.IsWindows()
                ? PlatformReceiptProtection.Transform(protectedKey, false, Entropy(keyScope), "RenvaTorDesktop credential root key")
                : protectedKey;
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

    /// <summary>
    /// Off Windows: the key is written whole to a private temporary file in the owner-only directory
    /// and then linked into place without replacing, so no reader sees a part-written key and a key
    /// another process wrote in between wins (the move then fails and that key is read instead).
    /// </summary>
    [UnsupportedOSPlatform("windows")]
    private void WriteOwnerOnly(string path, byte[] key)
    {
        Directory.CreateDirectory(directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = new FileStream(temporary, new FileStreamOptions
            {
                Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None,
                UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
            }))
            {
                stream.Write(key);
                stream.Flush(flushToDisk: true);
            }
            File.Move(temporary, path, overwrite: false);
        }
        finally { File.Delete(temporary); }
    }

    private string PathFor(string keyScope)
        => Path.Combine(directory, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(keyScope))) + ".key");

    private static byte[] Entropy(string keyScope) => Encoding.UTF8.GetBytes("RenvaTorDesktop.credential-root-key\n" + keyScope);
}
