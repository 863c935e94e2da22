namespace RenvaTor.Runtime.Contracts;

/// <summary>The step an organization package acquisition is at; Idle when none runs.</summary>
public enum OrganizationAcquisitionStage
{
    Idle,
    Authorizing,
    VerifyingCachedCopy,
    CheckingForUpdates,
    Queued,
    Preparing,
    Requesting,
    Asking,
    Packaging,
    Downloading,
    Verifying,
    Validating,
    Opening,
    Installing,
    Registering,
    Applying,
    Acknowledging,
    Retrying,
    Installed,
    Ready,
    Completed,
    Failed,
}
