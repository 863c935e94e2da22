/*
 * Turns an imported TrainController starting-position report and its rows into the sentences the
 * placement dialogue, health banner and Assign train hints show. Source builds the optional "from
 * …, imported …" fragment, and Summary, ImportedPlacement and AssignHint reuse it, dropping it
 * when it comes back empty. Row and AssignHint turn a row's reason code into plain language
 * through Reason. Every method is a pure static function of its arguments, with no shared state
 * and no required call order.
 */
using System;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Placement;

/// <summary>
/// Wording for the chosen TrainController's imported starting positions.
/// </summary>
public static class StartingPositionText
{
    /// <summary>
    /// Where the report came from and when, or an empty string.
    ///
    /// Both halves are optional: the import can name no file, and a report
    /// can carry no time.
    /// </summary>
    public static string Source(TrainStartingPositionReport? report)
    {
        // A missing report gives an empty fragment, which every caller checks through Length == 0
        // to leave the provenance out.
        if (report is null)
        {
            return string.Empty;
        }

        // A blank or whitespace-only file name counts as no name, so the text never reads "from
        // ".
        var file = string.IsNullOrWhiteSpace(report.SourceFileName)
            ? null
            : report.SourceFileName;
        // A time at or before the Unix epoch counts as no time, the same as a missing one. A real
        // time is shown in local time with an abbreviated month, an unpadded day and a four-digit
        // year, using invariant culture whatever the user's locale.
        var imported = report.ImportedAt is { } time && time > DateTimeOffset.UnixEpoch
            ? time.ToLocalTime().ToString(
                "MMM d, yyyy",
                System.Globalization.CultureInfo.InvariantCulture)
            : null;

        // Both halves give "from {name}, imported {when}", and either one alone gives just its own
        // phrase. With a name such as layout.tcd and no time, the result is "from layout.tcd".
        return (file, imported) switch
        {
            ({ } name, { } when) => $"from {name}, imported {when}",
            ({ } name, null) => $"from {name}",
            (null, { } when) => $"imported {when}",
            _ => string.Empty,
        };
    }

    /// <summary>One report row, for the list in the placement dialogue.</summary>
    public static string Row(TrainStartingPositionRow row, Func<string?, string?>? explainRefusal = null)
    {
        ArgumentNullException.ThrowIfNull(row);

        // These fallbacks keep every status sentence grammatical when the row lacks a block or
        // train name.
        var block = string.IsNullOrWhiteSpace(row.BlockName) ? "its recorded block" : row.BlockName;
        var train = string.IsNullOrWhiteSpace(row.TrainName) ? "A train" : row.TrainName;

        // For "refused", the caller's explainRefusal wording is used only when it is supplied and
        // returns non-null; otherwise the generic refusal text appears. Any other status, such as
        // "needs_review", falls to the last arm with the block and the translated reason.
        return row.Status switch
        {
            "placed" => $"{train} placed in {block}.{Overhang(row)}",
            "ready" => $"{train} was last in {block}. Assign train shows it ready to confirm.",
            "skipped" => $"{train}: {Reason(row.Reason)}",
            "refused" => $"{train} was not placed in {block}. {explainRefusal?.Invoke(row.Reason) ?? "The simulation refused the placement. Place it from the diagram."}",
            _ => $"{train} in {block}: {Reason(row.Reason)}",
        };
    }

    /// <summary>One-line description of the whole report for the health banner.</summary>
    public static string Summary(TrainStartingPositionReport? report)
    {
        if (report is null)
        {
            // Reached only when no report was passed at all; a report with no rows is handled
            // below.
            return "This layout has no TrainController starting positions.";
        }

        var source = Source(report);
        var lead = source.Length == 0
            ? "Starting positions"
            : $"Starting positions {source}";

        // IsDefaultOrEmpty treats a default (uninitialised) array the same as an empty one, so
        // neither case throws.
        if (report.Rows.IsDefaultOrEmpty)
        {
            return report.Skipped.IsDefaultOrEmpty
                ? $"{lead}: none recorded."
                : $"{lead}: none could be read ({report.Skipped.Length} skipped). " +
                  "Re-import the file on the website.";
        }

        // Rows with any other status, such as "ready", count toward none of the three totals. For
        // 3 placed, 1 skipped and 2 needs_review rows, the parts read "3 placed, 1 left where they
        // are, 2 to place yourself".
        var placed = report.Rows.Count(row => row.Status == "placed");
        var left = report.Rows.Count(row => row.Status == "skipped");
        var toPlace = report.Rows.Count(
            row => row.Status is "needs_review" or "refused");
        // "placed" is always listed, even as "0 placed"; the other parts appear only when their
        // count is above zero.
        var parts = new System.Collections.Generic.List<string> { $"{placed} placed" };
        if (left > 0) parts.Add($"{left} left where they are");
        if (toPlace > 0) parts.Add($"{toPlace} to place yourself");

        // The leading space lets this follow the period of the main sentence directly.
        var unread = report.Skipped.IsDefaultOrEmpty
            ? string.Empty
            : $" {report.Skipped.Length} could not be read.";

        // The Assign train instruction is added only when some trains still need placing by hand.
        return $"{lead}: {string.Join(", ", parts)}.{unread}" +
               (toPlace > 0
                  ? " Right-click a block and choose Assign train for each one listed."
                  : string.Empty);
    }

    /// <summary>
    /// The note for a train that the imported starting positions placed in
    /// its current block facing the current way, or <c>null</c> when no row
    /// placed it there.
    /// </summary>
    public static string? ImportedPlacement(
        TrainStartingPositionReport? report,
        Guid trainId,
        Guid? currentBlockId,
        bool facingTowardBlockEnd)
    {
        if (report is null || report.Rows.IsDefaultOrEmpty)
        {
            return null;
        }

        // A row matches only if it names this train and either placed it or skipped it because the
        // saved session already had it there. Its recorded block must equal currentBlockId, so a
        // null current block never matches. FacingEnd must be 1 or 2, with 2 meaning toward the
        // block end and 1 meaning away. The first matching row wins.
        var row = report.Rows.FirstOrDefault(item =>
            item.TrainId == trainId
            && (item.Status == "placed"
                || (item.Status == "skipped"
                    && item.Reason == "starting_position_train_already_placed"))
            && item.BlockNodeId is { } recorded
            && recorded == currentBlockId
            && item.FacingEnd is 1 or 2
            && item.FacingEnd == (facingTowardBlockEnd ? 2 : 1));

        // No matching row means the train's present block or facing does not come from the import,
        // so no note is given.
        if (row is null)
        {
            return null;
        }

        var source = Source(report);
        // The provenance sits in parentheses only when Source produced any text.
        return "Placed from the TrainController import" +
               (source.Length == 0 ? string.Empty : $" ({source})") + ". " +
               "A newer import of the file moves it; placing it yourself replaces it.";
    }

    /// <summary>
    /// What to say about a row the chosen end might place, for a train that has
    /// no placement of its own on this document.
    ///
    /// <para>
    /// When <paramref name="facing"/> is <c>null</c>, the recorded direction is
    /// phrased as one the drawing cannot act on.
    /// </para>
    /// </summary>
    public static string AssignHint(
        TrainStartingPositionRow row,
        TrainStartingPositionReport? report,
        BlockEndOption? facing)
    {
        ArgumentNullException.ThrowIfNull(row);

        var source = Source(report);
        var lead = source.Length == 0 ? "Starting position" : $"Starting position {source}";
        var train = string.IsNullOrWhiteSpace(row.TrainName) ? "a train" : row.TrainName;

        // Rows that need review, were refused or have no resolved train id get no facing
        // suggestion, only the reason text.
        if (row.Status is "needs_review" or "refused" || row.TrainId is null)
        {
            return $"{lead}: {train} was last in this block. {Reason(row.Reason)}";
        }

        // A null facing means the recorded direction matches no end offered on this drawing.
        // Otherwise the facing sentence is lowered so it fits inside this sentence.
        return facing is null
            ? $"{lead}: {train}. Its recorded direction is not a choice on this drawing. " +
              "Choose the direction the front of the train faces."
            : $"{lead}: {train}, {Lower(BlockEndLabels.FacingSentence(facing))}. " +
              "Check the train on the layout, then choose Assign.";
    }

    /// <summary>The report's reason codes in plain language.</summary>
    public static string Reason(string? reason) => reason switch
    {
        null => "Nothing more is needed.",
        "train_position_facing_unproven" => "The imported file does not show which way it faces. " +
                                            "Choose its direction in Assign train.",
        "train_position_orientation_unrecognized" => "The imported file records a direction this version cannot read. " +
                                                     "Choose its direction in Assign train.",
        "starting_position_facing_missing" or "train_position_record_inconsistent" => "No direction was recorded for it. " +
                                                     "Choose its direction in Assign train.",
        "starting_position_block_ends_unordered" or "train_position_block_end_unresolved" => "The recorded direction does not match one " +
                                                     "end of this block's drawing. Choose its direction in Assign train.",
        "starting_position_block_not_on_layout" or "train_position_block_not_on_layout" => "Its recorded block is not on the layout now. " +
                                                     "Place it from the diagram.",
        "starting_position_train_not_on_layout" or "train_position_roster_not_imported" or "train_position_train_excluded" or "train_position_train_not_imported" or "train_position_train_unresolved" or "train_position_vehicle_excluded" => "It is not available to place here. Check that it is on " +
                                                     "the layout's roster, then refresh the layout.",
        "starting_position_train_listed_twice" => "It has more than one starting position. Place it from the diagram.",
        "starting_position_train_already_placed" => "Left where the saved session had it.",
        "starting_position_train_placed_this_session" => "You placed it in this session, so it was left where it is.",
        "starting_position_train_placed_since_import" => "It was placed, removed or moved after this import, so it stays as it is.",
        "train_position_placed_since_import" => "It was placed on the railroad after this import, so the import did not move it. " +
                                                "If it stands somewhere else now, place it from the diagram.",
        "starting_position_row_confirmation_invalid" => "Its starting position from the import could not be used as a confirmed placement, " +
                                                        "so it was not placed. Place it from the diagram.",
        _ => "Its starting position needs checking. Place it from the diagram.",
    };

    /// <summary>
    /// Only a positive overhang produces text. Zero, negative or missing values give an empty
    /// string, so the placed sentence ends at its period.
    /// </summary>
    static string Overhang(TrainStartingPositionRow row) =>
        row.OverhangMm is { } millimetres && millimetres > 0
            ? " It is " + Inches(millimetres) + " longer than the room behind it, " +
              "so it also stands in the next block."
            : string.Empty;

    static string Inches(double millimetres)
    {
        // 25.4 mm per inch. For example, 30 mm is 1.181 in and prints as "1.2 in"; 50 mm is 1.968
        // in and prints as "2 in", because "0.#" drops a zero decimal; 2 mm is 0.079 in and prints
        // as "less than 0.1 in".
        var inches = millimetres / 25.4d;
        return inches < 0.1
            ? "less than 0.1 in"
            : inches.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " in";
    }

    // A sentence fragment for inside another sentence.
    static string Lower(string sentence) =>
        sentence.Length == 0
            ? sentence
            : char.ToLowerInvariant(sentence[0]) + sentence[1..];
}
