
namespace NorraTia.App.Services;

/// <summary>
/// The confirmation the station raises before it acts on a session's end. It is a view seam rather than
/// a view: the application owns what ending a session means, including its consequence, so that what the
/// dialogue says and what the server does cannot come to disagree about it.
/// </summary>
/// <remarks>
/// End reports no failure. It is the operator's own end of their own session, and a station whose end
/// fails still shows the session ended, because the screen never knows whether it was sent at all. So
/// what this raises is the one consequence that is true of every end: it revokes the live authority
/// wherever it is held.
/// </remarks>
public static class SessionEndConfirmation
{
    /// <summary>What ending a session means, said to the person being asked to allow it.</summary>
    public const string Consequence =
        "Ending it revokes the live authority wherever it is held, stops the throttles on it through " +
        "the safety path, and tells everyone connected. The session is recorded as ended, never deleted.";

    /// <summary>The holder clause of the confirmation, naming the station that would lose its loco.</summary>
    public static string Holder(string holder) =>
        string.IsNullOrWhiteSpace(holder)
            ? "The railroad has not told this station who is holding it."
            : $"Held by {holder.Trim()}.";

    /// <summary>
    /// The confirmation raised before <em>this</em> station ends a session that it has not learned has
    /// ended by other means.
    /// </summary>
    /// <remarks>
    /// Its wording is true of both states of the server, because it is rendered before the response is
    /// read.
    /// </remarks>
    public static string Prompt(string sessionName, string statusLabel, int crewOnIt, string holder)
    {
        // Blank or whitespace-only values fall back to fixed wording, and real values are trimmed,
        // so stray padding never lands inside the sentence.
        string named = string.IsNullOrWhiteSpace(sessionName) ? "This session" : sessionName.Trim();
        string status = string.IsNullOrWhiteSpace(statusLabel) ? "in an unstated status" : statusLabel.Trim();
        // Any count, including zero or a negative one, is rendered exactly as given.
        string crew = crewOnIt == 1 ? "1 on the railroad" : $"{crewOnIt} on the railroad";

        // For example, ("Yard", "running", 3, "") gives "End Yard? It is running, with 3 on the
        // railroad. The railroad has not told this station who is holding it." followed by the
        // consequence.
        return $"End {named}? It is {status}, with {crew}. " +
            $"{Holder(holder)} {Consequence}";
    }

    /// <summary>
    /// The notice the station puts up when <em>it</em> ended the session, said to the same operator that
    /// confirmed it. The recorded reason is added when the result carries one.
    /// </summary>
    public static string Notice(string sessionName, SessionEndResult ended)
    {
        string named = string.IsNullOrWhiteSpace(sessionName) ? "The session" : sessionName.Trim();
        // A null here means the result carries no reason to add.
        string recorded = SessionEndTokens.RecordedSentence(ended.Reason);
        // This clause carries its own leading space, so it can follow either sentence directly.
        string missed = ended.ParticipantsNotified
            ? string.Empty
            : " The connected crew could not be told, so tell them at the layout.";

        // With no reason and the crew not notified, this gives "Yard has ended. The connected crew
        // could not be told, so tell them at the layout."
        return recorded is null
            ? $"{named} has ended.{missed}"
            : $"{named} has ended. {recorded}{missed}";
    }
}
