namespace RenvaTor.Runtime.Core;

/// <summary>
/// What a package's signed licence allows at one moment.
/// </summary>
public enum PackageLicenseState
{
    /// <summary>The licence predates the desktop claim and says nothing about desktop access.</summary>
    LegacyWithoutDesktopClaim,
    /// <summary>The licence refuses desktop access.</summary>
    WithoutDesktopAccess,
    /// <summary>Desktop access was allowed, but the operating deadline has passed.</summary>
    Expired,
    /// <summary>Desktop access is allowed and the deadline, if any, has not passed.</summary>
    Available
}

/// <summary>
/// The licence evaluated at one moment: its state, whether the operating deadline has passed,
/// whether it claims to be issued more than five minutes in the future, and the deadline itself.
/// </summary>
public sealed record PackageLicenseDisposition(
    PackageLicenseState State,
    bool Expired,
    bool IssuedInFuture,
    DateTimeOffset? OperatingDeadlineUtc);
