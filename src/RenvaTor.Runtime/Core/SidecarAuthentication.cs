/*
 * Issues signed pairing responses for sidecar clients. PairLocal mints a new identity, Refresh
 * reissues a verified token's identity with stale session bindings stripped, and both go through
 * Issue, which signs it and builds the response. Whether a role is attested depends on a shared
 * role epoch. RevokeRoleGrants bumps that epoch, so identities stamped earlier stop attesting when
 * they are next issued.
 */
using NorraTia.RenvaTor.Contracts;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

internal sealed class SidecarAuthentication(
    SidecarJwtSigner signer,
    Func<SessionAuthoritySnapshot> currentSession,
    string build,
    TimeProvider? timeProvider = null)
{
    private SidecarJwtSigner signer = signer;
    private Func<SessionAuthoritySnapshot> currentSession = currentSession;
    private string build = build;
    private readonly TimeProvider clock = timeProvider ?? TimeProvider.System;
    /// <summary>
    /// Starts at 1, so identities given epoch 0 never match it.
    /// </summary>
    private int roleEpoch = 1;
    private static bool IsBindable(string role) => PairingContract.IsCanonicalCrewRoleName(role) ||
        role.Equals("Switchman", StringComparison.OrdinalIgnoreCase) ||
        role.Equals("Hostler", StringComparison.OrdinalIgnoreCase) ||
        role.Equals("tower", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Eligible roles are bindable ones other than Brakeman, Fireman and board-session roles.
    /// </summary>
    private static bool IsAttestationRole(string role) => IsBindable(role) && !role.Equals("Brakeman", StringComparison.OrdinalIgnoreCase) &&
        !role.Equals("Fireman", StringComparison.OrdinalIgnoreCase) && !PairingContract.IsBoardSessionRole(role);

    internal PairResponse PairLocal(string display, string requestedRole)
    {
        // An unbindable role becomes empty, with role expiry and epoch 0. A bound role expires
        // 43200 seconds on: at now 1000 it expires at 44200.
        var role = IsBindable(requestedRole) ? requestedRole : "";
        var now = clock.GetUtcNow().ToUnixTimeSeconds();
        return Issue(new SidecarIdentity(Guid.NewGuid().ToString("N"), "WebUser", display, role,
            role.Length == 0 ? 0 : now + 43200, role.Length == 0 ? 0 : Volatile.Read(ref roleEpoch), "", 0, ""));
    }

    /// <remarks>Session, lease and train bindings are kept only while the current session still matches them; otherwise they are cleared before the new token is issued.</remarks>
    internal PairResponse Refresh(SidecarToken verified)
    {
        var identity = verified.Identity;
        // An identity with no session, lease or train binding is reissued unchanged, without
        // reading the session.
        if (identity.SessionId.Length > 0 || identity.LeaseGeneration > 0 || identity.TrainId.Length > 0)
        {
            var session = currentSession();
            var sessionBound = Guid.TryParse(identity.SessionId, out var recordedSession) &&
                recordedSession != Guid.Empty &&
                identity.LeaseGeneration > 0 && IsBindable(identity.Role);
            var trainBound = Guid.TryParse(identity.TrainId, out var recordedTrain);
            // Board-session roles must carry the empty train GUID, and other roles a non-empty
            // one; a train id that does not parse fails trainBound.
            var trainMatches = PairingContract.IsBoardSessionRole(identity.Role) ? recordedTrain == Guid.Empty : recordedTrain != Guid.Empty;
            // Any mismatch clears all three bindings together. The role and its epoch stay, so
            // attestation is still judged in Issue.
            if (!(sessionBound && trainBound && trainMatches && session.Active &&
                session.SessionId == recordedSession && session.LeaseGeneration == identity.LeaseGeneration))
                identity = identity with { SessionId = "", LeaseGeneration = 0, TrainId = "" };
        }
        return Issue(identity);
    }

    /// <remarks>Holders lose role attestation on their next refresh.</remarks>
    internal void RevokeRoleGrants() => Interlocked.Increment(ref roleEpoch);

    private PairResponse Issue(SidecarIdentity identity)
    {
        var (token, signed) = signer.Sign(identity);
        var now = clock.GetUtcNow().ToUnixTimeSeconds();
        // Attestation needs an eligible role, the current epoch and a future role expiry. A
        // RoleExpires of 0 or less gives an empty expiry string. The subject must parse as a GUID,
        // and empty or unparseable session and train ids become null.
        return new PairResponse(token, DateTimeOffset.FromUnixTimeSeconds(signed.Expires),
            identity.Subject, identity.Origin, 5, identity.Role,
            IsAttestationRole(identity.Role) && identity.RoleEpoch == Volatile.Read(ref roleEpoch) &&
                identity.RoleExpires > now,
            identity.RoleExpires <= 0 ? "" : DateTimeOffset.FromUnixTimeSeconds(identity.RoleExpires).ToString("O"),
            4, 5, build,
            Guid.Parse(identity.Subject), Guid.TryParse(identity.SessionId, out var session) ? session : null,
            identity.LeaseGeneration, Guid.TryParse(identity.TrainId, out var train) ? train : null);
    }
}
