using System.Net.Http.Json;

namespace NorraTia.App.Services.Pairing;

public enum LocalNetworkAccessState
{
    /// <summary>
    /// No runtime permission gate applies on this platform.
    /// </summary>
    PlatformManaged,

    /// <summary>
    /// Runtime access is granted.
    /// </summary>
    Granted,

    /// <summary>
    /// The runtime permission has not been requested yet.
    /// This is distinct from Denied: the user has not chosen yet.
    /// </summary>
    Required,

    /// <summary>
    /// The platform reports that the previously requested local-network access is denied.
    /// </summary>
    Denied,

    /// <summary>
    /// The platform probe failed to give a definite answer at all
    /// (native gateway unavailable, OS error); cannot be claimed either way.
    /// </summary>
    Unavailable,
}

/// <summary>
/// CheckAsync reads the state; RequestAsync asks for access. Required means the user has not chosen
/// yet and Unavailable means the probe gave no answer, so neither may be read as Granted or as
/// Denied.
/// </summary>
public interface ILocalNetworkAccess
{
    Task<LocalNetworkAccessState> CheckAsync(CancellationToken cancellationToken = default);
    Task<LocalNetworkAccessState> RequestAsync(CancellationToken cancellationToken = default);
    Task OpenSettingsAsync(CancellationToken cancellationToken = default);
    /// <summary>
    /// Check this before calling OpenSettingsAsync; false means the platform offers no settings
    /// page to open.
    /// </summary>
    bool CanOpenSettings { get; }
}
