/*
 * Puts the native operating-session client behind ISessionCatalog. Listing converts each row into
 * a SessionListItem, turning the status ordinal into an enum name and the richness ordinal into a
 * session kind. Start, resume and complete all feed their backend result through Envelope, and end
 * passes its result to NativeSessionEndText. The two operating actions make no backend call: they
 * only check cancellation and report success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using NorraTia.Domain.Enums;
using NorraTia.Domain.Enums.RenvaTor;
using Contracts = RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Navigation;

public sealed class NativeSessionCatalog : ISessionCatalog
{
    private readonly INativeOperatingSessionClient backend;

    public NativeSessionCatalog(IUserAccountClient account)
    {
        // Construction throws unless the account also implements the operating-session client, so
        // a mismatch shows up when the catalog is built.
        backend = account as INativeOperatingSessionClient
            ?? throw new InvalidOperationException("This backend does not carry operating sessions.");
    }

    const string ListOperation = "catalog.sessions.list";

    public async Task<IReadOnlyList<SessionListItem>> GetActiveSessionsAsync(CancellationToken cancellationToken = default)
    {
        var result = await backend.ListOperatingSessionsAsync(cancellationToken).ConfigureAwait(false);
        if (!result.Success)
        {
            // Signed-out failures give an empty list so a signed-out screen shows no sessions,
            // while every other failure throws with the operation name and backend message.
            if (NativeCatalogFailure.SignedOut(result.ErrorMessage)) return Array.Empty<SessionListItem>();
            throw new NativeCatalogUnavailableException(ListOperation, result.ErrorMessage);
        }
        // A successful call with no snapshot is also read as no sessions.
        if (result.Sessions is not { } snapshot) return Array.Empty<SessionListItem>();
        return snapshot.Sessions.Select(row => new SessionListItem(
            row.Id,
            row.LayoutId,
            row.Name,
            StatusLabel(row.Status),
            row.ActiveParticipantCount,
            row.MaxParticipants,
            row.CurrentShift,
            row.LayoutName,
            null,
            SessionKind(row.Richness),
            row.CanEnd)).ToList();
    }

    /// <summary>
    /// Only the "Arcade" and "OperatingSession" profile names map to a kind, and any other name, or
    /// none, leaves the kind null.
    /// </summary>
    static SessionRichness? SessionKind(int? richness) =>
        Contracts.SimulationOperationsProtocol.ProfileFromRichnessOrdinal(richness) switch
        {
            "Arcade" => SessionRichness.Arcade,
            "OperatingSession" => SessionRichness.OperatingSession,
            _ => null,
        };

    const string StartOperation = "catalog.sessions.start";

    public async Task<StartSessionResult> StartSessionAsync(
        Guid layoutId,
        string layoutName,
        SessionStartOptions? options = null,
        CancellationToken cancellationToken = default)
    {
        // Without options, role and era go to the backend as null; with options, their ToString
        // text is sent.
        var result = await backend.StartOperatingSessionAsync(
            new CloudSessionStartRequest(
                layoutId,
                layoutName,
                options?.Role.ToString(),
                options?.Era.ToString()),
            cancellationToken).ConfigureAwait(false);

        return Envelope(result, StartOperation);
    }

    const string ResumeOperation = "catalog.sessions.resume";

    public async Task<StartSessionResult> ResumeSessionAsync(Guid gameplaySessionId, CancellationToken cancellationToken = default)
    {
        // Resume and complete differ only in the action word sent to the shared lifecycle call.
        var result = await backend.RunSessionLifecycleAsync(
            new CloudSessionLifecycleRequest(gameplaySessionId, "resume"),
            cancellationToken).ConfigureAwait(false);

        return Envelope(result, ResumeOperation);
    }

    const string CompleteOperation = "catalog.sessions.complete";

    public async Task<StartSessionResult> CompleteSessionAsync(Guid gameplaySessionId, CancellationToken cancellationToken = default)
    {
        var result = await backend.RunSessionLifecycleAsync(
            new CloudSessionLifecycleRequest(gameplaySessionId, "complete"),
            cancellationToken).ConfigureAwait(false);
        return Envelope(result, CompleteOperation);
    }

    const string EndOperation = "catalog.sessions.end";

    public async Task<SessionEndResult> EndAsync(Guid gameplaySessionId, CancellationToken cancellationToken = default)
    {
        var result = await backend.EndOperatingSessionAsync(
            new CloudSessionEndRequest(gameplaySessionId), cancellationToken).ConfigureAwait(false);
        return NativeSessionEndText.Read(result, EndOperation);
    }

    public Task<OpsSessionActionResult> BeginOperatingAsync(Guid opsSessionId, CancellationToken cancellationToken = default)
    {
        // This throws OperationCanceledException if cancellation was already requested; otherwise
        // it completes synchronously with Ok.
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(OpsSessionActionResult.Ok());
    }

    public Task<OpsSessionActionResult> ResumeOperatingAsync(Guid opsSessionId, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        return Task.FromResult(OpsSessionActionResult.Ok());
    }

    static StartSessionResult Envelope(CloudSessionAuthorityResult result, string operation)
    {
        // Both the success flag and a session payload are needed, and the fence-pending flag is
        // passed through unchanged.
        if (result.Success && result.Session is { } session)
        {
            return StartSessionResult.Ok(session.SessionId, session.OpsSessionId, session.LayoutId,
                session.AuthorityFencePending);
        }
        // The operator message takes precedence over the session's own error, and whitespace-only
        // text counts as absent; when neither is present the generic described failure is used instead.
        var reason = string.IsNullOrWhiteSpace(result.OperatorMessage) ? result.Session?.Error : result.OperatorMessage;
        // For example, an OperatorMessage of spaces with a null session error leaves reason null,
        // so the text comes from Describe with the backend ErrorMessage.
        return StartSessionResult.Fail(string.IsNullOrWhiteSpace(reason)
            ? NativeCatalogFailure.Describe(operation, result.ErrorMessage)
            : reason);
    }

    /// <summary>
    /// IsDefined guards the cast, so an ordinal with no enum member, such as 99, shows as "Unknown"
    /// instead of a bare number.
    /// </summary>
    static string StatusLabel(int status) => Enum.IsDefined((OperatingSessionStatus)status)
        ? ((OperatingSessionStatus)status).ToString()
        : "Unknown";
}
