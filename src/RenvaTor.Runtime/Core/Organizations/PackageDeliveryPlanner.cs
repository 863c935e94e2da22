namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The package-acquisition state machine, as a pure function.
/// </summary>
/// <remarks>
/// <para>
/// Every contact with the server is judged one step at a time. A planned package is
/// an asynchronous job: this planner decides what to do next, the acquirer performs
/// exactly that one thing, and its consequence is fed back in as facts. Nothing here
/// touches the network, a clock, or the disk, so every branch can be tested without any
/// of them.
/// </para>
/// <para>
/// <b>An unanswered request is not an outage.</b> When a known job stops answering the
/// first answer is to look again, not to give up: the package may already be built on
/// the server. Only after a bounded number of unanswered contacts does the pull end.
/// </para>
/// </remarks>
internal static class PackageDeliveryPlanner
{
    /// <summary>The retry delay when the server offers no guidance.</summary>
    internal const double DefaultRetryAfterSeconds = 2.0;

    /// <summary>
    /// The most job requests a single pull may make.
    /// </summary>
    /// <remarks>
    /// This counts requests across reads, restarts and supersessions, and is the number
    /// that bounds the pull no matter what the server does.
    /// </remarks>
    internal const int MaxJobRequests = 3;

    /// <summary>
    /// The most consecutive times a package may arrive and fail its integrity check
    /// before the pull is declared unusable.
    /// </summary>
    /// <remarks>
    /// Below this count a failed check discards the bytes and restarts the pull; at it
    /// the pull ends.
    /// </remarks>
    internal const int MaxVerificationAttempts = 3;

    /// <summary>The most unanswered contacts with an identified job before giving up.</summary>
    internal const int MaxUnansweredContacts = 4;

    /// <summary>The upper bound on waiting between contacts the server has not answered.</summary>
    internal const double MaxUnansweredDelaySeconds = 16.0;

    /// <summary>
    /// How long a job may go without any reported progress before it is declared stalled.
    /// </summary>
    internal const int StallTimeoutMinutes = 15;

    /// <summary>
    /// How often the server stamps a still-running job for reporting.
    /// </summary>
    internal const int JobHeartbeatIntervalMinutes = 4;

    /// <summary>
    /// How long the client itself waits on a job that will not move.
    /// </summary>
    /// <remarks>
    /// The stall timeout plus one stamping interval. Past it a job that is still active
    /// but whose status has not changed is declared stalled.
    /// </remarks>
    internal const int NoProgressTimeoutMinutes = StallTimeoutMinutes + JobHeartbeatIntervalMinutes;

    /// <summary>Whether a job state is still in progress.</summary>
    internal static bool IsActiveState(string? state) =>
        state == PackageJobContractValues.StateQueued
        || state == PackageJobContractValues.StateDeriving
        || state == PackageJobContractValues.StatePackaging
        || state == PackageJobContractValues.StateSigning;

    /// <summary>Whether a job state is final and will not change.</summary>
    internal static bool IsTerminalState(string? state) =>
        state == PackageJobContractValues.StateReady
        || state == PackageJobContractValues.StateFailed
        || state == PackageJobContractValues.StateSuperseded;

    /// <summary>Decides the single next step from the facts gathered so far.</summary>
    internal static PackageDeliveryAction Next(PackageDeliveryFacts facts)
    {
        // A null facts object is a caller error, so it throws rather than being planned around.
        ArgumentNullException.ThrowIfNull(facts);

        // Cancellation is checked before anything else, so a cancelled pull never downloads, polls
        // or restarts, even with corrupt bytes pending.
        if (facts.Cancelled)
        {
            return new PackageDeliveryAction(
                PackageDeliveryStep.Refuse,
                ReasonCode: PackageDeliveryReasonCodes.Cancelled,
                OperatorMessage: "The package download was cancelled.",
                Why: "the caller cancelled");
        }

        // An integrity failure is decided first, because nothing else can be believed
        // about bytes that do not match the digest the server published.
        if (facts.FileHashed && !facts.DigestMatches)
        {
            // Once the consecutive failure count reaches three, the pull ends instead of
            // discarding again. With a verified local copy it runs stale, and otherwise it reports
            // an error.
            return facts.ConsecutiveFailedVerifications >= MaxVerificationAttempts
                ? Ending(
                    facts,
                    reasonCode: PackageDeliveryReasonCodes.PackageCorruptOnArrival,
                    operatorMessage:
                    "The package downloaded from the server did not pass its integrity check, on "
                    + "every attempt. Check the network connection for a proxy that rewrites "
                    + "downloads, then try again.",
                    why: "the downloaded bytes failed their digest on every attempt")
                : new PackageDeliveryAction(
                    PackageDeliveryStep.DiscardAndRestart,
                    Why: "the downloaded bytes did not match the digest the job published");
        }

        // A broken contact says only that the server did not answer this time. It does
        // not say the package is unavailable: the job may already be finished, so an
        // identified job is read again a limited number of times before giving up.
        if (facts.AttemptedContact && !facts.ServerAnswered)
        {
            // The pull can only be resumed if a job id is known. Without a request or with an
            // empty id there is nothing to re-read, so it ends straight away.
            if (facts.JobRequested
                && facts.JobId != Guid.Empty
                && facts.ConsecutiveUnansweredContacts < MaxUnansweredContacts)
            {
                // The waits grow with the count: 1 or 0 gives 2 s, 2 gives 4 s, and 3 gives 8 s.
                // At 4 the limit is reached and the pull ends.
                return new PackageDeliveryAction(
                    PackageDeliveryStep.PollStatusAfter,
                    UnansweredDelay(facts.ConsecutiveUnansweredContacts),
                    Why:
                    $"the server did not answer ({facts.ConsecutiveUnansweredContacts} of "
                    + $"{MaxUnansweredContacts}); re-reading job {facts.JobId:D} rather "
                    + "than declaring an outage");
            }

            // The reason code here is one that RetainsJob keeps, so the job named in the message
            // stays available to a later pull.
            return Ending(
                facts,
                reasonCode: PackageDeliveryReasonCodes.CloudUnreachable,
                operatorMessage: facts.JobRequested && facts.JobId != Guid.Empty
                    ? "The server stopped answering while this package was being produced "
                        + $"(server job {facts.JobId:D}) and no local copy of this layout is "
                        + "available. RenvaTor keeps that job and checks on it the next time "
                        + "this layout is requested; nothing needs to be requested twice."
                    : "The server could not be reached and no local copy of this layout is "
                        + "available. Try again when the server answers.",
                why: "the server did not answer");
        }

        // A package already on the device that matches what the server says it should be
        // is the end of the story, regardless of what the job is doing now.
        if ((IsActiveState(facts.State) || facts.State == PackageJobContractValues.StateReady)
            && facts.Sha256.Length > 0
            && facts.HaveVerifiedLocalPackage
            && string.Equals(facts.LocalPackageSha256, facts.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // This check sits after the integrity and contact checks, so a local match never hides
            // bytes that just failed their digest. A failed or superseded state is not matched
            // here.
            return new PackageDeliveryAction(
                PackageDeliveryStep.CompleteVerified,
                Why: facts.FileHashed && facts.DigestMatches
                    ? "the transferred package matches the digest the job published"
                    : "the package already on this device matches the digest the job published; "
                        + "nothing needs downloading");
        }

        // Only a job that is not active or ready with a matching local copy reaches this point.
        // Every decision below assumes a job was requested.
        if (!facts.JobRequested)
        {
            // The budget counts every request this pull makes, so refusing here is the
            // only place that can keep a server which returns no usable job from being
            // asked forever.
            return facts.JobRequestCount >= MaxJobRequests
                ? Ending(
                    facts,
                    reasonCode: PackageDeliveryReasonCodes.NoUsableJob,
                    operatorMessage:
                    "The server could not deliver a package for this layout after several "
                    + "attempts. Try again shortly; if this repeats, the server log has the "
                    + "detail.",
                    why: "the server would not produce a usable job")
                : new PackageDeliveryAction(
                    PackageDeliveryStep.RequestJob,
                    Why: "no job has been requested for this layout yet");
        }

        // Once a job has been identified its status is read rather than a new job issued.

        if (facts.State.Length == 0)
        {
            // An empty state means no status has been read yet, or it was cleared after a
            // transfer. The status is read before anything is classified.
            return new PackageDeliveryAction(
                PackageDeliveryStep.PollStatusAfter,
                Delay(facts),
                Why: facts.FileHashed && facts.DigestMatches
                    ? "the transfer finished; re-reading the status resource before "
                        + "calling these bytes current"
                    : "a job is running; read its status resource");
        }

        // This stall check comes before the plain active poll. Otherwise an active job would be
        // polled forever and the timeout would never be reached.
        if (IsActiveState(facts.State)
            && facts.SinceStatusChanged >= TimeSpan.FromMinutes(NoProgressTimeoutMinutes))
        {
            // The limit is 15 + 4 = 19 minutes without a change in status.
            return Ending(
                facts,
                reasonCode: PackageDeliveryReasonCodes.NoProgressFromServer,
                operatorMessage:
                "The server has not reported any progress on this package for "
                + $"{NoProgressTimeoutMinutes} minutes. It may still be working on it; try "
                + "again shortly.",
                why: "the server stopped reporting progress");
        }

        if (IsActiveState(facts.State))
        {
            // The server's retry hint is used when it is positive. Zero or a negative value falls
            // back to 2 seconds.
            return new PackageDeliveryAction(
                PackageDeliveryStep.PollStatusAfter,
                Delay(facts),
                Why: $"the job is {facts.State}; re-read the status resource");
        }

        if (facts.State == PackageJobContractValues.StateReady)
        {
            // An empty artifact url cannot be downloaded, so the job is treated like any other
            // inconsistent state and the pull restarts.
            return facts.ArtifactUrl.Length > 0
                ? new PackageDeliveryAction(
                    PackageDeliveryStep.Download,
                    Why: "the job is ready; fetch its artifact")
                : new PackageDeliveryAction(
                    PackageDeliveryStep.DiscardAndRestart,
                    Why: "the job reports ready but carries no artifact url, which the "
                        + "contract cannot produce");
        }

        if (facts.State == PackageJobContractValues.StateSuperseded)
        {
            if (facts.FileHashed && facts.DigestMatches)
            {
                // Bytes that were already verified are kept even though the job was superseded.
                // Running one revision behind is preferred over throwing them away.
                return new PackageDeliveryAction(
                    PackageDeliveryStep.OperateLocalStale,
                    ReasonCode: PackageDeliveryReasonCodes.SupersededDuringTransfer,
                    OperatorMessage:
                    "This layout changed while its package was downloading, so the copy in use "
                    + "is one revision behind. Request it again to pick up the newer one.",
                    Why: "a newer package superseded this job after these bytes were verified");
            }

            // Restarts for a superseded job share the budget of MaxJobRequests, so a layout that
            // keeps changing cannot make this loop forever.
            return facts.JobRequestCount >= MaxJobRequests
                ? Ending(
                    facts,
                    reasonCode: PackageDeliveryReasonCodes.SupersededDuringTransfer,
                    operatorMessage:
                    "This layout is being changed faster than its package can be downloaded. "
                    + "Try again when editing has settled.",
                    why: "the layout kept changing faster than the package could be fetched")
                : new PackageDeliveryAction(
                    PackageDeliveryStep.RequestJob,
                    Why: "a newer package superseded this job; requesting the current one");
        }

        if (facts.State == PackageJobContractValues.StateFailed)
        {
            // The server's own reason code and message take priority. The defaults apply only when
            // either one is null.
            return Ending(
                facts,
                facts.ReasonCode ?? PackageDeliveryReasonCodes.ExportFailed,
                facts.OperatorMessage
                    ?? "The server reported that it could not produce this package and recorded "
                        + $"the failure against server job {facts.JobId:D}. A repeat request is "
                        + "not known to succeed; quote the job id to support.",
                why: "the server reported the job failed");
        }

        // An unrecognised state restarts the pull, and that restart still counts against
        // MaxJobRequests.
        return new PackageDeliveryAction(
            PackageDeliveryStep.DiscardAndRestart,
            Why: $"the job reports the state '{facts.State}', which this build does not classify; "
                + "the local state is discarded and the pull restarts rather than guessing");
    }

    /// <summary>
    /// A zero or negative hint is treated as if no hint was given.
    /// </summary>
    private static double Delay(PackageDeliveryFacts facts) =>
        facts.RetryAfterSeconds <= 0 ? DefaultRetryAfterSeconds : facts.RetryAfterSeconds;

    /// <summary>The wait before the next contact after <paramref name="consecutiveUnansweredContacts"/>.</summary>
    internal static double UnansweredDelay(int consecutiveUnansweredContacts) =>
        Math.Min(
            MaxUnansweredDelaySeconds,
            DefaultRetryAfterSeconds * Math.Pow(2, Math.Max(0, consecutiveUnansweredContacts - 1)));

    /// <summary>
    /// Whether a reason code leaves the server's job for the pull standing, so a later
    /// pull can still resume it.
    /// </summary>
    internal static bool RetainsJob(string? reasonCode) =>
        reasonCode == PackageDeliveryReasonCodes.CloudUnreachable
        || reasonCode == PackageDeliveryReasonCodes.NoProgressFromServer
        || reasonCode == PackageDeliveryReasonCodes.Cancelled;

    /// <summary>
    /// Every terminal outcome goes through this method. A verified local copy turns what would be
    /// an error into stale operation, keeping the given reason code and message.
    /// </summary>
    private static PackageDeliveryAction Ending(
        PackageDeliveryFacts facts,
        string reasonCode,
        string operatorMessage,
        string why) =>
        new(
            facts.HaveVerifiedLocalPackage
                ? PackageDeliveryStep.OperateLocalStale
                : PackageDeliveryStep.Refuse,
            ReasonCode: reasonCode,
            OperatorMessage: operatorMessage,
            Why: why);
}
