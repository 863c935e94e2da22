/*
 * Holds the nested helper objects that `UserAccountViewModel` uses for its asynchronous account
 * actions: applying a physical-startup result, exporting crew paperwork, and submitting conductor
 * freight commands, plus small predicate holders used in LINQ lookups. The paperwork export runs
 * in a fixed order: `PaperworkPreparation.Prepare` captures identity and names,
 * `PaperworkPicker.Pick` opens the save dialog, `PaperworkRequest.Begin` re-checks state and
 * starts the export, and `PaperworkCompletion.Complete` shows the outcome. These steps share one
 * `PaperworkExport`, reached through the preparation and destination links. Each step calls
 * `owner.ApplyCurrent()` before reading owner state and does nothing once the owner is stopping.
 */
using Avalonia;
using Avalonia.Controls;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;
using System;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Linq;
using System.Net.NetworkInformation;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel:ViewModelBase,IAsyncDisposable{
    private sealed partial class StartupRequestScope {
        /// <summary>
        /// Applies a finished startup request to the owner; when the owner is stopping it only
        /// overwrites `result` and leaves view state alone. A result is rejected as
        /// `account_payload_invalid` and marked uncertain when the runtime instance changed since
        /// the request, validation against the intent, path and previous state fails, or the
        /// startup names another organization. An accepted result keeps the startup only when it
        /// owns the runtime; otherwise the control, dispatch, schedule, operations, formation and
        /// cab scopes are all cleared. A prepare refused for power-off confirmation, when not yet
        /// confirmed, raises the question instead of marking uncertainty.
        /// </summary>
        internal void ApplyResult(){if(owner.IsStopping){result=new PhysicalStartupResult(false,null,"account_view_closed");return;}owner.ApplyCurrent();owner.physicalStartupBusy=false;if(path=="/api/v1/organization-files/physical-startup/prepare") owner.physicalPowerOffQuestion=false;if(request==null||intent is null)owner.physicalStartupMessage=PhysicalStartupReason("account_action_unavailable");else if(host!=owner.observation.RuntimeInstanceId||host!=owner.ReadCurrent().RuntimeInstanceId||!PhysicalStartupValidation.Matches(result,intent,path,previous)||result.Startup is {} startup&&organization.HasValue&&startup.OrganizationId!=organization.Value){owner.physicalStartupUncertain=true;result=new(false,null,"account_payload_invalid");owner.physicalStartupMessage=PhysicalStartupReason(result.ErrorMessage);}else{owner.physicalStartupUncertain=!result.Success&&result.Startup==null;if(result.Success||result.Startup!=null){owner.physicalStartup=result.Startup is{OwnsRuntime:true}ok?ok:null;owner.physicalStartupHost=host;owner.physicalStartupObserved=true;if(!owner.HasPhysicalStartup){owner.physicalControl=null;owner.physicalControlHost=null;owner.controlObserved=false;owner.physicalDispatch=null;owner.physicalDispatchHost=null;owner.dispatchObserved=false;owner.physicalSchedule=null;owner.physicalScheduleHost=null;owner.physicalScheduleObserved=false;owner.physicalOperations=null;owner.physicalOperationsHost=null;owner.physicalOperationsObserved=false;owner.ClearPhysicalFormationScope();owner.ClearCabAssignmentScope();}}if(result.Success&&path=="/api/v1/organization-files/physical-startup/adopt-locomotive")owner.PhysicalTrain=owner.PhysicalTrains.FirstOrDefault(adoptedTrainMatch??=IsAdoptedTrain);if(path=="/api/v1/organization-files/physical-startup/prepare"&&!result.Success&&result.ErrorMessage=="native_physical_power_off_confirmation_required"&&!powerOffConfirmed){owner.physicalPowerOffQuestion=true;owner.physicalStartupUncertain=false;}owner.physicalStartupMessage=result.Success?path=="/api/v1/organization-files/physical-startup/adopt-locomotive"
                ?"Locomotive adopted and saved. Report its physical starting block; train controls remain held."
                :path=="/api/v1/organization-files/physical-startup/place-train"
                    ?"Operator-reported placement saved. Train controls remain held."
                    :path=="/api/v1/organization-files/physical-startup/release"
                        ?DriveCopy.Ended("Physical preparation ended. Connections remain available for status or disconnect.",result.Startup?.EndReport)
                        :result.Startup?.Reason is{} releaseReason?PhysicalStartupReason(releaseReason):null
                :PhysicalStartupReason(result.ErrorMessage);}owner.NotifyState();}
        /// <summary>
        /// Finds the row for the locomotive just adopted, so a successful adopt can select it as
        /// the current train.
        /// </summary>
        internal bool IsAdoptedTrain(PhysicalStartupTrain row)=>row.TrainId==intent.RollingStockId;}
    /// <summary>
    /// Stores two selection tuples, the current choice and the placement, so their ids can be
    /// matched against startup train and block rows.
    /// </summary>
    private sealed class PlacementSelection{ public (object context,Guid train,Guid block,bool empty,Guid engine)selected; public (object context,Guid train,Guid block,bool empty,Guid engine)placement;
        internal bool IsSelectedTrain(PhysicalStartupTrain row)=>row.TrainId==selected.train;
        internal bool IsSelectedBlock(PhysicalStartupBlock row)=>row.Id==selected.block;
        internal bool IsPlacementTrain(PhysicalStartupTrain row)=>row.TrainId==placement.train;}
    /// <summary>
    /// Predicates and a label builder used to mark the chosen dispatcher, schedule, job train and
    /// engineer job in lists built from owner state.
    /// </summary>
    private sealed class JobSelection { public SimulationDispatcherCandidate selectedDispatcher; public UserAccountViewModel owner;
        /// <summary>
        /// A dispatcher choice matches only when both persona and era equal the selected
        /// candidate's.
        /// </summary>
        internal bool IsSelectedDispatcher(SimulationDispatcherChoice row)=>row.Candidate.PersonaId==selectedDispatcher?.PersonaId&&row.Candidate.Era==selectedDispatcher?.Era;
        internal bool IsSelectedSchedule(PhysicalScheduleDefinition row)=>row.ScheduleId==owner.physicalJobSchedule?.ScheduleId;
        internal bool IsSelectedJobTrain(PhysicalControlTrain row)=>row.TrainId==owner.physicalJobTrain?.TrainId;
        /// <summary>
        /// Builds a label such as "Morning / Retained train: Boarding" when a job's train is
        /// missing from `PhysicalJobTrains`; otherwise the train's name replaces the fallback.
        /// </summary>
        internal SimulationEngineerJobChoice ToEngineerJobChoice(SimulationEngineerJobObservation row)=>new(row.JobId,row.ScheduleName+" / "+(owner.PhysicalJobTrains.FirstOrDefault(train=>train.TrainId==row.TrainId)?.Name??"Retained train")+": "+row.Stage);
        internal bool IsSelectedEngineer(SimulationEngineerJobChoice row)=>row.JobId==owner.physicalEngineerId;}
    private sealed class EngineerJobRow { public SimulationEngineerJobObservation row;
        internal bool IsJobTrain(PhysicalControlTrain train)=>train.TrainId==row.TrainId;}
    /// <summary>
    /// Shared state for one crew paperwork export: the runtime, user, session and job ids captured
    /// at preparation, which later steps compare against current state, and the final result.
    /// </summary>
    private sealed class PaperworkExport{ public UserAccountViewModel owner; public Guid? host,actor,sessionId,jobId; public CrewPaperworkExportResult result; public Func<OrganizationFileLayout,bool> selectedLayout;
        internal bool IsSelectedLayout(OrganizationFileLayout row)=>row.LayoutId==owner.files.SelectedLayoutId;}
    private sealed class PaperworkPreparation{ public PhysicalStartupRequest startup; public string scheduleName,layoutName; public UserAccountObservation requested; public PaperworkExport export;
        /// <summary>
        /// Returns without changing anything when the owner is stopping or paperwork can't be saved
        /// yet: no paperwork client, control scope, engineer or operating session. A default
        /// `Layouts` array yields an empty layout name, and so does a missing selected layout. It
        /// then marks paperwork busy and asks the user to choose a save location.
        /// </summary>
        internal void Prepare(){if(export.owner.IsStopping)return;export.owner.ApplyCurrent();if(!export.owner.CanSaveCrewPaperwork||export.owner.client is not ICrewPaperworkClient||export.owner.ControlScope() is not {} scope||export.owner.PhysicalEngineer is not {} engineer||export.owner.physicalOperations?.OperatingSessionId is not {} operation){return;}export.host=export.owner.observation.RuntimeInstanceId;export.actor=export.owner.observation.Snapshot.UserId;export.sessionId=operation;export.jobId=engineer.JobId;startup=scope;scheduleName=engineer.ScheduleName;layoutName=export.owner.files.Layouts.IsDefault?"":export.owner.files.Layouts.FirstOrDefault(export.selectedLayout??=row=>row.LayoutId==export.owner.files.SelectedLayoutId)?.Name??"";requested=export.owner.observation;export.owner.paperworkBusy=true;export.owner.paperworkNoticeJobId=export.jobId;export.owner.crewPaperworkMessage="Choose where to save the crew packet.";export.owner.NotifyCrewPaperwork();}}
    /// <summary>
    /// Links the chosen save path and its cancellation source to the preparation that produced
    /// them.
    /// </summary>
    private sealed class PaperworkDestination{ public CancellationTokenSource cancelled; public string path; public PaperworkPreparation preparation;}
    private sealed class PaperworkPicker{ public Task<string> selection; public PaperworkDestination destination;
        /// <summary>
        /// Checks cancellation before opening the save dialog, then stores the picker task
        /// unawaited; the suggested file name is built from the layout and schedule names captured
        /// in `Prepare`.
        /// </summary>
        internal void Pick(){destination.cancelled.Token.ThrowIfCancellationRequested();selection=destination.preparation.export.owner.savePdfPicker(CrewPaperworkPresentation.SuggestedFileName(destination.preparation.layoutName,destination.preparation.scheduleName),destination.cancelled.Token);}}
    private sealed class PaperworkRequest{ public CrewPaperworkExportRequest intent; public Task<CrewPaperworkExportResult> request; public PaperworkDestination destination;
        /// <summary>
        /// Re-checks, after the picker, that runtime, user, snapshot, local account, operating
        /// session, engineer job and startup scope all match what `Prepare` captured; any change
        /// gives `auth_account_changed`. Those checks come before the null-path and missing-client
        /// checks. The export request uses the current scope and the chosen path and is stored
        /// unawaited in `request`.
        /// </summary>
        internal void Begin(){if(destination.preparation.export.owner.IsStopping){destination.preparation.export.result=new CrewPaperworkExportResult(false,null,"account_view_closed");return;}destination.preparation.export.owner.ApplyCurrent();if(destination.preparation.export.host!=destination.preparation.export.owner.observation.RuntimeInstanceId||destination.preparation.export.actor!=destination.preparation.export.owner.observation.Snapshot.UserId||destination.preparation.requested.Snapshot!=destination.preparation.export.owner.observation.Snapshot||!UserAccountViewModel.SameLocalAccount(destination.preparation.requested,destination.preparation.export.owner.observation)||destination.preparation.export.owner.physicalOperations?.OperatingSessionId!=destination.preparation.export.sessionId||destination.preparation.export.owner.PhysicalEngineer?.JobId!=destination.preparation.export.jobId||destination.preparation.export.owner.ControlScope() is not {} scope||!CrewPaperworkPresentation.SameStartup(destination.preparation.startup,scope)){destination.preparation.export.result=new CrewPaperworkExportResult(false,null,"auth_account_changed");return;}if(destination.path==null){destination.preparation.export.result=new(false,null,"paperwork_path_invalid");return;}if(destination.preparation.export.owner.client is not ICrewPaperworkClient paperwork){destination.preparation.export.result=new(false,null,"paperwork_unavailable");return;}intent=new("physical",destination.preparation.export.owner.observation.Snapshot.AuthorizedOrganizationId.Value,scope.MountId,scope.LayoutId,destination.preparation.export.sessionId.Value,destination.preparation.export.jobId.Value,destination.path,true,scope);request=paperwork.ExportCrewPaperworkAsync(intent,destination.cancelled.Token);}}
    private sealed class PaperworkCompletion{ public UserAccountViewModel owner; public CrewPaperworkExportResult result; public Guid? host,actor,sessionId,jobId;
        /// <summary>
        /// Returns without clearing busy when the owner is stopping. A result with no error, no
        /// receipt and no success clears the message silently. A result that arrives after the
        /// runtime, user, session or engineer job changed is reported as an account change instead
        /// of as saved or failed.
        /// </summary>
        internal void Complete(){if(owner.IsStopping){return;}owner.ApplyCurrent();owner.paperworkBusy=false;if(result.ErrorMessage==null&&result.Receipt==null&&!result.Success)owner.crewPaperworkMessage="";else if(host!=owner.observation.RuntimeInstanceId||actor!=owner.observation.Snapshot.UserId||owner.physicalOperations?.OperatingSessionId!=sessionId||owner.PhysicalEngineer?.JobId!=jobId){owner.crewPaperworkMessage=CrewPaperworkPresentation.Explain("auth_account_changed");}else{owner.paperworkNoticeJobId=jobId;owner.crewPaperworkMessage=result.Success&&result.Receipt is {} receipt?CrewPaperworkPresentation.Saved(receipt.OutputPath):CrewPaperworkPresentation.Explain(result.ErrorMessage);}owner.NotifyCrewPaperwork();}}
    private sealed class FormationUnitMatch { public Guid? unitId;
        /// <summary>
        /// Matches formation units by rolling-stock id; a null `unitId` matches units whose id is
        /// null.
        /// </summary>
        internal bool Matches(SimulationFormationChoice unit)=>unit.Equipment.RollingStockId==unitId;}
    private sealed class InspectionMatch { public Guid id;
        internal bool Matches(SimulationInspectionWork work)=>work.InspectionId==id;}
    private sealed class DispatcherMatch { public SimulationDispatcherCandidate candidate;
        /// <summary>
        /// A candidate counts as available only if persona and era match and it carries no
        /// `Reason`.
        /// </summary>
        internal bool IsAvailable(SimulationDispatcherCandidate row)=>row.PersonaId==candidate.PersonaId&&row.Era==candidate.Era&&row.Reason is null;}
    private sealed class FreightOrderCut { public SimulationConductorFreightOrder order;
        internal bool Matches(SimulationFreightCut cut)=>cut.CutId==order.CutId;}
    private sealed class ConductorFreightCommand { public UserAccountViewModel owner; public string action;
        /// <summary>
        /// Re-notifies the conductor freight state unless the owner is stopping.
        /// </summary>
        internal void Refresh(){if(!owner.IsStopping)owner.NotifyPhysicalConductorFreightState();}}
    private sealed partial class ConductorFreightRequestScope { public PhysicalConductorFreightRequest intent; public PhysicalOperationsSnapshot previous; public PhysicalFreightSnapshot previousFreight; public Guid? host,actor; public Task<PhysicalConductorFreightResult> request; public PhysicalConductorFreightResult result; public ConductorFreightCommand command;
        /// <summary>
        /// Returns silently when the owner is stopping, the client lacks conductor freight support,
        /// the action's permission flag is false, the action is unknown (the switch default blocks
        /// it), or scope, engineer or conductor is missing. `save-conductor-orders` sends control
        /// revision 0, no front report, the drafted orders and a false final flag. Other actions
        /// send the current control revision and front report. Execute and approach also reference
        /// the next order with freight and formation revisions. A cut length is parsed with
        /// invariant culture, so "12.5" becomes 12.5, and only for execute when one is needed. The
        /// previous snapshots, runtime id and user id are stored before the request starts so its
        /// outcome can be compared later.
        /// </summary>
        internal void Submit(){if(command.owner.IsStopping){return;}command.owner.ApplyCurrent();if(command.owner.client is not IPhysicalConductorFreightClient conductorClient||command.action switch{"save-conductor-orders"=>!command.owner.MaySavePhysicalConductorOrders,"begin-conductor-switching"=>!command.owner.MayBeginPhysicalConductorSwitching,"execute-conductor-order"=>!command.owner.MayExecutePhysicalConductorOrder,"return-conductor-stop"=>!command.owner.MayReturnPhysicalConductorStop,"finish-conductor-switching"=>!command.owner.MayFinishPhysicalConductorSwitching,"approach-conductor-cut"=>!command.owner.MayApproachPhysicalConductorCut,_=>true}||command.owner.ControlScope() is not{} scope||command.owner.PhysicalEngineer is not{} engineer||command.owner.PhysicalConductor is not{} conductor)return;intent=new PhysicalConductorFreightRequest(scope,command.owner.physicalOperations.OperatingSessionId.Value,command.owner.physicalOperations.Revision,engineer.JobId,engineer.AssignmentGeneration,conductor.ConductorJobId,conductor.AssignmentGeneration,command.action,command.action=="save-conductor-orders"?0:command.owner.physicalConductorFreight.ControlRevision,command.action=="save-conductor-orders"?null:command.owner.PhysicalConductorFrontReport(),command.action=="save-conductor-orders"?new(command.owner.PhysicalConductorOrderDrafts.Select(row=>row.Order).ToImmutableArray()):null,command.action is "execute-conductor-order"or"approach-conductor-cut"?new(command.owner.NextPhysicalConductorOrder.OrderId,command.owner.physicalConductorFreight.Freight.Revision,command.owner.physicalConductorFreight.Freight.FormationRevision,command.action=="execute-conductor-order"&&command.owner.NextPhysicalConductorOrderNeedsLength?double.Parse(command.owner.physicalConductorOrderCutLength,System.Globalization.CultureInfo.InvariantCulture):null,true):null,command.action!="save-conductor-orders");previous=command.owner.physicalOperations;previousFreight=command.owner.physicalConductorFreight;host=command.owner.observation.RuntimeInstanceId;actor=command.owner.observation.Snapshot.UserId;command.owner.physicalConductorFreightBusy=true;command.owner.physicalConductorFreightMessage="";command.owner.NotifyState();request=conductorClient.CommandPhysicalConductorFreightAsync(intent,command.owner.stop.Token);}}
}
