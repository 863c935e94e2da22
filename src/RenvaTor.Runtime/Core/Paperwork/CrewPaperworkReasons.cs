/*
 * Snake_case reason codes for paperwork outcomes: cancellation, row, page and size limits, and
 * font problems.
 */
namespace RenvaTor.Runtime.Core.Paperwork;

internal static class CrewPaperworkReasons
{
    internal const string Canceled = "paperwork_cancelled";
    internal const string RowLimit = "paperwork_row_limit";
    internal const string PageLimit = "paperwork_page_limit";
    internal const string SizeLimit = "paperwork_size_limit";
    /// <summary>
    /// The two font codes keep an unsupported font apart from a missing one.
    /// </summary>
    internal const string FontUnsupported = "paperwork_font_unsupported";
    internal const string FontMissing = "paperwork_font_missing";
}
