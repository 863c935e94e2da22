using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Navigation;
using Xunit;

namespace RenvaTor.Tests;

// Each kind of command station through the program's own driver, against the command-station stand-in
// (stubs/CommandStations), from the seeded layout: a hardware connection of that kind saved over the seed's
// connection (the one the seed's turnouts are bound to), pointing at the stand-in, and connected through the head's
// account client.
public sealed class CommandStationsTests
{
    /// <summary>Each driver code and the stand-in's kind for it: a pseudo-terminal for the serial ones, any free port on
    /// 127.0.0.1 for the others.</summary>
    private static readonly (string Driver, string Kind)[] All =
    [
        ("LOCONET", "loconet"), ("XPRESSNET", "xpressnet"), ("NCE", "nce"), ("DCC_EX", "dcc-ex"), ("ESU", "ecos"),
        ("MAERKLIN", "marklin"), ("Z21", "z21"),
    ];

    public static TheoryData<string, string> Kinds => new(All);

    [Theory]
    [MemberData(nameof(Kinds))]
    public async Task ThePhysicalRoutesThrowATurnoutAndDriveALocomotiveThroughTheStation(string driver, string kind)
    {
        var token = TestContext.Current.CancellationToken;
        await using var station = await CommandStationStandIn.StartAsync(token, Argument(kind), "--ecos-locomotive=1751:GP9 1751", "--log");
        await using var physical = await SeededPhysical.StartAsync(token, station: Connection(SeededPhysical.Simulator, driver, station.Links[kind], 1));
        var client = physical.Client;

        // The dispatcher throws the West turnout (accessory 101).
        var dispatch = new PhysicalDispatchRequest(physical.Startup);
        var begun = await SendAsync(client, "begin", dispatch, token);
        Assert.True(begun.Success, begun.ErrorMessage);
        var thrown = await SendAsync(client, "turnout", dispatch with { ResourceId = SeededPhysical.WestTurnout.ToString(), Position = "Reverse" }, token);
        Assert.True(thrown.Success, thrown.ErrorMessage);

        // The GP9 (decoder 1751) is claimed once the station's detectors have had their time to settle, and driven.
        var control = new PhysicalControlRequest(physical.Startup);
        Assert.True((await client.ReadPhysicalControlAsync(control, token)).Success);
        var gp9 = control with { TrainId = SeededPhysical.Gp9 };
        PhysicalControlResult claimed;
        for (var poll = 0; (claimed = await client.ClaimPhysicalTrainAsync(gp9 with
             {
                 EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
             }, token)).ErrorMessage == "native_physical_manual_block_settling" && poll < 40; poll++)
            await Task.Delay(250, token);
        Assert.True(claimed.Success, claimed.ErrorMessage);
        var driven = await physical.DriveAsync(gp9 with { SpeedStep = 20 }, token);
        Assert.True(driven.Success, driven.ErrorMessage);

        // Read back: the board's turnout and train, and what the station kept.
        var read = await client.ReadPhysicalDispatchAsync(dispatch, token);
        Assert.Equal("Reverse", read.Dispatch!.Turnouts.Single(row => row.Name == "West turnout").Position);
        var train = (await client.ReadPhysicalControlAsync(control, token)).Control!.Trains.Single(row => row.TrainId == SeededPhysical.Gp9);
        Assert.Equal((20, 20), (train.RequestedSpeedStep, train.AppliedSpeedStep));
        for (var poll = 0; poll < 40 && !Kept(station, kind).Contains("turnout 101 thrown"); poll++) await Task.Delay(100, token);
        Assert.Contains("turnout 101 thrown", Kept(station, kind));
        Assert.Matches("locomotive 1751 speed ([2-9]|[1-9][0-9]+) forward", Kept(station, kind));
    }

    // A DCC-EX connection saved with its serial device only, named by its bus location as /dev/serial/by-path names are
    // (with colons), is a serial connection on that device.
    [Fact]
    public void ADccExConnectionOnASerialDeviceNamedByItsBusLocationIsASerialConnection()
    {
        const string device = "/dev/serial/by-path/pci-0000:00:14.0-usb-0:1:1.0-port0";
        var endpoint = RenvaTor.Runtime.Core.HardwareTransportEndpoint.From(
            new RenvaTor.Runtime.Core.HardwareConnectionConfiguration { DriverType = "DCC_EX", Port = device });
        Assert.Equal(("Serial", device), (endpoint.Kind, endpoint.SerialDevice));
    }

    // A connected DCC-EX station, which reports its track power, that has not reported it yet: the power is pending,
    // not clean off, and a strict start asks for the operator's off confirmation.
    [Fact]
    public void AConnectedStationThatHasNotYetReportedItsTrackPowerIsNotCleanOff()
    {
        var (layout, id) = (Guid.NewGuid(), Guid.NewGuid());
        var configuration = RenvaTor.Runtime.Core.HardwareConfigurationJson.Snapshot(layout,
            [new RenvaTor.Runtime.Core.HardwareConnectionConfiguration
            {
                ConnectionId = id.ToString(), LayoutId = layout.ToString(), DriverType = "DCC_EX", ConnectionString = "127.0.0.1:2560",
                CanTrackPower = true,
            }], true);
        var planned = RenvaTor.Runtime.Core.HardwareConnectionPlan.Build(configuration, layout).Connections.Single();
        var runtime = new RenvaTor.Runtime.Core.LocoNetConnectionSnapshot(id, Guid.NewGuid(), RenvaTor.Runtime.Core.LocoNetConnectionPhase.Connected,
            RenvaTor.Runtime.Core.LocoNetExpandedSupport.Unknown, "", 0, 0, 0, 0);
        var power = RenvaTor.Runtime.Core.ManagedHardwarePowerAssessment.CaptureNative(layout, configuration,
            [new RenvaTor.Runtime.Core.HardwareRegisteredConnection(id, planned.Configuration, "Connected", "", runtime)]);
        Assert.Equal((RenvaTor.Runtime.Core.ManagedTrackPowerState.Pending, "native_physical_power_off_confirmation_required"),
            (power.State, power.AdmissionRefusal(RenvaTor.Runtime.Core.NativePhysicalPowerAdmission.Strict)));
    }

    /// <summary>The changes <paramref name="station"/> kept for <paramref name="kind"/>, a line each.</summary>
    private static string Kept(CommandStationStandIn station, string kind) =>
        string.Join("\n", station.Kept.Where(line => line.StartsWith(kind + " ", StringComparison.Ordinal)));

    // The board's revision moves with the station's reports, so a command sent on a stale read is sent again.
    private static async Task<PhysicalDispatchResult> SendAsync(UserAccountClient client, string action, PhysicalDispatchRequest request,
        CancellationToken token)
    {
        for (var attempt = 0; ; attempt++)
        {
            var read = await client.ReadPhysicalDispatchAsync(request with { ResourceId = null, Position = null }, token);
            Assert.True(read.Success, read.ErrorMessage);
            var sent = await client.SendPhysicalDispatchAsync("/api/v1/organization-files/physical-dispatch/" + action,
                request with { ExpectedRevision = read.Dispatch!.Revision }, token);
            if (attempt == 5 || sent.ErrorMessage is not ("physical_dispatch_revision_changed" or "direct_turnout_rule_owner_busy"))
                return sent;
        }
    }

    [Fact]
    public async Task TheLocoNetInventoryAsksTheBusOfItsConnection()
    {
        var token = TestContext.Current.CancellationToken;
        await using var station = await ConnectedAsync("LOCONET", "loconet", token);
        var power = await station.Client.SetHardwareTrackPowerAsync(station.Hardware, true, token);
        Assert.True(power.Success, power.ErrorMessage);

        var inventory = await station.Client.StartConnectionInventoryAsync(station.Hardware, token);
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (inventory.Success && inventory.Running && DateTime.UtcNow < deadline)
        {
            await Task.Delay(250, token);
            inventory = await station.Client.ObserveConnectionInventoryAsync(station.Hardware, token);
        }
        Assert.True(inventory.Success, inventory.ErrorMessage);
        Assert.True(inventory.Inventory.TrackPowerOn);
        Assert.StartsWith("Unknown device (code 0x7E), firmware 1.0, serial ", Assert.Single(inventory.Inventory.DeviceLines));
        Assert.Equal(["The command station answered the configuration slot read: every option switch is closed (the default)."],
            inventory.Inventory.OptionSwitches);
    }

    // The search probes this machine's serial ports and the network addresses it names, so it runs only where loopback
    // is the sole interface (the test runs itself again in a new network namespace); its serial scan lists /dev/ttyUSB*
    // names, so the stand-in links its pseudo-terminal under one (which needs root).
    [Fact]
    public async Task ALocoNetSearchReportsTheStandInsPortAndTheInventoryOfThatPortReadsItsBus()
    {
        var token = TestContext.Current.CancellationToken;
        if (!LoopbackOnlyNetwork.Here)
        {
            await LoopbackOnlyNetwork.RunThereAsync($"{typeof(CommandStationsTests).FullName}.{nameof(ALocoNetSearchReportsTheStandInsPortAndTheInventoryOfThatPortReadsItsBus)}", token);
            return;
        }
        var port = "/dev/ttyUSB-standin-" + Guid.NewGuid().ToString("N")[..8];
        try { File.CreateSymbolicLink(port, "/dev/null"); File.Delete(port); }
        catch (UnauthorizedAccessException) { Assert.Skip("A name the serial scan lists cannot be made under /dev here (needs root)."); }
        await using var station = await CommandStationStandIn.StartAsync(token, "--loconet=" + port);
        using var link = new LinkRemoval(port);
        await using var seeded = await SeededLayout.StartAsync(token);
        var client = (UserAccountClient)seeded.Connection.Account;

        var search = await client.SearchHardwareAsync("LOCONET", token);
        for (var poll = 0; poll < 600 && search.Success && search.Detection.Scanning; poll++)
        {
            await Task.Delay(100, token);
            search = await client.ObserveHardwareDetectionAsync(token);
        }
        Assert.True(search.Success, search.ErrorMessage);
        Assert.Equal("LOCONET", Assert.Single(search.Detection.Devices, row => row.ConnectionPath == port).ProtocolId);

        var inventory = await client.StartLocoNetInventoryAsync(port, token);
        for (var poll = 0; poll < 120 && inventory.Success && inventory.Running; poll++)
        {
            await Task.Delay(250, token);
            inventory = await client.ObserveLocoNetInventoryAsync(port, token);
        }
        Assert.True(inventory.Success, inventory.ErrorMessage);
        Assert.Equal((port, false), (inventory.Inventory.Port, inventory.Inventory.TrackPowerOn));
        Assert.StartsWith("Unknown device (code 0x7E), firmware 1.0, serial ", Assert.Single(inventory.Inventory.DeviceLines));
    }

    [Fact]
    public async Task WithTheStandInStoppedEveryKindsConnectionFailsInWords()
    {
        var token = TestContext.Current.CancellationToken;
        // The serial kinds are named by a link to their pseudo-terminal (under /dev/, as a serial device path must be),
        // gone with its folder: a freed pseudo-terminal's number is soon another program's.
        var links = Directory.CreateDirectory("/dev/shm/renvator-stations-" + Guid.NewGuid().ToString("N"));
        var station = await CommandStationStandIn.StartAsync(token, [.. All.Select(row => Argument(row.Kind, links.FullName))]);
        await station.DisposeAsync();
        links.Delete(true);
        await using var seeded = await SeededLayout.StartAsync(token);
        var ids = All.Select((_, index) => new Guid($"5eed0000-0000-4000-8000-0000000005{index + 10}")).ToArray();
        var (client, _) = await SaveAsync(seeded, [.. All.Select((row, index) => Connection(ids[index], row.Driver,
            station.Links[row.Kind].StartsWith('/') ? Path.Combine(links.FullName, row.Kind) : station.Links[row.Kind], index + 2))], token);

        // As the hardware connections screen connects each one.
        var screen = new NativeHardwareConnectionRuntime(client);
        foreach (var id in ids)
        {
            var connected = await screen.ConnectAsync(seeded.LayoutId, id, token);
            // Its transport could not be opened (a pseudo-terminal or port gone) or read (Z21's datagrams).
            Assert.False(connected.Success);
            Assert.Contains("transport_", connected.Reason);
            Assert.Equal("The hardware request did not complete. Check the hardware connections and try again.", connected.Message);
        }
    }

    /// <summary>The stand-in's argument for <paramref name="kind"/>; a serial kind linked in <paramref name="links"/> where given.</summary>
    private static string Argument(string kind, string? links = null) => kind is "loconet" or "xpressnet" or "nce"
        ? "--" + kind + (links is null ? "" : "=" + Path.Combine(links, kind)) : "--" + kind + "=0";

    /// <summary>The stand-in serving <paramref name="kind"/>, the seeded layout with its connection saved as a
    /// <paramref name="driver"/> one at the stand-in, connected.</summary>
    private static async Task<Station> ConnectedAsync(string driver, string kind, CancellationToken token)
    {
        var standIn = await CommandStationStandIn.StartAsync(token, Argument(kind), "--ecos-locomotive=1751:GP9 1751");
        SeededLayout? seeded = null;
        try
        {
            seeded = await SeededLayout.StartAsync(token);
            var (client, hardware) = await SaveAsync(seeded,
                [Connection(SeededPhysical.Simulator, driver, standIn.Links[kind], 1)], token);
            var connected = await client.ConnectHardwareAsync(hardware, token);
            Assert.True(connected.Success, connected.ErrorMessage);
            return new Station(standIn, seeded, client, hardware with { ExpectedRuntimeId = connected.Runtime!.RuntimeId });
        }
        catch
        {
            if (seeded is not null) await seeded.DisposeAsync();
            await standIn.DisposeAsync();
            throw;
        }
    }

    private static async Task<(UserAccountClient Client, HardwareRuntimeRequest Hardware)> SaveAsync(SeededLayout seeded,
        HardwareConnectionSettings[] connections, CancellationToken token)
    {
        var client = (UserAccountClient)seeded.Connection.Account;
        var (catalog, definition) = (seeded.Files.CatalogRevision, seeded.DefinitionRevision);
        foreach (var connection in connections)
        {
            var saved = await client.SaveHardwareConnectionAsync(new SaveHardwareConnectionRequest(seeded.MountId,
                seeded.LayoutId, catalog, definition, connection with { LayoutId = seeded.LayoutId.ToString() }), token);
            Assert.True(saved.Success, saved.ErrorMessage);
            (catalog, definition) = (saved.Files.CatalogRevision, saved.Files.Layouts.Single().DefinitionRevision);
        }
        return (client, new HardwareRuntimeRequest(seeded.MountId, seeded.LayoutId, catalog, definition, Guid.Parse(connections[0].ConnectionId)));
    }

    /// <summary>A connection of <paramref name="driver"/> at the stand-in's <paramref name="link"/>: its pseudo-terminal
    /// path, or 127.0.0.1:PORT (Märklin addresses DCC decoders, so the seed's four-digit address reaches it).</summary>
    private static HardwareConnectionSettings Connection(Guid id, string driver, string link, int slot) => new()
    {
        ConnectionId = id.ToString(), DriverType = driver, DisplayName = driver + " stand-in",
        ConnectionString = link,
        DriverConfig = driver == "MAERKLIN"
            ? $"{{\"kind\":\"Tcp\",\"host\":\"127.0.0.1\",\"port\":{link.Split(':')[1]},\"trackProtocol\":\"dcc\"}}" : "",
        CanTrackPower = true, CanLocoControl = true, CanTurnoutControl = true, CanDetection = true, CanSignalControl = true,
        IsPrimary = slot == 1, SlotNumber = slot,
    };

    /// <summary>The stand-in's link, removed after it (a stopped stand-in leaves it).</summary>
    private sealed class LinkRemoval(string path) : IDisposable
    {
        public void Dispose() => File.Delete(path);
    }

    private sealed record Station(CommandStationStandIn StandIn, SeededLayout Seeded, UserAccountClient Client,
        HardwareRuntimeRequest Hardware) : IAsyncDisposable
    {
        public async ValueTask DisposeAsync()
        {
            await Seeded.DisposeAsync();
            await StandIn.DisposeAsync();
        }
    }
}
