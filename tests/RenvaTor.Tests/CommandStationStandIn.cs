using System.Collections.Concurrent;
using System.Diagnostics;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>
/// The command-station stand-in (stubs/CommandStations), started from the test's output folder for the kinds its
/// arguments name (e.g. "--dcc-ex=0"); <see cref="Links"/> holds each kind's link as it printed it (a pseudo-terminal
/// path, or 127.0.0.1:PORT); <see cref="Kept"/> the changes it kept, as its "--log" writes them.
/// </summary>
internal sealed class CommandStationStandIn : IAsyncDisposable
{
    private readonly Process process;

    private CommandStationStandIn(Process process, IReadOnlyDictionary<string, string> links)
    {
        this.process = process;
        Links = links;
    }

    internal IReadOnlyDictionary<string, string> Links { get; }

    internal ConcurrentQueue<string> Kept { get; } = new();

    internal static async Task<CommandStationStandIn> StartAsync(CancellationToken token, params string[] arguments)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "CommandStations.dll"));
        foreach (var argument in arguments) start.ArgumentList.Add(argument);
        var process = Process.Start(start)!;
        try
        {
            var links = new Dictionary<string, string>();
            while (await process.StandardOutput.ReadLineAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(30), token) is { } line
                && line != "ready")
                links.Add(line[..line.IndexOf(' ')], line[(line.IndexOf(' ') + 1)..]);
            var standIn = new CommandStationStandIn(process, links);
            process.ErrorDataReceived += (_, line) => { if (line.Data is { } kept) standIn.Kept.Enqueue(kept); };
            process.BeginErrorReadLine();
            return standIn;
        }
        catch
        {
            process.Kill();
            process.Dispose();
            throw;
        }
    }

    /// <summary>Stops the stand-in: its links close and its pseudo-terminals go.</summary>
    internal async Task StopAsync()
    {
        if (process.HasExited) return;
        process.Kill();
        await process.WaitForExitAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        process.Dispose();
    }
}
