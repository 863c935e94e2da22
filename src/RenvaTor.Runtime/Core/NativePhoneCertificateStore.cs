/*
 * Keeps a self-signed certificate and RSA key as two PEM files in a private directory under the
 * runtime root. It creates them on first use and reloads them afterwards. Open either reads both
 * files or, when both are absent, generates fresh material and writes it; a lone file is refused.
 * Both paths then turn the PEM pair into a certificate with a usable private key and expose its
 * SHA-256 hash as uppercase hex. The store owns that certificate and releases it on Dispose, after
 * which Certificate throws.
 */
using System;
using System.Buffers;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace RenvaTor.Runtime.Core;

internal sealed class NativePhoneCertificateStore : IDisposable
{
    internal const string DirectoryName = "phone-tls";
    private const string CertificateFileName = "leaf.crt";
    private const string KeyFileName = "leaf.key";
    /// <summary>
    /// A 16 KiB cap applies to each PEM file both when reading and when writing, and empty content
    /// is rejected on both paths.
    /// </summary>
    private const int MaximumPemBytes = 16 * 1024;
    private X509Certificate2? certificate;
    private bool disposed;

    private NativePhoneCertificateStore(X509Certificate2 certificate, string fingerprint)
    {
        this.certificate = certificate;
        Fingerprint = fingerprint;
    }

    internal string Fingerprint { get; }
    internal X509Certificate2 Certificate
    {
        get
        {
            // Throws after Dispose or once the field is cleared, so callers never receive a
            // released certificate.
            ObjectDisposedException.ThrowIf(disposed || certificate is null, this);
            return certificate;
        }
    }

    internal static NativePhoneCertificateStore Open(
        string runtimeRoot,
        string advertisedHost)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(runtimeRoot);
        ArgumentException.ThrowIfNullOrWhiteSpace(advertisedHost);
        // A relative root would resolve against the current working directory, so only fully
        // qualified roots are accepted.
        if (!Path.IsPathFullyQualified(runtimeRoot))
        {
            throw new ArgumentException("phone_certificate_absolute_root_required");
        }
        string directory = Path.Combine(runtimeRoot, DirectoryName);
        // The directory is made private before any key material is written into it.
        PrivateDirectoryPublication.CreatePrivate(directory);
        WorkingStoreFiles.RequireDirectory(directory);
        string certificatePath = Path.Combine(directory, CertificateFileName);
        string keyPath = Path.Combine(directory, KeyFileName);
        bool hasCertificate = File.Exists(certificatePath);
        bool hasKey = File.Exists(keyPath);
        // Exactly one file present is refused instead of regenerated. New material is created only
        // when both files are missing, so an existing certificate is never silently replaced.
        if (hasCertificate != hasKey)
        {
            throw new InvalidDataException(
                "phone_certificate_material_incomplete");
        }
        string certificatePem;
        string keyPem;
        if (hasCertificate)
        {
            certificatePem = ReadPrivatePem(certificatePath);
            keyPem = ReadPrivatePem(keyPath);
        }
        else
        {
            (certificatePem, keyPem) = CreateMaterial(advertisedHost);
            // The certificate is written first. CreateNew makes either write throw if that file
            // already exists.
            WritePrivatePem(certificatePath, certificatePem);
            try
            {
                WritePrivatePem(keyPath, keyPem);
            }
            catch
            {
                // When the key write fails, the certificate is deleted so the next Open finds no
                // files and regenerates. If the delete itself throws IOException, the lone
                // certificate stays and the next Open refuses it as incomplete.
                try
                {
                    File.Delete(certificatePath);
                }
                catch (IOException)
                {
                    // An interrupted initialization remains fail-closed.
                }
                throw;
            }
        }
        // Generated and stored material go through the same load, so both yield the same kind of
        // certificate and fingerprint.
        return new NativePhoneCertificateStore(
            LoadRuntimeCertificate(certificatePem, keyPem, out string fingerprint),
            fingerprint);
    }

    public void Dispose()
    {
        // A repeated Dispose does nothing.
        if (disposed)
        {
            return;
        }
        disposed = true;
        certificate?.Dispose();
        certificate = null;
    }

    /// <summary>
    /// Creates a 2048-bit RSA key and a self-signed certificate valid from one day before now to
    /// ten years ahead. The backdated start keeps it valid for a peer whose clock runs slightly
    /// behind.
    /// </summary>
    private static (string Certificate, string Key) CreateMaterial(
        string advertisedHost)
    {
        using RSA rsa = RSA.Create(2048);
        CertificateRequest request = new("CN=RenvaTor Native Phone", rsa,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        // Basic constraints mark the certificate as not a certificate authority.
        request.CertificateExtensions.Add(new X509BasicConstraintsExtension(
            false, false, 0, critical: true));
        request.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.KeyEncipherment,
            critical: true));
        request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension(
            [new Oid("1.3.6.1.5.5.7.3.1")], critical: true));
        request.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(
            request.PublicKey, critical: false));
        SubjectAlternativeNameBuilder names = new();
        if (IPAddress.TryParse(advertisedHost, out IPAddress? address))
        {
            names.AddIpAddress(address);
        }
        else
        {
            names.AddDnsName(advertisedHost.Trim());
        }
        request.CertificateExtensions.Add(names.Build(critical: false));
        using X509Certificate2 certificate = request.CreateSelfSigned(
            DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(10));
        // The certificate PEM carries no key; the key is exported separately as unencrypted PKCS#8
        // PEM.
        return (
            certificate.ExportCertificatePem(),
            rsa.ExportPkcs8PrivateKeyPem());
    }

    /// <summary>
    /// Attaches the PEM key to the parsed certificate, then round-trips the pair through in-memory
    /// PKCS#12 under a random one-time password. The returned certificate therefore holds its own
    /// key after the local RSA and intermediate certificates are disposed.
    /// </summary>
    private static X509Certificate2 LoadRuntimeCertificate(
        string certificatePem,
        string keyPem,
        out string fingerprint)
    {
        using RSA rsa = RSA.Create();
        rsa.ImportFromPem(keyPem);
        using X509Certificate2 parsed = X509CertificateLoader.LoadCertificate(
            Encoding.ASCII.GetBytes(certificatePem));
        // The hash covers only the certificate's encoded bytes, so attaching the key later does
        // not change the fingerprint.
        fingerprint = Convert.ToHexString(parsed.GetCertHash(HashAlgorithmName.SHA256));
        using X509Certificate2 signed = parsed.CopyWithPrivateKey(rsa);
        string exportPassword = Convert.ToHexString(
            RandomNumberGenerator.GetBytes(16));
        byte[] pkcs12 = signed.ExportPkcs12(
            Pkcs12ExportPbeParameters.Pbes2Aes256Sha256,
            exportPassword);
        try
        {
            // On Linux the key is loaded as an ephemeral in-memory key set rather than persisted;
            // other platforms use the default key set.
            X509KeyStorageFlags flags = OperatingSystem.IsLinux()
                ? X509KeyStorageFlags.EphemeralKeySet
                : X509KeyStorageFlags.DefaultKeySet;
            return X509CertificateLoader.LoadPkcs12(
                pkcs12, exportPassword, flags);
        }
        finally
        {
            // The PKCS#12 bytes are wiped whether loading succeeds or throws.
            CryptographicOperations.ZeroMemory(pkcs12);
        }
    }

    private static string ReadPrivatePem(string path)
    {
        WorkingStoreFiles.RequireFile(path, false);
        using FileStream stream = WorkingStoreFiles.OpenPrivate(
            path, FileMode.Open);
        WorkingStoreFiles.RequireOpenFile(stream);
        // The length is checked before allocating, so the buffer can never exceed the 16 KiB cap.
        if (stream.Length <= 0 || stream.Length > MaximumPemBytes)
        {
            throw new InvalidDataException("phone_certificate_material_invalid");
        }
        byte[] bytes = new byte[stream.Length];
        stream.ReadExactly(bytes.AsSpan());
        // Decoded as ASCII to match the encoding used by WritePrivatePem.
        return Encoding.ASCII.GetString(bytes);
    }

    private static void WritePrivatePem(string path, string pem)
    {
        byte[] bytes = Encoding.ASCII.GetBytes(pem);
        if (bytes.Length <= 0 || bytes.Length > MaximumPemBytes)
        {
            throw new InvalidDataException("phone_certificate_material_invalid");
        }
        using FileStream stream = WorkingStoreFiles.OpenPrivate(path, FileMode.CreateNew);
        stream.Write(bytes);
        // Flushed through to disk before the stream closes, so a successful return means the bytes
        // were persisted.
        stream.Flush(flushToDisk: true);
        WorkingStoreFiles.RequireOpenFile(stream);
    }
}
