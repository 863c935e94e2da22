using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Protocol constants and validation rules for the install milestone
/// exchange. These strings are worker-facing wire values and must not reach
/// operator-visible text directly.
/// </summary>
internal static class InstallMilestoneProtocol
{
    /// <summary>
    /// Milestone names are wire values: renaming one changes what the worker sends and matches on.
    /// </summary>
    internal const string FirstSignIn = "first_sign_in";
    internal const string FirstSession = "first_session";
    internal const string FirstSimulatedMovement = "first_simulated_movement";
    internal const string FirstPhysicalMovement = "first_physical_movement";

    /// <summary>
    /// Reason strings sent back to the worker; Decided lists which of them end retries.
    /// </summary>
    internal const string Invalid = "milestone_invalid";
    internal const string OccurredInFuture = "occurred_in_future";
    internal const string OccurredBeforeInstall = "occurred_before_install";
    internal const string LayoutNotFound = "layout_not_found";
    /// <summary>
    /// install_not_registered is not in Decided, so the worker keeps retrying it.
    /// </summary>
    internal const string InstallNotRegistered = "install_not_registered";

    /// <summary>Every milestone name, in report order.</summary>
    internal static readonly ImmutableArray<string> All = ImmutableCollectionsMarshal.AsImmutableArray(
    [
        FirstSignIn,
        FirstSession,
        FirstSimulatedMovement,
        FirstPhysicalMovement,
    ]);

    /// <summary>
    /// The kernel decided this one-shot; the worker must stop retrying it.
    /// </summary>
    internal static bool Decided(string reason) =>
        reason == Invalid || reason == OccurredInFuture ||
        reason == OccurredBeforeInstall || reason == LayoutNotFound;

    /// <summary>
    /// Which milestones carry click totals: only movements count, not sign-in
    /// or session establishment.
    /// </summary>
    internal static bool CountsClicks(string milestone) =>
        milestone == FirstSimulatedMovement || milestone == FirstPhysicalMovement;

    /// <summary>
    /// A layout reference: none for sign-in, a non-empty Guid for every other
    /// known milestone.
    /// </summary>
    internal static bool Valid(string milestone, Guid? layoutId) =>
        milestone == FirstSignIn
            ? layoutId is null
            : (milestone == FirstSession || milestone == FirstSimulatedMovement ||
               milestone == FirstPhysicalMovement) && layoutId is { } id && id != Guid.Empty;
}
