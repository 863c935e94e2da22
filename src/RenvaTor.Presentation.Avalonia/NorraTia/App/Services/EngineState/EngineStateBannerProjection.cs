using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Services.EngineState;

/// <summary>
/// Projects RenvaTor's raw bridge facts into the "Loading" page's banner.
///
/// RenvaTor mounts a synced layout package asynchronously, so the page describes the in-flight
/// transfer while there is one, and a refusal only once the sync job has ended with an error.
///
/// Projection ordering:
///   1. engine state unavailable                   → Unavailable (or None)
///   2. sync job has a non-terminal stage          → Progress
///   3. package stage set (activating/starting/…)  → Progress
///   4. engine_state.connected_cache.mounted       → Mounted
///   5. terminal or failed sync job with error     → clock text, otherwise Refusal
///   6. nothing unresolved/in flight               → None
/// </summary>
public static class EngineStateBannerProjection
{
    /// <param name="view">The engine state to describe.</param>
    /// <param name="clockRefusalStandingFor">
    /// How long an unchanged clock refusal has stood. It is consulted only when the cloud was
    /// measured to be reachable.
    /// </param>
    public static EngineStateBanner Describe(
        EngineStateView view,
        TimeSpan clockRefusalStandingFor = default)
    {
        ArgumentNullException.ThrowIfNull(view);

        // An unavailable engine state must not be read as current truth.
        if (view.IsUnavailable)
        {
            // Only the two known reasons get a banner; any other unavailable reason shows nothing
            // rather than falling through to the sync checks below.
            return view.UnavailableReason switch
            {
                "engine_state_stale" => new(EngineStateBannerKind.Unavailable, "Engine state unavailable.", "engine_state_stale"),
                "engine_state_history_capacity" => new(EngineStateBannerKind.Unavailable, "Engine state unavailable. Refreshing engine state…", "engine_state_history_capacity"),
                _ => EngineStateBanner.None,
            };
        }

        var sync = view.BriefcaseSync;
        // A terminal job or a blank stage is never described as progress, even if its stage still
        // names a step.
        if (sync is not null && !sync.Terminal && !string.IsNullOrWhiteSpace(sync.Stage))
        {
            var progress = StageMessage(sync);
            // "completed" and "failed" map to null, so such a job falls through to activation,
            // mount and refusal checks instead of showing progress.
            if (progress is not null)
            {
                // The job's error rides along as the reason token, so a readiness stage keeps the
                // engine's unmet requirement.
                return new(EngineStateBannerKind.Progress, progress, sync.Error);
            }
        }

        // Activation is checked before the mount, so a package swap in progress is reported even
        // when a connected cache is already mounted.
        var activation = ActivationMessage(view.PackageStage);
        if (activation is not null)
        {
            return new(EngineStateBannerKind.Progress, activation, null);
        }

        // A mounted cache outranks any sync error, so an old failed job never shows a refusal once
        // the cache is up.
        if (view.HasMountedConnectedCache)
        {
            return new(EngineStateBannerKind.Mounted, null, null);
        }

        if (sync is not null)
        {
            // A job at stage "failed" counts as ended even if it is not flagged terminal; without
            // an error token nothing is shown.
            if ((sync.Terminal || string.Equals(sync.Stage, "failed", StringComparison.Ordinal))
                && !string.IsNullOrWhiteSpace(sync.Error))
            {
                // A clock refusal gets its own wording, and is shown as still checking while a
                // reachable cloud has had too little time to answer.
                var clockBanner = ClockRefusalText.Describe(sync.Error, view.CloudReachability?.MeasuredReachable, clockRefusalStandingFor);
                if (clockBanner is not null)
                {
                    // The clock texts carry no token of their own, so the job's error is attached
                    // here.
                    return clockBanner with { ReasonToken = sync.Error };
                }

                // Any other failure is a refusal; the raw token is kept for operator triage.
                return new(
                    EngineStateBannerKind.Refusal,
                    CacheFailureText.Compose("Connected cache was not activated", sync.Error, "RenvaTor refused the transfer"),
                    sync.Error);
            }
        }

        return EngineStateBanner.None;
    }

    private static string? StageMessage(BriefcaseSyncFacet job) => job.Stage switch
    {
        "completed" => null,
        "failed" => null,
        "awaiting_layout_scope" => "Waiting for RenvaTor to select the layout…",
        "awaiting_cloud_uplink" => "Connecting to the cloud…",
        // The engine names the unmet requirement in the job's error.
        "awaiting_engine_readiness" => ReadinessMessage(job.Error),
        "queued" => "Queued…",
        "resealing" => "Preparing the layout package…",
        "uploading" => "Uploading your changes…",
        "refreshing" => "Refreshing the layout package…",
        "staged" => "Verifying the downloaded package…",
        "remounting" => "Activating the layout package…",
        "pending_upload" => "Waiting to upload your changes…",
        "pending_refresh" => "Waiting to refresh the layout package…",
        "deferred_upload" => "Your changes are saved on this computer and will upload when the cloud is reachable…",
        _ => "RenvaTor is working on the layout package…",
    };

    /// <summary>
    /// A blank token and a token that CacheFailureText cannot describe both get the plain starting
    /// message.
    /// </summary>
    private static string ReadinessMessage(string? reasonToken) => reasonToken switch
    {
        "source_install_identity_unavailable" => "Waiting for this installation to finish enrolling…",
        null or "" => "Waiting for RenvaTor to finish starting…",
        var token when CacheFailureText.Describe(token) is { } part => "Waiting for RenvaTor to finish starting… " + part + ".",
        _ => "Waiting for RenvaTor to finish starting…",
    };

    private static string? ActivationMessage(PackageStageFacet? stage) => stage?.State switch
    {
        "activating" => "Activating the layout package…",
        "starting" => "Starting the layout…",
        "quiescing" => "Pausing the layout to swap the package…",
        "finalizing" => "Finishing the package swap…",
        "rolling_back" => "Restoring the previous layout package…",
        _ => null,
    };
}

public static class ClockRefusalText
{
    private const string TokenPrefix = "clock_";

    /// <summary>
    /// What the operator is told when the engine declines for want of a verified clock, or null when
    /// the failure is not about the clock at all.
    ///
    /// While the cloud was measured reachable and the refusal has stood for less than the connected
    /// check's patience, it is shown as a check in progress. Otherwise it is a refusal, worded for a
    /// computer measured to have no connection, or for a check that could not be completed.
    /// </summary>
    public static EngineStateBanner? Describe(string? reason, bool? cloudReachable, TimeSpan standingFor)
    {
        if (!IsClockRefusal(reason))
        {
            return null;
        }

        // An unknown reachability (null) never gets the patient "checking" wording; only a
        // measured reachable cloud does.
        if (cloudReachable == true && standingFor < ClockReadinessPresentation.ConnectedCheckPatience)
        {
            return new(
                EngineStateBannerKind.Progress,
                "Checking this computer's date and time…",
                null);
        }

        return new(
            EngineStateBannerKind.Refusal,
            cloudReachable == false
                ? "This computer can't reach the internet, so RenvaTor can't check its date and time. Confirm them under Settings to carry on."
                : "RenvaTor hasn't been able to check this computer's date and time. Confirm them under Settings to carry on.",
            null);
    }

    public static bool IsClockRefusal(string? reason)
    {
        if (string.IsNullOrWhiteSpace(reason))
        {
            return false;
        }

        // Leading and trailing whitespace is ignored, and matching is case-insensitive for both
        // the token prefix and the prose forms.
        var value = reason.Trim();
        if (value.StartsWith(TokenPrefix, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        // Some engine refusals arrive as sentences rather than tokens, so they are matched by
        // their opening text.
        foreach (var prefix in ProseRefusals)
        {
            if (value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }

    private static readonly string[] ProseRefusals =
    [
        "System clock has not been verified or attested for this boot.",
        "Clock integrity is unavailable; operating sessions remain blocked.",
    ];
}
