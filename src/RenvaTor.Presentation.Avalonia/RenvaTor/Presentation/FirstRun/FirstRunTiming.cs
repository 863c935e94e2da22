using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.FirstRun;

/// <summary>
/// Turns saved milestone rows and saved clicks back into what the First run
/// window says, as a pure fold of the two lists.
/// </summary>
public static class FirstRunTiming
{
    /// <param name="milestones">
    /// Every saved milestone. Order does not matter; the report is in
    /// protocol order.
    /// </param>
    /// <param name="clicks">
    /// Every saved click.
    /// </param>
    /// <param name="zone">
    /// The time zone the report's times are shown in. Every timestamp the
    /// rows hold is UTC.
    /// </param>
    public static FirstRunReport Compute(IReadOnlyList<InstallMilestoneEntry> milestones,
        IReadOnlyList<FirstRunClick> clicks, TimeZoneInfo zone)
    {
        // ToDictionary throws on a repeated milestone name, so each milestone must be saved at
        // most once.
        var byName = milestones.ToDictionary(row => row.Milestone, StringComparer.Ordinal);
        byName.TryGetValue("first_sign_in", out var signIn);
        var start = Start(signIn, clicks);

        // With no Sign in click on record the count is null rather than zero, which the rows show
        // as "Not counted".
        int? ClicksNow(DateTimeOffset at) => start is null
            ? null
            : clicks.Count(click => click.AtUtc >= start.AtUtc && click.AtUtc <= at);

        var lines = new List<FirstRunLine>();
        foreach (var name in InstallMilestonesProtocol.All)
        {
            var title = Title(name);
            if (!byName.TryGetValue(name, out var row))
            {
                lines.Add(new FirstRunLine(name, title, false, "Not yet", "", "", ""));
                continue;
            }

            var when = TimeZoneInfo.ConvertTime(row.OccurredAtUtc, zone);
            // Elapsed is blank when there is no sign-in, "Start" on the sign-in row itself, and
            // otherwise the span from sign-in, which Duration clamps at zero if the row is
            // earlier.
            var elapsed = signIn is null ? "" : name == "first_sign_in" ? "Start"
                : Duration(row.OccurredAtUtc - signIn.OccurredAtUtc);
            var count = ClicksNow(row.OccurredAtUtc);
            // The invariant format keeps month names and AM/PM in English whatever the machine's
            // culture, for example "Mar 4, 9:05:07 PM".
            lines.Add(new FirstRunLine(name, title, true, when.ToString("MMM d, h:mm:ss tt",
                System.Globalization.CultureInfo.InvariantCulture), elapsed,
                count is null ? "Not counted" : count == 1 ? "1 click" : $"{count} clicks", Sent(row)));
        }

        // The first train, simulated or real, whichever came first.
        var firstTrain = new[] { "first_simulated_movement", "first_physical_movement" }
            .Select(byName.GetValueOrDefault)
            .Where(row => row is not null)
            .OrderBy(row => row!.OccurredAtUtc)
            .FirstOrDefault();

        TimeSpan? time = null;
        int? count2 = null;
        string summary;
        if (signIn is null)
        {
            summary = "Nothing yet: time to first train starts when you first sign in on this computer.";
        }
        else if (firstTrain is null)
        {
            summary = "Signed in. Time to first train is measured when a train first moves.";
        }
        else
        {
            // Unlike ClicksAt, this count is not capped at 10000.
            time = firstTrain.OccurredAtUtc - signIn.OccurredAtUtc;
            count2 = ClicksNow(firstTrain.OccurredAtUtc);
            var kind = firstTrain.Milestone == "first_physical_movement"
                ? "a real train" : "a simulated train";
            // Singular and plural are chosen here, so one click reads "in 1 click".
            summary = count2 is { } go
                ? $"First train: {kind} moved {Duration(time.Value)} after signing in, in {go} {(go == 1 ? "click" : "clicks")} from Sign in."
                : $"First train: {kind} moved {Duration(time.Value)} after signing in. Clicks were not counted, because that sign-in came before this version of RenvaTor.";
        }

        return new FirstRunReport(summary, lines, count2, time);
    }

    /// <summary>
    /// Clicks from Sign in up to <paramref name="milestone"/>, capped at
    /// 10000. Null means it is not on record on this computer.
    /// </summary>
    public static int? ClicksAt(IReadOnlyList<InstallMilestoneEntry> milestones,
        IReadOnlyList<FirstRunClick> clicks, string milestone)
    {
        // Names are compared ordinally here too, and the first matching row wins if a name
        // repeats.
        var signIn = milestones.FirstOrDefault(row => row.Milestone == "first_sign_in");
        var reached = milestones.FirstOrDefault(row => row.Milestone == milestone);
        if (reached is null || Start(signIn, clicks) is not { } start)
        {
            return null;
        }
        // Both ends are inclusive: a click at the very moment of the milestone counts.
        return Math.Min(clicks.Count(click => click.AtUtc >= start.AtUtc && click.AtUtc <= reached.OccurredAtUtc), 10000);
    }

    /// <summary>
    /// The click that starts the count: the last Sign in click at or before
    /// the sign-in milestone.
    /// </summary>
    private static FirstRunClick? Start(InstallMilestoneEntry? signIn, IReadOnlyList<FirstRunClick> clicks)
    {
        // Only AccountSubmit clicks at or before the sign-in count, and the latest one is taken,
        // so earlier failed attempts do not inflate the count.
        return signIn is null ? null : clicks.Where(click => click.Control == "AccountSubmit"
            && click.AtUtc <= signIn.OccurredAtUtc).OrderBy(click => click.AtUtc).LastOrDefault();
    }

    /// <summary>
    /// The milestone's title.
    /// </summary>
    public static string Title(string milestone) => milestone switch
    {
        "first_sign_in" => "First sign-in",
        "first_session" => "First session started",
        "first_simulated_movement" => "First simulated train moved",
        "first_physical_movement" => "First real train moved",
        _ => milestone,
    };

    /// <summary>
    /// A span as plain words: seconds, minutes plus seconds, hours
    /// plus minutes, days.
    /// </summary>
    public static string Duration(TimeSpan span)
    {
        // Clock skew can put a milestone before sign-in; a negative span reads as "0 s" rather
        // than a minus sign.
        if (span < TimeSpan.Zero)
        {
            span = TimeSpan.Zero;
        }
        if (span < TimeSpan.FromMinutes(1))
        {
            return $"{(int)span.TotalSeconds} s";
        }
        if (span < TimeSpan.FromHours(1))
        {
            // Whole parts are truncated, not rounded: 90 s reads "1 min 30 s" and 120 s reads "2
            // min".
            return span.Seconds == 0 ? $"{(int)span.TotalMinutes} min" : $"{(int)span.TotalMinutes} min {span.Seconds} s";
        }
        if (span < TimeSpan.FromDays(1))
        {
            return span.Minutes == 0 ? $"{(int)span.TotalHours} h" : $"{(int)span.TotalHours} h {span.Minutes} min";
        }
        // Beyond a day only whole days are shown, so 47 hours reads "1 day".
        int days = (int)span.TotalDays;
        return days == 1 ? "1 day" : $"{days} days";
    }

    /// <summary>
    /// What happened when this computer tried to give NorraTia the row.
    /// </summary>
    private static string Sent(InstallMilestoneEntry row)
    {
        // Any state other than the two known ones, including null, reads as still waiting.
        return row.State switch
        {
            "recorded" => "Sent to NorraTia",
            "refused" => "NorraTia did not take it",
            _ => "Waiting to send",
        };
    }
}
