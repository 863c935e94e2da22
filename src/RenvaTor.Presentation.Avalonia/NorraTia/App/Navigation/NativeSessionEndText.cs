using System;
using NorraTia.App.Services;
using Contracts = RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Navigation;

/// <summary>An end result becomes a session end value — the server wording first, then the protocol's refusal
/// sentence, then the catalog's failure text.</summary>
internal static class NativeSessionEndText
{
    /// <summary>
    /// A successful end with a missing session id or ops session id reports Guid.Empty for that id.
    /// </summary>
    internal static SessionEndResult Read(Contracts.CloudSessionEndResult result, string operation)
    {
        if (result.Success && result.End is { } end)
            return SessionEndResult.Ok(end.Reason, end.HostLeaseRevoked, end.ParticipantsNotified,
                sessionId: end.SessionId ?? Guid.Empty, opsSessionId: end.OpsSessionId ?? Guid.Empty);
        var detail = result.Detail;
        // Each null source falls through to the next one, and the refusal detail is passed on
        // unchanged so callers can branch on it.
        var message = result.OperatorMessage
            ?? Contracts.SessionEndProtocol.RefusalSentence(detail)
            ?? NativeCatalogFailure.Describe(operation, result.ErrorMessage);
        return SessionEndResult.Fail(detail, message);
    }
}
