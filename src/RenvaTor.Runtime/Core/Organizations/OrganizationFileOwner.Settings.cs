/*
 * Reads and writes locomotive speed profiles and block stop geometry, migrates stop plans onto
 * blocks, and records switch-throw counters. Speed-library writes and geometry saves are changes.
 * Where shown, they check the catalog revision, write through the store, read the committed result
 * back and republish. Stop-plan migration by request and the switch-throw calls are write uses
 * with byte estimates. The private MigrateStopPlansAsync overloads are shared with opening and
 * import, and skip layouts whose geometry hash is already recorded.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal Task<OrganizationLocomotiveSpeedInventory> ReadLocomotiveSpeedInventoryAsync(
        Guid expectedMount, long expectedCatalogRevision, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            (OrganizationDesignCatalog catalog, NativeLocomotiveSpeedLibrarySnapshot profiles) =
                current.ReadDesignWithSpeedProfiles();
            // A negative expected revision never matches; otherwise the catalog revision must be
            // exactly the one expected.
            if (expectedCatalogRevision < 0 || catalog.Revision != expectedCatalogRevision)
            {
                throw new InvalidDataException("organization_catalog_revision_conflict");
            }
            return Task.FromResult(OrganizationLocomotiveSpeedInventoryReader.Build(
                expectedMount, current.OrganizationId, catalog, profiles.Libraries));
        }, cancellationToken);

    /// <summary>
    /// Saves a new measured variant under a fresh id. Its binding is taken from the locomotive's
    /// current inventory source, not from the caller.
    /// </summary>
    internal async Task<NativeLocomotiveSpeedWriteResult> SaveLocomotiveSpeedMeasurementsAsync(
        Guid expectedMount,
        Guid locomotiveId,
        string name,
        ImmutableArray<NativeLocomotiveSpeedMeasurement> forward,
        ImmutableArray<NativeLocomotiveSpeedMeasurement> reverse,
        long expectedCatalogRevision,
        long expectedLibraryRevision,
        Guid operatorId,
        DateTimeOffset recordedAtUtc,
        CancellationToken cancellationToken = default)
    {
        if (locomotiveId == Guid.Empty)
        {
            throw new InvalidDataException("native_speed_profile_locomotive_invalid");
        }
        NativeLocomotiveSpeedWriteResult? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            (OrganizationDesignCatalog catalog, NativeLocomotiveSpeedLibrarySnapshot profiles) =
                current.ReadDesignWithSpeedProfiles();
            if (expectedCatalogRevision < 0 || catalog.Revision != expectedCatalogRevision)
            {
                throw new InvalidDataException("organization_catalog_revision_conflict");
            }
            OrganizationLocomotiveSpeedInventory inventory = OrganizationLocomotiveSpeedInventoryReader
                .Build(expectedMount, current.OrganizationId, catalog, profiles.Libraries);
            OrganizationLocomotiveSpeedSource source = inventory.Sources
                .FirstOrDefault(row => row.LocomotiveId == locomotiveId)
                ?? throw new InvalidDataException("native_speed_profile_source_missing");
            if (source.UnavailableReason is not null || source.Binding is null)
            {
                throw new InvalidDataException(source.UnavailableReason
                                               ?? "native_speed_profile_source_unavailable");
            }
            // Each save creates a new variant id, so repeating the call adds another variant
            // rather than replacing the first.
            var variant = new NativeLocomotiveSpeedVariant(
                Guid.NewGuid(), name, operatorId, recordedAtUtc, source.Binding,
                forward, reverse);
            await current.SaveLocomotiveSpeedVariantAsync(
                locomotiveId, variant, expectedCatalogRevision, expectedLibraryRevision,
                cancellationToken)
                .ConfigureAwait(false);
            (long libraryRevision, NativeLocomotiveSpeedLibrary committed) =
                current.ReadLocomotiveSpeedLibrary(locomotiveId);
            result = new NativeLocomotiveSpeedWriteResult(libraryRevision, committed);
            return Publish(current, expectedMount, current.ReadLayouts(), snapshot.SelectedLayoutId);
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Validates the calibration evidence and its operator and mount before queueing. Inside the
    /// change it requires that the evidence's original binding still matches the inventory source.
    /// The variant id is the run id, and the binding is the evidence's own.
    /// </summary>
    internal async Task<NativeLocomotiveSpeedWriteResult> SaveLocomotiveSensorCalibrationAsync(
        Guid expectedMount,
        NativeSensorCalibrationEvidence evidence,
        string name,
        long expectedCatalogRevision,
        long expectedLibraryRevision,
        Guid operatorId,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(evidence);
        evidence.Validate();
        if (operatorId == Guid.Empty || operatorId != evidence.OperatorId)
        {
            throw new InvalidDataException("native_speed_profile_operator_invalid");
        }
        if (expectedMount != evidence.Scope.MountId)
        {
            throw new InvalidDataException("organization_mount_changed");
        }
        NativeLocomotiveSpeedWriteResult? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            if (current.OrganizationId != evidence.Scope.OrganizationId)
            {
                throw new InvalidDataException("organization_scope_mismatch");
            }
            (OrganizationDesignCatalog catalog, NativeLocomotiveSpeedLibrarySnapshot profiles) =
                current.ReadDesignWithSpeedProfiles();
            if (expectedCatalogRevision < 0 || catalog.Revision != expectedCatalogRevision)
            {
                throw new InvalidDataException("organization_catalog_revision_conflict");
            }
            OrganizationLocomotiveSpeedInventory inventory = OrganizationLocomotiveSpeedInventoryReader
                .Build(expectedMount, current.OrganizationId, catalog, profiles.Libraries);
            Guid locomotiveId = evidence.OriginalBinding.LocomotiveId;
            OrganizationLocomotiveSpeedSource source = inventory.Sources
                .FirstOrDefault(row => row.LocomotiveId == locomotiveId)
                ?? throw new InvalidDataException("native_speed_profile_source_missing");
            if (source.UnavailableReason is not null || source.Binding is null)
            {
                throw new InvalidDataException(source.UnavailableReason
                                               ?? "native_speed_profile_source_unavailable");
            }
            if (!evidence.OriginalBinding.Matches(source.Binding))
            {
                throw new InvalidDataException("sensor_calibration_binding_mismatch");
            }
            var variant = new NativeLocomotiveSpeedVariant(
                evidence.RunId, name, operatorId, evidence.CompletedAtUtc,
                evidence.OriginalBinding, evidence.Forward, evidence.Reverse,
                evidence);
            await current.SaveLocomotiveSpeedVariantAsync(
                locomotiveId, variant, expectedCatalogRevision, expectedLibraryRevision,
                cancellationToken)
                .ConfigureAwait(false);
            (long libraryRevision, NativeLocomotiveSpeedLibrary committed) =
                current.ReadLocomotiveSpeedLibrary(locomotiveId);
            result = new NativeLocomotiveSpeedWriteResult(libraryRevision, committed);
            return Publish(current, expectedMount, current.ReadLayouts(), snapshot.SelectedLayoutId);
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    internal Task<(long LibraryRevision, NativeLocomotiveSpeedLibrary Library)>
        ReadLocomotiveSpeedLibraryAsync(Guid expectedMount, Guid locomotiveId,
            CancellationToken cancellationToken = default)
        => UseAsync(expectedMount,
            current => Task.FromResult(current.ReadLocomotiveSpeedLibrary(locomotiveId)),
            cancellationToken);

    internal Task<NativeLocomotiveSpeedLibrarySnapshot> ReadLocomotiveSpeedProfilesAsync(
        Guid expectedMount, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount,
            current => Task.FromResult(current.ReadLocomotiveSpeedProfiles()),
            cancellationToken);

    /// <summary>
    /// Writes a caller-built variant directly. Unlike the two methods above, it does no inventory
    /// or binding check here and leaves revision checks to the store call.
    /// </summary>
    internal async Task<NativeLocomotiveSpeedWriteResult> SaveLocomotiveSpeedVariantAsync(
        Guid expectedMount, Guid locomotiveId, NativeLocomotiveSpeedVariant variant,
        long expectedCatalogRevision, long expectedLibraryRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(variant);
        NativeLocomotiveSpeedWriteResult? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            await current.SaveLocomotiveSpeedVariantAsync(
                locomotiveId, variant, expectedCatalogRevision, expectedLibraryRevision,
                cancellationToken).ConfigureAwait(false);
            (long libraryRevision, NativeLocomotiveSpeedLibrary committed) =
                current.ReadLocomotiveSpeedLibrary(locomotiveId);
            result = new NativeLocomotiveSpeedWriteResult(libraryRevision, committed);
            return Publish(current, expectedMount, current.ReadLayouts(), snapshot.SelectedLayoutId);
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Marks an existing variant as selected and returns the library as committed.
    /// </summary>
    internal async Task<NativeLocomotiveSpeedWriteResult> SelectLocomotiveSpeedVariantAsync(
        Guid expectedMount, Guid locomotiveId, Guid variantId,
        long expectedCatalogRevision, long expectedLibraryRevision,
        CancellationToken cancellationToken = default)
    {
        NativeLocomotiveSpeedWriteResult? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            await current.SelectLocomotiveSpeedVariantAsync(
                locomotiveId, variantId, expectedCatalogRevision, expectedLibraryRevision,
                cancellationToken).ConfigureAwait(false);
            (long libraryRevision, NativeLocomotiveSpeedLibrary committed) =
                current.ReadLocomotiveSpeedLibrary(locomotiveId);
            result = new NativeLocomotiveSpeedWriteResult(libraryRevision, committed);
            return Publish(current, expectedMount, current.ReadLayouts(), snapshot.SelectedLayoutId);
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Stop geometry is read together with the layout's measurement uploads.
    /// </summary>
    internal Task<OrganizationBlockStopGeometryCapture> ReadBlockStopGeometryAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision, expectedDefinitionRevision);
            return Task.FromResult(new OrganizationBlockStopGeometryCapture(
                expectedMount, expectedCatalogRevision, design.Name,
                OrganizationBlockStopGeometry.Read(design,
                    current.ReadMeasurementUploads(layoutId))));
        }, cancellationToken);

    internal async Task<OrganizationBlockStopGeometryCapture> SaveBlockStopGeometryAsync(
        Guid expectedMount,
        Guid layoutId,
        long expectedCatalogRevision,
        long expectedDefinitionRevision,
        IReadOnlyList<OrganizationBlockStopGeometryEdit> edits,
        Guid operatorId,
        DateTimeOffset recordedAtUtc,
        CancellationToken cancellationToken = default,
        Action<OrganizationBlockStopGeometryCapture>? validateCapture = null)
    {
        ArgumentNullException.ThrowIfNull(edits);
        // A batch needs between 1 and 128 edits.
        if (edits.Count is < 1 or > 128)
        {
            throw new InvalidDataException("organization_stop_geometry_batch_limit");
        }
        ImmutableArray<OrganizationBlockStopGeometryEdit> captured = [.. edits];
        OrganizationBlockStopGeometryCapture? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision, expectedDefinitionRevision);
            ImmutableArray<OrganizationBlockMeasurementUpload> uploads =
                current.ReadMeasurementUploads(layoutId);
            // Keys the geometry as it was before the edits by binding id. ToDictionary throws if
            // two entries share a binding id.
            var beforeByBinding = OrganizationBlockStopGeometry.Read(design, uploads).Bindings
                .ToDictionary(row => row.Edit.BindingId, row => row.Edit);
            OrganizationBlockStopGeometryUpdate updated = OrganizationBlockStopGeometry.Apply(
                design, expectedDefinitionRevision, captured, operatorId, recordedAtUtc);
            OrganizationBlockStopGeometryCatalog read = OrganizationBlockStopGeometry.Read(
                updated.Design, uploads);
            // Previous is reported only for a single-edit batch: the pre-edit entry for that
            // binding, or null if it is new.
            OrganizationBlockStopGeometryCapture candidate = new(
                expectedMount,
                updated.Changed ? checked(expectedCatalogRevision + 1) : expectedCatalogRevision,
                updated.Design.Name, read)
            {
                Previous = captured.Length == 1
                    ? beforeByBinding.GetValueOrDefault(captured[0].BindingId)
                    : null
            };
            validateCapture?.Invoke(candidate);
            if (updated.Changed)
            {
                await current.SaveLayoutsAsync([updated.Design], expectedCatalogRevision)
                    .ConfigureAwait(false);
                Publish(current, expectedMount, current.ReadLayouts(), layoutId);
            }
            // The reported revision is taken from the snapshot after the optional write, as in
            // SaveIndustrySpotAsync.
            result = candidate with { CatalogRevision = snapshot.CatalogRevision };
            return snapshot;
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Migrates one layout on request, as a write use with a fixed 64 KiB estimate, and returns the
    /// per-block outcomes.
    /// </summary>
    internal Task<ImmutableArray<(Guid LayoutId, string State)>> MigrateStopPlansAsync(
        Guid expectedMount, Guid layoutId,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current => MigrateStopPlansAsync(
            current, current.ReadLayout(layoutId)), cancellationToken,
            bytes: 64L * 1024, isWrite: true);

    private static async Task MigrateStopPlansAsync(
        OrganizationFileStore store, IEnumerable<OrganizationLayoutDesign> layouts)
    {
        foreach (OrganizationLayoutDesign design in layouts)
        {
            try
            {
                await MigrateStopPlansAsync(store, design).ConfigureAwait(false);
            }
            // One malformed layout must not block the others.
            catch (Exception error) when (error is InvalidDataException
                or System.Text.Json.JsonException or Microsoft.Data.Sqlite.SqliteException
                or IOException or InvalidOperationException or ArgumentException)
            {
                RuntimeTrace.Write(
                    $"stop plans of layout {design.LayoutId:D} not moved onto their blocks yet: {error.Message}");
            }
        }
    }

    // A re-run against an unchanged geometry is a keyed no-op.
    private static async Task<ImmutableArray<(Guid LayoutId, string State)>> MigrateStopPlansAsync(
        OrganizationFileStore store, OrganizationLayoutDesign design)
    {
        // A layout without the stop-geometry artifact has nothing to migrate.
        if (!design.Artifacts.TryGetValue("design/block-stop-geometry.json", out var documentBytes))
        {
            return [];
        }
        // The lowercase hex SHA-256 of the geometry document serves as the migration key. If the
        // store already recorded this hash for the layout, the migration is skipped.
        string hash = Convert.ToHexString(
                System.Security.Cryptography.SHA256.HashData(documentBytes.AsSpan()))
            .ToLowerInvariant();
        if (store.ReadStopPlanMigration(design.LayoutId) == hash)
        {
            return [];
        }
        // One timestamp is used both to plan the uploads and to record the migration.
        DateTimeOffset migratedAtUtc = DateTimeOffset.UtcNow;
        var (newUploads, outcomes) = OrganizationBlockStopGeometry.PlanMigration(
            design, store.ReadMeasurementUploads(design.LayoutId), migratedAtUtc);
        await store.RecordStopPlanMigrationAsync(
            design.LayoutId, hash, migratedAtUtc, newUploads).ConfigureAwait(false);
        foreach ((Guid blockId, string outcome) in outcomes)
        {
            RuntimeTrace.Write(
                $"stop plan migration layout {design.LayoutId:D} block {blockId:D}: {outcome}");
        }
        return outcomes;
    }

    /// <summary>
    /// Estimates 256 bytes plus 256 per throw. Example: 10 throws give 2816 bytes.
    /// </summary>
    internal Task RecordSwitchThrowsAsync(
        Guid expectedMount, Guid layoutId,
        IReadOnlyList<SwitchThrowDelta> throws,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(throws);
        var captured = ImmutableArray.CreateRange(throws);
        return UseAsync(expectedMount, async current =>
        {
            await current.RecordSwitchThrowsAsync(layoutId, captured).ConfigureAwait(false);
            return true;
        }, cancellationToken, bytes: 256L + captured.Length * 256L,
            isWrite: true);
    }

    internal Task<ImmutableArray<OrganizationSwitchThrowCount>> ReadSwitchThrowCountsAsync(
        Guid expectedMount, Guid layoutId, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount,
            current => Task.FromResult(current.ReadSwitchThrowCounts(layoutId)),
            cancellationToken);

    internal Task<ImmutableArray<OrganizationSwitchThrowCount>> ReadUnreportedSwitchThrowsAsync(
        Guid expectedMount, Guid layoutId, int limit,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount,
            current => Task.FromResult(current.ReadUnreportedSwitchThrows(layoutId, limit)),
            cancellationToken);

    /// <summary>
    /// Estimates 256 bytes plus 128 per reported entry.
    /// </summary>
    internal Task MarkSwitchThrowsReportedAsync(
        Guid expectedMount, Guid layoutId,
        IReadOnlyList<(Guid SwitchCellId, long Throws)> sent, string reason,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(sent);
        var captured = ImmutableArray.CreateRange(sent);
        return UseAsync(expectedMount, async current =>
        {
            await current.MarkSwitchThrowsReportedAsync(layoutId, captured, reason)
                .ConfigureAwait(false);
            return true;
        }, cancellationToken, bytes: 256L + captured.Length * 128L,
            isWrite: true);
    }

    /// <summary>
    /// Estimates 256 bytes plus 64 per switch id.
    /// </summary>
    internal Task NoteSwitchThrowsAsync(
        Guid expectedMount, Guid layoutId, IReadOnlyList<Guid> switchCellIds,
        string reason, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(switchCellIds);
        var captured = ImmutableArray.CreateRange(switchCellIds);
        return UseAsync(expectedMount, async current =>
        {
            await current.NoteSwitchThrowsAsync(layoutId, captured, reason)
                .ConfigureAwait(false);
            return true;
        }, cancellationToken, bytes: 256L + captured.Length * 64L,
            isWrite: true);
    }

}
