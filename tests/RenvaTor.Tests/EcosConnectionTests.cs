/*
 * Runs the ECoS driver runtime against an in-memory Station transport, playing the command station
 * by hand. The driver is started in the background, sends its identity request through
 * Station.Send, and that text is read back from the Asked channel. The test then queues the
 * station's reply for ReceiveAsync and polls the driver's snapshot until its phase becomes
 * Connected. Finally it cancels the run and waits for the driver loop to end.
 */
using System.Text;
using System.Threading.Channels;
using NorraTia.Domain.Enums.RenvaTor;
using RenvaTor.Runtime.Core;
using Xunit;

namespace RenvaTor.Tests;

// The ECoS command station's connection as the hardware runtime runs it: it opens its sensor input and asks the
// station who it is; the station's identity answer connects it.
public sealed class EcosConnectionTests
{
    [Fact]
    public async Task AsksTheStationForItsIdentityAndConnectsOnItsAnswer()
    {
        var token = TestContext.Current.CancellationToken;
        var store = Directory.CreateTempSubdirectory("renvator-ecos");
        try
        {
            // AtomicAdmissionStore is given this path, so the directory must exist before the
            // store and session are built.
            WorkingStoreFiles.CreateDirectory(Path.Combine(store.FullName, "admission"));
            var session = new SessionAuthority(new AtomicAdmissionStore(Path.Combine(store.FullName, "admission")));
            var station = new Station();
            var driver = new EcosDriverRuntime(Guid.NewGuid(), station, new SensorFeedbackStore(),
                new HardwareOutputAuthority(Guid.NewGuid(), Guid.NewGuid(), session),
                new HardwareTransportEndpoint("ESU", "Tcp", "", 0, "127.0.0.1", 15471));
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(token);
            // Not awaited here: the driver's loop keeps running while the test answers as the
            // station, and it ends only when stop is cancelled.
            var run = driver.RunAsync(stop.Token);

            // WaitAsync caps the wait at 5 s, so a driver that never asks makes the test fail
            // instead of hanging.
            Assert.Equal("get(1, info)", await station.Asked.Reader.ReadAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(5), token));
            // The whole reply block is queued as one chunk, so a single ReceiveAsync call hands
            // all of it to the driver.
            station.Answer("<REPLY get(1, info)>\n1 ECoS2\n1 ProtocolVersion[0.5]\n1 ApplicationVersion[4.2.9]\n<END 0 (OK)>\n");
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(5);
            // The phase changes on the driver's own loop, so it is polled every 20 ms for up to 5
            // s.
            while (driver.Snapshot().Phase != LocoNetConnectionPhase.Connected && DateTime.UtcNow < deadline)
                await Task.Delay(20, token);
            Assert.Equal(LocoNetConnectionPhase.Connected, driver.Snapshot().Phase);

            stop.Cancel();
            // Waiting on the run, capped at 5 s, checks that the loop actually ends once stop is
            // cancelled.
            await run.WaitAsync(TimeSpan.FromSeconds(5), token);
        }
        finally
        {
            // Runs even when an assertion fails, so the temporary store is always removed.
            store.Delete(recursive: true);
        }
    }

    /// <summary>The station's end of the connection: what the driver sends, line by line, and what the test answers.</summary>
    private sealed class Station : IHardwareTransport
    {
        /// <summary>
        /// Unbounded, so Answer can queue a reply before the driver starts reading.
        /// </summary>
        private readonly Channel<byte[]> answers = Channel.CreateUnbounded<byte[]>();

        internal Channel<string> Asked { get; } = Channel.CreateUnbounded<string>();

        internal void Answer(string text) => answers.Writer.TryWrite(Encoding.UTF8.GetBytes(text));

        public int Send(ReadOnlySpan<byte> packet)
        {
            // One packet may hold several commands; each non-empty line is queued on its own, so
            // the test compares one command at a time.
            foreach (var line in Encoding.UTF8.GetString(packet).Split('\n', StringSplitOptions.RemoveEmptyEntries))
                Asked.Writer.TryWrite(line);
            return packet.Length;
        }

        public async ValueTask<int> ReceiveAsync(Memory<byte> buffer, CancellationToken cancellationToken)
        {
            var next = await answers.Reader.ReadAsync(cancellationToken);
            // A reply must fit the driver's buffer, because CopyTo throws when the destination is
            // shorter.
            next.CopyTo(buffer);
            return next.Length;
        }

        public void Dispose() => answers.Writer.TryComplete();
    }
}
