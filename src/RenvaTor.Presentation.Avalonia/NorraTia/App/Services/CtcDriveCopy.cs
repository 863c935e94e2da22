using RenvaTor.Runtime.Contracts;
using NorraTia.App.ViewModels;

namespace NorraTia.App.Services;

/// <summary>
/// The prose a dispatcher reads when the button becomes Start driving, derived from the
/// session decision and the status report alone. Pure data in, exact words out.
///
///   "Your DCC-EX is connected, so this board now dispatches the real
///    railroad. 3 trains RenvaTor controls were set to stop. Track power is
///    off, so nothing can move. Choose Track power on when you are ready."
/// </summary>
public static class CtcDriveCopy
{
    public const string StartLabel = "Start driving";

    public const string SimulationAlreadyRunning =
        "A simulation of this layout is already running, so the board shows it.";

    public const string PhysicalAlreadyLive =
        "Physical dispatch is already running on this layout, so the board shows the real railroad.";

    public const string LayoutChanged =
        "The open layout changed while starting. Open the CTC Dispatcher again from the menu.";

    public const string SimulationContextUnavailable =
        "The simulation is not ready for this layout yet. Open Start Session from the menu to start one.";

    public const string PhysicalUnavailable =
        "This computer cannot run physical dispatch. Open the Run page to see what the layout needs.";

    public const string SimulationOnly =
        "This layout runs in simulation only. Its command station is simulated, so no hardware is needed and no real trains move.";

    public const string SimulationOnlyRefusal =
        "This layout runs in simulation only, so it cannot drive real trains. Start a simulation of it instead.";

    /// <summary>
    /// True when the driver type is a listener or a feedback source rather than a
    /// command station.
    /// </summary>
    public static bool IsListenerOrFeedback(string? driverType)
    {
        var kind = driverType?.Trim().ToUpperInvariant();
        // The driver type is compared trimmed and upper-cased, so "withrottle " matches; null
        // gives false.
        return kind is "WITHROTTLE" or "LOCONET_BDL" or "HSI88" or "BIDIB_FEEDBACK";
    }

    /// <summary>Why this is a simulation, using the driver the layout actually names.</summary>
    public static string SimulationBecause(string? stationDriver) =>
        stationDriver is null
            ? "This layout has no command station saved, so this is a simulation. Add one in Hardware Setup to drive the real railroad."
            : $"Your {DriverWord(stationDriver)} is not connected, so this is a simulation. Connect it in Hardware Setup to drive the real railroad.";

    /// <summary>
    /// <paramref name="powerOn"/> is what the command station reports, or null when it
    /// has not been read yet. <paramref name="stationReportsPower"/> says whether the
    /// driver can report power at all, because saying "Track power has not been
    /// reported" about one that never reports is wrong and invites the operator to go
    /// find a reading that is not coming.
    /// </summary>
    public static string Physical(string driver, bool? powerOn, bool stationReportsPower, PhysicalQuickStartReport? stops)
    {
        // Null stops and zero stops both add nothing; one train gets singular wording so the
        // sentence never reads "1 trains".
        var stopped = stops is { TrainsStopped: > 0 }
            ? (stops.TrainsStopped == 1
                ? " One train RenvaTor controls was set to stop."
                : $" {stops.TrainsStopped} trains RenvaTor controls were set to stop.")
            : "";

        // The order of arms matters: a null reading means "unknown" only when the driver can't
        // report power, and otherwise "not reported yet".
        var power = powerOn switch
        {
            true => " Track power is on.",
            false => " Track power is off, so nothing can move. Choose Track power on when you are ready.",
            null when !stationReportsPower =>
                $" Track power is unknown because your {driver} does not report it. Use the Track power buttons to set it.",
            _ => " Track power has not been reported yet. Use the Track power buttons to set it."
        };

        // Every optional part starts with its own space, so empty parts join without doubled
        // spaces.
        return
            $"Your {driver} is connected, so this board now dispatches the real railroad.{stopped}{power}";
    }

    /// <summary>
    /// The station answered the set but kept no memory of it. Saying track power is on
    /// would be a false statement a dispatcher acts on.
    /// </summary>
    public static string PowerUnconfirmed(bool on) =>
        $"Track power {(on ? "on" : "off")} was sent, but the command station has not confirmed it. Look at the command station, then choose Refresh.";

    /// <summary>
    /// How the first-train helper ended, for one sentence in the drive follow-up. A
    /// refusal is not an error here: the layout loaded and dispatch runs, the train
    /// is only missing, so the sentence must not read as a failure.
    /// </summary>
    public static string FirstTrain(SimulationFirstTrainReport? report)
    {
        if (report is null)
        {
            return "";
        }

        // A status other than those four, or one whose names or message are missing, adds nothing
        // rather than a half-filled sentence.
        return report.Status switch
        {
            "placed" or "already_placed" when report.TrainName is not null && report.BlockName is not null
                => $" {report.TrainName} is standing in {report.BlockName}.",
            "no_trains" or "no_fit" when report.Message is { Length: > 0 } message
                => $" {message}",
            _ => ""
        };
    }

    public static string SimulationRefused(string reason)
    {
        var explanation = SimulationSessionViewModel.Explain(reason);
        // When the explanation already carries "(code: ", the raw reason is left out so the code
        // isn't shown twice; an empty explanation drops its space.
        return "The simulation did not start. " + (explanation.Length > 0 ? explanation + " " : "") +
            (explanation.Contains("(code: ", StringComparison.Ordinal)
                ? "Open Start Session to see the layout's saved state."
                : $"Open Start Session to see the layout's saved state ({reason}).");
    }

    /// <summary>
    /// A dispatch reason, a hardware runtime reason and a startup reason are each
    /// explained in their own words.
    /// </summary>
    public static string PhysicalRefused(string reason, string driver)
    {
        // The prefix picks the explainer; a reason with neither prefix is treated as a startup
        // reason.
        var explanation = reason.StartsWith("physical_dispatch_", StringComparison.Ordinal)
            ? UserAccountViewModel.DispatchReason(reason)
            : reason.StartsWith("hardware_", StringComparison.Ordinal)
                ? UserAccountViewModel.HardwareRuntimeReason(reason)
                : UserAccountViewModel.PhysicalStartupReason(reason);

        // The raw reason always follows in brackets after the worded explanation.
        return $"Your {driver} is connected, but the real railroad did not start. {explanation} ({reason})";
    }

    /// <summary>The word a dispatcher uses for the command station on their bench.</summary>
    public static string DriverWord(string? driverType) =>
        (driverType?.Trim().ToUpperInvariant()) switch
        {
            "LOCONET" => "LocoNet command station",
            "MARKLIN" or "MAERKLIN" => "Märklin Central Station",
            "NCE" => "NCE",
            "DCC_EX" or "DCCEX" => "DCC-EX",
            "Z21" => "z21",
            "XPRESSNET" => "XpressNet station",
            "ESU" or "ECOS" => "ECoS",
            "JMRI" => "JMRI connection",
            "SIMULATOR" => "simulated command station",
            null or "" => "command station",
            var other => $"{other} command station"
        };
}
