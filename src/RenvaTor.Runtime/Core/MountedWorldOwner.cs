/*
 * Owns the single mounted world: it checks a package file, opens or imports its working store
 * under a private root laid out per organization and layout, and publishes it as current with a
 * fresh mount id. Session authority is revoked on every publish, on a role change and on unmount.
 * Callers then pass that mount id to Use, the evidence and restore reads, Seal and Unmount, which
 * throw "mounted_world_changed" once the id is stale. Work on the store nests the database, stage
 * journal and, where sessions are affected, authority exclusive sections in that order. Admission
 * and source verification are rechecked inside those sections before each piece of work.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;
using NSec.Cryptography;
namespace RenvaTor.Runtime.Core;
internal sealed class MountedWorldOwner : IDisposable {
    private readonly object gate = new(); private readonly WorkingImportRoot root; private readonly RSA issuer;
    private readonly LocalInstallIdentityStore install; private readonly PackageStageJournalStore stages;
    private readonly SessionAuthority authority; private readonly TimeProvider clock;
    /// <summary>
    /// Store and source are set together on publish and cleared together on unmount; with nothing
    /// mounted, mountId is Guid.Empty and mountedRole is empty.
    /// </summary>
    private RetainedPackageSource? source; private PackageWorkingStore? store; private Guid mountId; private string mountedRole = ""; private bool disposed;
    internal MountedWorldOwner(string privateRoot, RSA issuer, LocalInstallIdentityStore install, PackageStageJournalStore stages, SessionAuthority authority, TimeProvider? clock = null) {
        this.issuer = issuer; this.install = install; this.stages = stages; this.authority = authority; this.clock = clock ?? TimeProvider.System;
        root = new WorkingImportRoot(privateRoot);
        // If creating the worlds directory fails, the root is disposed before the exception is
        // rethrown, so a failed constructor doesn't leave it open.
        try { WorkingStoreFiles.CreateDirectory(Path.Combine(root.Path, "worlds")); } catch { root.Dispose(); throw; }
    }
    /// <summary>
    /// Identity comparison: only the exact authority instance given to the constructor matches.
    /// </summary>
    internal bool UsesAuthority(SessionAuthority value) => ReferenceEquals(value, authority);
    internal MountedWorldSnapshot Mount(string path, string role, Action<WorldMountCheckpoint>? checkpoint = null) {
        if (role is not ("air_gapped" or "connected_cache")) throw new ArgumentException("mounted_role_required");
        lock (gate) {
            EnsureUsable();
            // Mounting the path the current source already names skips import: it only rechecks
            // admission, the source without the transport seal, and the runtime definition. A
            // changed role revokes authority and issues a new mount id, but only when no session
            // or hardware work is active. The same role keeps the existing mount id.
            if (source is not null && source.Names(path)) return store!.Database.ExecuteExclusive(() => stages.ExecuteExclusive(() => {
                RequireAdmission(store); source.Verify(false);
                store.ReadRuntimeDefinition(store.Inspection.Package.Identity.LayoutId, stages, issuer, install, clock);
                if (mountedRole != role) authority.ExecuteExclusive(() => {
                    RequireNoSession();
                    authority.Revoke();
                    mountedRole = role;
                    mountId = Guid.NewGuid();
                    return true;
                });
                return SnapshotCore();
            }));
            // For any other path, an active session or hardware activity blocks the mount before
            // the file is even read.
            RequireNoSession();
            var candidateSource = new RetainedPackageSource(path);
            PackageWorkingStore? candidate = null, prepared = null;
            PackageInspection? scope = null;
            byte[]? bytes = null;
            try {
                // The optional checkpoint callback is invoked at three points (source captured,
                // candidate prepared, before publish), so callers can observe or act between
                // phases.
                bytes = candidateSource.Read(); checkpoint?.Invoke(WorldMountCheckpoint.SourceCaptured);
                PackageAdmissionInspection inspection = PackageInspector.InspectForAdmission(bytes, issuer, root.Path, install, clock); scope = inspection.Package;
                // The stage fence is checked on the inspected layout before any working store is
                // opened or imported.
                string? stageFence = stages.AdmissionFence(scope.Identity.LayoutId);
                if (stageFence is not null) throw new InvalidDataException(stageFence);
                // The same organization and layout reuses the already open store rather than
                // opening a second store over the same world directory.
                bool sameWorld = store is not null
                    && store.Inspection.Package.OrganizationId == scope.OrganizationId
                    && store.Inspection.Package.Identity.LayoutId == scope.Identity.LayoutId;
                if (sameWorld) candidate = store;
                else {
                    string worldPath = WorldDirectory(scope.OrganizationId, scope.Identity.LayoutId);
                    // A "current" entry in the world directory means prior working state exists
                    // and is reopened; otherwise the package bytes are imported fresh.
                    candidate = Path.Exists(Path.Combine(worldPath, "current"))
                        ? PackageWorkingStore.OpenExisting(issuer, worldPath, install, scope.OrganizationId, scope.Identity.LayoutId, clock)
                        : PackageWorkingStore.Import(bytes, issuer, worldPath, install, scope.OrganizationId, scope.Identity.LayoutId, clock);
                }
                candidate.RequireKnownTransport(candidateSource.Sha256, issuer, install, clock);
                candidate.ReadRuntimeDefinition(scope.Identity.LayoutId, stages, issuer, install, clock);
                checkpoint?.Invoke(WorldMountCheckpoint.CandidatePrepared);
                // A different world that is currently mounted is sealed before the new one is
                // published. The same world isn't sealed here, because the candidate is that
                // store.
                if (store is not null && !sameWorld) SealCurrent();
                prepared = candidate;
                // Publishing runs under all three exclusive sections. Session, admission and
                // definition checks are repeated after the BeforePublish checkpoint and after the
                // root and source verification, so the swap reflects conditions at that moment.
                MountedWorldSnapshot snapshot = prepared.Database.ExecuteExclusive(() => stages.ExecuteExclusive(() => authority.ExecuteExclusive(() => {
                    RequireNoSession(); RequireAdmission(prepared);
                    checkpoint?.Invoke(WorldMountCheckpoint.BeforePublish);
                    root.Verify(); candidateSource.Verify(true);
                    RequireNoSession(); RequireAdmission(prepared);
                    prepared.ReadRuntimeDefinition(scope.Identity.LayoutId, stages, issuer, install, clock);
                    var saved = prepared.GetSaveState(issuer, install, clock);
                    var published = Guid.NewGuid();
                    var result = Project(published, role, candidateSource, prepared, saved);
                    PackageWorkingStore? old = store;
                    RetainedPackageSource? oldSource = source;
                    authority.Revoke();
                    // Clearing candidate and candidateSource hands ownership to the fields, so the
                    // finally block below won't dispose what was just published.
                    store = prepared; source = candidateSource; mountId = published; mountedRole = role; candidate = null; candidateSource = null;
                    // The old store is disposed only when it differs from the new one, since a
                    // same-world mount reuses it; the old source is always released.
                    try { if (!ReferenceEquals(old, store)) old?.Dispose(); } finally { oldSource?.Dispose(); }
                    return result;
                })));
                return snapshot;
            } finally {
                // The package bytes are zeroed whether the mount succeeds or fails.
                if (bytes is not null) CryptographicOperations.ZeroMemory(bytes);
                // On failure, a newly opened or imported candidate is disposed, but a reused
                // current store never is.
                if (candidate is not null && !ReferenceEquals(candidate, store)) candidate.Dispose();
                candidateSource?.Dispose();
            }
        }
    }
    /// <summary>
    /// Returns null when nothing is mounted.
    /// </summary>
    internal MountedWorldSnapshot? Snapshot() { lock (gate) { EnsureUsable(); return store is null ? null : SnapshotCore(); } }
    /// <summary>
    /// Runs work under the gate and both exclusive sections, after checking admission and verifying
    /// the source without the transport seal. Work receives a runtime definition read fresh on each
    /// call.
    /// </summary>
    internal T Use<T>(Guid expectedMount, Func<PackageWorkingStore, MountedRuntimeDefinition, T> work) {
        lock (gate) {
            EnsureCurrent(expectedMount);
            return store!.Database.ExecuteExclusive(() => stages.ExecuteExclusive(() => {
                RequireAdmission(store); source!.Verify(false);
                var definition = store.ReadRuntimeDefinition(store.Inspection.Package.Identity.LayoutId, stages, issuer, install, clock);
                return work(store, definition);
            }));
        }
    }
    internal MountedCrewEvidence ReadCurrentCrewEvidence(Guid expectedMount)
        => CaptureCurrentCrewEvidence(expectedMount, (_, evidence, _) => evidence);

    internal NpcCrewEvidence ReadCurrentNpcCrewEvidence(Guid expectedMount, Guid opsSession)
        => CaptureCurrentCrewEvidence(expectedMount, (package, evidence, observedAtUtc) => {
            LocalPackageSessionResult session = package.Sessions.ByOpsId(evidence.LayoutId, opsSession);
            if (!session.Accepted)
                throw new InvalidDataException(session.Reason ?? "local_session_read_failed");
            return NpcCrewEvidence.Read(evidence, session.Session!, observedAtUtc);
        });

    private T CaptureCurrentCrewEvidence<T>(Guid expectedMount, Func<PackageWorkingStore, MountedCrewEvidence, DateTimeOffset, T> project) {
        // The time is captured once, before taking the lock, so the evidence read and the
        // projection both use the same instant.
        DateTimeOffset captured = clock.GetUtcNow();
        lock (gate) {
            EnsureCurrent(expectedMount);
            return store!.Database.ExecuteExclusive(() => stages.ExecuteExclusive(() => {
                RequireAdmission(store);
                // Evidence capture requires the transport seal, unlike Use.
                source!.Verify(requireTransportSeal: true);
                var evidence = store.ReadCurrentCrewEvidence(
                    expectedMount, stages, issuer, install, captured);
                var value = project(store, evidence, captured);
                // Mount, admission and source are checked again after the projection. A generation
                // change throws: for example, evidence taken at working generation 7 while the
                // database is now at 8.
                EnsureCurrent(expectedMount);
                RequireAdmission(store);
                source.Verify(requireTransportSeal: true);
                if (evidence.WorkingGeneration != store.Database.Generation)
                    throw new InvalidDataException("crew_capture_generation_changed");
                return value;
            }));
        }
    }

    /// <summary>
    /// Reads one current working/runtime pair for a typed consist restore operation.
    /// </summary>
    internal MountedConsistRestoreInputs ReadConsistRestoreInputs(Guid expectedMount)
        => Use(expectedMount, (package, mounted) => ReadConsistRestoreInputsCore(expectedMount, package, mounted));

    /// <summary>
    /// Reads the current layout-movable candidate envelope within the admitted mount.
    /// </summary>
    internal MountedCurrentMovableCatalog ReadCurrentMovableCatalog(Guid expectedMount) =>
        Use(expectedMount, (_, mounted) => new MountedCurrentMovableCatalog(
            expectedMount, mounted.Definition.LayoutId, mounted.SaveState.WorkingGeneration,
            CurrentMovableCatalog.Compose(mounted.Definition), mounted.ArtifactSha256.ToImmutableDictionary(StringComparer.Ordinal)));

    /// <summary>
    /// Reads one current world/runtime envelope for placement restore.
    /// </summary>
    internal MountedPlacementRestoreInputs ReadPlacementRestoreInputs(Guid expectedMount) {
        // Placement bindings are built from the consist-restore inputs in the same Use call, so
        // both come from one generation of saved state.
        return Use(expectedMount, (package, mounted) => {
            var inputs = ReadConsistRestoreInputsCore(expectedMount, package, mounted);
            var bindings = SavedPlacementRestoreValidator.Build(inputs.Checkpoint!, inputs.SchemaVersion,
                mounted.Definition, inputs.Plan.KnownTrains, inputs.Plan.Engineless);
            return new MountedPlacementRestoreInputs(inputs, bindings);
        });
    }

    private static MountedConsistRestoreInputs ReadConsistRestoreInputsCore(
        Guid expectedMount, PackageWorkingStore package, MountedRuntimeDefinition mounted) =>
        ReadConsistRestoreInputsCore(expectedMount, package, mounted, out _, out _);

    /// <summary>
    /// The out values expose the canonical record and automation lineage from the same read to
    /// callers that need them; the overload above discards them.
    /// </summary>
    private static MountedConsistRestoreInputs ReadConsistRestoreInputsCore(
        Guid expectedMount, PackageWorkingStore package, MountedRuntimeDefinition mounted,
        out SavedLayoutStateRecord? canonicalRecord, out AutomationCheckpointLineage? automationLineage) {
        SavedLayoutStateRead saved = package.SavedState.ReadCanonical();
        if (!saved.ReadSucceeded) throw new InvalidDataException(saved.Reason ?? "saved_state_read_failed");
        canonicalRecord = saved.Record;
        automationLineage = saved.AutomationLineage;
        long generation = mounted.SaveState.WorkingGeneration;
        // Both the saved-state read and the live database must be at the definition's working
        // generation, or the inputs would mix generations.
        if (saved.Generation != generation || package.Database.Generation != generation)
            throw new InvalidDataException("saved_state_generation_changed");
        Guid layout = mounted.Definition.LayoutId;
        // With no saved record, operational is null and the validator receives an empty consist
        // list.
        SavedOperationalState? operational = saved.Record is null
            ? null : SavedOperationalStateCodec.DecodeRecord(saved.Record, layout);
        SavedConsistRestorePlan plan = SavedConsistRestoreValidator.Build(
            operational?.Consists ?? [], mounted.Definition.Roster, mounted.Definition.HardwareConfiguration, layout);
        return new MountedConsistRestoreInputs(expectedMount, layout, generation,
            saved.Record?.Id, saved.Record?.SchemaVersion, operational, plan,
            mounted.ArtifactSha256.ToImmutableDictionary(StringComparer.Ordinal));
    }

    /// <summary>
    /// Sealing keeps the current mount id; the snapshot reflects the state after any save.
    /// </summary>
    internal MountedWorldSnapshot Seal(Guid expectedMount) { lock (gate) { EnsureCurrent(expectedMount); SealCurrent(); return SnapshotCore(); } }
    internal void Unmount(Guid expectedMount) {
        lock (gate) {
            // The store is sealed first. Session quiescence, admission and the sealed source are
            // then rechecked under all three sections before authority is revoked.
            EnsureCurrent(expectedMount); RequireNoSession(); SealCurrent();
            store!.Database.ExecuteExclusive(() => stages.ExecuteExclusive(() => authority.ExecuteExclusive(() => {
                RequireNoSession(); RequireAdmission(store); source!.Verify(true);
                authority.Revoke();
                return true;
            })));
            PackageWorkingStore old = store!; RetainedPackageSource oldSource = source!;
            // The fields are cleared before disposal, so if disposing throws, nothing is left
            // mounted.
            store = null; source = null; mountId = Guid.Empty; mountedRole = "";
            try { old.Dispose(); } finally { oldSource.Dispose(); }
        }
    }
    private void SealCurrent() => store!.Database.ExecuteExclusive(() => stages.ExecuteExclusive(() => {
        RequireAdmission(store); source!.Verify(true);
        store.ReadRuntimeDefinition(store.Inspection.Package.Identity.LayoutId, stages, issuer, install, clock);
        var saved = store.GetSaveState(issuer, install, clock);
        // A save is made only when there are unsealed changes; otherwise the existing sealed state
        // is returned.
        if (saved.UnsealedChanges > 0) saved = store.Save(issuer, install, clock);
        source.Verify(true);
        return saved;
    }));
    /// <summary>
    /// Snapshots verify the source without requiring the transport seal.
    /// </summary>
    private MountedWorldSnapshot SnapshotCore() { source!.Verify(false); return Project(mountId, mountedRole, source, store!, store!.GetSaveState(issuer, install, clock)); }
    /// <summary>
    /// The final status reason is the coherence hold if there is one, otherwise the stage fence at
    /// the optional time; it is null when the world is admissible.
    /// </summary>
    private MountedWorldSnapshot Project(Guid id, string role, RetainedPackageSource source, PackageWorkingStore store, WorkingSealState saved, DateTimeOffset? observedAtUtc = null)
        => new(id, store.Inspection.Package.OrganizationId, store.Inspection.Package.Identity.LayoutId, role,
            source.PhysicalPath, source.Sha256, saved.PackagePath, saved.PackageSha256, saved.WorkingGeneration, saved.SealedGeneration,
            saved.Package.LicenseDisposition, store.LifecycleCoherenceReason ?? stages.AdmissionFence(store.Inspection.Package.Identity.LayoutId, observedAtUtc));
    private string WorldDirectory(Guid organization, Guid layout) {
        // Ids are formatted "N" (32 hex digits, no hyphens), giving worlds/org/layout, and the
        // root is verified both before and after the directories are created.
        root.Verify(); string org = Path.Combine(root.Path, "worlds", organization.ToString("N"));
        WorkingStoreFiles.CreateDirectory(org); string world = Path.Combine(org, layout.ToString("N"));
        WorkingStoreFiles.CreateDirectory(world); root.Verify(); return world;
    }
    private void RequireAdmission(PackageWorkingStore? package, DateTimeOffset? observedAtUtc = null) {
        // The coherence hold is checked before the stage fence and is reported with the
        // "package_coherence_hold:" prefix.
        string? hold = package!.LifecycleCoherenceReason;
        if (hold is not null) throw new InvalidDataException("package_coherence_hold:" + hold);
        string? reason = stages.AdmissionFence(package.Inspection.Package.Identity.LayoutId, observedAtUtc);
        if (reason is not null) throw new InvalidDataException(reason);
    }
    private void RequireNoSession() {
        // An active session, hardware setup and pending hardware writes each block with their own
        // reason.
        if (authority.Snapshot.Active) throw new InvalidOperationException("world_session_requires_quiescence");
        if (authority.HardwareSetupInProgress) throw new InvalidOperationException("world_hardware_setup_in_progress");
        if (authority.HasPendingHardwareWrites) throw new InvalidOperationException("world_hardware_writes_in_progress");
    }
    private void EnsureCurrent(Guid expected) {
        EnsureUsable();
        // Guid.Empty never matches, even when nothing is mounted and mountId is also empty.
        if (expected == Guid.Empty || store is null || expected != mountId) throw new InvalidOperationException("mounted_world_changed");
    }
    private void EnsureUsable() { ObjectDisposedException.ThrowIf(disposed, this); root.Verify(); }
    public void Dispose() {
        lock (gate) {
            // Repeated Dispose calls return without doing anything.
            if (disposed) return;
            // Unlike Unmount, only hardware activity blocks here, not an active session. If it
            // throws, disposed stays false, so a later Dispose runs again.
            if (store is not null) authority.ExecuteExclusive(() => {
                if (authority.HardwareSetupInProgress) throw new InvalidOperationException("world_hardware_setup_in_progress");
                if (authority.HasPendingHardwareWrites) throw new InvalidOperationException("world_hardware_writes_in_progress");
                authority.Revoke();
                return true;
            });
            disposed = true;
            // Nested finally blocks ensure the root is disposed even if disposing the store or the
            // source throws.
            try { store?.Dispose(); } finally { try { source?.Dispose(); } finally { root.Dispose(); } }
        }
    }
}
