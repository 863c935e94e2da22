/*
 * Refreshes and reads the rulebooks of the selected layout, following the same pattern as the NPC
 * crew refresh. The read is a use guarded by organization, selection and revisions. The refresh is
 * a change that returns early when provenance already exists. It proceeds only on the
 * refresh_required reason, re-reads the exported imported source against the issuer key in
 * scratch, saves the refreshed provenance and republishes. The scratch folder is removed in every
 * case.
 */
using System.Collections.Immutable;
using System.IO;
using System.Security.Cryptography;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal async Task<OrganizationRulebookCapture> RefreshRulebookAsync(
        OrganizationRulebookScope expected, System.Security.Cryptography.RSA trustedIssuer,
        LocalInstallIdentityStore localInstall, CancellationToken cancellationToken = default,
        TimeProvider? timeProvider = null)
    {
        ArgumentNullException.ThrowIfNull(expected);
        ArgumentNullException.ThrowIfNull(trustedIssuer);
        ArgumentNullException.ThrowIfNull(localInstall);
        // Keys longer than 8192 bytes are refused before the change is queued.
        byte[] issuerKey = trustedIssuer.ExportSubjectPublicKeyInfo();
        if (issuerKey.Length > 8192)
        {
            throw new InvalidDataException("organization_import_issuer_size_invalid");
        }
        OrganizationRulebookCapture? result = null;
        await ChangeAsync(async () =>
        {
            OrganizationFileStore current = RequireStore(expected.MountId);
            RequireCrewOrganization(current, expected.OrganizationId);
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expected.MountId, expected.LayoutId, expected.CatalogRevision,
                expected.DefinitionRevision);
            OrganizationRulebookCapture state = current.ReadRulebooks(
                expected.MountId, expected.CatalogRevision, design);
            // A different scope means the rulebook source moved since the caller read it, so the
            // refresh throws instead of saving against it.
            if (state.Scope != expected)
            {
                throw new InvalidDataException("organization_rulebook_source_changed");
            }
            if (state.Provenance is not null)
            {
                result = state;
                return snapshot;
            }
            if (state.Reason != "organization_rulebook_refresh_required")
            {
                throw new InvalidDataException(state.Reason ?? "organization_rulebook_source_invalid");
            }
            OrganizationRulebookRefreshSource source = current.ReadRulebookRefreshSource(expected);
            string scratch = Path.Combine(root.Path, ".native-rulebook-refresh-" +
                                                         Guid.NewGuid().ToString("N"));
            WorkingStoreFiles.CreateDirectory(scratch);
            try
            {
                string path = Path.Combine(scratch, "source.rspkg");
                await current.ExportImportedSourceAsync(expected.TransportSha256, path)
                    .ConfigureAwait(false);
                // Reads the exported source package, up to 528 MiB; the bytes are wiped after use.
                byte[] bytes = WorkingImportPersistence.Read(path, 528 * 1024 * 1024);
                try
                {
                    using System.Security.Cryptography.RSA verifier =
                        System.Security.Cryptography.RSA.Create();
                    verifier.ImportSubjectPublicKeyInfo(issuerKey, out int consumed);
                    // Leftover key bytes after import cause a refusal.
                    if (consumed != issuerKey.Length)
                    {
                        throw new InvalidDataException("organization_import_issuer_invalid");
                    }
                    (OrganizationImportedRulebookProvenance provenance, ImmutableArray<byte> revisedWire) =
                        OrganizationPackageReader.ReadRulebookRefresh(bytes, source, verifier, scratch,
                            localInstall, timeProvider);
                    // Disposal may have started during decoding; that is rechecked before the
                    // write.
                    lock (gate)
                    {
                        RequireRunning();
                    }
                    await current.SaveRulebookRefreshAsync(source, design, provenance, revisedWire)
                        .ConfigureAwait(false);
                }
                finally { CryptographicOperations.ZeroMemory(bytes); }
                OrganizationDesignCatalog catalog = current.ReadLayouts();
                // Republishes with this layout selected, then returns rulebooks read at the new
                // catalog revision.
                _ = Publish(current, expected.MountId, catalog, expected.LayoutId);
                result = current.ReadRulebooks(expected.MountId, catalog.Revision,
                    catalog.Layouts.Single(row => row.LayoutId == expected.LayoutId));
                return snapshot;
            }
            finally
            {
                try { root.Verify(); Directory.Delete(scratch, recursive: true); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
        }, cancellationToken).ConfigureAwait(false);
        return result!;
    }

    internal Task<OrganizationRulebookCapture> ReadRulebooksAsync(
        Guid expectedOrganization, Guid expectedMount, Guid layoutId,
        long expectedCatalogRevision, long expectedDefinitionRevision,
        CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            RequireCrewOrganization(current, expectedOrganization);
            OrganizationLayoutDesign design = RequireMeasurementDesign(
                current, expectedMount, layoutId, expectedCatalogRevision,
                expectedDefinitionRevision);
            return Task.FromResult(current.ReadRulebooks(
                expectedMount, expectedCatalogRevision, design));
        }, cancellationToken);

}
