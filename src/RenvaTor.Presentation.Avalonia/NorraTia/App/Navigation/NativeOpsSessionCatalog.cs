/*
 * Adapts an account client that also implements INativeOpsSessionClient to the app's
 * IOpsSessionCatalog, covering lobby reads, creating, joining, lifecycle actions and ending for
 * operations sessions. The two list reads return an empty list when the failure reason means
 * signed out and throw NativeCatalogUnavailableException for any other failure. Create, join and
 * the lifecycle actions instead return Fail results, with text taken from the operator message,
 * then the payload error, then NativeCatalogFailure.Describe. Blank names and statuses are
 * replaced with fixed display text before they reach the app.
 */
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.RenvaTor.Contracts;

namespace NorraTia.App.Navigation;

// The Join Ops surface's seam, native side: reads, joins, lifecycle actions
// and ends, projected in terms of presentation-core/app values.
public sealed class NativeOpsSessionCatalog : IOpsSessionCatalog
{
    /// <summary>
    /// The start, pause, resume and complete operation names are built at run time in ActionAsync
    /// rather than declared here.
    /// </summary>
    private const string ListOperation = "catalog.opsSessions.list";
    private const string ParticipantsOperation = "catalog.opsSessions.participants";
    private const string CreateOperation = "catalog.opsSessions.create";
    private const string JoinOperation = "catalog.opsSessions.join";
    private const string EndOperation = "catalog.opsSessions.end";

    private readonly global::RenvaTor.Presentation.Accounts.INativeOpsSessionClient backend;

    public NativeOpsSessionCatalog(global::RenvaTor.Presentation.Accounts.IUserAccountClient account)
    {
        // A missing interface fails once, at construction, rather than on each call.
        this.backend = account as global::RenvaTor.Presentation.Accounts.INativeOpsSessionClient
            ?? throw new InvalidOperationException("This backend does not carry multiplayer ops sessions.");
    }

    public async Task<IReadOnlyList<OpsSessionSummary>> ListActiveAsync(
        CancellationToken cancellationToken = default)
    {
        // Unlike the Melraren adapter, these calls are not wrapped, so backend exceptions,
        // cancellation included, reach the caller unchanged.
        var response = await backend.ListOpsSessionsAsync(cancellationToken).ConfigureAwait(false);
        // The signed-out check comes before the general failure check, so a signed-out user sees
        // an empty lobby instead of an exception.
        if (!response.Success && NativeCatalogFailure.SignedOut(response.ErrorMessage))
        {
            return [];
        }

        if (!response.Success)
        {
            throw new NativeCatalogUnavailableException(ListOperation, response.ErrorMessage);
        }

        // A successful reply with no Lobby yields an empty list. Blank names and statuses fall
        // back to "Operations session" and "Active".
        return response.Lobby?.Sessions
            .Select(session => new OpsSessionSummary(
                session.Id,
                string.IsNullOrWhiteSpace(session.SessionName) ? "Operations session" : session.SessionName,
                string.IsNullOrWhiteSpace(session.Status) ? "Active" : session.Status,
                session.LayoutId,
                session.ParticipantCount,
                SessionKind(session.Richness),
                session.CanEnd))
            .ToList()
            ?? [];
    }

    // An unknown or absent richness profile maps to no session kind.
    private static NorraTia.Domain.Enums.RenvaTor.SessionRichness? SessionKind(string? richness)
        => SimulationOperationsProtocol.KnownProfile(richness) switch
        {
            "Arcade" => NorraTia.Domain.Enums.RenvaTor.SessionRichness.Arcade,
            "OperatingSession" => NorraTia.Domain.Enums.RenvaTor.SessionRichness.OperatingSession,
            _ => null,
        };

    /// <summary>
    /// Follows the same order as ListActiveAsync: signed out gives an empty list, any other failure
    /// throws, and success projects the participants.
    /// </summary>
    public async Task<IReadOnlyList<OpsParticipant>> GetParticipantsAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        var response = await backend.ListOpsParticipantsAsync(sessionId, cancellationToken).ConfigureAwait(false);
        if (!response.Success && NativeCatalogFailure.SignedOut(response.ErrorMessage))
        {
            return [];
        }

        if (!response.Success)
        {
            throw new NativeCatalogUnavailableException(ParticipantsOperation, response.ErrorMessage);
        }

        // A blank display name shows as "Operator", while type and authority level pass through
        // unchanged.
        return response.Lobby?.Participants
            .Select(person => new OpsParticipant(
                person.Id,
                string.IsNullOrWhiteSpace(person.DisplayName) ? "Operator" : person.DisplayName,
                person.ParticipantType,
                person.AuthorityLevel))
            .ToList()
            ?? [];
    }

    public async Task<OpsSessionCreateResult> CreateAsync(
        Guid layoutId,
        string sessionName,
        NorraTia.Domain.Enums.RailroadEra? era,
        NorraTia.Domain.Enums.RenvaTor.SessionRichness richness,
        CancellationToken cancellationToken = default)
    {
        // Richness is sent as its integer enum value and era as its enum name, or null when no era
        // is given.
        var response = await backend.CreateOpsSessionAsync(
            new CloudOpsSessionCreateRequest(
                layoutId,
                string.IsNullOrWhiteSpace(sessionName) ? "Operations session" : sessionName,
                (int)richness,
                era?.ToString()),
            cancellationToken).ConfigureAwait(false);
        // A successful reply without a receipt, or with an empty session id, is still reported as
        // a failure.
        return response is { Success: true, Receipt: { } receipt } && receipt.SessionId != Guid.Empty
            ? OpsSessionCreateResult.Ok(receipt.SessionId)
            : OpsSessionCreateResult.Fail(Describe(
                response.OperatorMessage ?? response.Receipt?.Error,
                CreateOperation,
                response.ErrorMessage));
    }

    public async Task<OpsSessionJoinResult> JoinAsync(
        Guid sessionId,
        CancellationToken cancellationToken = default)
    {
        var response = await backend.JoinOpsSessionAsync(
            new CloudOpsSessionJoinRequest(sessionId),
            cancellationToken).ConfigureAwait(false);
        // Join success depends only on the Success flag; any Action payload is used only for its
        // error text.
        return response is { Success: true }
            ? OpsSessionJoinResult.Ok()
            : OpsSessionJoinResult.Fail(Describe(
                response.OperatorMessage ?? response.Action?.Error,
                JoinOperation,
                response.ErrorMessage));
    }

    /// <summary>
    /// The four lifecycle methods differ only in the action word passed to ActionAsync.
    /// </summary>
    public Task<OpsSessionActionResult> StartAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => ActionAsync(sessionId, "start", cancellationToken);

    public Task<OpsSessionActionResult> PauseAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => ActionAsync(sessionId, "pause", cancellationToken);

    public Task<OpsSessionActionResult> ResumeAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => ActionAsync(sessionId, "resume", cancellationToken);

    public Task<OpsSessionActionResult> CompleteAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => ActionAsync(sessionId, "complete", cancellationToken);

    /// <summary>
    /// The raw end reply and the operation name go to NativeSessionEndText.Read, which builds the
    /// SessionEndResult.
    /// </summary>
    public async Task<SessionEndResult> EndAsync(Guid sessionId, CancellationToken cancellationToken = default)
        => NativeSessionEndText.Read(
            await backend.EndOpsSessionAsync(new CloudSessionEndRequest(sessionId), cancellationToken)
                .ConfigureAwait(false),
            EndOperation);

    // One lifecycle route serves every manager action: the lowercase action
    // word is passed through, and the result carries the layout plus whether
    // an authority fence is still pending.
    private async Task<OpsSessionActionResult> ActionAsync(
        Guid sessionId,
        string action,
        CancellationToken cancellationToken)
    {
        // For example, the action "pause" yields the operation name catalog.opsSessions.pause,
        // which is used only for failure text.
        var operation = $"catalog.opsSessions.{action}";
        var response = await backend
            .RunOpsSessionLifecycleAsync(new CloudOpsSessionLifecycleRequest(sessionId, action), cancellationToken)
            .ConfigureAwait(false);
        if (!response.Success)
        {
            return OpsSessionActionResult.Fail(
                Describe(
                    response.OperatorMessage ?? response.Action?.Error,
                    operation,
                    response.ErrorMessage),
                null);
        }

        // A missing Action payload gives Guid.Empty as the layout, and `== true` turns a missing
        // fence flag into false.
        return OpsSessionActionResult.Ok(
            response.Action?.LayoutId ?? Guid.Empty,
            null,
            response.Action?.AuthorityFencePending == true);
    }

    /// <summary>
    /// Blank operator words fall back to the generic described failure, the same rule the Melraren
    /// client uses.
    /// </summary>
    private static string Describe(string? words, string operation, string? reason)
        => string.IsNullOrWhiteSpace(words)
            ? NativeCatalogFailure.Describe(operation, reason)
            : words;
}
