/*
 * Turns learn-session calls into store requests on the backend's learn client and maps the stored
 * session back into app types. Each public method builds its request inside a lambda and hands it
 * to SendAsync, which runs the shared checks (learn surface present, layout id set, that layout
 * selected with a mount), then calls the lambda with the mount and drains the client afterwards.
 * BeginAsync and GetActiveAsync check the layout id the caller passes; the other three check the
 * layout context's current layout, read again when the request is built. Map and Parse turn the
 * store's strings back into enums, falling back where a name is not known.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums.RenvaTor;

using HardwareLearnCandidateKind = RenvaTor.Runtime.Core.HardwareLearnCandidateKind;

namespace NorraTia.App.Navigation;

/// <summary>
/// The hardware learn review store over the backend's learn routes: a learn session's persisted
/// state (its candidates, the operator's decisions, how it ended) lives with the open layout's
/// files. Every call reads the mount of the account's selected layout; a layout that is not the
/// selected one is not written.
/// </summary>
public sealed class NativeHardwareLearnPersistenceClient : IHardwareLearnPersistenceClient
{
    /// <summary>
    /// Error code reported when the store fails without giving its own message.
    /// </summary>
    private const string StoreFailed = "hardware_learn_store_failed";
    private readonly IUserAccountClient account;
    private readonly ICurrentLayoutContext layout;

    public NativeHardwareLearnPersistenceClient(IUserAccountClient account, ICurrentLayoutContext layout)
    {
        this.account = account ?? throw new ArgumentNullException(nameof(account));
        this.layout = layout ?? throw new ArgumentNullException(nameof(layout));
    }

    /// <summary>
    /// The same type check SendAsync makes first, so when this is false every call fails with the
    /// "does not keep hardware learn reviews" result.
    /// </summary>
    public bool IsAvailable => account is INativeHardwareLearnClient;

    /// <summary>
    /// Mode goes out as its lowercase member name (Passive becomes "passive"), kinds as member
    /// names. SpecifyKind relabels the times as UTC without converting the clock value, so the
    /// offsets sent are always zero.
    /// </summary>
    public Task<HardwareLearnPersistenceResult> BeginAsync(
        Guid learnSessionId,
        Guid layoutId,
        HardwareLearnMode mode,
        IReadOnlyCollection<HardwareLearnCandidateKind> kindFilters,
        decimal confidenceThreshold,
        int durationSeconds,
        DateTime startedAtUtc,
        DateTime expiresAtUtc,
        IReadOnlyCollection<Guid> connectionIds,
        CancellationToken cancellationToken = default) =>
        SendAsync(layoutId, (client, mount) => client.BeginHardwareLearnReviewAsync(
            new HardwareLearnBeginRequest(
                mount,
                layoutId,
                learnSessionId,
                mode.ToString().ToLowerInvariant(),
                [.. kindFilters.Select(kind => kind.ToString())],
                confidenceThreshold,
                durationSeconds,
                new DateTimeOffset(DateTime.SpecifyKind(startedAtUtc, DateTimeKind.Utc)),
                new DateTimeOffset(DateTime.SpecifyKind(expiresAtUtc, DateTimeKind.Utc)),
                [.. connectionIds]),
            cancellationToken), cancellationToken);

    /// <summary>
    /// A successful read with no stored session comes back as Ok with a null session.
    /// </summary>
    public Task<HardwareLearnPersistenceResult> GetActiveAsync(Guid layoutId, CancellationToken cancellationToken = default) =>
        SendAsync(layoutId, (client, mount) => client.ReadHardwareLearnReviewAsync(
            new HardwareLearnScopeRequest(mount, layoutId), cancellationToken), cancellationToken);

    /// <summary>
    /// Candidates are copied field by field into observation inputs; the layout is the one
    /// currently open, not one the caller names.
    /// </summary>
    public Task<HardwareLearnPersistenceResult> RecordObservationsAsync(
        Guid learnSessionId,
        decimal confidenceThreshold,
        IReadOnlyCollection<HardwareLearnCandidate> candidates,
        CancellationToken cancellationToken = default) =>
        SendAsync(OpenLayout(), (client, mount) => client.RecordHardwareLearnObservationsAsync(
            new HardwareLearnObservationsRequest(
                mount,
                OpenLayout(),
                learnSessionId,
                confidenceThreshold,
                [.. candidates.Select(candidate => new HardwareLearnObservationInput(
                    candidate.ConnectionId,
                    candidate.ProtocolId,
                    candidate.Kind,
                    candidate.ProtocolAddress,
                    candidate.CanonicalAddress,
                    candidate.Persistable,
                    candidate.Confidence,
                    candidate.FirstObservedAt,
                    candidate.LastObservedAt,
                    candidate.ObservationCount,
                    [.. candidate.EvidenceSources]))]),
            cancellationToken), cancellationToken);

    /// <summary>
    /// Each decision is sent by its enum member name.
    /// </summary>
    public Task<HardwareLearnPersistenceResult> ApplyDecisionsAsync(
        Guid learnSessionId,
        IReadOnlyCollection<HardwareLearnReviewDecision> decisions,
        CancellationToken cancellationToken = default) =>
        SendAsync(OpenLayout(), (client, mount) => client.ApplyHardwareLearnDecisionsAsync(
            new HardwareLearnDecisionsRequest(
                mount,
                OpenLayout(),
                learnSessionId,
                [.. decisions.Select(decision => new HardwareLearnDecisionInput(
                    decision.CandidateId, decision.Decision.ToString(), decision.DisplayLabel, decision.TargetEntityId))]),
            cancellationToken), cancellationToken);

    /// <summary>
    /// The aborted flag is passed through unchanged to the completion request.
    /// </summary>
    public Task<HardwareLearnPersistenceResult> CompleteAsync(Guid learnSessionId, bool aborted, CancellationToken cancellationToken = default) =>
        SendAsync(OpenLayout(), (client, mount) => client.CompleteHardwareLearnReviewAsync(
            new HardwareLearnCompleteRequest(mount, OpenLayout(), learnSessionId, aborted), cancellationToken), cancellationToken);

    /// <summary>
    /// Guid.Empty when no layout is open, which SendAsync turns into the "Open a layout first"
    /// failure.
    /// </summary>
    private Guid OpenLayout() => layout.Current?.LayoutId ?? Guid.Empty;

    /// <summary>
    /// Shared path for every call: a failed check returns a Fail result before anything is sent. An
    /// exception from send or the files read is not caught and reaches the caller.
    /// </summary>
    private async Task<HardwareLearnPersistenceResult> SendAsync(
        Guid layoutId,
        Func<INativeHardwareLearnClient, Guid, Task<HardwareLearnStoreResult>> send,
        CancellationToken cancellationToken)
    {
        if (account is not INativeHardwareLearnClient client)
        {
            return HardwareLearnPersistenceResult.Fail("This backend does not keep hardware learn reviews.");
        }

        if (layoutId == Guid.Empty)
        {
            return HardwareLearnPersistenceResult.Fail("Open a layout first. Learn reviews belong to the open layout.");
        }

        // The review is written only into the account's selected layout, so a review never lands in
        // another layout's files.
        var files = await account.GetOrganizationFilesAsync(cancellationToken).ConfigureAwait(false);
        // A failed files read, a missing mount and a different selected layout all give the same
        // result. For example, if the caller passes layout A while the account has B selected,
        // nothing is sent.
        if (!files.Success || files.Files.MountId is not { } mount || files.Files.SelectedLayoutId != layoutId)
        {
            return HardwareLearnPersistenceResult.Fail("The open layout changed. Reopen Hardware Setup.");
        }

        HardwareLearnStoreResult result;
        try
        {
            result = await send(client, mount).ConfigureAwait(false);
        }
        finally
        {
            // Runs whether send completed or threw, so the client is drained before either the
            // result or the exception comes back.
            await client.DrainHardwareLearnAsync().ConfigureAwait(false);
        }

        if (!result.Success)
        {
            // A store that did not find the session reports NotFound; any other failure is
            // Unspecified.
            return HardwareLearnPersistenceResult.Fail(
                result.ErrorMessage ?? StoreFailed,
                result.Found ? HardwareLearnPersistenceFailureKind.Unspecified : HardwareLearnPersistenceFailureKind.NotFound);
        }

        return HardwareLearnPersistenceResult.Ok(result.Session is { } session ? Map(session) : null);
    }

    /// <summary>
    /// Unknown names fall back: mode to Passive, kinds to Sensor, session state to Active and
    /// candidate state to Pending. Times come back as UTC DateTimes.
    /// </summary>
    private static PersistedHardwareLearnSession Map(HardwareLearnStoreSession session) =>
        new(
            session.LearnSessionId,
            session.LayoutId,
            Parse(session.Mode, HardwareLearnMode.Passive),
            [.. session.KindFilters.Select(kind => Parse(kind, HardwareLearnCandidateKind.Sensor))],
            session.ConfidenceThreshold,
            session.DurationSeconds,
            [.. session.ConnectionIds],
            Parse(session.State, HardwareLearnSessionState.Active),
            session.StartedAtUtc.UtcDateTime,
            session.ExpiresAtUtc.UtcDateTime,
            session.EndedAtUtc?.UtcDateTime,
            session.CandidatesObserved,
            session.CandidatesAccepted,
            [.. session.Candidates.Select(candidate => new PersistedHardwareLearnCandidate(
                candidate.CandidateId,
                candidate.ConnectionId,
                Parse(candidate.Kind, HardwareLearnCandidateKind.Sensor),
                candidate.ProtocolId,
                candidate.ProtocolAddress,
                candidate.CanonicalAddress,
                candidate.DisplayLabel,
                candidate.Confidence,
                Parse(candidate.State, HardwareLearnCandidateState.Pending),
                candidate.FirstObservedAtUtc.UtcDateTime,
                candidate.LastObservedAtUtc.UtcDateTime,
                candidate.ObservationCount,
                [.. candidate.EvidenceSources],
                candidate.AcceptedAsEntityId))]);

    /// <summary>The stored names are the enums' member names, matched ignoring case; an unknown name reads as the fallback.</summary>
    private static T Parse<T>(string? value, T fallback) where T : struct, Enum =>
        Enum.TryParse<T>(value, ignoreCase: true, out var parsed) && Enum.IsDefined(parsed) ? parsed : fallback;
}
