using System;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The resolved, owner-local indication of one signal for the current tick: the single value
/// that feeds the glow, the TMS legibility, the SignalSnapshotEvent and the recording.
///
/// Value, not display string: CoarseAspect is the coarsest meaningful class (Clear, LimitedClear,
/// AdvanceApproach, Approach, ApproachLimited, ApproachMedium, Restricting, Stop) mapped
/// exhaustively from the result, so no client has to string-match a localized aspect name.
/// SpeedClass carries Freight/Passenger exactly where there is no fixed MaxSpeed (diverging
/// clear aspects), so the user's class is chosen at display time, not frozen into the value.
/// Appearance separates lamp vocabulary from the coarse track-side class: LimitedClear and
/// AdvanceApproach request their own flashing lamp.
/// </summary>
internal sealed record SignalIndication(
    Guid SignalId,
    string SystemCode,
    SignalCalculationResult Result,
    SignalCoarseAspect CoarseAspect,
    SignalAppearance Appearance,
    bool IsHeld,
    bool IsAbsolute,
    string? SpeedClass)
{
    /// <summary>
    /// Derived from Appearance, so the record cannot show a flash that disagrees with the lamp
    /// vocabulary chosen when it was mapped.
    /// </summary>
    internal bool IsFlashing => Appearance == SignalAppearance.Flashing;
    /// <summary>
    /// Because both flags come from one value they are mutually exclusive, and a Solid appearance
    /// leaves both false.
    /// </summary>
    internal bool IsDark => Appearance == SignalAppearance.Dark;
}

/// <summary>One lamp of a signal head: its position, colour and whether it flashes.</summary>
internal sealed record SignalHeadLamp(
    string Position,
    string Colour,
    bool Flashing);
