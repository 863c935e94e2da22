using System.Globalization;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// The text forms accumulator values and times are stored in: a plain invariant decimal with at
/// most four fraction digits and no exponent, and a UTC round-trip timestamp. A value that does not
/// read back exactly is refused as accumulator_value_invalid.
/// </summary>
internal static class NativeAccumulatorDecimal
{
    internal const decimal Maximum = 99_999_999_999_999.9999m;

    internal static string Format(decimal value)
    {
        if (value > Maximum || value < -Maximum || decimal.Round(value, 4) != value)
            throw Invalid();
        return value.ToString("0.####", CultureInfo.InvariantCulture);
    }

    internal static decimal Parse(string? text)
    {
        if (string.IsNullOrEmpty(text) || text.AsSpan().IndexOfAny('e', 'E') >= 0 ||
            !decimal.TryParse(text, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var value))
            throw Invalid();
        int dot = text.IndexOf('.');
        if (dot >= 0 && text.Length - dot - 1 > 4 || value > Maximum || value < -Maximum)
            throw Invalid();
        return value;
    }

    internal static string FormatTimestamp(DateTimeOffset value)
    {
        if (value.Offset != TimeSpan.Zero) throw Invalid();
        return value.ToString("O", CultureInfo.InvariantCulture);
    }

    internal static DateTimeOffset ParseTimestamp(string? text)
    {
        if (string.IsNullOrEmpty(text) ||
            !DateTimeOffset.TryParseExact(text, "O", CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal, out var value) ||
            value.Offset != TimeSpan.Zero)
            throw Invalid();
        return value;
    }

    private static InvalidDataException Invalid() => new("accumulator_value_invalid");
}
