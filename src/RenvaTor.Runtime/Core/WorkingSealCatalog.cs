/*
 * Selects and verifies the package a working directory runs from, and publishes new seals that
 * advance that selection. Load starts from the import baseline, which is source.rspkg with the
 * import digest and initial generation. When sealed.json exists, Load switches to the sealed
 * package that this authenticated record names, provided the record matches the seal's own
 * seal.json byte for byte. Publish writes a seal's package and record under seals/<id> and flushes
 * them before pointing sealed.json at it. WorkingSealRecord carries an HMAC from the install
 * identity that ties each seal to this install and import.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal static class WorkingSealCatalog
{
    internal static WorkingSealState Load(
        string directory, WorkingImportRecord import, LocalInstallIdentityStore install,
        long workingGeneration, RSA issuer, string scratchRoot, TimeProvider clock)
    {
        // A working generation older than the import baseline is rejected before any file is read.
        if (workingGeneration < import.InitialGeneration) { throw new InvalidDataException("Working generation predates its import."); }
        string record = Path.Combine(directory, "sealed.json");
        long generation = import.InitialGeneration;
        string packagePath = Path.Combine(directory, "source.rspkg");
        string digest = import.PackageSha256;
        WorkingSealRecord? sealed_ = null;
        if (Path.Exists(record))
        {
            byte[] recordBytes = WorkingImportPersistence.Read(record, 4096);
            // Decode authenticates the record and bounds its generation between the import
            // baseline and workingGeneration.
            sealed_ = WorkingSealRecord.Decode(recordBytes, import, install, workingGeneration);
            string sealsDirectory = Path.Combine(directory, "seals");
            WorkingStoreFiles.RequireDirectory(sealsDirectory);
            // The "N" format gives 32 hex digits without hyphens, the same form Publish uses to
            // name the directory.
            string sealDirectory = Path.Combine(sealsDirectory, sealed_.SealId.ToString("N"));
            WorkingStoreFiles.RequireDirectory(sealDirectory);
            // sealed.json is a pointer copy; the seal's own record must match it byte for byte, or
            // the pointer is refused.
            if (!WorkingImportPersistence.Read(Path.Combine(sealDirectory, "seal.json"), 4096).AsSpan().SequenceEqual(recordBytes))
            {
                throw new InvalidDataException("Selected seal differs from its immutable record.");
            }
            packagePath = Path.Combine(sealDirectory, "package.rspkg");
            digest = sealed_.PackageSha256;
            generation = sealed_.Generation;
        }
        // This cap equals the largest PackageBytes a seal record may declare.
        byte[] package = WorkingImportPersistence.Read(packagePath, 553648128);
        try
        {
            // The digest is checked for both the baseline and a seal, but the exact byte count is
            // known, and checked, only when a seal record exists.
            if (Convert.ToHexStringLower(SHA256.HashData(package)) != digest
                || (sealed_ is not null && package.LongLength != sealed_.PackageBytes))
            {
                throw new InvalidDataException("Saved package differs from its authenticated seal.");
            }
            // The package must also pass admission and belong to the same organization, layout and
            // package nonce as the import.
            PackageAdmissionInspection inspection = PackageInspector.InspectForAdmission(package, issuer, scratchRoot, install, clock);
            if (inspection.Package.OrganizationId != import.OrganizationId ||
                inspection.Package.Identity.LayoutId != import.LayoutId ||
                inspection.Package.Identity.PackageNonce != import.PackageNonce)
            {
                throw new InvalidDataException("Saved package does not match the imported scope.");
            }
            using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, issuer);
            using var archive = PackageArchiveReader.Validate(payload);
            using var stage = new PrivatePackageStage(scratchRoot);
            // state.db is staged in scratch space so the imported generation it records can be
            // read.
            stage.WriteDatabase(archive.GetFile("state.db").Span);
            long? importedGeneration = WorkingStoreDatabase.ReadImportedGeneration(stage.DatabasePath);
            // A sealed package must record a generation; for the baseline a missing one counts as
            // zero, so InitialGeneration 0 with no stored value passes while InitialGeneration 3
            // throws.
            if ((sealed_ is not null && importedGeneration is null) || importedGeneration.GetValueOrDefault() != generation) { throw new InvalidDataException("Saved database generation differs from its seal or import baseline."); }
            return new WorkingSealState(workingGeneration, generation, packagePath, digest, inspection.Package);
        }
        finally
        {
            // The package buffer is zeroed whether the checks pass or throw.
            CryptographicOperations.ZeroMemory(package);
        }
    }
    /// <summary>
    /// Order matters: package.rspkg, then seal.json, then flushes of the seal, seals and root
    /// directories all happen before sealed.json changes, so a seal's files are written before any
    /// pointer names it. The pointer is written to a uniquely named pending file, replaced into
    /// sealed.json and followed by a root flush; checkpoint, when given, is invoked after each
    /// stage.
    /// </summary>
    internal static void Publish(
        string directory, PreparedPackageSave prepared, WorkingImportRecord import, LocalInstallIdentityStore install,
        Action<WorkingSealCheckpoint>? checkpoint)
    {
        WorkingSealRecord sealed_ = WorkingSealRecord.Create(prepared, import, install);
        string sealsDirectory = Path.Combine(directory, "seals");
        WorkingStoreFiles.CreateDirectory(sealsDirectory);
        string sealDirectory = Path.Combine(sealsDirectory, sealed_.SealId.ToString("N"));
        WorkingStoreFiles.CreateDirectory(sealDirectory);
        WorkingImportPersistence.Write(Path.Combine(sealDirectory, "package.rspkg"), prepared.Package.Span);
        checkpoint?.Invoke(WorkingSealCheckpoint.AfterPackageFlush);
        byte[] bytes = sealed_.Encode();
        WorkingImportPersistence.Write(Path.Combine(sealDirectory, "seal.json"), bytes);
        checkpoint?.Invoke(WorkingSealCheckpoint.AfterRecordFlush);
        WorkingImportPersistence.FlushDirectory(sealDirectory);
        WorkingImportPersistence.FlushDirectory(sealsDirectory);
        WorkingImportPersistence.FlushDirectory(directory);
        checkpoint?.Invoke(WorkingSealCheckpoint.AfterGenerationDirectoryFlush);
        string pending = Path.Combine(directory, "sealed-pending-" + Guid.NewGuid().ToString("N") + ".json");
        WorkingImportPersistence.Write(pending, bytes);
        checkpoint?.Invoke(WorkingSealCheckpoint.BeforePointerReplace);
        WorkingImportPersistence.ReplaceFile(pending, Path.Combine(directory, "sealed.json"));
        checkpoint?.Invoke(WorkingSealCheckpoint.AfterPointerReplace);
        WorkingImportPersistence.FlushDirectory(directory);
        checkpoint?.Invoke(WorkingSealCheckpoint.AfterRootFlush);
    }
}

internal sealed record WorkingSealRecord(
    int Version, Guid SealId, Guid InstallId, long Generation,
    long PackageBytes, string PackageSha256, string ImportPackageSha256, string Authentication)
{
    /// <summary>
    /// Rejects JSON members that are not record properties and limits nesting to four levels.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new()
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };
    internal static WorkingSealRecord Create(PreparedPackageSave prepared, WorkingImportRecord import, LocalInstallIdentityStore install)
    {
        var unsigned = new WorkingSealRecord(
            1, Guid.NewGuid(), install.InstallId, prepared.Generation, prepared.Package.Length,
            Convert.ToHexStringLower(SHA256.HashData(prepared.Package.Span)), import.PackageSha256, "");
        // The HMAC covers the unsigned form, so decoding can rebuild the same input bytes.
        return unsigned with { Authentication = Convert.ToHexStringLower(install.ComputeHmac(unsigned.SigningBytes())) };
    }
    /// <summary>
    /// Blanking Authentication makes the signed bytes independent of the stored MAC, so Create and
    /// DecodeCore hash identical input.
    /// </summary>
    private byte[] SigningBytes() => JsonSerializer.SerializeToUtf8Bytes(this with { Authentication = "" }, Options);
    internal byte[] Encode() => JsonSerializer.SerializeToUtf8Bytes(this, Options);
    internal static WorkingSealRecord Decode(byte[] bytes, WorkingImportRecord import, LocalInstallIdentityStore install, long workingGeneration)
    {
        // Malformed JSON surfaces as InvalidDataException, like every other rejection here.
        try { return DecodeCore(bytes, import, install, workingGeneration); }
        catch (JsonException error) { throw new InvalidDataException("Seal record JSON is malformed.", error); }
    }
    private static WorkingSealRecord DecodeCore(byte[] bytes, WorkingImportRecord import, LocalInstallIdentityStore install, long workingGeneration)
    {
        if (bytes.Length is 0 or > 4096) { throw new InvalidDataException("Seal record size is invalid."); }
        using JsonDocument document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Seal record is invalid.");
        }
        var properties = document.RootElement.EnumerateObject().ToArray();
        // Eight distinct names, together with disallowing unmapped members, means each of the
        // eight properties appears exactly once; duplicate keys are refused.
        if (properties.Length != 8 ||
            properties.Select(static property => property.Name).Distinct(StringComparer.Ordinal).Count() != 8)
        {
            throw new InvalidDataException("Seal record fields are invalid.");
        }
        WorkingSealRecord record = JsonSerializer.Deserialize<WorkingSealRecord>(document.RootElement, Options)
                                   ?? throw new InvalidDataException("Seal record is missing.");
        // Hex runs before FromHexString, so non-hex Authentication is rejected without a parse
        // exception; FixedTimeEquals avoids exiting early on the first differing byte.
        if (record.Version != 1 || record.SealId == Guid.Empty || record.InstallId != install.InstallId ||
            record.Generation < import.InitialGeneration ||
            record.Generation > workingGeneration || record.PackageBytes is < 264 or > 553648128 ||
            record.ImportPackageSha256 != import.PackageSha256 ||
            !Hex(record.PackageSha256) || !Hex(record.Authentication) ||
            !CryptographicOperations.FixedTimeEquals(
                Convert.FromHexString(record.Authentication),
                install.ComputeHmac(record.SigningBytes())))
        {
            throw new InvalidDataException("Seal record authentication or generation is invalid.");
        }
        return record;
    }
    /// <summary>
    /// Only 64 lowercase hex digits pass, the form ToHexStringLower gives for a SHA-256 digest;
    /// uppercase is refused.
    /// </summary>
    private static bool Hex(string value)
    {
        return value is { Length: 64 }
               && value.All(static c => char.IsAsciiDigit(c) ||
                                        (c is >= 'a' and <= 'f'));
    }
}
