/*
 * Imports a signed, encrypted package into a private directory under a root path and mounts its
 * SQLite database, then serves later reads and saves against that mounted copy. Import decrypts
 * and validates the package, extracts it into a uniquely named staging directory, validates the
 * database, and writes the source bytes and an import record. It then flushes every directory and
 * publishes staging as "current". OpenExisting remounts "current" after rehashing the retained
 * source against the record and validating a snapshot of the live database. Instance operations
 * run inside Database.ExecuteExclusive, re-read import.json against the mounted Inspection, and
 * stop for good once a save publication fails.
 */
using System.IO.Compression;
using System.Data;
using System.Collections.Immutable;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.Win32.SafeHandles;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Owns the per-store SQLite import and its immutable reference package.
/// </summary>
internal sealed class PackageWorkingStore : IDisposable
{
    /// <summary>
    /// Root handle held for the store's lifetime; Verify is called between steps throughout, and it
    /// is disposed either by Dispose or by the factory that failed to build the store.
    /// </summary>
    private readonly WorkingImportRoot root;
    /// <summary>
    /// Set to true only by the catch in Save, and nothing in this class resets it, so after one
    /// failed publication every guarded call throws until the store is disposed and reopened.
    /// </summary>
    private bool saveNeedsReconciliation;
    /// <summary>
    /// Cache key for runtimeArtifactBaseline: the sealed package SHA-256 that the cached map was
    /// built from.
    /// </summary>
    private string runtimeArtifactBaselineSha256;
    /// <summary>
    /// Maps each runtime artifact path in the sealed package to the lowercase hex SHA-256 of its
    /// contents, using ordinal keys; reused while the key above still matches.
    /// </summary>
    private IReadOnlyDictionary<string, string> runtimeArtifactBaseline;
    /// <summary>
    /// First lifecycle hold reason recorded; null means no hold, and a non-null value blocks crew
    /// capture and runtime definition reads.
    /// </summary>
    private string lifecycleCoherenceReason;

    /// <summary>
    /// Volatile read so a reason set by HoldLifecycle on another thread is seen by the admission
    /// checks.
    /// </summary>
    internal string LifecycleCoherenceReason => Volatile.Read(ref lifecycleCoherenceReason);

    /// <summary>
    /// Compare-exchange against null keeps the first reason: a later call with a different reason
    /// changes nothing, and no member clears it.
    /// </summary>
    internal void HoldLifecycle(string reason) =>
        Interlocked.CompareExchange(ref lifecycleCoherenceReason, reason, null);
    /// <summary>
    /// Gets the stable encrypted SQLite connection for this store.
    /// </summary>
    internal WorkingStoreDatabase Database { get; }

    /// <summary>
    /// Gets the signed admission proof for the SQLite contents.
    /// </summary>
    internal PackageAdmissionInspection Inspection { get; }

    /// <summary>
    /// Gets local runtime observations for the imported layout.
    /// </summary>
    internal LocalPackageSessions Sessions =>
        new(Database, Inspection.Package.Identity.LayoutId);

    /// <summary>
    /// Creates or validates the mounted store's reserved session schema.
    /// </summary>
    internal long PrepareSessionStorage(Action<SessionSchemaCheckpoint> checkpoint = null) =>
        SessionStorageSchema.Prepare(Database, checkpoint);

    /// <summary>
    /// Adds the authored hardware override table when absent.
    /// </summary>
    internal long PrepareHardwareStorage() =>
        HardwareConfigurationSchema.Prepare(Database);

    /// <summary>
    /// Adds the saved layout state table.
    /// </summary>
    internal long PrepareSavedStateStorage() =>
        SavedLayoutStateSchema.Prepare(Database);

    /// <summary>
    /// Gets the local authored-state continuity store.
    /// </summary>
    internal SavedLayoutStateStore SavedState =>
        new(Database, Inspection.Package.Identity.LayoutId);

    /// <summary>
    /// Gets the ledger that may record Included minutes in this working store.
    /// </summary>
    internal SessionUsageLedger UsageLedger(Action<UsageCommitCheckpoint> checkpoint = null) =>
        new(Database, Inspection.Package.Identity.LayoutId, checkpoint);

    /// <summary>
    /// Gets the unified local start/ping/end and service-usage proof source.
    /// </summary>
    internal SessionStatisticsLedger SessionTracker(
        Action<UsageCommitCheckpoint> checkpoint = null) =>
        new(Database, Inspection.Package.Identity.LayoutId, checkpoint);

    /// <summary>
    /// Gets the session writer that stops at the Included boundary.
    /// </summary>
    /// <param name="clock">The monotonic runtime time source.</param>
    internal LocalPackageSessionWriter SessionWriter(TimeProvider clock = null) =>
        new(Database, Inspection.Package.Identity.LayoutId, clock);

    /// <summary>
    /// Gets the private current-working-store directory.
    /// </summary>
    internal string DirectoryPath { get; }

    /// <summary>
    /// Private, so instances come only from Import and OpenExisting after validation succeeds; the
    /// new store takes ownership of root and database, which Dispose releases.
    /// </summary>
    private PackageWorkingStore(
        WorkingImportRoot root,
        string path,
        WorkingStoreDatabase database,
        PackageAdmissionInspection inspection)
    {
        this.root = root;
        Database = database;
        DirectoryPath = path;
        Inspection = inspection;
    }

    /// <summary>
    /// Crash-safely extracts, validates, snapshots, and publishes one signed package.
    /// </summary>
    internal static PackageWorkingStore Import(
        ReadOnlySpan<byte> package,
        RSA issuer,
        string rootPath,
        LocalInstallIdentityStore install,
        System.Guid organizationId,
        System.Guid layoutId,
        TimeProvider clock = null,
        Action<WorkingImportCheckpoint> checkpoint = null)
    {
        // The install identity is required up front because database validation and the import
        // record both depend on it.
        ArgumentNullException.ThrowIfNull(install);
        // Bound is 528 × 1024 × 1024 = 553,648,128 bytes, the same cap used when the retained
        // source.rspkg is read back, so any package accepted here can be reread later.
        if (package.Length > 528 * 1024 * 1024)
            throw new InvalidDataException("Package exceeds the import size bound.");

        // Created before the try, so a failure in its own constructor leaves nothing to dispose;
        // every later failure disposes it in the catch.
        var root = new WorkingImportRoot(rootPath);
        byte[] packageBytes = null;
        try
        {
            // Copied into an owned array so the bytes can be hashed, persisted and then zeroed in
            // the finally, whatever the outcome.
            packageBytes = package.ToArray();
            var current = System.IO.Path.Combine(root.Path, "current");
            // Import only creates the first store; an existing "current" directory is refused
            // rather than replaced.
            if (System.IO.Path.Exists(current))
                throw new IOException(
                    "A working store already exists; replacement requires an explicit preservation transition.");
            using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(packageBytes, issuer);
            // Validation order: decrypt the envelope, validate the archive, validate the manifest
            // (which yields the schema number used later), then check the requested organization
            // and layout.
            using var archive = PackageArchiveReader.Validate(payload);
            int schema = PackageManifestValidator.Validate(payload, archive);
            RequireScope(payload, organizationId, layoutId);
            // SQLite sidecar names (journal, WAL, shared memory) and the writer lock are refused,
            // because extracting them beside state.db would give the database pre-existing state;
            // each match compares the whole entry key, ignoring case.
            foreach (string entry in archive.Files.Keys)
                if (new[]
                    {
                        "state.writer.lock", "state.db-journal", "state.db-wal",
                        "state.db-shm",
                    }.Contains(entry, StringComparer.OrdinalIgnoreCase))
                    throw new InvalidDataException(
                        "Package contains a reserved working-store entry.");

            // A GUID in "N" format (32 hex digits) gives each attempt its own staging directory
            // under the same root that "current" is published into.
            string staging = System.IO.Path.Combine(
                root.Path, "import-" + System.Guid.NewGuid().ToString("N"));
            WorkingStoreFiles.CreateDirectory(staging);
            string store = System.IO.Path.Combine(staging, "store");
            WorkingStoreFiles.CreateDirectory(store);

            // Each key is split on '/': every segment but the last becomes a directory, created in
            // order, and the last is the file name. For example, "art/panels/a.json" creates
            // store/art, then store/art/panels, and then writes a.json.
            foreach (var entry in archive.Files)
            {
                // The root is re-verified before every entry, so a change to the root stops
                // extraction partway through.
                root.Verify();
                string[] segments = entry.Key.Split('/');
                string parent = store;
                foreach (string segment in segments[..^1])
                {
                    parent = System.IO.Path.Combine(parent, segment);
                    WorkingStoreFiles.CreateDirectory(parent);
                }
                WorkingImportPersistence.Write(
                    System.IO.Path.Combine(parent, segments[^1]), entry.Value.Span);
            }
            // Checkpoints let a caller observe or interrupt the import at named stages; a null
            // delegate skips them.
            checkpoint?.Invoke(WorkingImportCheckpoint.AfterArtifacts);

            string databasePath = System.IO.Path.Combine(store, "state.db");
            // The extracted database file is validated before WorkingStoreDatabase opens it.
            PackageAdmissionInspection inspection = ValidateDatabase(
                databasePath, payload, schema, install, clock);
            // Read before the database is opened; a missing generation tells the open below to
            // create one.
            long? importedGeneration =
                WorkingStoreDatabase.ReadImportedGeneration(databasePath);
            // Opened and disposed at once, only to initialize the generation when the package
            // carried none.
            using (var unused = new WorkingStoreDatabase(
                store, initializeGeneration: !importedGeneration.HasValue)) { }
            checkpoint?.Invoke(WorkingImportCheckpoint.AfterGeneration);

            // The exact package bytes are kept beside the store so that later opens and saves can
            // rehash, decrypt and reseal them.
            WorkingImportPersistence.Write(
                System.IO.Path.Combine(staging, "source.rspkg"), packageBytes);
            // The record binds the SHA-256 of the exact package bytes and the imported generation.
            // GetValueOrDefault yields 0 when the generation was newly created rather than
            // imported.
            WorkingImportRecord record = WorkingImportRecord.Create(
                inspection.Package,
                System.Convert.ToHexStringLower(SHA256.HashData(packageBytes)),
                install,
                importedGeneration.GetValueOrDefault());
            // Written after source.rspkg, so the record only ever refers to bytes already on disk.
            WorkingImportPersistence.Write(
                System.IO.Path.Combine(staging, "import.json"), record.Encode());
            checkpoint?.Invoke(WorkingImportCheckpoint.AfterRecord);

            // Sorted by path length, longest first, so children are flushed before parents. For
            // example, staging/store/art is flushed before staging/store, and each parent flush
            // then covers entries that are already durable.
            foreach (string directory in System.IO.Directory
                .EnumerateDirectories(staging, "*", SearchOption.AllDirectories)
                .OrderByDescending(path => path.Length))
            {
                WorkingStoreFiles.RequireDirectory(directory);
                WorkingImportPersistence.FlushDirectory(directory);
            }
            // The enumeration lists only descendants, so the staging directory itself is flushed
            // separately.
            WorkingImportPersistence.FlushDirectory(staging);
            root.Verify();
            checkpoint?.Invoke(WorkingImportCheckpoint.BeforePublish);
            // Until this publish, "current" does not exist and all work sits in the import-*
            // directory.
            WorkingImportPersistence.Publish(staging, current);
            checkpoint?.Invoke(WorkingImportCheckpoint.AfterPublish);
            // Flushing the root makes the publication of "current" durable.
            WorkingImportPersistence.FlushDirectory(root.Path);
            checkpoint?.Invoke(WorkingImportCheckpoint.AfterRootFlush);
            root.Verify();
            // The database is reopened from the published location rather than staging; the
            // generation already exists, so none is initialized.
            var mounted = new WorkingStoreDatabase(
                System.IO.Path.Combine(current, "store"), initializeGeneration: false);
            return new PackageWorkingStore(root, current, mounted, inspection);
        }
        catch
        {
            // Any failure releases the root before the exception propagates; no store object
            // exists yet to do this.
            root.Dispose();
            throw;
        }
        finally
        {
            // The owned copy is zeroed on success and on failure alike.
            if (packageBytes is not null)
                CryptographicOperations.ZeroMemory(packageBytes);
        }
    }

    /// <summary>
    /// Reopens and rechecks one retained import without touching its source bytes.
    /// </summary>
    internal static PackageWorkingStore OpenExisting(
        RSA issuer,
        string rootPath,
        LocalInstallIdentityStore install,
        System.Guid organizationId,
        System.Guid layoutId,
        TimeProvider clock = null)
    {
        // The install identity is required to decode the import record and to validate the
        // database.
        ArgumentNullException.ThrowIfNull(install);
        var root = new WorkingImportRoot(rootPath);
        WorkingStoreDatabase mounted = null;
        byte[] packageBytes = null;
        try
        {
            string current = System.IO.Path.Combine(root.Path, "current");
            // Only an already published "current" directory can be reopened.
            WorkingStoreFiles.RequireDirectory(current);
            // The record is read with a 4096-byte cap and decoded against the install identity.
            WorkingImportRecord record = WorkingImportRecord.Decode(
                WorkingImportPersistence.Read(System.IO.Path.Combine(current, "import.json"), 4096),
                install);
            packageBytes = WorkingImportPersistence.Read(
                System.IO.Path.Combine(current, "source.rspkg"), 528 * 1024 * 1024);
            // The retained bytes must hash to the value bound in the record before anything is
            // decrypted.
            if (System.Convert.ToHexStringLower(SHA256.HashData(packageBytes)) != record.PackageSha256)
                throw new InvalidDataException(
                    "Retained source package differs from the authenticated import record.");
            using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(packageBytes, issuer);
            using var archive = PackageArchiveReader.Validate(payload);
            int schema = PackageManifestValidator.Validate(payload, archive);
            RequireScope(payload, organizationId, layoutId);
            // Binds the record to this specific signed package: organization, layout and package
            // nonce must all equal the payload's values.
            if (record.OrganizationId != payload.OrganizationId
                || record.LayoutId != payload.Identity.LayoutId
                || record.PackageNonce != payload.Identity.PackageNonce)
                throw new InvalidDataException("Import record differs from signed package identity.");
            // Opened before validation so that a snapshot can be taken; the catch disposes it if
            // any later step throws.
            mounted = new WorkingStoreDatabase(
                System.IO.Path.Combine(current, "store"), initializeGeneration: false);
            PackageAdmissionInspection inspection;
            // Validation runs on a snapshot copied into a private stage rather than on the live
            // database file, and the stage is disposed before the store is returned.
            using (var staged = new PrivatePackageStage(root.Path))
            {
                mounted.Snapshot(System.IO.Path.GetDirectoryName(staged.DatabasePath));
                inspection = ValidateDatabase(
                    staged.DatabasePath, payload, schema, install, clock);
            }
            root.Verify();
            // The loaded seal state is not kept; the load runs against the mounted generation
            // before the store is handed out.
            WorkingSealCatalog.Load(
                current, record, install, mounted.Generation, issuer, root.Path, clock);
            return new PackageWorkingStore(root, current, mounted, inspection);
        }
        catch
        {
            mounted?.Dispose();
            root.Dispose();
            throw;
        }
        finally
        {
            if (packageBytes is not null)
                CryptographicOperations.ZeroMemory(packageBytes);
        }
    }

    /// <summary>
    /// Empty GUIDs never match. A payload with a null Identity yields a null layout, which cannot
    /// equal the requested layout, so it throws as well.
    /// </summary>
    private static void RequireScope(RspkgPayload payload, System.Guid organization, System.Guid layout)
    {
        if (organization == System.Guid.Empty || layout == System.Guid.Empty
            || payload.OrganizationId != organization
            || payload.Identity?.LayoutId != layout)
            throw new InvalidDataException("Package does not match the requested working-store scope.");
    }

    /// <summary>
    /// Shared by Import, OpenExisting and crew capture, so each admits a database under the same
    /// rules.
    /// </summary>
    private static PackageAdmissionInspection ValidateDatabase(
        string path,
        RspkgPayload payload,
        int schema,
        LocalInstallIdentityStore install,
        TimeProvider clock)
    {
        // Database identity is checked first; crew inspection runs only when the presence policy
        // asks for it, and otherwise Crew is null.
        PackageDatabaseIdentityValidator.Validate(path, payload);
        CrewAuthorityInspection crew = PackageCrewPresencePolicy.RequiresValidation(path, payload)
            ? CrewCurrentStateValidator.InspectForInstall(path, payload, install, clock)
            : null;
        // The license is evaluated at the supplied clock's current time, or at system time when no
        // clock is given.
        return new PackageAdmissionInspection(
            new PackageInspection(
                payload.OrganizationId,
                payload.Identity,
                schema,
                payload.EncryptedSha256,
                payload.License.Evaluate((clock ?? TimeProvider.System).GetUtcNow())),
            crew);
    }

    /// <summary>
    /// Captures one immutable crew observation from this exact mounted
    /// working store before the caller atomically adopts it.
    /// </summary>
    internal MountedCrewEvidence ReadCurrentCrewEvidence(
        System.Guid mountId,
        PackageStageJournalStore stages,
        RSA issuer,
        LocalInstallIdentityStore install,
        System.DateTimeOffset observedAtUtc)
    {
        // Takes the database lock and then the stage journal lock, in that order, so the mounted
        // files and the stage admission cannot change during the capture.
        return Database.ExecuteExclusive(
            () => stages.ExecuteExclusive(() =>
            {
                // Every time-dependent check in this capture uses the single supplied instant.
                var clock = new CapturedUtcTimeProvider(observedAtUtc);
                if (mountId == System.Guid.Empty)
                    throw new ArgumentException("mounted_world_changed", nameof(mountId));
                // Admission is checked before any file is opened and again after validation, so a
                // hold or fence raised meanwhile still aborts the capture.
                RequireSaveUsable();
                System.Guid layout = Inspection.Package.Identity.LayoutId;
                RequireCrewCaptureAdmission(stages, layout);
                using SafeFileHandle rootHandle = CapturedJournalNative
                    .OpenDirectory(root.Path);
                using SafeFileHandle currentHandle = CapturedJournalNative
                    .OpenDirectory(DirectoryPath);
                // Object identities of the root, "current" and import.json are recorded from open
                // handles, and later comparisons are made against these values.
                PackageFileObjectIdentity rootIdentity = CapturedJournalNative
                    .Identity(rootHandle, true);
                PackageFileObjectIdentity currentIdentity = CapturedJournalNative
                    .Identity(currentHandle, true);
                string importPath = System.IO.Path.Combine(
                    DirectoryPath, "import.json");
                WorkingStoreFiles.RequireFile(importPath);
                using FileStream importHandle = CapturedJournalNative.OpenReadFile(
                    currentHandle, DirectoryPath, "import.json");
                WorkingStoreFiles.RequireOpenFile(importHandle);
                PackageFileObjectIdentity importIdentity =
                    PackageFileObjectIdentity.Read(importHandle);
                // Re-checks that the paths still resolve to the recorded objects and that the held
                // handles still report them, including import.json through its handle and through
                // its path; any difference means the namespace was replaced.
                void EnsureMounted()
                {
                    RequireCrewCaptureDirectory(root.Path, rootIdentity);
                    RequireCrewCaptureDirectory(DirectoryPath, currentIdentity);
                    if (CapturedJournalNative.Identity(rootHandle, true) != rootIdentity
                        || CapturedJournalNative.Identity(currentHandle, true)
                            != currentIdentity
                        || PackageFileObjectIdentity.Read(importHandle) != importIdentity
                        || PackageFileObjectIdentity.ReadPath(importPath) != importIdentity)
                        throw new IOException("crew_capture_namespace_changed");
                }
                EnsureMounted();
                // ReadImport also checks that the record matches the mounted Inspection.
                WorkingImportRecord record = ReadImport(install);
                WorkingSealState state = WorkingSealCatalog.Load(
                    DirectoryPath, record, install, Database.Generation, issuer,
                    root.Path, clock);
                string packagePath = System.IO.Path.Combine(
                    DirectoryPath, "source.rspkg");
                WorkingStoreFiles.RequireFile(packagePath);
                using var retained = new RetainedPackageSource(packagePath);
                byte[] package = null;
                try
                {
                    // Called before the source is read and repeatedly afterwards, so a swap at any
                    // stage is detected before evidence is returned.
                    EnsureMounted();
                    package = retained.Read();
                    // The retained source's digest must equal the record's hash before the bytes
                    // are decrypted.
                    if (retained.Sha256 != record.PackageSha256)
                        throw new InvalidDataException(
                            "Retained source package differs from the authenticated import record.");
                    using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(
                        package, issuer);
                    using var archive = PackageArchiveReader.Validate(payload);
                    int schema = PackageManifestValidator.Validate(payload, archive);
                    // Scope is checked against the record's identifiers here, since this method
                    // receives no organization or layout.
                    RequireScope(
                        payload, record.OrganizationId, record.LayoutId);
                    if (payload.Identity.PackageNonce != record.PackageNonce)
                        throw new InvalidDataException(
                            "Import record differs from signed package identity.");
                    PackageAdmissionInspection inspection;
                    long databaseGeneration;
                    using (var staged = new PrivatePackageStage(root.Path))
                    {
                        // Snapshot returns the generation it captured, which is later compared
                        // against the live and sealed state.
                        databaseGeneration = Database.Snapshot(
                            System.IO.Path.GetDirectoryName(staged.DatabasePath));
                        inspection = ValidateDatabase(
                            staged.DatabasePath, payload, schema, install, clock);
                    }
                    // The fence and coherence hold are re-read after the slow validation.
                    RequireCrewCaptureAdmission(stages, layout);
                    EnsureMounted();
                    retained.Verify(true);
                    // The record re-read from disk must equal the one read before validation.
                    if (ReadImport(install) != record)
                        throw new InvalidDataException(
                            "Crew capture import record changed.");
                    // All three generations must agree. For example, a snapshot of 7 with a live
                    // generation of 7 but a seal state working generation of 6 throws.
                    if (databaseGeneration != Database.Generation
                        || databaseGeneration != state.WorkingGeneration)
                        throw new InvalidDataException(
                            "crew_capture_generation_changed");
                    EnsureMounted();
                    // The returned evidence combines the record identity, the seal state, the
                    // signed crew authority and the validated crew inspection.
                    return new MountedCrewEvidence(
                        mountId,
                        record.OrganizationId,
                        record.LayoutId,
                        databaseGeneration,
                        state.SealedGeneration,
                        state.PackagePath,
                        state.PackageSha256,
                        state.Package.Identity,
                        record.PackageSha256,
                        payload.CrewAuthority,
                        inspection.Crew);
                }
                finally
                {
                    // The decrypted-source buffer is zeroed even when a check throws.
                    if (package is not null)
                        CryptographicOperations.ZeroMemory(package);
                }
            }));
    }

    /// <summary>
    /// Reopens the directory by path and compares its identity, so a directory renamed over the
    /// original path is detected.
    /// </summary>
    private static void RequireCrewCaptureDirectory(
        string path,
        PackageFileObjectIdentity expected)
    {
        WorkingStoreFiles.RequireDirectory(path);
        using SafeFileHandle handle = CapturedJournalNative.OpenDirectory(path);
        if (CapturedJournalNative.Identity(handle, true) != expected)
            throw new IOException("crew_capture_namespace_changed");
    }

    /// <summary>
    /// Checks run in order: save usability, then the lifecycle hold, then the stage fence with no
    /// observation time; any non-null fence string becomes the exception message.
    /// </summary>
    private void RequireCrewCaptureAdmission(
        PackageStageJournalStore stages,
        System.Guid layout)
    {
        RequireSaveUsable();
        string coherence = LifecycleCoherenceReason;
        if (coherence is not null)
            throw new InvalidDataException("package_coherence_hold:" + coherence);
        string admission = stages.AdmissionFence(layout, null);
        if (admission is not null)
            throw new InvalidDataException(admission);
    }

    /// <summary>
    /// Snapshots the current encrypted connection and protects it under the same active seal.
    /// </summary>
    internal PreparedPackageSave PrepareSave(
        RSA issuer,
        LocalInstallIdentityStore install,
        TimeProvider clock = null)
    {
        // The root is verified before the database lock is taken and again before the prepared
        // save is returned.
        root.Verify();
        return Database.ExecuteExclusive(() =>
        {
            // The baseline is derived from the currently sealed package, so the new save must
            // still contain every artifact that package declared.
            IReadOnlyDictionary<string, string> baseline =
                RuntimeArtifactBaseline(
                    GetSaveState(issuer, install, clock), issuer);
            WorkingImportRecord record = WorkingImportRecord.Decode(
                WorkingImportPersistence.Read(System.IO.Path.Combine(DirectoryPath, "import.json"), 4096),
                install);
            byte[] package = WorkingImportPersistence.Read(
                System.IO.Path.Combine(DirectoryPath, "source.rspkg"), 528 * 1024 * 1024);
            byte[] database = null;
            try
            {
                // The retained source must match the record hash, and the record must match the
                // mounted identity, before anything is snapshotted.
                if (System.Convert.ToHexStringLower(SHA256.HashData(package)) != record.PackageSha256
                    || record.OrganizationId != Inspection.Package.OrganizationId
                    || record.LayoutId != Inspection.Package.Identity.LayoutId
                    || record.PackageNonce != Inspection.Package.Identity.PackageNonce)
                    throw new InvalidDataException("Save source differs from the mounted import.");
                // Each save gets its own save-* staging directory, which is handed to
                // PreparedPackageSave.
                string staging = System.IO.Path.Combine(
                    root.Path, "save-" + System.Guid.NewGuid().ToString("N"));
                WorkingStoreFiles.CreateDirectory(staging);
                // The hardware override export may be null; it is zeroed only when present, once
                // Capture has used it.
                byte[] override_ = Database.Read(db =>
                    HardwareConfigurationDatabase.ExportOverride(
                        db, Inspection.Package.Identity.LayoutId));
                (long generation, byte[] sealedDatabase) snapshot;
                try
                {
                    snapshot = WorkingPackageSnapshot.Capture(
                        Database,
                        System.IO.Path.Combine(DirectoryPath, "store"),
                        staging,
                        override_);
                }
                finally
                {
                    if (override_ is not null)
                        CryptographicOperations.ZeroMemory(override_);
                }
                // The sealed database is read as a zip archive, and the entry names form an
                // ordinal set.
                database = snapshot.sealedDatabase;
                using (var zip = new ZipArchive(new MemoryStream(database, false), ZipArchiveMode.Read))
                {
                    var names = zip.Entries.Select(entry => entry.FullName)
                        .ToHashSet(StringComparer.Ordinal);
                    // Only the presence of each baseline name is checked here, not its digest.
                    if (baseline.Keys.Any(name => !names.Contains(name)))
                        throw new InvalidDataException(
                            "Declared runtime artifact is missing from the save.");
                }
                // The resealer is given an admission check that inspects the resealed package
                // under the same issuer, root and install.
                byte[] resealed = RspkgResealer.Reseal(package, database, issuer,
                    resealed => PackageInspector.InspectForAdmission(
                        resealed, issuer, root.Path, install, clock));
                root.Verify();
                return new PreparedPackageSave(snapshot.generation, staging, resealed);
            }
            finally
            {
                // Both the source and the snapshot bytes are zeroed on every exit; the resealed
                // bytes go to the caller inside PreparedPackageSave.
                CryptographicOperations.ZeroMemory(package);
                if (database is not null)
                    CryptographicOperations.ZeroMemory(database);
            }
        });
    }

    /// <summary>
    /// Reads the append-once lifecycle proof for this mounted working store.
    /// </summary>
    internal WorkingSealState GetSaveState(
        RSA issuer, LocalInstallIdentityStore install, TimeProvider clock = null) =>
        Database.ExecuteExclusive(() =>
        {
            // Usability is checked before the seal catalog is loaded at the live generation.
            RequireSaveUsable();
            return WorkingSealCatalog.Load(
                DirectoryPath, ReadImport(install), install, Database.Generation,
                issuer, root.Path, clock);
        });

    /// <summary>
    /// Accepts the current admitted package or its retained continuity predecessor.
    /// </summary>
    internal void RequireKnownTransport(
        string packageSha256, RSA issuer, LocalInstallIdentityStore install,
        TimeProvider clock = null)
    {
        // Accepts a hash equal to either the import record's package or the sealed package; any
        // other hash throws, and the returned value is discarded.
        Database.ExecuteExclusive(() =>
        {
            RequireSaveUsable();
            WorkingImportRecord record = ReadImport(install);
            WorkingSealState state = GetSaveState(issuer, install, clock);
            if (packageSha256 != record.PackageSha256
                && packageSha256 != state.PackageSha256)
                throw new InvalidDataException(
                    "working_store_replacement_requires_transition");
            return true;
        });
    }

    /// <summary>
    /// Reads one mounted world's complete immutable runtime package definition.
    /// </summary>
    internal MountedRuntimeDefinition ReadRuntimeDefinition(
        System.Guid layout,
        PackageStageJournalStore stages,
        RSA issuer,
        LocalInstallIdentityStore install,
        TimeProvider clock = null,
        string transitionToken = null,
        bool restoringPrevious = false,
        System.DateTimeOffset? stageObservedAtUtc = null)
    {
        return Database.ExecuteExclusive(() =>
            stages.ExecuteExclusive(() =>
        {
            RequireSaveUsable();
            // A null token with restoringPrevious always yields a rejection string. A null token
            // otherwise uses the stage fence at the given time, and a token uses the transition
            // fence.
            string admission = transitionToken is null
                ? restoringPrevious
                    ? "package_transition_operate_scope_invalid"
                    : stages.AdmissionFence(layout, stageObservedAtUtc)
                : stages.TransitionAdmissionFence(
                    layout, transitionToken, restoringPrevious);
            if (admission is not null)
                throw new InvalidDataException(admission);
            string coherence = LifecycleCoherenceReason;
            if (coherence is not null)
                throw new InvalidDataException("package_coherence_hold:" + coherence);
            // An empty layout, or one that is not the mounted layout, is rejected.
            if (layout == System.Guid.Empty
                || layout != Inspection.Package.Identity.LayoutId)
                throw new InvalidDataException("layout_identity_mismatch");
            // The seal state supplies the artifact baseline and whether the working generation
            // equals the sealed generation.
            WorkingSealState seal = GetSaveState(issuer, install, clock);
            byte[] imported = Database.Read(db =>
                HardwareConfigurationDatabase.ExportOverride(db, layout));
            try
            {
                // Artifacts are read with the imported hardware override, when present, as a
                // read-only memory copy.
                using var artifacts = new WorkingRuntimeArtifacts(
                    DirectoryPath,
                    RuntimeArtifactBaseline(seal, issuer),
                    seal.WorkingGeneration == seal.SealedGeneration,
                    imported is null ? null : (ReadOnlyMemory<byte>?)imported);
                // Composed from the inside out: the base definition with panels, hardware and
                // roster read from the database, then detector timing attached, then three-way
                // turnouts normalized, then schedule directions resolved.
                LayoutRuntimeDefinition layoutDefinition = AuthoredScheduleDirections
                    .Resolve(ThreeWayTurnoutDefinitions.Normalize(
                        DetectorTimingTable.Attach(artifacts.Read(layout) with
                        {
                            PanelDocument = Database.Read(db =>
                                artifacts.ReadPanels(layout, db)),
                            HardwareConfiguration = Database.Read(db =>
                                artifacts.ReadHardware(layout, db)),
                            Roster = Database.Read(db => artifacts.ReadRoster(
                                Inspection.Package.OrganizationId, layout, db)),
                        })));
                // Digests are taken from the artifact reader before it is disposed at the end of
                // the using block.
                var digests = artifacts.Digests;
                root.Verify();
                return new MountedRuntimeDefinition(layoutDefinition, seal, digests);
            }
            finally
            {
                // The override export is zeroed after the artifact reader has finished with it.
                if (imported is not null)
                    CryptographicOperations.ZeroMemory(imported);
            }
        }));
    }

    /// <summary>
    /// Cache hit when the key equals the sealed package hash and the map is non-null; otherwise the
    /// sealed package is reread and the map is rebuilt.
    /// </summary>
    private IReadOnlyDictionary<string, string> RuntimeArtifactBaseline(
        WorkingSealState saved, RSA issuer)
    {
        if (runtimeArtifactBaselineSha256 == saved.PackageSha256
            && runtimeArtifactBaseline is not null)
            return runtimeArtifactBaseline;
        byte[] package = WorkingImportPersistence.Read(
            saved.PackagePath, 528 * 1024 * 1024);
        try
        {
            // Rehashing the bytes read from saved.PackagePath detects a file that no longer
            // matches the sealed state.
            if (System.Convert.ToHexStringLower(SHA256.HashData(package))
                != saved.PackageSha256)
                throw new InvalidDataException(
                    "Selected package changed while reading runtime artifact requirements.");
            using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, issuer);
            using var archive = PackageArchiveReader.Validate(payload);
            // Only archive entries accepted by IsArtifactPath are kept, each mapped to the
            // lowercase hex SHA-256 of its contents.
            runtimeArtifactBaseline = archive.Files
                .Where(pair => WorkingRuntimeArtifacts.IsArtifactPath(pair.Key))
                .ToImmutableDictionary(pair => pair.Key,
                    pair => Convert.ToHexStringLower(
                        SHA256.HashData(pair.Value.Span)),
                    StringComparer.Ordinal);
            // The key is set only after the map is built, so a failed rebuild leaves the previous
            // cache key unchanged.
            runtimeArtifactBaselineSha256 = saved.PackageSha256;
            return runtimeArtifactBaseline;
        }
        finally
        {
            // The package bytes are zeroed whether the rebuild succeeds or fails.
            CryptographicOperations.ZeroMemory(package);
        }
    }

    /// <summary>
    /// Writes the prepared snapshot through the separate public seal catalog and publishes it.
    /// </summary>
    internal WorkingSealState Save(
        RSA issuer, LocalInstallIdentityStore install, TimeProvider clock = null,
        Action<WorkingSealCheckpoint> checkpoint = null) =>
        Database.ExecuteExclusive(() =>
        {
            // Usability, the import record and the current seal state are checked before any
            // snapshot is prepared.
            RequireSaveUsable();
            WorkingImportRecord record = ReadImport(install);
            WorkingSealCatalog.Load(DirectoryPath, record, install, Database.Generation,
                issuer, root.Path, clock);
            using PreparedPackageSave prepared = PrepareSave(issuer, install, clock);
            try
            {
                root.Verify();
                WorkingSealCatalog.Publish(DirectoryPath, prepared, record, install, checkpoint);
                root.Verify();
                WorkingSealState state = WorkingSealCatalog.Load(
                    DirectoryPath, record, install, Database.Generation, issuer,
                    root.Path, clock);
                // The reloaded seal state must report the generation that was prepared, confirming
                // that this save is the one that was published.
                if (state.SealedGeneration != prepared.Generation)
                    throw new InvalidDataException("Published generation differs from prepared save.");
                return state;
            }
            catch
            {
                // Once publication has begun, the outcome on disk is unknown, so the store refuses
                // further guarded operations until it is disposed and reopened.
                saveNeedsReconciliation = true;
                throw;
            }
        });

    /// <summary>
    /// Reads import.json with a 4096-byte cap and requires that its organization, layout and nonce
    /// match the mounted Inspection.
    /// </summary>
    private WorkingImportRecord ReadImport(LocalInstallIdentityStore install)
    {
        WorkingImportRecord record = WorkingImportRecord.Decode(
            WorkingImportPersistence.Read(
                System.IO.Path.Combine(DirectoryPath, "import.json"), 4096),
            install);
        if (record.OrganizationId != Inspection.Package.OrganizationId
            || record.LayoutId != Inspection.Package.Identity.LayoutId
            || record.PackageNonce != Inspection.Package.Identity.PackageNonce)
            throw new InvalidDataException("Import record differs from the owned working scope.");
        return record;
    }

    /// <summary>
    /// Checked at the start of every guarded operation: the root is verified first, then the
    /// reconciliation flag.
    /// </summary>
    private void RequireSaveUsable()
    {
        root.Verify();
        if (saveNeedsReconciliation)
            throw new IOException(
                "Save publication outcome requires disposal and reopening to reconcile.");
    }

    /// <summary>
    /// Closes SQLite and releases the retained import root.
    /// </summary>
    public void Dispose()
    {
        // The finally releases the root even when closing the database throws.
        try
        {
            Database.Dispose();
        }
        finally
        {
            root.Dispose();
        }
    }
}
