/*
 * Drives the request and reply cycle for physical inspection and mechanic work on the owning
 * account view model, and supplies small helper objects for matching selections. Each commit
 * object's Prepare checks the action against permission and readiness rules, builds a command
 * (none for "read"), captures the prior snapshot and runtime host, marks the area busy and starts
 * the client call. Its Apply then checks the reply against what Prepare captured, keeps only
 * snapshots that are not older than the held one, and sets the status message. All shared state
 * lives in the owner's fields, and Apply depends on the intent, previous snapshot and host that
 * Prepare recorded.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Input;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using QRCoder;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Navigation;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;
public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    private sealed partial class PhysicalInspectionCommit
    {
        /// <summary>
        /// Guards run in order and any failure returns early, so no busy flag is set and no request
        /// is started; the per-action checks only run for the listed action names.
        /// </summary>
        internal void Prepare()
        {
            UserAccountViewModel owner = operation.owner; string action = operation.action;
            // A stopping view does nothing at all; ApplyCurrent runs before the permission checks,
            // so those checks see its effects.
            if (owner.IsStopping) return; owner.ApplyCurrent();
            if (action is not ("read" or "create" or "claim" or "release" or "protect" or "release-protection" or "focus" or "observe" or "record-resolution" or "reinspect" or "complete")) return;
            if (action == "read" && !owner.MayReadPhysicalInspection) return;
            if (action == "create" && !owner.MayCreatePhysicalInspection) return;
            if (action is "claim" or "release" or "protect" or "release-protection" && !owner.MayPhysicalInspectionAction(action)) return;
            // Focus needs a selected car and a focus value that the inspection protocol lists.
            if (action == "focus" && (!owner.MayPhysicalInspectionAction("focus") || owner.PhysicalInspectionCar == null || !SimulationInspectionProtocol.Focuses.Contains(PhysicalInspectionFocusValue(owner.PhysicalInspectionFocus)))) return;
            // Observe requires the current work to already be focused on the selected car with the
            // selected focus, plus an outcome; any outcome other than "clear" also needs a
            // severity the protocol lists.
            if (action == "observe" && (!owner.MayPhysicalInspectionAction("observe") || !owner.PhysicalInspectionReportReady || owner.PhysicalInspectionCar == null || owner.CurrentPhysicalInspectionWork is not { } work || work.FocusCarId != owner.PhysicalInspectionCar.Id || work.Focus != PhysicalInspectionFocusValue(owner.PhysicalInspectionFocus) || owner.PhysicalInspectionOutcomeValue == null || owner.PhysicalInspectionOutcomeValue != "clear" && !SimulationInspectionProtocol.Severities.Contains(owner.physicalInspectionSeverity))) return;
            // Resolution can only be recorded against a current finding whose status is anything
            // but "cleared".
            if (action == "record-resolution" && (!owner.MayPhysicalInspectionAction("record-resolution") || !owner.PhysicalInspectionReportReady || owner.CurrentPhysicalInspectionFinding is not { Status: not "cleared" })) return;
            // Reinspection is limited to a finding whose status is "resolution-recorded" and needs
            // an outcome.
            if (action == "reinspect" && (!owner.MayPhysicalInspectionAction("reinspect") || !owner.PhysicalInspectionReportReady || owner.CurrentPhysicalInspectionFinding?.Status != "resolution-recorded" || owner.PhysicalInspectionOutcomeValue == null)) return;
            if (action == "complete" && (!owner.MayPhysicalInspectionAction("complete") || !owner.PhysicalInspectionReportReady)) return;
            // Without an inspection-capable client, a control scope or a control train, the action
            // is silently dropped.
            if (owner.client is not IPhysicalInspectionClient client || owner.ControlScope() is not { } scope || owner.controlTrain == null) return;
            bool read = action == "read"; SimulationInspectionWork? existing = owner.CurrentPhysicalInspectionWork;
            // For "create", a fresh inspection id is generated and no assignment generation is
            // sent; every other action reuses the current work's id and generation. Car and focus
            // go only with focus and observe, and severity only when observe reports "defect". The
            // finding id is the selected one for record-resolution and reinspect, or a new id when
            // observe records a defect. The report text is sent trimmed.
            SimulationInspectionCommand? command = read ? null : new(scope.ExpectedSessionId!.Value, owner.PhysicalInspectionLedger.Revision, action, owner.controlTrain.TrainId, action == "create" ? Guid.NewGuid() : existing!.InspectionId, action == "create" ? null : existing!.AssignmentGeneration, action is "focus" or "observe" ? owner.PhysicalInspectionCar!.Id : null, action is "focus" or "observe" ? PhysicalInspectionFocusValue(owner.PhysicalInspectionFocus) : null, action is "observe" or "reinspect" ? owner.PhysicalInspectionOutcomeValue : null, action == "observe" && owner.PhysicalInspectionOutcomeValue == "defect" ? owner.physicalInspectionSeverity : null, action is "observe" or "record-resolution" or "reinspect" or "complete" ? owner.physicalInspectionReport.Trim() : null, action is "record-resolution" or "reinspect" ? owner.PhysicalInspectionFinding.Id : action == "observe" && owner.PhysicalInspectionOutcomeValue == "defect" ? Guid.NewGuid() : null, true);
            // The prior snapshot and runtime instance id are kept so Apply can detect a host
            // change or compare against the state before the call; NotifyState runs before the
            // request starts so the busy message shows at once.
            intent = new(scope, owner.controlTrain.TrainId, command); previous = owner.physicalInspection; host = owner.observation.RuntimeInstanceId; owner.physicalInspectionBusy = true; owner.physicalInspectionMessage = read ? "Loading actual cars and inspection reports." : "Waiting for the inspection action to be acknowledged and saved."; owner.NotifyState();
            request = read ? client.ReadPhysicalInspectionAsync(intent, owner.stop.Token) : client.CommandPhysicalInspectionAsync(intent, owner.stop.Token);
        }
        internal void Apply()
        {
            // Apply mirrors Prepare and reads result, intent, host and path as they stand after
            // the request.
            UserAccountViewModel owner = operation.owner; string action = operation.action;
            // Once stopping, the reply is replaced with a closed-view failure and nothing else is
            // touched.
            if (owner.IsStopping) { result = new(false, null, "account_view_closed"); return; } owner.ApplyCurrent(); owner.physicalInspectionBusy = false;
            // When a command or read was actually sent, the reply is turned into an
            // invalid-payload failure if the host, session or control train changed since Prepare,
            // if a returned snapshot belongs to another scope, train or session, or if the
            // validation helper does not match it to the intent.
            if (intent != null && (host != owner.observation.RuntimeInstanceId || owner.ControlScope() is not { } ownedScope || ownedScope.ExpectedSessionId != intent.Startup.ExpectedSessionId || owner.controlTrain?.TrainId != intent.TrainId || result.Inspection is { } reported && (!PhysicalInspectionValidation.SameScope(reported.Control, intent.Startup) || reported.Inspection.TrainId != intent.TrainId || reported.Inspection.SessionId != intent.Startup.ExpectedSessionId) || !PhysicalInspectionValidation.Matches(result, intent, path, owner.observation.Snapshot.UserId, previous)))
                result = new(false, null, "account_payload_invalid");
            // A snapshot is taken if none is held, if its session differs, or if its revision is
            // not lower. Example: holding revision 7 in the same session, a reply at revision 6 is
            // ignored while a reply at 7 or 8 replaces it. The message below is still set either
            // way.
            if (result.Inspection is { } applied && (owner.physicalInspection == null || applied.Control.SessionId != owner.physicalInspection.Control.SessionId || applied.Inspection.Revision >= owner.physicalInspection.Inspection.Revision))
            { owner.physicalInspection = applied; owner.physicalInspectionHost = host; owner.CapturePhysicalInspectionControlFacts(); if (action == "create" && intent?.Command?.InspectionId is { } id) owner.physicalInspectionWork = new(id, ""); if (result.Success && intent?.Command?.Text is { } sent && sent == owner.physicalInspectionReport.Trim()) owner.ClearPhysicalInspectionReport(); }
            // Failures are described through ExplainPhysicalInspection using the reply's error
            // text.
            owner.physicalInspectionMessage = result.Success ? (action == "read" ? "Inspection reports refreshed." : action == "create" ? "Inspection created and saved. Take the work before protecting it." : action == "claim" ? "Inspection assignment saved. Existing blue flags keep their original owner." : action == "release" ? "Inspection handoff saved. Protection and defects remain in force." : action == "protect" ? "Your blue flag is applied and saved. The protected equipment cannot move." : action == "release-protection" ? "Your blue flag removal is saved. Other holds and unresolved defects still apply." : action == "focus" ? "Car and inspection focus saved. Record only what you observed." : action == "observe" ? "Your inspection observation is saved locally." : action == "record-resolution" ? "Your correction observation is saved. A separate reinspection is still required." : action == "reinspect" ? "Your reinspection report is saved. Review the remaining findings and departure status." : "Inspection report saved and handed off. Review readiness and any remaining restrictions.") : ExplainPhysicalInspection(result.ErrorMessage); owner.NotifyState();
        }
    }
    /// <summary>
    /// Holds the current selection ids so its methods can serve as predicates for list filtering.
    /// </summary>
    private sealed class PhysicalInspectionSelection
    {
        public UserAccountViewModel owner = null!;
        public Guid? workId;
        public Guid? carId;
        public Guid? findingId;
        internal bool IsControlTrainWork(SimulationInspectionWork work) => work.TrainId == owner.controlTrain?.TrainId;
        internal bool IsSelectedWork(SimulationInspectionChoice row) => row.Id == workId;
        internal bool IsSelectedCar(SimulationInspectionChoice row) => row.Id == carId;
        /// <summary>
        /// Builds a finding label from the matching car title, falling back to "Captured car", then
        /// severity and status. Example: a car titled "Car A" with severity "minor" and status
        /// "open" gives "Car A · minor · open".
        /// </summary>
        internal SimulationInspectionChoice ToFindingChoice(SimulationInspectionFinding finding)
        {
            FindingCarMatch match = new() { finding = finding };
            return new SimulationInspectionChoice(finding.FindingId,
                (owner.PhysicalInspectionCars.FirstOrDefault(match.Matches)?.Title ?? "Captured car") + " · " + finding.Severity + " · " + finding.Status);
        }
        internal bool IsSelectedFinding(SimulationInspectionChoice row) => row.Id == findingId;
    }
    /// <summary>
    /// Filters findings by whether their rolling stock id is in a set of car ids.
    /// </summary>
    private sealed class FindingCarFilter
    {
        public HashSet<Guid> carIds = null!;
        internal bool Includes(SimulationInspectionFinding finding) => carIds.Contains(finding.RollingStockId);
    }
    /// <summary>
    /// Matches a car choice to the rolling stock a finding names; used with FirstOrDefault above.
    /// </summary>
    private sealed class FindingCarMatch
    {
        public SimulationInspectionFinding finding = null!;
        internal bool Matches(SimulationInspectionChoice car) => car.Id == finding.RollingStockId;
    }
    /// <summary>
    /// Carries the owner and action name that a mechanic commit reads in Prepare and Apply.
    /// </summary>
    private sealed class PhysicalMechanicActionScope
    {
        public UserAccountViewModel owner = null!;
        public string action = null!;
        internal void NotifyIfRunning() { if (!owner.IsStopping) owner.NotifyPhysicalMechanicState(); }
        /// <summary>
        /// A deferred refresh runs only when the view is not stopping, nothing is busy or in
        /// flight, and a refresh is pending.
        /// </summary>
        internal void RefreshIfPending()
        {
            if (owner.IsStopping || owner.physicalMechanicBusy || owner.physicalMechanicOperation != null || !owner.physicalMechanicRefreshPending) return;
            // The pending flag is cleared before the check below, so a refresh pending while the
            // panel is collapsed or unreadable is dropped rather than kept.
            owner.physicalMechanicRefreshPending = false;
            if (owner.CanReadPhysicalMechanic && owner.physicalMechanicExpanded) ((ICommand?)owner.RefreshPhysicalMechanicCommand)?.Execute(null);
        }
    }
    private sealed class PhysicalMechanicCommit
    {
        /// <summary>
        /// Fields are filled by Prepare and consumed by Apply, in the same way as the inspection
        /// commit.
        /// </summary>
        public bool reportedMoving;
        public PhysicalMechanicRequest? intent;
        public PhysicalMechanicSnapshot? previous;
        public Guid? host;
        public Task<PhysicalMechanicResult>? request;
        public PhysicalMechanicResult result = null!;
        public string path = null!;
        public PhysicalMechanicActionScope operation = null!;
        internal void Prepare()
        {
            UserAccountViewModel owner = operation.owner; string action = operation.action;
            // The moving flag is read before ApplyCurrent, so it reflects the state when the
            // action began; it is only set for "create".
            if (owner.IsStopping) return; reportedMoving = action == "create" && owner.PhysicalMechanicMoving; owner.ApplyCurrent();
            if (action is not ("read" or "create" or "claim" or "release" or "protect" or "release-protection" or "diagnose" or "record-repair" or "test" or "release-to-service")) return;
            if (action == "read" && !owner.MayReadPhysicalMechanic) return;
            if (action == "create" && !owner.MayCreatePhysicalMechanic) return;
            if (action is "claim" or "release" or "protect" or "release-protection" && !owner.MayPhysicalMechanicAction(action)) return;
            // Diagnose, record-repair, test and release-to-service all need a ready report; test
            // also needs an outcome.
            if (action == "diagnose" && (!owner.MayPhysicalMechanicAction("diagnose") || !owner.PhysicalMechanicReportReady)) return;
            if (action == "record-repair" && (!owner.MayPhysicalMechanicAction("record-repair") || !owner.PhysicalMechanicReportReady)) return;
            if (action == "test" && (!owner.MayPhysicalMechanicAction("test") || !owner.PhysicalMechanicReportReady || owner.PhysicalMechanicOutcomeValue == null)) return;
            // Release to service passes when serviceability is "Serviceable", or otherwise when
            // restricted with a maximum speed above 0 and at most 125. Example: 80 passes, while
            // 0, a missing value or 130 fail.
            if (action == "release-to-service" && (!owner.MayPhysicalMechanicAction("release-to-service") || !owner.PhysicalMechanicReportReady || (owner.PhysicalMechanicServiceability != "Serviceable" && (!owner.PhysicalMechanicRestricted || owner.PhysicalMechanicMaximumSpeed is not > 0 or > 125))))
                return;
            if (owner.client is not IPhysicalMechanicClient client || owner.ControlScope() is not { } scope || owner.controlTrain == null) return;
            bool read = action == "read"; SimulationMechanicWork? existing = owner.CurrentPhysicalMechanicWork;
            // Unit, kind and system are sent only on create; report text goes with create and
            // every note-bearing action, trimmed; the speed limit goes only on a restricted
            // release to service.
            SimulationMechanicCommand? command = read ? null : new(scope.ExpectedSessionId!.Value, owner.PhysicalMechanicLedger.Revision, action,
                owner.controlTrain.TrainId,
                action == "create" ? Guid.NewGuid() : existing!.WorkOrderId,
                action == "create" ? null : existing!.AssignmentGeneration,
                action == "create" ? owner.PhysicalMechanicUnit.Id : null,
                action == "create" ? owner.PhysicalMechanicKind : null,
                action == "create" ? owner.PhysicalMechanicSystemValue : null,
                action is "create" or "diagnose" or "record-repair" or "test" or "release-to-service" ? owner.physicalMechanicText.Trim() : null,
                action == "test" ? owner.PhysicalMechanicOutcomeValue : null,
                action == "release-to-service" ? owner.PhysicalMechanicServiceabilityValue : null,
                action == "release-to-service" && owner.PhysicalMechanicRestricted ? (double?)owner.PhysicalMechanicMaximumSpeed : null,
                true);
            // The message differs when a create was reported while moving, because the backend is
            // expected to record a restrictive stop with the fault.
            intent = new(scope, owner.controlTrain.TrainId, command); previous = owner.physicalMechanic; host = owner.observation.RuntimeInstanceId; owner.physicalMechanicBusy = true; owner.physicalMechanicMessage = read ? "Loading actual locomotives and retained mechanical work." : reportedMoving ? "Waiting for the backend to save the fault report and apply the restrictive stop." : "Waiting for the mechanical observation to be acknowledged and saved."; owner.NotifyState();
            request = read ? client.ReadPhysicalMechanicAsync(intent, owner.stop.Token) : client.CommandPhysicalMechanicAsync(intent, owner.stop.Token);
        }
        internal void Apply()
        {
            UserAccountViewModel owner = operation.owner; string action = operation.action;
            if (owner.IsStopping) { result = new(false, null, "account_view_closed"); return; } owner.ApplyCurrent(); owner.physicalMechanicBusy = false;
            // Same reply checks as the inspection commit, applied to the mechanic snapshot and its
            // validation helper.
            if (intent != null && (host != owner.observation.RuntimeInstanceId || owner.ControlScope() is not { } ownedScope || ownedScope.ExpectedSessionId != intent.Startup.ExpectedSessionId || owner.controlTrain?.TrainId != intent.TrainId || result.Mechanic is { } reported && (!PhysicalMechanicValidation.SameScope(reported.Control, intent.Startup) || reported.Mechanic.TrainId != intent.TrainId || reported.Mechanic.SessionId != intent.Startup.ExpectedSessionId) || !PhysicalMechanicValidation.Matches(result, intent, path, owner.observation.Snapshot.UserId, previous)))
                result = new(false, null, "account_payload_invalid");
            // Besides the mechanic snapshot, the embedded control snapshot replaces the held
            // control state under the same newer-or-equal revision rule; a pending refresh is
            // cleared once the held control equals the applied one exactly.
            if (result.Mechanic is { } applied && (owner.physicalMechanic == null || applied.Control.SessionId != owner.physicalMechanic.Control.SessionId || applied.Mechanic.Revision >= owner.physicalMechanic.Mechanic.Revision))
            { owner.physicalMechanic = applied; owner.physicalMechanicHost = host; if (owner.physicalControl == null || applied.Control.SessionId != owner.physicalControl.SessionId || applied.Control.Revision >= owner.physicalControl.Revision) { owner.physicalControl = applied.Control; owner.physicalControlHost = host; } owner.CapturePhysicalMechanicControlFacts(); if (owner.physicalControl.SessionId == applied.Control.SessionId && owner.physicalControl.Revision == applied.Control.Revision) owner.physicalMechanicRefreshPending = false; if (action == "create" && intent?.Command?.WorkOrderId is { } id) owner.physicalMechanicWork = new(id, ""); if (result.Success && intent?.Command?.Text is { } sent && sent == owner.physicalMechanicText.Trim()) owner.ClearPhysicalMechanicReport(); }
            // Any action not named, which here can only be release-to-service, falls through to
            // the last message.
            owner.physicalMechanicMessage = result.Success ? action switch { "read" => "Mechanical work refreshed.", "create" => reportedMoving ? "Fault report saved. The restrictive stop is now recorded. Review it before hands-on diagnosis." : "Mechanical work created and saved. Take the work before protecting it.", "claim" => "Mechanic assignment saved. Existing worker protection keeps its original owner.", "release" => "Mechanic assignment release saved. Protection and conditions remain in force.", "protect" => "Your worker protection is applied and saved. The protected locomotive cannot move.", "release-protection" => "Your worker protection removal is saved. Other holds and unresolved work still apply.", "diagnose" => "Diagnosis saved. This note does not perform a repair or a hardware test.", "record-repair" => "Observed repair note saved. This does not perform labor or invent parts or telemetry.", "test" => "Observed test result saved. This does not start diagnostic hardware or fabricate readings.", _ => "Explicit release to service saved. Other role protection and movement requirements still apply." } : ExplainPhysicalMechanic(result.ErrorMessage);
            // The control state is notified as well, since Apply may have replaced it.
            owner.NotifyState(); owner.NotifyPhysicalControlState();
        }
    }
    private sealed class PhysicalMechanicSelection
    {
        public Guid? unitId;
        public UserAccountViewModel owner = null!;
        public Guid? workId;
        internal bool IsSelectedUnit(SimulationInspectionChoice row) => row.Id == unitId;
        /// <summary>
        /// Work belongs to the selected unit when its locomotive id equals the selected unit's id.
        /// </summary>
        internal bool IsSelectedUnitWork(SimulationMechanicWork work) => work.LocomotiveId == owner.physicalMechanicUnit?.Id;
        internal bool IsSelectedWork(SimulationInspectionChoice row) => row.Id == workId;
    }
    private sealed partial class SpeedProfileSelection
    {
        public UserAccountViewModel owner = null!;
        public Guid? preview;
        public LocomotiveSpeedProfileChoice acknowledged = null!;
        public LocomotiveSpeedProfileChoice? pending;
        /// <summary>
        /// Each variant is marked selected when its id equals the speed profiles' selected variant
        /// id.
        /// </summary>
        internal LocomotiveSpeedVariantViewModel ToVariant(LocomotiveSpeedProfileVariant row) => new(row, row.VariantId == owner.speedProfiles.SelectedVariantId);
        internal bool IsPreview(LocomotiveSpeedVariantViewModel row) => row.VariantId == preview;
        /// <summary>
        /// Matches rows by locomotive id against the acknowledged choice, which must be set before
        /// this is called.
        /// </summary>
        internal bool IsAcknowledgedLocomotive(LocomotiveSpeedProfileChoice row) => row.LocomotiveId == acknowledged.LocomotiveId;
    }
}
