/*
 * Nested helper scopes on the account view model carry one asynchronous account operation from its
 * start to its reply, so that what was asked, by whom and under which host is still at hand when
 * the reply is applied. The industry and track-work apply steps run the same sequence: stop early
 * if the view is stopping, clear the busy flag, check that the reply still belongs to the captured
 * host, user, organization, status and control scope, turn uncertain or mismatched successes into
 * failures, adopt a returned snapshot only if it is the same session and not older, then set a
 * user message and notify. The acquisition poll scope applies one poll result and decides whether
 * polling continues. The small match classes each hold captured ids and compare a row's id with
 * them.
 */
using System;
using System.Collections.Immutable;
using System.Threading.Tasks;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
    private sealed partial class PhysicalIndustryOperationScope
    {
        /// <summary>
        /// Rewrites result in place into the validated outcome, so whoever reads result afterwards
        /// sees the checked version and not the raw reply; the owner's stored industry changes only
        /// when the final eligibility test passes.
        /// </summary>
        internal void ApplyIndustryResult()
        {
            var owner = command.owner;
            // A stopping view gets a failure and no owner state is touched, not even the busy
            // flag.
            if (owner.IsStopping)
            {
                result = new PhysicalIndustryResult(false, null, "account_view_closed");
                return;
            }

            // ApplyCurrent runs before the comparisons below, which all read owner.observation.
            owner.ApplyCurrent();
            // The busy flag is cleared before any rejection, so failed and rejected replies also
            // release it.
            owner.physicalIndustryBusy = false;

            // With no recorded intent there is nothing to compare, so the reply counts as in
            // scope. Otherwise every value captured at the start must still equal the current one;
            // for example, if the signed-in user changed while the request was in flight, actor
            // differs and the reply is rejected. A returned industry must also match the startup
            // scope and carry the expected session id.
            bool inScope = intent is null || (
                host == owner.observation.RuntimeInstanceId &&
                actor == owner.observation.Snapshot.UserId &&
                organization == owner.observation.Snapshot.AuthorizedOrganizationId &&
                initiatedStatus == owner.observation.Snapshot.Status &&
                owner.ControlScope() is { } controlScope &&
                PhysicalIndustryValidation.SameScope(controlScope, intent.Startup) &&
                (result.Industry is not { } returnedIndustry ||
                 (PhysicalIndustryValidation.SameScope(returnedIndustry.Scope, intent.Startup) &&
                  intent.Startup.ExpectedSessionId == returnedIndustry.Industry.SessionId)));

            if (!inScope)
            {
                // The industry is dropped here, so out-of-scope data can never reach the adoption
                // step further down.
                result = new PhysicalIndustryResult(false, null, "account_payload_invalid");
            }
            else if (result is { Success: true, Industry.Industry: { } savedIndustry } &&
                     !reading && savedIndustry.SavedRevision != savedIndustry.Revision)
            {
                // A successful write whose saved revision trails its live revision, such as
                // Revision 7 with SavedRevision 6, reports an outcome that is not known to be
                // saved. The industry is kept, so it can still be adopted and shown. Reads are
                // exempt.
                result = new PhysicalIndustryResult(false, result.Industry, "account_outcome_uncertain");
            }

            // A reply that fails the intent check loses its industry. A failure keeps the server's
            // own message when it has one; a success, or a failure with no message, becomes
            // account_payload_invalid.
            if (intent is not null && !PhysicalIndustryValidation.Matches(result, intent, path, actor, previous))
            {
                result = new PhysicalIndustryResult(false, null,
                    result.Success || result.ErrorMessage is null ? "account_payload_invalid" : result.ErrorMessage);
            }

            // A success must carry an industry and no error text; otherwise it is demoted, keeping
            // any error text it had.
            if (result.Success && (result.Industry is null || result.ErrorMessage is not null))
            {
                result = new PhysicalIndustryResult(false, result.Industry, result.ErrorMessage ?? "account_payload_invalid");
            }

            var industry = result.Industry;
            // Adoption needs either no stored industry, or the same expected session with a
            // revision that is not older; for example, stored 5 and returned 5 is adopted,
            // returned 4 is ignored. A failed result that still carries an industry, as in the
            // uncertain case, is adopted under the same test.
            if (industry is not null &&
                (owner.physicalIndustry is null ||
                 (industry.Scope.ExpectedSessionId == owner.physicalIndustry.Scope.ExpectedSessionId &&
                  industry.Industry.Revision >= owner.physicalIndustry.Industry.Revision)) &&
                (intent is null || PhysicalIndustryValidation.SameScope(industry.Scope, intent.Startup)))
            {
                owner.physicalIndustry = industry;
                owner.physicalIndustryHost = host;
                owner.CapturePhysicalIndustryControlFacts();
                // After a service command, the work selection moves to that service's work id,
                // with an empty label.
                if (intent?.Command?.Service is { } service)
                {
                    owner.physicalIndustryWork = new SimulationIndustryChoice(service.WorkId, "");
                }

                // Only a saved write resets the three confirmations, each through SetProperty with
                // its property name.
                if (!reading && result.Success)
                {
                    owner.SetProperty(ref owner.physicalIndustryInitialConfirmed, false, "PhysicalIndustryInitialConfirmed");
                    owner.SetProperty(ref owner.physicalIndustryCompleteConfirmed, false, "PhysicalIndustryCompleteConfirmed");
                    owner.SetProperty(ref owner.physicalIndustryCycleConfirmed, false, "PhysicalIndustryCycleConfirmed");
                }
            }

            // Any action not named here falls to the cancel text. Failures are explained from the
            // error code instead.
            owner.physicalIndustryMessage = result.Success
                ? command.action switch
                {
                    "read" => "Industry service refreshed.",
                    "start" => "Industry work saved. Its incoming car condition is recorded.",
                    "advance" => "One operating cycle advanced and saved. Ready work still needs explicit completion.",
                    "complete" => "Industry completion and the resulting car load condition are saved locally.",
                    _ => "Industry work cancelled and saved. The incoming load condition is preserved."
                }
                : ExplainPhysicalIndustry(result.ErrorMessage);
            // Notification comes last, after every field above has been set.
            owner.NotifyState();
        }
    }

    private sealed class IndustryCutMatch
    {
        public Guid? cutId;

        /// <summary>
        /// Nullable comparison: when cutId is null, only a row whose CutId is also null can match.
        /// </summary>
        internal bool Matches(PhysicalIndustryCut row)
        {
            return row.CutId == cutId;
        }
    }

    /// <summary>
    /// Holds the ids of the current industry selection; each predicate compares one row kind
    /// against one stored id.
    /// </summary>
    private sealed class IndustrySelectionMatch
    {
        public Guid? siteId;
        public Guid? edgeId;
        public Guid? spotId;
        public IndustrySpotDefinition profile;
        public Guid? carId;
        public Guid? workId;

        internal bool MatchesSite(SimulationIndustrySite site)
        {
            return site.NodeId == siteId;
        }

        internal bool MatchesEdge(SimulationPlacementEdge edge)
        {
            return edge.EdgeId == edgeId;
        }

        internal bool MatchesSpot(IndustrySpotDefinition spot)
        {
            return spot.SpotId == spotId;
        }

        internal bool MatchesProfileEdge(SimulationPlacementEdge edge)
        {
            // Compares against the edge of the stored spot profile, not against edgeId.
            return edge.EdgeId == profile.EdgeId;
        }

        internal bool MatchesCar(SimulationIndustryChoice car)
        {
            return car.Id == carId;
        }

        internal bool MatchesWork(SimulationIndustryChoice row)
        {
            return row.Id == workId;
        }
    }

    private sealed class IndustryCarMatch
    {
        public Guid id;

        internal bool Matches(SimulationIndustryCarState car)
        {
            return car.RollingStockId == id;
        }
    }

    private sealed class IndustryWorkSiteMatch
    {
        public SimulationIndustryWork work;

        internal bool Matches(SimulationIndustrySite site)
        {
            // Compares the site's node with the industry node of the stored work's service.
            return site.NodeId == work.Service.IndustryNodeId;
        }
    }

    private sealed class AcquisitionPollScope
    {
        public bool keepPolling;
        public OrganizationAcquisitionResult result;
        public UserAccountViewModel owner;

        /// <summary>
        /// Applies one poll result and leaves keepPolling for the caller to decide whether another
        /// poll follows.
        /// </summary>
        internal void ApplyPoll()
        {
            // A stopping view ends polling with no state change.
            if (owner.IsStopping)
            {
                keepPolling = false;
                return;
            }

            owner.ApplyCurrent();
            // Polling ends once the user is signed out or the result is for a different
            // organization than the one now authorized.
            if (!owner.IsSignedIn ||
                result.Acquisition.OrganizationId != owner.observation.Snapshot.AuthorizedOrganizationId)
            {
                keepPolling = false;
                return;
            }

            // Older results are ignored; equal revisions are accepted, so a repeat poll still
            // refreshes the stage.
            if (result.Acquisition.Revision >= owner.acquisition.Revision)
            {
                // The stage is captured before overwriting, so the transition into Completed can
                // be detected.
                bool wasCompleted = owner.acquisition.Stage == OrganizationAcquisitionStage.Completed;
                owner.acquisition = result.Acquisition;
                owner.acquisitionLoaded = true;
                // A Failed stage keeps its error text; any other stage clears it.
                if (owner.acquisition.Stage != OrganizationAcquisitionStage.Failed)
                {
                    owner.acquisitionError = null;
                }

                owner.PreselectLayout();
                owner.NotifyState();
                // The follow-up runs only on the poll that first moves the stage into Completed;
                // later polls that still show Completed do not repeat it.
                if (!wasCompleted && owner.acquisition.Stage == OrganizationAcquisitionStage.Completed)
                {
                    if (owner.CanRefreshFiles)
                    {
                        owner.RefreshFilesCommand.Execute(null);
                    }

                    owner.CompleteLayoutFlow();
                }
            }

            // Even when a stale result was ignored, the decision comes from the acquisition now
            // stored.
            keepPolling = owner.acquisition.IsRunning;
        }
    }

    private sealed class TrackWorkActionScope
    {
        public UserAccountViewModel owner;
        public string action;

        internal void NotifyTrackWorkState()
        {
            if (!owner.IsStopping)
            {
                owner.NotifyPhysicalTrackWorkState();
            }
        }

        /// <summary>
        /// A deferred refresh runs only once nothing is in flight: not busy, no operation recorded,
        /// and a refresh pending.
        /// </summary>
        internal void RefreshIfPending()
        {
            if (owner.IsStopping || owner.physicalTrackWorkBusy || owner.physicalTrackWorkOperation is not null ||
                !owner.physicalTrackWorkRefreshPending)
            {
                return;
            }

            // The pending flag is cleared even when the refresh below is skipped, so a collapsed
            // or unreadable panel drops the deferred refresh.
            owner.physicalTrackWorkRefreshPending = false;
            if (owner.CanReadPhysicalTrackWork && owner.physicalTrackWorkExpanded)
            {
                owner.RefreshPhysicalTrackWorkCommand?.Execute(null);
            }
        }
    }

    private sealed class PhysicalTrackWorkOperationScope
    {
        public bool reading;
        public PhysicalTrackWorkRequest intent;
        public PhysicalTrackWorkSnapshot previous;
        public Guid? host;
        public Guid? actor;
        public Guid? organization;
        public UserAccountStatus? initiatedStatus;
        public Task<PhysicalTrackWorkResult> request;
        public PhysicalTrackWorkResult result;
        public string path;
        public TrackWorkActionScope operation;

        /// <summary>
        /// Each early return leaves request and intent unset and the busy flag untouched. A full
        /// run captures the request's context and starts the client call.
        /// </summary>
        internal void BeginTrackWorkRequest()
        {
            var owner = operation.owner;
            if (owner.IsStopping)
            {
                return;
            }

            owner.ApplyCurrent();
            // This request's own operation, set as it began, is not one already running.
            var running = owner.physicalTrackWorkOperation;
            // Cleared only while permissions are checked, then restored right after.
            owner.physicalTrackWorkOperation = null;
            // Any action not listed is refused.
            bool allowed = operation.action switch
            {
                "read" => owner.MayReadPhysicalTrackWork,
                "request" => owner.MayRequestPhysicalTrackWork,
                "claim" or "release-assignment" or "protect" or "start" or "report-clear" or "release-protection" or "cancel"
                    => owner.MayPhysicalTrackWorkAction(operation.action),
                _ => false
            };
            owner.physicalTrackWorkOperation = running;
            // The client must support track work, and the control scope must carry a session id.
            if (!allowed ||
                owner.client is not IPhysicalTrackWorkClient trackWorkClient ||
                owner.ControlScope() is not { ExpectedSessionId: { } sessionId } scope)
            {
                return;
            }

            SimulationTrackWorkCommand command = null;
            if (!reading)
            {
                // A request creates new work under a fresh Guid with the selected block ids. Every
                // other action addresses the current work and its assignment generation, with a
                // default block list.
                bool requesting = operation.action == "request";
                SimulationTrackWork current = requesting ? null : owner.CurrentPhysicalTrackWork;
                // Request text goes with a request, report text with report-clear or cancel, and
                // no text with the other actions.
                string text = requesting
                    ? owner.physicalTrackWorkRequestText.Trim()
                    : operation.action is "report-clear" or "cancel"
                        ? owner.physicalTrackWorkReportText.Trim()
                        : null;
                bool protectionAction = operation.action is "protect" or "start" or "report-clear" or "release-protection" or "cancel";
                command = requesting
                    ? new SimulationTrackWorkCommand(sessionId, owner.physicalTrackWork.TrackWork.Revision, operation.action,
                        Guid.NewGuid(), null, owner.SelectedPhysicalTrackWorkBlockIds, text, false)
                    : new SimulationTrackWorkCommand(sessionId, owner.physicalTrackWork.TrackWork.Revision, operation.action,
                        current.WorkId, current.AssignmentGeneration, default(ImmutableArray<Guid>), text, protectionAction);
                // An invalid command is abandoned before any owner state changes.
                if (!SimulationTrackWorkProtocol.ValidCommand(command))
                {
                    return;
                }
            }

            // These captured values are what ApplyTrackWorkResult compares against later.
            intent = new PhysicalTrackWorkRequest(scope, command);
            previous = owner.physicalTrackWork;
            host = owner.observation.RuntimeInstanceId;
            actor = owner.observation.Snapshot.UserId;
            organization = owner.observation.Snapshot.AuthorizedOrganizationId;
            initiatedStatus = owner.observation.Snapshot.Status;
            // Busy and the waiting message are set and published before the call starts.
            owner.physicalTrackWorkBusy = true;
            owner.physicalTrackWorkMessage = reading
                ? "Loading authored blocks and saved Maintenance-of-way work."
                : "Waiting for the Maintenance-of-way action to be acknowledged and saved.";
            owner.NotifyState();
            // Both calls use the owner's stop token, so stopping the view can cancel the request.
            request = reading
                ? trackWorkClient.ReadPhysicalTrackWorkAsync(intent, owner.stop.Token)
                : trackWorkClient.ChangePhysicalTrackWorkAsync(intent, owner.stop.Token);
        }

        /// <summary>
        /// Follows the same sequence as ApplyIndustryResult, with the differences noted below.
        /// </summary>
        internal void ApplyTrackWorkResult()
        {
            var owner = operation.owner;
            if (owner.IsStopping)
            {
                result = new PhysicalTrackWorkResult(false, null, "account_view_closed");
                return;
            }

            owner.ApplyCurrent();
            owner.physicalTrackWorkBusy = false;

            bool inScope = intent is null || (
                host == owner.observation.RuntimeInstanceId &&
                actor == owner.observation.Snapshot.UserId &&
                organization == owner.observation.Snapshot.AuthorizedOrganizationId &&
                initiatedStatus == owner.observation.Snapshot.Status &&
                owner.ControlScope() is { } controlScope &&
                PhysicalTrackWorkValidation.SameScope(controlScope, intent.Startup) &&
                (result.TrackWork is not { } returnedTrackWork ||
                 (PhysicalTrackWorkValidation.SameScope(returnedTrackWork.Scope, intent.Startup) &&
                  intent.Startup.ExpectedSessionId == returnedTrackWork.TrackWork.SessionId)));

            if (!inScope)
            {
                result = new PhysicalTrackWorkResult(false, null, "account_payload_invalid");
            }
            else if (!reading && result.TrackWork?.TrackWork is { } savedTrackWork &&
                     savedTrackWork.SavedRevision != savedTrackWork.Revision)
            {
                // Unlike the industry path, this test does not require success, and it keeps the
                // server's error text when present.
                result = new PhysicalTrackWorkResult(false, result.TrackWork, result.ErrorMessage ?? "account_outcome_uncertain");
            }

            if (intent is not null && !PhysicalTrackWorkValidation.Matches(result, intent, path, actor, previous))
            {
                result = new PhysicalTrackWorkResult(false, null,
                    result.Success || result.ErrorMessage is null ? "account_payload_invalid" : result.ErrorMessage);
            }

            if (result.Success && (result.TrackWork is null || result.ErrorMessage is not null))
            {
                result = new PhysicalTrackWorkResult(false, result.TrackWork, result.ErrorMessage ?? "account_payload_invalid");
            }

            var trackWork = result.TrackWork;
            if (trackWork is not null &&
                (owner.physicalTrackWork is null ||
                 (trackWork.Scope.ExpectedSessionId == owner.physicalTrackWork.Scope.ExpectedSessionId &&
                  trackWork.TrackWork.Revision >= owner.physicalTrackWork.TrackWork.Revision)) &&
                (intent is null || PhysicalTrackWorkValidation.SameScope(trackWork.Scope, intent.Startup)))
            {
                owner.physicalTrackWork = trackWork;
                owner.physicalTrackWorkHost = host;
                owner.CapturePhysicalTrackWorkControlFacts();
                var sentCommand = intent?.Command;
                // After a request, the selection moves to the newly created work id.
                if (sentCommand is not null && sentCommand.Action == "request" && sentCommand.WorkId is { } workId)
                {
                    owner.physicalTrackWorkSelection = new SimulationTrackWorkChoice(workId, "");
                }

                if (!reading)
                {
                    // Any write that was adopted, successful or not, clears the confirmation.
                    owner.SetProperty(ref owner.physicalTrackWorkConfirmed, false, "PhysicalTrackWorkConfirmed");
                    if (result.Success)
                    {
                        string sentText = intent?.Command?.Text;
                        if (sentText is not null)
                        {
                            // Input text is cleared only if it still equals what was sent; text
                            // the user edited while the request was in flight is kept.
                            if (intent.Command.Action == "request" && sentText == owner.physicalTrackWorkRequestText.Trim())
                            {
                                owner.SetProperty(ref owner.physicalTrackWorkRequestText, "", "PhysicalTrackWorkRequestText");
                            }
                            else if (intent.Command.Action is "report-clear" or "cancel" &&
                                     sentText == owner.physicalTrackWorkReportText.Trim())
                            {
                                owner.SetProperty(ref owner.physicalTrackWorkReportText, "", "PhysicalTrackWorkReportText");
                            }
                        }
                    }
                }
            }

            string message;
            if (result.Success)
            {
                message = operation.action switch
                {
                    "read" => "Maintenance-of-way refreshed.",
                    "request" => "Unprotected request saved. This is not permission to work.",
                    "claim" => "Foreman assignment saved. Protection and prior limits stay with this work.",
                    "release-assignment" => "Foreman assignment released. Protection is not released by relinquishing.",
                    "protect" => "Dispatcher protection saved. Other track remains usable.",
                    "start" => "Foreman start saved. Protected limits stay closed to movement.",
                    "report-clear" => "Clear report saved. Protection is retained until dispatcher release.",
                    "release-protection" => "Dispatcher release saved. Other work and protections still apply.",
                    _ => "Unprotected request cancelled and saved."
                };
            }
            else
            {
                var current = owner.CurrentPhysicalTrackWork;
                // When the current work has an unsaved release, that condition is reported in
                // place of the general explanation.
                message = current is not null && owner.PhysicalTrackWorkReleaseUnsaved(current)
                    ? "The releasing save was not acknowledged. Protection is still retained until that checkpoint is saved."
                    : ExplainPhysicalTrackWork(result.ErrorMessage, owner.CurrentPhysicalTrackWork?.Status);
            }

            // The message is stored and published even when no snapshot was adopted.
            owner.physicalTrackWorkMessage = message;
            owner.NotifyState();
        }
    }

    private sealed class TrackWorkBlockMatch
    {
        public Guid id;

        /// <summary>
        /// Both predicates compare a block id against the same stored id, one for choice rows and
        /// one for block rows.
        /// </summary>
        internal bool MatchesChoice(SimulationTrackWorkBlockChoice row)
        {
            return row.BlockId == id;
        }

        internal bool MatchesBlock(SimulationTrackWorkBlock row)
        {
            return row.BlockId == id;
        }
    }

    private sealed class InspectionActionScope
    {
        public UserAccountViewModel owner;
        public string action;

        internal void NotifyInspectionState()
        {
            if (!owner.IsStopping)
            {
                owner.NotifyPhysicalInspectionState();
            }
        }

        /// <summary>
        /// Mirrors the track-work version: it runs only when idle with a refresh pending, and it
        /// clears the flag before the optional refresh.
        /// </summary>
        internal void RefreshIfPending()
        {
            if (owner.IsStopping || owner.physicalInspectionBusy || owner.physicalInspectionOperation is not null ||
                !owner.physicalInspectionRefreshPending)
            {
                return;
            }

            owner.physicalInspectionRefreshPending = false;
            if (owner.CanReadPhysicalInspection && owner.physicalInspectionExpanded)
            {
                owner.RefreshPhysicalInspectionCommand?.Execute(null);
            }
        }
    }

    private sealed partial class PhysicalInspectionOperationScope
    {
        /// <summary>
        /// Context captured for one inspection request, used to check the reply against it.
        /// </summary>
        public PhysicalInspectionRequest intent;
        public PhysicalInspectionSnapshot previous;
        public Guid? host;
        public Task<PhysicalInspectionResult> request;
        public PhysicalInspectionResult result;
        public string path;
        public InspectionActionScope operation;
    }
}
