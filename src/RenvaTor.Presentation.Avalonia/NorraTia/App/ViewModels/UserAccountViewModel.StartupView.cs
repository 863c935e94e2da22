/*
 * Turns the current physical startup snapshot into display text, flags and lists for a view, and
 * builds the commands that send startup requests through BeginPhysicalStartupAsync. Every display
 * member reads through ShownPhysicalStartup, so while HasPhysicalStartup is false they fall back
 * to an empty string, an empty array, false or null. InitializeStartupViewCommands creates each
 * command with an endpoint path and a can-execute predicate. NotifyStartupViewCommands re-queries
 * all of them after state changes. The clock time and rate inputs feed both CanApplyRailroadClock
 * and PhysicalClockCommand, which parse the time with the same exact format.
 */
using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// What PhysicalStartupView reads of the current physical startup (railroad clock, episode,
/// restored state, device reset, the power-off question) and the startup commands it sends
/// through BeginPhysicalStartupAsync (.Startup).
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Kept as raw text so the user can type a partial or invalid time; it is parsed only when
    /// checking or building a "set" request.
    /// </summary>
    private string railroadClockTimeInput = "";
    /// <summary>
    /// Null means no rate entered; only a value above zero lets "set" run.
    /// </summary>
    private decimal? railroadClockRateInput;

    /// <summary>
    /// Hides the snapshot whenever HasPhysicalStartup is false, even if the physicalStartup field
    /// still holds a value.
    /// </summary>
    private PhysicalStartupSnapshot? ShownPhysicalStartup => HasPhysicalStartup ? physicalStartup : null;

    /// <summary>
    /// Each command is assigned in InitializeStartupViewCommands and stays null until that runs.
    /// </summary>
    public IAsyncRelayCommand PreparePhysicalLayoutCommand { get; private set; } = null!;
    public IAsyncRelayCommand ConfirmPowerOffCommand { get; private set; } = null!;
    public IRelayCommand DenyPowerOffCommand { get; private set; } = null!;
    public IAsyncRelayCommand EndPhysicalPreparationCommand { get; private set; } = null!;
    public IAsyncRelayCommand AcceptRestoredStateCommand { get; private set; } = null!;
    public IAsyncRelayCommand ResetPhysicalDevicesCommand { get; private set; } = null!;
    public IAsyncRelayCommand StopPhysicalResetCommand { get; private set; } = null!;
    public IAsyncRelayCommand RefreshSharedEpisodeCommand { get; private set; } = null!;
    public IAsyncRelayCommand StartClockCommand { get; private set; } = null!;
    public IAsyncRelayCommand StopClockCommand { get; private set; } = null!;
    public IAsyncRelayCommand ApplyRailroadClockCommand { get; private set; } = null!;
    public IRelayCommand UseObservedClockValuesCommand { get; private set; } = null!;

    public bool IsPowerOffQuestionVisible => physicalPowerOffQuestion;

    /// <summary>The startup's clock may be commanded: this view's startup owns the runtime and reports a clock.</summary>
    public bool CanEditRailroadClock => CanChangePhysicalRoster && ShownPhysicalStartup?.Clock is not null;

    public bool IsRailroadClockVisible => ShownPhysicalStartup?.Clock is not null;

    /// <summary>
    /// Uses the same format that CanApplyRailroadClock parses, so a shown time copied into the
    /// input is accepted.
    /// </summary>
    public string RailroadClockTime =>
        ShownPhysicalStartup?.Clock is { } clock ? clock.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) : "";

    /// <summary>
    /// For example, a Ratio of 4 renders as "Rate 4×".
    /// </summary>
    public string RailroadClockRate =>
        ShownPhysicalStartup?.Clock is { } clock ? "Rate " + clock.Ratio.ToString(CultureInfo.InvariantCulture) + "×" : "";

    /// <summary>
    /// The arms are tested in order, so a stopped clock reads "Clock stopped." whatever Advancing
    /// holds. A running clock with Advancing false falls through to the last arm.
    /// </summary>
    public string RailroadClockStatus => ShownPhysicalStartup?.Clock switch
    {
        null => "",
        { Running: false } => "Clock stopped.",
        { Advancing: true } => "Clock running.",
        _ => "Clock running, not advancing.",
    };

    public string RailroadClockTimeInput
    {
        get => railroadClockTimeInput;
        set
        {
            // A null value is stored as "", and the command is re-queried only when the stored
            // text actually changes.
            if (SetProperty(ref railroadClockTimeInput, value ?? ""))
            {
                // The null-conditional call lets this setter run before the commands exist.
                ApplyRailroadClockCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    public decimal? RailroadClockRateInput
    {
        get => railroadClockRateInput;
        set
        {
            if (SetProperty(ref railroadClockRateInput, value))
            {
                ApplyRailroadClockCommand?.NotifyCanExecuteChanged();
            }
        }
    }

    /// <summary>
    /// Joins the title, era name and the historical date in yyyy-MM-dd form with " · ", or gives ""
    /// when no episode context is shown.
    /// </summary>
    public string SelectedPhysicalEpisodeSummary =>
        ShownPhysicalStartup?.Episode?.Context.Episode is { } episode
            ? episode.Title + " · " + episode.EraName + " · " + episode.HistoricalDate.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : "";

    public string PhysicalEpisodeBriefing => ShownPhysicalStartup?.Episode?.Context.Episode.Subtitle ?? "";

    public bool IsPhysicalLayoutPrepared => HasPhysicalStartup;

    public string PhysicalRestorationSummary => ShownPhysicalStartup is { } startup
        ? startup.RestoredTrains + " trains and " + startup.RestoredConsists + " consists restored · "
            + startup.UnconfirmedManualTurnouts + " manual turnouts unconfirmed"
        : "";

    /// <summary>
    /// Each hold reason becomes a line of text through PhysicalStartupReason.
    /// </summary>
    public ImmutableArray<string> PhysicalRestorationDetails =>
        ShownPhysicalStartup?.HoldReasons.Select(PhysicalStartupReason).ToImmutableArray() ?? ImmutableArray<string>.Empty;

    public bool CanAcceptRestoredState => CanChangePhysicalRoster;

    /// <summary>
    /// For example, phase "Running" with 3 of 10 commands done and 1 failure gives "Running · 3 of
    /// 10 commands · 1 failed". The device name appears only when it is non-empty.
    /// </summary>
    public string PhysicalResetProgressText => ShownPhysicalStartup?.Reset is { } reset
        ? reset.Phase + " · " + reset.CompletedCommands + " of " + reset.TotalCommands + " commands"
            + (string.IsNullOrEmpty(reset.CurrentDeviceName) ? "" : " · " + reset.CurrentDeviceName)
            + (reset.FailureCount > 0 ? " · " + reset.FailureCount + " failed" : "")
        : "";

    /// <summary>
    /// The IsDefault check is needed because enumerating a default ImmutableArray throws.
    /// </summary>
    public ImmutableArray<string> PhysicalResetDetails =>
        ShownPhysicalStartup?.Reset is { } reset && !reset.Failures.IsDefault
            ? reset.Failures.Select(row => row.DeviceName + ": " + PhysicalStartupReason(row.Reason)).ToImmutableArray()
            : ImmutableArray<string>.Empty;

    /// <summary>
    /// The time must match "yyyy-MM-dd HH:mm:ss" exactly. With no offset in the text, AssumeLocal
    /// applies the local offset. A null rate fails the "&gt; 0" pattern.
    /// </summary>
    private bool CanApplyRailroadClock =>
        CanEditRailroadClock && railroadClockRateInput is > 0
        && DateTimeOffset.TryParseExact(railroadClockTimeInput, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeLocal, out _);

    private void InitializeStartupViewCommands()
    {
        // Preparing and confirming power-off call the same prepare endpoint; only the last
        // argument differs, and it is true just for the confirmation.
        PreparePhysicalLayoutCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/prepare", null, null, false),
            () => CanPreparePhysicalStartup);
        ConfirmPowerOffCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/prepare", null, null, true),
            () => physicalPowerOffQuestion && CanPreparePhysicalStartup);
        // Declining sends no request; it only clears the question and refreshes state.
        DenyPowerOffCommand = new RelayCommand(() =>
        {
            physicalPowerOffQuestion = false;
            NotifyState();
        });
        EndPhysicalPreparationCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/release", null, null, false),
            () => CanReleasePhysicalStartup);
        AcceptRestoredStateCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/accept-state", null, null, false),
            () => CanAcceptRestoredState);
        ResetPhysicalDevicesCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/reset-devices", null, null, false),
            () => CanChangePhysicalRoster);
        StopPhysicalResetCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/stop-reset", null, null, false),
            () => CanChangePhysicalRoster);
        RefreshSharedEpisodeCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/refresh-episode", null, null, false),
            () => CanChangePhysicalRoster);
        // The three clock commands share one endpoint and pass "start", "stop" or "set" as the
        // second argument.
        StartClockCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/clock", "start", null, false),
            () => CanEditRailroadClock);
        StopClockCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/clock", "stop", null, false),
            () => CanEditRailroadClock);
        ApplyRailroadClockCommand = new AsyncRelayCommand(
            () => BeginPhysicalStartupAsync("/api/v1/organization-files/physical-startup/clock", "set", null, false),
            () => CanApplyRailroadClock);
        // Copies the last reported clock into the inputs, and their setters re-query
        // ApplyRailroadClockCommand.
        UseObservedClockValuesCommand = new RelayCommand(() =>
        {
            if (ShownPhysicalStartup?.Clock is { } clock)
            {
                RailroadClockTimeInput = clock.Time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                // The clock's Ratio is converted to decimal to fit the rate input's type.
                RailroadClockRateInput = (decimal)clock.Ratio;
            }
        }, () => IsRailroadClockVisible);
        // The roster formation commands are created here too, so one call sets up both groups.
        InitializeRosterFormationCommands();
    }

    /// <summary>
    /// The clock command a clock request carries: the action on the clock the startup last
    /// reported, with the entered time and rate for "set".
    /// </summary>
    private SimulationClockCommand? PhysicalClockCommand(string action, Guid? sessionId)
    {
        // No request is built without a shown clock and a session id.
        if (ShownPhysicalStartup?.Clock is not { } clock || sessionId is not { } session)
        {
            return null;
        }
        if (action != "set")
        {
            // "start" and "stop" carry only the session, the clock's last reported Revision and
            // the action, with no time or rate.
            return new SimulationClockCommand(session, clock.Revision, action);
        }
        // For "set", the inputs are checked again here. An unparseable time or a rate of zero or
        // less yields null instead of a command. The rate is narrowed to float.
        return DateTimeOffset.TryParseExact(railroadClockTimeInput, "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture,
                   DateTimeStyles.AssumeLocal, out DateTimeOffset time) && railroadClockRateInput is { } rate && rate > 0
            ? new SimulationClockCommand(session, clock.Revision, action, time, (float)rate)
            : null;
    }

    private void NotifyStartupViewCommands()
    {
        // Null entries are skipped by the null-conditional call, so this can run before every
        // command exists.
        foreach (IRelayCommand? command in new IRelayCommand?[]
                 {
                     PreparePhysicalLayoutCommand, ConfirmPowerOffCommand, DenyPowerOffCommand, EndPhysicalPreparationCommand,
                     AcceptRestoredStateCommand, ResetPhysicalDevicesCommand, StopPhysicalResetCommand, RefreshSharedEpisodeCommand,
                     StartClockCommand, StopClockCommand, ApplyRailroadClockCommand, UseObservedClockValuesCommand,
                     RefreshPhysicalStartupCommand,
                 })
        {
            command?.NotifyCanExecuteChanged();
        }
        // The roster form's commands are refreshed in the same pass.
        NotifyPhysicalRosterForm();
    }
}
