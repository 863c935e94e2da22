using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>
/// The cloud stand-in (stubs/Cloud) on 127.0.0.1 over https, started from the test's output folder for one
/// account; <see cref="StartBackendAsync"/> starts a backend at it and joins it by the head's RuntimeConnection.
/// </summary>
internal sealed class CloudStandIn : IAsyncDisposable
{
    internal const string User = "operator@example.test";
    internal const string Password = "correct horse";

    private readonly Process process;

    private CloudStandIn(Process process, string origin)
    {
        this.process = process;
        Origin = origin;
    }

    /// <summary>The stand-in's origin, https://127.0.0.1:PORT/.</summary>
    internal string Origin { get; }

    /// <summary>The organization its account signs in to.</summary>
    internal Guid OrganizationId { get; private init; }

    /// <summary>The stand-in, with <paramref name="arguments"/> after its account and trust folder.</summary>
    internal static async Task<CloudStandIn> StartAsync(CancellationToken token, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "Cloud.dll"),
                "--user=" + User, "--password=" + Password, "--trust-dir=" + TestEnvironment.TrustDirectory },
            RedirectStandardOutput = true,
        };
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        Process? process = null;
        try
        {
            process = Process.Start(start)!;
            var line = await process.StandardOutput.ReadLineAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(30), token);
            Assert.StartsWith("listening https://127.0.0.1:", line);
            var account = await process.StandardOutput.ReadLineAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(30), token);
            Assert.StartsWith($"account {User} organization ", account);
            return new CloudStandIn(process, line!["listening ".Length..] + "/")
            {
                OrganizationId = Guid.Parse(account![$"account {User} organization ".Length..]),
            };
        }
        catch
        {
            process?.Kill();
            process?.Dispose();
            throw;
        }
    }

    /// <summary>The head's connection to a backend on <paramref name="root"/> (created owner-only) at this stand-in,
    /// with its phone listener where <paramref name="phone"/> says and <paramref name="arguments"/> after --runtime-host,
    /// once its account is connected to the backend and restored.</summary>
    internal async Task<RuntimeConnection> StartBackendAsync(string root, CancellationToken token, PhoneThrottleOffer? phone = null,
        params string[] arguments)
    {
        var connection = new RuntimeConnection(Launch(root, phone, arguments));
        try
        {
            await connection.StartAsync(token);
            // Connected, and settled by the head's restore of the stored sign-in (the account's first revision).
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
            while (connection.Account.Current is not { IsConnected: true, IsBusy: false, Snapshot.Revision: > 0 }
                && DateTime.UtcNow < deadline)
                await Task.Delay(50, token);
        }
        catch
        {
            await connection.DisposeAsync();
            throw;
        }
        return connection;
    }

    /// <summary>The head's launch of its backend on <paramref name="root"/> (created owner-only) at this stand-in.</summary>
    internal RuntimeProcessLaunch Launch(string root, PhoneThrottleOffer? phone = null, params string[] arguments)
    {
        RuntimeHostEntry.CreateOwnerOnlyDirectory(root);
        var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RenvaTorDesktop.exe" : "RenvaTorDesktop");
        return new RuntimeProcessLaunch(program, ["--runtime-host", .. arguments], root,
            startupTimeout: TimeSpan.FromMinutes(2), startupConfiguration: new RuntimeStartupConfiguration(Origin, phone));
    }

    /// <summary>What the stand-in holds at <paramref name="path"/>, read under a device sign-in of its account.</summary>
    internal async Task<JsonElement> ReadAsync(string path, CancellationToken token)
    {
        using var http = new HttpClient(new HttpClientHandler { ServerCertificateCustomValidationCallback = (_, _, _, _) => true })
            { BaseAddress = new Uri(Origin) };
        var login = await http.PostAsJsonAsync("api/auth/device/login", new { email = User, password = Password, deviceId = Guid.NewGuid() }, token);
        var grant = await login.EnsureSuccessStatusCode().Content.ReadFromJsonAsync<JsonElement>(token);
        http.DefaultRequestHeaders.Authorization = new("Bearer", grant.GetProperty("accessToken").GetString());
        return await http.GetFromJsonAsync<JsonElement>(path, token);
    }

    public ValueTask DisposeAsync()
    {
        process.Kill();
        process.Dispose();
        return ValueTask.CompletedTask;
    }
}
