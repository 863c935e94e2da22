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

    /// <summary>
    /// The review wording of a train-placement refusal whose reason is a needs-review state; any
    /// other reason comes back unchanged, so the caller can tell the two apart.
    /// </summary>
    public static string? DescribePlacementRefusal(string? reason) => reason switch
    {
        "needs_review" => "Needs review before operating: this train's starting position.",
        "stop_plan_needs_review" => "Needs review before operating: this block's stop plan.",
        "stop_plan_end_unresolved" => "Needs review before operating: the end this block's stop plan stands at.",
        _ => reason
    };
}
