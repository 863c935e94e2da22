/*
 * Reads and edits hardware connections and the hardware-learn session of the selected layout.
 * Reads run as uses, guarded by RequireMeasurementDesign (selection plus exact catalog and
 * definition revisions) or RequireLearnDesign (selection only). The two writers run as changes.
 * SaveHardwareConnectionAsync writes the design back and republishes only when Apply reports a
 * change. MutateHardwareLearnAsync hands a context to the caller's function and saves only what
 * that function's outcome asks for. Roster and Materializations decode roster documents stored as
 * artifacts of the layout design.
 */
using System.IO;
using System.Collections.Immutable;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal Task<OrganizationHardwareConnectionsCapture> ReadHardwareConnectionsAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision, expectedDefinitionRevision);
            return Task.FromResult(HardwareCapture(
                expectedMount, expectedCatalogRevision, design));
        }, cancellationToken);

    internal async Task<OrganizationHardwareConnectionsCapture> SaveHardwareConnectionAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision,
        HardwareConnectionSettings connection, Guid? clearId, Guid operatorId, DateTimeOffset recordedAtUtc,
        CancellationToken cancellationToken = default)
    {
        OrganizationHardwareConnectionsCapture? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            (bool changed, OrganizationLayoutDesign design) = OrganizationHardwareConnections.Apply(
                RequireMeasurementDesign(current, expectedMount, layoutId, expectedCatalogRevision,
                    expectedDefinitionRevision),
                expectedDefinitionRevision,
                connection, clearId, operatorId, recordedAtUtc);
            // When Apply reports a change, the capture reports expectedCatalogRevision + 1;
            // checked arithmetic throws OverflowException at long.MaxValue. Otherwise it reports
            // the expected revision unchanged.
            OrganizationHardwareConnectionsCapture capture = HardwareCapture(
                expectedMount,
                changed ? checked(expectedCatalogRevision + 1) : expectedCatalogRevision,
                design);
            if (changed)
            {
                // Only the edited design is written, with the expected catalog revision passed
                // along. The republish keeps this layout selected.
                await current.SaveLayoutsAsync([design], expectedCatalogRevision)
                    .ConfigureAwait(false);
                Publish(current, expectedMount, current.ReadLayouts(), layoutId);
            }
            result = capture;
            // Returns the snapshot. Publish has already replaced it if anything was written.
            return snapshot;
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    private static OrganizationHardwareConnectionsCapture HardwareCapture(
        Guid mountId, long catalogRevision, OrganizationLayoutDesign design)
        => new(
            mountId, design.OrganizationId, design.LayoutId, catalogRevision,
            design.DefinitionRevision, design.Name,
            OrganizationHardwareConnections.Read(design),
            OrganizationHardwareConnections.ReadStored(design));

    internal Task<LayoutRuntimeDefinition> ReadHardwareLayoutDefinitionAsync(
        Guid expectedMount, Guid layoutId, long expectedCatalogRevision,
        long expectedDefinitionRevision, CancellationToken cancellation = default)
        => UseAsync(expectedMount, current => Task.FromResult(
            OrganizationRuntimeDefinitionReader.Read(RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision, expectedDefinitionRevision),
                current.OrganizationId, layoutId)), cancellation);

    /// <summary>
    /// Returns a result whose session is null when none exists for the id, or for the latest
    /// session when exactSessionId is null. Any session found is enriched with the roster, the
    /// learn targets and the materializations taken from the same design.
    /// </summary>
    internal Task<OrganizationHardwareLearnCapture> ReadHardwareLearnAsync(
        Guid expectedMount, Guid layoutId, Guid? exactSessionId,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            OrganizationLayoutDesign design = RequireLearnDesign(current, expectedMount, layoutId, out long catalogRevision);
            HardwareLearnStoreSession? session = current.ReadHardwareLearnSession(layoutId, exactSessionId);
            if (session is not null)
            {
                session = OrganizationHardwareLearnReview.Enrich(
                    session, Roster(design),
                    OrganizationHardwareLearnTargets.Read(
                        design, OrganizationHardwareConnections.Read(design)),
                    Materializations(design));
            }
            return Task.FromResult(new OrganizationHardwareLearnCapture(
                expectedMount, catalogRevision, design.DefinitionRevision,
                new HardwareLearnStoreResult(
                    true, session is not null, session, null)));
        }, cancellationToken);

    /// <summary>
    /// Projects the learn targets of the current connections against the learned materializations.
    /// </summary>
    internal Task<ImmutableArray<HardwareLearnUnplacedObject>>
        ReadHardwareLearnUnplacedAsync(
            Guid expectedMount, Guid layoutId,
            CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            OrganizationLayoutDesign design = RequireLearnDesign(
                current, expectedMount, layoutId, out _);
            return Task.FromResult(OrganizationHardwareLearnUnplaced.Project(
                OrganizationHardwareLearnTargets.Read(
                    design, OrganizationHardwareConnections.Read(design)),
                Materializations(design)));
        }, cancellationToken);

    internal Task<ImmutableArray<HardwareLearnRosterItem>> ReadHardwareLearnRosterAsync(
        Guid expectedMount, Guid layoutId,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current => Task.FromResult(Roster(
            RequireLearnDesign(current, expectedMount, layoutId, out _))),
            cancellationToken);

    /// <summary>
    /// Runs the caller's function inside a change, against a context holding the requested session
    /// and the latest session. Roster and layout targets are filled only when needsLayoutFacts is
    /// true. Nothing is saved unless the outcome carries a session or changed materializations.
    /// </summary>
    internal async Task<OrganizationHardwareLearnCapture> MutateHardwareLearnAsync(
        Guid expectedMount, Guid layoutId, Guid exactSessionId,
        bool needsLayoutFacts,
        Func<OrganizationHardwareLearnContext, OrganizationHardwareLearnOutcome> apply,
        DateTimeOffset nowUtc,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(apply);
        OrganizationHardwareLearnCapture? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expectedMount);
            OrganizationLayoutDesign design = RequireLearnDesign(
                current, expectedMount, layoutId, out long catalogRevision);
            ImmutableArray<HardwareConnectionSettings> connections =
                OrganizationHardwareConnections.Read(design);
            OrganizationHardwareLearnContext context = new(
                design.OrganizationId, layoutId, connections,
                needsLayoutFacts ? Roster(design) : ImmutableArray<HardwareLearnRosterItem>.Empty,
                Materializations(design),
                current.ReadHardwareLearnSession(layoutId, exactSessionId),
                current.ReadHardwareLearnSession(layoutId), nowUtc)
                {
                    LayoutTargets = needsLayoutFacts
                        ? OrganizationHardwareLearnTargets.Read(design, connections)
                        : ImmutableArray<OrganizationHardwareLearnTarget>.Empty
                };
            OrganizationHardwareLearnOutcome outcome = apply(context);
            // Stays at the catalog revision just read when nothing is saved. Otherwise it takes
            // the revision the store returns after the write.
            long nextRevision = catalogRevision;
            if (outcome.Session is not null || outcome.MaterializationsChanged)
            {
                nextRevision = await current.SaveHardwareLearnAsync(
                    layoutId, catalogRevision, outcome.Session,
                    outcome.MaterializationsChanged ? outcome.Materializations : null,
                    cancellationToken)
                    .ConfigureAwait(false);
                // Materializations live in a design artifact, so only that case republishes the
                // catalog.
                if (outcome.MaterializationsChanged)
                {
                    Publish(current, expectedMount, current.ReadLayouts(), layoutId);
                }
            }
            result = new OrganizationHardwareLearnCapture(
                expectedMount, nextRevision, design.DefinitionRevision, outcome.Result);
            return snapshot;
        }, cancellationToken,
            // Field-native observations and roster-only answers omit the layout
            // invariant; running it unconditionally would create a false hazard.
            !needsLayoutFacts).ConfigureAwait(false);
        return result!;
    }

    /// <summary>
    /// Checks under the gate that the owner runs, the mount matches and layoutId is the selected
    /// layout. The catalog is then read outside the gate. Unlike RequireMeasurementDesign, no
    /// revision is compared; the current one is returned through the out parameter.
    /// </summary>
    private OrganizationLayoutDesign RequireLearnDesign(
        OrganizationFileStore current, Guid expectedMount, Guid layoutId,
        out long catalogRevision)
    {
        lock (gate)
        {
            RequireRunning();
            RequireStore(expectedMount);
            if (layoutId == Guid.Empty || snapshot.SelectedLayoutId != layoutId)
            {
                throw new InvalidOperationException("organization_layout_selection_changed");
            }
        }
        OrganizationDesignCatalog catalog = current.ReadLayouts();
        catalogRevision = catalog.Revision;
        // SingleOrDefault throws if the catalog holds two rows with this id, and null becomes
        // organization_layout_not_found.
        return catalog.Layouts.SingleOrDefault(row => row.LayoutId == layoutId)
            ?? throw new InvalidDataException("organization_layout_not_found");
    }

    /// <summary>
    /// A missing or empty artifact gives no materializations. Otherwise the learned-roster reader
    /// is applied over an absent runtime roster.
    /// </summary>
    private static ImmutableArray<HardwareLearnMaterialization> Materializations(OrganizationLayoutDesign design)
        => design.Artifacts.TryGetValue("roster/learned-materializations.json", out ImmutableArray<byte> bytes) && !bytes.IsDefaultOrEmpty
            ? OrganizationLearnedRosterReader.Apply(bytes.AsMemory(), design.OrganizationId,
                design.LayoutId, RuntimeRosterDefinition.Absent).Materializations
            : [];

    private static ImmutableArray<HardwareLearnRosterItem> Roster(OrganizationLayoutDesign design)
    {
        // Without the inventory artifact there is no roster. The consists document is optional and
        // passed as null when missing.
        if (!design.Artifacts.TryGetValue("roster/inventory.json", out ImmutableArray<byte> inventory) || inventory.IsDefault)
        {
            return [];
        }
        design.Artifacts.TryGetValue("roster/consists.json", out ImmutableArray<byte> consists);
        ReadOnlyMemory<byte>? consistDocument = consists.IsDefault ? (ReadOnlyMemory<byte>?)null : consists.AsMemory();
        // Sorts by road name, then road number (both case-insensitive ordinal), then id, and keeps
        // the first 8192 rows. Blank decoder fields and an empty consist id become null.
        return RuntimeRosterReader.Read(inventory.AsMemory(), consistDocument).Inventory
            .OrderBy(row => row.RoadName, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.RoadNumber, StringComparer.OrdinalIgnoreCase).ThenBy(row => row.Id)
            .Take(8192)
            .Select(row => new HardwareLearnRosterItem(
                row.Id, row.Name, row.RoadName, row.RoadNumber, row.DccAddress,
                row.RollingStockType, row.ScaleName,
                string.IsNullOrWhiteSpace(row.DecoderFamily) ? null : row.DecoderFamily,
                string.IsNullOrWhiteSpace(row.DecoderModel) ? null : row.DecoderModel,
                row.OdometerMiles, row.HasSpeedProfile, row.HasPhoto,
                row.ActiveConsistId == Guid.Empty ? null : row.ActiveConsistId))
            .ToImmutableArray();
    }
}
