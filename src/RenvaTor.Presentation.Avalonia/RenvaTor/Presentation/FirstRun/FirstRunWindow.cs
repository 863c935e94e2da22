using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.FirstRun;

/// <summary>
/// One milestone row in the First run window. <paramref name="When"/> is the
/// time the milestone was reached, shown in the report's time zone, or
/// "Not yet" when it is not on record.
/// </summary>
public sealed record FirstRunLine(string Milestone, string Title, bool Reached, string When, string Elapsed,
    string Clicks, string Sent);

/// <summary>
/// The whole First run window in one immutable value.
/// </summary>
public sealed record FirstRunReport(string Summary, IReadOnlyList<FirstRunLine> Lines, int? ClicksToFirstMovement,
    TimeSpan? TimeToFirstMovement);
