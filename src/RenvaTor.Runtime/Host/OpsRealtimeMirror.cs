using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;
using RenvaTor.Runtime.Core.Realtime;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// The backend's live-ops mirror: inbound hub invocations from the cloud are projected (allowlist,
/// no secrets) into a bounded ring and streamed as server-sent events to the presentation heads;
/// a client-result invocation waits for a head to post its result. Commands a head posts are
/// either such an invocation result or a named hub method sent on to the cloud.
/// </summary>
internal sealed class OpsRealtimeMirror : IAsyncDisposable
{
    /// <summary>How long a client-result invocation waits for a head to answer.</summary>
    internal static readonly TimeSpan ResultTimeout = TimeSpan.FromSeconds(30);

    /// <summary>How long a command sent on to the hub may take.</summary>
    internal static readonly TimeSpan CommandTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Frames a slow stream may hold before it is finished rather than grown.</summary>
    private const int StreamQueueFrames = 1024;

    private readonly IOpsMirrorHub hub;
    private readonly Func<bool> cloudAllowed;
    private readonly Func<bool> sessionEstablished;
    private readonly OpsMirrorRing ring;
    private readonly object gate = new();
    private readonly List<OpsMirrorStream> streams = [];
    private readonly ConcurrentDictionary<string, TaskCompletionSource<JsonElement?>> pending = new(StringComparer.Ordinal);
    private readonly CancellationTokenSource stop = new();
    private OpsMirrorGate published = (OpsMirrorGate)(-1);
    private bool stopped;
    private int disposed;

    internal OpsRealtimeMirror(IOpsMirrorHub hub, Func<bool> cloudAllowed, Func<bool> sessionEstablished, int capacity)
    {
        this.hub = hub ?? throw new ArgumentNullException(nameof(hub));
        this.cloudAllowed = cloudAllowed ?? throw new ArgumentNullException(nameof(cloudAllowed));
        this.sessionEstablished = sessionEstablished ?? throw new ArgumentNullException(nameof(sessionEstablished));
        ring = new OpsMirrorRing(capacity);
        hub.StateChanged += _ => PublishGate();
        hub.UnmirroredInvocation += method => Append(new OpsMirrorRecord
        {
            Channel = OpsMirrorVocabulary.ChannelOps,
            Kind = OpsMirrorVocabulary.UnmirroredKind,
            PayloadJson = OpsMirrorJson.Object([new KeyValuePair<string, string>("method", OpsMirrorJson.String(method))]),
        });
    }

    /// <summary>The gate the outbound path stands at now.</summary>
    internal OpsMirrorGate Gate()
    {
        lock (gate)
            if (stopped) return OpsMirrorGate.RuntimeStopping;
        if (!cloudAllowed()) return OpsMirrorGate.CloudDisabledByPolicy;
        if (!sessionEstablished()) return OpsMirrorGate.AuthRequired;
        return hub.State == OpsHubConnectionState.Connected ? OpsMirrorGate.Ready : OpsMirrorGate.CloudUnreachable;
    }

    /// <summary>The verdict word of a gate, as the status edge and refusals carry it.</summary>
    internal static string GateToVerdict(OpsMirrorGate gate) => gate switch
    {
        OpsMirrorGate.Ready => OpsMirrorVocabulary.VerdictReady,
        OpsMirrorGate.AuthRequired => OpsMirrorVocabulary.VerdictAuthRequired,
        OpsMirrorGate.CloudUnreachable => OpsMirrorVocabulary.VerdictCloudUnreachable,
        OpsMirrorGate.CloudDisabledByPolicy => OpsMirrorVocabulary.VerdictCloudDisabledByPolicy,
        _ => "runtime_stopping",
    };

    /// <summary>The JSON refusal of a stream that cannot open at this gate.</summary>
    internal static string GateToWire(OpsMirrorGate gate) => OpsMirrorJson.Object(
    [
        new KeyValuePair<string, string>("accepted", "false"),
        new KeyValuePair<string, string>("verdict", OpsMirrorJson.String(GateToVerdict(gate))),
    ]);

    /// <summary>The outcome of a command refused at this gate.</summary>
    internal static string GateToOutcome(OpsMirrorGate gate) =>
        gate == OpsMirrorGate.Ready ? OpsMirrorVocabulary.OutcomeCompleted : GateToVerdict(gate);

    /// <summary>
    /// Opens one event stream. A cursor of this ring's epoch that is still retained replays what
    /// followed it; any other cursor gets the current status edge and live records only.
    /// </summary>
    internal async Task<OpsMirrorStreamOpen> OpenStreamAsync(string lastEventId, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        cancellationToken.ThrowIfCancellationRequested();
        var current = Gate();
        if (current == OpsMirrorGate.RuntimeStopping)
            return OpsMirrorStreamOpen.Refused(GateToWire(current));
        if (current is OpsMirrorGate.AuthRequired or OpsMirrorGate.CloudUnreachable)
        {
            // A signed-in session may still connect; the stream opens either way and the status
            // edge tells the head where the mirror stands.
            try
            {
                await hub.EnsureConnectedAsync(cancellationToken).WaitAsync(TimeSpan.FromSeconds(5), cancellationToken)
                    .ConfigureAwait(false);
            }
            catch (Exception error) when (error is TimeoutException or HttpRequestException or InvalidOperationException)
            {
            }
        }
        PublishGate();
        var hasCursor = OpsMirrorSse.TryParseEventId(lastEventId, out var epoch, out var seq);
        var stream = new OpsMirrorStream(this);
        var preamble = new StringBuilder(OpsMirrorSse.EncodeRetry(3000));
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(stopped, this);
            var decision = OpsMirrorRing.DecideResume(hasCursor, epoch, seq, ring.Epoch, ring.OldestSeq, ring.NextSeq);
            if (decision.Mode == OpsMirrorResume.Replay)
            {
                foreach (var record in ring.SnapshotSince(decision.FromSeq))
                    preamble.Append(OpsMirrorSse.EncodeRecord(ring.Epoch, record));
            }
            else
            {
                if (decision.Gap)
                    preamble.Append(OpsMirrorSse.EncodeComment("gap_reset"));
                preamble.Append(OpsMirrorSse.EncodeRecord(ring.Epoch, StatusRecord(Gate())));
            }
            streams.Add(stream);
        }
        return new OpsMirrorStreamOpen(true, stream, string.Empty, preamble.ToString());
    }

    /// <summary>
    /// One command from a head: {"op":"invocation_result","invocation_id":…,"result":…} answers a
    /// waiting client-result invocation; {"op":"&lt;HubMethod&gt;","arguments":[…]} is sent on to the
    /// cloud and its result projected.
    /// </summary>
    internal async Task<OpsMirrorCommandResult> SubmitCommandAsync(string body, CancellationToken cancellationToken)
    {
        ObjectDisposedException.ThrowIf(Volatile.Read(ref disposed) != 0, this);
        JsonDocument document;
        try
        {
            document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 32 });
        }
        catch (JsonException)
        {
            return Invalid(OpsMirrorVocabulary.ReasonMalformedBody);
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("op", out var opElement)
                || opElement.ValueKind != JsonValueKind.String)
                return Invalid(OpsMirrorVocabulary.ReasonMalformedBody);
            var op = opElement.GetString()!;
            if (op == OpsMirrorVocabulary.OpInvocationResult)
            {
                if (!root.TryGetProperty("invocation_id", out var id) || id.ValueKind != JsonValueKind.String
                    || string.IsNullOrEmpty(id.GetString()))
                    return Invalid(OpsMirrorVocabulary.ReasonMissingInvocationId);
                if (!pending.TryRemove(id.GetString()!, out var waiting))
                    return Invalid(OpsMirrorVocabulary.ReasonUnknownInvocationId);
                JsonElement? result = root.TryGetProperty("result", out var value) ? value.Clone() : null;
                waiting.TrySetResult(result);
                return new OpsMirrorCommandResult { Outcome = OpsMirrorVocabulary.OutcomeCompleted };
            }
            if (!Enum.TryParse<OpsMirrorCommand>(op, ignoreCase: false, out var command)
                || command == OpsMirrorCommand.InvocationResult
                || !string.Equals(command.ToString(), op, StringComparison.Ordinal))
                return Invalid(op.Length > 0 && char.IsUpper(op[0])
                    ? OpsMirrorVocabulary.ReasonNotAHubMethod
                    : OpsMirrorVocabulary.ReasonUnknownOp);
            var current = Gate();
            if (current != OpsMirrorGate.Ready)
                return new OpsMirrorCommandResult { Outcome = GateToOutcome(current), Reason = GateToVerdict(current) };
            var arguments = new List<object?>();
            if (root.TryGetProperty("arguments", out var list))
            {
                if (list.ValueKind != JsonValueKind.Array)
                    return Invalid(OpsMirrorVocabulary.ReasonMalformedBody);
                foreach (var argument in list.EnumerateArray())
                    arguments.Add(argument.Clone());
            }
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop.Token);
            linked.CancelAfter(CommandTimeout);
            OpsHubInvokeOutcome outcome;
            try
            {
                outcome = await hub.InvokeWithResultAsync(command.ToString(), [.. arguments], linked.Token)
                    .ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (!cancellationToken.IsCancellationRequested && !stop.IsCancellationRequested)
            {
                return new OpsMirrorCommandResult { Outcome = OpsMirrorVocabulary.OutcomeTimeout };
            }
            catch (Exception error) when (error is IOException or HttpRequestException or InvalidOperationException)
            {
                return Invalid(error.GetType().Name);
            }
            if (!outcome.Completed)
                return outcome.Error.Length == 0
                    ? Invalid("not_connected")
                    : new OpsMirrorCommandResult { Outcome = OpsMirrorVocabulary.OutcomeHubError, Error = outcome.Error };
            JsonElement? projected = outcome.Result is null ? null : JsonSerializer.SerializeToElement(outcome.Result);
            return new OpsMirrorCommandResult
            {
                Outcome = OpsMirrorVocabulary.OutcomeCompleted,
                ResultJson = OpsMirrorProjection.ProjectCommandResult(command, projected),
            };
        }
    }

    /// <summary>
    /// An invocation the cloud's hub makes on this backend: mirrored to the streams; a
    /// client-result one waits for a head's answer, which is returned to the hub.
    /// </summary>
    internal async Task<object?> HandleHubInvocationAsync(
        string method, IReadOnlyList<JsonElement> arguments, CancellationToken cancellationToken)
    {
        if (Volatile.Read(ref disposed) != 0) return null;
        var invocationId = Guid.NewGuid().ToString("D");
        var record = OpsMirrorProjection.Project(method, arguments, invocationId);
        if (!OpsMirrorProjection.IsClientResult(method))
        {
            Append(record with { InvocationId = string.Empty });
            return null;
        }
        int subscribers;
        lock (gate) subscribers = streams.Count;
        if (subscribers == 0)
            throw new InvalidOperationException(OpsMirrorVocabulary.ErrorNoPresentationHead);
        var waiting = new TaskCompletionSource<JsonElement?>(TaskCreationOptions.RunContinuationsAsynchronously);
        pending[invocationId] = waiting;
        try
        {
            Append(record with { Channel = OpsMirrorVocabulary.ChannelInvoke });
            using var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken, stop.Token);
            try
            {
                return await waiting.Task.WaitAsync(ResultTimeout, linked.Token).ConfigureAwait(false);
            }
            catch (TimeoutException)
            {
                throw new InvalidOperationException(OpsMirrorVocabulary.ErrorResultTimeout);
            }
        }
        finally
        {
            pending.TryRemove(invocationId, out _);
        }
    }

    /// <summary>Stops the mirror: every stream is finished and waiting invocations end.</summary>
    internal void Stop()
    {
        OpsMirrorStream[] finishing;
        lock (gate)
        {
            if (stopped) return;
            stopped = true;
            finishing = [.. streams];
            streams.Clear();
        }
        stop.Cancel();
        foreach (var stream in finishing) stream.Finish();
        foreach (var waiting in pending.Values) waiting.TrySetCanceled();
        pending.Clear();
    }

    public async ValueTask DisposeAsync()
    {
        if (Interlocked.Exchange(ref disposed, 1) != 0) return;
        Stop();
        try
        {
            await hub.DisposeAsync().ConfigureAwait(false);
        }
        finally
        {
            stop.Dispose();
        }
    }

    private void PublishGate()
    {
        var current = Gate();
        lock (gate)
        {
            if (stopped || current == published) return;
            published = current;
        }
        Append(StatusRecord(current));
    }

    private static OpsMirrorRecord StatusRecord(OpsMirrorGate current) => new()
    {
        Channel = OpsMirrorVocabulary.ChannelStatus,
        Kind = OpsMirrorVocabulary.StatusKind,
        PayloadJson = OpsMirrorJson.Object(
            [new KeyValuePair<string, string>("verdict", OpsMirrorJson.String(GateToVerdict(current)))]),
    };

    private void Append(OpsMirrorRecord record)
    {
        lock (gate)
        {
            if (stopped) return;
            var stored = ring.Append(record);
            var frame = Encoding.UTF8.GetBytes(OpsMirrorSse.EncodeRecord(ring.Epoch, stored));
            // A stream too slow to keep up is finished; its head reconnects with its cursor.
            foreach (var stream in streams.ToArray())
                if (!stream.Offer(frame))
                {
                    streams.Remove(stream);
                    stream.Finish();
                }
        }
    }

    internal void Remove(OpsMirrorStream stream)
    {
        lock (gate) streams.Remove(stream);
    }

    private static OpsMirrorCommandResult Invalid(string reason) =>
        new() { Outcome = OpsMirrorVocabulary.OutcomeInvalidRequest, Reason = reason };

    /// <summary>One open event stream: the frames waiting to be written to its head.</summary>
    internal sealed class OpsMirrorStream
    {
        private readonly OpsRealtimeMirror owner;
        private readonly Channel<byte[]> frames = Channel.CreateBounded<byte[]>(
            new BoundedChannelOptions(StreamQueueFrames) { SingleReader = true, FullMode = BoundedChannelFullMode.Wait });
        private long queuedBytes;

        internal OpsMirrorStream(OpsRealtimeMirror owner) => this.owner = owner;

        internal ChannelReader<byte[]> Reader => frames.Reader;

        /// <summary>Bytes queued and not yet written to the head.</summary>
        internal long QueuedBytes => Interlocked.Read(ref queuedBytes);

        internal bool Offer(byte[] frame)
        {
            if (!frames.Writer.TryWrite(frame)) return false;
            Interlocked.Add(ref queuedBytes, frame.Length);
            return true;
        }

        /// <summary>Reports a frame written to the head.</summary>
        internal void Drained(int bytes) => Interlocked.Add(ref queuedBytes, -bytes);

        /// <summary>Ends the stream; safe to call more than once.</summary>
        internal void Finish()
        {
            frames.Writer.TryComplete();
            owner.Remove(this);
        }
    }
}

/// <summary>
/// The answer to opening an ops stream: accepted with its stream and the preamble to write first,
/// or refused with the JSON refusal.
/// </summary>
internal sealed record OpsMirrorStreamOpen(
    bool Accepted,
    OpsRealtimeMirror.OpsMirrorStream? Stream,
    string RefusalJson,
    string Preamble)
{
    internal static OpsMirrorStreamOpen Refused(string refusalJson) => new(false, null, refusalJson, string.Empty);
}

/// <summary>One command's result as the ops route answers it.</summary>
internal sealed class OpsMirrorCommandResult
{
    internal string Outcome { get; init; } = OpsMirrorVocabulary.OutcomeInvalidRequest;

    internal string? Reason { get; init; }

    internal string? Error { get; init; }

    /// <summary>The projected hub result, already JSON.</summary>
    internal string? ResultJson { get; init; }

    internal string ToJson()
    {
        var pairs = new List<KeyValuePair<string, string>>
        {
            new("outcome", OpsMirrorJson.String(Outcome)),
        };
        if (Reason is not null) pairs.Add(new("reason", OpsMirrorJson.String(Reason)));
        if (Error is not null) pairs.Add(new("error", OpsMirrorJson.String(Error)));
        if (ResultJson is not null) pairs.Add(new("result", ResultJson));
        return OpsMirrorJson.Object(pairs);
    }
}
