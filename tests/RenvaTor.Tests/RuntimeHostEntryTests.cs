using System.IO.Pipes;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>
/// Starts the backend the way the head does (--port=0 --stop-on-stdin-close) on a temporary data
/// root, reads its ready line, asks one route over HTTP, then closes its standard input.
/// </summary>
public sealed class RuntimeHostEntryTests
{
    [Fact]
    public async Task BackendAnswersWorkspaceOverLoopbackAndStopsWhenStdinCloses()
    {
        // The data root's parent must be private to this account, as the backend requires.
        var home = Path.Combine(Path.GetTempPath(), "renvator-host-" + Guid.NewGuid().ToString("N"));
        RuntimeHostEntry.CreateOwnerOnlyDirectory(home);
        var root = Path.Combine(home, "backend");
        var previousIn = Console.In;
        var previousOut = Console.Out;
        var lines = new LineWriter();
        // Standard input is a pipe the test holds open; disposing its writing end is the head
        // going away.
        var stdinWriter = new AnonymousPipeServerStream(PipeDirection.Out);
        var stdinReader = new StreamReader(new AnonymousPipeClientStream(PipeDirection.In, stdinWriter.ClientSafePipeHandle));
        Console.SetIn(stdinReader);
        Console.SetOut(lines);
        try
        {
            var run = Task.Run(() => RuntimeHostEntry.RunAsync(
                [$"--data-root={root}", "--port=0", "--stop-on-stdin-close"]));

            var ready = await lines.ReadReadyAsync(run).WaitAsync(TimeSpan.FromSeconds(60));
            using var document = JsonDocument.Parse(ready[RuntimeHostEntry.ReadyPrefix.Length..]);
            var baseAddress = new Uri(document.RootElement.GetProperty("baseAddress").GetString()!);
            Assert.Equal("127.0.0.1", baseAddress.Host);
            Assert.NotEqual(Guid.Empty, document.RootElement.GetProperty("instanceId").GetGuid());

            using var http = new HttpClient { BaseAddress = baseAddress, Timeout = TimeSpan.FromSeconds(30) };
            using var response = await http.GetAsync("api/v1/runtime/workspace");
            // Without a bearer the route refuses with 401; with one it answers the snapshot.
            Assert.True(response.StatusCode is HttpStatusCode.OK or HttpStatusCode.Unauthorized,
                $"unexpected status {(int)response.StatusCode}");
            using var body = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal(JsonValueKind.Object, body.RootElement.ValueKind);

            stdinWriter.Dispose();
            Assert.Equal(0, await run.WaitAsync(TimeSpan.FromSeconds(60)));
        }
        finally
        {
            stdinWriter.Dispose();
            Console.SetIn(previousIn);
            Console.SetOut(previousOut);
            try { Directory.Delete(home, recursive: true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }

    /// <summary>Collects what the backend writes to standard output, one line at a time.</summary>
    private sealed class LineWriter : TextWriter
    {
        private readonly Channel<string> lines = Channel.CreateUnbounded<string>();
        private readonly StringBuilder current = new();

        public override Encoding Encoding => Encoding.UTF8;

        public override void Write(char value)
        {
            lock (current)
            {
                if (value == '\n')
                {
                    lines.Writer.TryWrite(current.ToString().TrimEnd('\r'));
                    current.Clear();
                }
                else
                {
                    current.Append(value);
                }
            }
        }

        public override void Write(string? value)
        {
            foreach (var character in value ?? "") Write(character);
        }

        public override void WriteLine(string? value)
        {
            Write(value);
            Write('\n');
        }

        /// <summary>The ready line; fails when the backend ends before writing it.</summary>
        public async Task<string> ReadReadyAsync(Task<int> run)
        {
            while (true)
            {
                var next = lines.Reader.ReadAsync().AsTask();
                if (await Task.WhenAny(next, run) == run && !next.IsCompleted)
                    throw new InvalidOperationException($"the backend ended with {await run} before it was ready");
                var line = await next;
                if (line.StartsWith(RuntimeHostEntry.ReadyPrefix, StringComparison.Ordinal))
                    return line;
            }
        }
    }
}
