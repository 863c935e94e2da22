
namespace NorraTia.App.Services.EngineState;

/// <summary>
/// One evaluation of the reachability decision. <see cref="Message"/>/<see cref="ReasonToken"/>/
/// <see cref="Severity"/> carry the banner's values when the state banner already names the state as
/// unavailable; this type answers a different question and does not masquerade as a status banner.
/// </summary>
public sealed record EngineReachabilityVerdict(
    EngineReachabilityKind Kind,
    string Message,
    string? ReasonToken = null,
    EngineStateBannerSeverity Severity = EngineStateBannerSeverity.None)
{
    /// <summary>Before the first sample has completed. Not a claim about the engine, only "no claim yet".</summary>
    public static readonly EngineReachabilityVerdict Starting =
        new(EngineReachabilityKind.Connecting,
            Message: "Connecting to the RenvaTor engine…",
            ReasonToken: "engine_state_never_observed",
            Severity: EngineStateBannerSeverity.Progress);

    /// <summary>The answer once the monitor producing verdicts has been disposed.</summary>
    public static readonly EngineReachabilityVerdict Retired =
        new(EngineReachabilityKind.StateUnavailable,
            Message: "Engine state unavailable.",
            ReasonToken: "engine_status_retired",
            Severity: EngineStateBannerSeverity.Attention);

    /// <summary>
    /// Reading the projection or the process probe failed, not the engine: the sentence means "we could not
    /// ask", and the next attempt follows on the regular schedule.
    /// </summary>
    public static readonly EngineReachabilityVerdict ReadFailed =
        new(EngineReachabilityKind.StateUnavailable,
            Message: "Engine state unavailable. Still trying…",
            ReasonToken: "engine_status_read_failed",
            Severity: EngineStateBannerSeverity.Attention);

    /// <summary>True only when a state sample is actually readable.</summary>
    public bool IsClear => Kind == EngineReachabilityKind.Live;
}

/// <summary>
/// Distinguishes the outcomes a one-shot caller (the setup wizard's recheck) must not collapse into one:
/// "the engine process is gone" vs "still starting up" vs "running but this window cannot read it" vs
/// "reachable now".
/// </summary>
public static class EngineReachabilityProjection
{
    /// <summary>How long "still connecting" is reported before the engine is called unreachable.</summary>
    public static readonly TimeSpan DefaultPatience = TimeSpan.FromMinutes(2);

    /// <summary>"The process says it is not running."</summary>
    public const string NotRunningLabel = "Engine not running";

    /// <summary>"The process says it is running (or refuses to say), so the reason stays a maybe."</summary>
    public const string UnreachableLabel = "Engine unreachable";

    /// <param name="view">The projection's current answer.</param>
    /// <param name="process">What the probe believes about the engine process.</param>
    /// <param name="sinceStart">How long so far, for the reachability patience bookkeeping.</param>
    /// <param name="patience">Patience for this evaluation. Default: <see cref="DefaultPatience"/>.</param>
    /// <param name="target">The engine target for user-facing wording, null when none is known.</param>
    public static EngineReachabilityVerdict Describe(
        EngineStateView view,
        EngineProcessLiveness process,
        TimeSpan sinceStart,
        TimeSpan? patience = null,
        string? target = null)
    {
        // Only the view is checked for null; the liveness, elapsed time, patience and target are
        // used as given.
        ArgumentNullException.ThrowIfNull(view);

        // Process before everything (including staleness): a stale heartbeat file is an ordinary on-disk
        // artefact of being stopped, and calling that "still starting up" misdiagnoses it.
        if (process == EngineProcessLiveness.NotRunning)
        {
            // This runs before the readable-view check, so a probe saying NotRunning overrides
            // even a readable view and never yields Live.
            return new EngineReachabilityVerdict(
                EngineReachabilityKind.NotRunning,
                "RenvaTor engine is not running. Live operate surfaces are unavailable until it starts.",
                ReasonToken: "engine_process_not_running",
                Severity: EngineStateBannerSeverity.Attention);
        }

        // Past the probe check, a readable view is Live whether the probe says Running or Unknown;
        // patience is not consulted.
        if (!view.IsUnavailable)
        {
            return new EngineReachabilityVerdict(
                EngineReachabilityKind.Live,
                Message: null,
                ReasonToken: null,
                Severity: EngineStateBannerSeverity.None);
        }

        // A banner that already names the state as unavailable is passed through as it stands.
        var reading = EngineStateBannerProjection.Describe(view, TimeSpan.Zero);
        // Only a banner of kind Unavailable is taken over. Any other kind falls through to the
        // patience check below.
        if (reading.Kind == EngineStateBannerKind.Unavailable)
        {
            return new EngineReachabilityVerdict(
                EngineReachabilityKind.StateUnavailable,
                reading.Message,
                ReasonToken: reading.ReasonToken,
                Severity: reading.Severity);
        }

        // A null patience means DefaultPatience. A zero or negative patience makes the check below
        // always false, so an unreadable view is reported Unreachable at once.
        var budget = patience ?? DefaultPatience;
        // Strictly less than: with the default two minutes, 90 s elapsed is Connecting but exactly
        // 120 s is Unreachable.
        if (sinceStart < budget)
        {
            // Same message and severity as Starting, so the banner text does not change when the
            // first sample lands inside the patience window.
            return new EngineReachabilityVerdict(
                EngineReachabilityKind.Connecting,
                "Connecting to the RenvaTor engine…",
                ReasonToken: view.UnavailableReason,
                Severity: EngineStateBannerSeverity.Progress);
        }

        // Only Running gets the "running but unreadable" wording; Unknown and any other value get
        // "can't reach". An empty target is treated like no target.
        var message = process == EngineProcessLiveness.Running
            ? "RenvaTor is running, but this window can't read its state yet. Still trying…"
            : target is { Length: > 0 }
                ? $"Can't reach the RenvaTor engine at {target}. Still trying…"
                : "Can't reach the RenvaTor engine. Still trying…";

        // The view's own reason token is carried through for both Connecting and Unreachable, so
        // the underlying cause stays visible.
        return new EngineReachabilityVerdict(
            EngineReachabilityKind.Unreachable,
            message,
            ReasonToken: view.UnavailableReason,
            Severity: EngineStateBannerSeverity.Attention);
    }

    /// <summary>
    /// Stable page label for "cannot read the engine's state RIGHT NOW", chosen by <paramref name="process"/>.
    /// </summary>
    public static string UnreadableLabel(EngineProcessLiveness process) =>
        process == EngineProcessLiveness.NotRunning ? NotRunningLabel : UnreachableLabel;

    /// <summary>The stable cause fragment, not allowed to drift per page.</summary>
    public static string UnreadableCause(EngineProcessLiveness process) => process switch
    {
        EngineProcessLiveness.NotRunning => "RenvaTor engine is not running",
        EngineProcessLiveness.Running => "RenvaTor is running, but this window can't read its state",
        _ => "Can't reach the RenvaTor engine",
    };

    /// <summary>
    /// Compose cause and <paramref name="consequence"/> into the "Cause. Consequence" sentence every page
    /// repeats.
    /// </summary>
    public static string UnreadableSentence(EngineProcessLiveness process, string consequence) =>
        UnreadableCause(process) + ". " + consequence;

    /// <summary>
    /// Exact Shell sentence under an unreadable projection: cause, plus when live surfaces return.
    /// </summary>
    public static string UnreadableNotice(EngineProcessLiveness process) =>
        UnreadableSentence(process, process switch
        {
            EngineProcessLiveness.NotRunning => "live operate surfaces are unavailable until it starts.",
            EngineProcessLiveness.Running => "live operate surfaces are unavailable until it can.",
            _ => "live operate surfaces are unavailable until it is reachable.",
        });
}
