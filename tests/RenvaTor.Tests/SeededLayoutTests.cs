using Xunit;

namespace RenvaTor.Tests;

// The layout jobs behind the package check, from the seeded store (tests/LayoutSeed) through the head's clients
// over a backend signed in at the cloud stand-in.
public sealed class SeededLayoutTests
{
    [Fact]
    public async Task TheOrganizationFilesListTheSeededLayoutOpened()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);

        var files = await seeded.Connection.Account.GetOrganizationFilesAsync(token);
        Assert.True(files.Success, files.ErrorMessage);
        Assert.Equal(seeded.OrganizationId, files.Files.OrganizationId);
        Assert.Equal(seeded.LayoutId, files.Files.SelectedLayoutId);
        var layout = Assert.Single(files.Files.Layouts);
        Assert.Equal((seeded.LayoutId, "Seed Valley", 1L), (layout.LayoutId, layout.Name, layout.DefinitionRevision));
    }
}
