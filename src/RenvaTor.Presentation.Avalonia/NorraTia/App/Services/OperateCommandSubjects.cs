namespace NorraTia.App.Services;

/// <summary>
/// The curated mapping from an engine diagnostic message to the Operate
/// command-line family it belongs to.
/// </summary>
public static class OperateCommandSubjects
{
    /// <summary>
    /// At 20 characters it is outranked by longer subjects. A message naming it and COMMAND REFUSED
    /// BY THE ENGINE (29) resolves to TrainControl.
    /// </summary>
    public const string EmergencyStopSubject = "E-STOP NOT CONFIRMED";

    /// <summary>
    /// A throttle command that was not actuated.
    /// </summary>
    public const string ThrottleSubject = "THROTTLE NOT ACTUATED";

    /// <summary>
    /// A safety rule changed the throttle command itself before delivery.
    /// Longer than <see cref="ThrottleSubject"/>, so a message containing
    /// both resolves to this subject.
    /// </summary>
    public const string ThrottleChangedSubject = "THROTTLE COMMAND CHANGED BY A SAFETY RULE";

    /// <summary>
    /// A function relay that was not delivered.
    /// </summary>
    public const string FunctionSubject = "FUNCTION NOT ACTUATED";

    public const string TurnoutSubject = "TURNOUT NOT THROWN";

    /// <summary>
    /// A movable bridge or similar device that did not move.
    /// </summary>
    public const string MovableDeviceSubject = "BRIDGE NOT ALIGNED";

    /// <summary>
    /// A command the engine refused.
    /// </summary>
    public const string RefusedBeforeTheRailSubject = "COMMAND REFUSED BY THE ENGINE";

    // Family resolution prefers the longest matching subject, so an engine
    // message naming both "THROTTLE NOT ACTUATED" and the longer variant
    // resolves to the variant rather than depending on enumeration order.
    private static readonly IReadOnlyList<(string Subject, OperateCommandFamily Family)> Subjects =
    [
        (EmergencyStopSubject, OperateCommandFamily.EmergencyStop),
        (ThrottleSubject, OperateCommandFamily.TrainControl),
        (ThrottleChangedSubject, OperateCommandFamily.TrainControl),
        (FunctionSubject, OperateCommandFamily.TrainControl),
        (RefusedBeforeTheRailSubject, OperateCommandFamily.TrainControl),
        (TurnoutSubject, OperateCommandFamily.Turnout),
        (MovableDeviceSubject, OperateCommandFamily.MovableDevice),
    ];

    /// <summary>
    /// The family a diagnostic belongs to, or <c>null</c> when it names no
    /// curated subject. The longest matching subject wins.
    /// </summary>
    public static OperateCommandFamily? FamilyOf(string? message)
    {
        // Null, empty or whitespace-only input returns null without scanning.
        if (string.IsNullOrWhiteSpace(message))
        {
            return null;
        }

        string? matchedSubject = null;
        OperateCommandFamily? family = null;
        foreach (var (subject, candidate) in Subjects)
        {
            // Ordinal, case-insensitive substring match, so the subject may appear anywhere in the
            // message and in any case.
            if (!message.Contains(subject, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }

            // Strict > keeps the earlier entry on a tie. TURNOUT NOT THROWN and BRIDGE NOT ALIGNED
            // are both 18 characters, so a message naming both resolves to Turnout.
            if (matchedSubject is null || subject.Length > matchedSubject.Length)
            {
                matchedSubject = subject;
                family = candidate;
            }
        }

        // Still null when no subject appears in the message.
        return family;
    }
}
