/*
 * Nested helper classes of the account view model that carry the state of one asynchronous
 * physical-cab, physical-freight or industry command. A request scope's Begin records the context
 * at send time: the runtime instance, the user, the organization and the revisions, and sets the
 * owner's busy flag. It then starts the client call with the owner's stop token. Complete or
 * ApplyResult then checks that recorded context against the owner's current state. A reply whose
 * context no longer holds becomes a failure code and is not shown. Command scopes, reached through
 * parent, hold the owner and route, and run a deferred refresh only once the owner is idle.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable { private sealed partial class CabRequestScope {
    /// <summary>
    /// When the owner is stopping, only the result is replaced and no owner state changes.
    /// Otherwise the before values let a poll detect a real change. Any drift in host, user, files
    /// version, organization, mount, layout, catalog, definition, runtime or session turns the
    /// result into account_payload_invalid. An older revision is superseded: with current revision
    /// 7, a candidate of 6 is rejected and a 7 is adopted, because the check is &gt;=. A failed
    /// read withdraws the displayed cab authority. Only non-read routes set cabMessage.
    /// </summary>
    internal void ApplyResult() { if (owner.IsStopping) { result = new PhysicalCabAssignmentResult(false, null, "account_view_closed"); return; } var before = new {
        cabs = owner.physicalCabs,
        message = owner.cabMessage,
        unconfirmed = owner.cabObservationUnconfirmed,
        host = owner.physicalCabHost,
        user = owner.physicalCabUser,
        filesVersion = owner.physicalCabFilesVersion
    }; if (!polling) { owner.ApplyCurrent(); owner.cabBusy = false; } if (path != "/api/v1/organization-files/physical-cabs/read") owner.ClearCabTakeoverConfirmation(); var scope = intent is null ? null : owner.CabScope(); if (intent is null || host != owner.observation.RuntimeInstanceId || actor != owner.observation.Snapshot.UserId || owner.filesIdentityVersion != filesVersion || organization != owner.files.OrganizationId || mount != owner.files.MountId || layout != owner.files.SelectedLayoutId || owner.files.CatalogRevision != catalog || owner.files.Layouts.FirstOrDefault(row => row.LayoutId == layout)?.DefinitionRevision != definition || scope is null || scope.ExpectedRuntimeId != runtime || scope.ExpectedSessionId != session || !PhysicalCabAssignmentValidation.Matches(result, intent, path, actor, previous)) result = new(false, null, "account_payload_invalid"); if (result.Assignments is { } candidate && owner.physicalCabs is { } current && candidate.Revision < current.Revision) result = new PhysicalCabAssignmentResult(false, null, "physical_cab_response_superseded"); if (result.Success && result.Assignments is { } adopt && (owner.physicalCabs is null || adopt.Revision >= owner.physicalCabs.Revision) && owner.CabSnapshotMatchesCurrent(adopt, host, actor, organization, mount, layout, catalog, definition, runtime, session)) { owner.physicalCabs = adopt; owner.physicalCabHost = host; owner.physicalCabUser = actor; owner.physicalCabOrganization = organization; owner.physicalCabMount = adopt.MountId; owner.physicalCabLayout = adopt.LayoutId; owner.physicalCabSession = adopt.SessionId; owner.physicalCabCatalog = adopt.CatalogRevision; owner.physicalCabDefinition = adopt.DefinitionRevision; owner.physicalCabFilesVersion = filesVersion; owner.cabObservationUnconfirmed = false; } else if (path == "/api/v1/organization-files/physical-cabs/read" && !result.Success) owner.WithdrawDisplayedCabAuthority(result.ErrorMessage); if (path != "/api/v1/organization-files/physical-cabs/read") { var reason = result.Assignments?.LastCommand?.Reason; owner.cabMessage = result.Success ? path == "/api/v1/organization-files/physical-cabs/takeover" ? TakeoverVerdict(intent?.RealDccAddress, reason) : path == "/api/v1/organization-files/physical-cabs/associate" ? (owner.CurrentCabAssignment?.State == "active" ? "Cab associated. Later input from this cab becomes train intent." : "Saved cab intention requires confirmation before it can drive.") + ((reason == "decoder_takeover_exclusive" || reason == "decoder_takeover_shared_possible") ? " " + TakeoverVerdict(null, reason) : "") : "Cab association released." : CabReason(result.ErrorMessage); }
        // A poll that changed none of the recorded fields, with SameAnswer judging the cab
        // snapshot, returns without raising a state notification. This keeps unchanged polling
        // replies quiet.
        if (polling && before.message == owner.cabMessage && before.unconfirmed == owner.cabObservationUnconfirmed && before.host == owner.physicalCabHost && before.user == owner.physicalCabUser && before.filesVersion == owner.physicalCabFilesVersion && SameAnswer(before.cabs, owner.physicalCabs)) return;
        // Every other case notifies, including non-polling calls whose reply changed nothing.
        owner.NotifyState(); }
    /// <summary>
    /// Compares against the layout recorded by this scope, not the owner's currently selected
    /// layout.
    /// </summary>
    internal bool IsSelectedLayout(OrganizationFileLayout row) => row.LayoutId == layout; }
    /// <summary>
    /// Matches observations by ConnectionId and assignments by SourceConnectionId against the held
    /// contested row.
    /// </summary>
    private sealed class ContestedUnitScope {
        public PhysicalCabContestedUnit row;
        public ContestedUnitScope() {
        }
        internal bool MatchesObservation(PhysicalCabObservation value) => value.ConnectionId == row.ConnectionId;
        internal bool MatchesAssignment(PhysicalCabAssignment value) => value.SourceConnectionId == row.ConnectionId; }
    /// <summary>
    /// Holds the owner and the route path that FreightRequestScope reads through its parent field.
    /// </summary>
    private sealed class FreightCommandScope {
        public UserAccountViewModel owner;
        public string path;
        public FreightCommandScope() {
        }
        /// <summary>
        /// Notifies only while the owner is still running, so no notification follows shutdown.
        /// </summary>
        internal void NotifyIfRunning() {
            if (!owner.IsStopping) { owner.NotifyPhysicalFreightState(); } }
        internal void RefreshIfPending() {
            // A pending refresh waits while a request is busy or an operation is set, and the flag
            // stays set for a later call.
            if (owner.IsStopping || owner.physicalFreightBusy || owner.physicalFreightOperation is not null || !owner.physicalFreightRefreshPending) return;
            // The flag is cleared before the refresh command runs.
            owner.physicalFreightRefreshPending = false;
            // Re-reads only when reading is allowed and the freight panel is expanded. Otherwise
            // it only notifies.
            if (owner.CanReadPhysicalFreight && owner.physicalFreightExpanded) owner.RefreshPhysicalFreightCommand?.Execute(null);
            else owner.NotifyPhysicalFreightState(); } }
    /// <summary>
    /// Begin fills intent, previous and host. Complete compares them with the owner's state after
    /// the request task finishes.
    /// </summary>
    private sealed class FreightRequestScope {
        public PhysicalFreightRequest intent;
        public PhysicalFreightSnapshot previous;
        public Guid? host;
        public Task<PhysicalFreightResult> request;
        public PhysicalFreightResult result;
        public FreightCommandScope parent;
        public FreightRequestScope() {
        }
        internal void Begin() {
            if (parent.owner.IsStopping) return; parent.owner.ApplyCurrent();
            // Each route has its own permission check, and any other path counts as a read. Begin
            // returns with intent and request left null if the client lacks
            // IPhysicalFreightClient, or if there is no control scope or no control train. A read
            // intent carries revision 0 and no report or action.
            if (!(parent.path switch { "/api/v1/organization-files/physical-freight/setout" => parent.owner.MaySetoutPhysicalFreight, "/api/v1/organization-files/physical-freight/pickup" => parent.owner.MayPickupPhysicalFreight, "/api/v1/organization-files/physical-freight/begin-coupling" => parent.owner.MayBeginPhysicalFreightCoupling, _ => parent.owner.MayReadPhysicalFreight }) || parent.owner.client is not IPhysicalFreightClient physClient || parent.owner.ControlScope() is not { } scope || parent.owner.controlTrain is null) return; intent = new(scope, parent.owner.controlTrain.TrainId, 0, null, null);
            // A setout reuses the stored cut id, or creates and stores one, so a retry after a
            // failure sends the same id. Counts and lengths are parsed with the invariant culture,
            // so "12.5" parses whatever the UI locale. A partial pickup sends the selected car
            // ids. A whole pickup and begin-coupling send only the cut id.
            if (parent.path != "/api/v1/organization-files/physical-freight/read") { intent = new(scope, parent.owner.controlTrain.TrainId, parent.owner.physicalFreight!.ControlRevision, parent.owner.PhysicalFreightReport(), parent.path switch { "/api/v1/organization-files/physical-freight/setout" => new(parent.owner.physicalFreight!.Freight.Revision, parent.owner.physicalFreight.Freight.FormationRevision, parent.owner.physicalFreightSetoutCutId ?? (parent.owner.physicalFreightSetoutCutId = Guid.NewGuid()), int.Parse(parent.owner.physicalFreightSetoutCount, CultureInfo.InvariantCulture), double.Parse(parent.owner.physicalFreightSetoutLength, CultureInfo.InvariantCulture), true), "/api/v1/organization-files/physical-freight/pickup" when !parent.owner.PhysicalFreightWholePickup => new(parent.owner.physicalFreight.Freight.Revision, parent.owner.physicalFreight.Freight.FormationRevision, parent.owner.physicalFreightCut!.CutId, null, double.Parse(parent.owner.physicalFreightPickupLength, CultureInfo.InvariantCulture), true) { PickupCarIds = parent.owner.PhysicalFreightPickupCars().Select(row => row.RollingStockId).ToImmutableArray() }, "/api/v1/organization-files/physical-freight/pickup" => new(parent.owner.physicalFreight.Freight.Revision, parent.owner.physicalFreight.Freight.FormationRevision, parent.owner.physicalFreightCut!.CutId, null, null, true), _ => new(parent.owner.physicalFreight.Freight.Revision, parent.owner.physicalFreight.Freight.FormationRevision, parent.owner.physicalFreightCut!.CutId, null, null, true) }); }
            // The pre-request snapshot and runtime instance are recorded before busy is raised.
            // Matches later checks the reply against previous.
            previous = parent.owner.physicalFreight; host = parent.owner.observation.RuntimeInstanceId; parent.owner.physicalFreightBusy = true; parent.owner.physicalFreightMessage = ""; parent.owner.NotifyState();
            // The same route switch as the permission check picks the client call. Any other path
            // reads.
            request = parent.path switch { "/api/v1/organization-files/physical-freight/setout" => physClient.SetoutPhysicalFreightAsync(intent, parent.owner.stop.Token), "/api/v1/organization-files/physical-freight/pickup" => physClient.PickupPhysicalFreightAsync(intent, parent.owner.stop.Token), "/api/v1/organization-files/physical-freight/begin-coupling" => physClient.BeginPhysicalFreightCouplingAsync(intent, parent.owner.stop.Token), _ => physClient.ReadPhysicalFreightAsync(intent, parent.owner.stop.Token) };
        }
        internal void Complete() {
            // On stop, busy is left set and no freight state changes. Otherwise busy clears before
            // validation.
            if (parent.owner.IsStopping) { result = new(false, null, "account_view_closed"); return; } parent.owner.ApplyCurrent(); parent.owner.physicalFreightBusy = false;
            // Validation runs only when Begin built an intent. It requires the same runtime
            // instance, a current control scope equal to the request's startup scope, and the same
            // control train. Any returned freight must belong to that scope and train, and the
            // reply must match the route and previous snapshot.
            if (intent is not null
                && !(host == parent.owner.observation.RuntimeInstanceId
                    && parent.owner.ControlScope() is { } currentScope
                    && PhysicalFreightValidation.SameScope(currentScope, intent.Startup)
                    && parent.owner.controlTrain?.TrainId == intent.TrainId
                    && (result.Freight is not { } candidateScope
                        || (PhysicalFreightValidation.SameScope(candidateScope.Scope, intent.Startup)
                            && candidateScope.Freight.TrainId == intent.TrainId))
                    && PhysicalFreightValidation.Matches(result, intent, parent.path, previous)))
                result = new PhysicalFreightResult(false, null, "account_payload_invalid");
            // Only a successful reply with freight is adopted. After any change route,
            // confirmation is reset so the next action needs it again. A successful setout drops
            // its cut id, so the next setout gets a fresh one.
            if (result.Freight is { } adopt && result.Success) { parent.owner.physicalFreight = adopt; parent.owner.physicalFreightHost = host; parent.owner.CapturePhysicalFreightControlFacts(); if (parent.path != "/api/v1/organization-files/physical-freight/read") { parent.owner.physicalFreightConfirmed = false; if (parent.path == "/api/v1/organization-files/physical-freight/setout") parent.owner.physicalFreightSetoutCutId = null; } }
            // A successful read says so. Failures map the server error code to text.
            parent.owner.physicalFreightMessage = result.Success ? parent.path == "/api/v1/organization-files/physical-freight/setout" ? "Actual uncoupling saved." : parent.path == "/api/v1/organization-files/physical-freight/pickup" ? "Actual pickup saved." : parent.path == "/api/v1/organization-files/physical-freight/begin-coupling" ? "Approach is permitted. Reverse crawl only; this does not couple cars." : "Switching work refreshed from the train's actual position." : PhysicalFreightReason(result.ErrorMessage); parent.owner.NotifyState(); }
    }
    /// <summary>
    /// HoldsCar is true only for work in the working or ready status whose service lists this car
    /// id.
    /// </summary>
    private sealed class WorkCarScope {
        public Guid id;
        public WorkCarScope() {
        }
        internal bool HoldsCar(SimulationIndustryWork work) => work.Status is "working" or "ready" && work.Service.CarIds.Contains(id); }
    /// <summary>
    /// Mirrors FreightCommandScope for industry work, keyed by an action name instead of a path.
    /// </summary>
    private sealed class IndustryCommandScope {
        public UserAccountViewModel owner;
        public string action;
        public IndustryCommandScope() {
        }
        internal void NotifyIfRunning() {
            if (!owner.IsStopping) { owner.NotifyPhysicalIndustryState(); } }
        internal void RefreshIfPending() {
            if (owner.IsStopping || owner.physicalIndustryBusy || owner.physicalIndustryOperation is not null || !owner.physicalIndustryRefreshPending) return;
            owner.physicalIndustryRefreshPending = false;
            if (owner.CanReadPhysicalIndustry && owner.physicalIndustryExpanded) owner.RefreshPhysicalIndustryCommand?.Execute(null);
            else owner.NotifyPhysicalIndustryState(); } }
    private sealed partial class IndustryRequestScope {
        /// <summary>
        /// Chooses between the read call and the change call, and skips building and validating a
        /// command.
        /// </summary>
        public bool reading;
        public PhysicalIndustryRequest intent;
        public PhysicalIndustrySnapshot previous;
        public Guid? host;
        public Guid? actor;
        public Guid? organization;
        /// <summary>
        /// The account status at send time, recorded with host, actor and organization.
        /// </summary>
        public UserAccountStatus? initiatedStatus;
        public Task<PhysicalIndustryResult> request;
        public PhysicalIndustryResult result;
        public string path;
        public IndustryCommandScope parent;
        public IndustryRequestScope() {
        }
        internal void Begin() {
            if (parent.owner.IsStopping) return; parent.owner.ApplyCurrent();
            // Each action has its own permission check, and an unknown action is refused. A
            // control scope with an expected session id is required, and that id goes into the
            // command.
            if (!(parent.action switch { "read" => parent.owner.MayReadPhysicalIndustry, "start" => parent.owner.MayStartPhysicalIndustry, "advance" => parent.owner.MayAdvancePhysicalIndustry, "complete" => parent.owner.MayCompletePhysicalIndustry, "cancel" => parent.owner.MayCancelPhysicalIndustry, _ => false }) || parent.owner.client is not IPhysicalIndustryClient physClient || parent.owner.ControlScope() is not { ExpectedSessionId: { } sessionId } scope) return;
            // A start gets a new Guid on every call and converts the from and to values to double
            // and the limits to int. The commodity is trimmed. Only complete and cancel carry the
            // selected work id.
            SimulationIndustryCommand command = null; if (!reading) command = new(sessionId, parent.owner.physicalIndustry!.Industry.Revision, parent.action, parent.action == "start" ? new(Guid.NewGuid(), parent.owner.physicalIndustrySite!.NodeId, parent.owner.physicalIndustryCut!.CutId, parent.owner.PhysicalIndustrySelectedCarIds, parent.owner.physicalIndustryEdge!.EdgeId, (double)parent.owner.physicalIndustryFrom!.Value, (double)parent.owner.physicalIndustryTo!.Value, parent.owner.physicalIndustryOperationKind, parent.owner.physicalIndustryCommodity.Trim(), (int)parent.owner.physicalIndustryMinimum!.Value, (int)parent.owner.physicalIndustryMaximum!.Value) { SpotId = parent.owner.physicalIndustrySpot?.SpotId } : null, parent.action is "complete" or "cancel" ? parent.owner.physicalIndustryWork!.Id : null, true);
            // An invalid command returns before busy is set, so the view stays unchanged and
            // request stays null.
            if (!reading && !SimulationIndustryValidation.ValidCommand(command)) return;
            // Recording the context before raising busy lets the caller's completion tell a stale
            // reply from a current one.
            intent = new(scope, command); previous = parent.owner.physicalIndustry; host = parent.owner.observation.RuntimeInstanceId; actor = parent.owner.observation.Snapshot.UserId; organization = parent.owner.observation.Snapshot.AuthorizedOrganizationId; initiatedStatus = parent.owner.observation.Snapshot.Status; parent.owner.physicalIndustryBusy = true; parent.owner.physicalIndustryMessage = reading ? "Loading industry sites and car conditions." : "Waiting for the industry action to be acknowledged and saved."; parent.owner.NotifyState();
            // Both calls take the owner's stop token and intent. Reading alone decides which one
            // runs.
            request = reading ? physClient.ReadPhysicalIndustryAsync(intent, parent.owner.stop.Token) : physClient.ChangePhysicalIndustryAsync(intent, parent.owner.stop.Token); }
    }
}
