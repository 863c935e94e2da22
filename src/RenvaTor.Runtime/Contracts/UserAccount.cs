using System;
using System.Text.Json;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// Account is declared non-nullable even when Success is false, so a failed lookup still carries a
/// snapshot.
/// </summary>
public sealed record UserAccountResult(
    bool Success,
    UserAccountSnapshot Account,
    string? ErrorMessage = null);

public static class UserAccountOperating
{
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so SignedIn alone qualifies. PackageOperator also needs a
    /// non-empty UserId and AuthorizedOrganizationId, and returns false if either is absent.
    /// </summary>
    public static bool OperatesLocally(this UserAccountSnapshot account) =>
        account.Status == UserAccountStatus.SignedIn ||
        account.Status == UserAccountStatus.PackageOperator &&
        account.UserId is { } userId && userId != Guid.Empty &&
        account.AuthorizedOrganizationId is { } organizationId && organizationId != Guid.Empty;

    /// <summary>
    /// Organization membership alone must never look like an individual
    /// operating credential. Local work and EULA responses require the cloud
    /// service's explicit package-operator authorization state.
    /// </summary>
    public static bool IsPackageOperator(this UserAccountSnapshot account) =>
        account.Status == UserAccountStatus.PackageOperator;
}

public sealed record UserAccountSnapshot(
    UserAccountStatus Status,
    Guid? UserId = null,
    string? Email = null,
    Guid? AuthorizedOrganizationId = null,
    string? Reason = null,
    bool RemoteLogoutPending = false)
{
    /// <summary>
    /// Monotonic host-owned projection generation. Projections submitted out
    /// of order must not overwrite a newer local account state.
    /// </summary>
    public long Revision { get; init; }
}
