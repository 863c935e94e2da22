using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The track-measurement page's save on the seeded layout, through the head's measurements client.
public sealed class SeededMeasurementTests
{
    [Fact]
    public async Task ABlockLengthSavedIsKeptAsAPendingMeasurement()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (ITrackMeasurementsClient)seeded.Connection.Account;

        var read = await client.ReadTrackMeasurementsAsync(new ReadTrackMeasurementsRequest(
            seeded.MountId, seeded.LayoutId, seeded.Files.CatalogRevision, seeded.DefinitionRevision), token);
        Assert.True(read.Success, read.ErrorMessage);
        var block = read.Measurements!.Blocks[0];

        var saved = await client.SaveTrackMeasurementsAsync(new SaveTrackMeasurementsRequest(
            seeded.MountId, seeded.LayoutId, read.Measurements.CatalogRevision, read.Measurements.DefinitionRevision,
            [new TrackMeasurementEdit(block.BlockId, 1234.5)]), token);
        Assert.True(saved.Success, saved.ErrorMessage);
        var row = saved.Measurements!.Blocks.Single(row => row.BlockId == block.BlockId);
        // Kept as this computer's measurement, waiting to be uploaded to the cloud's catalog.
        Assert.Equal(1234.5, row.PendingLengthMm);
    }
}
