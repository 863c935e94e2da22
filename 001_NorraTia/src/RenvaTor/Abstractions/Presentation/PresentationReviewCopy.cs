namespace NorraTia.RenvaTor.Abstractions.Presentation;

/// <summary>The operator-facing sentence for a record's needs-review list.</summary>
public static class PresentationReviewCopy
{
    /// <summary>
    /// Empty when nothing needs review; otherwise one sentence naming each distinct reason once, in
    /// list order, and saying so when an entry blocks operation.
    /// </summary>
    public static string Summarize(IReadOnlyList<PresentationReviewEntry>? entries)
    {
        if (entries is null || entries.Count == 0)
            return string.Empty;

        var reasons = string.Join("; ", entries.Select(entry => entry.Reason).Distinct(StringComparer.Ordinal));
        return entries.Any(entry => entry.BlocksOperation)
            ? "Needs review before operating: " + reasons + "."
            : "Needs review: " + reasons + ".";
    }
}
