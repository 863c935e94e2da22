using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>
/// The physical cab assignment state of the account surface: the cab answer this view last
/// adopted and the account, files and startup scope it was adopted under. The cab request applies
/// its answer through the display class CabRequestScope (.CommandScopes).
/// </summary>
public sealed partial class UserAccountViewModel
{
    private PhysicalCabAssignmentSnapshot? physicalCabs;
    private string? cabMessage;
    private bool cabObservationUnconfirmed;
    private Guid? physicalCabHost;
    private Guid? physicalCabUser;
    private Guid? physicalCabOrganization;
    private Guid? physicalCabMount;
    private Guid? physicalCabLayout;
    private Guid? physicalCabSession;
    private long? physicalCabCatalog;
    private long? physicalCabDefinition;
    private long physicalCabFilesVersion;

    /// <summary>The scope a cab request names: the running startup's.</summary>
    private PhysicalStartupRequest? CabScope() => HasPhysicalStartup ? PhysicalStartupScope() : null;

    /// <summary>
    /// A cab answer is adopted only when the scope it was asked under is still the current one:
    /// same backend, user, organization, files, layout revision and startup session.
    /// </summary>
    private bool CabSnapshotMatchesCurrent(PhysicalCabAssignmentSnapshot adopt, Guid? host, Guid? actor, Guid? organization,
        Guid? mount, Guid? layout, long catalog, long definition, Guid? runtime, Guid? session) =>
        host == observation.RuntimeInstanceId
        && actor == observation.Snapshot.UserId
        && organization == files.OrganizationId && adopt.OrganizationId == organization
        && mount == files.MountId && adopt.MountId == mount
        && layout == files.SelectedLayoutId && adopt.LayoutId == layout
        && catalog == files.CatalogRevision && adopt.CatalogRevision == catalog
        && adopt.DefinitionRevision == definition
        && runtime == adopt.RuntimeId && session == adopt.SessionId
        && CabScope() is { } scope && scope.ExpectedRuntimeId == runtime && scope.ExpectedSessionId == session;

    private bool cabTakeoverConfirmed;

    /// <summary>The cab assignment of the control train in the adopted answer.</summary>
    public PhysicalCabAssignment? CurrentCabAssignment =>
        physicalCabs is { } cabs && !cabs.Assignments.IsDefault && controlTrain is { } train
            ? cabs.Assignments.FirstOrDefault(row => row.TrainId == train.TrainId)
            : null;

    /// <summary>A takeover confirmation holds for one request only.</summary>
    private void ClearCabTakeoverConfirmation() => cabTakeoverConfirmed = false;

    /// <summary>
    /// A failed read no longer shows the cab authority as confirmed: the last answer stays on
    /// screen, marked unconfirmed, with the refusal in words.
    /// </summary>
    private void WithdrawDisplayedCabAuthority(string? reason)
    {
        cabObservationUnconfirmed = physicalCabs is not null;
        cabMessage = CabReason(reason);
    }

    /// <summary>What a decoder takeover did, in words; the address is named when it is known.</summary>
    private static string TakeoverVerdict(int? realAddress, string? reason)
    {
        string decoder = realAddress is { } address ? "The decoder at address " + address : "The decoder";
        return reason switch
        {
            "decoder_takeover_exclusive" => decoder + " was taken over exclusively and the locomotive brought to a stop.",
            "decoder_takeover_shared_possible" => decoder + " was taken over and the locomotive brought to a stop; this station runs legacy slots, so the previous controller may still be able to send commands.",
            "decoder_takeover_denied" => decoder + " could not be taken over: the command station refused it.",
            "decoder_takeover_pending" => decoder + " is being taken over. Wait for the locomotive to stop.",
            "decoder_takeover_not_confirmed" or "decoder_takeover_stop_deadline_missed" =>
                decoder + " takeover could not be confirmed. Check that the locomotive has stopped before driving.",
            "decoder_takeover_unsupported" => "This command station cannot take over a decoder another controller holds.",
            _ => decoder + " was associated with this train.",
        };
    }

    /// <summary>Words for a refusal or failure of a cab request.</summary>
    private static string CabReason(string? reason) =>
        PackageDoorProtocol.Words(reason) ?? reason switch
        {
            null or "" => "",
            "physical_cab_unavailable" or "physical_cabs_unavailable" or "physical_cab_read_required" =>
                "Cab status is not available yet. Refresh throttle status, then try again.",
            "physical_cab_real_address_contested" =>
                "Another controller holds this locomotive's decoder address. Confirm a takeover or release it on the other controller.",
            "physical_cab_intent_revoked" or "physical_cab_association_revoked" =>
                "The cab association was withdrawn. Associate the cab again before driving.",
            "physical_cab_assignment_changed" or "physical_cab_response_superseded" =>
                "The cab assignments changed while this was being sent. Refresh throttle status, then try again.",
            "physical_cab_request_invalid" => "The cab request was not accepted. Check the cab and train chosen.",
            "physical_cab_queue_full" => "The command station is busy. Wait a moment, then try again.",
            "physical_cab_stop_pending" => "The train is still stopping. Wait until it has stopped, then try again.",
            "physical_cab_catalog_capacity" => "As many cabs are associated as can be. Release one first.",
            _ => ControlReason(reason),
        };

    /// <summary>The state one cab request carries from its send to ApplyResult (.CommandScopes).</summary>
    private sealed partial class CabRequestScope
    {
        public UserAccountViewModel owner = null!;
        public string path = "";
        public bool polling;
        public PhysicalCabAssignmentRequest? intent;
        public Guid? host;
        public Guid? actor;
        public Guid? organization;
        public Guid? mount;
        public Guid? layout;
        public Guid? runtime;
        public Guid? session;
        public long catalog;
        public long definition;
        public long filesVersion;
        public PhysicalCabAssignmentSnapshot? previous;
        public PhysicalCabAssignmentResult result = null!;
    }
}
