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
    internal static async Task<SeededLayout> StartAsync(CancellationToken token, CloudStandIn? shared = null,
        PhoneThrottleOffer? phone = null, params string[] arguments)
    {
        var home = Path.Combine(Path.GetTempPath(), "renvator-seeded-" + Guid.NewGuid().ToString("N"));
        var root = Path.Combine(home, "backend");
        CloudStandIn? standIn = shared;
        RuntimeConnection? connection = null;
        try
        {
            standIn ??= await CloudStandIn.StartAsync(token);
            var (layoutId, name) = await LayoutSeed.RunAsync(root, new Uri(standIn.Origin), standIn.OrganizationId);
            connection = await standIn.StartBackendAsync(root, token, phone, arguments);
            var account = connection.Account;
            var login = await account.LoginAsync(CloudStandIn.User, CloudStandIn.Password, "RenvaTorDesktop", token);
            Assert.True(login.Success, login.ErrorMessage);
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

    public async ValueTask DisposeAsync()
    {
        await Connection.DisposeAsync();
        if (ownsStandIn) await StandIn.DisposeAsync();
        try { Directory.Delete(home, recursive: true); } catch (IOException) { }
    }
}
