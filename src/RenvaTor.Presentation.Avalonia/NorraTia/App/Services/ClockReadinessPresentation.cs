using System;

namespace NorraTia.App.Services;

// The shell decides WHICH surface an attestation outcome warrants; this file
// decides HOW THE UI MUST PRESENT IT.
//
//   * No WPF/WinForms type reference and no Dispatcher.
//   * No naming ceremony. The headline is clock COPY for the operator, not a
//     phase identifier.
//
// THIS prepares the warning and supplies the Settings UI. It does NOT ratify
// any clock value: confirming affirms ONLY that this computer's date and time
// are correct now.
public sealed record ClockReadinessPresentation(
    ClockReadinessSurface Surface,
    string Headline)
{
    /// <summary>
    /// How long RenvaTor waits, after startup, to hear whether this computer
    /// could reach the internet before it concludes it cannot.
    /// </summary>
    public static readonly TimeSpan ConnectedCheckPatience = TimeSpan.FromSeconds(90);

    /// <summary>
    /// Present when there is no state to talk about. The system-date UI leaves the
    /// Settings section empty rather than showing a header that concerns nothing.
    /// </summary>
    public static readonly ClockReadinessPresentation Silent = new(
        ClockReadinessSurface.Silent,
        string.Empty);

    /// <summary>
    /// Every surface except Silent shows a headline, including Checking.
    /// </summary>
    public bool IsVisible => Surface != ClockReadinessSurface.Silent;

    /// <summary>
    /// Checking has a headline but no Settings section, because there is nothing to confirm yet.
    /// </summary>
    public bool ShowsSettingsSection =>
        Surface is not (ClockReadinessSurface.Silent or ClockReadinessSurface.Checking);

    /// <summary>
    /// These are exactly the surfaces whose headline asks the operator to confirm.
    /// </summary>
    public bool OffersConfirmation =>
        Surface is ClockReadinessSurface.ConfirmClock
            or ClockReadinessSurface.ClockLooksWrong
            or ClockReadinessSurface.CheckFailed;

    /// <summary>
    /// The clock value is shown exactly when confirmation is offered, because that copy refers to
    /// "the date and time below".
    /// </summary>
    public bool ShowsClockValue => OffersConfirmation;

    /// <summary>
    /// No surface is presented as an alarm, ClockLooksWrong included.
    /// </summary>
    public bool WarrantsAlarm => false;

    /// <summary>
    /// Chooses the surface for the engine's clock status, whether the cloud was
    /// reachable, and how long the clock has gone unverified.
    /// </summary>
    public static ClockReadinessPresentation Describe(
        LocalClockAttestationResult status,
        bool? cloudReachable,
        TimeSpan unverifiedFor)
    {
        // A null status throws instead of being treated as Silent.
        ArgumentNullException.ThrowIfNull(status);

        // An engine that cannot report shows nothing, rather than a clock warning it cannot back
        // up.
        if (!status.Available)
        {
            return Silent;
        }

        // Both permissions must be granted. With only one of them, the status falls through to the
        // warnings below. Confirmed appears only after an operator attestation this boot, so it
        // explains why work is allowed.
        if (status.CanStartOpsSession && status.CanWriteTelemetry)
        {
            return status.OperatorAttestedThisBoot
                ? For(ClockReadinessSurface.Confirmed)
                : Silent;
        }

        // A Halted state outranks connectivity. The comparison is ordinal, so the casing must
        // match exactly.
        if (string.Equals(status.State, "Halted", StringComparison.Ordinal))
        {
            return For(ClockReadinessSurface.ClockLooksWrong);
        }

        // Only a definite false offers confirmation straight away. Null, meaning unknown, waits
        // out the patience window below.
        if (cloudReachable == false)
        {
            return For(ClockReadinessSurface.ConfirmClock);
        }

        // For example, 30 seconds unverified shows Checking, while 90 seconds or more shows
        // CheckFailed.
        return unverifiedFor < ConnectedCheckPatience
            ? For(ClockReadinessSurface.Checking)
            : For(ClockReadinessSurface.CheckFailed);
    }

    /// <summary>
    /// Words the operator sees, keyed by surface. Pure and static, so any test
    /// can assert the copy without standing up the shell.
    /// </summary>
    public static string HeadlineFor(ClockReadinessSurface surface)
    {
        // Silent and any other unlisted surface get an empty headline.
        return surface switch
        {
            // Spoken while the startup decision runs.
            ClockReadinessSurface.Checking =>
                "RenvaTor is checking this computer's date and time.",
            // Says WHY confirmation is being offered, because that is the one
            // thing an operator could act on instead.
            ClockReadinessSurface.ConfirmClock =>
                "This computer can't reach the internet, so RenvaTor can't "
                + "check its date and time. If the date and time below are "
                + "right, confirm them.",
            // Deliberately NOT worded as a proven manipulation.
            ClockReadinessSurface.ClockLooksWrong =>
                "This computer's date and time changed unexpectedly. If the "
                + "date and time below are right, confirm them.",
            // The patience window elapsed with no usable answer.
            ClockReadinessSurface.CheckFailed =>
                "RenvaTor hasn't been able to check this computer's date and time. "
                + "If the date and time below are right, confirm them.",
            // Names what was confirmed, so it is never taken for "the clock
            // has been checked against the network."
            ClockReadinessSurface.Confirmed =>
                "You confirmed this computer's date and time. RenvaTor will "
                + "check them again on its own the next time it's online.",
            _ => string.Empty,
        };
    }

    /// <summary>
    /// The headline is always derived from the surface, so the two cannot disagree.
    /// </summary>
    private static ClockReadinessPresentation For(ClockReadinessSurface surface) =>
        new(surface, HeadlineFor(surface));
}
