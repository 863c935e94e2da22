/*
 * Runs one TCP session with a Märklin CAN command station. RunAsync opens a sensor input tenure
 * and sends a ping. A read loop then decodes frames and hands each one, by its command byte, to a
 * handler that updates sensors, turnouts, track power, locomotive state and station facts and
 * publishes them under that tenure. A 10 ms maintenance loop handles the connect timeout,
 * staleness, periodic pings and the Off frames of turnout pulses. Every write goes through fences
 * captured beforehand, is rechecked inside the authority and feedback-store brackets, and is sent
 * by Send, all under the single gate lock. Any fault or close ends in Finish, which clears state,
 * retires the tenure, cancels both loops and disposes the transport.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Core.HardwareLearn;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

// Marklin's CAN protocol over a command station's TCP endpoint, behind
// IHardwareDriverRuntime.  A turnout's position is whatever the station
// answered to the switch command; a track-side sensor's is whatever an S88
// poll or a feedback event last said.  Nothing is defaulted when nothing has
// been received.
internal sealed class MarklinDriverRuntime : IHardwareDriverRuntime
{
      /// <summary>
      /// Caps the Off frames waiting in pulses; both turnout and signal-output writes are refused
      /// with turnout_pulse_capacity once 64 are pending.
      /// </summary>
      internal const int MaximumPendingPulses = 64;
      /// <summary>
      /// The cab ring keeps at most this many locomotive observations; trimming the oldest advances
      /// firstRetainedCab, so a cursor behind it gets a history gap.
      /// </summary>
      internal const int CabHistory = 512;
      /// <summary>
      /// Number of recently sent frame signatures kept, so Collision can tell this runtime's own
      /// echo from another participant using the same hash.
      /// </summary>
      internal const int EchoHistory = 64;
      private const int ReceiveBuffer = 8 * 1024;
      /// <summary>
      /// A status data answer is abandoned once this many packets are held, so an endless stream
      /// cannot grow the dictionary without limit.
      /// </summary>
      private const int MaximumStreamPackets = 256;
      /// <summary>
      /// Answers count toward interrogateReports only while they arrive within this window after
      /// the latest Interrogate.
      /// </summary>
      internal static TimeSpan SettleWindow => LocoNetConnectionRuntime.InterrogateSettleWindow;
      /// <summary>
      /// Once connected, a ping goes out every 10 s. Thirty seconds without any frame at all faults
      /// the connection as stale. Ten seconds in Connecting without a command station's ping answer
      /// ends the handshake.
      /// </summary>
      internal static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(10);
      internal static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(30);
      internal static readonly TimeSpan ConnectTimeout = TimeSpan.FromSeconds(10);
      /// <summary>
      /// Guards every mutable field below. Each public entry point takes it, and NativeStartupGuard
      /// holds it directly.
      /// </summary>
      private readonly object gate = new();
      /// <summary>
      /// Cancelled only by Finish; this ends the pending receive in ReadLoop and the timer wait in
      /// MaintenanceLoop.
      /// </summary>
      private readonly CancellationTokenSource lifetime = new();
      /// <summary>
      /// Completed when the first command station answers the ping, or by Finish if that never
      /// happens. Asynchronous continuations keep awaiters from running inside the gate.
      /// </summary>
      private readonly TaskCompletionSource<LocoNetConnectionSnapshot> ready =
          new(TaskCreationOptions.RunContinuationsAsynchronously);
      private readonly IHardwareTransport transport;
      private readonly SensorFeedbackStore feedback;
      private readonly HardwareOutputAuthority authority;
      private readonly TimeProvider clock;
      private readonly HardwareLearnObservationRelay? learn;
      private readonly string host;
      private readonly int port;
      private readonly MarklinTrackProtocol protocol;
      private readonly int modules;
      /// <summary>
      /// Zero means no S88 device is configured; polls and events are then matched against the
      /// station or a learned device instead.
      /// </summary>
      private readonly uint configuredS88Device;
      /// <summary>
      /// Length of every turnout and signal pulse: FlushOffs sends the Off once this many
      /// milliseconds have passed since the On was written.
      /// </summary>
      private readonly int switchTimeMilliseconds;
      /// <summary>
      /// Accumulates bytes across receives, because one frame can be split over two reads; once it
      /// reports OutOfStep the connection ends.
      /// </summary>
      private readonly MarklinFrameReader reader = new();
      /// <summary>
      /// Pending Off frames in the order they were queued, each with the completion its caller
      /// awaits.
      /// </summary>
      private readonly List<LocoNetPendingPulseOff> pulses = new();
      // every participant heard, keyed by uid.
      private readonly Dictionary<uint, Participant> participants = new();
      /// <summary>
      /// Last state published per contact address; Publish uses it to skip unchanged reports.
      /// </summary>
      private readonly Dictionary<int, bool> sensors = new();
      /// <summary>
      /// Last bit pattern per S88 module number; a module not yet heard reads as -1.
      /// </summary>
      private readonly Dictionary<int, int> moduleStates = new();
      // address -> (Speed128, forward), as the station last answered or as
      // this runtime last commanded.
      private readonly Dictionary<int, (int Speed, bool Forward)> locomotives = new();
      /// <summary>
      /// Bit n holds function n's last known state for the address.
      /// </summary>
      private readonly Dictionary<int, uint> locomotiveFunctions = new();
      /// <summary>
      /// Bit n is set once function n has been heard or commanded, so a clear bit in
      /// locomotiveFunctions with no known bit means unknown rather than off.
      /// </summary>
      private readonly Dictionary<int, uint> locomotiveFunctionsKnown = new();
      /// <summary>
      /// Addresses this runtime may still owe a stop. Speeds above 1 add an address; a stop that is
      /// commanded or heard removes it.
      /// </summary>
      private readonly HashSet<int> commandedMotion = new();
      /// <summary>
      /// Per-address emergency stop counters, bumped by EmergencyStop; LocomotiveRefusal samples
      /// them at admission to refuse motion admitted before a stop.
      /// </summary>
      private readonly Dictionary<int, long> addressStopEpochs = new();
      private readonly List<LocoNetSlotObservation> cab = new();
      private readonly Queue<string> echoes = new();
      /// <summary>
      /// Status data packets keyed by their packet number; the sorted order lets FinishStream
      /// concatenate them in sequence.
      /// </summary>
      private readonly SortedDictionary<int, byte[]> stream = new();
      private readonly DriverOutputSnapshot<LocoNetConnectionSnapshot> outputSnapshot = new();
      /// <summary>
      /// The sensor input tenure opened in RunAsync; null before then, and every write and report
      /// is refused without it.
      /// </summary>
      private SensorInputTenure? input;
      private LocoNetConnectionPhase phase;
      private string? reason;
      private string? lastStationRefusal;
      private uint ourUid;
      private uint stationUid;
      /// <summary>
      /// Stays -1 until a command station answers the ping; ReadinessPending and the snapshot's
      /// device name rely on that.
      /// </summary>
      private int stationDevice = -1;
      private string stationVersion = "";
      private string stationName = "";
      private string stationArticle = "";
      /// <summary>
      /// Starts as the hash of this runtime's own UID, and Collision moves it whenever another
      /// participant is seen using it.
      /// </summary>
      private int hash;
      private int channels;
      private int lastOverloadChannel;
      private long startedAt;
      /// <summary>
      /// Last timestamp returned by Now; Now faults if the clock goes backwards, and Finish uses
      /// this value for its final flush of Offs.
      /// </summary>
      private long lastClock;
      private long pingedAt;
      private long heardAt;
      private long readSequence;
      private long written;
      private long reports;
      private long turnoutReports;
      private long failedOffs;
      private long interrogatedAt;
      private long interrogations;
      private long interrogateReports;
      private DateTimeOffset? interrogatedAtUtc;
      private DateTimeOffset? lastReportUtc;
      /// <summary>
      /// Set from the first feedback event when no S88 device is configured; -1 until then.
      /// </summary>
      private int learnedFeedbackDevice = -1;
      private long globalStopEpoch;
      private long powerSequence;
      private long stationRefusals;
      private long unanswered;
      private long overloads;
      private long hashCollisions;
      /// <summary>
      /// Starts at 1 because the first observation takes sequence 1 from ++cabSequence, so an empty
      /// cursor at 0 is never treated as a gap.
      /// </summary>
      private long firstRetainedCab = 1;
      private long cabSequence;
      /// <summary>
      /// -1 means no status data answer is expected; Interrogate sets 0, and only a stream with
      /// that index is ever read.
      /// </summary>
      private int streamIndex = -1;
      /// <summary>
      /// Packet count announced by the closing frame; -1 until that frame arrives.
      /// </summary>
      private int streamPackets = -1;
      /// <summary>
      /// Set through Interlocked.Exchange so that a second RunAsync call is rejected even from
      /// another thread.
      /// </summary>
      private int started;
      private int nativeWriteDepth;
      private bool transportReleased;
      /// <summary>
      /// Last power state traced, so a repeated power answer is not logged again.
      /// </summary>
      private bool tracedPower;
      /// <summary>
      /// Set by a halt answer and cleared by a power-on answer; shown in the station facts.
      /// </summary>
      private bool halted;
      /// <summary>
      /// Set when a ping goes out and cleared when any named participant answers; still set at the
      /// next ping means that ping went unanswered.
      /// </summary>
      private bool awaitingPing;
      /// <summary>
      /// Set by any decodable ping answer, even one from a non-station device or a null UID; it
      /// only changes the connect-timeout reason.
      /// </summary>
      private bool identified;
      /// <summary>
      /// Last track power answer heard in this session, stamped with both epochs; null until one
      /// arrives and cleared by Finish.
      /// </summary>
      private TrackPowerObservation? trackPower;
      private long framesHeard;

      /// <summary>
      /// Only validates and copies endpoint settings; the transport is first used in RunAsync. An
      /// empty connection id, a non-Tcp endpoint or a clock with a non-positive timestamp frequency
      /// is rejected.
      /// </summary>
      internal MarklinDriverRuntime(
          Guid connectionId, IHardwareTransport transport, SensorFeedbackStore feedback,
          HardwareOutputAuthority authority, HardwareTransportEndpoint endpoint,
          TimeProvider? clock = null,
          HardwareLearnObservationRelay? learn = null)
      {
          ArgumentNullException.ThrowIfNull(endpoint);
          if (connectionId == Guid.Empty)
              throw new InvalidDataException("Marklin connection identity is invalid.");
          if (endpoint.Kind != "Tcp")
              throw new InvalidDataException("hardware_transport_kind_invalid");
          ConnectionId = connectionId;
          this.transport = transport;
          this.feedback = feedback;
          this.authority = authority;
          this.learn = learn;
          host = endpoint.Host;
          port = endpoint.Port;
          protocol = endpoint.MarklinTrackProtocol;
          modules = endpoint.MarklinS88Modules;
          configuredS88Device = endpoint.MarklinS88Device;
          switchTimeMilliseconds = endpoint.MarklinSwitchTimeMilliseconds;
          this.clock = clock ?? TimeProvider.System;
          // GetElapsedTime turns timestamp differences into durations through this frequency, so a
          // non-positive frequency makes every threshold here meaningless.
          if (this.clock.TimestampFrequency <= 0)
              throw new InvalidDataException("Marklin clock is invalid.");
          // Derived from the connection id alone, so reconstructing a runtime for the same
          // connection gives the same UID and starting hash.
          ourUid = OwnUid(connectionId);
          hash = MarklinPackets.Hash(ourUid);
      }

      // the wire session's owning identity, exposed so the boundary above can
      // pair protocol facts with a persisted row without holding the transport
      // itself
      public Guid ConnectionId { get; }

      /// <summary>
      /// New for each runtime instance. Observations, fences and cursors carry it, so anything
      /// captured from an earlier instance reads as changed.
      /// </summary>
      public Guid ConnectionEpoch { get; } = Guid.NewGuid();

      public Task<LocoNetConnectionSnapshot> Ready => ready.Task;

      // a UID of its own per connection, deterministic from the connection id
      // alone, so a test observes the hash the runtime used by deriving the
      // same one.
      internal static uint OwnUid(Guid connectionId)
      {
          // Folds each of the 16 bytes with uid = uid * 31 + b, wrapping in uint arithmetic; for
          // example, leading bytes 1 then 2 give 1 * 31 + 2 = 33 before the remaining bytes.
          var bytes = connectionId.ToByteArray();
          uint uid = 0;
          foreach (var b in bytes) uid = uid * 31 + b;
          // Zero and all-ones are the values ReceivePing treats as naming nobody, so both are
          // replaced with a fixed UID.
          return uid is 0 or 0xFFFF_FFFFu ? 0x5241_494Cu : uid;
      }

      // the hash this runtime sends under: derived from its own UID, moved on
      // whenever another participant is found using it.
      internal int Hash { get { lock (gate) return hash; } }
      // true once any ping answer has been heard.
      internal bool PingAnswered { get { lock (gate) return identified; } }
      // total frames this session has actually decoded off the wire, counted
      // before any plausibility/echo filtering.
      internal long FramesHeard { get { lock (gate) return framesHeard; } }

      /// <summary>
      /// Built by SnapshotLocked through outputSnapshot, which receives the gate to build it under.
      /// </summary>
      public LocoNetConnectionSnapshot Snapshot() =>
          outputSnapshot.Read(gate, SnapshotLocked);

      /// <summary>
      /// Must run under gate. Track power and station facts appear only while Live, so a faulted or
      /// closed snapshot keeps its counters and reason but shows neither.
      /// </summary>
      private LocoNetConnectionSnapshot SnapshotLocked()
      {
          bool live = Live;
          return new(
              ConnectionId,
              ConnectionEpoch,
              phase,
              LocoNetExpandedSupport.Unknown,
              reason,
              written,
              reports,
              pulses.Count,
              failedOffs,
              transportReleased,
              turnoutReports,
              live ? trackPower : null)
          {
              InterrogatedAtUtc = interrogatedAtUtc,
              Interrogations = interrogations,
              InterrogationReports = interrogateReports,
              Marklin = live ? new MarklinStationFacts(
                  stationDevice < 0 ? "" : MarklinPackets.DeviceName(stationDevice),
                  stationVersion,
                  stationUid == 0 ? "" : "0x" + stationUid.ToString("X8"),
                  stationName,
                  stationArticle,
                  ProtocolName(protocol),
                  modules,
                  sensors.Count(entry => entry.Value),
                  locomotives.Count,
                  channels,
                  participants.Count,
                  lastReportUtc,
                  stationRefusals,
                  lastStationRefusal,
                  overloads,
                  lastOverloadChannel,
                  halted,
                  unanswered,
                  hashCollisions,
                  pulses.Count) : null
          };
      }

      /// <summary>
      /// Any value other than Motorola or Mfx is named DCC.
      /// </summary>
      internal static string ProtocolName(MarklinTrackProtocol value) => value switch
      {
          MarklinTrackProtocol.Motorola => "Motorola",
          MarklinTrackProtocol.Mfx => "mfx",
          _ => "DCC"
      };

      /// <summary>
      /// Runs the connection once: the sensor input tenure is opened, the identification ping goes
      /// out (the station's answer is the handshake, see ReceivePing), and the reader and the
      /// maintenance timer run until the connection ends.
      /// </summary>
      public async Task<LocoNetConnectionSnapshot> RunAsync(CancellationToken cancellationToken = default)
      {
          // The flag is never reset, so even a finished runtime cannot be run again.
          if (Interlocked.Exchange(ref started, 1) != 0)
              throw new InvalidOperationException("Marklin connection runtime is single-run.");
          Task reading, maintenance;
          lock (gate)
          {
              // A runtime already closed, for example by Close before RunAsync, returns its
              // snapshot without opening a tenure.
              if (Terminal) return Snapshot();
              try
              {
                  input = feedback.OpenInput(ConnectionId);
              }
              catch
              {
                  // A tenure that cannot be opened faults before anything is written to the
                  // station.
                  Fault("sensor_input_tenure_invalid");
                  return Snapshot();
              }
              if (cancellationToken.IsCancellationRequested)
              {
                  Close("connection_cancelled");
                  return Snapshot();
              }
              // All three stamps start together, so the connect timeout runs from here and neither
              // staleness nor the ping interval carries older values.
              startedAt = heardAt = pingedAt = Now();
              phase = LocoNetConnectionPhase.Connecting;
              // Maintenance sends no ping while connecting, so the first one goes out here.
              awaitingPing = true;
              // The ping is written before either loop starts; if the station never answers,
              // Maintain ends the session after ConnectTimeout.
              if (!Send(MarklinPackets.PingAll(hash)).Accepted)
              {
                  Fault("transport_write_failed");
                  return Snapshot();
              }
              Trace($"connecting to {RuntimeTrace.Bounded(host)} port {port}");
              // Both loops are started while the gate is held; their locked sections can only run
              // after RunAsync releases it.
              reading = ReadLoop();
              maintenance = MaintenanceLoop();
          }
          // Cancelling the caller's token closes the runtime, which cancels lifetime, which lets
          // both loops finish so WhenAll returns.
          using var registration = cancellationToken.Register(() => Close("connection_cancelled"), useSynchronizationContext: false);
          try
          {
              await Task.WhenAll(reading, maintenance).ConfigureAwait(false);
          }
          catch (Exception)
          {
              // Reached when MaintenanceLoop rethrows; Fault does nothing if that loop already
              // recorded its own reason.
              lock (gate) Fault("connection_runtime_failed");
          }
          return Snapshot();
      }

      // One receive at a time; every frame of one receive shares its receipt. A stream that lost
      // its framing cannot be resynchronised mid-connection, so it ends the connection.
      private async Task ReadLoop()
      {
          // Any receive size works, because the frame reader carries partial frames over to the
          // next read.
          var buffer = new byte[1300];
          while (!lifetime.IsCancellationRequested)
          {
              int count;
              try
              {
                  count = await transport.ReceiveAsync(buffer, lifetime.Token).ConfigureAwait(false);
              }
              catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
              {
                  // Cancellation through lifetime is the normal end after Finish, not a failure.
                  return;
              }
              catch (Exception)
              {
                  lock (gate) Fault("transport_read_failed");
                  return;
              }
              lock (gate)
              {
                  if (Terminal) return;
                  // A zero-byte receive means the peer closed the stream.
                  if (count == 0)
                  {
                      Fault("transport_closed");
                      return;
                  }
                  // Each receive gets its own receipt with the next read sequence; every frame
                  // decoded from this read is published under it.
                  if (input is null || feedback.CreateTransportReceipt(input, checked(++readSequence)) is not { } receipt)
                  {
                      Fault("sensor_input_tenure_lost");
                      return;
                  }
                  foreach (var frame in reader.Append(buffer.AsSpan(0, count)))
                  {
                      Receive(frame, receipt);
                      // Stops at once when a handler ends the connection, so later frames of the
                      // same read are not published under a retired tenure.
                      if (Terminal) return;
                  }
                  // Checked after the decodable frames have been handled; the stream cannot be
                  // realigned, so the connection ends.
                  if (reader.OutOfStep)
                  {
                      Fault("marklin_frame_stream_lost");
                      return;
                  }
              }
          }
      }

      // one timer for all waits, because each wakeup is one more tick of
      // timer jitter none of the thresholds budgeted for.
      private async Task MaintenanceLoop()
      {
          // Every threshold is measured from stored timestamps, so the 10 ms tick only decides how
          // late, at most, a deadline is noticed.
          using var timer = new PeriodicTimer(TimeSpan.FromMilliseconds(10));
          try
          {
              while (await timer.WaitForNextTickAsync(lifetime.Token).ConfigureAwait(false))
                  Maintain();
          }
          catch (OperationCanceledException) when (lifetime.IsCancellationRequested)
          {
          }
          catch
          {
              // Faults, then rethrows so that RunAsync's WhenAll observes the failure.
              lock (gate) Fault("maintenance_worker_failed");
              throw;
          }
      }

      /// <summary>
      /// Order matters: the tenure check first, then the connect timeout, then due Offs, then
      /// staleness, then the periodic ping.
      /// </summary>
      internal void Maintain()
      {
          lock (gate)
          {
              if (Terminal || phase == LocoNetConnectionPhase.Idle) return;
              if (input is null || !feedback.IsCurrent(input.Input, input.Epoch))
              {
                  Fault("sensor_input_tenure_lost");
                  return;
              }
              var now = Now();
              if (phase == LocoNetConnectionPhase.Connecting)
              {
                  // While connecting nothing else runs. After 10 s the reason tells apart no ping
                  // answer at all from answers that named no command station.
                  if (clock.GetElapsedTime(startedAt, now) >= ConnectTimeout)
                      Fault(identified ? "marklin_station_not_identified" : "handshake_timeout");
                  return;
              }
              // Due Offs go out before the staleness check, because a fault does not flush them
              // and they would otherwise be refused with the output still energized.
              FlushOffs(now, false);
              if (Terminal) return;
              // everything heard, of any kind, counts as life: three missed
              // pings' worth of silence is stale.
              if (clock.GetElapsedTime(heardAt, now) >= StaleAfter)
              {
                  unanswered = checked(unanswered + 1);
                  lastStationRefusal = "marklin_stale";
                  Fault("marklin_stale");
                  return;
              }
              // For example, with pingedAt at 0, a tick at 9.99 s returns here and the tick at 10
              // s sends the next ping.
              if (clock.GetElapsedTime(pingedAt, now) < PingInterval) return;
              // An unanswered ping is only counted and traced; the staleness check above decides
              // when silence ends the connection.
              if (awaitingPing)
              {
                  unanswered = checked(unanswered + 1);
                  lastStationRefusal = "marklin_stale";
                  Trace($"§6.1's ping went unanswered inside {PingInterval.TotalSeconds:0} s");
              }
              pingedAt = now;
              awaitingPing = true;
              var result = Send(MarklinPackets.PingAll(hash));
              if (!result.Accepted) Fault("transport_write_failed");
          }
      }

      /// <summary>
      /// Runs under gate from ReadLoop for every decoded frame.
      /// </summary>
      private void Receive(MarklinFrame frame, SensorTransportReceipt receipt)
      {
          var now = Now();
          framesHeard = checked(framesHeard + 1);
          // heard-anything is proof of a live link, so it refreshes the
          // freshness clock even when the specific frame turns out to be
          // refused (malformed, a collision to re-hash, or an echo).
          heardAt = now;
          // An implausible frame is counted as a refusal and reaches no handler, though it has
          // already refreshed heardAt.
          if (!MarklinPackets.IsPlausible(frame))
          {
              stationRefusals = checked(stationRefusals + 1);
              lastStationRefusal = "marklin_frame_malformed";
              Trace($"a command 0x{frame.Command:X2} frame carried DLC {frame.Length}, " +
                  "which §1.4 does not list for it");
              return;
          }
          // only one participant may hold a hash, so a request under ours is
          // either our own echo or a collision, answered with the next free
          // hash.  Status data streams carry a packet index in the hash field
          // and are never put to that test.
          if (!frame.Response && frame.Hash == hash && frame.Command != 0x1D)
              Collision(frame);
          // Commands not listed here are dropped after being counted in framesHeard.
          switch (frame.Command)
          {
                    case 0x18: ReceivePing(frame, now); break;
                    case 0x00: ReceiveSystem(frame, now); break;
                    case 0x10: ReceivePoll(frame, receipt, now); break;
                    case 0x11: ReceiveEvent(frame, receipt, now); break;
                    case 0x0B: ReceiveAccessory(frame, now); break;
                    case 0x1D: ReceiveStatusData(frame, now); break;
                    case 0x04 or 0x05 or 0x06:
                        ReceiveLocomotive(frame, now);
                        break;
          }
      }

      /// <summary>
      /// Compares the frame's signature with the last EchoHistory frames sent; only a mismatch
      /// moves this runtime to NextHash, and every later send and echo test uses the new hash.
      /// </summary>
      private void Collision(MarklinFrame frame)
      {
          var signature = Signature(frame);
          if (echoes.Contains(signature)) return; // ours, echoed
          hashCollisions = checked(hashCollisions + 1);
          lastStationRefusal = "marklin_hash_collision";
          var next = MarklinPackets.NextHash(hash);
          Trace($"another participant is using hash 0x{hash:X4}; §1.2.4 says choose " +
              $"another, taking 0x{next:X4}");
          hash = next;
      }

      /// <summary>
      /// Uppercase hex of command, length and data, so the hash and response flag are left out; a
      /// command 0x18 with length 0 and no data gives "1800".
      /// </summary>
      private static string Signature(MarklinFrame frame) =>
          frame.Command.ToString("X2") + frame.Length.ToString("X2") +
          Convert.ToHexString(frame.Data);

      /// <summary>
      /// Every named participant is recorded and clears awaitingPing, but only a command station
      /// can move the connection to Connected.
      /// </summary>
      private void ReceivePing(MarklinFrame frame, long now)
      {
          var heard = MarklinPackets.ReadPing(frame);
          if (heard is null) return;
          identified = true;
          // 0x00000000 and 0xFFFFFFFF name nobody.
          if (heard.Value.Uid is 0 or 0xFFFF_FFFFu) return;
          participants[heard.Value.Uid] = new Participant(
              heard.Value.Uid, heard.Value.Device,
              MarklinPackets.Version(heard.Value.Major, heard.Value.Minor));
          awaitingPing = false;
          if (!MarklinPackets.IsCommandStation(heard.Value.Device))
          {
              ObserveAnswer(now);
              return;
          }
          // keep the preferred station; a later one replaces it only when it
          // ranks higher.
          if (stationDevice < 0 || Preference(heard.Value.Device) > Preference(stationDevice))
          {
              stationUid = heard.Value.Uid;
              stationDevice = heard.Value.Device;
              stationVersion = MarklinPackets.Version(heard.Value.Major, heard.Value.Minor);
          }
          if (phase == LocoNetConnectionPhase.Connecting)
          {
              // Set before Interrogate, because Interrogate refuses to send unless the phase is
              // Connected.
              phase = LocoNetConnectionPhase.Connected;
              Trace($"phase Connected: {MarklinPackets.DeviceName(stationDevice)} uid " +
                  $"0x{stationUid:X8} software {stationVersion}, addressing " +
                  $"{ProtocolName(protocol)}");
              // the handshake is the ping answer and a status data
              // configuration request, which is what names the station.
              Interrogate(now, "connect");
              // Taken after Interrogate so the first snapshot shows the interrogation; if Finish
              // already completed ready, this does nothing.
              ready.TrySetResult(Snapshot());
          }
          ObserveAnswer(now);
      }

      /// <summary>
      /// Devices outside the table rank 0, but the first command station is still accepted through
      /// the stationDevice &lt; 0 check.
      /// </summary>
      private static int Preference(int device) => device switch
      {
          0x0000 => 3,
          0x0010 => 2,
          0xFFFF => 1,
          _ => 0
      };

      private void ReceiveSystem(MarklinFrame frame, long now)
      {
          switch (frame.SubCommand)
          {
                    // Subcommand 0x01 is recorded as on and 0x00 as off. Each answer gets the next
                    // power sequence, which DeviceResetPowerCurrent requires to be above zero.
                    case 0x00 or 0x01:
                      if (!frame.Response) break;
                      var on = frame.SubCommand == 0x01;
                      if (input is null)
                      {
                          Fault("sensor_input_tenure_lost");
                          break;
                      }
                      trackPower = new TrackPowerObservation(
                          ConnectionEpoch,
                          input.Epoch,
                          checked(++powerSequence),
                          on,
                          now);
                      // A power-on answer clears a halt recorded earlier.
                      if (on) halted = false;
                      if (tracedPower != on)
                      {
                          tracedPower = on;
                          Trace("track power " + (on ? "on" : "off"));
                      }
                      ObserveAnswer(now);
                      break;
                    case 0x02:
                      if (!frame.Response) break;
                      halted = true;
                      // Every remembered locomotive drops to speed 0 with its heading kept, and no
                      // stop is owed any longer.
                      foreach (var address in locomotives.Keys.ToArray())
                          locomotives[address] = (0, locomotives[address].Forward);
                      commandedMotion.Clear();
                      Trace("the bus was halted: every locomotive is stopping and " +
                          "the rails are still energized");
                      ObserveAnswer(now);
                      break;
                    case 0x03:
                      if (!frame.Response) break;
                      if (MarklinPackets.LocomotiveAddress(frame.Uid, protocol) is not int cleared) break;
                      // Also creates an entry for an address not known before, with heading false
                      // from the default.
                      locomotives[cleared] = (0, locomotives.GetValueOrDefault(cleared).Forward);
                      commandedMotion.Remove(cleared);
                      ObserveAnswer(now);
                      break;
                    case 0x0A:
                      overloads = checked(overloads + 1);
                      // The channel is byte 5 when the frame has at least 6 bytes, and 0
                      // otherwise; overloads are counted whether or not the frame is a response.
                      lastOverloadChannel = frame.Length >= 6 ? frame.At(5) : 0;
                      lastStationRefusal = "marklin_overload";
                      Trace($"§2.11 overload reported by channel {lastOverloadChannel} on " +
                          $"uid 0x{frame.Uid:X8}");
                      ObserveAnswer(now);
                      break;
          }
      }

      // an S88 poll answer: one state bit per contact of the module, each
      // published; only a module whose bits changed counts as an answer.
      private void ReceivePoll(MarklinFrame frame, SensorTransportReceipt receipt, long now)
      {
          var heard = MarklinPackets.ReadPoll(frame);
          if (heard is null) return;
          // The module must lie in 1..modules; for example, with modules = 2 an answer for module
          // 3 is ignored.
          if (!AddressesDevice(frame.Uid)) return;
          if (heard.Value.Module < 1 || heard.Value.Module > modules) return;
          // -1 for an unseen module means its first answer counts as a change even when every bit
          // is zero.
          var previous = moduleStates.GetValueOrDefault(heard.Value.Module, -1);
          moduleStates[heard.Value.Module] = heard.Value.Bits;
          var any = false;
          // Bit i-1 is contact i; for example, bits 0x0005 mark contacts 1 and 3 occupied and the
          // other 14 free.
          for (var i = 1; i <= 16; i++)
          {
                  var address = MarklinPackets.ContactAddress(heard.Value.Module, i);
                  var occupied = (heard.Value.Bits & (1 << (i - 1))) != 0;
                  // False means the tenure was lost and the connection has already faulted, so the
                  // rest of the module is skipped.
                  if (!Publish(address, occupied, receipt)) return;
                  // Set for each contact Publish accepts, unchanged ones included, so any
                  // completed poll stamps lastReportUtc.
                  any = true;
          }
          if (any) lastReportUtc = ClockNow();
          if (previous != heard.Value.Bits) ObserveAnswer(now);
      }

      // a feedback event from the layout's detector device, published under
      // its contact address.
      private void ReceiveEvent(MarklinFrame frame, SensorTransportReceipt receipt, long now)
      {
          var heard = MarklinPackets.ReadEvent(frame);
          if (heard is null) return;
          if (!AddressesFeedbackDevice(heard.Value.Device)) return;
          // Contact addresses outside 1..16384 are dropped before anything is published.
          if (heard.Value.Address is < 1 or > 16384)
              return;
          if (!Publish(heard.Value.Address, heard.Value.Occupied, receipt)) return;
          lastReportUtc = ClockNow();
          ObserveAnswer(now);
      }

      // true only while the admitted input tenure still accepts the report.
      private bool Publish(int contact, bool occupied, SensorTransportReceipt receipt)
      {
          // A repeated state returns true without reporting or learning; for example, contact 5
          // heard occupied twice reports only once.
          if (sensors.TryGetValue(contact, out var was) && was == occupied) return true;
          sensors[contact] = occupied;
          if (input is null || !feedback.Report(input, contact, occupied, receipt))
          {
              Fault("sensor_input_tenure_lost");
              return false;
          }
          // Counts only changed states published to the store.
          reports++;
          learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Sensor,
              contact.ToString(CultureInfo.InvariantCulture),
              0.75, HardwareLearnEvidence.Sensor(occupied));
          return true;
      }

      // A frame addressed to the configured S88 device, or without one to
      // the station itself (or to nobody).
      private bool AddressesDevice(uint uid) =>
          configuredS88Device == 0 ? uid == stationUid || uid == 0 : uid == configuredS88Device;

      // Without a configured device, the first feedback event's device
      // becomes the layout's detector device; events from any other device
      // are ignored afterwards.
      private bool AddressesFeedbackDevice(int device)
      {
          // A configured device is compared on its low 16 bits; for example, 0x0001_0002 matches
          // device 2.
          if (configuredS88Device != 0) return device == (int)(configuredS88Device & 0xFFFF);
          if (learnedFeedbackDevice < 0)
          {
              // Learned once and never reset, since the runtime runs only once.
              learnedFeedbackDevice = device;
              Trace(
                  $"this row's feedback contacts are device {device}'s; another device's are counted and published for nobody");
              return true;
          }
          return device == learnedFeedbackDevice;
      }

    /// <summary>
    /// Each station answer is reported, repeats included, because each is new evidence that the
    /// command was carried out.
    /// </summary>
    private void ReceiveAccessory(MarklinFrame frame, long now)
    {
          if (!frame.Response) return;
          // Answers whose UID maps to no accessory address under the configured protocol, or whose
          // position cannot be read, are ignored.
          if (MarklinPackets.AccessoryAddress(frame.Uid, protocol) is not int address) return;
          if (MarklinPackets.ReadPosition(frame) is not bool thrown) return;
          // the station's answer to the switch command is the evidence a
          // turnout has: that the station carried the command out, to this
          // address, in that position.
          if (input is null || !feedback.ReportTurnout(input,
              TurnoutFeedbackAddress.Native(ConnectionId, address),
              thrown ? TurnoutPosition.Reverse : TurnoutPosition.Closed,
              TurnoutReportKind.OutputEcho))
          {
              Fault("sensor_input_tenure_lost");
              return;
          }
          turnoutReports++;
          learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Turnout,
              address.ToString(CultureInfo.InvariantCulture),
              0.8, HardwareLearnEvidence.Turnout(thrown));
          ObserveAnswer(now);
    }

      // a status data answer arrives as numbered 8-byte packets and a closing
      // 6-byte frame, so it is reassembled here before anything is read out of it.
      private void ReceiveStatusData(MarklinFrame frame, long now)
      {
          // Only responses are read. A 6-byte closing frame carries the stream index in byte 4 and
          // the packet count in byte 5.
          if (!frame.Response) return;
          if (frame.Length == 6)
          {
              var index = frame.At(4);
              var packets = frame.At(5);
              if (index == streamIndex)
              {
                  // The stream finishes here if all packets are already in; otherwise it finishes
                  // when the last packet arrives below.
                  streamPackets = packets;
                  if (stream.Count >= packets) FinishStream(now);
              }
              return;
          }
          if (frame.Length != 8) return;
          // For example, a 257th packet finds 256 held, clears them and drops the index, so
          // FinishStream discards the rest of that answer.
          if (stream.Count >= MaximumStreamPackets)
          {
              stream.Clear();
              streamIndex = -1;
              return;
          }
          // The hash field carries the packet number, so a repeated packet overwrites rather than
          // being counted twice.
          stream[frame.Hash] = frame.Data;
          if (streamPackets > 0 && stream.Count >= streamPackets) FinishStream(now);
      }

      private void FinishStream(long now)
      {
          // Only the index-0 answer requested by Interrogate is parsed; any other stream, or an
          // empty one, is dropped and reassembly reset.
          if (streamIndex != 0 || stream.Count == 0)
          {
              stream.Clear();
              streamIndex = -1;
              streamPackets = -1;
              return;
          }
          // The sorted dictionary yields the packets in ascending packet number, so the payload is
          // in wire order.
          var payload = stream.Values.SelectMany(entry => entry).ToArray();
          stream.Clear();
          streamIndex = -1;
          streamPackets = -1;
          // the station's description: channel count first, then article
          // number and name.
          if (payload.Length < 8 + 8) return;
          channels = payload[0];
          stationArticle = Text(payload, 8, 8);
          stationName = Text(payload, 16, payload.Length - 16);
          Trace($"the station named itself '{stationName}' article {stationArticle} with " +
              $"{channels} measurement channel(s)");
          // read each channel's settings once.
          for (var channel = 1; channel <= System.Math.Min(channels, 16); channel++)
          {
              var result = Send(MarklinPackets.StatusChannel(stationUid, channel, hash));
              if (!result.Accepted) return;
          }
          ObserveAnswer(now);
      }

      // text fields end at a terminating zero if there is one, trailing
      // spaces trimmed.
      private static string Text(byte[] payload, int offset, int length)
      {
          // An offset past the end yields an empty string; for example, bytes "AB", a zero, then
          // "CD" read as "AB".
          if (offset >= payload.Length) return "";
          var span = payload.AsSpan(offset, Math.Min(length, payload.Length - offset));
          var zero = span.IndexOf((byte)0);
          if (zero >= 0) span = span[..zero];
          return Encoding.ASCII.GetString(span).Trim();
      }

      // the station reporting a locomotive's speed, direction or function.
      // A frame under this runtime's own hash is its own command coming back
      // and is ignored.
      private void ReceiveLocomotive(MarklinFrame frame, long now)
      {
          // Only responses are read, and a frame under the current hash is taken as this runtime's
          // own command coming back.
          if (!frame.Response || frame.Hash == hash) return;
          if (MarklinPackets.LocomotiveAddress(frame.Uid, protocol) is not int address) return;
          if (!LocoNetSlotReceiver.IsLocoAddress(address)) return;
          // An unknown address reads as speed 0, heading false.
          var known = locomotives.GetValueOrDefault(address);
          var functions = locomotiveFunctions.GetValueOrDefault(address);
          var knownFunctions = locomotiveFunctionsKnown.GetValueOrDefault(address);
          int? speed = null;
          bool? forward = null;
          var functionsChanged = false;
          switch (frame.Command)
          {
              case 0x04 when frame.Length >= 6:
                  // Speed is the 16-bit word at byte 4, converted by SeamSpeed.
                  speed = MarklinPackets.SeamSpeed(frame.Word(4));
                  break;
              case 0x05 when frame.Length >= 5:
                  // Byte 4 value 1 is forward and 2 is backward; any other value drops the whole
                  // frame.
                  forward = frame.At(4) switch
                  {
                      1 => true,
                      2 => false,
                      _ => null
                  };
                  if (forward is null) return;
                  break;
              case 0x06 when frame.Length >= 6:
              {
                  var function = frame.At(4);
                  // Functions above 31 have no bit in the uint masks and are dropped.
                  if (function > 31) return;
                  // A zero in byte 5 clears the function bit; any other value sets it.
                  functions = frame.At(5) == 0
                      ? functions & ~(1u << function)
                      : functions | (1u << function);
                  knownFunctions |= 1u << function;
                  functionsChanged = true;
                  break;
              }
              default:
                  return;
          }
          // a status response re-stating what is already known is not a
          // second observation of the same thing.
          if (speed is int reported && reported == known.Speed && locomotives.ContainsKey(address)) return;
          if (forward is bool reportedForward && reportedForward == known.Forward && locomotives.ContainsKey(address))
              return;
          if (functionsChanged && functions == locomotiveFunctions.GetValueOrDefault(address)
              && knownFunctions == locomotiveFunctionsKnown.GetValueOrDefault(address)) return;
          // Stored before the observation is built, so the recorded masks already include this
          // frame.
          locomotiveFunctions[address] = functions;
          locomotiveFunctionsKnown[address] = knownFunctions;
          // a direction-only answer keeps the remembered speed, a speed-only
          // answer the remembered heading.
          LocoNetMotionObservation? observation = speed is null && forward is null
              ? null
              : new(speed ?? known.Speed, forward ?? known.Forward);
          if (input is null)
          {
              Fault("sensor_input_tenure_lost");
              return;
          }
          // Slot number and the other slot fields are zero or empty here; only address, motion and
          // function masks carry data.
          var slot = new LocoNetSlotSnapshot(
              0,
              address,
              false,
              0, 0, 0, 0,
              observation,
              functions,
              knownFunctions,
              null,
              false,
              []);
          // The observation's opcode byte says which fields it carried, as the ECoS driver marks
          // them: 0xE1 functions only, 0xA1 direction only (no speed), 0xE0 speed and direction.
          var kind = observation is null
              ? (byte)0xE1
              : speed is null
                  ? (byte)0xA1
                  : (byte)0xE0;
          cab.Add(new LocoNetSlotObservation(
              slot, ConnectionEpoch, input.Epoch, checked(++cabSequence), now, kind,
              observation, functions, null, LocoNetCabAttribution.Unattributed));
          // For example, with 513 entries the oldest is removed and firstRetainedCab becomes the
          // new first entry's sequence.
          while (cab.Count > CabHistory)
          {
              cab.RemoveAt(0);
              firstRetainedCab = cab[0].Sequence;
          }
          if (observation is not null)
          {
              locomotives[address] = (observation.Speed128, observation.Forward);
              // Speeds 0 and 1 count as stopped here, the same split Command uses for stop
              // obligations.
              if (observation.Speed128 > 1)
                  commandedMotion.Add(address);
              else
                  commandedMotion.Remove(address);
              learn?.Observe(ConnectionId, HardwareLearnCandidateKind.Locomotive,
                  address.ToString(CultureInfo.InvariantCulture),
                  0.65, HardwareLearnEvidence.Throttle(
                      observation.Speed128, observation.Forward, null, ""));
          }
          else
              // a pure function report preserves the remembered speed and
              // heading for the same address.
              locomotives[address] = known;
      }

      // a status data configuration request to the station, which names it,
      // followed by an S88 poll of the configured modules.
      private HardwareWriteResult Interrogate(long now, string cause)
      {
          // Only a connected session interrogates. Reassembly restarts expecting index 0, and
          // interrogateReports is reset so ObserveAnswer counts this round alone.
          if (phase != LocoNetConnectionPhase.Connected)
              return HardwareWriteResult.Refuse("connection_not_actuating");
          stream.Clear();
          streamIndex = 0;
          streamPackets = -1;
          var result = Send(MarklinPackets.StatusConfiguration(stationUid, 0, hash));
          if (!result.Accepted)
          {
              Fault("transport_write_failed");
              return HardwareWriteResult.Refuse("connection_not_actuating");
          }
          if (modules > 0)
          {
              // Polls the configured S88 device when one is set, otherwise the station; a null
              // poll frame is skipped without failing.
              var poll = MarklinPackets.PollS88(
                  configuredS88Device != 0 ? configuredS88Device : stationUid, modules, hash);
              if (poll is not null)
              {
                  result = Send(poll);
                  if (!result.Accepted)
                  {
                      Fault("transport_write_failed");
                      return HardwareWriteResult.Refuse("connection_not_actuating");
                  }
              }
          }
          interrogatedAt = now;
          interrogatedAtUtc = ClockNow();
          interrogations = checked(interrogations + 1);
          interrogateReports = 0;
          Trace($"asked the station for its description and polled {modules} S88 module(s) cause={cause}");
          // Reports a refusal if the connection ended while the requests were being sent.
          return Terminal
              ? HardwareWriteResult.Refuse("connection_not_actuating")
              : new HardwareWriteResult(true, null, false);
      }

      /// <summary>
      /// Counts an answer only after at least one interrogation and within SettleWindow of the
      /// latest one.
      /// </summary>
      private void ObserveAnswer(long now)
      {
            if (interrogations == 0
                || clock.GetElapsedTime(interrogatedAt, now) > SettleWindow)
                  return;
            interrogateReports = checked(interrogateReports + 1);
      }

      // nativeWriteDepth lets the startup guard see that a write is in flight.
      private HardwareWriteResult Send(byte[] frame)
      {
          nativeWriteDepth++;
          try
          {
              if (transport.Send(frame) != frame.Length)
                  return new HardwareWriteResult(false, "transport_write_incomplete", true);
              // Counts only frames written in full.
              written++;
              // every frame sent comes back to this runtime's own reader as
              // well, so its signature is kept to tell the echo from a
              // collision.
              if (MarklinPackets.Read(frame) is MarklinFrame sent)
              {
                  echoes.Enqueue(Signature(sent));
                  while (echoes.Count > EchoHistory) echoes.Dequeue();
              }
              return new HardwareWriteResult(true, null, false);
          }
          catch (Exception)
          {
              return new HardwareWriteResult(false, "transport_write_failed", true);
          }
          finally { nativeWriteDepth--; }
      }

      /// <summary>
      /// With all false only Offs whose switch time has elapsed are sent; with all true every
      /// pending Off is. Each caller's completion gets its Send result.
      /// </summary>
      private void FlushOffs(long now, bool all)
      {
          var failed = false;
          for (var i = 0; i < pulses.Count; i++)
          {
              var item = pulses[i];
              // For example, with a 200 ms switch time, a tick 150 ms after the On skips the Off
              // and a tick at 210 ms sends it.
              if (!all && clock.GetElapsedTime(item.StartedAt, now) <
                  TimeSpan.FromMilliseconds(switchTimeMilliseconds)) continue;
              // Decrementing i keeps the loop on the entry that moves into this index.
              pulses.RemoveAt(i--);
              var result = Send(item.Packet);
              item.Completion.TrySetResult(result);
              // a failed Off leaves an output energized at its last position.
              if (!result.Accepted)
              {
                  failedOffs++;
                  failed = true;
              }
          }
          // Only the timed flush faults; the close path writes what it can and ends anyway.
          if (failed && !all) Fault("turnout_pulse_off_failed");
      }

    private long Now()
    {
          try
          {
              var value = clock.GetTimestamp();
              // A timestamp earlier than the last one faults the connection and rethrows, so the
              // caller stops mid-step.
              if (value < lastClock) throw new InvalidOperationException("Marklin clock regressed.");
              lastClock = value;
              return value;
          }
          catch
          {
              Fault("marklin_clock_failed");
              throw;
          }
    }

    private DateTimeOffset? ClockNow()
    {
          // A failing wall clock gives a null time rather than a fault.
          try { return clock.GetUtcNow(); }
          catch (Exception) { return null; }
    }

    private bool Terminal => phase is LocoNetConnectionPhase.Faulted or LocoNetConnectionPhase.Closed;
    /// <summary>
    /// Connected alone is not enough: the feedback store must still treat this tenure's epoch as
    /// current.
    /// </summary>
    private bool Live => phase == LocoNetConnectionPhase.Connected &&
        input is not null && feedback.IsCurrent(input.Input, input.Epoch);

    private void Fault(string failure) => Finish(LocoNetConnectionPhase.Faulted, failure);

    /// <summary>
    /// Safe to call repeatedly: Finish ignores every call after the first terminal transition.
    /// </summary>
    public void Close(string closedReason = "connection_closed")
    {
        lock (gate)
        {
            Finish(LocoNetConnectionPhase.Closed, closedReason);
        }
    }

    // lets whoever closes this runtime retry a transport release that failed
    // at the terminal transition.
    public bool RetryTerminalTransportRelease()
    {
        lock (gate)
        {
            if (!Terminal) return false;
            // A transport already released reports success without being disposed again.
            if (transportReleased) return true;
            try
            {
                transport.Dispose();
                transportReleased = true;
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    private void Trace(string message) =>
        RuntimeTrace.Write($"marklin {ConnectionId:D} {message}");

    /// <summary>
    /// The first Fault or Close wins and fixes the reason. State is cleared, pending callers are
    /// completed, loops are cancelled, and the transport is disposed.
    /// </summary>
    private void Finish(LocoNetConnectionPhase terminal, string terminalReason)
    {
        if (Terminal) return;
          var terminalLive = Live;
          Trace($"phase {terminal} reason={terminalReason} written={written} sensor reports={reports} " +
              $"turnout reports={turnoutReports}");
          // Only an orderly close of a live session writes the pending Offs; a fault completes
          // them as refused instead.
          if (terminalLive && terminal == LocoNetConnectionPhase.Closed)
          {
              // an orderly close writes every pending Off at once. Best effort
              // -- a failure cannot stop the rest of the close.
              try { FlushOffs(lastClock, true); }
              catch (Exception) { }
          }
        phase = terminal;
        reason = terminalReason;
        // The proof is retired before the tenure is closed, so nothing can still be reported
        // through it.
        input?.Proof.Retire();
        // Every caller still waiting on an Off is released with a refusal.
        foreach (var pending in pulses)
            pending.Completion.TrySetResult(HardwareWriteResult.Refuse("connection_not_actuating"));
        pulses.Clear();
        participants.Clear();
        stream.Clear();
        echoes.Clear();
        locomotives.Clear();
        locomotiveFunctions.Clear();
        locomotiveFunctionsKnown.Clear();
        commandedMotion.Clear();
        cab.Clear();
        moduleStates.Clear();
        reader.Reset();
        sensors.Clear();
        trackPower = null;
          halted = false;
          if (input is not null) feedback.CloseInput(input);
        // Signalled before the transport is disposed, and not joined here:
        // this may itself be running on the read loop.
        lifetime.Cancel();
        try
        {
            transport.Dispose();
              transportReleased = true;
        }
        catch (Exception)
        {
              // A failed dispose turns even an orderly close into a fault and leaves
              // transportReleased false for RetryTerminalTransportRelease.
              phase = LocoNetConnectionPhase.Faulted;
              reason = "transport_dispose_failed";
        }
        // Completes ready for callers whose handshake never finished; after a completed handshake
        // this does nothing.
        ready.TrySetResult(Snapshot());
        learn?.ConnectionEnded(ConnectionId,
                terminalReason);
    }

    // every operation but the empty one is supported.
    public bool Supports(HardwareDriverOperation operation) => operation != default;

    // true while the connection is up but no command station has named
    // itself yet.
    public bool ReadinessPending(LocoNetConnectionSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        lock (gate) return snapshot.Phase == LocoNetConnectionPhase.Connected && stationDevice < 0;
    }

    // Startup supplements do not have an App-domain lease object.  A single
    // connection lock still makes its supplement-versus-write decision atomic:
    // polling cannot enter while this guard is held, and a write already inside
    // the runtime is refused before the supplement reads.
    private sealed class NativeStartupGuard : IDisposable
    {
        private readonly object gate;
        private bool disposed;

        internal NativeStartupGuard(object gate)
        {
            this.gate = gate;
            Monitor.Enter(gate);
        }

        public void Dispose()
        {
            if (disposed) return;
            Monitor.Exit(gate);
            disposed = true;
        }
    }

    /// <summary>
    /// Monitor is reentrant, so a caller already inside a write callback on this thread could
    /// enter; a nonzero write depth catches that, and the guard is released before throwing.
    /// </summary>
    public IDisposable EnterNativeStartupGuard()
    {
        var guard = new NativeStartupGuard(gate);
        if (nativeWriteDepth == 0) return guard;
        guard.Dispose();
        throw new InvalidOperationException("native_hardware_write_in_progress");
    }

    /// <summary>
    /// Bound to this runtime and the current input epoch, and only for an operator who is present.
    /// </summary>
    public LocoNetTrackPowerFence? CaptureTrackPowerTenure(HardwareOperatorIdentity operatorIdentity)
    {
        lock (gate)
        {
            return Live && operatorIdentity.IsPresent
                ? new LocoNetTrackPowerFence(this, input!.Epoch, operatorIdentity)
                : null;
        }
    }

    /// <summary>
    /// Checks are made before entering the tenure and again inside it. If the fence stopped being
    /// current after the frame was sent, the write turns uncertain and faults. A successful
    /// power-on triggers a fresh interrogation.
    /// </summary>
    public HardwareWriteResult TrackPowerOn(
        LocoNetTrackPowerFence fence,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            var refusal = TrackPowerRefusal();
            if (refusal != null) return HardwareWriteResult.Refuse(refusal);
            // Stays this refusal if the feedback store never runs the callback.
            var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input == null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                refusal = TrackPowerRefusal();
                if (refusal != null)
                {
                    result = HardwareWriteResult.Refuse(refusal);
                    return;
                }
                result = Send(MarklinPackets.Power(true, hash));
                if (result.Accepted)
                {
                    var current = Live && ReferenceEquals(fence.Source, this)
                        && fence.InputEpoch == input?.Epoch;
                    if (!current)
                        result = new HardwareWriteResult(
                            false, "connection_tenure_lost_after_write", true);
                }
                if (!result.Accepted)
                {
                    if (result.EffectUncertain) Fault("transport_write_failed");
                    return;
                }
                Interrogate(Now(), "track_power_on");
            });
            return result;
        }

        // Shared by both checks, so the second one sees the state after the tenure was entered.
        string? TrackPowerRefusal()
        {
            if (!Live) return "connection_not_actuating";
            if (fence is null || !ReferenceEquals(fence.Source, this) || fence.InputEpoch != input?.Epoch)
                return "connection_tenure_mismatch";
            if (!fence.Operator.IsPresent) return "connection_tenure_mismatch";
            if (cancellation.IsCancellationRequested) return "hardware_command_cancelled";
            return null;
        }
    }

    /// <summary>
    /// The global stop epoch is bumped before the write, so any motion command admitted earlier is
    /// refused at write time whether or not this frame goes out.
    /// </summary>
    public HardwareWriteResult TrackPowerOff(
        LocoNetLocomotiveSafetyFence fence,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence))
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (cancellation.IsCancellationRequested)
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            globalStopEpoch = checked(globalStopEpoch + 1);
            // No state changes on acceptance; track power is updated only when the station
            // answers.
            return WriteSafety(fence, null, MarklinPackets.Power(false, hash), static () => { });
        }
    }

    public LocoNetLocomotiveFence? CaptureLocomotiveFence(
        HardwareCommandFence? admitted = null)
    {
        lock (gate)
        {
            if (!Live) return null;
            // An authority fence passed in is used instead of a fresh capture, but either must
            // still be current.
            var authority = admitted ?? this.authority.Capture();
            return authority is not null && this.authority.IsCurrent(authority)
                ? new LocoNetLocomotiveFence(
                    this,
                    authority,
                    input!.Epoch,
                    address => this.authority.ContendedAddress(ConnectionId, address))
                : null;
        }
    }

    public LocoNetLocomotiveSafetyFence? CaptureLocomotiveSafetyFence(
        bool explicitHumanStop = false)
    {
        lock (gate)
        {
            return Live
                ? new LocoNetLocomotiveSafetyFence(
                    this,
                    input!.Epoch,
                    address => address is { } locomotive
                        ? authority.ContendedAddress(ConnectionId, locomotive)
                        : authority.ContendedConnection(ConnectionId),
                    explicitHumanStop)
                : null;
        }
    }

    public Task<LocoNetLocomotiveDispatch> SetSpeedAsync(
        int address,
        int speed,
        bool forward,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
    {
        // Runs synchronously under the gate; the task is always already complete.
        return Task.FromResult(Command(
            address, speed, forward, false, fence, cancellation));
    }

    public Task<LocoNetLocomotiveDispatch> SetFunctionAsync(
        int address,
        int function,
        bool on,
        LocoNetLocomotiveFence fence,
        CancellationToken cancellation = default)
    {
        return Task.FromResult(Command(
            address, function, on, true, fence, cancellation));
    }

    /// <summary>
    /// Value is the speed or function number; flag is the heading or the on state. Checks run both
    /// here and inside the write.
    /// </summary>
    private LocoNetLocomotiveDispatch Command(
        int address,
        int value,
        bool flag,
        bool function,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation)
    {
        lock (gate)
        {
            var refusal = LocomotiveRefusal(address, value, function, fence, cancellation);
            if (refusal() is string failure)
                return LocoNetLocomotiveDispatch.Refuse(failure, false);
            if (MarklinPackets.LocomotiveUid(address, protocol) is not uint locomotive)
                return LocoNetLocomotiveDispatch.Refuse("marklin_loco_unknown", false);
            var known = locomotives.GetValueOrDefault(address);
            var knowsHeading = locomotives.ContainsKey(address);
            // The stop obligation is recorded before the write and withdrawn below only when the
            // write is refused for an address with no remembered state.
            if (!function && value > 1)
                commandedMotion.Add(address);
            var result = WriteFenced(fence!, address, refusal, () =>
            {
                if (function)
                {
                    // A null frame means the function number could not be encoded.
                    var frame = MarklinPackets.Function(locomotive, value, flag, hash);
                    return frame is null
                        ? HardwareWriteResult.Refuse("invalid_locomotive_value")
                        : Send(frame);
                }
                // the heading rides its own command, skipped while the
                // remembered state already says this is the current one.
                if (!knowsHeading || known.Forward != flag)
                {
                    var direction = Send(MarklinPackets.Direction(locomotive, flag, hash));
                    if (!direction.Accepted) return direction;
                }
                // SystemSpeed converts the requested speed into the station's scale; a null frame
                // is refused as an invalid value.
                var payload = MarklinPackets.Drive(
                    locomotive, MarklinPackets.SystemSpeed(value), hash);
                return payload is null
                    ? HardwareWriteResult.Refuse("invalid_locomotive_value")
                    : Send(payload);
            }, () =>
            {
                if (function)
                {
                    // Records the address with its current or default motion, so HasAcquiredMotion
                    // turns true after a function command as well.
                    locomotives[address] = locomotives.GetValueOrDefault(address);
                    if (value <= 31)
                    {
                        var functions = locomotiveFunctions.GetValueOrDefault(address);
                        locomotiveFunctions[address] = flag
                            ? functions | (1u << value)
                            : functions & ~(1u << value);
                        locomotiveFunctionsKnown[address] =
                            locomotiveFunctionsKnown.GetValueOrDefault(address) | (1u << value);
                    }
                }
                else
                {
                    // The commanded speed and heading become the remembered state; a speed of 0 or
                    // 1 also clears the owed stop.
                    locomotives[address] = (value, flag);
                    if (value <= 1) commandedMotion.Remove(address);
                }
            });
            // A refused write must not leave a stop obligation behind for an
            // address this runtime never held a state for.
            if (!result.Accepted && !function && value > 1
                && !locomotives.ContainsKey(address))
                commandedMotion.Remove(address);
            return new LocoNetLocomotiveDispatch(result, false, false);
        }
    }

    // Returned as a delegate so the same checks run again at write time,
    // against the stop epochs sampled when the command was admitted.
    private Func<string?> LocomotiveRefusal(
        int address,
        int value,
        bool function,
        LocoNetLocomotiveFence? fence,
        CancellationToken cancellation)
    {
        // Sampled at admission; for example, speed 50 admitted at global epoch 3 is refused as
        // emergency_stop_superseded if EmergencyStopAll has since moved it to 4. Stops and
        // functions are exempt.
        var stopEpoch = addressStopEpochs.GetValueOrDefault(address);
        var global = globalStopEpoch;
        // Functions go up to 31, speeds up to 128.
        var maximum = function ? 31 : 128;
        return () =>
        {
            if (!LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999)
                return "invalid_locomotive_address";
            if (value is < 0 || value > maximum)
                return "invalid_locomotive_value";
            if (!Live) return "connection_not_actuating";
            if (fence is null || !ReferenceEquals(fence.Source, this) ||
                fence.InputEpoch != input!.Epoch) return "connection_tenure_mismatch";
            if (cancellation.IsCancellationRequested) return "hardware_command_cancelled";
            if (fence.Contended(address) is string contended) return contended;
            // Stops skip the track-power requirement of a manual lease.
            if (NativeManualRefusal(fence.Authority, !function && value <= 1) is string nativeRefusal)
                return nativeRefusal;
            if (!authority.IsCurrent(fence.Authority)) return "hardware_authority_stale";
            return function || value <= 1 ||
                (global == globalStopEpoch &&
                 stopEpoch == addressStopEpochs.GetValueOrDefault(address))
                ? null
                : "emergency_stop_superseded";
        };
    }

    /// <summary>
    /// The layers nest: authority write, then the current tenure, then the refusal check again, the
    /// write itself, and the currency check. The accepted action runs only at the end, and an
    /// uncertain failure faults the connection.
    /// </summary>
    private HardwareWriteResult WriteFenced(
        LocoNetLocomotiveFence fence,
        int address,
        Func<string?> refusal,
        Func<HardwareWriteResult> write,
        Action accepted)
    {
        return authority.Write(fence.Authority, () =>
        {
            // Stays this refusal if either bracket declines to run its callback.
            var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
            if (input == null) return result;
            feedback.TryUseCurrentInput(input, () =>
            {
                if (refusal() is string failure)
                {
                    result = HardwareWriteResult.Refuse(failure);
                    return;
                }
                result = write();
                if (result.Accepted)
                {
                    var current = Live && ReferenceEquals(fence.Source, this) &&
                        fence.InputEpoch == input?.Epoch &&
                        authority.IsCurrent(fence.Authority) &&
                        fence.Contended(address) == null;
                    // A frame already sent under a fence that lost currency is reported as not
                    // accepted but possibly applied, and that faults the connection.
                    if (!current)
                        result = new HardwareWriteResult(
                            false,
                            fence.Contended(address) ??
                            "connection_tenure_lost_after_write",
                            true);
                }
                if (result.Accepted) accepted();
                else if (result.EffectUncertain) Fault("transport_write_failed");
            });
            return result;
        });
    }

    // whether this tenure holds a remembered state for the address.
    public bool HasAcquiredMotion(int address)
    {
        lock (gate) return Live && locomotives.ContainsKey(address);
    }

    // whether this runtime may still owe the address a stop: it commanded
    // motion and has not since seen or commanded a stop.
    public bool MayHoldCommandedMotion(int address)
    {
        lock (gate) return LocoNetSlotReceiver.IsLocoAddress(address) && commandedMotion.Contains(address);
    }

    /// <summary>
    /// The address epoch is bumped before the write, so earlier motion commands for this address
    /// are refused even if the stop frame fails.
    /// </summary>
    public HardwareWriteResult EmergencyStop(
        int address,
        LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            if (!LocoNetSlotReceiver.IsLocoAddress(address) || address > 9999)
                return HardwareWriteResult.Refuse("invalid_locomotive_address");
            if (!SafetyCurrent(fence))
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(address) is string refusal)
                return HardwareWriteResult.Refuse(refusal);
            if (MarklinPackets.LocomotiveUid(address, protocol) is not uint locomotive)
                return HardwareWriteResult.Refuse("marklin_loco_unknown");
            addressStopEpochs[address] = checked(
                addressStopEpochs.GetValueOrDefault(address) + 1);
            return WriteSafety(
                fence,
                address,
                MarklinPackets.EmergencyStop(locomotive, hash),
                () =>
                {
                    locomotives[address] = (0, locomotives.GetValueOrDefault(address).Forward);
                    commandedMotion.Remove(address);
                });
        }
    }

    /// <summary>
    /// Sends the same power-off frame as TrackPowerOff, and on acceptance also zeroes every
    /// remembered speed and clears all owed stops.
    /// </summary>
    public HardwareWriteResult EmergencyStopAll(
        LocoNetLocomotiveSafetyFence fence)
    {
        lock (gate)
        {
            if (!SafetyCurrent(fence))
                return HardwareWriteResult.Refuse("connection_tenure_mismatch");
            if (fence.Contended(null) is string refusal)
                return HardwareWriteResult.Refuse(refusal);
            globalStopEpoch = checked(globalStopEpoch + 1);
            return WriteSafety(
                fence,
                null,
                MarklinPackets.Power(false, hash),
                () =>
                {
                    foreach (var address in locomotives.Keys.ToArray())
                        locomotives[address] = (0, locomotives[address].Forward);
                    commandedMotion.Clear();
                });
        }
    }

    /// <summary>
    /// Requires a live session and a fence issued by this runtime for the current input epoch.
    /// </summary>
    private bool SafetyCurrent(LocoNetLocomotiveSafetyFence? fence) =>
        fence is not null && Live && ReferenceEquals(fence.Source, this) &&
        fence.InputEpoch == input!.Epoch;

    /// <summary>
    /// Sends one stop frame inside the current tenure. A fence that is no longer current inside the
    /// bracket leaves the default refusal, and an uncertain send faults with
    /// locomotive_stop_write_failed.
    /// </summary>
    private HardwareWriteResult WriteSafety(
        LocoNetLocomotiveSafetyFence fence,
        int? address,
        byte[] frame,
        Action accepted)
    {
        var result = HardwareWriteResult.Refuse("sensor_input_tenure_lost");
        if (input == null) return result;
        feedback.TryUseCurrentInput(input, () =>
        {
            if (!SafetyCurrent(fence)) return;
            if (fence.Contended(address) is string refusal)
            {
                result = HardwareWriteResult.Refuse(refusal);
                return;
            }
            result = Send(frame);
            if (result.Accepted && SafetyCurrent(fence) &&
                fence.Contended(address) == null)
            {
                accepted();
            }
            else if (result.Accepted)
            {
                result = new HardwareWriteResult(
                    false,
                    fence.Contended(address) ?? "connection_tenure_lost_after_write",
                    true);
            }
            if (!result.Accepted && result.EffectUncertain)
                Fault("locomotive_stop_write_failed");
        });
        return result;
    }

    public LocoNetTurnoutFence? CaptureTurnoutFence(
        HardwareCommandFence? admitted = null,
        int? address = null)
    {
        lock (gate)
        {
            // When an address is given, it must map to an accessory under the configured protocol,
            // or no fence is issued.
            if (!Live || (address != null &&
                    MarklinPackets.AccessoryUid(address.Value, protocol) is null))
                return null;
            var authority = admitted ?? this.authority.Capture();
            return authority != null && this.authority.IsCurrent(authority)
                ? new LocoNetTurnoutFence(this, authority, input!.Epoch)
                : null;
        }
    }

    public Task<LocoNetPulseDispatch> SetTurnoutAsync(
        int address,
        TurnoutPosition position,
        LocoNetTurnoutFence fence,
        CancellationToken cancellationToken = default,
        PoweredTurnoutCommand? device = null,
        TurnoutOutputSettings? settings = null)
    {
        // `settings` is not consulted: the pulse lasts the endpoint's switch
        // time, from the On frame to its Off in `FlushOffs`.
        if (position is not (TurnoutPosition.Closed or TurnoutPosition.Reverse))
            return Task.FromResult(
                LocoNetPulseDispatch.Refuse("invalid_turnout_target"));
        lock (gate)
        {
            // The dispatch runs inside a snapshot scope opened from the current locked snapshot.
            using var snapshot = outputSnapshot.Begin(SnapshotLocked());
            return Task.FromResult(device is { Direct: not null }
                ? device.Source.DispatchWhileCurrent(
                    device, ConnectionId, address, position, DispatchTurnout)
                : DispatchTurnout());
        }

        // Layers run outward to inward: WriteTurnout, then WriteRouted, WriteAdmitted,
        // WriteFeedback and WritePolicy, and finally WritePulse. The Off is queued only in
        // WritePulse, and a refusal at any outer layer leaves nothing pending.
        LocoNetPulseDispatch DispatchTurnout()
        {
            var reverse = position == TurnoutPosition.Reverse;
            if (MarklinPackets.AccessoryUid(address, protocol) is not uint accessory)
                return LocoNetPulseDispatch.Refuse("invalid_turnout_target");
            var frame = MarklinPackets.Switch(accessory, reverse, switchTimeMilliseconds, hash);
            if (frame is null) return LocoNetPulseDispatch.Refuse("invalid_turnout_target");
            // Off is the same address and output with the data bits zeroed.
            var release = MarklinPackets.SwitchOff(accessory, reverse, hash);
            // The null-conditional check also refuses a null fence, which later lines then rely
            // on.
            if (!ReferenceEquals(fence?.Source, this))
                return LocoNetPulseDispatch.Refuse("connection_tenure_mismatch");
            if (!Live || fence.InputEpoch != input!.Epoch)
                return LocoNetPulseDispatch.Refuse("connection_not_actuating");
            if (cancellationToken.IsCancellationRequested)
                return LocoNetPulseDispatch.Refuse("hardware_command_cancelled");
            if (pulses.Count >= MaximumPendingPulses)
                return LocoNetPulseDispatch.Refuse("turnout_pulse_capacity");
            LocoNetPendingPulseOff? off = null;
            // The Off is first stamped with this time, then moved to the post-write time below.
            var now = Now();
            var result = authority.WriteTurnout(
                fence.Authority, ConnectionId, input.Epoch, address, position, WriteRouted);
            // the Off's switch time runs from the moment the write completed.
            if (result.Accepted && off is not null)
            {
                // For example, if the write path took 30 ms, the Off now waits the full switch
                // time from its end rather than 30 ms less.
                var sent = Now();
                var index = pulses.IndexOf(off);
                if (index >= 0)
                {
                    off = off with { StartedAt = sent };
                    pulses[index] = off;
                }
            }
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            // The completion is null when no Off was queued, so there is nothing to await.
            return new LocoNetPulseDispatch(result, off?.Completion.Task);

            HardwareWriteResult WriteRouted()
            {
                var route = device?.Route;
                return route is null
                    ? WriteAdmitted()
                    : route.Source.WriteWhileRouteClear(route, input, WriteAdmitted);
            }

            HardwareWriteResult WriteAdmitted()
            {
                if (cancellationToken.IsCancellationRequested)
                    return HardwareWriteResult.Refuse("hardware_command_cancelled");
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                if (NativeManualRefusal(fence.Authority) is string nativeRefusal)
                    return HardwareWriteResult.Refuse(nativeRefusal);
                // A device-reset fence also needs track power observed on in this tenure.
                if (fence.Authority.DeviceResetTurnout != null && !DeviceResetPowerCurrent)
                    return HardwareWriteResult.Refuse("device_reset_track_power_not_on");
                var direct = device?.Direct;
                return direct is null
                    ? WriteFeedback()
                    : direct.WriteWhileCurrent(WriteFeedback, () => off?.Completion.Task);
            }

            HardwareWriteResult WriteFeedback() =>
                feedback.WriteTurnoutWhileCurrent(
                    input,
                    TurnoutFeedbackAddress.Native(ConnectionId, address),
                    position,
                    TurnoutWriteAcceptance.StationAnswers,
                    WritePolicy);

            HardwareWriteResult WritePolicy()
            {
                if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
                var direct = device?.Direct;
                return direct is null
                    ? WritePulse()
                    : direct.WriteWhilePolicyCurrent(WritePulse);
            }

            HardwareWriteResult WritePulse()
            {
                // Queued before the On is sent, so even a failed send leaves its Off for FlushOffs
                // to write later.
                off = new LocoNetPendingPulseOff(
                    release,
                    now,
                    new TaskCompletionSource<HardwareWriteResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously),
                    null,
                    true,
                    default);
                pulses.Add(off);
                var written = Send(frame);
                // A fence whose source changed after the send makes the write uncertain, which
                // faults the connection.
                if (written.Accepted && !ReferenceEquals(fence.Source, this))
                    return new HardwareWriteResult(false, "connection_tenure_lost_after_write", true);
                return written;
            }
        }
    }

    // a turnout fence for a device reset, admitted only while track power
    // is observed on in this tenure.
    public LocoNetTurnoutFence? CaptureDeviceResetTurnoutFence(
        NativeHardwareOperatingLease lease, int address, TurnoutPosition position)
    {
        lock (gate)
        {
            if (!DeviceResetPowerCurrent ||
                MarklinPackets.AccessoryUid(address, protocol) is null) return null;
            return authority.CaptureDeviceResetTurnout(
                lease, ConnectionId, input!.Epoch, address, position) is { } admitted
                ? new LocoNetTurnoutFence(this, admitted, input.Epoch)
                : null;
        }
    }

    /// <summary>
    /// Needs an on observation taken in this runtime and the current input epoch. Finish nulls it,
    /// and a later off answer replaces it.
    /// </summary>
    private bool DeviceResetPowerCurrent => Live &&
        trackPower is { IsOn: true, Sequence: > 0 } observation &&
        observation.ConnectionEpoch == ConnectionEpoch &&
        observation.InputEpoch == input!.Epoch;

    // the current input epoch while the connection is live, otherwise null.
    public Guid? CurrentSignalOutputEpoch()
    {
        lock (gate) return Live ? input!.Epoch : (Guid?)null;
    }

    // A steady-danger command is admitted by its own danger grant; any other
    // command needs a current positive fence under the same manual lease.
    public LocoNetSignalOutputFence? CaptureSignalOutputFence(
        NativeHardwareOperatingLease lease,
        NativeSignalOutputCommand command,
        HardwareCommandFence? positive)
    {
        lock (gate)
        {
            if (!Live || command.ConnectionId != ConnectionId ||
                MarklinPackets.AccessoryUid(command.Address, protocol) is null) return null;
            if (command.IsSteadyDanger)
            {
                var danger = authority.CaptureSignalDanger(lease, input!.Epoch, command);
                return danger == null ? null : new LocoNetSignalOutputFence(
                    this, input.Epoch, command, null, danger);
            }
            // A positive fence must belong to the same lease, pass the manual authorization and
            // still be current.
            return positive != null &&
                ReferenceEquals(positive.NativeManualLease, lease) &&
                NativeManualRefusal(positive) == null &&
                authority.IsCurrent(positive)
                ? new LocoNetSignalOutputFence(
                    this, input!.Epoch, command, positive, null)
                : null;
        }
    }

    // `writeWhileCurrent` is the caller-supplied outer bracket around the
    // feedback store's write.  The Off of the pulse is queued only inside the
    // write itself, so a refused write leaves nothing pending.
    public Task<HardwareWriteResult> SetSignalOutputAsync(
        NativeSignalOutputCommand command,
        LocoNetSignalOutputFence fence,
        Func<Func<HardwareWriteResult>, HardwareWriteResult> writeWhileCurrent,
        CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // The fence must match this command, and exactly one of the positive fence and the
            // danger grant is set, the danger grant only for a steady-danger command.
            if (!ReferenceEquals(fence.Source, this) || fence.Command != command ||
                command.ConnectionId != ConnectionId ||
                command.IsSteadyDanger != (fence.Danger != null) ||
                (fence.Positive == null) == (fence.Danger == null))
                return Task.FromResult(HardwareWriteResult.Refuse(
                    "signal_output_fence_invalid"));
            if (!Live || fence.InputEpoch != input!.Epoch)
                return Task.FromResult(HardwareWriteResult.Refuse(
                    "connection_not_actuating"));
            if (MarklinPackets.AccessoryUid(command.Address, protocol) is not uint uid ||
                MarklinPackets.Switch(
                    uid, command.Thrown, switchTimeMilliseconds, hash) is not byte[] frame)
                return Task.FromResult(HardwareWriteResult.Refuse(
                    "signal_output_fence_invalid"));
            var release = MarklinPackets.SwitchOff(uid, command.Thrown, hash);
            // WritePulse runs at most once; brackets that report success without calling it become
            // signal_output_not_written.
            var entered = false;
            var result = fence.Danger is { } danger
                ? authority.WriteSignalDanger(danger, input.Epoch, command, Write)
                : authority.Write(fence.Positive!, Write);
            if (result.Accepted && !entered)
                return Task.FromResult(HardwareWriteResult.Refuse(
                    "signal_output_not_written"));
            if (result.EffectUncertain) Fault("transport_write_failed");
            else if (result.Reason == "sensor_input_tenure_lost") Fault(result.Reason);
            return Task.FromResult(result);

            HardwareWriteResult Write() =>
                writeWhileCurrent(() => feedback.WriteWhileCurrent(input!, WritePulse));

            HardwareWriteResult WritePulse()
            {
                if (entered)
                    return HardwareWriteResult.Refuse(
                        "signal_output_already_written");
                if (cancellation.IsCancellationRequested)
                    return HardwareWriteResult.Refuse(
                        "hardware_command_cancelled");
                if (!Live)
                    return HardwareWriteResult.Refuse(
                        "connection_not_actuating");
                if (fence.Positive is { } positive &&
                    NativeManualRefusal(positive) is string nativeRefusal)
                    return HardwareWriteResult.Refuse(nativeRefusal);
                if (pulses.Count >= MaximumPendingPulses)
                    return HardwareWriteResult.Refuse(
                        "turnout_pulse_capacity");
                entered = true;
                // The Off is queued before the send, as with turnouts, so a failed send still gets
                // its release later.
                pulses.Add(new LocoNetPendingPulseOff(
                    release,
                    Now(),
                    new TaskCompletionSource<HardwareWriteResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously),
                    null,
                    true,
                    default));
                return Send(frame);
            }
        }
    }

    // Provisional telemetry Contract: the broker validates cursor and
    // tenures; delivery is same-thread completion and retirement is explicit.
    public LocoNetInputBatch ReadThrottleInput(LocoNetInputCursor? cursor)
    {
        // Requires a connected session with a current tenure and a valid proof; the proof is
        // attached to a successful batch.
        lock (gate)
        {
            if (Terminal || input == null || !feedback.IsCurrent(input.Input, input.Epoch) ||
                phase != LocoNetConnectionPhase.Connected ||
                !input.Proof.IsValid)
                return LocoNetInputBatch.Fail("loconet_input_unavailable", default, default, default, 0);
            var cab = ReadCab(cursor);
            if (!cab.Success) return cab;
            return cab with { InputProof = input.Proof };
        }
    }

    // An empty cursor lists everything still retained; a cursor older than
    // the ring's first retained entry is a refused gap, not a silently
    // truncated batch.
    private LocoNetInputBatch ReadCab(LocoNetInputCursor? cursor)
    {
        // For example, with entries 10 to 521 retained, a cursor at 5 fails as a gap because 6 <
        // 10. A cursor at 9 returns 10 onward.
        var inputEpoch = input!.Epoch;
        if (cursor is null)
            return LocoNetInputBatch.Complete(
                ConnectionId, ConnectionEpoch, inputEpoch, cabSequence, cab.ToImmutableArray());
        if (cursor.ConnectionId != ConnectionId || cursor.ConnectionEpoch == Guid.Empty ||
            cursor.InputEpoch == Guid.Empty || cursor.LastSequence < 0)
            return LocoNetInputBatch.Fail(
                "loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        if (cursor.ConnectionEpoch != ConnectionEpoch || cursor.InputEpoch != inputEpoch)
            return LocoNetInputBatch.Fail(
                "loconet_input_changed", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        // A cursor ahead of the newest sequence cannot have come from this ring.
        if (cursor.LastSequence > cabSequence)
            return LocoNetInputBatch.Fail(
                "loconet_input_cursor_invalid", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        if (cursor.LastSequence + 1 < firstRetainedCab)
            return LocoNetInputBatch.Fail(
                "loconet_input_history_gap", ConnectionId, ConnectionEpoch, inputEpoch, cabSequence);
        return LocoNetInputBatch.Complete(
            ConnectionId,
            ConnectionEpoch,
            inputEpoch,
            cabSequence,
            cab.Where(row => row.Sequence > cursor.LastSequence).ToImmutableArray());
    }

    // Explicit-only getter refresh: asks the station again for its
    // description and the S88 modules.
    public HardwareWriteResult RequestStatus(CancellationToken cancellation = default)
    {
        lock (gate)
        {
            // Unlike the handshake path, it also checks liveness and cancellation before
            // interrogating.
            if (!Live) return HardwareWriteResult.Refuse("connection_not_actuating");
            if (cancellation.IsCancellationRequested)
                return HardwareWriteResult.Refuse("hardware_command_cancelled");
            return Interrogate(Now(), "requested");
        }
    }

    // The manual lease's authorization, for a fence that carries one.  Any
    // command but a stop also needs track power observed on in this tenure.
    private string? NativeManualRefusal(HardwareCommandFence fence, bool stop = false)
    {
        // Fences without a manual lease pass. With one, anything but a stop needs track power
        // observed on, and then the stored authorization decides.
        if (fence.NativeManualLease == null) return null;
        if (!stop && !DeviceResetPowerCurrent) return "native_manual_track_power_not_on";
        return HardwareCommandFence.ReadNativeManualAuthorization(fence.NativeManualAuthorization);
    }

    private sealed record Participant(uint Uid, int Device, string Version);
}
