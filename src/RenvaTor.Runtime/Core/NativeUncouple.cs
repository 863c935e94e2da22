namespace RenvaTor.Runtime.Core;

using System.Collections.Immutable;

/// <summary>The pure reading of an uncouple step.</summary>
/// <remarks>
/// Locating the cut is pure — it is a count from an end of the train. The heading is answered by the
/// departure route's own turnout facings, so no geometry and no layout is consulted here.
/// </remarks>
internal static class NativeUncouple
{
    /// <summary>The reasons an uncouple that moved nothing can give, one per refusal that is authored-side.</summary>
    internal const string TrainUnknown = "uncouple_train_unknown";
    /// <summary>
    /// TooShort, NoCurrentBlock, HeadingUnknown and NoCut are the remaining authored-side refusals;
    /// each has its own sentence in Explain, and any other reason falls back to the generic one.
    /// </summary>
    internal const string TooShort = "uncouple_train_too_short";
    internal const string NoCurrentBlock = "uncouple_train_no_current_block";
    internal const string HeadingUnknown = "uncouple_train_heading_unknown";
    internal const string NoCut = "uncouple_train_no_cut";

    /// <summary>The cut is not yet there — this train group is a member of a coordinated group whose gate is shut.</summary>
    internal const string Waiting = "uncouple_train_waiting_to_stand";

    /// <summary>Where its engine stands (its block, its direction and its waypoint) is not known, so no cut can be made.</summary>
    internal const string PositionUnknown = "uncouple_train_position_unknown";

    /// <summary>The train stands in more than one block, and a consist that says where it stands but not in which blocks cannot say where each part would be, so the step cannot say which way the detached part would be pointed.</summary>
    internal const string SeveralBlocksByPlacement = "uncouple_train_spans_blocks_by_placement";

    /// <summary>Says, in one sentence, why an uncouple moved nothing.</summary>
    internal static string Explain(string reason) => reason switch
    {
        TrainUnknown => "The step names no train on this railroad. Check the train the step names.",
        TooShort => "The train has fewer than two vehicles, so there is nothing to uncouple.",
        NoCurrentBlock => "The train stands in no known block. Place it in its block, then run the step again.",
        HeadingUnknown => "Which way the train faces in its block is not known. Place it in its block with its facing, or drive it into the block, then run the step again.",
        NoCut => "Counting from that end, the train has no place to make that cut. Check the step's end and cut.",
        PositionUnknown => "Where the train stands is not known. Place it in its block, then run the step again.",
        SeveralBlocksByPlacement => "The train stands in more than one block and its place is known only by its blocks, so where each part would stand is not known. Drive it so it stands in one block, then run the step again.",
        _ => "The uncouple cut nothing.",
    };

    /// <summary>The railroad end whose left-to-right order the departure route names the reverse of.</summary>
    /// <returns><see langword="null"/> where the departure route crosses none of its own blocks' turnouts, or crosses them from conflicting directions.</returns>
    internal static string? HeadingEnd(ImmutableArray<string> facing, ImmutableArray<string> away)
    {
        // A default array is treated like an empty one. A route crossing its turnouts from more
        // than one facing, or from none, gives no single direction, so no end is chosen.
        if (facing.IsDefault || away.IsDefault || facing.Length != 1 || away.Length != 1)
        {
            return null;
        }

        // Each word is reduced to its left-right component. "up-right" and "down-left" score zero,
        // so they lean to neither end.
        int? towardTheOrder = Score(facing[0]);
        int? towardTheReverseOrder = Score(away[0]);
        // When the two scores are equal, neither direction wins. An unknown compass word also
        // gives no heading.
        if (towardTheOrder is null || towardTheReverseOrder is null || towardTheOrder == towardTheReverseOrder)
        {
            return null;
        }

        // "Counting from the end nearer the train's front", spoken in the plan's own vocabulary.
        return towardTheOrder > towardTheReverseOrder ? "RightBottom" : "LeftTop";
    }

    /// <summary>Where the cut stands, counted in the direction the train is driven.</summary>
    /// <param name="enginesFromLead">Which of the train's vehicles are engines, counted from the end it is being driven from.</param>
    /// <param name="countFromLead">Whether the cut is counted from that end.</param>
    /// <param name="cut">The wire value of a cut.</param>
    /// <returns>
    /// The number of vehicles the front group holds, or <see langword="null"/> where the cut is not
    /// satisfied.
    /// </returns>
    internal static int? SeparateAt(IReadOnlyList<bool> enginesFromLead, bool countFromLead, string cut)
    {
        ArgumentNullException.ThrowIfNull(enginesFromLead);

        var length = enginesFromLead.Count;
        // When the count runs from the far end, the index is mirrored. With five vehicles, index 0
        // reads vehicle 4.
        bool Engine(int index) => enginesFromLead[countFromLead ? index : length - 1 - index];

        // Counts run from 1 to length minus 1, so each group keeps at least one vehicle. With
        // fewer than two vehicles the loop never runs and the result is null.
        for (var count = 1; count <= length - 1; count++)
        {
            var satisfied = cut switch
            {
                "FirstVehicle" => true,
                "FirstEngine" => Engine(count - 1),
                "EngineGroup" => Engine(count - 1) && !Engine(count),
                _ => false,
            };
            if (satisfied)
            {
                // The answer is always the size of the lead group. Counting three from the far end
                // of a ten-vehicle train leaves seven at the lead.
                return countFromLead ? count : length - count;
            }
        }

        return null;
    }

    /// <summary>A compass word's component on the left-right axis, large value going right.</summary>
    /// <returns><see langword="null"/> where none of the eight compass words is meant.</returns>
    private static int? Score(string word) => word switch
    {
        "right" or "down" => 1,
        "left" or "up" => -1,
        "up-right" or "down-left" => 0,
        "down-right" => 2,
        "up-left" => -2,
        _ => null,
    };
}
