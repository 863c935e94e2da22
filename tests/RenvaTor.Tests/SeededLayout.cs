using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>
/// A backend on a data root that the layout seed (tests/LayoutSeed) has written, at the cloud stand-in, its account
/// signed in through the head's account client, with the seeded organization and layout opened
/// (select-organization, select-layout), as the head's <see cref="Connection"/> sees it.
/// </summary>
internal sealed class SeededLayout : IAsyncDisposable
{
    private readonly string home;
    private readonly bool ownsStandIn;

    private SeededLayout(string home, bool ownsStandIn, CloudStandIn standIn, RuntimeConnection connection, Guid layoutId,
        string layoutName, OrganizationFilesSnapshot files)
    {
        this.home = home;
        this.ownsStandIn = ownsStandIn;
        StandIn = standIn;
        Connection = connection;
        LayoutId = layoutId;
        LayoutName = layoutName;
        Files = files;
    }

    internal CloudStandIn StandIn { get; }

    internal RuntimeConnection Connection { get; }

    internal Guid OrganizationId => StandIn.OrganizationId;

    internal Guid LayoutId { get; }

    internal string LayoutName { get; }

    /// <summary>The organization files as select-layout answered them (mount, selected layout, catalog).</summary>
    internal OrganizationFilesSnapshot Files { get; }

    internal Guid MountId => Files.MountId!.Value;

    internal long DefinitionRevision => Files.Layouts.Single(row => row.LayoutId == LayoutId).DefinitionRevision;

    /// <summary>The data root the backend runs on.</summary>
    internal string DataRoot => Path.Combine(home, "backend");

    /// <summary>The seeded backend at <paramref name="shared"/> (a stand-in of its own when null), with its phone
    /// listener where <paramref name="phone"/> says and <paramref name="arguments"/> after --runtime-host.</summary>
    internal static Task<SeededLayout> StartAsync(CancellationToken token, CloudStandIn? shared = null,
        PhoneThrottleOffer? phone = null, params string[] arguments) => StartAsync(token, true, shared, phone, false, false, false, false, arguments);

    /// <summary>As above, signed in; with <paramref name="open"/> false its organization and layout are left for the
    /// caller to open (<see cref="Files"/> is then empty); with <paramref name="microNodes"/> the layout declares the
    /// seed's MQTT micro node; with <paramref name="yard"/> it carries the seed's yard work (a boxcar, a schedule); with
    /// <paramref name="passenger"/> the seed's passenger train (Valley Local: the GP9, a coach, a baggage car); with
    /// <paramref name="startingPositions"/> the seed's starting position (the GP9 in the Return block).</summary>
    internal static async Task<SeededLayout> StartAsync(CancellationToken token, bool open, CloudStandIn? shared = null,
        PhoneThrottleOffer? phone = null, bool microNodes = false, bool yard = false, bool passenger = false, bool startingPositions = false, params string[] arguments)
    {
        var home = Path.Combine(Path.GetTempPath(), "renvator-seeded-" + Guid.NewGuid().ToString("N"));
        var root = Path.Combine(home, "backend");
        CloudStandIn? standIn = shared;
        RuntimeConnection? connection = null;
        try
        {
            // A stand-in of its own lists the seeded layout among its organization's layouts.
            standIn ??= await CloudStandIn.StartAsync(token, $"--layout={LayoutSeed.Layout.Id:D}:{LayoutSeed.Layout.Name}",
                "--element-types=" + Path.Combine(AppContext.BaseDirectory, "element-types.tsv"));
            var (layoutId, name) = await LayoutSeed.RunAsync(root, new Uri(standIn.Origin), standIn.OrganizationId, microNodes, yard, passenger, startingPositions);
            connection = await standIn.StartBackendAsync(root, token, phone, arguments);
            var account = connection.Account;
            var login = await account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
            Assert.True(login.Success, login.ErrorMessage);
            if (!open) return new SeededLayout(home, shared is null, standIn, connection, layoutId, name, OrganizationFilesSnapshot.Empty);
            var organization = await account.SelectOrganizationAsync(standIn.OrganizationId, token);
            Assert.True(organization.Success, organization.ErrorMessage);
            var layout = await account.SelectLayoutAsync(organization.Files.MountId!.Value, layoutId, token);
            Assert.True(layout.Success, layout.ErrorMessage);
            return new SeededLayout(home, shared is null, standIn, connection, layoutId, name, layout.Files);
        }
        catch
        {
            if (connection is not null) await connection.DisposeAsync();
            if (standIn is not null && shared is null) await standIn.DisposeAsync();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
            throw;
        }
    }

    /// <summary>The scheduler fault the engine's real-time guard raises when a tick runs late.</summary>
    internal const string Overrun = "simulation_scheduler_execution_overrun";

    /// <summary>
    /// Runs <paramref name="scenario"/> on a fresh simulation session of the seeded layout until one run meets no
    /// scheduler overrun, and returns its result. The first run of each engine path after the backend starts
    /// compiles that code; where that takes longer than the scheduler's catch-up allowance (10 steps of 10 ms) the
    /// engine faults the session with <see cref="Overrun"/>, and the scenario stops at its next answer
    /// (<see cref="Checked"/>). Each rerun meets less of it; any other answer is the scenario's to judge.
    /// </summary>
    internal async Task<T> SimulateAsync<T>(Func<SimulationSessionSnapshot, Task<T>> scenario, CancellationToken token,
        string profile = "Arcade")
    {
        var simulation = Connection.Simulation;
        var request = new StartSimulationSessionRequest(OrganizationId, MountId, LayoutId, DefinitionRevision) { Profile = profile };
        for (var attempt = 1; ; attempt++)
        {
            // A rerun starts where the faulted run saved its trains.
            var start = await simulation.StartSimulationSessionAsync(request, token);
            Assert.True(start.Success, start.ErrorMessage);
            try
            {
                return await scenario(start.Session);
            }
            catch (OverrunException) when (attempt < 12)
            {
                await simulation.SendSimulationCommandAsync(new(start.Session.SessionId, "end"), token);
            }
        }
    }

    /// <summary>The answer, unless the session faulted with <see cref="Overrun"/> (see <see cref="SimulateAsync"/>).</summary>
    internal static async Task<SimulationSessionResult> Checked(Task<SimulationSessionResult> answer)
    {
        var result = await answer;
        if (Late(result.ErrorMessage) || Late(result.Session?.Reason))
            throw new OverrunException();
        return result;
    }

    // The scheduler's faults of a late tick: the overrun within a step and the catch-up limit of a frame.
    private static bool Late(string? reason) => reason is Overrun or "simulation_scheduler_catch_up_limit_exceeded";

    private sealed class OverrunException : Exception;

    public async ValueTask DisposeAsync()
    {
        await Connection.DisposeAsync();
        if (ownsStandIn) await StandIn.DisposeAsync();
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }
}

