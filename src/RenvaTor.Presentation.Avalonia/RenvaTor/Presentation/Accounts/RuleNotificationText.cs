/*
 * Builds the user-facing text for rule notification occurrences and for failed responses to them.
 * Summary gives a single line, and Details adds source, speed, evidence, timing and identifier
 * lines after it. Explain turns a response failure code into advice.
 */
namespace RenvaTor.Presentation.Accounts;

using RenvaTor.Runtime.Contracts;

public static class RuleNotificationText
{
    public static string Summary(RuleNotificationOccurrence row) =>
        $"{row.TrainName} · {row.BlockName} · {row.RuleNumber}: {row.Name} · " +
        $"{row.Status} · {row.Severity ?? "severity unspecified"}";

    /// <summary>
    /// Optional lines for the evaluation reason and the advice are left out entirely when they are
    /// null. Timestamps use the round-trip "O" format, and GUIDs use the hyphenated "D" form.
    /// </summary>
    public static string Details(RuleNotificationOccurrence row) =>
        $"{Summary(row)}\n" +
        $"Source: {(row.SourceCitation.Length == 0 ? "No citation supplied" : row.SourceCitation)}\n" +
        $"Current speed: {Speed(row.CurrentSpeedMph)} ({Provenance(row.SpeedProvenance)}). " +
        $"Block limit: {Speed(row.BlockSpeedLimitMph)}.\n" +
        $"Evidence: {row.Reason}. {Activation(row)}\n" +
        (row.EvaluationReason is null
            ? ""
            : $"Current evaluation unavailable: {row.EvaluationReason}.\n") +
        (row.Advice is null ? "" : $"Authored advice: {row.Advice}.\n") +
        $"First observed: {row.FirstObservedAtUtc:O}. Last observed: " +
        $"{row.LastObservedAtUtc:O}. Operating time: {row.EvaluatedAtUtc:O}.\n" +
        $"Rule {row.RuleId:D}; rulebook {row.RulebookId?.ToString("D") ?? "not supplied"}; " +
        $"override {row.OverrideId?.ToString("D") ?? "none"}.\n" +
        $"Source {row.SourceKind}; digest {row.SourceDigest ?? "not supplied"}.\n" +
        $"Occurrence {row.Id:D}; originating session {row.OriginSessionId:D}; " +
        $"sequence {row.Sequence}.\n" +
        $"Train {row.TrainId:D}; block {row.BlockId:D}.\n" +
        $"Authored parameters: {row.ActionParamsJson}";

    /// <summary>
    /// Several account and layout codes share one reopen message. Any code not listed falls back to
    /// the generic not-saved advice.
    /// </summary>
    public static string Explain(string reason) => reason switch
    {
        "account_busy" => "Another action is finishing. Try again when it completes.",
        "auth_account_changed" or "account_disconnected" or "auth_required" or
        "account_unpaired" or "organization_layout_selection_changed" =>
            "The account or layout changed. Reopen the current session before responding.",
        "account_payload_invalid" =>
            "The response did not contain a matching saved receipt. Refresh before trying again.",
        "account_outcome_uncertain" =>
            "The save outcome is unknown. Refresh the message history before trying again.",
        _ => "The response was not saved. Refresh the message history and try again."
    };

    /// <summary>
    /// Uses the invariant culture with up to three decimals and drops trailing zeros, so 12.50
    /// becomes "12.5 mph". A null speed becomes "unavailable".
    /// </summary>
    private static string Speed(decimal? speed) =>
        speed?.ToString("0.###", System.Globalization.CultureInfo.InvariantCulture)
            is { } value ? value + " mph" : "unavailable";

    /// <summary>
    /// Physical speeds are labelled as coming from a model, not measured feedback.
    /// </summary>
    private static string Provenance(string value) => value switch
    {
        "physical-model" => "physical motion model, not measured feedback",
        "simulation-model" => "simulation motion",
        _ => "source unavailable"
    };

    /// <summary>
    /// The wording states how much history lies behind the observation. Unknown activation kinds
    /// use a neutral sentence.
    /// </summary>
    private static string Activation(RuleNotificationOccurrence row) => row.Activation switch
    {
        "baseline" => "Current condition at the first eligible observation; " +
                      "no earlier speed-change history is implied.",
        "current-exceedance" => "Current exceedance; threshold-crossing history is unavailable.",
        "crossing" => "Threshold crossing observed from consecutive eligible facts.",
        _ => "Current condition from the runtime's observations."
    };
}
