/*
 * Maps each railroad era to a start year and an optional end year, and formats that span as a text
 * label built from the same mapping.
 */
using System;

namespace NorraTia.Domain.Enums;

public static class RailroadEraExtensions
{
    /// <summary>
    /// Year span of the era. The open-ended current era has no end year.
    /// </summary>
    public static (int Start, int? End) GetYearRange(this RailroadEra era)
    {
        // Neighbouring eras share their boundary year, and any value not listed here throws.
        return era switch
        {
            RailroadEra.EarlySteam => (1830, 1900),
            RailroadEra.LateSteam => (1900, 1950),
            RailroadEra.Transition => (1950, 1970),
            RailroadEra.Modern => (1970, 2025),
            RailroadEra.Current => (2025, null),
            _ => throw new ArgumentOutOfRangeException(nameof(era), era, "Unknown RailroadEra value.")
        };
    }

    public static string GetYearRangeLabel(this RailroadEra era, string separator = "-")
    {
        var (start, end) = era.GetYearRange();
        // Current has no end year, so it gives "2025+", while Modern with the default separator
        // gives "1970-2025".
        return end is null ? $"{start}+" : $"{start}{separator}{end}";
    }
}
