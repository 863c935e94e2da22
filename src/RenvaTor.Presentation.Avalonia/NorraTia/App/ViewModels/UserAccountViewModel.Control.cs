/*
 * Keeps the physical train control form and decides which control commands may be sent. The gates
 * combine four things: whether the control snapshot belongs to the running startup on this
 * backend, the chosen train's row in it, the signed-in user, and the form's text fields parsed
 * with the invariant culture. Each command is built around an endpoint path and a gate.
 * BeginPhysicalControlAsync passes that path on to RunPhysicalControlAsync and chooses the busy
 * lane from it. After a relevant change, NotifyPhysicalControlState swaps each stored train choice
 * for the matching row of the current snapshot, then re-raises the dependent properties and
 * command availability.
 */
using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The physical control state of the account surface: the control the backend reported for the
/// running startup, the train chosen to drive, the claim and drive form, and the gates that
/// RunPhysicalControlAsync (.ControlRunner) checks before it sends.
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// The chosen train row. NotifyPhysicalControlState swaps it for the row with the same TrainId
    /// in the current rows, or sets it to null once that train is no longer among them.
    /// </summary>
    private PhysicalControlTrain? controlTrain;
    private PhysicalControlBlock? controlBlock;
    /// <summary>
    /// Cleared by the ControlBlock setter whenever the newly chosen block has no end with this
    /// entry's ConnectionId.
    /// </summary>
    private PhysicalControlBlockEnd? controlBlockEntry;
    private PhysicalControlTrackSection? controlSection;
    /// <summary>
    /// Kept as text. CanClaimPhysicalTrain accepts it only when it parses as an invariant-culture
    /// double of zero or more: "1.5" passes, while "1,5" and "-2" do not.
    /// </summary>
    private string controlOffset = "0";
    private bool controlFacing = true;
    /// <summary>
    /// Speed step as text. CanDrivePhysicalTrain requires an invariant-culture integer from 0 to
    /// 126, so "126" passes while "127" and "12.5" do not.
    /// </summary>
    private string controlSpeed = "0";
    private bool controlForward = true;
    /// <summary>
    /// Function number as text. CanSetPhysicalFunction requires an integer from 0 to 28.
    /// </summary>
    private string controlFunction = "0";
    /// <summary>
    /// Null and empty both show as an empty message through PhysicalControlMessage.
    /// </summary>
    private string? controlMessage;

    /// <summary>The control this view read belongs to the running startup on this backend.</summary>
    public bool HasPhysicalControl =>
        HasPhysicalStartup
        && controlObserved
        && physicalControl is { } control
        && physicalControlHost == observation.RuntimeInstanceId
        && control.SessionId == physicalStartup!.SessionId;

    /// <summary>
    /// A default Trains array is mapped to Empty, because enumerating a default ImmutableArray
    /// throws, and the FirstOrDefault lookups below enumerate this property.
    /// </summary>
    public ImmutableArray<PhysicalControlTrain> ControlTrains =>
        HasPhysicalControl && !physicalControl!.Trains.IsDefault ? physicalControl.Trains : ImmutableArray<PhysicalControlTrain>.Empty;

    public PhysicalControlTrain? ControlTrain
    {
        get => controlTrain;
        set
        {
            // The train box lets its choice go while its rows are read anew: that chooses no train.
            if (IsStopping || value is null || !SetProperty(ref controlTrain, value))
            {
                return;
            }
            // Only a real change to a non-null train reaches this call, which re-resolves the
            // choice against the current rows and refreshes every gate.
            NotifyPhysicalControlState();
        }
    }

    public ImmutableArray<PhysicalControlBlock> ControlBlocks =>
        HasPhysicalControl ? physicalControl!.MeasuredBlocks : ImmutableArray<PhysicalControlBlock>.Empty;

    public PhysicalControlBlock? ControlBlock
    {
        get => controlBlock;
        set
        {
            // The entry end survives only if the new block has an end with the same ConnectionId.
            // Choosing null, or a block without that end, drops the entry, so a claim never pairs
            // one block with another block's end.
            if (SetProperty(ref controlBlock, value) && controlBlockEntry is { } entry
                && value?.Ends.Any(end => end.ConnectionId == entry.ConnectionId) != true)
            {
                controlBlockEntry = null;
            }
            // The end list and the entry both depend on the block, so they are announced on every
            // set, even when SetProperty found no change.
            OnPropertyChanged(nameof(ControlBlockEnds));
            OnPropertyChanged(nameof(ControlBlockEntry));
            NotifyPhysicalControlState();
        }
    }

    public ImmutableArray<PhysicalControlBlockEnd> ControlBlockEnds => controlBlock?.Ends ?? ImmutableArray<PhysicalControlBlockEnd>.Empty;

    /// <summary>The end of the block behind the train, its offset measured from there.</summary>
    public PhysicalControlBlockEnd? ControlBlockEntry
    {
        get => controlBlockEntry;
        set { if (SetProperty(ref controlBlockEntry, value)) NotifyPhysicalControlState(); }
    }

    public ImmutableArray<PhysicalControlTrackSection> ControlSections =>
        HasPhysicalControl && !physicalControl!.TrackSections.IsDefault ? physicalControl.TrackSections : ImmutableArray<PhysicalControlTrackSection>.Empty;

    public PhysicalControlTrackSection? ControlSection
    {
        get => controlSection;
        set { if (SetProperty(ref controlSection, value)) NotifyPhysicalControlState(); }
    }

    public string ControlOffsetText
    {
        get => controlOffset;
        // A null from a cleared box becomes an empty string, and an empty string fails the parse
        // in CanClaimPhysicalTrain.
        set { if (SetProperty(ref controlOffset, value ?? "")) NotifyPhysicalControlState(); }
    }

    public bool ControlFacing
    {
        get => controlFacing;
        // Raises no state notification because no gate reads controlFacing.
        // RunPhysicalControlAsync reads it only when building a claim.
        set => SetProperty(ref controlFacing, value);
    }

    public bool ControlForward
    {
        get => controlForward;
        // Like ControlFacing, this is read only at send time, by the drive request.
        set => SetProperty(ref controlForward, value);
    }

    public string ControlFunctionText
    {
        get => controlFunction;
        // Null becomes an empty string, which fails the integer parse in CanSetPhysicalFunction.
        set { if (SetProperty(ref controlFunction, value ?? "")) NotifyPhysicalControlState(); }
    }

    /// <summary>Where measured blocks stand, a train is claimed by block and entry end; else by track section.</summary>
    public bool ControlUsesBlockPosition => HasPhysicalControl && !physicalControl!.MeasuredBlocks.IsDefaultOrEmpty;

    /// <summary>The signed-in user controls the chosen train.</summary>
    public bool OwnsControlTrain =>
        controlTrain is { } chosen
        && observation.Snapshot.UserId is { } user
        && ControlTrains.FirstOrDefault(row => row.TrainId == chosen.TrainId)?.ControllerUserId == user;

    public string PhysicalControlMessage => controlMessage ?? "";

    /// <summary>The scope control requests name: the running startup's.</summary>
    private PhysicalStartupRequest? ControlScope() => HasPhysicalStartup ? PhysicalStartupScope() : null;

    /// <summary>
    /// The base gate for ordinary commands. A pending ordinary command blocks it, but a pending
    /// stop does not, because it checks only controlBusy.
    /// </summary>
    public bool CanReadPhysicalControl =>
        !IsStopping && HasPhysicalStartup && CanContactBackend && client is IPhysicalControlClient && !controlBusy;

    /// <summary>
    /// Example: a train whose row has no ControllerUserId, with offset "0" and measured blocks
    /// present, passes only once both a block and its entry end are chosen. Without measured
    /// blocks, a track section is required instead.
    /// </summary>
    public bool CanClaimPhysicalTrain =>
        CanReadPhysicalControl && controlObserved
        && controlTrain is { } train
        && ControlTrains.FirstOrDefault(row => row.TrainId == train.TrainId) is { ControllerUserId: null }
        && double.TryParse(controlOffset, NumberStyles.Float, CultureInfo.InvariantCulture, out double offset) && offset >= 0
        && (ControlUsesBlockPosition ? controlBlock is not null && controlBlockEntry is not null : controlSection is not null);

    /// <summary>
    /// Driving needs a read control that belongs to the running startup and a train the signed-in
    /// user already controls, besides a speed step from 0 to 126.
    /// </summary>
    public bool CanDrivePhysicalTrain =>
        CanReadPhysicalControl && HasPhysicalControl && OwnsControlTrain
        && int.TryParse(controlSpeed, NumberStyles.Integer, CultureInfo.InvariantCulture, out int step) && step is >= 0 and <= 126;

    public bool CanSetPhysicalFunction =>
        CanReadPhysicalControl && HasPhysicalControl && OwnsControlTrain
        && int.TryParse(controlFunction, NumberStyles.Integer, CultureInfo.InvariantCulture, out int function) && function is >= 0 and <= 28;

    /// <summary>Stops use their own busy flag, so a stop can go out while an ordinary command is pending.</summary>
    public bool CanStopPhysicalTrain =>
        !IsStopping && HasPhysicalControl && OwnsControlTrain && CanContactBackend && !controlSafetyBusy;

    /// <summary>
    /// Stopping every train needs no chosen or owned train, only a control that belongs to the
    /// running startup and an idle safety lane.
    /// </summary>
    public bool CanStopAllPhysicalTrains => !IsStopping && HasPhysicalControl && CanContactBackend && !controlSafetyBusy;

    /// <summary>
    /// Ending control waits until both the ordinary and the safety lanes are idle.
    /// </summary>
    public bool CanEndPhysicalControl =>
        !IsStopping && HasPhysicalControl && CanContactBackend && !controlBusy && !controlSafetyBusy;

    /// <summary>A restricted-speed report is the signed-in driver's own, for the train they control.</summary>
    private bool CanSubmitPhysicalRestricted(PhysicalControlRequest? intent, Guid? reporter) =>
        CanReadPhysicalControl && HasPhysicalControl && OwnsControlTrain
        && intent is { RestrictedReport: not null } && intent.TrainId == controlTrain?.TrainId
        && reporter is { } user && user == observation.Snapshot.UserId;

    private bool isPhysicalControlExpanded;

    public bool IsPhysicalControlExpanded
    {
        get => isPhysicalControlExpanded;
        set => SetProperty(ref isPhysicalControlExpanded, value);
    }

    /// <summary>
    /// The checks run in order, so the sending message takes precedence over the unread, held and
    /// active states.
    /// </summary>
    public string PhysicalControlStatus =>
        !HasPhysicalStartup ? "Prepare the real railroad before driving."
        : controlBusy || controlSafetyBusy ? "Sending to the command station..."
        : !HasPhysicalControl ? "Train control has not been read yet. Refresh it."
        : physicalControl!.OutputHeld ? "Train output is held: " + (string.IsNullOrEmpty(physicalControl.HoldReason) ? "no reason given" : ControlReason(physicalControl.HoldReason))
        : physicalControl.Active ? "Train control is active." : "Train control is not active.";

    /// <summary>
    /// Example: a row held by the signed-in user at step 40, reversing, with no dispatch reason,
    /// reads "You control it · speed step 40 reverse".
    /// </summary>
    public string PhysicalControlTrainStatus =>
        controlTrain is not { } chosen ? "No train selected."
        : ControlTrains.FirstOrDefault(row => row.TrainId == chosen.TrainId) is not { } row ? "This train is no longer under physical control."
        : (row.ControllerUserId is null ? "Not claimed" : row.ControllerUserId == observation.Snapshot.UserId ? "You control it" : "Someone else controls it")
            + " · speed step " + row.AppliedSpeedStep + (row.Forward ? " forward" : " reverse")
            + (string.IsNullOrEmpty(row.LastDispatchReason) ? "" : " · " + ControlReason(row.LastDispatchReason));

    public IAsyncRelayCommand RefreshPhysicalControlCommand { get; private set; } = null!;
    public IAsyncRelayCommand ClaimPhysicalTrainCommand { get; private set; } = null!;
    public IAsyncRelayCommand DrivePhysicalTrainCommand { get; private set; } = null!;
    public IAsyncRelayCommand PhysicalFunctionOnCommand { get; private set; } = null!;
    public IAsyncRelayCommand PhysicalFunctionOffCommand { get; private set; } = null!;
    public IAsyncRelayCommand StopPhysicalTrainCommand { get; private set; } = null!;
    public IAsyncRelayCommand StopAllPhysicalTrainsCommand { get; private set; } = null!;
    public IAsyncRelayCommand EndPhysicalControlCommand { get; private set; } = null!;

    /// <summary>
    /// Until this runs, the command properties are null. The null-conditional
    /// NotifyCanExecuteChanged calls in NotifyPhysicalControlState tolerate that.
    /// </summary>
    private void InitializeControlCommands()
    {
        // Refresh is built directly around the read path. Because read is not a stop path,
        // BeginPhysicalControlAsync sends it on the ordinary lane.
        RefreshPhysicalControlCommand = new AsyncRelayCommand(
            () => BeginPhysicalControlAsync("/api/v1/organization-files/physical-control/read"), () => CanReadPhysicalControl);
        ClaimPhysicalTrainCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/claim-train", () => CanClaimPhysicalTrain);
        DrivePhysicalTrainCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/drive", () => CanDrivePhysicalTrain);
        // The on and off commands share one path. Only this one passes true, which
        // RunPhysicalControlAsync copies into FunctionOn.
        PhysicalFunctionOnCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/function", () => CanSetPhysicalFunction, true);
        PhysicalFunctionOffCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/function", () => CanSetPhysicalFunction);
        // The stop paths are the only ones BeginPhysicalControlAsync sends with safety set, so
        // they set controlSafetyBusy instead of controlBusy.
        StopPhysicalTrainCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/stop-train", () => CanStopPhysicalTrain);
        StopAllPhysicalTrainsCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/stop-all", () => CanStopAllPhysicalTrains);
        EndPhysicalControlCommand = PhysicalControlCommand("/api/v1/organization-files/physical-control/end", () => CanEndPhysicalControl);
    }

    /// <summary>Sends one control command; the stops go out on the safety lane.</summary>
    private Task BeginPhysicalControlAsync(string path, bool functionOn = false,
        PhysicalControlRequest? restrictedIntent = null, Guid? reporter = null) =>
        RunPhysicalControlAsync(path,
            safety: path is "/api/v1/organization-files/physical-control/stop-train" or "/api/v1/organization-files/physical-control/stop-all",
            functionOn, restrictedIntent, reporter);

    /// <summary>Takes the control train from the current control rows and announces the control panel; the rows go
    /// first, so that the train box finds the train among them.</summary>
    private void NotifyPhysicalControlState()
    {
        OnPropertyChanged(nameof(ControlTrains));
        // The job and hostler train boxes list the same rows: their choices are taken again the same way.
        OnPropertyChanged(nameof(PhysicalJobTrains));
        OnPropertyChanged(nameof(PhysicalHostlerTrains));
        if (controlTrain is { } chosen)
        {
            // Replacing the instance picks up the row's latest controller and speed, and a
            // vanished train becomes null. Writing the field directly also bypasses the setter,
            // which ignores null.
            controlTrain = ControlTrains.FirstOrDefault(row => row.TrainId == chosen.TrainId);
        }
        // The job train is re-resolved through its field, while the hostler train goes through its
        // property. Either becomes null when its train is absent from the current rows.
        physicalJobTrain = ControlTrains.FirstOrDefault(row => row.TrainId == physicalJobTrain?.TrainId);
        PhysicalHostlerTrain = ControlTrains.FirstOrDefault(row => row.TrainId == PhysicalHostlerTrain?.TrainId);
        // These properties all derive from the snapshot, the choices or the busy flags, so each
        // one is re-raised after the choices have been resolved.
        foreach (string property in new[]
                 {
                     nameof(HasPhysicalControl), nameof(ControlTrain), nameof(OwnsControlTrain), nameof(ControlUsesBlockPosition),
                     nameof(ControlBlocks), nameof(ControlBlockEnds), nameof(ControlSections),
                     nameof(PhysicalControlStatus), nameof(PhysicalControlTrainStatus), nameof(PhysicalControlMessage),
                     nameof(CanReadPhysicalControl), nameof(CanClaimPhysicalTrain), nameof(CanDrivePhysicalTrain),
                     nameof(CanSetPhysicalFunction), nameof(CanStopPhysicalTrain), nameof(CanStopAllPhysicalTrains),
                     nameof(CanEndPhysicalControl), nameof(CanAskWhyControlTrain),
                     nameof(PhysicalJobTrain), nameof(PhysicalHostlerPower),
                 })
        {
            OnPropertyChanged(property);
        }
        // Command availability is re-evaluated after the property notifications, so the gates read
        // the resolved choices.
        foreach (var command in new[]
                 {
                     RefreshPhysicalControlCommand, ClaimPhysicalTrainCommand, DrivePhysicalTrainCommand, PhysicalFunctionOnCommand,
                     PhysicalFunctionOffCommand, StopPhysicalTrainCommand, StopAllPhysicalTrainsCommand, EndPhysicalControlCommand,
                     // The run page's reads of the train's work wait for the control as well.
                     RefreshPhysicalFreightCommand, RefreshPhysicalInspectionCommand, RefreshPhysicalMechanicCommand,
                     RefreshPhysicalTrackWorkCommand,
                 })
        {
            // The null-conditional call tolerates commands that have not been created yet.
            command?.NotifyCanExecuteChanged();
        }
        // The why command is refreshed on its own because it sits outside the array above.
        WhyControlTrainCommand?.NotifyCanExecuteChanged();
        // The inspection's actions wait for the train to stand still.
        NotifyPhysicalInspectionViewState();
    }
}
