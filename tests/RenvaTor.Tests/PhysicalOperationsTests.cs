using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The physical jobs on the seeded layout, run on its SIMULATOR connection through the head's account client.
public sealed class PhysicalOperationsTests
{
    [Fact]
    public async Task TheStartupAdoptsTheRosterOnTheSimulatorAndPlacesBothTrains()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);

        var read = await physical.Client.ReadPhysicalStartupAsync(physical.Startup, token);
        Assert.True(read.Success, read.ErrorMessage);
        Assert.Equal("prepared", read.Startup.Phase);
        Assert.Equal(["Simulator"], read.Startup.Connections.Select(row => row.Name));
        Assert.All(read.Startup.Roster, row => Assert.Equal((false, "native_physical_locomotive_assigned"), (row.Available, row.Reason)));
        Assert.Equal([("GP9 1751", SeededPhysical.Return), ("SW1500 22", SeededPhysical.Siding)],
            read.Startup.Trains.OrderBy(row => row.Name).Select(row => (row.Name, row.CurrentBlockId)));
        Assert.Equal(0, read.Startup.UnconfirmedManualTurnouts);
    }
}
