/*
 * Wraps one movement check for display, passing its fields through and turning the verdict string
 * into flags and a mark symbol.
 */
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed class TrainMovementCheckRow
{
    public TrainMovementCheckRow(TrainMovementCheck check, bool canPerform)
    {
        Check = check;
        // Performing needs both the caller's permission and a next step to perform.
        CanPerform = canPerform && check.Next is not null;
    }

    public TrainMovementCheck Check { get; }

    public string Code => Check.Code;

    public string Title => Check.Title;

    public string Text => Check.Text;

    public string Verdict => Check.Verdict;

    public bool IsBlocked => Check.Verdict == "blocked";

    public bool IsUnknown => Check.Verdict == "unknown";

    public bool IsPassed => Check.Verdict == "passed";

    public bool IsNotApplicable =>
        Check.Verdict == "not_applicable";

    /// <summary>
    /// "not_applicable" and any unrecognised verdict both show the dot.
    /// </summary>
    public string Mark => Check.Verdict switch
    {
        "blocked" => "✖",
        "unknown" => "?",
        "passed" => "✔",
        _ => "·"
    };

    public TrainMovementNextStep? Next => Check.Next;

    public bool CanPerform { get; }

    /// <summary>
    /// Empty when there is no next step.
    /// </summary>
    public string NextText => Check.Next?.Text ?? string.Empty;
}
