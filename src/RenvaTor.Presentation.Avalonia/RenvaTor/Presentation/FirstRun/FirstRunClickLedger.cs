using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Presentation.FirstRun;

/// <summary>One operator click on a first-run element.</summary>
/// <param name="AtUtc">When it happened, with whole-millisecond precision (so the replay is exact).</param>
/// <param name="Control">The element's name (<c>AccountSubmit</c> for the sign-in button).</param>
public sealed record FirstRunClick(DateTimeOffset AtUtc, string Control);

/// <summary>
/// Every click from the first window shown to the first successful sign-in, persisted
/// beside the capture. It is presentation cost instrumentation, not Operational
/// Evidence: a replay may compare clicks, but may not invent a canonical fact from a
/// number that disappeared with the profile. The bound makes a trapped or abandoned
/// window a bounded file rather than an unbounded one.
/// </summary>
public sealed partial class FirstRunClickLedger
{
    /// <summary>The largest number of clicks a trapped window may record before recording stops.</summary>
    public const int MaximumClicks = 1_000;

    /// <summary>The click that ends a first-run campaign as a success: the sign-in button.</summary>
    public const string SignInControl = "AccountSubmit";

    /// <summary>The file name the capture directory carries.</summary>
    public const string FileName = "first-run-clicks.json";

    private const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Skip,
        WriteIndented = false,
    };

    private readonly string? path;
    private readonly TimeProvider time;
    private readonly object gate = new();
    private readonly List<FirstRunClick> clicks = new();
    private Task writer = Task.CompletedTask;
    private bool writePending;

    public FirstRunClickLedger(string? directory, TimeProvider? time = null)
    {
        this.time = time ?? TimeProvider.System;
        if (directory is null)
        {
            return;
        }

        this.path = Path.Combine(directory, FileName);
        // A ledger is best-effort instrumentation. An unreadable predecessor starts this
        // campaign's count again rather than blocking the window it is measuring — and
        // says so, because a silently restarted count would be read as progress.
        try
        {
            if (File.Exists(this.path))
            {
                // Unknown JSON members are skipped, so a file with extra fields still loads if its
                // schema version matches.
                var stored = JsonSerializer.Deserialize<Stored>(File.ReadAllBytes(this.path), Json);
                if (stored is not null && stored.SchemaVersion == SchemaVersion && stored.Clicks is not null)
                {
                    // A restored row must carry a UTC timestamp and a non-empty element name of at most
                    // 128 characters; anything else is dropped.
                    this.clicks.AddRange(stored.Clicks
                        .Where(row => row.AtUtc.Offset == TimeSpan.Zero &&
                            string.IsNullOrEmpty(row.Control) == false && row.Control!.Length <= 128)
                        .Take(MaximumClicks));
                }
                else
                {
                    // A readable file with another schema version or no click list is discarded,
                    // not merged.
                    this.SaveFailure =
                        "The saved click count was from another version and was started again.";
                }
            }
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            this.SaveFailure =
                $"The saved click count could not be read ({failure.GetType().Name}), so counting started again.";
        }
    }

    /// <summary>Why the count on disk could not be used, when it could not (null when it could).</summary>
    public string? SaveFailure { get; private set; }

    public IReadOnlyList<FirstRunClick> Clicks
    {
        get
        {
            lock (this.gate)
            {
                return this.clicks.ToArray();
            }
        }
    }

    /// <summary>
    /// Record one click; an empty name is recorded as <c>Control</c>. Ignored once the window's
    /// click budget is spent.
    /// </summary>
    public void Record(string? control)
    {
        var name = string.IsNullOrWhiteSpace(control) ? "Control" : control!;
        lock (this.gate)
        {
            // Once the budget is full, further clicks are dropped without a write, so the file
            // stops growing at 1,000 rows.
            if (this.clicks.Count >= MaximumClicks)
            {
                return;
            }

            var at = this.time.GetUtcNow();
            this.clicks.Add(new FirstRunClick(
                new DateTimeOffset(at.UtcTicks - at.UtcTicks % TimeSpan.TicksPerMillisecond, TimeSpan.Zero),
                name.Length > 128 ? name[..128] : name));
            if (this.path is null || this.writePending)
            {
                // A burst of clicks becomes a bounded number of whole-file writes, never
                // one write per click; the final flush is the ledger's authority.
                return;
            }

            // The flag stays set until the queued write runs, so clicks recorded meanwhile join
            // that write instead of queuing their own.
            this.writePending = true;
            // Writes are chained on the previous write, so whole-file writes never overlap and run
            // in order.
            this.writer = this.writer.ContinueWith(
                _ => this.Write(), CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Completes when every recorded click has reached disk. The campaign script
    /// waits on this after sending the window its stop, so the count it reads back is
    /// a count rather than a count-so-far.
    /// </summary>
    public Task FlushAsync()
    {
        lock (this.gate)
        {
            // The returned task covers only writes queued so far; a click recorded after this call
            // may need another flush.
            return this.writer;
        }
    }

    /// <summary>
    /// Writes every click recorded so far as one whole file, through a temporary file so a
    /// reader never sees half of it. A failed write is told through SaveFailure and the next
    /// click tries again.
    /// </summary>
    private void Write()
    {
        FirstRunClick[] snapshot;
        lock (this.gate)
        {
            this.writePending = false;
            snapshot = this.clicks.ToArray();
        }

        try
        {
            var temporary = this.path! + ".tmp";
            File.WriteAllBytes(temporary, JsonSerializer.SerializeToUtf8Bytes(new Stored(SchemaVersion, snapshot), Json));
            File.Move(temporary, this.path!, overwrite: true);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException)
        {
            lock (this.gate)
            {
                this.SaveFailure = $"The click count could not be saved ({failure.GetType().Name}).";
            }
        }
    }

    private sealed record Stored(int SchemaVersion, FirstRunClick[]? Clicks);
}
