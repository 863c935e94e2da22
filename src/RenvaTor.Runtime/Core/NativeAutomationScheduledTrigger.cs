using NCrontab;
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The executable meaning of a rule's schedule spec.
/// </summary>
/// <remarks>
/// The clock names where "now" comes from. Wall is the default: UTC
/// instants matched to a five-field cron. Model compares a model minute
/// of day to its written encoding, walking the author's own minute grid
/// rather than the UTC scan, so the wall gate never answers a model spec.
/// Absent a clock is wall. A spec arriving at a version that does not
/// read the clock is refused before it can misfire.
/// </remarks>
internal sealed class NativeAutomationScheduledTrigger
{
    /// <summary>Upper bound on a cron text, chars. Bounds compile and scan cost.</summary>
    internal const int MaximumCronChars = 1024;

    /// <summary>Upper bound on the spec bytes.</summary>
    internal const int MaximumSpecBytes = 16384;

    /// <summary>Minutes in one model day.</summary>
    internal const int MinutesPerDay = 1440;

    /// <summary>The wall clock, the default.</summary>
    internal const string WallClock = "wall";

    /// <summary>The activation's model clock.</summary>
    internal const string ModelClock = "model";

    /// <summary>The refusal a model-clock spec carries to a version that cannot read it.</summary>
    internal const string ClockUnsupported = "automation_rule_trigger_clock_unsupported";

    /// <summary>Five-field matching only. No seconds field, ever.</summary>
    private static readonly CrontabSchedule.ParseOptions FiveField =
        new() { IncludingSeconds = false };

    /// <summary>The day names, Sunday first, as the days array spells them.</summary>
    internal static readonly string[] DayNames = { "Sun", "Mon", "Tue", "Wed", "Thu", "Fri", "Sat" };

    private readonly CrontabSchedule? schedule;

    internal string Clock { get; }

    internal bool IsModelClock => Clock == ModelClock;

    internal string Cron { get; }

    internal int WindowMinutes { get; }

    /// <summary>The written minute of day each model day opens, 0-1439.</summary>
    internal int AtMinute { get; }

    /// <summary>The written period in minutes, or null for once at <see cref="AtMinute"/>.</summary>
    internal int? EveryMinutes { get; }

    /// <summary>The written last minute of day, inclusive; the day sleeps once closed.</summary>
    internal int UntilMinute { get; }

    /// <summary>The operating days as a Sunday-rooted bit mask; all seven when absent.</summary>
    internal int DayMask { get; }

    /// <summary>The one-shot's model month, 1-12, or null; month and day are both or neither.</summary>
    internal int? Month { get; }

    /// <summary>The one-shot's model day of the month, or null.</summary>
    internal int? Day { get; }

    /// <summary>Canonical authored spec.</summary>
    internal string AuthoredJson { get; }

    private NativeAutomationScheduledTrigger(
        string cron,
        int windowMinutes,
        string authored,
        CrontabSchedule compiled)
    {
        Clock = WallClock;
        Cron = cron;
        WindowMinutes = windowMinutes;
        AuthoredJson = authored;
        schedule = compiled;
        // The wall vocabulary's day discipline IS the five field cron's
        // and lives there; the mask is the grid's reading of its own.
        DayMask = 127;
    }

    private NativeAutomationScheduledTrigger(
        int at,
        int? every,
        int until,
        int days,
        int? month,
        int? day,
        string authored)
    {
        Clock = ModelClock;
        Cron = "";
        AtMinute = at;
        EveryMinutes = every;
        UntilMinute = until;
        DayMask = days;
        Month = month;
        Day = day;
        AuthoredJson = authored;
    }

    /// <summary>Reads and validates a trigger spec; throws invalid-data on any defect.</summary>
    internal static NativeAutomationScheduledTrigger Read(string specJson) =>
        Read(specJson, 21);

    /// <summary>The shape check bounded by the reading database's version.</summary>
    /// <remarks>
    /// A spec carrying the clock property arrived from a writer that knows
    /// model time; a database that predates the model clock refuses it
    /// before any reader could misfire off the wall gate. A date refuses the
    /// same way before the minute vocabulary.
    /// </remarks>
    internal static NativeAutomationScheduledTrigger Read(string specJson, int schemaVersion)
    {
        // Empty, whitespace-only and oversized specs are refused before any parse, so a spec over
        // 16384 UTF-8 bytes never reaches the JSON reader.
        if (string.IsNullOrWhiteSpace(specJson)
            || Encoding.UTF8.GetByteCount(specJson) > MaximumSpecBytes)
        {
            throw Invalid();
        }

        // Malformed JSON surfaces as the same invalid-data code as every other defect; the catch
        // below maps JsonException onto it.
        try
        {
            using JsonDocument document = JsonDocument.Parse(specJson);
            JsonElement root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }

            // JsonDocument accepts repeated property names, so duplicates are caught here; without
            // this a later "cron" could silently override an earlier one.
            HashSet<string> seen = new(StringComparer.Ordinal);
            foreach (JsonProperty property in root.EnumerateObject())
            {
                if (!seen.Add(property.Name))
                {
                    throw Invalid();
                }
            }

            string clock = WallClock;
            if (seen.Contains("clock"))
            {
                // A clock property at schema version 21 or below is refused with its own code,
                // even when it says "wall", so an older database never stores a spec it would read
                // as wall time.
                if (schemaVersion < 22)
                {
                    throw new InvalidDataException(ClockUnsupported);
                }

                JsonElement element = root.GetProperty("clock");
                if (element.ValueKind != JsonValueKind.String)
                {
                    throw Invalid();
                }

                clock = element.GetString() switch
                {
                    WallClock => WallClock,
                    ModelClock => ModelClock,
                    _ => throw Invalid(),
                };
            }

            // Any clock other than model, including an absent one, reads the wall vocabulary.
            return clock == ModelClock
                ? ReadModel(root, specJson, schemaVersion)
                : ReadWall(root, seen, specJson);
        }
        catch (JsonException)
        {
            throw Invalid();
        }
    }

    /// <summary>The wall vocabulary: cron over UTC with a match window.</summary>
    private static NativeAutomationScheduledTrigger ReadWall(
        JsonElement root,
        HashSet<string> seen,
        string specJson)
    {
        string? cron = null;
        int? windowMinutes = null;
        foreach (JsonProperty property in root.EnumerateObject())
        {
            if (property.Name.Equals("cron", StringComparison.Ordinal))
            {
                if (property.Value.ValueKind != JsonValueKind.String)
                {
                    throw Invalid();
                }

                cron = property.Value.GetString();
            }
            else if (property.Name.Equals("windowMinutes", StringComparison.Ordinal))
            {
                if (property.Value.ValueKind != JsonValueKind.Number
                    || !property.Value.TryGetInt32(out int window)
                    || window < 0)
                {
                    throw Invalid();
                }

                windowMinutes = window;
            }
            else if (!property.Name.Equals("clock", StringComparison.Ordinal))
            {
                throw Invalid();
            }
        }

        // The count is taken from the unique names, so exactly cron and windowMinutes must be
        // present, plus clock when written; a missing field fails here.
        bool cronShape = seen.Count == (seen.Contains("clock") ? 3 : 2)
            && cron != null
            && windowMinutes.HasValue
            && cron.Length is >= 1 and <= MaximumCronChars;
        // Control characters are refused before NCrontab sees the text.
        if (!cronShape
            || cron!.Any(char.IsControl))
        {
            throw Invalid();
        }

        // TryParse returns null rather than throwing on a bad expression, and the null check keeps
        // that a plain invalid-data refusal.
        CrontabSchedule? compiled = CrontabSchedule.TryParse(cron!, FiveField);
        if (compiled is null)
        {
            throw Invalid();
        }

        return new NativeAutomationScheduledTrigger(cron!, windowMinutes!.Value, specJson, compiled);
    }

    /// <summary>
    /// The model vocabulary: time of day in model time, restricted to the
    /// operating days or to one month and day, with an every minutes period
    /// or one exact minute. A date is refused below the schema version that
    /// reads it, and cannot be combined with operating days.
    /// </summary>
    private static NativeAutomationScheduledTrigger ReadModel(
        JsonElement root,
        string specJson,
        int schemaVersion)
    {
        // Month and day are read only at schema version 34 or later; below it either field throws
        // the date-unsupported code, ahead of the shape checks.
        bool dateSupported = schemaVersion >= 34;
        int? at = null;
        int? every = null;
        int? until = null;
        int dayMask = 0;
        int? month = null;
        int? day = null;
        foreach (JsonProperty property in root.EnumerateObject())
        {
            switch (property.Name)
            {
                case "at":
                    at = TimeOfDay(property.Value);
                    break;
                case "until":
                    until = TimeOfDay(property.Value);
                    break;
                case "everyMinutes":
                    // The period is 1 to 1440, so zero is refused and the modulo in FallsOn never
                    // divides by zero.
                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out int _every)
                        || _every is < 1 or > MinutesPerDay)
                    {
                        throw Invalid();
                    }

                    every = _every;
                    break;
                case "days":
                    // Names are matched case-insensitively but each may appear once; "Mon" and
                    // "mon" together are a duplicate and fail.
                    if (property.Value.ValueKind != JsonValueKind.Array
                        || property.Value.GetArrayLength() is < 1 or > 7)
                    {
                        throw Invalid();
                    }

                    foreach (JsonElement name in property.Value.EnumerateArray())
                    {
                        int bit = 1 << DayIndex(name);
                        if ((dayMask & bit) != 0)
                        {
                            throw Invalid();
                        }

                        dayMask |= bit;
                    }
                    break;
                case "month":
                case "day":
                    if (!dateSupported)
                    {
                        throw new InvalidDataException("automation_rule_trigger_date_unsupported");
                    }

                    if (property.Value.ValueKind != JsonValueKind.Number
                        || !property.Value.TryGetInt32(out int _datePart))
                    {
                        throw Invalid();
                    }

                    if (property.Name == "month")
                    {
                        month = _datePart;
                    }
                    else
                    {
                        day = _datePart;
                    }
                    break;
                // The clock was already checked by Read; it is allowed here but adds nothing.
                case "clock":
                    break;
                default:
                    throw Invalid();
            }
        }

        // A spec needs an "at"; "until" needs a period and may not come before "at".
        if (at is null
            || (until is not null && every is null)
            || (until is not null && until < at))
        {
            throw Invalid();
        }

        if ((month is null) != (day is null))
        {
            throw Invalid();
        }

        // Day is checked against the month's last day, and a date cannot be combined with
        // operating days.
        if (month is int _month
            && (_month is < 1 or > 12
                || day!.Value < 1
                || day.Value > ModelClockDates.LastDay(_month)
                || dayMask != 0))
        {
            throw Invalid();
        }

        // The last minute defaults to "at" itself for a one-shot and to 23:59 for a period, so
        // "at" 06:00 every 30 fires 06:00, 06:30, ... 23:30.
        int last = until ?? (every is null ? at.Value : 1439);
        return new NativeAutomationScheduledTrigger(
            at.Value,
            every,
            last,
            dayMask == 0 ? 127 : dayMask,
            month,
            day,
            specJson);
    }

    /// <summary>Reads a zero-padded 24 clock "HH:mm", 0-1439. A digit grammar, not a culture read.</summary>
    private static int TimeOfDay(JsonElement value)
    {
        string? text = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        // NumberStyles.None refuses signs and spaces, and the length check requires two digits
        // each side: "6:30" fails, "06:30" gives 390.
        if (text is { Length: 5 } && text[2] == ':'
            && int.TryParse(text.AsSpan(0, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int hours)
            && int.TryParse(text.AsSpan(3, 2), NumberStyles.None, CultureInfo.InvariantCulture, out int minutes)
            && hours <= 23
            && minutes <= 59)
        {
            return hours * 60 + minutes;
        }

        throw Invalid();
    }

    private static int DayIndex(JsonElement value)
    {
        string? name = value.ValueKind == JsonValueKind.String ? value.GetString() : null;
        int index = name is null
            ? -1
            : Array.FindIndex(
                DayNames,
                candidate => candidate.Equals(name, StringComparison.OrdinalIgnoreCase));
        // An unknown or non-string day name throws rather than returning -1, so the shift above
        // never gets a negative count.
        return index < 0 ? throw Invalid() : index;
    }

    private static InvalidDataException Invalid() => new("automation_rule_trigger_invalid");

    /// <summary>
    /// Resolves the exact match instant the wall clock tick observed near.
    /// The returned instant is in [observed - window, observed + window]
    /// and matches the cron; a window running past the supported range
    /// clamps at its ends. False when nothing matches inside the window.
    /// Model clock specs do not scan: their grid is model time and
    /// <see cref="Crossings(DateTimeOffset, DateTimeOffset)"/> walks it.
    /// </summary>
    internal bool TryMatch(DateTimeOffset observedTimeUtc, out DateTimeOffset scheduledAtUtc)
    {
        scheduledAtUtc = default;
        // Only UTC offsets are accepted; DateTimeOffset.MinValue is refused since the window would
        // start before any scannable instant.
        if (observedTimeUtc.Offset != TimeSpan.Zero
            || observedTimeUtc == DateTimeOffset.MinValue)
        {
            throw new ArgumentException("automation_rule_trigger_time_invalid", nameof(observedTimeUtc));
        }

        if (schedule is null)
        {
            throw new InvalidOperationException("automation_rule_trigger_clock_model");
        }

        // Windows clamp rather than overflow, so observations near either end of the range still
        // scan what remains.
        DateTimeOffset windowStart = AddMinutesClamped(observedTimeUtc, -WindowMinutes);
        DateTimeOffset windowEnd = AddMinutesClamped(observedTimeUtc, WindowMinutes);
        DateTime startUtc = windowStart.UtcDateTime;
        DateTime endUtc = windowEnd.UtcDateTime;

        // GetNextOccurrence returns strictly after its first argument;
        // start one tick early so a cron match on the window floor counts.
        DateTime scanFrom = startUtc > DateTime.MinValue
            ? startUtc.AddTicks(-1)
            : startUtc;
        bool hasCeiling = endUtc < DateTime.MaxValue;
        DateTime scanThrough = hasCeiling ? endUtc.AddTicks(1) : DateTime.MaxValue;
        // Guards a window collapsed at the lower end, where the one-tick step back was skipped.
        if (scanFrom >= scanThrough)
        {
            return false;
        }

        DateTime next = schedule.GetNextOccurrence(scanFrom, scanThrough);
        // NCrontab returns the end bound itself when nothing matches, so hitting scanThrough means
        // no occurrence; the range test drops the extra tick past endUtc.
        if (next == scanThrough || next < startUtc || next > endUtc)
        {
            return false;
        }

        // With an open ceiling the method itself quietly answers MaxValue
        // once it reaches the scan sentinel; read that as no match rather
        // than a date no observation stands behind.
        if (!hasCeiling && next == DateTime.MaxValue)
        {
            return false;
        }

        var utc = new DateTimeOffset(DateTime.SpecifyKind(next, DateTimeKind.Utc));
        if (utc.Offset != TimeSpan.Zero || utc == DateTimeOffset.MinValue)
        {
            return false;
        }

        scheduledAtUtc = utc;
        return true;
    }

    /// <summary>
    /// The last model minute strictly before the activation's model
    /// reading: the floor a binding begins from, so a reading that falls
    /// exactly on a minute has that minute itself evaluated.
    /// </summary>
    internal static DateTimeOffset LastMinuteBefore(DateTimeOffset modelTime)
    {
        // A reading under one minute has no earlier whole minute to floor to.
        if (modelTime.Offset != TimeSpan.Zero || modelTime.UtcTicks < TimeSpan.TicksPerMinute)
        {
            throw new ArgumentException("automation_rule_trigger_time_invalid", nameof(modelTime));
        }

        // Stepping back one tick makes an exact minute floor to the minute before: 06:30:00.000
        // gives 06:29, while 06:30:10 gives 06:30.
        long moment = modelTime.UtcTicks - 1;
        return new DateTimeOffset(
            moment - moment % TimeSpan.TicksPerMinute,
            TimeSpan.Zero);
    }

    /// <summary>Whether a model minute instant is a match instant of this model spec.</summary>
    internal bool FallsOn(DateTimeOffset modelMinute)
    {
        if (!IsModelClock)
        {
            throw new InvalidOperationException("automation_rule_trigger_clock_wall");
        }

        DateTime local = modelMinute.UtcDateTime;
        if (Month is int month)
        {
            // A date spec ignores the day mask; Month and Day are set together, so Day is non-null
            // here.
            if (local.Month != month || local.Day != Day)
            {
                return false;
            }
        }
        else if ((DayMask & (1 << (int)local.DayOfWeek)) == 0)
        {
            return false;
        }

        int minute = local.Hour * 60 + local.Minute;
        if (minute < AtMinute || minute > UntilMinute)
        {
            return false;
        }

        // A one-shot fires only on "at"; a period fires on "at" plus whole multiples, e.g. at
        // 06:00 every 45 matches 06:45 but not 06:40.
        return EveryMinutes is not int every
            ? minute == AtMinute
            : (minute - AtMinute) % every == 0;
    }

    /// <summary>
    /// Every model minute instant in (throughMinute, lastMinute], at most
    /// one day back from lastMinute, at which the spec falls, oldest first.
    /// </summary>
    internal IEnumerable<DateTimeOffset> Crossings(
        DateTimeOffset throughMinute,
        DateTimeOffset lastMinute)
    {
        if (!IsModelClock)
        {
            throw new InvalidOperationException("automation_rule_trigger_clock_wall");
        }

        // The walk covers at most 1440 minutes ending at lastMinute, so a long catch-up replays at
        // most one day and costs at most 1440 FallsOn checks.
        DateTimeOffset floor = lastMinute.AddMinutes(-(MinutesPerDay - 1));
        DateTimeOffset minute = throughMinute.AddMinutes(1);
        if (minute < floor)
        {
            minute = floor;
        }

        // Iteration is lazy; the checks run only as the caller enumerates.
        for (; minute <= lastMinute; minute = minute.AddMinutes(1))
        {
            if (FallsOn(minute))
            {
                yield return minute;
            }
        }
    }

    /// <summary>"06:30" for the minute of day.</summary>
    internal static string MinuteText(int minute) =>
        $"{minute / 60:00}:{minute % 60:00}";

    /// <summary>Mon..Sun for the operating days, Monday first.</summary>
    internal string DaysText =>
        string.Join(
            ",",
            new[] { 1, 2, 3, 4, 5, 6, 0 }
                .Where(day => (DayMask & (1 << day)) != 0)
                .Select(day => DayNames[day]));

    /// <summary>Adds minutes clamping at the supported range's ends.</summary>
    private static DateTimeOffset AddMinutesClamped(DateTimeOffset utc, int minutes)
    {
        try
        {
            DateTime shifted = utc.UtcDateTime;
            // Adding to the DateTime rather than the offset lets the out-of-range error be caught
            // once and clamped by direction.
            return new DateTimeOffset(
                DateTime.SpecifyKind(shifted.AddMinutes(minutes), DateTimeKind.Utc));
        }
        catch (ArgumentOutOfRangeException)
        {
            return minutes < 0
                ? new DateTimeOffset(DateTime.SpecifyKind(DateTime.MinValue, DateTimeKind.Utc))
                : new DateTimeOffset(DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc));
        }
    }
}
