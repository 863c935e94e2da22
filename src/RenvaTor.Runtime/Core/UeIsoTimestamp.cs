/*
 * Parses editor timestamps by hand, walking a span with a cursor. The private helpers each read
 * one character or one signed integer and advance the shared cursor. TryParse chains them through
 * the date, an optional time and the zone, then range-checks the fields. Numbers too large for int
 * or long and out-of-range calendar values return false instead of throwing.
 */
namespace RenvaTor.Runtime.Core
{
    internal static class UeIsoTimestamp
    {
        /// <summary>
        /// Returns '\0' past the end so callers can peek without bounds checks; '\0' matches none
        /// of the digits or separators they test for.
        /// </summary>
        private static char At(
            System.ReadOnlySpan<char> input,
            int cursor) =>
            cursor < input.Length ? input[cursor] : '\0';

        /// <summary>
        /// The number is read as a long and narrowed with checked, so a value beyond int range
        /// throws OverflowException, which TryParse turns into false.
        /// </summary>
        private static bool Integer(
            System.ReadOnlySpan<char> input,
            ref int cursor,
            out int value)
        {
            var parsed = Number(input, ref cursor, out var wide);
            value = checked((int)wide);
            return parsed;
        }

        /// <summary>
        /// Skips leading whitespace and one optional sign, then accumulates decimal digits. With no
        /// digits it restores the cursor and returns false. Example: " -07" gives -7 and leaves the
        /// cursor after the 7.
        /// </summary>
        private static bool Number(
            System.ReadOnlySpan<char> input,
            ref int cursor,
            out long value)
        {
            var start = cursor;
            while (At(input, cursor)
                is ' ' or '\t' or '\n' or '\r' or '\f' or '\v')
            {
                cursor++;
            }

            var negative = At(input, cursor) == '-';
            if (At(input, cursor) is '+' or '-')
            {
                cursor++;
            }

            var digits = cursor;
            value = 0;
            while (At(input, cursor) is >= '0' and <= '9')
            {
                // checked makes a digit run beyond long range throw instead of wrapping.
                value = checked(value * 10 + input[cursor++] - '0');
            }

            if (negative)
            {
                value = -value;
            }

            if (cursor == digits)
            {
                cursor = start;
                return false;
            }

            return true;
        }

        /// <summary>
        /// Reads an ISO 8601 timestamp the way the editor writes it: a date (YYYY-MM-DD), optionally
        /// followed by 'T' and a time (hh:mm[:ss[.fff]]) and a zone ('Z' or +hh[:mm] / -hh[:mm]).
        /// A missing zone means UTC. The whole text must be used; the result is in UTC.
        /// </summary>
        internal static bool TryParse(string? text, out System.DateTimeOffset value)
        {
            value = default;
            if (string.IsNullOrEmpty(text)) return false;
            var input = text.AsSpan();
            var cursor = 0;
            int hour = 0, minute = 0, second = 0, millisecond = 0;
            var offset = System.TimeSpan.Zero;
            try
            {
                // Each separator test advances the cursor whether or not it matches; a mismatch
                // returns false at once, so the moved cursor is never used.
                if (!Integer(input, ref cursor, out var year) || At(input, cursor++) != '-'
                    || !Integer(input, ref cursor, out var month) || At(input, cursor++) != '-'
                    || !Integer(input, ref cursor, out var day)) return false;
                // Without 'T' no time or zone is read, so a bare date means midnight at zero
                // offset.
                if (At(input, cursor) is 'T' or 't')
                {
                    cursor++;
                    if (!Integer(input, ref cursor, out hour) || At(input, cursor++) != ':'
                        || !Integer(input, ref cursor, out minute)) return false;
                    if (At(input, cursor) == ':')
                    {
                        cursor++;
                        if (!Integer(input, ref cursor, out second)) return false;
                        if (At(input, cursor) == '.')
                        {
                            cursor++;
                            var digits = cursor;
                            while (At(input, cursor) is >= '0' and <= '9') cursor++;
                            if (cursor == digits) return false;
                            // Only the first three fraction digits count (milliseconds).
                            var fraction = input[digits..cursor];
                            // Pads or cuts the fraction to three digits: ".5" gives 500 ms and
                            // ".123456" gives 123 ms.
                            for (var index = 0; index < 3; index++)
                                millisecond = millisecond * 10 + (index < fraction.Length ? fraction[index] - '0' : 0);
                        }
                    }
                    // With neither 'Z' nor a sign the offset stays zero.
                    if (At(input, cursor) is 'Z' or 'z') cursor++;
                    else if (At(input, cursor) is '+' or '-')
                    {
                        var negative = At(input, cursor) == '-';
                        cursor++;
                        var zone = cursor;
                        while (At(input, cursor) is >= '0' and <= '9') cursor++;
                        // Zone hours must be exactly two digits, so "+5" and "+0530" fail; minutes
                        // are read only after a colon.
                        if (cursor - zone != 2) return false;
                        var hours = int.Parse(input[zone..cursor]);
                        var minutes = 0;
                        if (At(input, cursor) == ':')
                        {
                            cursor++;
                            zone = cursor;
                            while (At(input, cursor) is >= '0' and <= '9') cursor++;
                            if (cursor - zone != 2) return false;
                            minutes = int.Parse(input[zone..cursor]);
                        }
                        // Offsets up to 14:59 pass here; any beyond the 14-hour limit of
                        // DateTimeOffset throw ArgumentOutOfRangeException below and become false.
                        if (hours > 14 || minutes > 59) return false;
                        offset = new System.TimeSpan(hours, minutes, 0);
                        if (negative) offset = -offset;
                    }
                }
                // Year and month are checked before DaysInMonth, which would throw for them; the
                // day is checked against the real month, so February 29 needs a leap year.
                if (cursor != input.Length
                    || year is < 1 or > 9999 || month is < 1 or > 12
                    || day < 1 || day > System.DateTime.DaysInMonth(year, month)
                    || hour is < 0 or > 23 || minute is < 0 or > 59 || second is < 0 or > 59) return false;
                // Example: "2024-03-01T00:30+01:00" becomes 2024-02-29 23:30 UTC.
                value = new System.DateTimeOffset(year, month, day, hour, minute, second, millisecond, offset)
                    .ToUniversalTime();
                return true;
            }
            catch (System.OverflowException)
            {
                return false;
            }
            catch (System.ArgumentOutOfRangeException)
            {
                return false;
            }
        }
    }
}
