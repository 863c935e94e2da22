/*
 * Turns the account client's current observation into an engine session projection. Only a
 * connected client whose snapshot is signed in produces a signed-in projection, carrying the user
 * id, email and authorized organization id. Any other state produces the signed-out projection.
 * Logout is always refused with an unavailable-operation exception.
 */
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>Adapts the native account client to the native Account page without giving that page any
/// account transport authority or inventing organization data unavailable on this path.</summary>
public sealed class NativeEngineSessionClient(IUserAccountClient account) : IEngineSessionClient
{
    private readonly IUserAccountClient account = account
        ?? throw new ArgumentNullException(nameof(account));

    public Task<EngineSessionProjection> GetSessionAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var observation = account.Current;
        var session = observation.Snapshot;
        // Both checks are needed: a disconnected client counts as signed out even if its last
        // snapshot still says SignedIn.
        if (!observation.IsConnected
            || session.Status != global::RenvaTor.Runtime.Contracts.UserAccountStatus.SignedIn)
        {
            return Task.FromResult(EngineSessionProjection.SignedOut);
        }

        // Display name, organization name and organization list stay empty, and connectivity is
        // fixed at "online" because only connected observations reach this line.
        return Task.FromResult(new EngineSessionProjection(
            IsSignedIn: true,
            UserId: session.UserId,
            Account: session.Email,
            DisplayName: null,
            OrganizationId: session.AuthorizedOrganizationId,
            OrganizationName: null,
            Organizations: [],
            Connectivity: "online"));
    }

    public Task LogoutAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        throw new EngineOperationUnavailableException(
            EngineOperationUnavailableReason.EngineUpdateRequired,
            "auth.logout",
            "Sign out from the Account screen; this head does not end the session from here.");
    }
}
