/*
 * Keeps what this view last read of the open layout's hardware runtime and saved connections, and
 * runs the reads of the saved connections and of the layout feedback. Each read captures the
 * observation and filesIdentityVersion before awaiting. After the await it drops the answer if the
 * version, the signed-in files user, the mount or the selected layout changed, so an answer for a
 * layout that is no longer open is not adopted. Runtime choices are shown only when a runtime
 * answer was observed for the current RuntimeInstanceId and a layout is open. The notify methods
 * raise the dependent properties and then the notices of the connections panel.
 */
using System.Collections.Immutable;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The hardware state of the account surface: the saved connections of the open layout and the
/// hardware runtime that drives them, as this view last read them, and the reads of both. The
/// runtime answer is applied by LoadHardwareRuntimeAsync (.StartupLoads).
/// </summary>
public sealed partial class UserAccountViewModel
{
    /// <summary>
    /// Set to the request whose runtime answer was last adopted.
    /// </summary>
    private HardwareRuntimeRequest? hardwareRuntimeScope;
    /// <summary>
    /// This is the RuntimeInstanceId of the observation when the runtime was last adopted. Once the
    /// observation reports another id, HardwareRuntimeVisibleChoices hides the stored choices.
    /// </summary>
    private Guid? hardwareRuntimeHostId;
    private Guid? hardwareRuntimeOrganization;
    private string hardwareRuntimeLayoutName = "";
    private long hardwareRuntimeActionGeneration;
    /// <summary>
    /// Non-null while a connect or disconnect is in flight. While it is set, CanRunHardwareRuntime
    /// is false and IsHardwareBusy is true.
    /// </summary>
    private Task? hardwareRuntimeOperation;
    private HardwareRuntimeConnectionChoice? hardwareRuntimeChoice;
    private string? hardwareRuntimeMessage;
    /// <summary>
    /// Set to true when a runtime action fails, and set back to false when a runtime answer is
    /// adopted.
    /// </summary>
    private bool hardwareRuntimeUncertain;
    /// <summary>
    /// Stays false until a runtime answer is adopted, and until then the status reads as not read
    /// yet.
    /// </summary>
    private bool hardwareRuntimeObserved;
    private bool isHardwareConnectionsExpanded;
    private ImmutableArray<HardwareRuntimeConnectionChoice> hardwareRuntimeChoices = ImmutableArray<HardwareRuntimeConnectionChoice>.Empty;

    public bool IsHardwareConnectionsExpanded
    {
        get => isHardwareConnectionsExpanded;
        set => SetProperty(ref isHardwareConnectionsExpanded, value);
    }

    /// <summary>The connections of the hardware runtime as last read, one choice each.</summary>
    public ImmutableArray<HardwareRuntimeConnectionChoice> HardwareRuntimeChoices
    {
        get => hardwareRuntimeChoices;
        // A default array is stored as Empty because IsEmpty, Length and Count on a default
        // ImmutableArray would throw in the status texts.
        private set => SetProperty(ref hardwareRuntimeChoices, value.IsDefault ? ImmutableArray<HardwareRuntimeConnectionChoice>.Empty : value);
    }

    /// <summary>The runtime connections shown: none while the runtime read is not for the open layout on this backend.</summary>
    public ImmutableArray<HardwareRuntimeConnectionChoice> HardwareRuntimeVisibleChoices =>
        hardwareRuntimeObserved && hardwareRuntimeHostId == observation.RuntimeInstanceId && HasOpenLayout
            ? HardwareRuntimeChoices
            : ImmutableArray<HardwareRuntimeConnectionChoice>.Empty;

    /// <summary>
    /// The order of checks matters: no layout first, then a read in progress, then never read, then
    /// empty. For example, 3 visible connections with 2 live reads "2 of 3 connections live."
    /// </summary>
    public string HardwareRuntimeStatus =>
        !HasOpenLayout ? "Open a layout to see its hardware."
        : hardwareRuntimeBusy ? "Reading the hardware status..."
        : !hardwareRuntimeObserved ? "The hardware status has not been read yet."
        : HardwareRuntimeVisibleChoices.IsEmpty ? "No hardware connection is running for this layout."
        : HardwareRuntimeVisibleChoices.Count(row => row.IsLive) + " of " + HardwareRuntimeVisibleChoices.Length + " connections live.";

    public string HardwareRuntimeMessage => hardwareRuntimeMessage ?? "";

    /// <summary>
    /// Besides the client and layout checks, a saved-connections read must not already be busy or
    /// pending.
    /// </summary>
    public bool CanReadHardwareConnections =>
        !IsStopping && HasOpenLayout && CanContactBackend && client is IHardwareConnectionsClient
        && !hardwareConnectionsBusy && hardwareConnectionsOperation is null;

    /// <summary>
    /// A request scope exists only with a mount, a selected layout and that layout's row in
    /// files.Layouts.
    /// </summary>
    public bool CanReadHardwareRuntime =>
        !IsStopping && HasOpenLayout && CanContactBackend && client is IHardwareRuntimeClient
        && !hardwareRuntimeBusy && HardwareRuntimeRequestScope() is not null;

    public IAsyncRelayCommand RefreshHardwareConnectionsCommand { get; private set; } = null!;

    /// <summary>The layout-feedback panel: the detector observations of the open layout's hardware runtime.</summary>
    public HardwareLayoutInspectionViewModel HardwareLayoutInspection { get; private set; } = null!;

    /// <summary>Reads the first page of the layout feedback with the typed filter.</summary>
    public IAsyncRelayCommand ApplyHardwareLayoutFilterCommand { get; private set; } = null!;

    /// <summary>
    /// The filter command has no can-execute check, because ReadHardwareLayoutFeedbackAsync itself
    /// returns early when it cannot read. Offset 0 asks for the first page.
    /// </summary>
    private void InitializeHardwareCommands()
    {
        RefreshHardwareConnectionsCommand = new AsyncRelayCommand(ReadHardwareConnectionsAsync, () => CanReadHardwareConnections);
        HardwareLayoutInspection = new HardwareLayoutInspectionViewModel(ReadHardwareLayoutFeedbackAsync);
        ApplyHardwareLayoutFilterCommand = new AsyncRelayCommand(() => ReadHardwareLayoutFeedbackAsync(0));
    }

    /// <summary>
    /// Reads one page of the layout feedback of the runtime last read for the open layout. The
    /// answer is adopted only while the same account, files and layout stand.
    /// </summary>
    private async Task ReadHardwareLayoutFeedbackAsync(int offset)
    {
        HardwareLayoutInspectionViewModel inspection = HardwareLayoutInspection;
        // Returns silently when nothing can be read, including while a page is still being
        // received, so two feedback reads never overlap.
        if (IsStopping || inspection.IsReceiving || !CanContactBackend || client is not IHardwareLayoutFeedbackClient feedback
            || files.MountId is not { } mount || files.SelectedLayoutId is not { } layout
            || files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is not { } row)
        {
            return;
        }
        // The feedback is read against the runtime last adopted. When none is stored for this
        // mount and layout, the panel asks for a status read instead.
        if (hardwareRuntime is not { } runtime || runtime.MountId != mount || runtime.LayoutId != layout)
        {
            inspection.Apply(null, "Read the hardware status of this layout first.", HardwareRuntimeVisibleChoices);
            return;
        }
        // These values are captured before the await so the answer can be checked against the
        // state at request time.
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        // The filter is taken when the read starts, and an empty filter is sent as null.
        string filter = inspection.AppliedFilter;
        inspection.BeginReceiving();
        HardwareLayoutFeedbackResult? result;
        try
        {
            result = await feedback.ReadHardwareLayoutFeedbackAsync(
                new ReadHardwareLayoutFeedbackRequest(mount, layout, files.CatalogRevision, row.DefinitionRevision,
                    runtime.RuntimeId, offset, filter.Length == 0 ? null : filter),
                stop.Token);
        }
        catch (OperationCanceledException)
        {
            // A cancellation becomes null here so that it shows the cancelled reason rather than
            // an uncertain outcome.
            result = null;
        }
        catch (Exception)
        {
            // Feedback is given as null! because it is read only when Success is true.
            result = new HardwareLayoutFeedbackResult(false, null!, "account_outcome_uncertain");
        }
        // Once stopping, nothing is applied to the panel.
        if (IsStopping)
        {
            return;
        }
        // Cancellation is checked before staleness, so a cancelled read shows its reason even if
        // the layout changed meanwhile.
        if (result is null)
        {
            inspection.Apply(null, HardwareRuntimeReason("hardware_command_cancelled"), HardwareRuntimeVisibleChoices);
        }
        else if (requestedVersion != filesIdentityVersion || !SameSignedInFilesUser(requested, observation)
            || files.MountId != mount || files.SelectedLayoutId != layout)
        {
            // An answer for another account, files version or layout is dropped, and the panel is
            // cleared.
            inspection.Clear();
        }
        else if (result.Success && result.Feedback is { } page)
        {
            inspection.Apply(page, null, HardwareRuntimeVisibleChoices);
        }
        else
        {
            // A failure with no error code is reported as an uncertain outcome.
            inspection.Apply(null, HardwareRuntimeReason(result.ErrorMessage ?? "account_outcome_uncertain"), HardwareRuntimeVisibleChoices);
        }
    }

    /// <summary>The open layout as a hardware runtime request, naming the runtime last read for it.</summary>
    private HardwareRuntimeRequest? HardwareRuntimeRequestScope() =>
        HasOpenLayout && files.MountId is { } mount && files.SelectedLayoutId is { } layout
        && files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is { } row
            ? new HardwareRuntimeRequest(mount, layout, files.CatalogRevision, row.DefinitionRevision,
                ExpectedRuntimeId: hardwareRuntime is { } runtime && runtime.MountId == mount && runtime.LayoutId == layout ? runtime.RuntimeId : null)
            : null;

    /// <summary>One choice per runtime connection, in the runtime's order.</summary>
    private static ImmutableArray<HardwareRuntimeConnectionChoice> LabelledRuntimeRows(ImmutableArray<HardwareRuntimeConnection> connections) =>
        connections.IsDefault
            ? ImmutableArray<HardwareRuntimeConnectionChoice>.Empty
            : connections.Select(row => new HardwareRuntimeConnectionChoice(row)).ToImmutableArray();

    /// <summary>
    /// Reads the saved connections of the open layout. The answer is adopted only while the same
    /// account, files and layout stand.
    /// </summary>
    private async Task ReadHardwareConnectionsAsync()
    {
        // The pattern match repeats the readiness test and binds the client, mount, layout and
        // layout row the request needs.
        if (!CanReadHardwareConnections || client is not IHardwareConnectionsClient connections
            || files.MountId is not { } mount || files.SelectedLayoutId is not { } layout
            || files.Layouts.FirstOrDefault(row => row.LayoutId == layout) is not { } row)
        {
            return;
        }
        UserAccountObservation requested = observation;
        long requestedVersion = filesIdentityVersion;
        // The busy flag is set and the old message cleared before the notice, so the view disables
        // the command during the read.
        hardwareConnectionsBusy = true;
        hardwareConnectionsMessage = null;
        NotifyHardwareConnectionsState();
        Task<HardwareConnectionsResult> request = connections.ReadHardwareConnectionsAsync(
            new ReadHardwareConnectionsRequest(mount, layout, files.CatalogRevision, row.DefinitionRevision), stop.Token);
        // While this task is stored, CanReadHardwareConnections is false.
        hardwareConnectionsOperation = request;
        HardwareConnectionsResult? result;
        try
        {
            result = await request;
        }
        catch (OperationCanceledException)
        {
            // A null result marks a cancellation and is reported below with the cancelled reason.
            result = null;
        }
        catch (Exception)
        {
            result = new HardwareConnectionsResult(false, requested.Snapshot, files, null, "account_outcome_uncertain");
        }
        // The flags are reset before the stopping check, so they are cleared even when the view is
        // closing.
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
            // A stale answer is dropped without a message, and the catalog is left as it was.
            hardwareConnectionsMessage = null;
        }
        else if (result.Success && result.Catalog is { } catalog)
        {
            // On success the message stays null, because it was cleared when the read began.
            hardwareConnections = catalog;
        }
        else
        {
            hardwareConnectionsMessage = HardwareRuntimeReason(result.ErrorMessage ?? "account_outcome_uncertain");
        }
        NotifyHardwareConnectionsState();
        NotifyFirstRun();
    }

    private void NotifyHardwareConnectionsState()
    {
        foreach (string property in new[] { nameof(IsHardwareConnectionsExpanded), nameof(CanReadHardwareConnections) })
        {
            OnPropertyChanged(property);
        }
        // The command may not be built yet when this runs, hence the null-conditional.
        RefreshHardwareConnectionsCommand?.NotifyCanExecuteChanged();
        NotifyHardwareConnectionsSurface();
    }

    private void NotifyHardwareRuntimeState()
    {
        foreach (string property in new[]
                 {
                     nameof(HardwareRuntimeChoices), nameof(HardwareRuntimeVisibleChoices), nameof(HardwareRuntimeStatus),
                     nameof(HardwareRuntimeMessage), nameof(CanReadHardwareRuntime),
                 })
        {
            OnPropertyChanged(property);
        }
        // The feedback panel is available only while runtime connections are shown. The ?.
        // tolerates a call before InitializeHardwareCommands assigns it.
        HardwareLayoutInspection?.SetAvailable(!HardwareRuntimeVisibleChoices.IsEmpty);
        NotifyHardwareConnectionsSurface();
    }
}
