/*
 * Holds one validated trigger identity (schedule, slot, optional member) and derives from it a
 * text key and a JSON form. Matches tests an occurrence from the tracker against the same three
 * fields.
 */
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Neutral definition input for a command run started by one committed scheduled occurrence.
/// The key is an exact semantic authored identity, not display text.
/// </summary>
internal sealed class NativeScheduleOperationTrigger
{
    internal NativeScheduleOperationTrigger(
        Guid scheduleId, string slot, Guid? memberId)
    {
        if (scheduleId == Guid.Empty)
            throw new ArgumentException("schedule_operation_trigger_invalid", nameof(scheduleId));
        // Slots start and finish must have no member; every other slot needs a non-empty member.
        // Any other combination, or an unknown slot, throws.
        if (slot is not ("start" or "entry" or "brake" or "finish" or "stop" or "continue" or "release") ||
            memberId.HasValue == (slot is "start" or "finish") || memberId == Guid.Empty)
            throw new ArgumentException("schedule_operation_trigger_invalid", nameof(slot));
        ScheduleId = scheduleId;
        Slot = slot;
        MemberId = memberId;
        Key = KeyOf(scheduleId, slot, memberId);
        AuthoredJson = JsonSerializer.Serialize(new { ScheduleId = scheduleId, Slot = slot, MemberId = memberId });
    }

    internal Guid ScheduleId { get; }
    internal string Slot { get; }
    internal Guid? MemberId { get; }
    internal string Key { get; }
    internal string AuthoredJson { get; }

    /// <summary>
    /// A trigger without a member gets "-" in the last segment, so a start trigger's key ends in
    /// ":start:-".
    /// </summary>
    internal static string KeyOf(Guid scheduleId, string slot, Guid? memberId) =>
        $"schedule-operations:{scheduleId:D}:{slot}:{memberId?.ToString("D") ?? "-"}";

    internal bool Matches(NativeScheduleOperationOccurrence occurrence)
    {
        ArgumentNullException.ThrowIfNull(occurrence);
        return occurrence.ScheduleId == ScheduleId && occurrence.Slot == Slot &&
            occurrence.MemberId == MemberId;
    }
}
