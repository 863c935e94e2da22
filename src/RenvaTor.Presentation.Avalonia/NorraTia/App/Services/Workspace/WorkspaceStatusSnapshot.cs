using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services.Workspace;

/// <summary>
/// A serializable point-in-time view of the desktop workspace state, ready for a phone/browser status panel.
/// <para>
/// Status is read-only metadata. It never advertises raw layout contents, file paths, hardware identifiers, or user-entered filenames. All text was created by the host code.
/// </para>
/// </summary>
public sealed record WorkspaceStatusSnapshot(
    global::RenvaTor.Presentation.Hosting.WorkspaceObservation? Observation,
    bool IsAvailable,
    string Message,
    string? ReasonToken,
    string AuthenticationText,
    string LayoutText)
{
    /// <summary>False until the desktop host has observed a real workspace state.</summary>
    internal static WorkspaceStatusSnapshot Unknown { get; } = new(null, false, "Workspace not observed.", "workspace_unobserved", "Authentication not observed", "Layout not observed");

    internal static WorkspaceStatusSnapshot Unavailable(string reason, global::RenvaTor.Presentation.Hosting.WorkspaceObservation? observation = null) =>
        new(observation, false, "Workspace unavailable. Waiting for observed backend state.", SafeReason(reason), "Authentication not observed", "Layout not observed");

    internal static WorkspaceStatusSnapshot Describe(global::RenvaTor.Presentation.Hosting.WorkspaceObservation? observation)
    {
        if (observation is null)
        {
            return Unknown;
        }
        if (observation.FailureReason is { } failure)
        {
            // "workspace_unobserved" counts as not yet observed rather than unavailable, but the
            // observation is still kept.
            return failure == "workspace_unobserved"
                ? Unknown with { Observation = observation }
                : Unavailable(failure, observation);
        }
        var snapshot = observation.Snapshot;
        if (snapshot is null)
        {
            return Unknown with { Observation = observation };
        }
        WorkspaceProtocol.Validate(snapshot);
        if (snapshot.Phase == WorkspacePhase.Unobserved)
        {
            return Unknown with { Observation = observation };
        }
        if (snapshot.Phase != WorkspacePhase.Ready)
        {
            // A missing reason becomes the generic token. Any reason given is still filtered
            // through SafeReason.
            return Unavailable(snapshot.Reason ?? "workspace_unavailable", observation);
        }
        // Any authentication state other than SignedIn is shown as "Signed out".
        var authText = snapshot.State.Authentication == WorkspaceAuthenticationState.SignedIn ? "Signed in" : "Signed out";
        // Only whether a layout is chosen is shown, never its id.
        var layoutText = snapshot.State.LayoutId is null ? "No layout selected" : "Layout selected";
        return new WorkspaceStatusSnapshot(observation, true, "Workspace observed.", null, authText, layoutText);
    }

    private static string SafeReason(string reason)
    {
        // An empty reason or one longer than 128 characters falls back to the generic token.
        if (reason.Length is < 1 or > 128)
        {
            return "workspace_unavailable";
        }
        foreach (var character in reason)
        {
            // Only lowercase ASCII letters, digits and underscores pass, so "Disk_Full" or
            // "no-layout" become "workspace_unavailable". This keeps paths and typed text out of
            // the status.
            if (character is not ((>= 'a' and <= 'z') or (>= '0' and <= '9') or '_'))
            {
                return "workspace_unavailable";
            }
        }
        return reason;
    }
}
