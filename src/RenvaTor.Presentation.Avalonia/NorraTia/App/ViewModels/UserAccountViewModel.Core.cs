/*
 * Turns backend reason codes into the sentences an operator reads, and holds the mutable state of
 * the account surface. Each reason method first asks PackageDoorProtocol.Words for the code and
 * uses its own switch only when that returns null. The wordings chain together.
 * PhysicalStartupReason passes codes it does not list to HardwareRuntimeReason. ControlReason
 * passes its unlisted codes to DispatchReason. DispatchReason sends codes that begin with
 * simulation_yardmaster_ or simulation_ to SimulationSessionViewModel, testing the longer prefix
 * first. Acquisition codes use their own table through DescribeAcquisitionReason, with no
 * PackageDoorProtocol lookup. The fields below are shared with the other parts of the class, such
 * as the demo and discovered-hardware requests.
 */
using System.Collections.Immutable;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The reason texts the account surface and the services around it share: each turns a backend
/// reason code into the sentence an operator reads. A null or empty code gives no sentence; a code
/// not listed gets the generic text of its area, never the raw code.
/// </summary>
public sealed partial class UserAccountViewModel : ViewModelBase
{
    /// <summary>Whether a hardware connection row is an open slot: one that names no driver.</summary>
    public static bool IsOpenHardwareSlot(HardwareConnectionSettings settings)
    {
        // A null row throws ArgumentNullException instead of counting as an open slot.
        ArgumentNullException.ThrowIfNull(settings);
        // Whitespace counts as no driver, so a DriverType of "  " or "" makes the row an open
        // slot, while any visible text makes it a configured one.
        return string.IsNullOrWhiteSpace(settings.DriverType);
    }

    /// <summary>Words for a refusal or failure of the hardware runtime (connections, track power).</summary>
    public static string HardwareRuntimeReason(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "hardware_runtime_changed" =>
                "The hardware connections changed while this was being done. Check the current status, then try again.",
            "hardware_runtime_unavailable" or "hardware_runtime_not_started" =>
                "The hardware runtime is not running for this layout. Open Hardware setup to connect it.",
            "hardware_runtime_scope_unread" =>
                "The hardware status has not been read yet. Refresh it, then try again.",
            "hardware_runtime_request_invalid" =>
                "The hardware request was not accepted. Check the selected connection.",
            "hardware_runtime_release_incomplete" or "hardware_connection_release_unconfirmed" =>
                "Hardware could not be released. Open hardware connections and retry Disconnect all.",
            "hardware_connection_missing" =>
                "That hardware connection is no longer saved for this layout.",
            "hardware_track_power_connection_unavailable" or "track_power_control_unavailable" =>
                "No connected command station can switch track power.",
            TrackPowerOnStopReport.TrainsNotStoppedReason =>
                "Track power stays off: not every train confirmed it stopped.",
            "hardware_track_power_operator_unknown" =>
                "Track power needs a signed-in operator. Sign in, then try again.",
            "hardware_locomotive_connection_unavailable" =>
                "No connected command station can drive locomotives.",
            "hardware_operation_or_setup_active" =>
                "Hardware is busy with a running session or setup. Finish it first.",
            "hardware_command_queue_full" =>
                "The command station is busy. Wait a moment, then try again.",
            "hardware_command_cancelled" => "The hardware command was cancelled.",
            "hardware_authority_stale" =>
                "Another change to the hardware came first. Check the current status, then try again.",
            "hardware_driver_not_implemented" =>
                "This command station type cannot be driven by RenvaTor yet.",
            "hardware_serial_device_invalid" or "hardware_baud_invalid" or "hardware_transport_kind_invalid" =>
                "The connection settings are not valid. Check the port and speed.",
            "hardware_configuration_unavailable" =>
                "The saved hardware settings could not be read.",
            "account_outcome_uncertain" =>
                "The hardware request could not be confirmed. Check the current status before trying again.",
            "account_action_unavailable" => "This hardware action is not available now.",
            "account_unpaired" => "The desktop connection to the backend has not been authorized.",
            "account_disconnected" or "account_unavailable" =>
                "The backend could not be reached. The hardware status has not been confirmed.",
            _ => "The hardware request did not complete. Check the hardware connections and try again."
        };

    /// <summary>
    /// The refusal of track power on while trains have not confirmed they stopped, naming the
    /// trains the report names (at most its inline maximum) and how many more there are.
    /// </summary>
    public static string TrackPowerOnStopsRefusal(TrackPowerOnStopReport report)
    {
        // A null report throws instead of giving an empty refusal.
        ArgumentNullException.ThrowIfNull(report);
        // A default ImmutableArray is turned into an empty one, because Length and string.Join
        // would throw on a default array.
        ImmutableArray<string> names = report.NotStoppedTrainNames.IsDefault ? [] : report.NotStoppedTrainNames;
        // The count is the larger of the reported total and the number of names, so the sentence
        // never claims fewer trains than it names. For example, TrainsNotStopped 5 with two names
        // gives 5, and TrainsNotStopped 0 with three names gives 3.
        int count = Math.Max(report.TrainsNotStopped, names.Length);
        // Singular only for exactly one train; zero reads "0 trains have".
        string trains = count == 1 ? "1 train has" : count + " trains have";
        // The bracket appears only when names exist, and the "and N more" tail only when the count
        // exceeds them. With count 5 and names A and B this gives " (A, B and 3 more)". With count
        // 2 and the same names it gives " (A, B)". With no names it gives nothing.
        string named = names.Length == 0 ? "" : " (" + string.Join(", ", names)
            + (count > names.Length ? " and " + (count - names.Length) + " more" : "") + ")";
        // With count 5 and names A and B the whole text reads "Track power stays off: 5 trains
        // have not confirmed it stopped (A, B and 3 more). Stop them, then switch track power on
        // again."
        return "Track power stays off: " + trains + " not confirmed it stopped" + named
            + ". Stop them, then switch track power on again.";
    }

    /// <summary>Words for a refusal or failure of physical dispatch.</summary>
    public static string DispatchReason(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "physical_dispatch_unavailable" or "physical_dispatch_begin_required" =>
                "Physical dispatch is not running on this layout. Start driving first.",
            "physical_dispatch_revision_changed" or "physical_dispatch_changed" or "physical_dispatch_response_superseded" =>
                "The dispatch board changed while this was being sent. Check the board, then try again.",
            "physical_dispatch_request_invalid" or "physical_dispatch_command_invalid" =>
                "The dispatch request was not accepted. Check the selection.",
            "physical_dispatch_catalog_capacity" =>
                "The dispatch board is full. Clear finished work first.",
            "account_outcome_uncertain" =>
                "The dispatch request could not be confirmed. Check the board before trying again.",
            "account_action_unavailable" => "This dispatch action is not available now.",
            "account_disconnected" or "account_unavailable" =>
                "The backend could not be reached. The dispatch board has not been confirmed.",
            // A job's refusal or reason is worded as the simulation's job panels word it.
            not null when reason.StartsWith("simulation_yardmaster_", StringComparison.Ordinal) => SimulationSessionViewModel.ExplainYardmaster(reason),
            not null when reason.StartsWith("simulation_", StringComparison.Ordinal) => SimulationSessionViewModel.ExplainOperations(reason),
            _ => "The dispatch request did not complete. Check the board and try again."
        };

    /// <summary>Words for a refusal or failure of the physical startup (placing and preparing trains).</summary>
    public static string PhysicalStartupReason(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "physical_startup_unavailable" =>
                "The real railroad cannot be prepared now. Check Hardware setup.",
            "physical_startup_simulation_only" =>
                "This layout runs as a simulation only, so it has no real railroad to prepare.",
            "physical_startup_changed" =>
                "The startup changed while this was being sent. Check it, then try again.",
            "physical_startup_request_invalid" =>
                "The startup request was not accepted. Check the train and block chosen.",
            "physical_startup_catalog_capacity" =>
                "The startup holds as many trains as it can. Remove one first.",
            "operational_state_attestation_required" =>
                "Confirm where the trains stand before starting.",
            "account_outcome_uncertain" =>
                "The startup request could not be confirmed. Check the startup before trying again.",
            "account_action_unavailable" => "This startup action is not available now.",
            "account_disconnected" or "account_unavailable" =>
                "The backend could not be reached. The startup has not been confirmed.",
            _ => HardwareRuntimeReason(reason)
        };

    /// <summary>Words for a refusal or failure of driving a train under physical control.</summary>
    public static string ControlReason(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "physical_control_unavailable" or "physical_control_read_required" =>
                "Train control is not available yet. Refresh the trains, then try again.",
            "physical_control_train_unplaced" =>
                "That train has not been placed on the layout yet.",
            "physical_control_train_not_owned" =>
                "Someone else controls that train.",
            "physical_control_active" =>
                "That train is already under control.",
            "physical_control_changed" or "physical_control_response_superseded" =>
                "The train changed while this was being sent. Check it, then try again.",
            "physical_control_request_invalid" =>
                "The control request was not accepted.",
            "physical_control_catalog_capacity" =>
                "As many trains are under control as can be. Release one first.",
            "physical_control_restart_unavailable" =>
                "That train cannot be restarted now.",
            "physical_control_end_refused" =>
                "Control of that train could not be ended now.",
            "account_outcome_uncertain" =>
                "The control request could not be confirmed. Check the train before trying again.",
            "account_action_unavailable" => "This control action is not available now.",
            "native_physical_manual_stopped" => "Stopped by its driver.",
            "native_physical_control_ended" => "Train control ended with the session.",
            _ => DispatchReason(reason)
        };

    /// <summary>The words for an acquisition failure whose code has no wording of its own.</summary>
    private const string UndescribedAcquisitionReason =
        "The layout could not be delivered to this device. Retry shortly; if this repeats, report this message.";

    /// <summary>
    /// The public way in for acquisition wording; it hands the code unchanged to the private table
    /// below, which has no PackageDoorProtocol step and its own fallback text.
    /// </summary>
    public static string DescribeAcquisitionReason(string? reason) =>
        FriendlyAcquisitionReason(reason);

    /// <summary>
    /// A null reason maps to an empty string, so no message is shown; an unknown code falls back to
    /// the generic text instead of showing the raw code.
    /// </summary>
    private static string FriendlyAcquisitionReason(string? reason) =>
        reason switch
        {
            null => "",
            "cloud_unreachable" =>
                "The server did not answer, and this layout is not on this device yet. RenvaTor keeps the server's job and checks on it the next time this layout is requested.",
            "no_progress_from_server" =>
                "The server has not reported progress on this package for a while. It may still be working on it; retry shortly.",
            "no_usable_job" =>
                "The server could not produce a package for this layout after several attempts. Retry shortly.",
            "package_corrupt_on_arrival" =>
                "The downloaded package failed its integrity check every time. Check the network for a proxy that rewrites downloads, then retry.",
            "superseded_during_transfer" =>
                "This layout changed while its package was downloading, so the copy in use is one revision behind. Retry to pick up the newer one.",
            "delivery_protocol_not_supported" =>
                "This cloud service cannot deliver packages to RenvaTor yet.",
            "artifact_url_not_allowed" =>
                "The server offered this package from a location RenvaTor will not download from.",
            "package_too_large" =>
                "This layout's package is larger than RenvaTor can deliver and take back. Reduce what the layout carries or contact support.",
            "package_photo_budget_exceeded" =>
                "This organization's roster has more photos than a package can carry. Reduce the roster photo count or contact support.",
            "delivery_did_not_settle" =>
                "RenvaTor stopped trying after too many steps. Report this message; it is a defect, not a network problem.",
            "authority_required" =>
                "Downloading a layout's package needs an organization Owner or Administrator. Ask an organization administrator, or sign in with an account that has that role.",
            "subscription_required" =>
                "This organization's plan does not currently include desktop package download.",
            "layout_not_found" =>
                "That layout is no longer available in this organization.",
            "server_restarted" =>
                "The server could not produce this package right now. Retry shortly.",
            "job_queue_full" =>
                "The server could not produce this package right now. Retry shortly.",
            "export_failed" or "request_invalid" =>
                "The server reported that it could not produce this package and recorded the failure against the job. A repeat request is not known to succeed; quote the job id to support.",
            "artifact_superseded" =>
                "A newer package replaced this one while it was being fetched. Retry to get the current one.",
            "install_registration_refused" or "install_registration_unsupported" =>
                "This computer could not be registered with your organization. Layouts still download, but their packages are not tied to this computer.",
            "install_identity_unavailable" =>
                "This computer's installation identity could not be read, so its downloaded layouts are not tied to it. Check the data folder if you want them anchored.",
            "cloud_layouts_unsupported" =>
                "This cloud service cannot list your organization's layouts yet.",
            "cloud_invalid_response" =>
                "The cloud service's answer could not be read. Retry; if this repeats, RenvaTor needs an update.",
            "organization_acquisition_unavailable" or "cloud_unavailable" or "organization_acquisition_failed" =>
                "The cloud service could not be reached for this layout. Check the connection and retry.",
            "organization_session_active" =>
                "A session is running. End the session before downloading a layout.",
            "organization_files_request_invalid" =>
                "That download request was not understood. Refresh the layouts and try again.",
            "auth_account_changed" =>
                "Your account changed. Refresh before downloading a layout.",
            "auth_required" or "auth_access_rejected" =>
                "Sign in again to download your organization's layouts.",
            "auth_rate_limited" =>
                "The cloud service is limiting requests. Wait a moment, then retry.",
            "auth_account_busy" or "organization_acquisition_busy" or "account_busy" =>
                "A download is already running. Wait for it to finish, then retry.",
            "cancelled" =>
                "The download was cancelled.",
            "account_unpaired" =>
                "The desktop connection to the backend has not been authorized. Reconnect, then retry.",
            "account_disconnected" =>
                "The local backend is not connected. Wait for it to come back, then retry.",
            "account_cloud_not_configured" =>
                "No cloud service is configured for this installation, so layouts cannot be downloaded.",
            "account_stopping" =>
                "RenvaTor is shutting down, so the download was not started.",
            "account_storage_unavailable" =>
                "This device's private storage could not be used. Check the data folder's permissions, then retry.",
            "account_payload_invalid" =>
                "The backend's answer could not be read. Refresh to see what this device has.",
            "account_cleanup_failed" =>
                "The download request finished but could not be fully cleaned up. Refresh before retrying.",
            "account_view_closed" =>
                "The account screen closed before the download request finished.",
            "account_action_unavailable" =>
                "That download action is not available. Refresh the list and try again.",
            "account_outcome_uncertain" or "account_request_interrupted" =>
                "The download request could not be confirmed. Refresh to see what this device has.",
            _ => UndescribedAcquisitionReason
        };

    // The state of the account surface: the backend account it mirrors, the files and acquisition
    // it last read, and the lifetime token its requests run under. Requests take `gate` for the
    // few fields a background continuation also touches.
    private readonly object gate = new();
    /// <summary>
    /// Once this source is cancelled, IsStopping is true. The demo request links its token with the
    /// caller's, and every learn request passes it, so cancelling it stops those calls in flight.
    /// </summary>
    private readonly CancellationTokenSource stop = new();
    /// <summary>
    /// Optional features are found by type tests on this one client. The demo request needs
    /// IDemoRailroadClient and the discovered-hardware requests need INativeHardwareLearnClient; a
    /// client without the matching interface leaves that feature unable to run.
    /// </summary>
    private readonly IUserAccountClient client;
    private readonly string deviceName;
    private readonly Func<CancellationToken, Task<string?>>? openFilePicker;
    private readonly Func<string, CancellationToken, Task<string?>>? savePdfPicker;
    private readonly Func<string, CancellationToken, Task<string?>>? saveUploadPicker;
    private readonly Action? tryOnLayout;
    private readonly Func<bool>? landsOnDrive;
    private readonly IExternalLinkLauncher? webLinks;
    private readonly bool presenceByHover;
    /// <summary>
    /// This starts as the Empty observation, not null, so observation.Snapshot and
    /// observation.RuntimeInstanceId can be read before any backend answer. Requests copy it at
    /// their start and compare the copy afterwards to decide whether their answer still applies.
    /// </summary>
    private UserAccountObservation observation = UserAccountObservation.Empty;
    /// <summary>
    /// files supplies MountId and SelectedLayoutId, the scope every discovered-hardware request
    /// runs against and checks again when its answer arrives; it starts Empty rather than null.
    /// </summary>
    private OrganizationFilesSnapshot files = OrganizationFilesSnapshot.Empty;
    /// <summary>
    /// The demo answer replaces this only when the answer's OrganizationId is the organization that
    /// was asked about. Its Layouts list may be a default array, which readers test with IsDefault
    /// before searching it.
    /// </summary>
    private OrganizationAcquisitionSnapshot acquisition = OrganizationAcquisitionSnapshot.Empty;
    /// <summary>
    /// This starts Empty rather than default, so it can be enumerated before any read without
    /// throwing.
    /// </summary>
    private ImmutableArray<UserOrganizationSummary> organizations = ImmutableArray<UserOrganizationSummary>.Empty;
    private AccountPage? pageChoice;
    private int BusyCount;
    private bool requestBusy;
    private bool stopping;
    private bool landingPending = true;
    private bool filesLoaded;
    private string? filesError;
    private string? organizationsError;
    private bool organizationsBusy;
    private bool filesRequestBusy;
    private bool packageOpening;
    /// <summary>
    /// A generation number for the files identity. A request stores the value it started under and
    /// drops its answer when the value has moved, as the discovered-hardware read does; an adopted
    /// review also records it, and it is hidden again once the number differs.
    /// </summary>
    private long filesIdentityVersion;
    private bool acquisitionLoaded;
    private string? acquisitionError;
    private bool acquisitionBusy;
    private Guid acquisitionRequestedLayout;
    private Task<OrganizationAcquisitionResult>? acquisitionOperation;
    /// <summary>
    /// This starts as a completed task, so it can be awaited before any polling has begun and
    /// returns at once.
    /// </summary>
    private Task acquisitionPollingTask = Task.CompletedTask;
    private bool firstRunLanding;
    private bool firstRunOffered;
    private Guid? firstRunProbed;
    private bool firstRunNotifying;
    private bool confirmingDemoReset;
    private bool demoRailroadBusy;
    /// <summary>
    /// Each physical area (startup, control, dispatch, schedule and operations) keeps a snapshot,
    /// the Guid of a host and a flag saying whether it was observed. The discovered-hardware part
    /// keeps the same shape, where the host Guid is matched against observation.RuntimeInstanceId
    /// before the stored value is shown.
    /// </summary>
    private PhysicalStartupSnapshot? physicalStartup;
    private Guid? physicalStartupHost;
    private bool physicalStartupObserved;
    private bool physicalStartupUncertain;
    private bool physicalStartupBusy;
    private string? physicalStartupMessage;
    private PhysicalControlSnapshot? physicalControl;
    private Guid? physicalControlHost;
    private bool controlObserved;
    private PhysicalDispatchSnapshot? physicalDispatch;
    private Guid? physicalDispatchHost;
    private bool dispatchObserved;
    private PhysicalScheduleSnapshot? physicalSchedule;
    private Guid? physicalScheduleHost;
    private bool physicalScheduleObserved;
    private PhysicalOperationsSnapshot? physicalOperations;
    private Guid? physicalOperationsHost;
    private bool physicalOperationsObserved;
    private bool physicalOperationsBusy;
    private int guidedStep;
    private string? guidedKind;
    private string? guidedInput;
    private string guidedMessage = "";
    private bool guidedRefreshing;
    private bool guidedNotifying;
    private bool guidedNoticePending;
    private bool guidedInitialReadPending = true;
    private (Guid? Runtime, Guid? Mount, Guid? Layout, Guid? User) guidedScope;
    /// <summary>
    /// Starts as an empty array, so reading its Length or enumerating it is valid before the guided
    /// flow has listed any power connections.
    /// </summary>
    private ImmutableArray<HardwareRuntimeConnectionChoice> guidedPowerConnections = ImmutableArray<HardwareRuntimeConnectionChoice>.Empty;
    private HardwareConnectionsSnapshot? hardwareConnections;
    private bool hardwareConnectionsBusy;
    private HardwareRuntimeSnapshot? hardwareRuntime;
    private bool hardwareRuntimeBusy;
    private bool controlBusy;
    private bool controlSafetyBusy;
    private bool cabBusy;
    private UserOrganizationSummary? selectedOrganization;
    private CloudLayoutSummary? selectedCloudLayout;

    /// <summary>Whether the view is closing: once set, no request starts and no answer is applied.</summary>
    private bool IsStopping => stopping || stop.IsCancellationRequested;
}
