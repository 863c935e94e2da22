/*
 * Serves industry spots, track measurements, block measurement uploads and mesh pairing for the
 * selected layout. Almost every read goes through RequireMeasurementDesign, which pins the
 * selection and both revisions first against the snapshot and then against a fresh catalog read.
 * SaveIndustrySpotAsync is an exclusive change. The upload queue, complete and note calls are
 * write uses with byte estimates, so their failures fail a change queued behind them.
 */
using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal Task<OrganizationIndustrySpotCapture> ReadIndustrySpotsAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            // The capture echoes the caller's catalog revision, which RequireMeasurementDesign has
            // just proven current.
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision,
                expectedDefinitionRevision);
            return Task.FromResult(new OrganizationIndustrySpotCapture(
                expectedMount, expectedCatalogRevision, design.Name,
                OrganizationIndustrySpots.Read(design)));
        }, cancellationToken);

    /// <summary>
    /// Applies one add, update or remove of a spot. validateCapture may throw to reject the
    /// resulting capture before anything is written.
    /// </summary>
    internal async Task<OrganizationIndustrySpotCapture> SaveIndustrySpotAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        IndustrySpotDefinition spot, Guid? removeId, Guid operatorId,
        DateTimeOffset recordedAtUtc, CancellationToken cancellationToken = default,
        Action<OrganizationIndustrySpotCapture>? validateCapture = null)
    {
        OrganizationIndustrySpotCapture? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            (bool changed, OrganizationLayoutDesign design) = OrganizationIndustrySpots.Apply(
                RequireMeasurementDesign(current, expectedMount, layoutId, expectedCatalogRevision,
                    expectedDefinitionRevision),
                expectedDefinitionRevision, spot, removeId, operatorId,
                recordedAtUtc);
            OrganizationIndustrySpotCatalog catalog =
                OrganizationIndustrySpots.Read(design);
            // The revision is reported one ahead when Apply changed the design; checked arithmetic
            // throws at long.MaxValue.
            OrganizationIndustrySpotCapture candidate = new(
                expectedMount,
                changed ? checked(expectedCatalogRevision + 1) : expectedCatalogRevision,
                design.Name, catalog);
            validateCapture?.Invoke(candidate);
            if (changed)
            {
                await current.SaveLayoutsAsync([design], expectedCatalogRevision)
                    .ConfigureAwait(false);
                Publish(current, expectedMount, current.ReadLayouts(), layoutId);
            }
            // Replaces the reported revision with the one the snapshot holds now: after a write,
            // the republished catalog revision; otherwise the unchanged one.
            result = candidate with { CatalogRevision = snapshot.CatalogRevision };
            return snapshot;
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    internal Task<OrganizationTrackMeasurementCapture> ReadTrackMeasurementsAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision, expectedDefinitionRevision);
            return Task.FromResult(new OrganizationTrackMeasurementCapture(
                expectedMount, expectedCatalogRevision, design.Name,
                OrganizationTrackMeasurements.Read(design,
                    current.ReadMeasurementUploads(layoutId))));
        }, cancellationToken);

    internal Task<ImmutableArray<OrganizationBlockMeasurementUpload>>
        ReadMeasurementUploadsAsync(
            Guid expectedMount, Guid layoutId,
            CancellationToken cancellationToken = default)
        => UseAsync(expectedMount,
            current => Task.FromResult(current.ReadMeasurementUploads(layoutId)),
            cancellationToken);

    internal async Task QueueMeasurementUploadsAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        IReadOnlyList<OrganizationBlockMeasurementUpload> uploads,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(uploads);
        // A batch needs 1 to 128 uploads, all non-null, all for this layout, with no (BlockId,
        // Kind) pair repeated.
        if (uploads.Count is < 1 or > 128
            || uploads.Any(row => row is null || row.LayoutId != layoutId)
            || uploads.Select(row => (row.BlockId, row.Kind)).Distinct().Count() != uploads.Count)
        {
            throw new InvalidDataException("organization_measurement_batch_limit");
        }
        // The immutable batch is the sole payload this owner may mutate.
        ImmutableArray<OrganizationBlockMeasurementUpload> captured = [.. uploads];
        // Estimates 1024 bytes per upload plus 256 per stop marker. Example: two uploads with 3
        // and 0 markers give 1024 + 768 + 1024 = 2816 bytes.
        long bytes = captured.Sum(row => 1024L + (row.StopMarkers.IsDefault ? 0 : row.StopMarkers.Length * 256L));
        // Runs as a write use, not a change. The selection and revisions are rechecked inside, and
        // then each upload is queued one at a time.
        await UseAsync(expectedMount, async current =>
        {
            RequireMeasurementDesign(current, expectedMount, layoutId, expectedCatalogRevision,
                expectedDefinitionRevision);
            foreach (OrganizationBlockMeasurementUpload row in captured)
            {
                await current.QueueMeasurementUploadAsync(row).ConfigureAwait(false);
            }
            return true;
        }, cancellationToken, bytes, isWrite: true).ConfigureAwait(false);
    }

    /// <summary>
    /// Fixed 256-byte estimate. As a write use, a failure also fails the next queued change.
    /// </summary>
    internal Task CompleteMeasurementUploadAsync(
        Guid expectedMount, Guid layoutId, Guid uploadId,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, async current =>
        {
            await current.CompleteMeasurementUploadAsync(layoutId, uploadId)
                .ConfigureAwait(false);
            return true;
        }, cancellationToken, 256L, isWrite: true);

    internal Task NoteMeasurementUploadAsync(
        Guid expectedMount, Guid layoutId, Guid uploadId, string reason,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, async current =>
        {
            await current.NoteMeasurementUploadAsync(layoutId, uploadId, reason)
                .ConfigureAwait(false);
            return true;
        }, cancellationToken, 512L, isWrite: true);

    /// <summary>
    /// Two-phase guard. Under the gate, the selection and catalog revision are compared with the
    /// snapshot. Outside it, the catalog is read fresh and compared again, because the store can
    /// differ from the snapshot. A revision of 0 or less is always refused, as is a layout that is
    /// not selected.
    /// </summary>
    private OrganizationLayoutDesign RequireMeasurementDesign(
        OrganizationFileStore current, Guid expectedMount, Guid layoutId,
        long expectedCatalogRevision, long expectedDefinitionRevision)
    {
        lock (gate)
        {
            RequireRunning();
            RequireStore(expectedMount);
            if (layoutId == Guid.Empty || snapshot.SelectedLayoutId != layoutId)
            {
                throw new InvalidOperationException("organization_layout_selection_changed");
            }
            if (expectedCatalogRevision <= 0 || snapshot.CatalogRevision != expectedCatalogRevision)
            {
                throw new InvalidDataException("organization_catalog_revision_conflict");
            }
        }
        OrganizationDesignCatalog catalog = current.ReadLayouts();
        if (catalog.Revision != expectedCatalogRevision)
        {
            throw new InvalidDataException("organization_catalog_revision_conflict");
        }
        OrganizationLayoutDesign design = catalog.Layouts.SingleOrDefault(row => row.LayoutId == layoutId)
            ?? throw new InvalidDataException("organization_layout_not_found");
        if (expectedDefinitionRevision <= 0 || design.DefinitionRevision != expectedDefinitionRevision)
        {
            throw new InvalidDataException("organization_definition_revision_conflict");
        }
        return design;
    }

    internal Task<MeshPackagePairing> ReadMeshPairingAsync(Guid expectedMount, Guid layoutId, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount,
            current => Task.FromResult(MeshPackagePairingReader.Read(current.ReadLayout(layoutId))),
            cancellationToken);
}
