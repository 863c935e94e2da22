namespace RenvaTor.Runtime.Contracts;

/// <summary>The state of the operator's account as the runtime projects it.</summary>
public enum UserAccountStatus
{
    SignedOut,
    SigningOut,
    SignedIn,
    Signed,
    Available,
    Mounted,
    PackageSignedIn,
    LongCached,
    Restoring,
    Uncertain,
    Indeterminate,
    NotPaired,
    PendingAccountAddress,
    SignInRequired,
    ReauthenticationRequired,
    ActionRequired,
    Unauthenticated,
    Refused,
    Rejected,
    Retryable,
    NonRetryable,
    SessionError,
    Error,
    Failed,
    CloudUnavailable,
    Unreachable,
    Unavailable,
    // Names readers wait for, joined to the value published in the same meaning.
    // The account owner publishes a granted sign-in under this name; the host routes and the head read it as SignedIn.
    Authenticated = SignedIn,
    Authorized = SignedIn,
    Active = SignedIn,
    AccountActive = SignedIn,
    Connected = SignedIn,
    Ready = SignedIn,
    CrewSession = SignedIn,
    // A package opened without an account.
    PackageOperator = PackageSignedIn,
    // The renewal that waits for the cloud to take a refresh again.
    Refreshing = ActionRequired,
    // A backend that has settled on no operator.
    Unclaimed = SignedOut,
    // A sign-out whose credential removal is under way.
    PendingRemoval = SigningOut,
}
