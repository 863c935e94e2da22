using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// The backend's start: the head launches its own executable with "--runtime-host" first and the
/// arguments RuntimeProcessLaunch builds after it. The backend opens the data root, serves the
/// /api/v1 routes on 127.0.0.1, tells the head where it listens in one line on standard output,
/// and stops when standard input closes (with --stop-on-stdin-close) or on Ctrl+C.
/// </summary>
public static class RuntimeHostEntry
{
    /// <summary>The start of the one line on standard output that the head's supervisor reads.</summary>
    public const string ReadyPrefix = "renvator-runtime-ready ";

    /// <summary>The per-user home folder's name; the backend data root lies inside it.</summary>
    internal const string HomeFolderName = "RenvaTor";

    /// <summary>The backend data root's name inside the home folder.</summary>
    internal const string BackendFolderName = "backend";

    public static Task<int> RunAsync(string[] args) => RunAsync(args, CancellationToken.None);

    /// <summary>
    /// Runs the backend until standard input closes (with --stop-on-stdin-close), Ctrl+C, the
    /// host stops itself, or <paramref name="stop"/> is cancelled. Returns the exit code.
    /// </summary>
    internal static async Task<int> RunAsync(string[] args, CancellationToken stop)
    {
        ArgumentNullException.ThrowIfNull(args);
        string? dataRoot = null, port = null, cloudOrigin = null, phoneHost = null, phonePort = null,
            meshPort = null, meshBind = null;
        var stopOnStdinClose = false;
        // Each argument is taken once; an unknown or repeated one ends the start with 1.
        foreach (var argument in args)
        {
            if (Take(argument, "--data-root=", ref dataRoot)
                || Take(argument, "--port=", ref port)
                || Take(argument, "--cloud-origin=", ref cloudOrigin)
                || Take(argument, "--phone-host=", ref phoneHost)
                || Take(argument, "--phone-port=", ref phonePort)
                || Take(argument, "--mesh-port=", ref meshPort)
                || Take(argument, "--mesh-bind=", ref meshBind))
                continue;
            if (argument == "--stop-on-stdin-close" && !stopOnStdinClose)
            {
                stopOnStdinClose = true;
                continue;
            }
            return Fail($"unknown or repeated argument '{argument}'");
        }
        if (string.IsNullOrWhiteSpace(dataRoot) || !Path.IsPathFullyQualified(dataRoot))
            return Fail("--data-root=<absolute directory> is required");
        if (!int.TryParse(port ?? "0", NumberStyles.None, CultureInfo.InvariantCulture, out var listenPort)
            || listenPort > 65535)
            return Fail("--port must be a number from 0 to 65535");
        // The phone listener needs both its host and its port.
        if ((phoneHost is null) != (phonePort is null))
            return Fail("--phone-host and --phone-port are given together");
        // The node mesh listens only where --mesh-port says (on every interface unless --mesh-bind
        // names one address); without it the mesh stays inactive.
        RuntimeMeshOptions? mesh = null;
        if (meshPort is not null || meshBind is not null)
        {
            if (!int.TryParse(meshPort, NumberStyles.None, CultureInfo.InvariantCulture, out var number) || number > 65535)
                return Fail("--mesh-port must be a number from 0 to 65535");
            System.Net.IPAddress? bind = null;
            if (meshBind is not null && !System.Net.IPAddress.TryParse(meshBind, out bind))
                return Fail("--mesh-bind must be an IP address");
            mesh = new RuntimeMeshOptions(number, bind, []);
        }
        RuntimeStartupConfiguration configuration;
        try
        {
            PhoneThrottleOffer? phone = null;
            if (phoneHost is not null)
            {
                if (!int.TryParse(phonePort, NumberStyles.None, CultureInfo.InvariantCulture, out var number))
                    return Fail("--phone-port must be a number");
                phone = new PhoneThrottleOffer(phoneHost, number);
            }
            configuration = new RuntimeStartupConfiguration(cloudOrigin, phone);
        }
        catch (ArgumentException invalid)
        {
            return Fail(invalid.Message);
        }

        using var ended = CancellationTokenSource.CreateLinkedTokenSource(stop);
        ConsoleCancelEventHandler cancelKey = (_, press) =>
        {
            // Ctrl+C stops the backend cleanly instead of killing the process.
            press.Cancel = true;
            ended.Cancel();
        };
        Console.CancelKeyPress += cancelKey;
        try
        {
            return await ServeAsync(Path.GetFullPath(dataRoot), listenPort, configuration, mesh, stopOnStdinClose, ended)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ended.IsCancellationRequested)
        {
            return 0;
        }
        catch (Exception failure)
        {
            RuntimeTrace.Write("runtime host could not run: " + RuntimeTrace.Fault(failure));
            Console.Error.WriteLine("RenvaTor backend could not start: " + failure.Message);
            return 1;
        }
        finally
        {
            Console.CancelKeyPress -= cancelKey;
        }
    }

    private static async Task<int> ServeAsync(
        string dataRoot,
        int port,
        RuntimeStartupConfiguration configuration,
        RuntimeMeshOptions? mesh,
        bool stopOnStdinClose,
        CancellationTokenSource ended)
    {
        var state = await RuntimeProcessState.OpenAsync(dataRoot, configuration, ended.Token, mesh: mesh).ConfigureAwait(false);
        var exitCode = 0;
        WebApplication? app = null;
        RuntimePhoneListener? phone = null;
        try
        {
            // Storage loss is fatal: the backend stops and ends with 1.
            void StorageFailure()
            {
                exitCode = 1;
                Console.Error.WriteLine("RenvaTor backend stopped: runtime_storage_unavailable");
                ended.Cancel();
            }
            app = RuntimeHostApplication.Create(state, port, StorageFailure);
            await app.StartAsync(ended.Token).ConfigureAwait(false);
            var address = new Uri(app.Services.GetRequiredService<IServer>().Features
                .Get<IServerAddressesFeature>()!.Addresses.Single());
            // The parts that run for the backend's whole life: the node benchmark (after its
            // settle pause), the mesh and the micro-node host, which hosts once a layout attaches.
            state.StartNodeCalibration();
            state.StartMesh();
            state.StartMicroNodes();
            if (configuration.PhoneThrottles is { } throttles)
                phone = await RuntimePhoneListener.StartAsync(state, throttles.Host, throttles.Port, StorageFailure)
                    .ConfigureAwait(false);
            var baseAddress = new UriBuilder(Uri.UriSchemeHttp, "127.0.0.1", address.Port, "/").Uri;
            WriteReady(new RuntimeReadyLine(
                state.InstanceId,
                baseAddress.AbsoluteUri,
                state.Version,
                Environment.ProcessId,
                state.NodeId == Guid.Empty ? null : state.NodeId,
                configuration.CloudOrigin?.AbsoluteUri));
            using var stopping = app.Lifetime.ApplicationStopping.Register(ended.Cancel);
            if (stopOnStdinClose)
                _ = WatchStandardInputAsync(ended);
            await Task.Delay(Timeout.Infinite, ended.Token).ContinueWith(static _ => { },
                TaskScheduler.Default).ConfigureAwait(false);
        }
        finally
        {
            // The phone listener retires its endpoint from the state, the state then refuses new
            // work, the server drains, and the state releases its stores last.
            try
            {
                if (phone is not null)
                    await phone.DisposeAsync().ConfigureAwait(false);
            }
            finally
            {
                state.Stop();
                try
                {
                    if (app is not null)
                    {
                        await app.StopAsync(CancellationToken.None).ConfigureAwait(false);
                        await app.DisposeAsync().ConfigureAwait(false);
                    }
                }
                finally
                {
                    await state.DisposeAsync().ConfigureAwait(false);
                }
            }
        }
        return exitCode;
    }

    /// <summary>The ready line's body, in camelCase JSON.</summary>
    private sealed record RuntimeReadyLine(
        Guid InstanceId,
        string BaseAddress,
        string Version,
        int ProcessId,
        Guid? NodeId,
        string? CloudOrigin);

    private static readonly JsonSerializerOptions ReadyJson = new(JsonSerializerDefaults.Web);

    private static void WriteReady(RuntimeReadyLine line)
    {
        Console.Out.WriteLine(ReadyPrefix + JsonSerializer.Serialize(line, ReadyJson));
        Console.Out.Flush();
    }

    private static async Task WatchStandardInputAsync(CancellationTokenSource ended)
    {
        // The head holds the other end of standard input; when it goes away, the reader sees the
        // end. Console.In reads synchronously, so the wait runs on a pool thread.
        var input = Console.In;
        try
        {
            await Task.Run(() =>
            {
                while (!ended.IsCancellationRequested && input.Read() >= 0)
                {
                }
            }).ConfigureAwait(false);
        }
        catch (Exception error) when (error is IOException or ObjectDisposedException)
        {
        }
        try
        {
            ended.Cancel();
        }
        catch (ObjectDisposedException)
        {
        }
    }

    private static bool Take(string argument, string prefix, ref string? value)
    {
        if (!argument.StartsWith(prefix, StringComparison.Ordinal)) return false;
        if (value is not null) return false;
        value = argument[prefix.Length..];
        return true;
    }

    private static int Fail(string message)
    {
        Console.Error.WriteLine("RenvaTor backend: " + message);
        return 1;
    }

    /// <summary>
    /// The per-user home folder of an installed start: logs, settings and the backend data root
    /// live inside it. It is not created here.
    /// </summary>
    public static string InstalledApplicationRoot()
    {
        var local = Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData,
            Environment.SpecialFolderOption.Create);
        if (!Path.IsPathFullyQualified(local))
            throw new IOException("The per-user application data folder is unavailable.");
        return Path.Combine(local, HomeFolderName);
    }

    /// <summary>
    /// Creates the home folder and the backend data root inside it, both owner-only, and returns
    /// the data root. A home that working storage refuses (another account's, a file, a previous
    /// version's) throws its refusal, which LegacyWorkingStorage classifies.
    /// </summary>
    public static string PrepareInstalledDataRoot(Action<string>? trace)
    {
        var home = InstalledApplicationRoot();
        WorkingStoreFiles.CreatePrivateApplicationRoot(home, trace);
        var root = Path.Combine(home, BackendFolderName);
        CreateOwnerOnlyDirectory(root);
        return root;
    }

    /// <summary>
    /// The installed start's configuration: the cloud origin, when the home folder names one in
    /// its cloud-origin file; the head adds the phone throttle offer itself.
    /// </summary>
    public static RuntimeStartupConfiguration ResolveInstalledStartupConfiguration(string home)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(home);
        var file = Path.Combine(home, CloudOriginFileName);
        if (!File.Exists(file))
            return RuntimeStartupConfiguration.Unconfigured;
        var origin = File.ReadAllText(file).Trim();
        return origin.Length == 0
            ? RuntimeStartupConfiguration.Unconfigured
            : new RuntimeStartupConfiguration(origin, null);
    }

    /// <summary>The file in the home folder that holds the cloud origin of an installed start.</summary>
    internal const string CloudOriginFileName = "cloud-origin.txt";

    /// <summary>Creates a directory (and its missing parents) that only this account may use.</summary>
    public static void CreateOwnerOnlyDirectory(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        var full = Path.GetFullPath(path);
        var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(full));
        if (parent is not null && !Directory.Exists(parent))
            CreateOwnerOnlyDirectory(parent);
        WorkingStoreFiles.CreatePrivateApplicationRoot(full, null);
    }
}
