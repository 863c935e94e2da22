using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>
/// The seeded layout run on its SIMULATOR connection through the head's account client: the connection connected with
/// track power on, the physical startup prepared, both seeded locomotives adopted on the simulator and placed (the GP9
/// on Return, short of the West signal, the SW1500 on Siding).
/// </summary>
internal sealed class SeededPhysical : IAsyncDisposable
{
    internal static readonly Guid Simulator = Guid.Parse("5eed0000-0000-4000-8000-000000000501");
    internal static readonly Guid Gp9 = Guid.Parse("5eed0000-0000-4000-8000-000000000901");
    internal static readonly Guid Sw1500 = Guid.Parse("5eed0000-0000-4000-8000-000000000902");
    /// <summary>The yard's boxcar that no consist holds.</summary>
    internal static readonly Guid Boxcar = Guid.Parse("5eed0000-0000-4000-8000-000000000911");
    /// <summary>The yard's consist train of the SW1500 and a boxcar.</summary>
    internal static readonly Guid YardSwitcher = Guid.Parse("5eed0000-0000-4000-8000-000000000942");
    internal static readonly Guid Main = Guid.Parse("5eed0000-0000-4000-8000-000000000201");
    internal static readonly Guid Return = Guid.Parse("5eed0000-0000-4000-8000-000000000202");
    internal static readonly Guid Siding = Guid.Parse("5eed0000-0000-4000-8000-000000000203");
    internal static readonly Guid WestTurnout = Guid.Parse("5eed0000-0000-4000-8000-000000000101");
    internal static readonly Guid EastTurnout = Guid.Parse("5eed0000-0000-4000-8000-000000000102");
    internal static readonly Guid WestSignal = Guid.Parse("5eed0000-0000-4000-8000-000000000301");
    internal static readonly Guid EastSignal = Guid.Parse("5eed0000-0000-4000-8000-000000000302");
    /// <summary>The track sections Return → West signal and West turnout → Siding.</summary>
    internal static readonly Guid ReturnToWestSignal = Guid.Parse("5eed0000-0000-4000-8000-000000000407");
    internal static readonly Guid WestToSiding = Guid.Parse("5eed0000-0000-4000-8000-000000000403");
    /// <summary>The interlocking route West to East by the main.</summary>
    internal const string RouteByTheMain = "5eed0000-0000-4000-8000-000000000b01";

    private SeededPhysical(SeededLayout layout, PhysicalStartupRequest startup)
    {
        Layout = layout;
        Startup = startup;
    }

    internal SeededLayout Layout { get; }

    internal UserAccountClient Client => (UserAccountClient)Layout.Connection.Account;

    /// <summary>The prepared startup's scope, with its session.</summary>
    internal PhysicalStartupRequest Startup { get; }

    /// <summary>The connected hardware runtime's scope (the seed's connection, and the runtime).</summary>
    internal HardwareRuntimeRequest Hardware { get; private init; } = null!;

    /// <summary>The seeded physical startup, with the backend's phone listener where <paramref name="phone"/> says, on the
    /// layout with the seed's micro node when <paramref name="microNodes"/>; with <paramref name="station"/>, that
    /// command station's connection saved over the simulator's (same id, so the seed's turnouts stay bound to it); with
    /// <paramref name="yard"/>, on the layout with the seed's yard work and its schedule.</summary>
    internal static async Task<SeededPhysical> StartAsync(CancellationToken token, PhoneThrottleOffer? phone = null,
        bool microNodes = false, HardwareConnectionSettings? station = null, bool yard = false)
    {
        var layout = await SeededLayout.StartAsync(token, true, null, phone, microNodes, yard);
        try
        {
            var client = (UserAccountClient)layout.Connection.Account;
            var (catalog, definition) = (layout.Files.CatalogRevision, layout.DefinitionRevision);
            if (station is not null)
            {
                var saved = await client.SaveHardwareConnectionAsync(new SaveHardwareConnectionRequest(layout.MountId, layout.LayoutId,
                    catalog, definition, station with { ConnectionId = Simulator.ToString(), LayoutId = layout.LayoutId.ToString() }), token);
                Assert.True(saved.Success, saved.ErrorMessage);
                (catalog, definition) = (saved.Files.CatalogRevision, saved.Files.Layouts.Single().DefinitionRevision);
            }
            var hardware = new HardwareRuntimeRequest(layout.MountId, layout.LayoutId, catalog, definition, Simulator);
            var connected = await client.ConnectHardwareAsync(hardware, token);
            Assert.True(connected.Success, connected.ErrorMessage);
            hardware = hardware with { ExpectedRuntimeId = connected.Runtime!.RuntimeId };
            // A command station reports its track power, and a startup is prepared with it off: it is switched on after.
            if (station is null) Assert.True((await client.SetHardwareTrackPowerAsync(hardware, true, token)).Success);
            var scope = new PhysicalStartupRequest(layout.MountId, layout.LayoutId, catalog, definition, connected.Runtime.RuntimeId);
            var prepared = await client.PreparePhysicalStartupAsync(scope with { TrackPowerOffConfirmed = true }, token);
            Assert.True(prepared.Success, prepared.ErrorMessage);
            scope = scope with { ExpectedSessionId = prepared.Startup.SessionId };
            // With the yard, the SW1500 stands in its consist, whose train is placed as the seed made it.
            foreach (var (locomotive, block) in new[] { (Gp9, Return), (yard ? YardSwitcher : Sw1500, Siding) })
            {
                var adopted = locomotive == YardSwitcher ? prepared : await client.AdoptPhysicalLocomotiveAsync(scope with { RollingStockId = locomotive, OutputConnectionId = Simulator }, token);
                Assert.True(adopted.Success, adopted.ErrorMessage);
                var placed = await client.PlacePhysicalTrainAsync(scope with
                {
                    TrainId = locomotive, CurrentBlockId = block, OccupiedBlockIds = ImmutableArray.Create(block),
                }, token);
                Assert.True(placed.Success, placed.ErrorMessage);
            }
            if (station is not null)
            {
                var power = await client.SetHardwareTrackPowerAsync(hardware, true, token);
                Assert.True(power.Success, power.ErrorMessage);
            }
            return new SeededPhysical(layout, scope) { Hardware = hardware };
        }
        catch
        {
            await layout.DisposeAsync();
            throw;
        }
    }

    /// <summary>The train of <paramref name="request"/> driven at its speed step. Right after a claim the simulator's
    /// occupancy report can come in before the next observation pass takes it into the train's civil-speed facts; the
    /// drive is then refused `civil_speed_event_changed`, and is sent again after a moment.</summary>
    internal async Task<PhysicalControlResult> DriveAsync(PhysicalControlRequest request, CancellationToken token)
    {
        var driven = await Client.DrivePhysicalTrainAsync(request, token);
        for (var attempt = 0; attempt < 20 && driven.ErrorMessage == "civil_speed_event_changed"; attempt++)
        {
            await Task.Delay(250, token);
            driven = await Client.DrivePhysicalTrainAsync(request, token);
        }
        return driven;
    }

    public ValueTask DisposeAsync() => Layout.DisposeAsync();
}
