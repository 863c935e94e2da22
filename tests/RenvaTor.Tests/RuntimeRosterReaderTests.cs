/*
 * Checks that RuntimeRosterReader parses a package's roster inventory and consists JSON, and that
 * HardwareLearnRosterReader overlays learned hardware rows from SQLite onto a parsed roster. Valid
 * rows come out trimmed and typed. Discarded references are counted in a diagnostic, and
 * structural faults refuse the whole roster with an InvalidDataException whose message is the
 * reason code. The seed package's files are read to tie a consist member's decoder address to its
 * locomotive's.
 */
using System.IO;
using System.Text;
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Core;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>The layout's roster as the backend reads it from a package's roster/inventory.json.</summary>
public sealed class RuntimeRosterReaderTests
{
    /// <summary>
    /// Turns inline JSON text into the UTF-8 bytes that Read takes.
    /// </summary>
    private static ReadOnlyMemory<byte> Json(string text) => Encoding.UTF8.GetBytes(text);

    [Fact]
    public void Reads_a_row_inferring_power_from_its_type_and_counting_zero_consist_references()
    {
        var id = Guid.NewGuid();
        // The name is trimmed to GP9, the DieselLocomotive type makes the row a locomotive, and
        // the consist reference comes back as Guid.Empty with a diagnostic counting one discard;
        // null consists leaves HasConsistsArtifact false.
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
        // Takes the seed's only consist, then its only member whose rolling stock is a locomotive;
        // Single fails if either count is not exactly one.
        var member = Assert.Single(Assert.Single(seed.Consists).Members, row => seed.Inventory.Single(item => item.Id == row.RollingStockId).IsLocomotive);
        // Compares both addresses as one tuple, so the member's and the inventory row's address
        // must each be 1751.
        Assert.Equal((1751, 1751), (member.DccAddress, seed.Inventory.Single(item => item.Id == member.RollingStockId).DccAddress));
    }

    /// <summary>
    /// The first two cases pass a bare array with a repeated id or a whitespace-only name, and the
    /// third passes an object that has no items.
    /// </summary>
    [Theory]
    [InlineData("""[{"id":"6f1c2a4e-0a51-4f3e-9d7e-1b2c3d4e5f60","name":"A"},{"id":"6f1c2a4e-0a51-4f3e-9d7e-1b2c3d4e5f60","name":"B"}]""", "roster_identity_ambiguous")]
    [InlineData("""[{"id":"6f1c2a4e-0a51-4f3e-9d7e-1b2c3d4e5f60","name":"   "}]""", "roster_name_missing")]
    [InlineData("""{"rows":[]}""", "roster_artifact_invalid")]
    public void Refuses_the_whole_roster(string inventory, string reason)
    {
        // Each fault rejects the whole roster rather than a single row, and the exception message
        // is exactly the reason code.
        var error = Assert.Throws<InvalidDataException>(() => RuntimeRosterReader.Read(Json(inventory), consists: null));
        Assert.Equal(reason, error.Message);
    }

    // A learned locomotive saved without a protocol (the column may be null) still gives its decoder address, and the
    // roster loads.
    [Fact]
    public void A_learned_row_without_a_protocol_still_gives_its_decoder_address()
    {
        // The learned row is stored under organization and layout, and its target_entity_id is the
        // inventory id, which is how Apply matches the row to the roster.
        var (organization, layout, id) = (Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        using var database = new SqliteConnection("Data Source=:memory:");
        database.Open();
        using var command = database.CreateCommand();
        // The table's columns have no declared types, so SQLite accepts the NULL protocol_id; one
        // $row GUID fills the materialization, connection, session and candidate ids.
        command.CommandText = """
            CREATE TABLE local_hardware_learn_materializations(materialization_id, organization_id, layout_id, connection_id,
                kind, protocol_id, protocol_address, canonical_address, target_entity_id, display_label, dcc_address,
                transponder_address, detection_system, learned_from_session_id, learned_from_candidate_id, updated_at_utc);
            INSERT INTO local_hardware_learn_materializations VALUES($row, $organization, $layout, $row, 'Locomotive', NULL,
                '3', '3', $id, NULL, 3, NULL, NULL, $row, $row, '2026-01-02T03:04:05Z');
            """;
        command.Parameters.AddWithValue("$row", Guid.NewGuid().ToString("D"));
        command.Parameters.AddWithValue("$organization", organization.ToString("D"));
        command.Parameters.AddWithValue("$layout", layout.ToString("D"));
        command.Parameters.AddWithValue("$id", id.ToString("D"));
        command.ExecuteNonQuery();

        // The inventory JSON gives no decoder address, so the 3 asserted below can only come from
        // the learned row that Apply reads from the database.
        var roster = HardwareLearnRosterReader.Apply(database, organization, layout, RuntimeRosterReader.Read(
            Json($$"""{"items":[{"id":"{{id}}","name":"GP9","rollingStockType":"DieselLocomotive"}]}"""), consists: null));

        Assert.Equal(3, Assert.Single(roster.Inventory).DccAddress);
        // The learned row's missing protocol surfaces as a null ProtocolId instead of refusing the
        // roster.
        Assert.Null(Assert.Single(roster.Materializations).ProtocolId);
    }
}
