/*
 * Backs the hardware connections panel with derived texts and commands that are created on first
 * use. Saved slots come from the hardwareConnections catalog and are numbered from 1 in catalog
 * order, and open slots are hidden unless asked for. A runtime connect or disconnect goes through
 * RunHardwareRuntimeAsync, which captures the account, files version and layout before the await
 * and adopts the answer only while they still match. The connection editor is a child view model
 * that calls NotifyHardwareConnectionsSurface on change, and while it exists the dialog counts as
 * open and slot changes are disabled. Driver use has its own client, busy flag and message.
 * NotifyHardwareConnectionsSurface re-raises every panel property and the can-execute of every
 * command already built.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The surface of the hardware connections panel (HardwareConnectionsView): the saved-slot
/// picker and its connection editor over the saved connections of .Hardware, the runtime
/// connect/disconnect over the hardware runtime client, and the driver-use card over the driver
/// usage client.
/// </summary>
public sealed partial class UserAccountViewModel
{
    private bool hardwareShowOpenSlots;
    private HardwareSlotChoice? selectedHardwareConnection;
    private HardwareConnectionEditorViewModel? hardwareConnectionEditor;
    private DriverUsageStatus? driverUsage;
    private string? driverUsageMessage;
    private bool driverUsageBusy;
    /// <summary>
    /// The commands live in nullable fields and are built on first read, so the surface notice only
    /// touches the ones that exist.
    /// </summary>
    private IAsyncRelayCommand? refreshHardwareCommand, connectSelectedHardwareCommand, toggleHardwareRuntimeCommand,
        disconnectSelectedHardwareCommand, disconnectAllHardwareCommand, saveHardwareConnectionFromEditorCommand, refreshDriverUsageCommand;
    private IRelayCommand? beginNewHardwareConnectionCommand, discardHardwareConnectionEditCommand;

    public bool ShowHardware => client is IHardwareConnectionsClient or IHardwareRuntimeClient;

    /// <summary>
    /// The inner setter raises only IsHardwareConnectionsExpanded, and only on a change, so this
    /// name is raised here on every set.
    /// </summary>
    public bool HardwareConnectionsExpanded
    {
        get => IsHardwareConnectionsExpanded;
        set
        {
            IsHardwareConnectionsExpanded = value;
            OnPropertyChanged();
        }
    }

    public bool IsHardwareSectionVisible => client is IDriverUsageClient;

    /// <summary>
    /// The panel counts as busy while a saved-connections read, a runtime read or a runtime connect
    /// or disconnect is pending.
    /// </summary>
    public bool IsHardwareBusy => hardwareConnectionsBusy || hardwareRuntimeBusy || hardwareRuntimeOperation is not null;

    /// <summary>
    /// For example, a catalog with 4 slots of which 1 is open reads "3 saved connection(s) for"
    /// followed by the layout name.
    /// </summary>
    public string HardwareConnectionsSummary =>
        !HasOpenLayout ? "Open a layout to set up its hardware."
        : hardwareConnections is not { } catalog ? "The saved connections of this layout have not been read yet."
        : catalog.Connections.Count(row => !IsOpenHardwareSlot(row)) + " saved connection(s) for " + catalog.LayoutName + ".";

    /// <summary>
    /// A catalog that refuses editing takes precedence over unsaved editor changes, and with
    /// neither the text is empty.
    /// </summary>
    public string HardwareConfigurationStatusText =>
        hardwareConnections is { EditingAvailable: false } catalog ? catalog.EditingReason ?? "Editing is not available for this layout."
        : hardwareConnectionEditor is { HasChanges: true } ? "Unsaved changes in the connection editor."
        : "";

    /// <summary>The saved slots, the open ones only when asked for.</summary>
    public ImmutableArray<HardwareSlotChoice> HardwareConnectionChoices =>
        hardwareConnections is { } catalog
            ? catalog.Connections.Select((row, index) => new HardwareSlotChoice(index + 1, row))
                .Where(choice => hardwareShowOpenSlots || !choice.IsOpen).ToImmutableArray()
            : ImmutableArray<HardwareSlotChoice>.Empty;

    public bool HasHardwareConnectionChoices => !HardwareConnectionChoices.IsEmpty;

    /// <summary>
    /// For example, 4 slots with 1 open reads "3 of 4 slots in use". Without a catalog the summary
    /// is empty.
    /// </summary>
    public string HardwareConnectionSlotSummary =>
        hardwareConnections is { } catalog
            ? catalog.Connections.Count(row => !IsOpenHardwareSlot(row)) + " of " + catalog.Connections.Length + " slots in use"
            : "";

    public bool HardwareShowOpenSlots
    {
        get => hardwareShowOpenSlots;
        set
        {
            // The panel is re-announced only when the value actually changes.
            if (SetProperty(ref hardwareShowOpenSlots, value))
            {
                NotifyHardwareConnectionsSurface();
            }
        }
    }

    public HardwareSlotChoice? SelectedHardwareConnection
    {
        get => selectedHardwareConnection;
        set
        {
            if (SetProperty(ref selectedHardwareConnection, value))
            {
                NotifyHardwareConnectionsSurface();
            }
        }
    }

    /// <summary>
    /// A slot cannot be changed while any hardware operation runs or while the editor is open.
    /// </summary>
    public bool CanChangeHardwareConnectionSlot => !IsHardwareBusy && !IsDialogOpen;

    /// <summary>The runtime row of the chosen saved slot, when the runtime holds it.</summary>
    private HardwareRuntimeConnectionChoice? SelectedSlotRuntimeRow =>
        selectedHardwareConnection is { IsOpen: false } slot && Guid.TryParse(slot.ConnectionId, out Guid id)
            ? HardwareRuntimeVisibleChoices.FirstOrDefault(row => row.ConnectionId == id)
            : null;

    /// <summary>
    /// The label reads Disconnect only when the chosen slot's runtime row is live. A slot the
    /// runtime does not list reads Connect.
    /// </summary>
    public string ConnectHardwareCommandLabel => SelectedSlotRuntimeRow is { IsLive: true } ? "Disconnect" : "Connect";

    public bool IsHardwareDriverOverrideVisible => HasOpenLayout && client is IHardwareRuntimeClient;

    public string HardwareRuntimeStatusText => HardwareRuntimeStatus;

    /// <summary>
    /// Each driver type of the used slots is listed once. Two slots with the same driver produce
    /// one name.
    /// </summary>
    public string HardwareRuntimeDriverPackHint =>
        hardwareConnections is { } catalog && catalog.Connections.Where(row => !IsOpenHardwareSlot(row)).Select(row => row.DriverType).Distinct().ToArray() is { Length: > 0 } drivers
            ? "Drivers of the saved connections: " + string.Join(", ", drivers) + "."
            : "No saved connection names a driver yet.";

    /// <summary>A connect or disconnect is under way.</summary>
    public bool IsHardwareRuntimeInstalling => hardwareRuntimeOperation is not null;

    /// <summary>
    /// This is the same list as HardwareRuntimeVisibleChoices, so it is empty whenever the visible
    /// list is empty.
    /// </summary>
    public ImmutableArray<HardwareRuntimeConnectionChoice> HardwareRuntimeConnectionChoices => HardwareRuntimeVisibleChoices;

    public bool HasHardwareRuntimeConnectionChoices => !HardwareRuntimeVisibleChoices.IsEmpty;

    public HardwareRuntimeConnectionChoice? SelectedHardwareRuntimeConnectionChoice
    {
        get => hardwareRuntimeChoice;
        set
        {
            // Only a real change re-announces the panel, which re-checks the toggle and disconnect
            // commands.
            if (SetProperty(ref hardwareRuntimeChoice, value))
            {
                NotifyHardwareConnectionsSurface();
            }
        }
    }

    public bool HasHardwareRuntimeMessage => !string.IsNullOrEmpty(HardwareRuntimeMessage);

    public HardwareConnectionEditorViewModel? DialogPage => hardwareConnectionEditor;

    /// <summary>
    /// The editor being set is what the panel treats as an open dialog.
    /// </summary>
    public bool IsDialogOpen => hardwareConnectionEditor is not null;

    public bool HasBlockingDesignEditor => hardwareConnectionEditor is { HasChanges: true };

    public string HardwareConnectionsStatusMessage => hardwareConnectionsMessage ?? "";

    public bool HasHardwareConnectionsMessage => !string.IsNullOrEmpty(hardwareConnectionsMessage);

    /// <summary>
    /// Refresh is offered when either read is possible, and RefreshHardwareAsync runs whichever
    /// ones are.
    /// </summary>
    public IAsyncRelayCommand RefreshHardwareCommand => refreshHardwareCommand ??= new AsyncRelayCommand(RefreshHardwareAsync, () => CanReadHardwareConnections || CanReadHardwareRuntime);

    /// <summary>
    /// A new connection needs an editable catalog, no open editor and no running hardware
    /// operation.
    /// </summary>
    public IRelayCommand BeginNewHardwareConnectionCommand => beginNewHardwareConnectionCommand ??= new RelayCommand(BeginNewHardwareConnection,
        () => hardwareConnections is { EditingAvailable: true } && !IsDialogOpen && !IsHardwareBusy);

    /// <summary>Connects the chosen saved slot (whether or not the runtime lists it yet), or disconnects it while live.</summary>
    public IAsyncRelayCommand ConnectSelectedHardwareCommand => connectSelectedHardwareCommand ??= new AsyncRelayCommand(
        () => selectedHardwareConnection is { IsOpen: false } slot && Guid.TryParse(slot.ConnectionId, out Guid id)
            ? RunHardwareRuntimeAsync(SelectedSlotRuntimeRow is not { IsLive: true }, id) : Task.CompletedTask,
        () => CanRunHardwareRuntime && selectedHardwareConnection is { IsOpen: false });

    /// <summary>
    /// The toggle connects the chosen runtime row when it is not live and disconnects it when it
    /// is.
    /// </summary>
    public IAsyncRelayCommand ToggleHardwareRuntimeCommand => toggleHardwareRuntimeCommand ??= new AsyncRelayCommand(
        () => hardwareRuntimeChoice is { } row ? ToggleHardwareRuntimeAsync(row) : Task.CompletedTask,
        () => CanRunHardwareRuntime && hardwareRuntimeChoice is not null);

    /// <summary>
    /// Only a live chosen row can be disconnected.
    /// </summary>
    public IAsyncRelayCommand DisconnectSelectedHardwareCommand => disconnectSelectedHardwareCommand ??= new AsyncRelayCommand(
        () => hardwareRuntimeChoice is { } row ? RunHardwareRuntimeAsync(false, row.ConnectionId) : Task.CompletedTask,
        () => CanRunHardwareRuntime && hardwareRuntimeChoice is { IsLive: true });

    /// <summary>
    /// A null connection id addresses all connections. The command is enabled when at least one
    /// visible row is live.
    /// </summary>
    public IAsyncRelayCommand DisconnectAllHardwareCommand => disconnectAllHardwareCommand ??= new AsyncRelayCommand(
        () => RunHardwareRuntimeAsync(false, null), () => CanRunHardwareRuntime && HardwareRuntimeVisibleChoices.Any(row => row.IsLive));

    /// <summary>
    /// Discarding drops the editor and its changes without sending anything.
    /// </summary>
    public IRelayCommand DiscardHardwareConnectionEditCommand => discardHardwareConnectionEditCommand ??= new RelayCommand(
        () => SetHardwareConnectionEditor(null), () => IsDialogOpen);

    /// <summary>
    /// Saving needs a valid editor with changes and the same readiness as a saved-connections read.
    /// </summary>
    public IAsyncRelayCommand SaveHardwareConnectionFromEditorCommand => saveHardwareConnectionFromEditorCommand ??= new AsyncRelayCommand(
        SaveHardwareConnectionFromEditorAsync, () => hardwareConnectionEditor is { IsValid: true, HasChanges: true } && CanReadHardwareConnections);

    /// <summary>
    /// Driver use is guarded by its own busy flag, apart from the hardware operations.
    /// </summary>
    public IAsyncRelayCommand RefreshDriverUsageCommand => refreshDriverUsageCommand ??= new AsyncRelayCommand(
        ReadDriverUsageAsync, () => !IsStopping && !driverUsageBusy && CanContactBackend && client is IDriverUsageClient);

    /// <summary>
    /// Export requires a status that offers it and names an organization, which
    /// PrepareDriverUsageExportAsync sends.
    /// </summary>
    public bool CanExportDriverUsage =>
        !IsStopping && !driverUsageBusy && CanContactBackend && client is IDriverUsageClient && driverUsage is { ExportAvailable: true, OrganizationId: not null };

    /// <summary>
    /// The two pending counts are summed: 2 configuration and 3 usage events read "Pending: 5". The
    /// last upload is shown in local time with the current culture's general short format.
    /// </summary>
    public string DriverUsageStatusLineText =>
        driverUsage is not { } status ? "Driver use has not been read yet."
        : !status.Success ? HardwareRuntimeReason(status.ErrorMessage)
        : "Recording: " + status.Recording + (status.RecordingReason.Length > 0 ? " (" + status.RecordingReason + ")" : "")
          + ". Pending: " + (status.PendingConfigurationEvents + status.PendingUsageEvents) + ", sent: " + status.UploadedEvents
          + (status.LastUploadAtUtc is { } last ? ", last sent " + last.ToLocalTime().ToString("g") : "") + ".";

    /// <summary>
    /// Drivers are joined with "; ", and a model is added only when non-empty. For example, "d1 X ·
    /// 30 min, 120 messages".
    /// </summary>
    public string DriverUsageDriversLineText =>
        driverUsage is { Success: true, Drivers: { IsDefaultOrEmpty: false } drivers }
            ? "This month: " + string.Join("; ", drivers.Select(line => line.DriverId
                + (line.HardwareModel.Length > 0 ? " " + line.HardwareModel : "")
                + " · " + line.ConnectedMinutesThisMonth + " min, " + line.MessagesThisMonth + " messages"))
            : "";

    public bool HasDriverUsageDriversLine => DriverUsageDriversLineText.Length > 0;

    public string DriverUsageDisclosureText => driverUsage?.Disclosure ?? "";

    /// <summary>
    /// An explicit message takes precedence. Otherwise a successful status that cannot export shows
    /// its export reason.
    /// </summary>
    public string DriverUsageMessageLineText =>
        driverUsageMessage ?? (driverUsage is { Success: true, ExportAvailable: false } status ? status.ExportReason : "");

    public bool HasDriverUsageMessageLine => DriverUsageMessageLineText.Length > 0;

    /// <summary>
    /// A runtime action needs the runtime client, no runtime read or action in flight, and a
    /// request scope for the open layout.
    /// </summary>
    private bool CanRunHardwareRuntime =>
        !IsStopping && CanContactBackend && client is IHardwareRuntimeClient && !hardwareRuntimeBusy
        && hardwareRuntimeOperation is null && HardwareRuntimeRequestScope() is not null;

    /// <summary>Shows a message on the driver-use card.</summary>
    public void ReportDriverUsage(string message)
    {
        // The message stays until the next read or export clears it when it starts.
        driverUsageMessage = message;
        NotifyDriverUsageState();
    }

    /// <summary>
    /// Asks the backend for the export package of the organization the status names; the package
    /// bytes and the suggested file name, or no package with the reason on the card.
    /// </summary>
    public async Task<(byte[]? Package, string SuggestedName)> PrepareDriverUsageExportAsync()
    {
        // The caller gets no package and an empty name when export is not possible.
        if (!CanExportDriverUsage || client is not IDriverUsageClient usage || driverUsage?.OrganizationId is not { } organization)
        {
            return (null, "");
        }
        // Setting busy before the await disables both the refresh and the export until the answer
        // arrives.
        driverUsageBusy = true;
        driverUsageMessage = null;
        NotifyDriverUsageState();
        DriverUsageExportResult result;
        try
        {
            result = await usage.ExportDriverUsageAsync(new DriverUsageExportRequest(organization), stop.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancellation or error becomes a failed result, so the reason is shown on the card
            // below.
            result = new DriverUsageExportResult(false, "", "", 0, 0, "hardware_command_cancelled");
        }
        catch (Exception)
        {
            result = new DriverUsageExportResult(false, "", "", 0, 0, "account_outcome_uncertain");
        }
        driverUsageBusy = false;
        // While stopping, nothing is returned and the card is left as it is.
        if (IsStopping)
        {
            return (null, "");
        }
        byte[]? package = null;
        // The package is decoded only on success. Malformed base64 turns the result into a failure
        // with account_payload_invalid and leaves the package null.
        if (result.Success)
        {
            try
            {
                package = Convert.FromBase64String(result.PackageBase64);
            }
            catch (FormatException)
            {
                result = result with { Success = false, ErrorMessage = "account_payload_invalid" };
            }
        }
        driverUsageMessage = result.Success
            ? result.ConfigurationEvents + " configuration and " + result.UsageEvents + " usage records ready to save."
            : HardwareRuntimeReason(result.ErrorMessage);
        NotifyDriverUsageState();
        // The suggested name falls back to a fixed name when the export failed or the server sent
        // an empty name.
        return (package, result.Success && result.FileName.Length > 0 ? result.FileName : "driver-usage.rspu.zip");
    }

    private async Task ReadDriverUsageAsync()
    {
        // The other conditions are checked by the can-execute of RefreshDriverUsageCommand.
        if (client is not IDriverUsageClient usage)
        {
            return;
        }
        driverUsageBusy = true;
        driverUsageMessage = null;
        NotifyDriverUsageState();
        DriverUsageStatus? status;
        try
        {
            status = await usage.ReadDriverUsageStatusAsync(stop.Token);
        }
        catch (OperationCanceledException)
        {
            // A failed read leaves the earlier status in place and puts the reason in the message.
            status = null;
            driverUsageMessage = HardwareRuntimeReason("hardware_command_cancelled");
        }
        catch (Exception)
        {
            status = null;
            driverUsageMessage = HardwareRuntimeReason("account_outcome_uncertain");
        }
        driverUsageBusy = false;
        if (IsStopping)
        {
            return;
        }
        // Only a status that actually arrived replaces the earlier one.
        if (status is not null)
        {
            driverUsage = status;
        }
        NotifyDriverUsageState();
    }

    /// <summary>
    /// The reads run one after the other. Each condition is tested after the previous await, so a
    /// runtime read starts only if it is still possible once the connections read finishes.
    /// </summary>
    private async Task RefreshHardwareAsync()
    {
        if (CanReadHardwareConnections)
        {
            await ReadHardwareConnectionsAsync();
        }
        if (CanReadHardwareRuntime)
        {
            await RefreshHardwareRuntimeCommand.ExecuteAsync(null);
        }
        NotifyHardwareConnectionsSurface();
    }

    private void BeginNewHardwareConnection()
    {
        if (hardwareConnections is not { EditingAvailable: true } catalog)
        {
            return;
        }
        // A chosen open slot seeds the editor with that slot's settings. Otherwise the editor
        // starts blank.
        HardwareConnectionSettings? slot = selectedHardwareConnection is { IsOpen: true } open ? open.Settings : null;
        // The editor is given the surface notice so that its own edits re-check the save command
        // and the status text.
        SetHardwareConnectionEditor(new HardwareConnectionEditorViewModel(catalog, NotifyHardwareConnectionsSurface, slot));
    }

    private void SetHardwareConnectionEditor(HardwareConnectionEditorViewModel? editor)
    {
        hardwareConnectionEditor = editor;
        NotifyHardwareConnectionsSurface();
    }

    /// <summary>
    /// Saves the editor's connection against the catalog revisions last read, and adopts the
    /// answer only while the same account, files and layout stand.
    /// </summary>
    private async Task SaveHardwareConnectionFromEditorAsync()
    {
        // editor.Request builds the save against the catalog and layout revisions now in files,
        // and without a request nothing is sent.
        if (hardwareConnectionEditor is not { } editor || client is not IHardwareConnectionsClient connections
            || files.MountId is not { } mount || files.SelectedLayoutId is not { } layout
            || files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is not { } row
            || editor.Request(new ReadHardwareConnectionsRequest(mount, layout, files.CatalogRevision, row.DefinitionRevision)) is not { } save)
        {
            return;
        }
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        // This follows the same busy, message and operation handling as
        // ReadHardwareConnectionsAsync, so reads and saves never overlap.
        hardwareConnectionsBusy = true;
        hardwareConnectionsMessage = null;
        NotifyHardwareConnectionsState();
        Task<HardwareConnectionsResult> request = connections.SaveHardwareConnectionAsync(save, stop.Token);
        hardwareConnectionsOperation = request;
        HardwareConnectionsResult? result;
        try
        {
            result = await request;
        }
        catch (OperationCanceledException)
        {
            result = null;
        }
        catch (Exception)
        {
            result = new HardwareConnectionsResult(false, requested.Snapshot, files, null, "account_outcome_uncertain");
        }
        hardwareConnectionsOperation = null;
        hardwareConnectionsBusy = false;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        if (result is null)
        {
            hardwareConnectionsMessage = HardwareRuntimeReason("hardware_command_cancelled");
        }
        else if (requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation)
            || files.MountId != mount || files.SelectedLayoutId != layout)
        {
            hardwareConnectionsMessage = null;
        }
        else if (result.Success && result.Catalog is { } catalog)
        {
            hardwareConnections = catalog;
            hardwareConnectionsMessage = "Configuration saved.";
            // The editor is closed only if it is still the one that was saved, so an editor opened
            // during the save stays open.
            if (ReferenceEquals(hardwareConnectionEditor, editor))
            {
                hardwareConnectionEditor = null;
            }
        }
        else
        {
            hardwareConnectionsMessage = HardwareRuntimeReason(result.ErrorMessage ?? "account_outcome_uncertain");
        }
        NotifyHardwareConnectionsState();
        NotifyFirstRun();
    }

    /// <summary>
    /// The toggle connects when the row is not live and disconnects when it is live.
    /// </summary>
    private Task ToggleHardwareRuntimeAsync(HardwareRuntimeConnectionChoice row) => RunHardwareRuntimeAsync(!row.IsLive, row.ConnectionId);

    /// <summary>
    /// Connects or disconnects one runtime connection (all of them when none is named) and adopts
    /// the runtime the answer carries while the same account, files and layout stand.
    /// </summary>
    private async Task RunHardwareRuntimeAsync(bool connect, Guid? connectionId)
    {
        if (!CanRunHardwareRuntime || client is not IHardwareRuntimeClient runtimeClient || HardwareRuntimeRequestScope() is not { } scope)
        {
            return;
        }
        // The request keeps the scope's revisions and runtime id, and a null ConnectionId
        // addresses every connection.
        HardwareRuntimeRequest intent = scope with { ConnectionId = connectionId };
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        hardwareRuntimeMessage = null;
        Task<HardwareRuntimeResult> request = connect
            ? runtimeClient.ConnectHardwareAsync(intent, stop.Token)
            : runtimeClient.DisconnectHardwareAsync(intent, stop.Token);
        // The operation is stored before the notice, so the panel shows it as installing and busy
        // at once.
        hardwareRuntimeOperation = request;
        NotifyHardwareRuntimeState();
        HardwareRuntimeResult result;
        try
        {
            result = await request;
        }
        catch (OperationCanceledException)
        {
            // A cancellation is a failed result here, so unless the answer is stale it ends in the
            // uncertain branch with the cancelled reason.
            result = new HardwareRuntimeResult(false, null, "hardware_command_cancelled");
        }
        catch (Exception)
        {
            result = new HardwareRuntimeResult(false, null, "account_outcome_uncertain");
        }
        hardwareRuntimeOperation = null;
        if (IsStopping)
        {
            return;
        }
        ApplyCurrent();
        // Staleness is judged against the mount and layout of the request, not those of a later
        // scope.
        if (requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation)
            || files.MountId != intent.MountId || files.SelectedLayoutId != intent.LayoutId)
        {
            hardwareRuntimeMessage = null;
        }
        // Disconnecting all releases the runtime, which is then answered with none.
        else if (result.Success && (result.Runtime is not { } runtime || runtime.MountId == intent.MountId && runtime.LayoutId == intent.LayoutId))
        {
            // A success naming another mount or layout is not adopted and falls to the uncertain
            // branch instead.
            hardwareRuntime = result.Runtime;
            hardwareRuntimeScope = intent;
            hardwareRuntimeHostId = requested.RuntimeInstanceId;
            hardwareRuntimeOrganization = result.Runtime?.OrganizationId;
            hardwareRuntimeObserved = true;
            hardwareRuntimeUncertain = false;
            // A null runtime gives a default array, which LabelledRuntimeRows turns into Empty.
            HardwareRuntimeChoices = LabelledRuntimeRows(result.Runtime?.Connections ?? default);
            // The chosen row is looked up again by ConnectionId among the new rows, and it becomes
            // null if that connection is gone.
            hardwareRuntimeChoice = hardwareRuntimeChoice is { } chosen
                ? HardwareRuntimeChoices.FirstOrDefault(row => row.ConnectionId == chosen.ConnectionId)
                : null;
        }
        else
        {
            // The previous choices are kept but marked uncertain, with the reason shown as the
            // message.
            hardwareRuntimeUncertain = true;
            hardwareRuntimeMessage = HardwareRuntimeReason(result.ErrorMessage ?? "account_outcome_uncertain");
        }
        NotifyHardwareRuntimeState();
    }

    private void NotifyDriverUsageState()
    {
        foreach (string property in new[]
                 {
                     nameof(CanExportDriverUsage), nameof(DriverUsageStatusLineText), nameof(DriverUsageDriversLineText),
                     nameof(HasDriverUsageDriversLine), nameof(DriverUsageDisclosureText), nameof(DriverUsageMessageLineText),
                     nameof(HasDriverUsageMessageLine),
                 })
        {
            OnPropertyChanged(property);
        }
        // The command may not be built yet, hence the null-conditional.
        refreshDriverUsageCommand?.NotifyCanExecuteChanged();
    }

    /// <summary>Raised by the notices of .Hardware and by every change of this surface.</summary>
    private void NotifyHardwareConnectionsSurface()
    {
        foreach (string property in new[]
                 {
                     nameof(ShowHardware), nameof(HardwareConnectionsExpanded), nameof(IsHardwareBusy), nameof(HardwareConnectionsSummary),
                     nameof(HardwareConfigurationStatusText), nameof(HardwareConnectionChoices), nameof(HasHardwareConnectionChoices),
                     nameof(HardwareConnectionSlotSummary), nameof(CanChangeHardwareConnectionSlot), nameof(ConnectHardwareCommandLabel),
                     nameof(IsHardwareDriverOverrideVisible), nameof(HardwareRuntimeStatusText), nameof(HardwareRuntimeDriverPackHint),
                     nameof(IsHardwareRuntimeInstalling), nameof(HardwareRuntimeConnectionChoices), nameof(HasHardwareRuntimeConnectionChoices),
                     nameof(SelectedHardwareRuntimeConnectionChoice), nameof(HasHardwareRuntimeMessage), nameof(DialogPage), nameof(IsDialogOpen),
                     nameof(HasBlockingDesignEditor), nameof(HardwareConnectionsStatusMessage), nameof(HasHardwareConnectionsMessage),
                 })
        {
            OnPropertyChanged(property);
        }
        // Only the commands already built are asked to re-check, which is why each entry may be
        // null.
        foreach (IRelayCommand? command in new IRelayCommand?[]
                 {
                     refreshHardwareCommand, beginNewHardwareConnectionCommand, connectSelectedHardwareCommand, toggleHardwareRuntimeCommand,
                     disconnectSelectedHardwareCommand, disconnectAllHardwareCommand, discardHardwareConnectionEditCommand,
                     saveHardwareConnectionFromEditorCommand,
                 })
        {
            command?.NotifyCanExecuteChanged();
        }
    }
}
