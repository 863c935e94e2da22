/*
 * Keeps a broker TLS identity on disk. Open creates or reopens three files in a private
 * subdirectory of an absolute runtime root: a certificate PEM, a PKCS#8 key PEM and a six-digit
 * pairing pin. A reopened key is checked against its certificate. The PEM text and fingerprint
 * stay in memory, and the certificate with its private key is built only when GetOrLoadCertificate
 * runs, through a replaceable loader that defaults to LoadRuntimeCertificate. Two locks coordinate
 * that lazy load with Dispose: loadGate lets one load run at a time, while stateGate guards the
 * cached certificate and the disposed flag.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RenvaTor.Runtime.Core.MicroNodes;

/// <summary>
/// Durable broker identity and pairing code under a private directory below
/// the runtime root. Every file is size-bounded and opened through the private
/// working-store helpers; the private certificate is loaded lazily and once.
/// </summary>
internal sealed class MicroNodeServerIdentityStore : IDisposable
{
    /// <summary>Namespace below the runtime root storing private broker material.</summary>
    internal const string DirectoryName = "micro-node-tls";

    private const string CertificateFileName = "broker.crt";
    private const string KeyFileName = "broker.key";
    private const string PinFileName = "pairing.pin";
    /// <summary>
    /// Upper bound of 16 KiB on every file read or written here, the pin included; ReadPrivate and
    /// WritePrivate both reject empty content and anything larger.
    /// </summary>
    private const int MaximumPemBytes = 16 * 1024;

    private readonly string certificatePem;
    private readonly string keyPem;
    /// <summary>
    /// Turns the certificate PEM and key PEM into a certificate with a private key; it is invoked
    /// once per successful load and again after any failed load.
    /// </summary>
    private readonly Func<string, string, X509Certificate2> loadPrivateCertificate;
    private readonly object stateGate = new();
    /// <summary>
    /// Held for the whole load so concurrent callers wait for one load instead of running the
    /// loader in parallel; stateGate is taken only briefly inside it.
    /// </summary>
    private readonly object loadGate = new();
    /// <summary>
    /// Null until a load succeeds, and null again after Dispose.
    /// </summary>
    private X509Certificate2? certificate;
    /// <summary>
    /// Counts loader invocations, failed ones included, and is read through Volatile.Read by the
    /// property below.
    /// </summary>
    private int privateCertificateLoadAttempts;
    private bool disposed;

    private MicroNodeServerIdentityStore(
        string certificatePem,
        string keyPem,
        string fingerprint,
        string pin,
        bool freshCertificateWasPublicOnly,
        Func<string, string, X509Certificate2> loadPrivateCertificate)
    {
        this.certificatePem = certificatePem;
        this.keyPem = keyPem;
        this.loadPrivateCertificate = loadPrivateCertificate;
        FreshCertificateWasPublicOnly = freshCertificateWasPublicOnly;
        // Passes the lazy loader rather than a certificate, so no private certificate is built
        // until that delegate is invoked.
        Identity = new MicroNodeServerIdentity(GetOrLoadCertificate, fingerprint, certificatePem);
        PairingPin = pin;
    }

    internal MicroNodeServerIdentity Identity { get; }

    internal string PairingPin { get; }

    internal bool FreshCertificateWasPublicOnly { get; }

    internal bool IsPrivateCertificateLoaded
    {
        get
        {
            lock (stateGate)
            {
                return certificate is not null && !disposed;
            }
        }
    }

    internal int PrivateCertificateLoadAttempts => Volatile.Read(ref privateCertificateLoadAttempts);

    /// <summary>Creates or reopens broker material under the existing runtime root.</summary>
    internal static MicroNodeServerIdentityStore Open(
        string runtimeRoot,
        Func<string, string, X509Certificate2>? loadPrivateCertificate = null,
        Action<X509Certificate2>? observeFreshCertificate = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);
        // A relative root would resolve against the current directory, so only fully qualified
        // paths are accepted.
        if (!Path.IsPathFullyQualified(runtimeRoot))
        {
            throw new ArgumentException("micro_node_identity_absolute_root_required");
        }

        var directory = Path.Combine(runtimeRoot, DirectoryName);
        PrivateDirectoryPublication.CreatePrivate(directory);
        WorkingStoreFiles.RequireDirectory(directory);

        var certificatePath = Path.Combine(directory, CertificateFileName);
        var keyPath = Path.Combine(directory, KeyFileName);
        var pinPath = Path.Combine(directory, PinFileName);
        var certificateExists = File.Exists(certificatePath);
        // Certificate and key must both exist or both be missing; a lone file of either kind is
        // rejected as incomplete rather than regenerated.
        if (certificateExists != File.Exists(keyPath))
        {
            throw new InvalidDataException("micro_node_identity_incomplete");
        }

        string certificatePem;
        string keyPem;
        string fingerprint;
        var freshCertificateWasPublicOnly = false;
        if (certificateExists)
        {
            certificatePem = ReadPrivate(certificatePath);
            keyPem = ReadPrivate(keyPath);
            // A reopened pair must have a key whose public half matches the certificate before its
            // fingerprint is used.
            fingerprint = ValidateMaterialAndGetFingerprint(certificatePem, keyPem);
        }
        else
        {
            (certificatePem, keyPem, fingerprint, freshCertificateWasPublicOnly) =
                CreateMaterial(observeFreshCertificate);
            // WritePrivate opens with CreateNew, so an existing file makes the write fail instead
            // of being overwritten.
            WritePrivate(certificatePath, certificatePem);
            try
            {
                WritePrivate(keyPath, keyPem);
            }
            catch
            {
                // A certificate without its key is unusable; remove it so the
                // next open re-creates the pair, then fail.
                try { File.Delete(certificatePath); } catch (IOException) { }
                throw;
            }
        }

        string pin;
        if (File.Exists(pinPath))
        {
            // Trimmed so surrounding whitespace such as a trailing newline does not fail the pin
            // check.
            pin = ReadPrivate(pinPath).Trim();
            if (!MicroNodeCredential.IsValidPairingPin(pin))
            {
                throw new InvalidDataException("micro_node_pairing_pin_invalid");
            }
        }
        else
        {
            // The upper bound is exclusive, giving 0 to 999999; D6 zero-pads, so 4217 becomes
            // "004217".
            pin = RandomNumberGenerator.GetInt32(0, 1_000_000)
                .ToString("D6", System.Globalization.CultureInfo.InvariantCulture);
            WritePrivate(pinPath, pin);
        }

        return new MicroNodeServerIdentityStore(
            certificatePem,
            keyPem,
            fingerprint,
            pin,
            freshCertificateWasPublicOnly,
            loadPrivateCertificate ?? LoadRuntimeCertificate);
    }

    /// <summary>
    /// Returns the cached private certificate, or loads it once under loadGate; throws
    /// ObjectDisposedException once Dispose has run.
    /// </summary>
    private X509Certificate2 GetOrLoadCertificate()
    {
        lock (stateGate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            if (certificate is not null)
            {
                return certificate;
            }
        }

        // Slow path: re-check under both locks, because another thread may have finished a load or
        // disposed the store while this one waited on loadGate.
        lock (loadGate)
        {
            lock (stateGate)
            {
                ObjectDisposedException.ThrowIf(disposed, this);
                if (certificate is not null)
                {
                    return certificate;
                }
            }

            Interlocked.Increment(ref privateCertificateLoadAttempts);
            // The loader runs outside stateGate so IsPrivateCertificateLoaded and Dispose are not
            // blocked by it; if it throws, certificate stays null and the next call tries again.
            var loaded = loadPrivateCertificate(certificatePem, keyPem);
            // A result without a private key cannot serve as the private identity, so it is
            // disposed and rejected.
            if (loaded is null || !loaded.HasPrivateKey)
            {
                loaded?.Dispose();
                throw new CryptographicException("micro_node_identity_private_key_required");
            }

            lock (stateGate)
            {
                // Dispose may have run during the load; the new certificate is then disposed here
                // because nothing else holds it.
                if (disposed)
                {
                    loaded.Dispose();
                    throw new ObjectDisposedException(nameof(MicroNodeServerIdentityStore));
                }

                certificate = loaded;
                return loaded;
            }
        }
    }

    private static (string Certificate, string Key, string Fingerprint, bool FreshCertificateWasPublicOnly)
        CreateMaterial(Action<X509Certificate2>? observeFreshCertificate = null)
    {
        // A 2048-bit RSA key signs a self-signed certificate that is valid from one day before now
        // for ten years, so a peer whose clock runs slightly behind still accepts it.
        using var rsa = RSA.Create(2048);
        var request = new CertificateRequest(
            new X500DistinguishedName("CN=RenvaTor Micro-Node Broker"),
            rsa,
            HashAlgorithmName.SHA256,
            RSASignaturePadding.Pkcs1);
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            new OidCollection
            {
                new("1.3.6.1.5.5.7.3.1"),
                new("1.3.6.1.5.5.7.3.2")
            },
            true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(request.PublicKey, false));
        var sanBuilder = new SubjectAlternativeNameBuilder();
        // Falls back to a fixed DNS name when the machine name is blank.
        sanBuilder.AddDnsName(string.IsNullOrWhiteSpace(Environment.MachineName)
            ? "renvator"
            : Environment.MachineName.Trim());
        request.CertificateExtensions.Add(sanBuilder.Build(critical: false));
        Span<byte> serial = stackalloc byte[16];
        RandomNumberGenerator.Fill(serial);
        // Clearing the top bit keeps the serial positive under DER integer encoding, and forcing a
        // nonzero first byte keeps all 16 bytes significant.
        serial[0] &= 0x7F;
        if (serial[0] == 0)
        {
            serial[0] = 1;
        }

        var now = DateTimeOffset.UtcNow;
        using var unsigned = request.Create(
            request.SubjectName,
            X509SignatureGenerator.CreateForRSA(rsa, RSASignaturePadding.Pkcs1),
            now.AddDays(-1),
            now.AddYears(10),
            serial);
        // The observer sees the certificate before the private-attachment check below runs.
        observeFreshCertificate?.Invoke(unsigned);
        if (unsigned.HasPrivateKey)
        {
            throw new CryptographicException("micro_node_identity_unexpected_private_attachment");
        }

        // Certificate and key are exported as separate PEM texts, and the using declarations
        // dispose the RSA key and certificate objects when the method returns.
        return (unsigned.ExportCertificatePem(), rsa.ExportPkcs8PrivateKeyPem(),
            MicroNodeCertificates.Fingerprint(unsigned), !unsigned.HasPrivateKey);
    }

    /// <summary>
    /// Rejects a key that lacks private factors, or whose modulus or exponent differs from the
    /// certificate's public key. FixedTimeEquals also returns false when lengths differ, for
    /// example a 2048-bit key checked against a 3072-bit certificate.
    /// </summary>
    private static string ValidateMaterialAndGetFingerprint(string certificatePem, string keyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(keyPem.AsSpan());
        using var public_cert = X509CertificateLoader.LoadCertificate(Encoding.ASCII.GetBytes(certificatePem));
        using var certKey = public_cert.GetRSAPublicKey() ?? throw new CryptographicException("micro_node_identity_material_invalid");
        var certParams = certKey.ExportParameters(includePrivateParameters: false);
        var keyParams = rsa.ExportParameters(includePrivateParameters: true);
        try
        {
            if (keyParams.D is not { Length: > 0 }
                || keyParams.P is not { Length: > 0 }
                || keyParams.Q is not { Length: > 0 }
                || !CryptographicOperations.FixedTimeEquals(certParams.Modulus, keyParams.Modulus)
                || !CryptographicOperations.FixedTimeEquals(certParams.Exponent, keyParams.Exponent))
            {
                throw new CryptographicException("micro_node_identity_material_invalid");
            }
        }
        finally
        {
            // ExportParameters returns private factors in new managed arrays; they are zeroed
            // whether or not validation passed.
            ZeroBytes(keyParams.D);
            ZeroBytes(keyParams.P);
            ZeroBytes(keyParams.Q);
            ZeroBytes(keyParams.DP);
            ZeroBytes(keyParams.DQ);
            ZeroBytes(keyParams.InverseQ);
        }

        return MicroNodeCertificates.Fingerprint(public_cert);
    }

    private static void ZeroBytes(byte[]? buffer)
    {
        if (buffer is { Length: > 0 })
        {
            CryptographicOperations.ZeroMemory(buffer);
        }
    }

    /// <summary>
    /// Binds the private key and reloads it through a password-protected PKCS#12
    /// export, using an ephemeral key set on Linux; the export buffer is zeroed afterwards.
    /// </summary>
    internal static X509Certificate2 LoadRuntimeCertificate(string certificatePem, string keyPem)
    {
        using var rsa = RSA.Create();
        rsa.ImportFromPem(keyPem.AsSpan());
        using var publicCertificate = X509CertificateLoader.LoadCertificate(Encoding.ASCII.GetBytes(certificatePem));
        using var bound = publicCertificate.CopyWithPrivateKey(rsa);
        // Sixteen random bytes become a 32-character hex password used only for this in-memory
        // export.
        var disposable = RandomNumberGenerator.GetBytes(16);
        var password = Convert.ToHexString(disposable);
        var export = bound.ExportPkcs12(Pkcs12ExportPbeParameters.Pbes2Aes256Sha256, password);
        try
        {
            // The reloaded certificate does not depend on rsa or bound, which are disposed when
            // this method returns; on Linux the ephemeral key set keeps the imported key in memory
            // instead of persisting it.
            var flags = OperatingSystem.IsLinux()
                ? X509KeyStorageFlags.EphemeralKeySet
                : X509KeyStorageFlags.DefaultKeySet;
            return X509CertificateLoader.LoadPkcs12(export, password, flags);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(export);
        }
    }

    private static string ReadPrivate(string path)
    {
        // Reads a whole private file as ASCII after the working-store checks on the path and the
        // open handle.
        WorkingStoreFiles.RequireFile(path);
        using var file = WorkingStoreFiles.OpenPrivate(path, FileMode.Open);
        WorkingStoreFiles.RequireOpenFile(file);
        // Length is checked before allocation, so an oversized file cannot force a large buffer; 0
        // bytes or more than 16384 bytes is rejected.
        if (file.Length is <= 0 or > MaximumPemBytes)
        {
            throw new InvalidDataException("micro_node_identity_material_invalid");
        }

        var bytes = new byte[(int)file.Length];
        file.ReadExactly(bytes);
        return Encoding.ASCII.GetString(bytes);
    }

    private static void WritePrivate(string path, string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        if (bytes.Length <= 0 || bytes.Length > MaximumPemBytes)
        {
            throw new InvalidDataException("micro_node_identity_material_invalid");
        }

        using var file = WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew);
        file.Write(bytes, 0, bytes.Length);
        // Flushed through to disk before returning, so the material is durable before Open moves
        // on to the next file.
        file.Flush(flushToDisk: true);
        WorkingStoreFiles.RequireOpenFile(file);
    }

    public void Dispose()
    {
        X509Certificate2? disposable;
        lock (stateGate)
        {
            if (disposed)
            {
                return;
            }

            // Idempotent: the flag is set and the cached certificate is detached under the lock,
            // then disposed outside it; later GetOrLoadCertificate calls throw
            // ObjectDisposedException.
            disposed = true;
            disposable = certificate;
            certificate = null;
        }

        disposable?.Dispose();
    }
}
