/*
 * Immutable records hold a local package session and the results of producing, committing and
 * listing sessions, where a null Reason marks success.
 */
using System;
using System.Text.Json;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core;

internal sealed record LocalPackageSession(Guid CreationRequestId, Guid GameplaySessionId, Guid OpsSessionId, Guid LayoutId, string Name, string HostRole, string Era,
    string Status, DateTimeOffset CreatedAtUtc, DateTimeOffset UpdatedAtUtc, DateTimeOffset? CompletedAtUtc, LocalPackageParticipant Participant, string Mode);
internal sealed record LocalPackageSessionResult(LocalPackageSession? Session, string? Reason)
{
    /// <summary>
    /// Acceptance needs both a session and a null reason, so a result carrying neither counts as
    /// rejected.
    /// </summary>
    internal bool Accepted => Session is not null && Reason is null;
}
internal sealed record LocalPackageSessionCommit(bool Changed, LocalPackageSession Current, LocalPackageSession? Previous, long Generation);
internal sealed record LocalPackageSessionList(IReadOnlyList<LocalPackageSession> Sessions, string? Reason)
{
    /// <summary>
    /// Acceptance depends only on Reason being null, so an empty Sessions list still counts as
    /// accepted.
    /// </summary>
    internal bool Accepted => Reason is null;
}
