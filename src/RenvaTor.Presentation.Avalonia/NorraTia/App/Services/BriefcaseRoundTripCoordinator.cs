using System;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.Services;

/// <summary>
/// Carries the immutable identity of the connected-cache <c>.pelvavan</c>
/// package that actually ran, read once per package and shared by every
/// consumer that needs it.
/// </summary>
public sealed record BriefcaseSignedPackageIdentity(
    Guid OrganizationId,
    Guid LayoutId,
    string PackageNonce,
    DateTimeOffset OriginalExportedAtUtc,
    int ManifestSchemaVersion,
    int StateDataSchemaVersion,
    int ContainerFormatVersion,
    long? BaseLayoutRevision,
    string? EditorialBaseSha256,
    string? RulesSectionSha256,
    Guid? BoundInstallId = null);

/// <summary>
/// The connected-cache round-trip coordinator seam.
/// </summary>
public interface IBriefcaseRoundTripCoordinator
{
    event EventHandler? SyncStateChanged;

    string SyncMessage { get; }
    bool HasPendingSync { get; }
    bool BlocksSessionStart { get; }
    bool IsSyncing { get; }
    string? SyncActionLabel { get; }
    bool CanRetry { get; }
    bool CanDismiss { get; }

    /// <summary>
    /// Defaults to <see langword="false"/> (and, one level up, to
    /// <see cref="RefreshConnectedCacheRefusal"/>'s own message), so an
    /// implementation is "not available" unless it explicitly overrides it.
    /// </summary>
    bool CanRefreshConnectedCache => false;

    /// <summary>
    /// The default returns a refusal message to match CanRefreshConnectedCache being false. An
    /// implementation that overrides one member should override the other so the two agree.
    /// </summary>
    string? RefreshConnectedCacheRefusal() => "connected-cache refresh is not available on this head";

    Task SessionCompletedAsync(Guid sessionId, Guid layoutId, CancellationToken cancellationToken = default);
    Task RetryAsync(CancellationToken cancellationToken = default);
    Task ResetForSignOutAsync(CancellationToken cancellationToken = default);
    void DismissStatus();

    /// <summary>
    /// The default does nothing and completes at once, so awaiting it is harmless. Check
    /// CanRefreshConnectedCache to tell a real refresh from this no-op.
    /// </summary>
    Task RefreshConnectedCacheAsync(CancellationToken cancellationToken = default)
        => Task.CompletedTask;
}
