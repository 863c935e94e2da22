namespace RenvaTor.Runtime.Core;

/// <summary>
/// Calendar facts for dates the model clock names without a year.
/// </summary>
internal static class ModelClockDates
{
    /// <summary>
    /// The last day a month can have in any year, so February admits the 29th.
    /// </summary>
    internal static int LastDay(int month) => DateTime.DaysInMonth(2000, month);
}
