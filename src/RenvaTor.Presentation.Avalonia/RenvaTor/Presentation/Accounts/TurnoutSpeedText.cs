/*
 * Turns a turnout speed observation into operator-facing text. Summary gives a one-line status and
 * Details builds a multi-line explanation in a fixed order. Both accept null.
 */
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// Summary formats the ceiling with up to three decimals in invariant culture, so 12.5 reads "12.5"
/// and 15 reads "15".
/// </summary>
public static class TurnoutSpeedText
{
    /// <summary>Presents the turnout speed restriction.</summary>
    public static string Summary(TurnoutSpeedObservation? value) => value is null
        ? "Switch speed rule evidence is unavailable."
        : value.Matched is null ? "Switch speed rules need attention. Positive movement is held."
        : value.MaximumSpeedMph is { } maximum
            ? "Switch speed ceiling: " + maximum.ToString("0.###", CultureInfo.InvariantCulture) + " scale mph."
            : "No switch speed ceiling applies from this rule evaluation.";

    public static string Details(TurnoutSpeedObservation? value)
    {
        // With no observation there are no details, while Summary still reports that evidence is
        // unavailable.
        if (value is null)
            return "";
        // Prefers the display name and tags ids ending "/2" as the second set of points. For
        // example, "West" with an id ending "/2" gives "West (second set of points)". With no name
        // the raw id is shown.
        var point = value.LimitingPointName is { } name
            ? name + (value.LimitingPointId?.EndsWith("/2", StringComparison.Ordinal) == true
                ? " (second set of points)" : "") : value.LimitingPointId;
        // Frog and class lines appear only when their Known flags are set. Missing citations get a
        // placeholder line, and the closing disclaimer is always appended.
        return (point is null ? "" : "Limiting switch: " + point + ".\n")
            + (value.Phase is "approach" ? "Evaluated for the approaching traversal. This does not report a point change.\n"
               : value.Phase is "retained" ? "Retained for this train's traversal until its rear clears." + "\n" : "")
            + (!value.FrogNumberKnown ? "" : value.FrogNumber is { } frog
                ? "Authored frog number: " + frog.ToString(CultureInfo.InvariantCulture) + ".\n"
                : "No authored frog number is available. Any numerical fallback comes from the rule.\n")
            + (!value.OperatingClassKnown ? "" : value.OperatingClass is { } selectedClass
                ? "Authored operating class: " + selectedClass + ".\n"
                : "No operating class has been selected. An applicable class rule requires an exact authored choice.\n")
            + (value.DivergingRoute is { } diverging ? diverging ? "Diverging traversal. " : "Continuing traversal. " : "")
            + (value.FacingPoint is { } facing ? facing ? "Facing-point approach.\n" : "Trailing-point approach.\n" : "")
            + (value.SourceCitations.IsDefaultOrEmpty ? "No matched source citation is available."
               : string.Join("\n", value.SourceCitations))
            + (value.Reason is { } reason ? "\nReason: " + reason + "." : "")
            + "\nThis speed ceiling does not confirm switch alignment or grant movement authority.";
    }
}
