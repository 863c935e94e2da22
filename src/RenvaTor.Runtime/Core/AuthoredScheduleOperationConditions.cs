/*
 * Holds an authored schedule's named operation list, with tree data and its hash kept beside it,
 * and the fixed set of slot names that operations attach to, with a ranking and label lookup for
 * those slots.
 */
using System;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core
{
    internal sealed record AuthoredScheduleOperationList(string Id, string Name, ImmutableArray<AuthoredScheduleOperation> Actions, System.Text.Json.JsonElement Data, string UnsupportedReason)
    {
        internal NativeAutomationTreeNode Tree { get; init; }
        internal string TreeSha256 { get; init; }
        internal string TreeReason { get; init; }
    }

    internal static class AuthoredScheduleOperationSlot
    {
        internal const string Start = "start";
        internal const string Finish = "finish";
        internal const string Entry = "entry";
        internal const string Brake = "brake";
        internal const string Stop = "stop";
        internal const string Continue = "continue";
        internal const string Release = "release";

        /// <summary>
        /// Gives every known slot a position from 1 (start) to 7 (finish) for ordering; any other
        /// string throws instead of getting a rank.
        /// </summary>
        internal static int Rank(string slot) => slot switch
        {
            Start => 1,
            Continue => 2,
            Entry => 3,
            Brake => 4,
            Release => 5,
            Stop => 6,
            Finish => 7,
            _ => throw new ArgumentOutOfRangeException(nameof(slot))
        };
        /// <summary>
        /// Returns the slot string itself for every input, known or not, so it never throws.
        /// </summary>
        internal static string Label(string slot) => slot switch
        {
            Start => Start,
            Finish => Finish,
            Entry => Entry,
            Brake => Brake,
            Stop => Stop,
            Continue => Continue,
            Release => Release,
            _ => slot
        };
        /// <summary>
        /// Lists the five slots other than start and finish.
        /// </summary>
        internal static ImmutableArray<string> SectionSlots { get; } = [Entry, Brake, Stop, Continue, Release];
    }
}
