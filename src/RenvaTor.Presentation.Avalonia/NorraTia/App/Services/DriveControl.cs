using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.Services;

/// <summary>The answer a drive session gives to a command: accepted or refused,
/// with the message to show and the refusal reason.</summary>
public sealed record DriveCommandResult(bool Accepted, string Message, string? Reason = null)
{
    /// <summary>The block a run will stop at, when the session names one.</summary>
    public Guid? StopsAtBlockId { get; init; }

    /// <summary>The block the answer concerns, when the session names one.</summary>
    public Guid? BlockId { get; init; }

    /// <summary>
    /// One shared accepted answer with an empty message. A variant made with `with` is a copy, so
    /// StopsAtBlockId or BlockId set that way never touches this instance.
    /// </summary>
    public static DriveCommandResult Sent { get; } = new(true, "");

    /// <summary>
    /// The parameters come reason first, then message, the reverse of the constructor's order.
    /// Positional callers must keep the two apart.
    /// </summary>
    public static DriveCommandResult Refused(string reason, string message) => new(false, message, reason);
}

/// <summary>
/// What the desktop asks of a drive session: reading the board, throttle,
/// functions, stopping, placing trains, signals, routed runs and laps.
/// </summary>
public interface IDriveControl
{
    /// <summary>Reads the drive board of the layout.</summary>
    Task<DriveBoard> ReadAsync(Guid layoutId, CancellationToken cancellationToken = default);

    /// <summary><paramref name="speedStep"/> 0–126; <paramref name="forward"/> false is reverse.</summary>
    Task<DriveCommandResult> ThrottleAsync(
        Guid trainId, int speedStep, bool forward, CancellationToken cancellationToken = default);

    /// <summary><paramref name="function"/> is the display label (1–28).</summary>
    Task<DriveCommandResult> FunctionAsync(
        Guid trainId, int function, bool on, CancellationToken cancellationToken = default);

    /// <summary>
    /// A decoder function named by its sound instead of by number.
    /// <paramref name="role"/> is the role word, <c>"bell"</c> or <c>"horn"</c>;
    /// the server resolves which function it is.
    /// </summary>
    Task<DriveCommandResult> MacroFunctionAsync(
        Guid trainId, string role, bool on, CancellationToken cancellationToken = default);

    Task<DriveCommandResult> StopAsync(Guid trainId, CancellationToken cancellationToken = default);

    /// <summary>Put a train on the layout by placing it on a block.</summary>
    Task<DriveCommandResult> TakeControlAsync(
        Guid trainId, Guid blockId, Guid entryEdgeId, double offsetMm, bool facingIncreasing = true,
        CancellationToken cancellationToken = default);

    /// <summary>The aspect and hold a signal is showing.</summary>
    Task<DriveSignal> ReadSignalAsync(
        Guid layoutId, Guid signalNodeId, CancellationToken cancellationToken = default);

    /// <summary>Hold a signal at danger, or release the hold.</summary>
    Task<DriveCommandResult> HoldSignalAsync(
        Guid signalNodeId, bool hold, CancellationToken cancellationToken = default);

    /// <summary>
    /// A routed run from the block the train stands in to
    /// <paramref name="destinationBlockId"/>
    /// (<see cref="TakeControlAsync"/> places the train first).
    /// </summary>
    Task<DriveCommandResult> RunToAsync(
        Guid trainId, Guid destinationBlockId, CancellationToken cancellationToken = default);

    /// <summary>
    /// Enrol the train in running laps, or withdraw an existing enrolment;
    /// <paramref name="action"/> names which.
    /// </summary>
    Task<DriveCommandResult> LapsAsync(
        Guid trainId, string action, CancellationToken cancellationToken = default);

    /// <summary>
    /// Ask a signal to show <paramref name="aspect"/>. Unless a session supports it,
    /// the request is refused as unavailable.
    /// </summary>
    Task<DriveCommandResult> SetSignalAspectAsync(
        Guid signalNodeId, string aspect, CancellationToken cancellationToken = default)
        => Task.FromResult(DriveCommandResult.Refused(
            "signal_aspect_actuation_unavailable",
            SignalAspectText.Refused("The signal", "signal_aspect_actuation_unavailable")));
}

/// <summary>
/// The words RenvaTor uses when a run is refused because of a block's
/// length or its stop markers, so every surface words the refusal the same way.
/// </summary>
public static class RunToRefusalText
{
    /// <summary>The one refusal about a block that is not about its length: the
    /// operator's fix is a marker and not a measurement.</summary>
    private const string StopMarkersUnplaced = "organization_stop_geometry_measurement_required";

    /// <summary>What the operator does about a block's unreadable markers.</summary>
    private const string RemakeMarkers =
        "Save the block's markers again on the website, or import the "
        + "layout there again, then export the layout again.";

    /// <summary>
    /// The <c>reason</c> behind a refused run when it concerns the length or the
    /// stop markers of a block, written for a person to act on.
    /// <c>null</c> for any other reason.
    /// </summary>
    /// <remarks>
    /// Names the block (<paramref name="blockId"/> resolved through
    /// <paramref name="blockName"/>) when its name is known.
    /// </remarks>
    public static string? BlockLengthRefusal(string reason, Guid? blockId, Func<Guid, string?> blockName)
    {
        // Checked before the reason is looked at, so a null lookup throws even for reasons that
        // would return null.
        ArgumentNullException.ThrowIfNull(blockName);
        // The flag is false for the codes ending in "_required" (the block has no length) and true
        // for those ending in "_unusable" (lengths disagree or cannot be read). The second value
        // is what the operator does afterwards; null means the reason is not about a block's
        // length.
        var (required, next) = reason switch
        {
            "simulation_schedule_run_to_block_length_required"
                => (false, "Run to again"),
            "native_physical_schedule_run_to_block_length_required" => (false, "Run to again"),
            "schedule_block_length_required" => (false, "start the schedule again"),
            "simulation_schedule_run_to_block_length_unusable"
                => (true, "Run to again"),
            "native_physical_schedule_run_to_block_length_unusable" => (true, "Run to again"),
            "schedule_block_length_unusable" => (true, "start the schedule again"),
            _ => (false, (string?)null),
        };
        // The stop-marker code maps to a null next step but still needs a sentence, so it is let
        // through here.
        if (next is null && reason != StopMarkersUnplaced) return null;

        // A name that is null, empty or only whitespace after trimming falls back to the generic
        // subject.
        var name = blockId is { } id ? blockName(id)?.Trim() : null;
        var subject = string.IsNullOrEmpty(name)
            ? "A block on the way"
            : global::RenvaTor.Runtime.Contracts.BlockNamePhrase.Of(name);
        // This must come before the length wording. Otherwise this code would reach it with no
        // next step and end in "then .".
        if (reason == StopMarkersUnplaced)
        {
            return subject + " has stop markers that RenvaTor cannot place"
                           + " yet on the track leading into it, so it cannot"
                           + " stop a train there by itself. Drive the train in"
                           + " by hand.";
        }

        // For example, "simulation_schedule_run_to_block_length_unusable" with no known name gives
        // "A block on the way has lengths that disagree ... measure it, then Run to again."
        return !required
            ? subject + " has no length, so RenvaTor cannot follow a train through it. Give it a length"
                      + " in Block settings or measure it, then " + next + "."
            : subject + " has lengths that disagree or cannot be read, so RenvaTor cannot follow a train"
                      + " through it. Set one length in Block settings or measure it, then " + next + ".";
    }

    /// <summary>
    /// The <c>reason</c> behind a refused run when a block's stop marker cannot be
    /// used, as a sentence about the marker — <c>null</c> for any other reason.
    /// </summary>
    public static string? MarkerOwnRefusal(string reason) => reason switch
    {
        "organization_stop_geometry_marker_id_invalid" =>
            "the identity it carries cannot be read, so RenvaTor does not run it. " + RemakeMarkers,
        "organization_stop_geometry_marker_id_duplicate" =>
            "it carries the same identity as another of the block's markers, so "
            + "RenvaTor runs neither of them. " + RemakeMarkers,
        "organization_stop_geometry_marker_reset_invalid" =>
            "how its contact resets is not stated in a form RenvaTor can read, "
            + "so RenvaTor does not run it. " + RemakeMarkers,
        _ => null,
    };
}

/// <summary>
/// The sentence behind a run refused because the layout's train reversal rules
/// do not let the train be turned, or could not decide whether it may be.
/// </summary>
public static class TrainReversalText
{
    /// <summary>
    /// Matched ordinally and case-sensitively. Any reason with this start gets the generic rules
    /// sentence below.
    /// </summary>
    private const string RulePrefix = "train_reversal_rule_";

    /// <summary>
    /// RenvaTor's words for the reversal refusal <paramref name="reason"/> codes
    /// and for the <c>train_reversal_rule_*</c> codes. <c>null</c> for any other reason.
    /// </summary>
    public static string? Sentence(string? reason)
    {
        // The simulated and the physical run share one sentence, so both surfaces word the refusal
        // the same way.
        if (reason is "simulation_schedule_run_to_reversal_not_permitted"
            or "native_physical_schedule_run_to_reversal_not_permitted")
        {
            return "The layout's train reversal rules do not let this train be turned to back to that block, "
                   + "so it was not moved. Its consist may be marked as unable to reverse; change that on the "
                   + "website, or drive the train there by hand.";
        }

        // The raw code is quoted in the sentence because this branch covers many codes that have
        // no wording of their own. A null reason falls through to null.
        if (reason is not null && reason.StartsWith(RulePrefix, StringComparison.Ordinal))
        {
            return "The layout's train reversal rules could not decide whether this train may be turned, so it"
                   + " was not turned (code: " + reason + "). Check the train reversal rules on the layout's"
                   + " rules page on the website, then export the layout again.";
        }

        return null;
    }
}

/// <summary>
/// The words for layout-driven operation, kept below the view model.
/// </summary>
public static class DriveCopy
{
    public const string Title = "Drive";
    public const string Starting = "Starting your layout...";
    public const string Stopping = "Stopping your trains...";
    public const string Stopped = "Not running. Choose Run to start your layout again.";
    public const string SimulationRunning = "A simulation of your layout is running.";
    public const string PhysicalRunning = "You are driving the real railroad.";

    public const string LayoutChanged =
        "The open layout changed while starting. Choose Run to start it again.";

    public const string SimulationContextUnavailable =
        "Your layout is still opening. Choose Run in a moment to start it.";

    public const string PhysicalUnavailable =
        "This computer cannot drive the real railroad. Open Hardware Setup to see what the layout needs.";

    public const string SimulationOnly =
        "This layout runs in simulation only. Its command station is simulated, so no hardware is needed and no real trains move.";

    public const string SimulatedStation = "Simulated command station";

    /// <summary>What the run in hand is called: "operating session",
    /// "Arcade pickup", "Arcade simulation", "real railroad session" or
    /// "simulation session".</summary>
    public static string SessionName(CtcDriveSession session) =>
        session.Profile == "OperatingSession"
            ? "operating session"
            : session.Profile == "Arcade"
                ? session.Kind == CtcDriveKind.Physical ? "Arcade pickup" : "Arcade simulation"
                : session.Kind == CtcDriveKind.Physical ? "real railroad session" : "simulation session";

    /// <summary>The run's name, capitalised, for the start of a sentence.</summary>
    public static string SessionLabel(CtcDriveSession session)
    {
        // SessionName never returns an empty string, so indexing the first character is safe.
        var name = SessionName(session);
        // For example, "simulation session" becomes "Simulation session". Only the first letter
        // changes.
        return char.ToUpperInvariant(name[0]) + name[1..];
    }

    /// <summary>
    /// Where ending that kind of run is done: a real railroad run on the Run page,
    /// a simulation on the Start Session screen.
    /// </summary>
    private static string EndsOn(CtcDriveSession session) =>
        session.Kind == CtcDriveKind.Physical ? "the Run page" : "the Start Session screen";

    /// <summary>
    /// Drive entered a run that was already going: it leaves the run untouched and
    /// says where ending it is done.
    /// </summary>
    public static string InsideSession(CtcDriveSession session) =>
        $"Drive is working inside the {SessionName(session)} running on this layout and leaves it running. "
        + $"End it on {EndsOn(session)}.";

    /// <summary>
    /// Drive was left while the run stayed up: says where ending it is done and how
    /// to drive inside it again.
    /// </summary>
    public static string LeftRunning(CtcDriveSession session) =>
        $"The {SessionName(session)} is still running on this layout. "
        + $"End it on {EndsOn(session)}, or choose Run to drive inside it again.";

    /// <summary>
    /// Editing while a run is still going on the layout.
    /// </summary>
    public static string EditingWhileRunning(CtcDriveSession session) =>
        "Editing. The " + SessionName(session) + " is still running on this layout. Choose Run to drive again.";

    /// <summary>
    /// Why this run is the simulation: the layout has no command station saved, its
    /// station did not connect (with <paramref name="connectFailure"/> as the reason),
    /// or its station is not connected.
    /// </summary>
    public static string SimulationBecause(string? stationDriver, string? connectFailure = null)
    {
        // Checked first, so DriverWord is never called with a null driver.
        if (stationDriver is null)
        {
            return "This layout has no command station saved, so this is a simulation of your layout."
                   + " Add one in Hardware Setup to drive the real railroad.";
        }

        // An empty failure text counts as no failure and gets the "not connected" wording.
        if (connectFailure is { Length: > 0 } reason)
        {
            // Sentence strips trailing full stops and spaces so the reason sits inside the
            // brackets. "Port busy. " becomes "(Port busy)".
            return $"Your {CtcDriveCopy.DriverWord(stationDriver)} did not connect ({Sentence(reason)}), so this"
                   + " is a simulation of your layout. Choose Connect to try the real railroad again.";
        }

        return "Your " + CtcDriveCopy.DriverWord(stationDriver) +
               " is not connected, so this is a simulation of your layout. Choose Connect to drive the real railroad.";
    }

    /// <summary>
    /// The real railroad is connected: how many trains were set to stop and what is
    /// known of track power.
    /// </summary>
    public static string Physical(
        string driver, bool? powerOn, bool stationReportsPower,
        PhysicalQuickStartReport? stops)
    {
        // A null report and a report with zero stopped trains both add nothing. Exactly one
        // stopped train gets the singular sentence.
        var halted = stops is not null && stops.TrainsStopped > 0
            ? stops.TrainsStopped == 1
                ? " One train RenvaTor controls was set to stop."
                : $" {stops.TrainsStopped} trains RenvaTor controls were set to stop."
            : "";
        // The guarded null arm must stay above the plain null arm, or a station that never reports
        // power would be told power "has not been reported yet".
        var power = powerOn switch
        {
            true => " Track power is on.",
            false => " Track power is off, so nothing can move. Choose Power on when you are ready.",
            null when !stationReportsPower =>
                $" Track power is unknown because your {driver} does not report it."
                + " Use Power on or Power off to set it.",
            null => " Track power has not been reported yet. Use Power on or Power off to set it.",
        };
        // Both inserted parts start with their own space and may be empty, so none is added here.
        return $"Your {driver} is connected, so you are driving the real railroad.{halted}{power}";
    }

    /// <summary>
    /// For example, reason "x" explained as "Y." gives "... did not start. Y. (x)". An empty
    /// explanation gives just "(x)".
    /// </summary>
    public static string SimulationRefused(string reason) =>
        // Never the raw code alone: an explanation that already carries its code
        // stands as it is, the rest get the code appended.
        "The simulation of your layout did not start. "
        + (NorraTia.App.ViewModels.SimulationSessionViewModel.Explain(reason).Contains("(code: ", StringComparison.Ordinal)
            ? NorraTia.App.ViewModels.SimulationSessionViewModel.Explain(reason)
            : (NorraTia.App.ViewModels.SimulationSessionViewModel.Explain(reason) is { Length: > 0 } e ? e + " " : "")
              + "(" + reason + ")");

    /// <summary>
    /// The run ended; when not everything was released, says whether every train
    /// was stopped and adds the report's own summary.
    /// </summary>
    public static string Ended(string ended, PhysicalSessionEndReport? report) =>
        report is null || report.NotReleased.IsDefaultOrEmpty
            ? ended
            : ended + (report.AllStopped
                ? " Every train RenvaTor controls is stopped, but not everything was released:"
                : " Not every stop could be confirmed:")
              + " " + report.Summary();

    /// <summary>
    /// The reason is appended raw in brackets, whatever it is.
    /// </summary>
    public static string StopRefused(string reason) =>
        "Your trains could not be stopped cleanly, so nothing else was changed. "
        + "Stop them on the throttle, then choose again. (" + reason + ")";

    /// <summary>Asks before leaving while trains are moving, naming how many.</summary>
    public static string ConfirmStop(int moving, string destination) =>
        moving == 1
            ? "A train is moving. Opening " + destination + " stops it and stops running your layout. Stop and continue?"
            : $"{moving} trains are moving. Opening {destination} stops them and stops running your layout. Stop and continue?";

    /// <summary>
    /// Strips any run of trailing full stops and spaces, not just one.
    /// </summary>
    private static string Sentence(string text) => text.TrimEnd('.', ' ');
}
