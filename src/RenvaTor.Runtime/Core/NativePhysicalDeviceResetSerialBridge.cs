/*
 * Describes turnouts targeted by a physical device reset and the outcome of a run; the result
 * pairs progress with the turnouts that finished.
 */
using System.Collections.Immutable;
using System.IO.Ports;
using RenvaTor.Runtime.Contracts;
using NorraTia.Domain.Enums.RenvaTor;

namespace RenvaTor.Runtime.Core;

internal sealed record NativePhysicalDeviceResetTurnout(
    TurnoutIdentity TurnoutId,
    string Name,
    Guid ConnectionId,
    int Address,
    TurnoutPosition Position,
    bool PulseMode,
    int DwellMs,
    bool NormalSweep)
{
    internal int? ExtendedAspect { get; init; }
    internal int ExtendedAddress { get; init; }
    internal string ExtendedAddressing { get; init; }
    internal bool? SendSwitchOff { get; init; }
}

internal sealed record NativePhysicalDeviceResetResult(
    NativePhysicalDeviceResetProgress Progress,
    ImmutableArray<NativePhysicalDeviceResetTurnout> CompletedTurnouts)
{
    /// <summary>
    /// Both phase strings count, so a run that ended with failures still reports as completed.
    /// </summary>
    internal bool Completed => Progress.Phase is "completed" or "completed_with_failures";
    /// <summary>
    /// Starts empty rather than default, so enumerating it never throws.
    /// </summary>
    public ImmutableArray<string> UntrustedTurnoutIds { get; init; } = ImmutableArray<string>.Empty;
}
