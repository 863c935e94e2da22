/*
 * Creates two empty organization stores on disk with OrganizationFileStore, then opens them
 * through OrganizationFileOwner. The owner holds one organization mounted at a time. Each
 * organization's folder is named by its GUID in "N" format, without hyphens, under the
 * organizations root. Opening the second organization must report that organization and a mount id
 * different from the first.
 */
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Organizations;
using Xunit;

namespace RenvaTor.Tests;

// An organization's files as the backend's file owner opens them: created empty by the store, then mounted and read.
public sealed class OrganizationStoreTests
{
    [Fact]
    public async Task OpensAndReadsAStoreThenMovesToAnotherOrganization()
    {
        var parent = Directory.CreateTempSubdirectory("renvator-org");
        try
        {
            var root = Path.Combine(parent.FullName, "organizations");
            WorkingStoreFiles.CreateDirectory(root);
            Guid first = Guid.NewGuid(), second = Guid.NewGuid();
            foreach (var organization in new[] { first, second })
            {
                var directory = Path.Combine(root, organization.ToString("N"));
                WorkingStoreFiles.CreateDirectory(directory);
                // The store is disposed at the end of each loop pass, so both stores are closed
                // before the owner opens their folders.
                await using var created = OrganizationFileStore.Open(directory, organization);
                Assert.Empty(created.ReadLayouts().Layouts);
            }

            await using var owner = new OrganizationFileOwner(root);
            var opened = await owner.OpenAsync(first, TestContext.Current.CancellationToken);
            Assert.Equal(first, opened.OrganizationId);
            // A non-null MountId shows the open produced a mount. The later comparison shows each
            // open gets its own.
            Assert.NotNull(opened.MountId);
            Assert.Empty(opened.Layouts);

            // Moving to the second organization flushes the first store and closes it.
            var moved = await owner.OpenAsync(second, TestContext.Current.CancellationToken);
            Assert.Equal(second, moved.OrganizationId);
            Assert.NotEqual(opened.MountId, moved.MountId);
        }
        finally
        {
            parent.Delete(recursive: true);
        }
    }
}
