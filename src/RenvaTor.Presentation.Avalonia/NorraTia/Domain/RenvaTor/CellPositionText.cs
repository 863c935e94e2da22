using System.Globalization;

namespace NorraTia.Domain.RenvaTor;

/// <summary>
/// The location-code notation for a grid square: <c>row/column</c>, both counted from 1 and
/// written at least two digits wide — <c>23/02</c> is row 23, column 02.
///
/// The same string is used to type a position. Parsing is strict: text that cannot be read is
/// refused, never read as "clear this member".
/// </summary>
public static class CellPositionText
{
    /// <summary>
    /// The largest number accepted for either axis. A part longer than five digits is refused.
    /// </summary>
    public const int MaxTypedNumber = 99_999;

    /// <summary>How the position is written on a card and in a tooltip.</summary>
    public const string Example = "23/02";

    /// <summary>Names the format without spending the hint's line on the form itself.</summary>
    public const string EntryHint = "Type the position as row/column, for example 23/02.";

    /// <summary>The code for a zero-based position: <c>Format(col: 1, row: 22)</c> is <c>"23/02"</c>.</summary>
    public static string Format(int col, int row) => Number(row) + "/" + Number(col);

    /// <summary>
    /// The code for a position a plan member may not have: <see langword="null"/> when either axis
    /// is unplaced, so a card names nothing rather than an estimate.
    /// </summary>
    public static string? Format(int? col, int? row) =>
        col is { } c && row is { } r ? Format(c, r) : null;

    /// <summary>
    /// Reads a <c>row/column</c> code into zero-based axes. The text must hold exactly one
    /// <c>/</c>, and each part must be a number from 1 to <see cref="MaxTypedNumber"/>.
    ///
    /// Empty parts are refused, not read as zero: reading <c>"/5"</c> as a position would move a
    /// member nobody asked to move.
    /// </summary>
    public static bool TryParse(string? text, out int col, out int row)
    {
        // These are set even on failure, and 0/0 is a real position (code "01/01"), so callers
        // must check the return value.
        col = 0;
        row = 0;

        if (string.IsNullOrWhiteSpace(text))
        {
            return false;
        }

        int split = text.IndexOf('/');
        // Exactly one slash: "23" and "23/02/1" are both refused.
        if (split < 0 || split != text.LastIndexOf('/'))
        {
            return false;
        }

        // Text order is row then column, the reverse of the out parameter order.
        if (!TryNumber(text.AsSpan(0, split), out int first) ||
            !TryNumber(text.AsSpan(split + 1), out int second))
        {
            return false;
        }

        // Converts to zero-based: "23/02" gives row 22 and col 1.
        row = first - 1;
        col = second - 1;
        return true;
    }

    /// <summary>At least two digits, counted from 1.</summary>
    private static string Number(int zeroBased) =>
        (zeroBased + 1).ToString("D2", CultureInfo.InvariantCulture);

    private static bool TryNumber(ReadOnlySpan<char> part, out int value)
    {
        value = 0;

        // Trimmed: "23/ 4" is a position, not a failure. Any character other than a digit is
        // refused, so signs, hex and separators never read as a coordinate.
        ReadOnlySpan<char> digits = part.Trim();
        // The five-digit cap is checked before parsing, so int.Parse can never overflow.
        if (digits.IsEmpty || digits.Length > 5)
        {
            return false;
        }

        foreach (char character in digits)
        {
            // An explicit ASCII range, because char.IsDigit also accepts other Unicode digits that
            // NumberStyles.None parsing would not read.
            if (character is < '0' or > '9')
            {
                return false;
            }
        }

        value = int.Parse(digits, NumberStyles.None, CultureInfo.InvariantCulture);
        // Zero is refused, so "00/05" fails instead of naming row -1.
        return value is >= 1 and <= MaxTypedNumber;
    }
}
