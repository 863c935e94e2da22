using System.Diagnostics.CodeAnalysis;

namespace NorraTia.App.Navigation;

/// <summary>
/// The desktop session's state-plane identity: the session revision, the workspace runtime generation, the
/// loaded or created survey's layout identifier, and the desktop authentication revision. A change in any
/// component means the UI has moved to a different session, survey, or authority.
/// </summary>
/// <param name="Revision">The session revision.</param>
/// <param name="RuntimeGeneration">The workspace runtime generation.</param>
/// <param name="LayoutId">The current survey's layout identifier, or null when no survey has been loaded.</param>
/// <param name="AuthenticationRevision">The desktop authentication revision.</param>
public sealed record DesktopScope(long Revision, Guid RuntimeGeneration, Guid? LayoutId, long AuthenticationRevision);

/// <summary>
/// The read-only supplier of the live <see cref="DesktopScope"/> for the desktop session, so an outbound command
/// can stamp its expected scope.
/// </summary>
public interface IDesktopScopeSource
{
    /// <summary>The desktop session's current authenticated scope.</summary>
    DesktopScope Current { get; }

    /// <summary>
    /// Attempts to capture the current scope. Unlike <see cref="Current"/>, it does not throw when no
    /// authenticated scope exists yet.
    /// </summary>
    /// <param name="scope">The current scope when available.</param>
    /// <returns><c>true</c> only when an authenticated scope is available.</returns>
    bool TryCapture([NotNullWhen(true)] out DesktopScope? scope)
    {
        // This is a default body, so an implementation only has to supply Current.
        try
        {
            scope = Current;
            // Current is declared non-null, yet a null result is still reported as false rather
            // than as a successful capture.
            return scope is not null;
        }
        catch (DesktopScopeUnavailableException)
        {
            // Only the unavailable-scope exception becomes false. Any other exception from Current
            // propagates to the caller.
            scope = null;
            return false;
        }
    }
}

/// <summary>A product-state boundary where no authenticated desktop scope exists yet.</summary>
public sealed class DesktopScopeUnavailableException : InvalidOperationException
{
    /// <summary>Initializes the fault with its code as the message.</summary>
    public DesktopScopeUnavailableException()
        : base("workspace_unavailable")
    {
    }
}
