/*
 * Drops the final leg of a "none" schedule when the path finder reports that leg running into a
 * dead end, and hands the dark block back to the caller. The dropped member's destination flags
 * are ORed into the member that becomes the new last stop. A RunToPathFinder is built once per
 * layout definition and reused by DeadEndBlock, Trim, OnlyByHand and Stretch. Stretch takes the
 * block reported by Trim.
 */
using System.Runtime.CompilerServices;
using System.Collections.Immutable;
using System.Runtime.InteropServices;

namespace RenvaTor.Runtime.Core;

internal static class AuthoredScheduleDarkTail
{
    /// <summary>
    /// Keyed by the definition instance, so each finder lives as long as its layout and is released
    /// with it.
    /// </summary>
    private static readonly ConditionalWeakTable<LayoutRuntimeDefinition, RunToPathFinder> Finders = new();
    private static RunToPathFinder Finder(LayoutRuntimeDefinition definition) =>
        Finders.GetValue(definition, static layout => new RunToPathFinder(layout, false));

    internal static Guid? DeadEndBlock(
        LayoutRuntimeDefinition definition,
        AuthoredScheduleDefinition schedule,
        AuthoredScheduleLeg leg)
    {
        // Single throws if a leg's member ID matches no member or several.
        var from = schedule.Members.Single(member => member.MemberId == leg.FromMemberId).BlockId;
        var to = schedule.Members.Single(member => member.MemberId == leg.ToMemberId).BlockId;
        // Yields the leg's destination block only when DeadEndFrom is true for that from/to pair.
        return Finder(definition).DeadEndFrom(from, to) ? to : null;
    }

    internal static AuthoredScheduleDefinition Trim(
        LayoutRuntimeDefinition definition,
        AuthoredScheduleDefinition schedule,
        out Guid? darkBlockId)
    {
        darkBlockId = null;
        // IsDefaultOrEmpty is checked before Length, which would throw on a default array.
        if (schedule.Type != "none"
            || schedule.Legs.IsDefaultOrEmpty
            || schedule.Legs.Length < 2)
        {
            return schedule;
        }

        var terminalLeg = schedule.Legs[schedule.Legs.Length - 1];
        if (DeadEndBlock(definition, schedule, terminalLeg) is not { } deadEndBlock)
        {
            return schedule;
        }

        darkBlockId = deadEndBlock;
        // Example: legs A→B and B→C with C dark; boundary is B, the trimmed schedule keeps only
        // A→B, and B gains C's forward and reverse destination flags.
        var boundary = schedule.Legs[schedule.Legs.Length - 2].ToMemberId;
        var darkMember = schedule.Members.Single(member => member.MemberId == terminalLeg.ToMemberId);
        // The dark member stays in Members; only the leg list is shortened.
        return schedule with
        {
            Legs = schedule.Legs.Slice(0, schedule.Legs.Length - 1),
            Members = ImmutableCollectionsMarshal.AsImmutableArray(schedule.Members
                .Select(member => member.MemberId != boundary
                    ? member
                    : member with
                    {
                        DestinationForward = member.DestinationForward || darkMember.DestinationForward,
                        DestinationReverse = member.DestinationReverse || darkMember.DestinationReverse
                    })
                .ToArray())
        };
    }

    /// <summary>
    /// A one-leg "none" schedule whose only leg runs into a dark dead end cannot be trimmed (that
    /// would leave no leg), so it can only be run by hand.
    /// </summary>
    internal static bool OnlyByHand(LayoutRuntimeDefinition definition, AuthoredScheduleDefinition schedule) =>
        schedule.Type == "none" && schedule.Legs.Length == 1 &&
        DeadEndBlock(definition, schedule, schedule.Legs[0]) is not null;

    /// <summary>
    /// Passes through whatever DarkStretch returns, including null.
    /// </summary>
    internal static IReadOnlySet<Guid>? Stretch(LayoutRuntimeDefinition definition, Guid darkBlockId) =>
        Finder(definition).DarkStretch(darkBlockId);
}
