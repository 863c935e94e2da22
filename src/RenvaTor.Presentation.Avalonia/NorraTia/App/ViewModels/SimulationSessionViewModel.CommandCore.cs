/*
 * Builds baggage and conductor freight commands from the selected conductor job and the current
 * session revision, sends them through BeginCommand, and then updates drafts and messages. Each
 * public entry point captures the selected job before awaiting. After the send returns, it stops
 * if the view model was disposed, the scope changed, the session changed or a different job was
 * selected. CommandCoreAsync awaits a send delegate and applies its result only while the expected
 * session is still current. On an exception it clears observed, so later success checks in the
 * baggage and freight paths fail.
 */
using System.Collections.Immutable;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Disposal and UI-thread command admission for a cancellable simulation session.</summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private async Task BaggageAsync(string action)
    {
        // Throws unless called on the Avalonia UI thread, because every field read and written
        // here is UI state.
        Dispatcher.UIThread.VerifyAccess();
        // Each action maps to its Can* gate. Any unrecognised action maps to false and returns
        // without sending.
        var allowed = action switch
        {
            "create-baggage-work" => CanCreateBaggageWork,
            "claim-baggage-work" => CanClaimBaggageWork,
            "release-baggage-work" => CanReleaseBaggageWork,
            "issue-baggage-check" => CanIssueBaggageCheck,
            "receive-baggage" => CanReceiveBaggage,
            "tag-baggage" => CanTagBaggage,
            "begin-baggage-handling" => CanBeginBaggageHandling,
            "load-baggage" => CanLoadBaggage,
            "unload-baggage" => CanUnloadBaggage,
            "secure-baggage-equipment" => CanSecureBaggage,
            "claim-checked-baggage" => CanDeliverBaggage,
            _ => false,
        };
        if (!allowed) return;
        // Captured before the await so the result can be discarded if the user selects another
        // conductor job meanwhile.
        var previous = SelectedConductorJob;
        var creates = action == "create-baggage-work";
        var checks = action == "issue-baggage-check";
        var receives = action is "receive-baggage" or "tag-baggage" or "begin-baggage-handling" or "load-baggage" or "unload-baggage" or "secure-baggage-equipment" or "claim-checked-baggage";
        // Only creation gets a fresh job id, and creation and check issue carry no assignment
        // generation. For "load-baggage", the command carries the current check id, rolling stock
        // id and trimmed evidence, and leaves the plans, ticket generation and presented check
        // number null.
        var intent = new SimulationOperationsCommand(session!.SessionId, session.Operations.Revision, action, previous.EngineerJobId, ConductorJobId: previous.ConductorJobId)
        {
            BaggageJobId = creates ? Guid.NewGuid() : BaggageWork.BaggageJobId,
            BaggageAssignmentGeneration = creates || checks ? null : BaggageWork.AssignmentGeneration,
            BaggagePlan = creates ? new SimulationBaggagePlan(baggageCapacityDraft.ToImmutableArray()) : null,
            BaggageCheckPlan = !checks ? null : new SimulationBaggageCheckPlan(BaggageTicketBook.TicketBookId, BaggageSourceTicket.TicketId, BaggageCheckNumber.Trim(), (int)BaggagePieces!.Value, BaggageDescription.Trim()),
            TicketAssignmentGeneration = checks ? BaggageTicketBook.AssignmentGeneration : null,
            BaggageCheckId = action is "receive-baggage" or "tag-baggage" or "load-baggage" or "unload-baggage" or "claim-checked-baggage" ? CurrentBaggageItem.Check.CheckId : null,
            BaggageRollingStockId = action is "begin-baggage-handling" or "load-baggage" or "secure-baggage-equipment" ? CurrentBaggageUnit.Equipment.RollingStockId : null,
            BaggageEvidence = receives ? BaggageEvidence.Trim() : null,
            BaggagePresentedCheckNumber = action is "tag-baggage" or "claim-checked-baggage" ? BaggagePresentedCheckNumber.Trim() : null,
        };
        // Stays null unless the send completes and assigns it; null is later reported as an
        // unknown outcome.
        var response = (SimulationSessionResult?)null;
        baggageMessage = "Waiting for the baggage action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(intent), intent.SessionId);
        // Stale replies return silently here, so they cannot overwrite drafts or messages that now
        // belong to another session or job.
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        // Success also needs the returned session to equal the current one and observed to still
        // be true; CommandCoreAsync clears observed when a send throws.
        if (response?.Success == true && response.Session == session && observed)
        {
            if (creates) baggageCapacityDraft.Clear();
            // Clears evidence only if the user has not edited it since sending. For example,
            // "Scanned" was sent and the box still holds " Scanned ", so it is cleared; if it now
            // holds "Scanned twice", it is kept.
            if (receives && BaggageEvidence.Trim() == intent.BaggageEvidence)
                baggageEvidence = "";
            // Uses the same unedited-text test as the evidence field. The value is non-null only
            // for tag and claim actions.
            if (intent.BaggagePresentedCheckNumber is not null &&
                BaggagePresentedCheckNumber.Trim() == intent.BaggagePresentedCheckNumber)
                baggagePresentedCheckNumber = "";
            // After a check is issued, the check form is reset for the next entry.
            if (checks)
            {
                baggageCheckNumber = "";
                baggageDescription = "";
                baggagePieces = null;
            }
            baggageMessage = $"{BaggageActionTitle(action)} and saved.";
        }
        else baggageMessage = response is null || response.Success ? "The baggage outcome is unknown. Refresh trip work before choosing again." : ExplainBaggage(response.ErrorMessage);
        // Runs after both success and failure, but not after the stale-reply return above.
        NotifyBaggage();
    }

    private async Task CommandCoreAsync(Func<Task<SimulationSessionResult>> send, Guid? expectedSessionId, bool fenceAbsentSession)
    {
        try
        {
            var result = await send();
            if (!disposed && ScopeCurrent)
            {
                // With expected id X, the result is ignored if there is no session or its id
                // differs. With no expected id and fenceAbsentSession true, it is applied only
                // while no session exists. With neither, it is always applied.
                if ((expectedSessionId.HasValue || fenceAbsentSession) &&
                    (session is null ? expectedSessionId.HasValue : session.SessionId != expectedSessionId))
                    message = "The session changed while the action was completing. The previous response was ignored.";
                else
                    Apply(result, false);
            }
            // Drains whether the result was applied or ignored. If draining throws, the catch
            // block reports an unknown outcome.
            await client.DrainSimulationAsync(false);
        }
        catch
        {
            if (!disposed)
            {
                // Marks state as unreconciled, so callers treat even a successful response as
                // unknown until a refresh.
                observed = false;
                message = "The action's outcome is unknown. Refresh to reconcile before trying again.";
            }
        }
        finally
        {
            // Cleared in finally so a throwing send cannot leave the view model stuck busy.
            busy = false;
            if (!disposed) NotifyState();
        }
    }

    public async Task ConductorFreightAsync(string action)
    {
        var allowed = action switch
        {
            "save-conductor-orders" => CanSaveConductorOrders,
            "begin-conductor-switching" => CanBeginConductorSwitching,
            "execute-conductor-order" => CanExecuteConductorOrder,
            "return-conductor-stop" => CanReturnConductorStop,
            "finish-conductor-switching" => CanFinishConductorSwitching,
            _ => false,
        };
        if (!allowed) return;
        var previous = SelectedConductorJob;
        // Order execution carries the next order's id plus the freight and formation revisions
        // read now. A cut length is sent as a double only when the next order needs one.
        var intent = new SimulationOperationsCommand(session!.SessionId, session.Operations.Revision, action, previous.EngineerJobId, ConductorJobId: previous.ConductorJobId)
        {
            FreightPlan = action == "save-conductor-orders" ? new SimulationConductorFreightPlan(ConductorOrderDrafts.Select(row => row.Order).ToImmutableArray()) : null,
            FreightExecution = action == "execute-conductor-order"
                ? new SimulationConductorFreightExecution(NextConductorOrder.OrderId, freight.Revision, freight.FormationRevision,
                    NextConductorOrderNeedsLength ? (double)ConductorOrderCutLength!.Value : (double?)null, true)
                : null,
        };
        var response = (SimulationSessionResult?)null;
        conductorFreightMessage = "Waiting for the freight action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(intent), intent.SessionId);
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId || SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        if (response?.Success == true && response.Session == session && observed)
        {
            if (action == "save-conductor-orders") LoadConductorOrderDraft();
            var updated = response.Freight;
            // A returned freight snapshot is adopted only when it belongs to the same train as the
            // captured job.
            if (updated is not null && updated.TrainId == previous.TrainId)
            {
                freight = updated;
                // Single throws unless exactly one train in the session has that id.
                freightTrain = session.Trains.Single(train => train.TrainId == previous.TrainId);
                ResetFormation();
                // Reloads the length from the snapshot and clears the edited flag, then raises the
                // change by hand because the backing field is written directly.
                trainLength = (decimal)updated.LengthMm;
                lengthEdited = false;
                OnPropertyChanged(nameof(TrainLength));
                freightCutLength = null;
                freightUncoupledConfirmed = false;
                freightCoupledConfirmed = false;
                // Labels read like "3 cars · <location> · Pickup available". The car count uses
                // invariant formatting, so it does not vary by UI culture.
                Replace(FreightCuts, updated.Cuts.Select(cut => new SimulationFreightCutChoice(cut, string.Concat(cut.Cars.Length.ToString(System.Globalization.CultureInfo.InvariantCulture), " cars · ", CutLocation(cut), cut.CanPickup ? " · Pickup available" : " · Pickup unavailable"))).ToArray());
                // Becomes null when the snapshot has no cuts.
                selectedFreightCut = FreightCuts.FirstOrDefault();
                NotifyFormation();
                NotifyFreight();
            }
            // Cleared on every success, even when no freight snapshot came back.
            conductorOrderCutLength = null;
            conductorOrderConfirmed = false;
            // The default arm covers "finish-conductor-switching". An active leg index of -1
            // selects the origin message; a null Freight falls through to the continue message.
            conductorFreightMessage = action switch
            {
                "save-conductor-orders" => "Ordered freight instructions saved locally.",
                "begin-conductor-switching" => ConductorOriginWork
                    ? "Origin work begun before departure. Use the trip train controls to reach each work location."
                    : "Stop work begun. Use the trip train controls to reach each work location.",
                "execute-conductor-order" => "The physical freight move and its completion receipt are saved locally. Review the changed consist.",
                "return-conductor-stop" => ConductorOriginWork
                    ? "Return to the original placement, review the changed consist and declare ready before finishing switching."
                    : "Return to the itinerary stop, review the changed consist and declare ready before finishing switching.",
                _ => PassengerWork is not null
                    ? "Switching finished and saved locally. Complete passenger work and authored dwell, then confirm the platform clear before departure."
                    : previous.Freight?.ActiveLegIndex.GetValueOrDefault() == -1
                        ? "Origin switching finished and saved locally. The Engineer can depart on the first leg when its route permits."
                        : "Switching finished and saved locally. The Engineer can continue the itinerary when its route permits.",
            };
        }
        else
        {
            // Errors are routed by code prefix: passenger first, then freight, then the conductor
            // explanation.
            conductorFreightMessage = response is null || response.Success
                ? "The freight action's outcome is unknown. Refresh before choosing again."
                : response.ErrorMessage?.StartsWith("simulation_passenger_", StringComparison.Ordinal) == true ? ExplainPassenger(response.ErrorMessage)
                : response.ErrorMessage?.StartsWith("simulation_freight_", StringComparison.Ordinal) == true ? ExplainFreight(response.ErrorMessage)
                : ExplainConductor(response.ErrorMessage);
        }
        // Runs after success and failure alike, but not after the stale-reply return.
        CacheConductorCarNames();
        NotifyConductorFreight();
    }
}
