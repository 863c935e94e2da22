/*
 * Decrypts an organization package with a trusted issuer key, validates its archive and manifest,
 * stages the embedded state database in a scratch directory, and builds an import capture from it.
 * The capture holds copied runtime artifacts, panels and hardware rebuilt from the database,
 * learned roster, crew and rulebook projections, a licence disposition, and a provenance record of
 * SHA-256 digests. Read and ReadDiscovered both go through ReadCore, which decrypts and hashes
 * before handing off to Materialize. The two refresh methods reopen a previously imported package,
 * check it against the stored provenance JSON, and rerun only the crew or rulebook projection.
 */
using System.Collections.Immutable;
using System.Data;
using System.Data.Common;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationPackageReader
{
    /// <summary>
    /// Decrypts and verifies the package against the issuer key and returns only its organization
    /// id and the exporting user id. The user id is null when the payload carries no crew
    /// authority. The payload is disposed once the tuple is built.
    /// </summary>
    internal static (Guid OrganizationId, Guid? ExportingUserId) AuthenticatedOrigin(
        ReadOnlySpan<byte> package,
        RSA trustedIssuer)
    {
        using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, trustedIssuer);
        return (payload.OrganizationId, payload.CrewAuthority?.ExportingUserId);
    }

    /// <summary>
    /// No byte-order mark, and throwOnInvalidBytes is set, so GetByteCount throws
    /// EncoderFallbackException on an unpaired surrogate instead of substituting a replacement
    /// character.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);
    /// <summary>
    /// Serializes with camelCase names and writes the two enum types as strings. It is used for
    /// learned materializations, provenance and the rebuilt panels document, but not for the
    /// absent-source markers.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        Converters =
        {
            new JsonStringEnumConverter<HardwareLearnCandidateKind>(),
            new JsonStringEnumConverter<PackageLicenseState>()
        }
    };
    /// <summary>
    /// Known runtime artifact paths. Archive entries are matched against them case-insensitively
    /// only to detect a wrong spelling; artifacts are stored under the exact spelling listed here.
    /// Audio paths named by layout/sounds.json are added to this set per package.
    /// </summary>
    private static readonly string[] RuntimePaths =
    [
        "layout/layout.json",
        "layout/hardware-map.json",
        "layout/micro-nodes.json",
        "layout/signal-masts.json",
        "layout/signal-head-bindings.json",
        "layout/interlocking-routes.json",
        "signaling/systems.json",
        "layout/signal-custom-rules.json",
        "layout/turnout-control.json",
        "layout/movable-devices.json",
        "layout/automation-objects.json",
        "layout/automation-rules.json",
        "layout/automation-tables.json",
        "causal-rules/accumulators.json",
        "reference/episode-contexts.json",
        "config/fast-clock.json",
        "config/panels.json",
        "config/hardware.json",
        "roster/inventory.json",
        "roster/consists.json",
        "roster/decoders.json",
        "roster/calibrations.rscal",
        "roster/speed-profiles.json",
        "layout/automation-schedules.json",
        "layout/yard-routes.json",
        "layout/places.json",
        "layout/element-restrictions.json",
        "roster/function-macros.json",
        "layout/sounds.json",
        "layout/turnout-sets.json",
        "mesh/pairing.json"
    ];

    /// <summary>
    /// Snapshot keys under import/ are produced by Materialize itself rather than copied from the
    /// archive.
    /// </summary>
    internal const string ProvenanceArtifactPath = "import/source.json";
    internal const string ScheduleMaterializationArtifactPath =
        "import/schedule-materialization.json";
    internal const string DecoderMaterializationArtifactPath =
        "import/decoder-materialization.json";
    internal const string CalibrationMaterializationArtifactPath =
        "import/calibration-materialization.json";

    /// <summary>
    /// Fixed-layout import: the payload must name expectedLayoutId, and the metadata lambda ignores
    /// the layout id it is given and always returns the supplied revision and name.
    /// </summary>
    internal static OrganizationPackageImportCapture Read(
        ReadOnlySpan<byte> package,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        Guid expectedOrganizationId,
        Guid expectedLayoutId,
        long nativeDefinitionRevision,
        string layoutName,
        TimeProvider? timeProvider = null) =>
        ReadCore(package,
            trustedIssuer,
            trustedScratchRoot,
            localInstall,
            expectedOrganizationId,
            expectedLayoutId,
            _ => (nativeDefinitionRevision, layoutName),
            timeProvider);

    /// <summary>
    /// Passes a null expected layout, so whatever layout the payload identity names is accepted,
    /// and nativeMetadata is called with that id to supply its revision and name.
    /// </summary>
    internal static OrganizationPackageImportCapture ReadDiscovered(
        ReadOnlySpan<byte> package,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        Guid expectedOrganizationId,
        Func<Guid, (long NativeDefinitionRevision, string LayoutName)> nativeMetadata,
        TimeProvider? timeProvider = null) =>
        ReadCore(package,
            trustedIssuer,
            trustedScratchRoot,
            localInstall,
            expectedOrganizationId,
            null,
            nativeMetadata,
            timeProvider);

    private static OrganizationPackageImportCapture ReadCore(
        ReadOnlySpan<byte> package,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        Guid expectedOrganizationId,
        Guid? expectedLayoutId,
        Func<Guid, (long NativeDefinitionRevision, string LayoutName)> nativeMetadata,
        TimeProvider? timeProvider)
    {
        ArgumentNullException.ThrowIfNull(localInstall);
        ArgumentNullException.ThrowIfNull(nativeMetadata);
        // With a null expectedLayoutId (ReadDiscovered), the nullable comparison with Guid.Empty
        // is false, so only an explicit empty layout id or an empty organization id is rejected
        // here, before any decryption.
        if (expectedOrganizationId == Guid.Empty || expectedLayoutId == Guid.Empty)
        {
            throw new InvalidDataException("organization_scope_mismatch");
        }
        // The install id is captured before any work and compared again at the end of Materialize,
        // so an install identity that changes during the import fails the import.
        Guid localInstallId = localInstall.InstallId;
        TimeProvider provider = timeProvider ?? TimeProvider.System;
        // One verification instant is used for the licence evaluation, the crew projection and the
        // provenance timestamp, so all three agree.
        DateTimeOffset verificationUtc = provider.GetUtcNow().ToUniversalTime();
        using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, trustedIssuer);
        // The transport digest covers the encrypted package bytes as received. The issuer digest
        // covers the key's DER SubjectPublicKeyInfo. The refresh methods later compare both
        // against the stored provenance.
        return Materialize(payload, Hash(package), Hash(trustedIssuer.ExportSubjectPublicKeyInfo()),
            trustedScratchRoot, localInstall, localInstallId, provider, verificationUtc,
            expectedOrganizationId, expectedLayoutId, nativeMetadata);
    }

    /// <summary>
    /// The import's work on a payload that <see cref="RspkgEnvelopeReader.Decrypt"/> has verified:
    /// archive validation, the runtime artifacts, the staged state database, the licence evaluated
    /// at <paramref name="verificationUtc"/> and the provenance naming the package's and the
    /// issuer key's digests.
    /// </summary>
    internal static OrganizationPackageImportCapture Materialize(
        RspkgPayload payload,
        string transportSha256,
        string issuerPublicKeySha256,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        Guid localInstallId,
        TimeProvider provider,
        DateTimeOffset verificationUtc,
        Guid expectedOrganizationId,
        Guid? expectedLayoutId,
        Func<Guid, (long NativeDefinitionRevision, string LayoutName)> nativeMetadata)
    {
        // When expectedLayoutId is null, the right-hand side collapses to the identity's own
        // LayoutId, so the layout check always passes. A null Identity is still rejected by the
        // clause before it, which is why the null-forgiving access below holds.
        if (payload.OrganizationId != expectedOrganizationId ||
            payload.Identity is null ||
            payload.Identity?.LayoutId != (expectedLayoutId ?? payload.Identity?.LayoutId))
        {
            throw new InvalidDataException("organization_scope_mismatch");
        }
        var identity = payload.Identity!;
        Guid layoutId = identity.LayoutId;
        (long nativeRevision, string layoutName) = nativeMetadata(layoutId);
        if (nativeRevision <= 0 || string.IsNullOrWhiteSpace(layoutName) ||
            layoutName.Length > 512)
        {
            throw new InvalidDataException("organization_design_payload_invalid");
        }
        int layoutNameUtf8Bytes;
        try { layoutNameUtf8Bytes = StrictUtf8.GetByteCount(layoutName); }
        catch (EncoderFallbackException exception)
        {
            throw new InvalidDataException("organization_layout_name_invalid", exception);
        }
        if (layoutNameUtf8Bytes > 512)
        {
            throw new InvalidDataException("organization_layout_name_invalid");
        }
        // Archive validation runs before manifest validation, which needs the validated file set.
        // The archive is disposed when Materialize returns or throws.
        using var validated = PackageArchiveReader.Validate(payload);
        int actualSchemaVersion = PackageManifestValidator.Validate(payload, validated);
        var artifacts = ImmutableDictionary
            .CreateBuilder<string, ImmutableArray<byte>>(StringComparer.Ordinal);
        var artifactHashes = ImmutableDictionary
            .CreateBuilder<string, string>(StringComparer.Ordinal);
        // Running estimate of the snapshot's footprint, starting from the larger of the name's
        // UTF-16 and UTF-8 byte counts plus 256. For a 10-character ASCII name: max(20, 10) + 256
        // = 276.
        long nativeBytes = Math.Max(layoutName.Length * 2L, layoutNameUtf8Bytes) + 256L;
        // Each stored artifact must be 1 byte to 16 MiB. It adds its length, its path's larger
        // encoded size and 128 to the tally, which may not exceed 128 MiB. The builder's Add
        // throws on a duplicate key, so each path can be stored once only.
        void Add(string path, ReadOnlySpan<byte> bytes)
        {
            RequireSize(bytes.Length);
            nativeBytes += bytes.Length +
                Math.Max(path.Length * 2L, StrictUtf8.GetByteCount(path)) + 128L;
            if (nativeBytes > 134217728L)
            {
                throw new InvalidDataException("organization_catalog_size_limit");
            }
            artifacts.Add(path, ImmutableArray.Create(bytes.ToArray()));
        }
        // Fetches a file the archive must contain and applies the per-artifact size rule, but does
        // not add to the tally.
        ReadOnlyMemory<byte> File(string path)
        {
            ReadOnlyMemory<byte> file = validated.GetFile(path);
            RequireSize(file.Length);
            return file;
        }
        // Returns null when the path is absent. No size rule is applied here; the readers that
        // receive the bytes handle them.
        ReadOnlyMemory<byte>? Optional(string path) =>
            validated.Files.TryGetValue(path, out ReadOnlyMemory<byte> file) ? file : (ReadOnlyMemory<byte>?)null;
        // The sounds document is read first so that the audio files it names become known artifact
        // paths in the loop below.
        ReadOnlyMemory<byte>? soundsSource = validated.Files.TryGetValue("layout/sounds.json", out var soundsFile)
            ? soundsFile
            : (ReadOnlyMemory<byte>?)null;
        ImmutableArray<string> soundPaths = RuntimeLayoutSoundsReader.AudioPaths(soundsSource);
        foreach (var file in validated.Files)
        {
            // Every archive entry is compared case-insensitively with every known path. The
            // canonical spelling is returned so a case mismatch can be distinguished from no
            // match.
            string? canonicalPath = RuntimePaths.Concat(soundPaths)
                .FirstOrDefault(path => path.Equals(file.Key, StringComparison.OrdinalIgnoreCase));
            if (canonicalPath is not null && canonicalPath != file.Key)
            {
                // Artifact lookups are case-sensitive, so a known name spelled with a different
                // case is rejected rather than accepted under a second spelling.
                throw new InvalidDataException(
                    "organization_runtime_artifact_name_invalid");
            }
            if (canonicalPath is not null)
            {
                artifactHashes.Add(file.Key, Hash(file.Value.Span));
                // The layout definition goes into the design's Definition instead. Panels and
                // hardware are rebuilt from the database and stored later under the same keys;
                // copying them here would make the later Add throw on a duplicate key.
                if (file.Key is not ("layout/layout.json" or "config/panels.json" or "config/hardware.json"))
                {
                    Add(file.Key, file.Value.Span);
                }
            }
            // Only known runtime artifacts are copied into the organization snapshot; other
            // files are validated with the archive but not copied.
            else if (file.Key is "state.db" or "manifest.json" or "sync/editorial-base-panels.json")
            {
                // Only the hash of these package files is recorded.
                artifactHashes.Add(file.Key, Hash(file.Value.Span));
            }
        }
        // A marker with sourcePresent set to false is stored when the source file is absent, so the
        // snapshot records the absence explicitly rather than by omission.
        if (!validated.Files.ContainsKey("layout/automation-schedules.json"))
        {
            // These marker objects use only lowercase property names, so they serialize the same
            // with or without the shared options.
            Add(ScheduleMaterializationArtifactPath, JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                sourcePresent = false
            }));
        }
        if (!validated.Files.ContainsKey("roster/decoders.json"))
        {
            Add(DecoderMaterializationArtifactPath, JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                sourcePresent = false
            }));
        }
        if (!validated.Files.ContainsKey("roster/calibrations.rscal"))
        {
            Add(CalibrationMaterializationArtifactPath, JsonSerializer.SerializeToUtf8Bytes(new
            {
                schemaVersion = 1,
                sourcePresent = false
            }));
        }
        // The layout definition is required. Its length enters the tally without path overhead and
        // is not tested against the 128 MiB cap here; the next Add call tests the cumulative
        // total.
        ReadOnlyMemory<byte> layoutBytes = File("layout/layout.json");
        RequireSize(layoutBytes.Length);
        nativeBytes += layoutBytes.Length;
        // Inventory and consists are required; decoders are passed through as null when absent.
        var roster = RuntimeRosterReader.Read(
            File("roster/inventory.json"),
            File("roster/consists.json"),
            Optional("roster/decoders.json"));
        ImmutableArray<NativeLocomotiveSpeedLibrary> speedLibraries =
            ImmutableArray<NativeLocomotiveSpeedLibrary>.Empty;
        ReadOnlyMemory<byte>? speedSource = Optional("roster/speed-profiles.json");
        // Every speed library must name a locomotive in the inventory. A profile for an unknown
        // id, or for an inventory item that is not a locomotive, rejects the whole package.
        if (speedSource is { } speedBytes)
        {
            speedLibraries = NativeLocomotiveSpeedPackageFile.Read(
                speedBytes,
                expectedOrganizationId);
            var locomotives = roster.Inventory
                .Where(item => item.IsLocomotive)
                .Select(item => item.Id)
                .ToHashSet();
            if (speedLibraries.Any(library => !locomotives.Contains(library.LocomotiveId)))
            {
                throw new InvalidDataException("native_speed_profile_package_invalid");
            }
        }
        // Captured before staging so the database readers can fall back to, or reconcile with, the
        // package's own files.
        ReadOnlyMemory<byte>? panelsSource = Optional("config/panels.json");
        ReadOnlyMemory<byte>? hardwareSource = Optional("config/hardware.json");
        // The staged copy of the database lives in the scratch root until the stage is disposed at
        // the end of Materialize.
        using var stage = new PrivatePackageStage(trustedScratchRoot);
        stage.WriteDatabase(validated.GetFile("state.db").Span);
        // The database's identity is checked against the payload before any layout, crew or
        // saved-state data is read from it.
        PackageDatabaseIdentityValidator.Validate(stage.DatabasePath, payload);
        // Crew history is inspected only when the presence policy demands it. Otherwise the
        // inspection stays null and the provenance records that no crew evidence was present.
        CrewHistoryInspection? crewInspection = PackageCrewPresencePolicy.RequiresValidation(
            stage.DatabasePath,
            payload)
            ? CrewCurrentStateValidator.InspectHistoryForImport(
                stage.DatabasePath,
                payload,
                localInstall,
                provider)
            : null;
        PackageSavedStateSnapshot savedState = PackageSavedStateReader.Read(
            stage.DatabasePath,
            layoutId);
        // The connection is scoped to the panels, hardware and learned-roster reads, so it is
        // closed before the crew and rulebook projections run.
        using (SqliteConnection db = PackageSnapshotDatabase.Open(stage.DatabasePath))
        {
            var panels = WorkingPanelDocumentReader.Read(db, layoutId, panelsSource);
            // None means neither the database nor the package file produced panels.
            if (panels.Source == PanelDocumentSource.None)
            {
                throw new InvalidDataException("organization_package_panels_incomplete");
            }
            // Panels from the working document are accepted without a package file. Any other
            // source requires config/panels.json to be present in the archive.
            if (panels.Source != PanelDocumentSource.WorkingDocument &&
                !validated.Files.ContainsKey("config/panels.json"))
            {
                throw new InvalidDataException("organization_package_panels_incomplete");
            }
            // The stored panels document is always the rebuilt one, never the package's file
            // verbatim.
            Add("config/panels.json", SerializePanels(panels));

            var hardware = HardwareConfigurationDatabase.Read(
                db,
                layoutId,
                hardwareSource);
            // Hardware is accepted either when the package ships config/hardware.json or when the
            // database holds a complete working manifest. RequireExact then applies the scope
            // check with its own error code.
            if (!hardwareSource.HasValue && !hardware.CompleteWorkingManifest)
            {
                throw new InvalidDataException("organization_package_hardware_incomplete");
            }
            HardwareConfigurationDatabase.RequireExact(
                hardware,
                "organization_package_hardware_scope_invalid");
            Add("config/hardware.json", System.Text.Encoding.UTF8.GetBytes(hardware.Json));
            // Learned hardware candidates are applied to the roster, and only the resulting
            // Materializations are written, tagged with the organization and layout ids.
            RuntimeRosterDefinition learnedRoster = HardwareLearnRosterReader.Apply(
                db,
                expectedOrganizationId,
                layoutId,
                roster);
            Add("roster/learned-materializations.json",
                JsonSerializer.SerializeToUtf8Bytes(new
                {
                    schemaVersion = 1,
                    organizationId = expectedOrganizationId,
                    layoutId,
                    materializations = learnedRoster.Materializations
                }, Json));
        }
        (OrganizationImportedCrewProvenance? importedCrew, ImmutableArray<byte> localCrew) =
            OrganizationNpcCrewProjection.Materialize(
                expectedOrganizationId,
                layoutId,
                crewInspection,
                payload.CrewAuthority,
                verificationUtc);
        // An empty projection means there is no local crew state to store, so no crew artifact is
        // added.
        if (!localCrew.IsEmpty)
        {
            Add("import/crew-state.json", localCrew.AsSpan());
        }
        (OrganizationImportedRulebookProvenance? importedRulebooks, ImmutableArray<byte> localRulebooks) =
            OrganizationRulebookProjection.Materialize(
                expectedOrganizationId,
                layoutId,
                validated.Files);
        // The rulebook projection works over the whole validated file set, and its artifact is
        // likewise added only when non-empty.
        if (!localRulebooks.IsEmpty)
        {
            Add("import/rulebook-source.bin", localRulebooks.AsSpan());
        }
        PackageLicenseDisposition disposition = payload.License.Evaluate(verificationUtc);
        // The artifact hashes come from the package bytes as received. For panels and hardware,
        // the provenance therefore names the package files, not the rebuilt documents stored in
        // the snapshot.
        var origin = new OrganizationPackageProvenance(
            1,
            expectedOrganizationId,
            payload.Identity,
            payload.FormatVersion,
            actualSchemaVersion,
            transportSha256,
            payload.EncryptedSha256,
            issuerPublicKeySha256,
            localInstallId,
            verificationUtc,
            payload.License,
            disposition,
            crewInspection is not null,
            crewInspection?.IsFormalCrewEvidence == true,
            artifactHashes.ToImmutable())
        {
            NpcCrew = importedCrew,
            Rulebooks = importedRulebooks
        };
        // Provenance is added after every other artifact, so its size counts toward the same 128
        // MiB cap.
        Add(ProvenanceArtifactPath, JsonSerializer.SerializeToUtf8Bytes(origin, Json));
        var design = new OrganizationLayoutDesign(
            OrganizationId: expectedOrganizationId,
            LayoutId: layoutId,
            Name: layoutName,
            DefinitionRevision: nativeRevision,
            Definition: ImmutableArray.Create(layoutBytes.ToArray()),
            Artifacts: artifacts.ToImmutable());
        // Parsing the assembled design yields the places and element restrictions whose install
        // log lines go into the capture.
        LayoutRuntimeDefinition parsed = OrganizationRuntimeDefinitionReader.Read(
            design,
            expectedOrganizationId,
            layoutId);
        // Materialize receives the id that ReadCore captured; a mismatch here means the install
        // identity changed during the import.
        if (localInstall.InstallId != localInstallId)
        {
            throw new InvalidDataException("organization_package_install_changed");
        }
        return new OrganizationPackageImportCapture(design, origin, disposition,
            crewInspection, savedState)
        {
            SpeedLibraries = speedLibraries,
            PlacesNotes = RuntimePlacesReader.InstallLogLines(layoutId, parsed.Places),
            RestrictionNotes = ElementRestrictionReader.InstallLogLines(
                layoutId,
                parsed.ElementRestrictions)
        };
    }

    /// <summary>
    /// Re-verifies a package that was already imported before refreshing only its crew projection.
    /// Each comparison against the stored provenance throws organization_npc_crew_source_changed on
    /// mismatch. The result is returned only after every check passes.
    /// </summary>
    internal static (OrganizationImportedCrewProvenance ImportedCrew, ImmutableArray<byte> LocalCrew)
        ReadNpcCrewRefresh(
        ReadOnlySpan<byte> package,
        OrganizationNpcCrewRefreshSource original,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        TimeProvider? timeProvider = null)
    {
        // The stored provenance is parsed with a 1 MiB cap before anything else, so an oversized
        // record fails before any decryption.
        JsonElement root = NpcCrewJson.Parse(original.ProvenanceJson,
            1048576,
            "organization_import_provenance_size_invalid");
        // Cheap digest checks run before decryption. A different package or a different issuer key
        // fails without decrypting anything.
        if (Hash(package) != original.Scope.TransportSha256 ||
            Hash(trustedIssuer.ExportSubjectPublicKeyInfo()) !=
            NpcCrewJson.Text(root, "IssuerPublicKeySha256", 64, true))
        {
            throw new InvalidDataException("organization_npc_crew_source_changed");
        }
        Guid localInstallId = localInstall.InstallId;
        TimeProvider provider = timeProvider ?? TimeProvider.System;
        DateTimeOffset verificationUtc = provider.GetUtcNow().ToUniversalTime();
        using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, trustedIssuer);
        // Identity and licence are reserialized and compared structurally with the stored JSON.
        // The encrypted digest and container format version must also match what was recorded.
        if (payload.OrganizationId != original.Scope.OrganizationId ||
            payload.Identity?.LayoutId != original.Scope.LayoutId ||
            !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(payload.Identity), NpcCrewJson.Field(root, "Identity")) ||
            !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(payload.License), NpcCrewJson.Field(root, "License")) ||
            payload.EncryptedSha256 != NpcCrewJson.Text(root, "EncryptedPayloadSha256", 64, true) ||
            payload.FormatVersion !=
                NpcCrewJson.Integer(NpcCrewJson.Field(root, "ContainerFormatVersion"), 1, ushort.MaxValue))
        {
            throw new InvalidDataException("organization_npc_crew_source_changed");
        }
        using ValidatedPackageArchive validated = PackageArchiveReader.Validate(payload);
        int schemaVersion = PackageManifestValidator.Validate(payload, validated);
        // The manifest schema version found now must equal the one recorded at import.
        if (schemaVersion !=
            NpcCrewJson.Integer(NpcCrewJson.Field(root, "ActualManifestSchemaVersion"), 1, int.MaxValue))
        {
            throw new InvalidDataException("organization_npc_crew_source_changed");
        }
        // Only when the crew authority requires a local anchor must this install be the one that
        // performed the original inspection.
        if (payload.CrewAuthority?.RequiresLocalAnchor == true &&
            localInstallId != NpcCrewJson.Id(root, "InspectedLocalInstallId"))
        {
            throw new InvalidDataException("organization_npc_crew_anchor_changed");
        }
        using var stage = new PrivatePackageStage(trustedScratchRoot);
        stage.WriteDatabase(validated.GetFile("state.db").Span);
        PackageDatabaseIdentityValidator.Validate(stage.DatabasePath, payload);
        CrewHistoryInspection? inspection = PackageCrewPresencePolicy.RequiresValidation(
            stage.DatabasePath,
            payload)
            ? CrewCurrentStateValidator.InspectHistoryForImport(
                stage.DatabasePath,
                payload,
                localInstall,
                provider)
            : null;
        // The == and != here evaluate left to right: the formal-evidence result is taken as false
        // when there is no inspection, then compared with the stored flag. Both evidence flags
        // must match the original import.
        if ((inspection is not null) != NpcCrewJson.Flag(root, "HasCrewEvidence") ||
            inspection?.IsFormalCrewEvidence == true !=
                NpcCrewJson.Flag(root, "HasFormalCrewEvidence"))
        {
            throw new InvalidDataException("organization_npc_crew_source_changed");
        }
        (OrganizationImportedCrewProvenance? importedCrew, ImmutableArray<byte> localCrew) =
            OrganizationNpcCrewProjection.Materialize(
                original.Scope.OrganizationId,
                original.Scope.LayoutId,
                inspection,
                payload.CrewAuthority,
                verificationUtc);
        if (localInstall.InstallId != localInstallId)
        {
            throw new InvalidDataException("organization_package_install_changed");
        }
        // The projection uses the original scope's organization and layout ids, not the payload's,
        // although the checks above made them equal.
        return (importedCrew!, localCrew);
    }

    /// <summary>
    /// Performs the same verification sequence as the crew refresh, with rulebook error codes, and
    /// then reruns only the rulebook projection. No verification time is taken here; the time
    /// provider serves only the crew history inspection.
    /// </summary>
    internal static (OrganizationImportedRulebookProvenance ImportedRulebooks, ImmutableArray<byte> LocalRulebook)
        ReadRulebookRefresh(
        ReadOnlySpan<byte> package,
        OrganizationRulebookRefreshSource original,
        RSA trustedIssuer,
        string trustedScratchRoot,
        LocalInstallIdentityStore localInstall,
        TimeProvider? timeProvider = null)
    {
        JsonElement root = NpcCrewJson.Parse(original.ProvenanceJson,
            1048576,
            "organization_import_provenance_size_invalid");
        if (Hash(package) != original.Scope.TransportSha256 ||
            Hash(trustedIssuer.ExportSubjectPublicKeyInfo()) !=
            NpcCrewJson.Text(root, "IssuerPublicKeySha256", 64, true))
        {
            throw new InvalidDataException("organization_rulebook_source_changed");
        }
        Guid localInstallId = localInstall.InstallId;
        TimeProvider provider = timeProvider ?? TimeProvider.System;
        using RspkgPayload payload = RspkgEnvelopeReader.Decrypt(package, trustedIssuer);
        if (payload.OrganizationId != original.Scope.OrganizationId ||
            payload.Identity?.LayoutId != original.Scope.LayoutId ||
            !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(payload.Identity), NpcCrewJson.Field(root, "Identity")) ||
            !JsonElement.DeepEquals(JsonSerializer.SerializeToElement(payload.License), NpcCrewJson.Field(root, "License")) ||
            payload.EncryptedSha256 != NpcCrewJson.Text(root, "EncryptedPayloadSha256", 64, true) ||
            payload.FormatVersion !=
                NpcCrewJson.Integer(NpcCrewJson.Field(root, "ContainerFormatVersion"), 1, ushort.MaxValue))
        {
            throw new InvalidDataException("organization_rulebook_source_changed");
        }
        using ValidatedPackageArchive validated = PackageArchiveReader.Validate(payload);
        int schemaVersion = PackageManifestValidator.Validate(payload, validated);
        if (schemaVersion !=
            NpcCrewJson.Integer(NpcCrewJson.Field(root, "ActualManifestSchemaVersion"), 1, int.MaxValue))
        {
            throw new InvalidDataException("organization_rulebook_source_changed");
        }
        if (payload.CrewAuthority?.RequiresLocalAnchor == true &&
            localInstallId != NpcCrewJson.Id(root, "InspectedLocalInstallId"))
        {
            throw new InvalidDataException("organization_rulebook_anchor_changed");
        }
        using var stage = new PrivatePackageStage(trustedScratchRoot);
        stage.WriteDatabase(validated.GetFile("state.db").Span);
        PackageDatabaseIdentityValidator.Validate(stage.DatabasePath, payload);
        CrewHistoryInspection? inspection = PackageCrewPresencePolicy.RequiresValidation(
            stage.DatabasePath,
            payload)
            ? CrewCurrentStateValidator.InspectHistoryForImport(
                stage.DatabasePath,
                payload,
                localInstall,
                provider)
            : null;
        if ((inspection is not null) != NpcCrewJson.Flag(root, "HasCrewEvidence") ||
            inspection?.IsFormalCrewEvidence == true !=
                NpcCrewJson.Flag(root, "HasFormalCrewEvidence"))
        {
            throw new InvalidDataException("organization_rulebook_source_changed");
        }
        (OrganizationImportedRulebookProvenance? importedRulebooks, ImmutableArray<byte> localRulebook) =
            OrganizationRulebookProjection.Materialize(
                original.Scope.OrganizationId,
                original.Scope.LayoutId,
                validated.Files);
        if (localInstall.InstallId != localInstallId)
        {
            throw new InvalidDataException("organization_package_install_changed");
        }
        return (importedRulebooks!, localRulebook);
    }

    /// <summary>
    /// Accepts 1 to 16777216 bytes (16 MiB). Zero-length files are rejected, so no artifact is ever
    /// stored empty.
    /// </summary>
    private static void RequireSize(int length)
    {
        if (length <= 0 || length > 16777216)
        {
            throw new InvalidDataException("organization_artifact_size_invalid");
        }
    }

    /// <summary>
    /// Produces 64 lowercase hex characters, the length the refresh methods read from the stored
    /// provenance.
    /// </summary>
    private static string Hash(ReadOnlySpan<byte> value) =>
        Convert.ToHexStringLower(SHA256.HashData(value));

    /// <summary>
    /// Rebuilds each panel and cell from its free-form Data object, then overwrites the typed
    /// fields. For example, a Data key "PanelID" is removed and replaced by "panelId" holding
    /// panel.PanelId, so the typed value always wins. Any cells array in Data is replaced wholesale
    /// by the rebuilt one.
    /// </summary>
    private static byte[] SerializePanels(RuntimePanelDocument document)
    {
        var panels = new JsonArray();
        foreach (RuntimePanel panel in document.Panels)
        {
            var item = JsonSerializer.SerializeToNode(panel.Data)!.AsObject();
            item.Sanitize("panelId", JsonValue.Create(panel.PanelId));
            item.Sanitize("layoutId", JsonValue.Create(panel.LayoutId));
            item.Sanitize("name", JsonValue.Create(panel.Name));
            item.Sanitize("index", JsonValue.Create(panel.Index));
            item.Sanitize("gridWidth", JsonValue.Create(panel.GridWidth));
            item.Sanitize("gridHeight", JsonValue.Create(panel.GridHeight));
            item.Sanitize("cellSize", JsonValue.Create(panel.CellSize));
            var cells = new JsonArray();
            foreach (RuntimePanelCell cell in panel.Cells)
            {
                var node = JsonSerializer.SerializeToNode(cell.Data)!.AsObject();
                node.Sanitize("cellId", JsonValue.Create(cell.CellId));
                node.Sanitize("col", JsonValue.Create(cell.Col));
                node.Sanitize("row", JsonValue.Create(cell.Row));
                node.Sanitize("band", JsonValue.Create(cell.Band));
                node.Sanitize("elevation", JsonValue.Create(cell.Elevation));
                node.Sanitize("zIndex", JsonValue.Create(cell.ZIndex));
                node.Sanitize("elementTypeId", JsonValue.Create(cell.ElementTypeId));
                node.Sanitize("elementTypeCode", JsonValue.Create(cell.ElementTypeCode));
                node.Sanitize("orientation", JsonValue.Create(cell.Orientation));
                node.Sanitize("spanWidth", JsonValue.Create(cell.SpanWidth));
                node.Sanitize("spanHeight", JsonValue.Create(cell.SpanHeight));
                node.Sanitize("name", JsonValue.Create(cell.Name));
                node.Sanitize("dccAddress", JsonValue.Create(cell.DccAddress));
                node.Sanitize("isBlockSegment", JsonValue.Create(cell.IsBlockSegment));
                node.Sanitize("graphNodeId", JsonValue.Create(cell.GraphNodeId));
                node.Sanitize("graphEdgeId", JsonValue.Create(cell.GraphEdgeId));
                node.Sanitize("configJson", JsonValue.Create(cell.ConfigJson));
                node.Sanitize("isLocked", JsonValue.Create(cell.IsLocked));
                cells.Add(node);
            }
            item.Sanitize("cells", cells);
            panels.Add(item);
        }
        // A naming policy does not rename keys inside a JsonObject. The panel and cell keys
        // therefore keep the exact spellings set above, and the anonymous wrapper's names are
        // already camelCase.
        return JsonSerializer.SerializeToUtf8Bytes(new
        {
            schemaVersion = 1,
            layoutId = document.LayoutId,
            panels
        }, Json);
    }

    /// <summary>
    /// Removes every key matching name case-insensitively, then adds it back under the exact
    /// spelling given. Keys are copied to an array first because removing entries while enumerating
    /// the object would throw. A null value is stored as JSON null. Example:
    /// {"Name":"a","NAME":"b"} becomes {"name":value}.
    /// </summary>
    internal static void Sanitize(this JsonObject target, string name, JsonNode? value)
    {
        foreach (string key in target.Select(property => property.Key)
            .Where(key => key.Equals(name, StringComparison.OrdinalIgnoreCase))
            .ToArray())
        {
            target.Remove(key);
        }
        target.Add(name, value);
    }
}
