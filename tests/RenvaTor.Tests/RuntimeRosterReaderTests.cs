using System.IO;
using System.Text;
using RenvaTor.Runtime.Core;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>The layout's roster as the backend reads it from a package's roster/inventory.json.</summary>
public sealed class RuntimeRosterReaderTests
{
    private static ReadOnlyMemory<byte> Json(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Reads_a_row_inferring_power_from_its_type_and_counting_zero_consist_references()
    {
        var id = Guid.NewGuid();
        var roster = RuntimeRosterReader.Read(
            Json($$"""{"items":[{"id":"{{id}}","name":"  GP9 ","rollingStockType":"DieselLocomotive","activeConsistId":"00000000-0000-0000-0000-000000000000"}]}"""),
            consists: null);

        var stock = Assert.Single(roster.Inventory);
        Assert.Equal(id, stock.Id);
        Assert.Equal("GP9", stock.Name);
        Assert.True(stock.IsLocomotive);
        Assert.Equal(Guid.Empty, stock.ActiveConsistId);
        Assert.True(roster.HasInventoryArtifact);
        Assert.False(roster.HasConsistsArtifact);
        Assert.Equal(["roster_zero_guid_consist_references_discarded:1"], roster.Diagnostics);

        // The seed's Valley Local: its locomotive member carries the GP9's decoder address, which the physical world's
        // consist check compares with the roster's (read as 0, the train was placed but could not be claimed).
        var seed = RuntimeRosterReader.Read(File.ReadAllBytes(Path.Combine(LayoutSeed.PassengerFolder, "roster", "inventory.json")),
            File.ReadAllBytes(Path.Combine(LayoutSeed.PassengerFolder, "roster", "consists.json")));
        var member = Assert.Single(Assert.Single(seed.Consists).Members, row => seed.Inventory.Single(item => item.Id == row.RollingStockId).IsLocomotive);
        Assert.Equal((1751, 1751), (member.DccAddress, seed.Inventory.Single(item => item.Id == member.RollingStockId).DccAddress));
    }

    [Theory]
    [InlineData("""[{"id":"6f1c2a4e-0a51-4f3e-9d7e-1b2c3d4e5f60","name":"A"},{"id":"6f1c2a4e-0a51-4f3e-9d7e-1b2c3d4e5f60","name":"B"}]""", "roster_identity_ambiguous")]
    [InlineData("""[{"id":"6f1c2a4e-0a51-4f3e-9d7e-1b2c3d4e5f60","name":"   "}]""", "roster_name_missing")]
    [InlineData("""{"rows":[]}""", "roster_artifact_invalid")]
    public void Refuses_the_whole_roster(string inventory, string reason)
    {
        var error = Assert.Throws<InvalidDataException>(() => RuntimeRosterReader.Read(Json(inventory), consists: null));
        Assert.Equal(reason, error.Message);
    }
}
