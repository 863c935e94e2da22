using System.Globalization;

namespace RenvaTor.Presentation.Clock;

/// <summary>
/// Everything the model clock panel says, as data.
/// </summary>
public static class ModelClockText
{
    public const string PauseLabel = "Pause clock";
    public const string ResumeLabel = "Resume clock";
    public const string SetLabel = "Set clock";

    /// <summary>
    /// The editor's confirm action, kept apart from <see cref="SetLabel"/>.
    /// </summary>
    public const string ApplyLabel = "Set";
    public const string CancelLabel = "Cancel";
    public const string EditorTitle = "Set the model clock";

    public const string EditorHint = "Time as HH:mm. Choosing another day moves the clock forward to that day. "
        + "Timetable entries the clock passes on the way run once each, in order.";

    public const string NotPermitted = "Only the dispatcher, the owner of the running layout or the railroad's owner "
        + "can set, pause or resume the model clock.";

    /// <summary>
    /// Who reaches the clock at all: the session owner, a dispatcher or the
    /// railroad's owner. <see cref="Refusal"/> gives the words when a change
    /// is refused.
    /// </summary>
    public static bool MayControl(bool isSessionOwner, string? sessionRole, string? organizationRole) =>
        isSessionOwner
        || string.Equals(sessionRole?.Trim(), "Dispatcher", StringComparison.OrdinalIgnoreCase)
        || string.Equals(organizationRole?.Trim(), "Owner", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The panel's permanent header.
    /// </summary>
    public static string Header(DateTimeOffset time, float ratio, bool running) =>
        "Model time " + time.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture) + ", " + Ratio(ratio)
        + (running ? "" : ", paused");

    /// <summary>
    /// The whole story for the header's tooltip: what the clock says, how it
    /// runs and when.
    /// </summary>
    public static string Tip(DateTimeOffset time, float ratio, bool running, bool advancing)
    {
        var day = time.UtcDateTime.ToString("dddd HH:mm:ss", CultureInfo.InvariantCulture);
        var pace = ratio == 1 ? "one model minute to each real minute" : Number(ratio)
            + " model minutes to each real minute";
        // Advancing takes precedence over the other states; a running clock that is not advancing
        // is explained by a zero rate first, then by the layout not running.
        var state = advancing ? "It is running."
            : !running ? "It is paused. Timetable entries wait until it runs again."
            : ratio == 0 ? "Its rate is zero, so it holds its time."
            : "It runs only while the layout runs.";
        return $"Model time {day}, {pace}. {state}";
    }

    /// <summary>
    /// The rate as <c>n:1</c>; a rate of one is spelled like the others
    /// (<c>1:1</c>).
    /// </summary>
    public static string Ratio(float ratio) => Number(ratio) + ":1";

    /// <summary>
    /// The editor's time entry prefills with the current model time.
    /// </summary>
    public static string TimeInput(DateTimeOffset time) => time.UtcDateTime.ToString("HH:mm", CultureInfo.InvariantCulture);

    /// <summary>
    /// The clock's day in <see cref="Days"/> order (Monday 0 … Sunday 6),
    /// taken from the UTC calendar day.
    /// </summary>
    public static int DayIndex(DateTimeOffset time) =>
        ((int)time.UtcDateTime.DayOfWeek + 6) % 7;

    /// <summary>
    /// The editor's time box as a time of day, or <c>null</c> when the text is
    /// not one. Accepts <c>06:00</c> and <c>6:00</c>.
    /// </summary>
    public static TimeOnly? ParseTime(string? text)
    {
        var value = text?.Trim();
        // Only H:mm or HH:mm is accepted: the colon must be third from the end and the minutes
        // exactly two digits, so "6:5" and "06:000" fail.
        if (value is null || value.Length is not (4 or 5) || value[^3] != ':'
            || !int.TryParse(value.AsSpan(0, value.Length - 3), NumberStyles.None, CultureInfo.InvariantCulture, out var hour)
            || !int.TryParse(value.AsSpan(value.Length - 2), NumberStyles.None, CultureInfo.InvariantCulture, out var minute)
            || hour > 23 || minute > 59)
        {
            return null;
        }
        return new TimeOnly(hour, minute);
    }

    /// <summary>
    /// The moment the editor means: the chosen weekday (Monday 0 … Sunday 6)
    /// on or after the clock's current day, at the typed time.
    /// </summary>
    public static DateTimeOffset Target(DateTimeOffset current, TimeOnly time, int dayIndex)
    {
        // An index outside 0 through 6 is a caller error and throws rather than wrapping.
        if (dayIndex is < 0 or > 6)
        {
            throw new ArgumentOutOfRangeException(nameof(dayIndex));
        }
        var date = current.UtcDateTime.Date;
        // The clock only ever moves forward to the chosen weekday: choosing today gives 0 days
        // ahead, and from Wednesday (2), Monday (0) gives (0 - 2 + 7) % 7 = 5 days.
        var ahead = (dayIndex - DayIndex(current) + 7) % 7;
        // Choosing today at an earlier time yields a moment before the current time; this method
        // does not roll it forward a week.
        return new DateTimeOffset(date.AddDays(ahead), TimeSpan.Zero).Add(time.ToTimeSpan());
    }

    /// <summary>
    /// Which words the refusal token means for someone whose clock
    /// was not set.
    /// </summary>
    public static string Refusal(string? token) => token switch
    {
        "model_clock_not_permitted" => NotPermitted,
        "model_clock_time_invalid" => "Enter the time as HH:mm, like 06:00, and a rate from 1 to 60.",
        "simulation_clock_changed" or "physical_startup_changed" or "simulation_clock_revision_conflict"
            => "The clock changed before your change arrived. Look at the clock again and choose again.",
        "simulation_clock_invalid" or "simulation_clock_time_invalid" or "simulation_clock_ratio_invalid"
        or "simulation_clock_command_invalid" or "simulation_request_invalid"
            => "That time or rate was not accepted. Enter the time as HH:mm and a rate from 1 to 60.",
        "simulation_session_paused" or "simulation_clock_paused"
            => "The layout is paused. Resume it before resuming its clock. You can still set the time and rate while it is paused.",
        "simulation_scope_changed" or "simulation_session_changed"
            => "The railroad changed. Look at the board again before changing the clock.",
        "simulation_clock_retired" or "simulation_session_ended" or "episode_runtime_retired"
            => "The clock belongs to a run that has ended. Start running the layout to use it.",
        "episode_context_save_required"
            => "The railroad must be saved before its clock can run again. Save it, then resume the clock.",
        "native_physical_observation_failed"
            => "The physical railroad stopped reporting, so the clock can only be paused until the command station reports again.",
        "native_physical_authority_changed"
            => "Another computer is running this layout now, so its clock was not changed here.",
        "account_busy" or "simulation_busy"
            => "RenvaTor was finishing another action, so the clock was not changed. Choose again.",
        "model_clock_unavailable" or "simulation_unavailable" or null
            => "The layout is not running, so it has no model clock to change. Start running the layout first.",
        _ => "The clock was not changed. The railroad said " + token + ".",
    };

    /// <summary>
    /// Up to two places, trailing zeros and the point dropped, so a rate is
    /// not spelled as the nearest binary float's shortest round trip.
    /// </summary>
    private static string Number(float value) => ((decimal)value).ToString("0.##", CultureInfo.InvariantCulture);

    /// <summary>
    /// The editor's day picker, in this order, short labels, no
    /// culture-dependent reading.
    /// </summary>
    public static IReadOnlyList<string> Days { get; } = ["Mon", "Tue", "Wed", "Thu", "Fri", "Sat", "Sun"];
}
