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
    Downloading,
    Verifying,
    Opening,
    Registering,
    Retrying,
    Ready,
    Failed,

    // Other names the head and the backend's trace read for the stages published above, one value per meaning.
    Asking = Requesting,
    Packaging = Preparing,
    Validating = Verifying,
    Installing = Opening,
    Applying = Opening,
    Acknowledging = Registering,
    Installed = Ready,
    Completed = Ready,
}
