namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// What to do next. The caller decides whether a job request is SAFE (another one outstanding
/// while ours is still answerable); this states intent and names the code the caller keeps, and
/// says why.
/// </summary>
internal sealed record PackageDeliveryAction(
    PackageDeliveryStep Step,
    double DelaySeconds = 0,
    string? ReasonCode = null,
    string? OperatorMessage = null,
    string Why = "");
