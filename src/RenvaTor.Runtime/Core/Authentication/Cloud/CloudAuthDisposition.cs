namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// How one exchange with the cloud service ended. Uncertain and Unavailable leave the outcome
/// unknown to the caller; the rest are answers the service gave or the device decided.
/// </summary>
internal enum CloudAuthDisposition
{
    /// <summary>The service answered with the data asked for.</summary>
    Observed,

    /// <summary>A sign-in or token exchange issued a grant.</summary>
    Granted,

    /// <summary>The request was accepted and its local follow-up completed.</summary>
    Accepted,

    /// <summary>The local clean-up after an exchange completed.</summary>
    Completed,

    /// <summary>The service refused the request.</summary>
    Rejected,

    /// <summary>The grant or session was revoked by the service.</summary>
    Revoked,

    /// <summary>The sign-in needs a second factor before a grant is issued.</summary>
    MfaRequired,

    /// <summary>The service answered with a payload the contract refuses.</summary>
    InvalidPayload,

    /// <summary>The service could not be reached or asked to be tried later.</summary>
    Unavailable,

    /// <summary>The request may or may not have taken effect.</summary>
    Uncertain,

    /// <summary>The caller canceled before the request was sent.</summary>
    Canceled,
}
