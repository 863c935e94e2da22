using System;
using System.Collections.Generic;
using NorraTia.Domain.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Stops one refused block paint from reading as the palette going dead.
/// A palette tap writes to the running authority, and that write can come
/// back refused: the authority has no power for the current state.
///
/// <para>The sentence names the block, says the write was refused rather
/// than missing, carries the reason the authority gave, and says what the
/// operator can do about it.</para>
///
/// <para>Two receipts exist and both are here. An
/// <see cref="IWriteRefusalDetail"/> carrying a reason is the authority
/// answering – the refusal is a verdict, so the sentence names it. Any other
/// exception is no verdict at all: the write did not reach the layout, so
/// nothing was decided about the block and the sentence must not claim
/// otherwise.</para>
/// </summary>
public static class BlockPaintRefusalText
{
    // -- The reasons the authority is known to give ---------------------------
    // The reason is a stable code, not an operator sentence, so the sentence
    // for each known code lives here.
    //
    // Keyed on the exact code, so a reason this editor has not met does not
    // get a polished sentence by accident: it is shown as it is when it
    // already reads as a sentence, and otherwise as a bare code.
    private static readonly IReadOnlyDictionary<string, string> Sentences =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["local_presentation_block_member_locked"] =
                "a cell inside this block is locked and carries a track class of its own, so the class could not be cleared. "
                + "Unlock that cell, then paint again. The block was not changed at all: a part-cleared block would read as the locked cell's class",
            ["local_presentation_cell_class_governed_by_block"] =
                "that cell is governed by a block, so it does not take a class of its own. Paint the block instead",
            ["local_presentation_cell_not_found"] =
                "the engine has no such cell any more. The block may have been deleted since the editor last read the panel; reload the layout and paint again",
            ["local_presentation_cell_locked"] =
                "this block is locked. Unlock it, then paint again",
            ["local_package_not_mounted"] =
                "no layout package is mounted, so there is nothing to write to. Mount the layout, then paint again",
        };

    /// <summary>
    /// Whether the exception is the authority refusing this one stroke, as
    /// opposed to the connection dropping while it was sent.
    /// </summary>
    public static bool IsAuthorityRefusal(Exception? exception) =>
        exception is IWriteRefusalDetail refusal && !string.IsNullOrWhiteSpace(refusal.Reason);

    /// <summary>
    /// The sentence for a stroke the authority refused. Never empty and never
    /// claims a verdict the exception did not carry.
    /// </summary>
    /// <param name="blockLabel">
    /// The class the operator chose, spoken (e.g. <c>Yard Track</c>) – never a
    /// track code or a cell GUID.
    /// </param>
    /// <param name="locateCell">
    /// Maps the cell the authority named to its panel position. Optional; with
    /// no locator, or when the cell is no longer on the panel, the sentence
    /// says so rather than naming a question the operator cannot answer.
    /// </param>
    public static string Describe(
        string blockLabel,
        Exception exception,
        Func<Guid, (int Row, int Col)?>? locateCell = null)
    {
        // A refusal with a blank reason counts as no verdict, so it gets the same sentence as a
        // dropped connection rather than an empty pair of brackets.
        if (!IsAuthorityRefusal(exception))
        {
            // The flag is always false here because a single refusal carries nothing about other
            // blocks of the stroke; only a caller that tracks the whole stroke can pass true.
            return DescribeNoVerdict(blockLabel, anotherBlockWasPainted: false);
        }

        // The cast cannot fail: IsAuthorityRefusal has just proved the type, and also that the
        // reason is not blank.
        var detail = (IWriteRefusalDetail)exception;
        var reason = detail.Reason;
        // The lookup is ordinal and exact, so a code that differs only by case or spacing falls
        // through to the untaught path.
        if (!Sentences.TryGetValue(reason, out var sentence))
        {
            // A code this editor has not been taught. A reason that already
            // reads as a sentence is shown as it is; a bare code is not a
            // message, so it is shown inside the refusal sentence instead.
            return LooksLikeOperatorCopy(reason)
                ? reason
                : $"{blockLabel} could not be painted: the write was refused ({reason}).";
        }

        // The raw code always follows the sentence in brackets, so the operator can quote it even
        // when the sentence is a known one.
        var text = $"{blockLabel} could not be painted: {sentence} ({reason}).";
        // A blocking cell is mentioned only when the authority named one; without it the sentence
        // ends at the reason.
        if (detail.BlockingCellId is { } blockingCell)
        {
            // With no locator, location is null and the sentence takes the same "no longer on this
            // panel" branch as a cell that has gone.
            var location = locateCell?.Invoke(blockingCell);
            if (location is { } position)
            {
                // Format takes the column first and the row second, the reverse of the tuple's
                // order.
                text +=
                    $" The cell holding it up is at {CellPositionText.Format(position.Col, position.Row)}.";
            }
            else
            {
                text +=
                    " The cell holding it up is no longer on this panel; reload the layout.";
            }
        }

        return text;
    }

    /// <summary>
    /// The sentence for a stroke that never reached the authority. The block is
    /// NOT painted, and no verdict came back, so the sentence must not invent
    /// one.
    /// </summary>
    public static string DescribeNoVerdict(string blockLabel, bool anotherBlockWasPainted)
    {
        // The wording is fixed and carries no reason code, because no code came back to show.
        var text = blockLabel +
            " could not be painted and no verdict came back: the write did not reach the layout, so nothing was decided about this block. "
            + "Reconnect, then paint it again.";

        // The extra sentence is only for a multi-block stroke where earlier blocks were written
        // before this one failed.
        return anotherBlockWasPainted
            ? text + " The blocks this stroke did paint are saved."
            : text;
    }

    /// <summary>
    /// The test is a single space, so a code such as "local_package_not_mounted" is treated as a
    /// code, while any reason with a space is shown on its own.
    /// </summary>
    private static bool LooksLikeOperatorCopy(string reason)
        // Spaces are what tell a sentence from a code.
        => reason.Contains(' ', StringComparison.Ordinal);

    /// <summary>
    /// The reason codes that have a sentence here. Exposed so a test can prove
    /// the map still names every reason the editor can be sent.
    /// </summary>
    public static IReadOnlyCollection<string> KnownReasons { get; } =
        new List<string>(Sentences.Keys);
}
