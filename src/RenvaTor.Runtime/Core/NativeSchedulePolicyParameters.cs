/*
 * Defines schedule policy settings as records, each tied to a fixed action name and carrying a
 * free-text reason. Each subtype overrides SameValue to compare only its own setting fields and
 * ignore Reason. Subtypes cover a look-ahead leg count, a start reservation mode, release
 * behaviour flags and a tiered ranking of track classes.
 */
using System;
using System.Collections.Immutable;
using System.Linq;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Record equality would include Reason, so SameValue is the comparison that looks only at the
/// settings.
/// </summary>
public abstract record NativeSchedulePolicyParameters(string Action, string Reason)
{
    public abstract bool SameValue(NativeSchedulePolicyParameters other);
}

public sealed record NativeScheduleLookAheadParameters(int? FixedLegs, string Reason) : NativeSchedulePolicyParameters("schedule.lookAhead", Reason)
{
    public const int MaximumLegs = 4096;
    /// <summary>
    /// A null FixedLegs reads as 0 legs.
    /// </summary>
    public int LookAheadLegs => FixedLegs ?? 0;

    /// <summary>
    /// A null FixedLegs and a FixedLegs of 0 count as different values here, even though both give
    /// LookAheadLegs 0.
    /// </summary>
    public override bool SameValue(NativeSchedulePolicyParameters other) =>
        other is NativeScheduleLookAheadParameters lookAhead && lookAhead.FixedLegs == FixedLegs;
}

public sealed record NativeScheduleStartReservationParameters(string Reserve, string Reason) : NativeSchedulePolicyParameters("schedule.startReservation", Reason)
{
    public const string None = "none";
    public const string Destination = "destination";
    public const string CompletePath = "completePath";

    public static ImmutableArray<string> Values { get; } = ImmutableArray.Create(None, Destination, CompletePath);
    /// <summary>
    /// Reserve is matched exactly, so a value outside Values makes both flags false.
    /// </summary>
    public bool ReserveDestinationAtStart => Reserve == Destination;
    public bool ReserveCompletePath => Reserve == CompletePath;

    public override bool SameValue(NativeSchedulePolicyParameters other) =>
        other is NativeScheduleStartReservationParameters startReservation && startReservation.Reserve == Reserve;
}

public sealed record NativeScheduleReleaseParameters(
    string Variant,
    bool KeepPreviouslyActiveRoutes,
    bool NoEnforcedReleaseOnTermination,
    bool ReleaseDestinationBlock,
    bool ReleaseLastBlock,
    string Reason) : NativeSchedulePolicyParameters("schedule.release", Reason)
{
    public const string AtStopMarker = "atStopMarker";
    public static ImmutableArray<string> Variants { get; } = ImmutableArray.Create(
        AtStopMarker,
        "uponCompleteEntry",
        "smart",
        "smartOrEntry",
        "byOccupancy",
        "entryOffset");

    /// <summary>
    /// True only for the atStopMarker variant when all four flags are off.
    /// </summary>
    public bool AtStopMarkerOnly => Variant == AtStopMarker
        && !KeepPreviouslyActiveRoutes
        && !NoEnforcedReleaseOnTermination
        && !ReleaseDestinationBlock
        && !ReleaseLastBlock;

    public override bool SameValue(NativeSchedulePolicyParameters other) =>
        other is NativeScheduleReleaseParameters release
        && release.Variant == Variant
        && release.KeepPreviouslyActiveRoutes == KeepPreviouslyActiveRoutes
        && release.NoEnforcedReleaseOnTermination == NoEnforcedReleaseOnTermination
        && release.ReleaseDestinationBlock == ReleaseDestinationBlock
        && release.ReleaseLastBlock == ReleaseLastBlock;
}

public sealed record NativeScheduleRouteClassOrderParameters(
    ImmutableArray<ImmutableArray<string>> Tiers,
    string Unclassified,
    string Reason) : NativeSchedulePolicyParameters("schedule.routeClassOrder", Reason)
{
    public const int MaximumClasses = 64;

    public int? Rank(string? trackClass)
    {
        // A null class is ranked under the Unclassified name.
        var actual = trackClass ?? Unclassified;
        // Returns the index of the first tier holding the class: with tiers
        // [["main"],["yard","siding"]], "siding" gives 1, and a class found in no tier gives null.
        for (var index = 0; index < Tiers.Length; index++)
        {
            if (Tiers[index].Contains(actual, StringComparer.Ordinal)) return index;
        }
        return null;
    }

    /// <summary>
    /// Zip stops at the shorter array, so the length check is needed. Order inside a tier matters
    /// too, even though Rank would not change.
    /// </summary>
    public override bool SameValue(NativeSchedulePolicyParameters other) =>
        other is NativeScheduleRouteClassOrderParameters routeClassOrder
        && routeClassOrder.Unclassified == Unclassified
        && routeClassOrder.Tiers.Length == Tiers.Length
        && routeClassOrder.Tiers.Zip(Tiers).All(pair => pair.Item1.SequenceEqual(pair.Item2, StringComparer.Ordinal));
}
