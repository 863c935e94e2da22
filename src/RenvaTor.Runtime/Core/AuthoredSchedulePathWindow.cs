/*
 * Finds the contiguous runs of a schedule's legs that form forward paths and cuts a schedule down
 * to one of them. A run starts at a leg whose origin member allows a forward start and ends at a
 * leg whose target member allows a forward destination. Forward finds these runs. From and
 * StartBlocks filter its windows, or list them, by the block of each starting member.
 * SlicePointToPoint builds on Slice and flags the new end members.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Both indices are inclusive, so the window (2,4) covers 3 legs.
/// </summary>
internal readonly record struct AuthoredSchedulePathWindow(int FirstLegIndex, int LastLegIndex)
{
    internal int LegCount => LastLegIndex - FirstLegIndex + 1;

    internal bool IsWhole(AuthoredScheduleDefinition schedule) =>
        FirstLegIndex == 0 && LastLegIndex == schedule.Legs.Length - 1;

    internal bool Fits(AuthoredScheduleDefinition schedule) =>
        FirstLegIndex >= 0 && LastLegIndex >= FirstLegIndex &&
        LastLegIndex < schedule.Legs.Length;

    internal static ImmutableArray<AuthoredSchedulePathWindow> Forward(AuthoredScheduleDefinition schedule)
    {
        if (schedule.Legs.IsDefaultOrEmpty)
            return ImmutableArray<AuthoredSchedulePathWindow>.Empty;
        var members = new Dictionary<Guid, AuthoredScheduleMember>();
        // TryAdd keeps the first member for a repeated id and ignores later duplicates.
        foreach (var member in schedule.Members)
            members.TryAdd(member.MemberId, member);

        bool Start(int leg) => members.TryGetValue(schedule.Legs[leg].FromMemberId, out var member) && member.StartForward;
        bool Destination(int leg) => members.TryGetValue(schedule.Legs[leg].ToMemberId, out var member) && member.DestinationForward;

        // A schedule with any other type yields at most its whole length, and only when leg 0
        // starts forward and the last leg ends forward.
        if (schedule.Type is not "none")
        {
            return Start(0) && Destination(schedule.Legs.Length - 1) ? [new AuthoredSchedulePathWindow(0, schedule.Legs.Length - 1)] : ImmutableArray<AuthoredSchedulePathWindow>.Empty;
        }

        var windows = ImmutableArray.CreateBuilder<AuthoredSchedulePathWindow>();
        // Every start leg pairs with each destination leg at or after it. For example, starts at
        // legs 0 and 2 with destinations at 1 and 2 give (0,1), (0,2) and (2,2).
        for (var start = 0; start < schedule.Legs.Length; start++)
            if (Start(start))
                for (var destination = start; destination < schedule.Legs.Length; destination++)
                    if (Destination(destination))
                        windows.Add(new AuthoredSchedulePathWindow(start, destination));
        return windows.ToImmutable();
    }

    internal static ImmutableArray<AuthoredSchedulePathWindow> From(
        AuthoredScheduleDefinition schedule,
        Guid blockId)
    {
        var members = new Dictionary<Guid, Guid>();
        foreach (var member in schedule.Members)
            members.TryAdd(member.MemberId, member.BlockId);
        return [.. Forward(schedule).Where(window => members.GetValueOrDefault(schedule.Legs[window.FirstLegIndex].FromMemberId) == blockId)];
    }

    internal static ImmutableArray<Guid> StartBlocks(AuthoredScheduleDefinition schedule)
    {
        var members = new Dictionary<Guid, Guid>();
        foreach (var member in schedule.Members)
            members.TryAdd(member.MemberId, member.BlockId);
        // Empty block ids are dropped, and Distinct keeps first-seen order.
        return [.. Forward(schedule).Select(window => members.GetValueOrDefault(schedule.Legs[window.FirstLegIndex].FromMemberId)).Where(block => block != Guid.Empty).Distinct()];
    }

    internal AuthoredScheduleDefinition Slice(AuthoredScheduleDefinition schedule)
    {
        if (!Fits(schedule))
            throw new InvalidDataException("schedule_window_invalid");
        // A whole-range window returns the same instance; otherwise only the legs are trimmed and
        // every member is kept.
        return IsWhole(schedule)
            ? schedule
            : schedule with
            {
                Legs = [.. schedule.Legs.Skip(FirstLegIndex).Take(LegCount)]
            };
    }

    internal AuthoredScheduleDefinition SlicePointToPoint(AuthoredScheduleDefinition schedule)
    {
        var sliced = Slice(schedule);
        var start = sliced.Legs[0].FromMemberId;
        var destination = sliced.Legs[^1].ToMemberId;
        // Existing flags are kept, and only the new end members gain flags; if both ends are the
        // same member, it gains both.
        return sliced with
        {
            Members = [.. sliced.Members.Select(member => member.MemberId != start && member.MemberId != destination
                ? member
                : member with
                {
                    StartForward = member.StartForward || member.MemberId == start,
                    DestinationForward = member.DestinationForward || member.MemberId == destination
                })]
        };
    }
}
