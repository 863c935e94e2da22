using System.Collections.Immutable;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The live hardware-against-layout panel of one native hardware owner: its own occupancy engine
/// over the layout's blocks, fed from the owner's sensor feedback, advanced on a fixed period
/// while no other owner (a running physical world) holds the engine's ticker, and read as one
/// page of <see cref="HardwareLayoutFeedbackSnapshot"/>. Starting is idempotent; disposing stops
/// the ticking and gives the ticker back.
/// </summary>
internal sealed class NativeHardwareLayoutFeedback : IAsyncDisposable
{
    /// <summary>How often the panel advances the engine while it holds the ticker.</summary>
    internal static readonly TimeSpan TickPeriod = TimeSpan.FromMilliseconds(250);

    /// <summary>Rows on one page of the panel.</summary>
    internal const int PageSize = 100;

    internal const int MaximumOffset = 65_536;
    internal const int MaximumFilterLength = 120;

    private readonly object gate = new();
    private readonly Organizations.OrganizationHardwareConnectionsCapture capture;
    private readonly Guid runtimeId;
    private readonly LayoutRuntimeDefinition layout;
    private readonly TimeProvider time;
    private readonly ImmutableArray<Row> rows;
    private readonly CancellationTokenSource stop = new();
    private BlockOccupancyTicker? ticker;
    private Task? loop;
    private long tickSequence;
    private DateTimeOffset observedAtUtc;
    private bool disposed;

    internal NativeHardwareLayoutFeedback(
        Organizations.OrganizationHardwareConnectionsCapture capture,
        Guid runtimeId,
        LayoutRuntimeDefinition layout,
        SensorFeedbackStore feedback,
        TimeProvider? time)
    {
        ArgumentNullException.ThrowIfNull(capture);
        ArgumentNullException.ThrowIfNull(layout);
        ArgumentNullException.ThrowIfNull(feedback);
        if (runtimeId == Guid.Empty || layout.LayoutId != capture.LayoutId)
            throw new InvalidDataException("hardware_layout_feedback_scope_invalid");
        this.capture = capture;
        this.runtimeId = runtimeId;
        this.layout = layout;
        this.time = time ?? TimeProvider.System;
        observedAtUtc = this.time.GetUtcNow().ToUniversalTime();
        Occupancy = layout.CreateOccupancy(feedback, observedAtUtc);
        rows = Rows(layout);
    }

    /// <summary>The engine the panel reads; a physical world created by the owner shares it.</summary>
    internal BlockOccupancyEngine Occupancy { get; }

    internal void Start()
    {
        lock (gate)
        {
            if (disposed || loop is not null) return;
            loop = Task.Run(() => RunAsync(stop.Token));
        }
    }

    /// <summary>
    /// One page of the panel. The offset must lie in 0 to 65536; a filter (trimmed, at most 120
    /// characters, no control characters) keeps the blocks whose name, kind or detector contains
    /// it, ignoring case; counts always cover the whole layout.
    /// </summary>
    internal HardwareLayoutFeedbackResult Capture(int offset, string? filter)
    {
        var trimmed = string.IsNullOrWhiteSpace(filter) ? null : filter.Trim();
        if (offset is < 0 or > MaximumOffset
            || trimmed is not null && (trimmed.Length > MaximumFilterLength
                || trimmed.Any(character => char.IsControl(character) || char.IsSurrogate(character))))
            return new HardwareLayoutFeedbackResult(false, null, "hardware_layout_feedback_request_invalid");
        long sequence;
        DateTimeOffset observed;
        lock (gate)
        {
            if (disposed)
                return new HardwareLayoutFeedbackResult(false, null, "hardware_layout_feedback_unavailable");
            sequence = tickSequence;
            observed = observedAtUtc;
        }
        var blocks = rows.Select(row => Feedback(row, observed)).ToImmutableArray();
        var matching = trimmed is null
            ? blocks
            : blocks.Where(row => Contains(row.Name, trimmed) || Contains(row.Kind, trimmed)
                || Contains(row.DetectorAddress, trimmed)).ToImmutableArray();
        var bound = blocks.Count(row => row.ConnectionId is not null);
        var known = blocks.Count(row => row.ConnectionId is not null && row.State != "unknown");
        var occupied = blocks.Count(row => row.State == "occupied");
        var snapshot = new HardwareLayoutFeedbackSnapshot(
            runtimeId,
            capture.MountId,
            capture.OrganizationId,
            capture.LayoutId,
            capture.CatalogRevision,
            capture.DefinitionRevision,
            sequence,
            observed,
            blocks.Length,
            bound,
            known,
            occupied,
            matching.Length,
            offset,
            trimmed,
            matching.Skip(offset).Take(PageSize).ToImmutableArray());
        return new HardwareLayoutFeedbackResult(true, snapshot, null);
    }

    public async ValueTask DisposeAsync()
    {
        Task? running;
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            running = loop;
        }
        await stop.CancelAsync().ConfigureAwait(false);
        if (running is not null)
        {
            try
            {
                await running.ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
            }
        }
        lock (gate)
        {
            if (ticker is not null) Occupancy.ReleaseTicker(ticker);
            ticker = null;
        }
        stop.Dispose();
    }

    private async Task RunAsync(CancellationToken cancellation)
    {
        using var timer = new PeriodicTimer(TickPeriod, time);
        while (await timer.WaitForNextTickAsync(cancellation).ConfigureAwait(false))
        {
            lock (gate)
            {
                if (disposed) return;
                // A physical world that takes the engine revokes this ticker; the panel only takes
                // it back once the engine is free again.
                if (ticker is null || ticker.Revoked)
                    ticker = Occupancy.TryAcquireFreeTicker(tickSequence);
                if (ticker is null) continue;
                var now = time.GetUtcNow().ToUniversalTime();
                if (ticker.TryTick(tickSequence + 1, now) is { } tick)
                {
                    tickSequence = tick.TickSequence;
                    observedAtUtc = now;
                }
                else
                {
                    ticker = null;
                }
            }
        }
    }

    private HardwareBlockFeedback Feedback(Row row, DateTimeOffset observed)
    {
        if (row.ConnectionId is null)
            return new HardwareBlockFeedback(row.BlockId, row.Name, row.Kind, null, null, "unknown", null);
        var state = Occupancy.Read(row.BlockId);
        var known = state is { Known: true };
        var changed = known && state!.LastStateChange > DateTimeOffset.MinValue
            ? state.LastStateChange.ToUniversalTime()
            : (DateTimeOffset?)null;
        // A change stamped after the observation it is read with would be from the future; it is
        // reported at the observation time.
        if (changed is { } at && at > observed) changed = observed;
        return new HardwareBlockFeedback(
            row.BlockId, row.Name, row.Kind, row.ConnectionId, row.DetectorAddress,
            !known || changed is null ? "unknown" : state!.Occupied ? "occupied" : "clear",
            known ? changed : null);
    }

    /// <summary>
    /// The layout's blocks in name order, each with the connection and detector of its first
    /// block or sensor binding; kinds the panel does not name read as Block.
    /// </summary>
    private static ImmutableArray<Row> Rows(LayoutRuntimeDefinition layout)
    {
        var names = layout.Nodes.GroupBy(node => node.Id)
            .ToDictionary(group => group.Key, group => group.First().Name ?? string.Empty);
        var bindings = layout.HardwareBindings
            .Where(binding => binding.Target is RuntimeHardwareTarget.Block or RuntimeHardwareTarget.Sensor)
            .GroupBy(binding => binding.TargetId)
            .ToDictionary(group => group.Key, group => group.First());
        return layout.Blocks
            .Where(block => block.BlockId != Guid.Empty)
            .DistinctBy(block => block.BlockId)
            .Select(block =>
            {
                var name = names.GetValueOrDefault(block.BlockId, string.Empty);
                var kind = block.Kind is >= BlockNodeKind.Block and <= BlockNodeKind.TransferTable
                    ? block.Kind.ToString()
                    : nameof(BlockNodeKind.Block);
                if (!bindings.TryGetValue(block.BlockId, out var binding)
                    || binding.Input.ConnectionId == Guid.Empty)
                    return new Row(block.BlockId, Bounded(name, 240), kind, null, null);
                string? detector;
                try
                {
                    detector = Bounded(binding.DetectorAddress().ToString(), 256);
                }
                catch (InvalidDataException)
                {
                    detector = null;
                }
                return string.IsNullOrWhiteSpace(detector)
                    ? new Row(block.BlockId, Bounded(name, 240), kind, null, null)
                    : new Row(block.BlockId, Bounded(name, 240), kind, binding.Input.ConnectionId, detector);
            })
            .OrderBy(row => row.Name, StringComparer.OrdinalIgnoreCase)
            .ThenBy(row => row.BlockId)
            .ToImmutableArray();
    }

    private static string Bounded(string text, int maximum)
    {
        var clean = new string(text.Where(character => !char.IsControl(character)).ToArray());
        return clean.Length <= maximum ? clean : clean[..maximum];
    }

    private static bool Contains(string? text, string part) =>
        text is not null && text.Contains(part, StringComparison.OrdinalIgnoreCase);

    private sealed record Row(Guid BlockId, string Name, string Kind, Guid? ConnectionId, string? DetectorAddress);
}
