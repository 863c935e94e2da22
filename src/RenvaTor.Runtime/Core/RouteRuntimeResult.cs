/*
 * Describes an accepted or refused outcome with a reason and lists of transitions, switch requests
 * and releases from the positional constructor. Dispatcher and automation claims, hardware writes,
 * unbound turnout mirrors, drains and a completion flag are set through init. The list properties
 * default to empty arrays, so callers can enumerate them without null checks; the claims stay null
 * unless given.
 */
using NorraTia.Domain.Enums.RenvaTor;
namespace RenvaTor.Runtime.Core;

internal sealed record RouteRuntimeResult(
    bool Accepted,
    string Reason,
    IReadOnlyList<RouteTransition> Transitions,
    IReadOnlyList<ManualSwitchRequest> SwitchRequests,
    IReadOnlyList<RouteReleaseDispatch> Releases)
{
    internal DispatcherRouteClaim? DispatcherClaim { get; init; }

    internal NativeAutomationRouteClaim? AutomationClaim { get; init; }

    internal IReadOnlyList<RouteHardwareWrite> HardwareWrites { get; init; } = Array.Empty<RouteHardwareWrite>();

    internal IReadOnlyList<KeyValuePair<TurnoutIdentity, TurnoutPosition>> UnboundMirrors { get; init; } = Array.Empty<KeyValuePair<TurnoutIdentity, TurnoutPosition>>();

    internal IReadOnlyList<HardwareWriteDrain> RetirementDrains { get; init; } = Array.Empty<HardwareWriteDrain>();

    internal IReadOnlyList<HardwareWriteDrain> WriteDrains { get; init; } = Array.Empty<HardwareWriteDrain>();

    internal bool Completed { get; init; }

    /// <summary>An accepted or refused result with no reason and every list empty.</summary>
    internal RouteRuntimeResult(bool accepted)
        : this(accepted, null!, Array.Empty<RouteTransition>(), Array.Empty<ManualSwitchRequest>(), Array.Empty<RouteReleaseDispatch>())
    {
    }

    /// <summary>
    /// A refusal carries its reason and empty lists, and the init-only extras keep their defaults.
    /// </summary>
    internal static RouteRuntimeResult Refuse(string reason)
        => new(false, reason, Array.Empty<RouteTransition>(), Array.Empty<ManualSwitchRequest>(), Array.Empty<RouteReleaseDispatch>());
}
