/*
 * Reads, selects from and refreshes the NPC crew data of the selected layout. Reads and selection
 * are uses guarded by organization, selection and revisions. Selection reports problems as reasons
 * in its result rather than as exceptions. The refresh is a change: it exports the layout's
 * imported source package into a scratch folder, re-reads it against the trusted issuer key, saves
 * the refreshed provenance and republishes.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal Task<OrganizationNpcCrewCapture> ReadNpcCrewAsync(
        Guid expectedOrganization, Guid expectedMount, Guid layoutId,
        long expectedCatalogRevision, long expectedDefinitionRevision,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            RequireCrewOrganization(current, expectedOrganization);
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision,
                expectedDefinitionRevision);
            return Task.FromResult(current.ReadNpcCrew(expectedMount, expectedCatalogRevision, design));
        }, cancellationToken);

    /// <summary>
    /// Returns a reason instead of a selection when the crew scope has moved, the crew is
    /// unavailable, or its history is already completed. Otherwise it returns whatever
    /// SelectNewCall decides.
    /// </summary>
    internal Task<OrganizationNpcCrewSelectionResult> SelectNpcCrewAsync(
        OrganizationNpcCrewScope expected, Guid personaId, string era,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(expected);
        return UseAsync(expected.MountId, current =>
        {
            RequireCrewOrganization(current, expected.OrganizationId);
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expected.MountId, expected.LayoutId, expected.CatalogRevision,
                expected.DefinitionRevision);
            OrganizationNpcCrewCapture capture = current.ReadNpcCrew(
                expected.MountId, expected.CatalogRevision, design);
            // Scope is compared by value with the caller's expectation; any difference means the
            // crew source moved since the caller read it.
            if (capture.Scope != expected)
            {
                return Task.FromResult(new OrganizationNpcCrewSelectionResult(
                    capture, null, "organization_npc_crew_source_changed"));
            }
            string? unavailable = capture.Reason;
            if (unavailable is not null)
            {
                return Task.FromResult(new OrganizationNpcCrewSelectionResult(capture, null, unavailable));
            }
            if (capture.Provenance!.CompletedSessionId is not null)
            {
                return Task.FromResult(new OrganizationNpcCrewSelectionResult(
                    capture, null, "npc_crew_history_completed"));
            }
            string? reason = capture.Catalog!.SelectNewCall(
                personaId, era, out NpcCrewPersona persona, out NpcCrewTemplate template);
            return Task.FromResult(new OrganizationNpcCrewSelectionResult(
                capture, reason is null ? new OrganizationNpcCrewSelection(
                    expected, era, persona, template) : null, reason));
        }, cancellationToken);
    }

    /// <summary>
    /// Guid.Empty is refused, so a blank expected organization never matches. The rulebook methods
    /// use this check too.
    /// </summary>
    private static void RequireCrewOrganization(OrganizationFileStore current, Guid expected)
    {
        if (expected == Guid.Empty || current.OrganizationId != expected)
        {
            throw new InvalidDataException("organization_scope_mismatch");
        }
    }

    internal async Task<OrganizationNpcCrewCapture> RefreshNpcCrewAsync(
        OrganizationNpcCrewScope expected, System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall, CancellationToken cancellationToken = default,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(trustedIssuer);
        ArgumentNullException.ThrowIfNull(localInstall);
        // The issuer key is exported once, outside the change. Keys longer than 8192 bytes are
        // refused before anything is queued.
        byte[] issuerKey = trustedIssuer.ExportSubjectPublicKeyInfo();
        if (issuerKey.Length > 8192)
        {
            throw new InvalidDataException("organization_import_issuer_size_invalid");
        }
        OrganizationNpcCrewCapture? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expected.MountId);
            RequireCrewOrganization(current, expected.OrganizationId);
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expected.MountId, expected.LayoutId, expected.CatalogRevision,
                expected.DefinitionRevision);
            OrganizationNpcCrewCapture state = current.ReadNpcCrew(
                expected.MountId, expected.CatalogRevision, design);
            if (state.Scope != expected)
            {
                throw new InvalidDataException("organization_npc_crew_source_changed");
            }
            // Provenance already present means no refresh is needed; the current state is returned
            // without writing.
            if (state.Provenance is not null)
            {
                result = state;
                return snapshot;
            }
            // Only the refresh_required reason leads to a refresh. Any other reason, or none,
            // fails the call.
            if (state.Reason != "organization_npc_crew_refresh_required")
            {
                throw new InvalidDataException(state.Reason ?? "organization_npc_crew_source_invalid");
            }
            OrganizationNpcCrewRefreshSource source = current.ReadNpcCrewRefreshSource(expected);
            // The scratch folder sits under the private root with a unique name, and the finally
            // block always tries to remove it.
            string scratch = Path.Combine(root.Path, ".native-crew-refresh-" + Guid.NewGuid().ToString("N"));
            WorkingStoreFiles.CreateDirectory(scratch);
            try
            {
                string path = Path.Combine(scratch, "source.rspkg");
                await current.ExportImportedSourceAsync(expected.TransportSha256, path).ConfigureAwait(false);
                // Reads the exported package, up to 528 MiB.
                byte[] bytes = WorkingImportPersistence.Read(path, 528 * 1024 * 1024);
                try
                {
                    using System.Security.Cryptography.RSA verifier = System.Security.Cryptography.RSA.Create();
                    // Key bytes left over after import mean the exported key is not a single
                    // SubjectPublicKeyInfo; the refresh is refused.
                    verifier.ImportSubjectPublicKeyInfo(issuerKey, out int consumed);
                    if (consumed != issuerKey.Length)
                    {
                        throw new InvalidDataException("organization_import_issuer_invalid");
                    }
                    (OrganizationImportedCrewProvenance provenance, ImmutableArray<byte> revisedWire) =
                        OrganizationPackageReader.ReadNpcCrewRefresh(bytes, source, verifier, scratch,
                            localInstall, timeProvider);
                    // The owner may have started stopping during the read. That is rechecked just
                    // before the write.
                    lock (gate)
                    {
                        RequireRunning();
                    }
                    _ = await current.SaveNpcCrewRefreshAsync(source, design, provenance, revisedWire)
                        .ConfigureAwait(false);
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
                OrganizationDesignCatalog catalog = current.ReadLayouts();
                // Republishes with the refreshed layout selected, then reads the crew back from
                // the new catalog revision to return it.
                _ = Publish(current, expected.MountId, catalog, expected.LayoutId);
                result = current.ReadNpcCrew(expected.MountId, catalog.Revision,
                    catalog.Layouts.Single(row => row.LayoutId == expected.LayoutId));
                return snapshot;
            }
            finally
            {
                // Cleanup failures from IO or access errors are swallowed, so they cannot mask the
                // refresh result.
                try { root.Verify(); Directory.Delete(scratch, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }
}
