namespace RenvaTor.Runtime.Core
{
    internal static class UeIsoTimestamp
    {
        /// <summary>
        /// Reading past the end yields '\0', so the scanning loops stop without separate bounds
        /// checks.
        /// </summary>
        private static char At(
            System.ReadOnlySpan<char> input,
            int cursor) =>
            cursor < input.Length ? input[cursor] : '\0';

        private static bool Integer(
            System.ReadOnlySpan<char> input,
            ref int cursor,
            out int value)
        {
            var parsed = Number(input, ref cursor, out var wide);
            // Checked, so a value outside the int range throws instead of wrapping.
            value = checked((int)wide);
            return parsed;
        }

        /// <summary>
        /// Skips leading whitespace, reads an optional sign and then decimal digits. Example: "
        /// -42x" gives -42 with the cursor on 'x'. With no digits the cursor is restored and it
        /// returns false.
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
    }
}
