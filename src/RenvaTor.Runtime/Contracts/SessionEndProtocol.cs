namespace RenvaTor.Runtime.Contracts;

/// <summary>Ending a session someone else is running. A refusal token is stable and machine-readable, not prose that changes
/// between releases; it is the same sentence reachable from the Sessions screen, the account menu, and the command line.</summary>
public static class SessionEndProtocol
{
    /// <summary>The holder ended its own session.</summary>
    public const string EndedByHolder = "ended_by_holder";

    /// <summary>An organization Owner or Admin ended the session.</summary>
    public const string EndedByOwnerOrAdmin = "ended_by_owner_or_admin";

    /// <summary>The layout's owner ended the session.</summary>
    public const string EndedByLayoutOwner = "ended_by_layout_owner";

    /// <summary>Neither the holder, an organization Owner/Admin, nor the layout's owner.</summary>
    public const string NotAuthorized = "not_authorized_to_end_session";

    /// <summary>
    /// These three refusals tell the user to refresh the list, choose an organization or sign in
    /// before trying again, as their sentences below say.
    /// </summary>
    public const string SessionNotFound = "session_not_found";
    public const string OrganizationContextMissing = "organization_context_missing";
    public const string NoSignedInAccount = "no_signed_in_account";

    /// <summary>The session's live authority would not let go, so nothing was ended: refusal, not force.</summary>
    public const string AuthorityNotRevoked = "session_authority_not_revoked";

    /// <summary>Anything else the service refused.</summary>
    public const string EndRefused = "session_end_refused";

    /// <summary>This station was never offered the control, so it makes no claim at all.</summary>
    public const string EndNotOffered = "session_end_not_offered";

    /// <summary>
    /// The match is ordinal and case-sensitive. A null or unrecognised token is false here and in
    /// IsRefusal, and every token that is true here has a RecordedSentence.
    /// </summary>
    public static bool IsRecordedReason(string token)
        => token == EndedByHolder || token == EndedByOwnerOrAdmin || token == EndedByLayoutOwner;

    /// <summary>
    /// Refusals and recorded reasons never overlap, and every token accepted here has a
    /// RefusalSentence, so a caller that checks this first never gets null back. Keep the two lists
    /// in step when adding a token. Unknown tokens are neither.
    /// </summary>
    public static bool IsRefusal(string token) => token switch
    {
        NotAuthorized or AuthorityNotRevoked or SessionNotFound or OrganizationContextMissing or NoSignedInAccount or EndRefused or EndNotOffered => true,
        _ => false
    };

    /// <summary>The one sentence the stable token stands for, so every surface speaks English from the same place. Any other argument
    /// yields null.</summary>
    public static string? RefusalSentence(string token) => token switch
    {
        NotAuthorized => "This account may not end that session (not_authorized_to_end_session). Its holder, an organization Owner or Admin, or the layout's owner can end it.",
        SessionNotFound => "That session is no longer on the railroad (session_not_found). Refresh the list and try again.",
        OrganizationContextMissing => "This station is not signed in to an organization (organization_context_missing). Choose the organization on the account screen, then try again.",
        NoSignedInAccount => "No account is signed in on this station (no_signed_in_account). Sign in, then try again.",
        AuthorityNotRevoked => "The session's live authority would not let go (session_authority_not_revoked), so nothing was ended. The railroad is still being operated. Try again in a moment.",
        EndRefused => "The service refused to end that session (session_end_refused). Try again in a moment.",
        EndNotOffered => "This station was not told it may end that session (session_end_not_offered). Refresh the list and try again.",
        _ => null
    };

    /// <summary>A success token's sentence, naming who ended it.</summary>
    public static string? RecordedSentence(string token) => token switch
    {
        EndedByHolder => "Ended by the station holding it.",
        EndedByOwnerOrAdmin => "Ended by an organization Owner or Admin.",
        EndedByLayoutOwner => "Ended by the layout's owner.",
        _ => null
    };
}
