/*
 * Projects the package roster of the selected layout and renames layouts. Roster reads are uses
 * that report "no layout open" instead of failing. Renaming is a source-neutral change keyed by
 * organization id, not by mount, so it leaves the runtime source admission in place.
 */
using RenvaTor.Runtime.Contracts;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Core.Mesh;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationFileOwner
{
    internal Task<PackageRosterSnapshot> ReadPackageRosterAsync(
        Guid expectedMount, CancellationToken cancellationToken = default)
        => UseAsync(expectedMount, current =>
        {
            Guid layoutId;
            lock (gate)
            {
                RequireRunning();
                RequireStore(expectedMount);
                Guid? selected = snapshot.SelectedLayoutId;
                // With no layout selected, the result is an explicit NoLayoutOpen value, not an
                // error.
                if (selected is null || selected == Guid.Empty)
                {
                    return Task.FromResult(PackageRosterSnapshot.NoLayoutOpen(expectedMount));
                }
                layoutId = selected.Value;
            }
            OrganizationLayoutDesign design = current.ReadLayouts().Layouts.SingleOrDefault(row => row.LayoutId == layoutId)
                ?? throw new InvalidDataException("organization_layout_not_found");
            return Task.FromResult(OrganizationPackageRoster.Project(expectedMount, design));
        }, cancellationToken);

    internal Task<OrganizationFileSnapshot> RenameLayoutAsync(Guid organizationId, Guid layoutId, string name, CancellationToken cancellationToken)
    {
        // Names must be non-blank and at most 512 characters; blank ids are refused too.
        if (organizationId == Guid.Empty || layoutId == Guid.Empty || string.IsNullOrWhiteSpace(name) || name.Length > 512)
        {
            throw new InvalidDataException("organization_layout_name_invalid");
        }
        return ChangeAsync(async () =>
        {
            OrganizationFileStore current;
            Guid mount;
            Guid? selected;
            // The mount and selection are taken from the snapshot under the gate, because the
            // caller supplies only the organization id.
            lock (gate)
            {
                RequireRunning();
                if (snapshot.OrganizationId != organizationId || store is null || snapshot.MountId is null)
                {
                    throw new InvalidDataException("organization_files_not_found");
                }
                current = store;
                mount = snapshot.MountId.Value;
                selected = snapshot.SelectedLayoutId;
            }
            OrganizationLayoutDesign layout = current.ReadLayouts().Layouts.FirstOrDefault(row => row.LayoutId == layoutId)
                ?? throw new InvalidDataException("organization_layout_not_found");
            // If the trimmed name equals the stored one exactly (ordinal comparison), nothing is
            // written; the catalog is only republished.
            if (string.Equals(layout.Name, name.Trim(), StringComparison.Ordinal))
            {
                return Publish(current, mount, current.ReadLayouts(), selected);
            }
            await current.RenameLayoutAsync(layoutId, name, cancellationToken).ConfigureAwait(false);
            root.Verify();
            return Publish(current, mount, current.ReadLayouts(), selected);
        }, cancellationToken, true);
    }
}
