/*
 * Nested helper classes that the session view model uses to capture state for LINQ predicates,
 * choice projections and asynchronous command sends. Most of them hold one or more ids and expose
 * match methods that compare snapshot rows or view-model choices against those ids. The command
 * scopes hold the owning view model, the outgoing intent and, for some, a prior snapshot. Their
 * SendAsync posts through owner.client. Four of the five then check the reply against the current
 * account and a validation helper, turn any reply they do not accept into a failed
 * "simulation_payload_invalid" result, and keep it in response.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using System.Globalization;
using System.Linq;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private sealed partial class ConductorJobScope
    {
        public Guid trainId;
        /// <summary>
        /// Decides whether a conductor job on this train still needs the conductor's input, and the
        /// order of the checks matters. Other trains and completed or cancelled jobs give false. A
        /// missing assignment or operator, a hold, or an unreviewed briefing gives true. An active
        /// freight leg gives false. A stage other than "ready", or an unconfirmed consist, gives
        /// true. Otherwise it is true only for an unfinished order at leg -1. For example, a
        /// "ready", confirmed, briefed and assigned job with no freight returns false.
        /// </summary>
        internal bool NeedsConductorAction(global::RenvaTor.Runtime.Contracts.SimulationConductorJobObservation job)
        {
            if (job.TrainId != trainId)
            {
                return false;
            }
            string stage = job.Stage;
            if (stage == "completed" || stage == "cancelled")
            {
                return false;
            }
            // These prerequisite checks run before the active-leg test, so an unassigned or held
            // job reports true even while a freight leg is active.
            if (job.AssignmentRequired || !job.AssignedOperatorId.HasValue || job.HoldText != null || !job.BriefingReviewed)
            {
                return true;
            }
            // The null-conditional makes a job without freight compare null != null, which is
            // false, so such a job falls through to the stage and consist check instead of
            // returning here.
            if (job.Freight?.ActiveLegIndex != null)
            {
                return false;
            }
            if (stage != "ready" || !job.ConsistConfirmed)
            {
                return true;
            }
            global::RenvaTor.Runtime.Contracts.SimulationConductorFreightWork freight = job.Freight;
            if (freight == null)
            {
                return false;
            }
            // Only orders whose leg index is -1 and which have no completed move sequence count;
            // an empty order list yields false.
            return freight.Orders.Any(progress => progress.Order.LegIndex == -1 && !progress.CompletedMoveSequence.HasValue);
        }
    }

    private sealed class FormationCommandScope
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionResult response;

        /// <summary>
        /// A failed reply is passed through without validation. A successful reply is accepted only
        /// if its account equals the view model's current account and SimulationFormationValidation
        /// confirms that it answers this intent.
        /// </summary>
        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            global::RenvaTor.Runtime.Contracts.SimulationSessionResult result =
                await owner.client.SendSimulationCommandAsync(intent, default);
            bool acknowledged = !result.Success
                || (result.Account == owner.Context.Account
                    && global::RenvaTor.Presentation.Accounts.SimulationFormationValidation.MatchesAcknowledgement(result, intent));
            // Even an accepted or failed reply is discarded if it carries a session snapshot for a
            // different session id. The replacement keeps the reply's account but drops the
            // snapshot.
            if (!acknowledged || (result.Session != null && result.Session.SessionId != intent.SessionId))
            {
                result = new global::RenvaTor.Runtime.Contracts.SimulationSessionResult(false, result.Account, default(global::RenvaTor.Runtime.Contracts.SimulationSessionSnapshot), "simulation_payload_invalid");
            }
            // The final result is also stored on the scope, so code holding the scope can read it
            // after the await.
            response = result;
            return result;
        }

        /// <summary>
        /// Builds a picker row from a stock row, with the title taken from the owner's StockTitle
        /// and the train and detached-cut links passed through.
        /// </summary>
        internal SimulationFormationChoice ToChoice(global::RenvaTor.Runtime.Contracts.SimulationFormationStock row)
            => new SimulationFormationChoice(row.Equipment, owner.StockTitle(row), row.AssignedTrainId, row.DetachedCutId);
    }

    private sealed class FormationStockMatch
    {
        public Guid? stockId;

        /// <summary>
        /// The id is compared as a nullable value, so a null stockId equals no non-null rolling
        /// stock id.
        /// </summary>
        internal bool Matches(SimulationFormationChoice row) => row.Equipment.RollingStockId == stockId;
    }

    private sealed class InspectionSelection
    {
        public Guid? workId;
        public Guid? carId;
        /// <summary>
        /// TouchesCars reads this set directly, so it must be assigned before that predicate is
        /// used.
        /// </summary>
        public HashSet<Guid> carIds;
        public Guid? findingId;

        internal bool IsWork(SimulationInspectionChoice row) => row.Id == workId;

        internal bool IsCar(SimulationInspectionChoice row) => row.Id == carId;

        /// <summary>
        /// Matches inspection findings whose rolling stock id is in carIds, which lets the caller
        /// pick every finding that refers to the selected cars.
        /// </summary>
        internal bool TouchesCars(global::RenvaTor.Runtime.Contracts.SimulationInspectionFinding finding) => carIds.Contains(finding.RollingStockId);

        internal bool IsFinding(SimulationInspectionChoice row) => row.Id == findingId;
    }

    private sealed class IndustryCarMatch
    {
        public Guid id;

        internal bool Matches(global::RenvaTor.Runtime.Contracts.SimulationIndustryCarState car) => car.RollingStockId == id;
    }

    private sealed class RestrictedReportScope
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationTrainObservation train;
        public global::RenvaTor.Runtime.Contracts.SimulationRestrictedReport report;
        public global::RenvaTor.Runtime.Contracts.SimulationHostlerJobObservation hostler;
        public global::RenvaTor.Runtime.Contracts.SimulationEngineerJobObservation assignment;

        /// <summary>
        /// Builds a "restricted-report" command for the captured train in the owner's current
        /// session. A hostler job, when present, supplies the job id and assignment generation.
        /// Otherwise the engineer assignment supplies them, and both stay null when neither exists.
        /// The client's task is returned as is, with no acknowledgement check.
        /// </summary>
        internal Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            global::RenvaTor.Runtime.Contracts.SimulationSessionCommand command = new global::RenvaTor.Runtime.Contracts.SimulationSessionCommand(
                owner.session.SessionId, "restricted-report", train.TrainId, null, null, null, null, null)
            {
                RestrictedReport = report,
                EngineerJobId = hostler == null ? assignment?.JobId : hostler.HostlerJobId,
                EngineerAssignmentGeneration = hostler == null ? assignment?.AssignmentGeneration : hostler.AssignmentGeneration
            };
            return owner.client.SendSimulationCommandAsync(command, default);
        }
    }

    private sealed class ActiveIndustryWorkMatch
    {
        public Guid id;

        /// <summary>
        /// Only work in the "working" or "ready" status counts. The car must also be listed in the
        /// work's service car ids.
        /// </summary>
        internal bool Matches(global::RenvaTor.Runtime.Contracts.SimulationIndustryWork work)
        {
            string status = work.Status;
            if (status == "working" || status == "ready")
            {
                return work.Service.CarIds.Contains(id);
            }
            return false;
        }
    }

    private sealed class IndustryCommandScope
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationIndustryCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationIndustrySnapshot prior;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionResult response;

        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            global::RenvaTor.Runtime.Contracts.SimulationSessionResult result =
                await owner.client.SendSimulationIndustryAsync(intent, default);
            // Works like the formation check, except that SimulationIndustryValidation also
            // receives the current user id and the industry snapshot captured before sending. This
            // lets it compare the reply against the prior state.
            bool acknowledged = !result.Success
                || (result.Account == owner.Context.Account
                    && global::RenvaTor.Presentation.Accounts.SimulationIndustryValidation.MatchesAcknowledgement(result, intent, owner.Context.Account.UserId, prior));
            if (!acknowledged || (result.Session != null && result.Session.SessionId != intent.SessionId))
            {
                result = new global::RenvaTor.Runtime.Contracts.SimulationSessionResult(false, result.Account, default(global::RenvaTor.Runtime.Contracts.SimulationSessionSnapshot), "simulation_payload_invalid");
            }
            response = result;
            return result;
        }
    }

    private sealed class IndustryWorkSite
    {
        public global::RenvaTor.Runtime.Contracts.SimulationIndustryWork work;

        /// <summary>
        /// Finds the industry site whose node id equals the captured work's service industry node.
        /// </summary>
        internal bool IsSite(global::RenvaTor.Runtime.Contracts.SimulationIndustrySite site) => site.NodeId == work.Service.IndustryNodeId;
    }

    private sealed class IndustryPlacement
    {
        public Guid? siteId;
        public Guid? edgeId;
        public Guid? spotId;
        /// <summary>
        /// IsProfileEdge dereferences this definition, so it must be set before that predicate
        /// runs.
        /// </summary>
        public global::RenvaTor.Runtime.Contracts.IndustrySpotDefinition profile;
        public Guid? carId;
        public Guid? workId;

        /// <summary>
        /// Several nullable ids are held together so one instance can serve the site, edge, spot,
        /// car and work lookups of a single placement step.
        /// </summary>
        internal bool IsSite(global::RenvaTor.Runtime.Contracts.SimulationIndustrySite site) => site.NodeId == siteId;

        internal bool IsEdge(global::RenvaTor.Runtime.Contracts.SimulationPlacementEdge edge) => edge.EdgeId == edgeId;

        internal bool IsSpot(global::RenvaTor.Runtime.Contracts.IndustrySpotDefinition spot) => spot.SpotId == spotId;

        internal bool IsProfileEdge(global::RenvaTor.Runtime.Contracts.SimulationPlacementEdge edge) => edge.EdgeId == profile.EdgeId;

        internal bool IsCar(SimulationIndustryChoice car) => car.Id == carId;

        internal bool IsWork(SimulationIndustryChoice work) => work.Id == workId;
    }

    private sealed class TrackWorkMatch
    {
        public Guid? workId;

        internal bool Matches(SimulationTrackWorkChoice row) => row.Id == workId;
    }

    private sealed class TrackWorkBlockMatch
    {
        public Guid id;

        /// <summary>
        /// The two match methods share one block id, so the same instance can find both the
        /// view-model choice and the snapshot block.
        /// </summary>
        internal bool MatchesChoice(SimulationTrackWorkBlockChoice row) => row.BlockId == id;

        internal bool MatchesBlock(global::RenvaTor.Runtime.Contracts.SimulationTrackWorkBlock row) => row.BlockId == id;
    }

    private sealed class TrainActivity
    {
        public SimulationTrainViewModel train;
        public TrainActivity() : base()
        {
        }
        /// <summary>
        /// An engineer job counts as open when it belongs to the captured train and its stage is
        /// neither "completed" nor "cancelled".
        /// </summary>
        internal bool IsOpenJob(global::RenvaTor.Runtime.Contracts.SimulationEngineerJobObservation job)
        {
            bool acknowledged;
            
            if (job.TrainId == train.TrainId)
            {
                string text = job.Stage;
                if (!(text == "completed" || text == "cancelled"))
                {
                    acknowledged = true;
                }
                else
                {
                    acknowledged = false;
                }
            }
            else
            {
                acknowledged = false;
            }
            return acknowledged;
        }
        /// <summary>
        /// A schedule run counts as open when it belongs to the captured train and its status is
        /// not "completed", "cancelled", "taken-over", "failed" or "expired". Any other status,
        /// including an unrecognised one, counts as open.
        /// </summary>
        internal bool IsOpenRun(global::RenvaTor.Runtime.Contracts.SimulationScheduleRunObservation run)
        {
            bool acknowledged;
            
            if (run.TrainId == train.TrainId)
            {
                string status = run.Status;
                if (!(status == "completed" || status == "cancelled" || status == "taken-over" || status == "failed" || status == "expired"))
                {
                    acknowledged = true;
                }
                else
                {
                    acknowledged = false;
                }
            }
            else
            {
                acknowledged = false;
            }
            return acknowledged;
        }
    }

    private sealed class FreightCommandScope
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationFreightSnapshot previous;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionResult response;
        public Guid trainId;

        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            global::RenvaTor.Runtime.Contracts.SimulationSessionResult result =
                await owner.client.SendSimulationCommandAsync(intent, default);
            // Same reply check as the other command scopes, with SimulationFreightValidation given
            // the user id and the freight snapshot taken before the command.
            bool acknowledged = !result.Success
                || (result.Account == owner.Context.Account
                    && global::RenvaTor.Presentation.Accounts.SimulationFreightValidation.MatchesAcknowledgement(result, intent, owner.Context.Account.UserId, previous));
            if (!acknowledged || (result.Session != null && result.Session.SessionId != intent.SessionId))
            {
                result = new global::RenvaTor.Runtime.Contracts.SimulationSessionResult(false, result.Account, default(global::RenvaTor.Runtime.Contracts.SimulationSessionSnapshot), "simulation_payload_invalid");
            }
            response = result;
            return result;
        }

        /// <summary>
        /// Matches a train observation against the train id captured with this freight command.
        /// </summary>
        internal bool IsTrain(global::RenvaTor.Runtime.Contracts.SimulationTrainObservation train) => train.TrainId == trainId;

        /// <summary>
        /// Builds the cut label from the car count (formatted with the invariant culture), the
        /// owner's CutLocation text and a pickup flag. For example, a three-car pickable cut reads
        /// "3 cars · &lt;location&gt; · Pickup available".
        /// </summary>
        internal SimulationFreightCutChoice ToChoice(global::RenvaTor.Runtime.Contracts.SimulationFreightCut cut)
            => new SimulationFreightCutChoice(
                cut,
                string.Concat(
                    cut.Cars.Length.ToString(CultureInfo.InvariantCulture),
                    " cars · ",
                    owner.CutLocation(cut),
                    cut.CanPickup ? " · Pickup available" : " · Pickup unavailable"));
    }

    private sealed class FreightCutSelection
    {
        public Guid? selectedId;
        internal bool IsSelected(SimulationFreightCutChoice row) => row.Cut.CutId == selectedId;
    }

    private sealed class FreightOrderCut
    {
        public global::RenvaTor.Runtime.Contracts.SimulationConductorFreightOrder order;

        internal bool IsOrderCut(global::RenvaTor.Runtime.Contracts.SimulationFreightCut cut) => cut.CutId == order.CutId;
    }

    private sealed class ConductorFreightCommandScope
    {
        public SimulationSessionViewModel owner;
        public global::RenvaTor.Runtime.Contracts.SimulationOperationsCommand intent;
        public global::RenvaTor.Runtime.Contracts.SimulationConductorJobObservation previous;
        public global::RenvaTor.Runtime.Contracts.SimulationSessionResult response;

        internal async Task<global::RenvaTor.Runtime.Contracts.SimulationSessionResult> SendAsync()
        {
            global::RenvaTor.Runtime.Contracts.SimulationSessionResult result =
                await owner.client.SendSimulationOperationsAsync(intent, default);
            // This check also requires a non-null session on success, because
            // SimulationConductorFreightValidation is given the session and the freight payload
            // separately, along with the user id and the job observation captured before sending.
            bool acknowledged = !result.Success
                || (result.Account == owner.Context.Account
                    && result.Session != null
                    && global::RenvaTor.Presentation.Accounts.SimulationConductorFreightValidation.MatchesAcknowledgement(result.Session, result.Freight, intent, owner.Context.Account.UserId, previous));
            if (!acknowledged || (result.Session != null && result.Session.SessionId != intent.SessionId))
            {
                result = new global::RenvaTor.Runtime.Contracts.SimulationSessionResult(false, result.Account, default(global::RenvaTor.Runtime.Contracts.SimulationSessionSnapshot), "simulation_payload_invalid");
            }
            response = result;
            return result;
        }

        /// <summary>
        /// The train id comes from the prior job observation, so previous must be set before this
        /// predicate runs.
        /// </summary>
        internal bool IsTrain(global::RenvaTor.Runtime.Contracts.SimulationTrainObservation train) => train.TrainId == previous.TrainId;

        /// <summary>
        /// This label has only the car count and location, without the pickup suffix used by the
        /// freight scope.
        /// </summary>
        internal SimulationFreightCutChoice ToChoice(global::RenvaTor.Runtime.Contracts.SimulationFreightCut cut)
            => new SimulationFreightCutChoice(cut, string.Concat(cut.Cars.Length.ToString(), " cars · ", owner.CutLocation(cut)));
    }

    private sealed class RetainedIds
    {
        public HashSet<Guid> keep;

        /// <summary>
        /// Returns true for ids that are absent from keep, so it can drive removal of entries that
        /// are no longer retained.
        /// </summary>
        internal bool IsDropped(Guid id) => !keep.Contains(id);
    }

    private sealed class OrderStop
    {
        public global::RenvaTor.Runtime.Contracts.SimulationConductorFreightOrder order;

        /// <summary>
        /// Links a freight order to the conductor stop that has the same leg index.
        /// </summary>
        internal bool IsOrderStop(global::RenvaTor.Runtime.Contracts.SimulationConductorStop stop) => stop.LegIndex == order.LegIndex;
    }

    private sealed class ConductorPickupSelection
    {
        public int? stopLeg;
        public Guid? cutId;

        /// <summary>
        /// A null stopLeg compares unequal to every non-null leg index, so no stop matches when
        /// nothing is selected.
        /// </summary>
        internal bool IsStop(global::RenvaTor.Runtime.Contracts.SimulationConductorStop stop) => stop.LegIndex == stopLeg;

        internal bool IsCut(SimulationConductorPickupChoice cut) => cut.CutId == cutId;
    }

    private sealed class MechanicProtectionScope
    {
        public global::RenvaTor.Runtime.Contracts.SimulationMechanicWork work;
        public SimulationSessionViewModel owner;

        /// <summary>
        /// A protection flag is the user's own only when it belongs to the captured work order and
        /// its owner operator id equals the current account's user id.
        /// </summary>
        internal bool IsOwnProtection(global::RenvaTor.Runtime.Contracts.SimulationMechanicProtection flag)
        {
            if (flag.WorkOrderId != work.WorkOrderId)
            {
                return false;
            }
            return flag.OwnerOperatorId == owner.Context.Account.UserId;
        }
    }

    private sealed class InspectionUnitSelection
    {
        public Guid? unitId;
        public Guid? workId;

        internal bool IsUnit(SimulationInspectionChoice unit) => unit.Id == unitId;

        internal bool IsWork(SimulationInspectionChoice work) => work.Id == workId;
    }

    private sealed class MechanicWorkMatch
    {
        public Guid id;

        internal bool Matches(global::RenvaTor.Runtime.Contracts.SimulationMechanicWork work) => work.WorkOrderId == id;
    }

    private sealed partial class TrainIdScope
    {
        /// <summary>
        /// Holds the train id shared by the predicates of this partial class.
        /// </summary>
        public Guid trainId;
    }
}
