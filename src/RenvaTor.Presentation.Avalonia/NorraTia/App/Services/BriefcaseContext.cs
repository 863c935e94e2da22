using System.Text.Json;
using NorraTia.Domain.Enums;

namespace NorraTia.App.Services;

/// <summary>
/// Application-level boundary for the Briefcase session: whether one is
/// mounted, which one, and the network posture.
/// </summary>
public interface IBriefcaseContext
{
    bool IsMounted { get; }
    BriefcaseInfo? Current { get; }
    event EventHandler? Changed;
    void Mount(BriefcaseInfo briefcase);
    void Clear();
    /// <summary>
    /// The default is a no-op, so an implementation that overrides neither this nor IsOnline stays
    /// online and IsDisconnected then depends only on the role.
    /// </summary>
    void SetOnline(bool online) { }

    /// <summary>
    /// Explicit transport availability. Defaults to online.
    /// </summary>
    bool IsOnline => true;

    /// <summary>True while a Briefcase is mounted.</summary>
    bool IsOperatingLocally => IsMounted;

    /// <summary>
    /// True for an air-gapped Briefcase or when the network signal is false.
    /// </summary>
    bool IsDisconnected => Current?.Role == BriefcaseRole.AirGapped || !IsOnline;
}

/// <summary>
/// Immutable metadata describing a loaded train package.
/// </summary>
/// <param name="OrganizationId">Organization the package is licensed for.</param>
/// <param name="LayoutId">Layout the package belongs to.</param>
/// <param name="LayoutName">Display name of the layout.</param>
/// <param name="FilePath">Path to the loaded package on disk.</param>
/// <param name="ExportedAtUtc">When the package was exported.</param>
/// <param name="SizeBytes">Package size on disk.</param>
/// <param name="MaxOfflineDays">Offline grace window allowed by the package license.</param>
/// <param name="LicenseExpiresAtUtc">Explicit license expiry, when one was captured.</param>
public sealed record BriefcaseInfo(
    Guid OrganizationId,
    Guid? LayoutId,
    string? LayoutName,
    string FilePath,
    DateTimeOffset ExportedAtUtc,
    long SizeBytes,
    int MaxOfflineDays = 30,
    DateTimeOffset? LicenseExpiresAtUtc = null)
{
    /// <summary>
    /// The verified signed-package identity, when a caller populated it.
    /// </summary>
    public BriefcaseSignedPackageIdentity? SignedPackageIdentity { get; init; }

    /// <summary>
    /// SHA-256 of the encrypted package file, distinct from
    /// <see cref="PackageSha256"/>.
    /// </summary>
    public string? EncryptedPayloadSha256 { get; init; }

    /// <summary>
    /// The role this Briefcase serves.
    /// </summary>
    public BriefcaseRole Role { get; init; }

    /// <summary>
    /// True when this package is the engine's local serving projection.
    /// </summary>
    public bool EngineProjected { get; init; } = false;

    /// <summary>
    /// SHA-256 of the primary package file; null when it was not computed.
    /// </summary>
    public string? PackageSha256 { get; init; }

    /// <summary>
    /// The operating window this Briefcase was exported for; null when none
    /// was stamped.
    /// </summary>
    public string? OperatingWindow { get; init; }

    /// <summary>
    /// Roles this Briefcase grants access to; empty by default.
    /// </summary>
    public IReadOnlyList<string> SupportedRoles { get; init; } = [];

    /// <summary>
    /// Whether desktop access is allowed; true by default.
    /// </summary>
    public bool DesktopAccessAllowed { get; init; } = true;

    /// <summary>
    /// The licence expiry plus the offline grace window, capped at
    /// <see cref="DateTimeOffset.MaxValue"/>. Falls back to
    /// <see cref="ExportedAtUtc"/> when no explicit licence expiry was captured.
    /// </summary>
    public DateTimeOffset GraceExpiresAtUtc
    {
        get
        {
            DateTimeOffset anchorUtc;
            // An explicit licence expiry always wins; without one, the window runs from the export
            // time, so with the default 30 days a package exported 10 days ago has 20 days of
            // grace left.
            if (LicenseExpiresAtUtc.HasValue)
                anchorUtc = LicenseExpiresAtUtc.GetValueOrDefault();
            else
                anchorUtc = ExportedAtUtc;

            // AddDays past DateTimeOffset.MaxValue throws ArgumentOutOfRangeException, so the
            // anchor is compared against the latest instant that can still take the full window,
            // and anything later saturates to MaxValue.
            DateTimeOffset max = DateTimeOffset.MaxValue.AddDays(-MaxOfflineDays);
            if (anchorUtc < max)
            {
                return anchorUtc.AddDays(MaxOfflineDays);
            }

            return DateTimeOffset.MaxValue;
        }
    }

    /// <summary>Whole days of grace remaining at the given instant, never negative.</summary>
    public int DaysRemaining(DateTimeOffset nowUtc)
    {
        // Ceiling counts a partial day as a whole one, so 1.2 days left reports 2; once the window
        // has passed, the negative span is clamped to 0.
        return (int)Math.Max(0, Math.Ceiling((GraceExpiresAtUtc - nowUtc).TotalDays));
    }

    /// <summary>True while the package is still inside its grace window.</summary>
    public bool IsWithinGrace(DateTimeOffset nowUtc)
    {
        // The bound is inclusive, so at the exact expiry instant the package is still within grace
        // while DaysRemaining already reports 0.
        return nowUtc <= GraceExpiresAtUtc;
    }
}
