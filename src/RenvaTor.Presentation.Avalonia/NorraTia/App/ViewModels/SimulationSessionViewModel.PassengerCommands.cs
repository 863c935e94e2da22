/*
 * Sends passenger service, coach allocation and ticket actions for the selected conductor job
 * through the simulation client, then reports the outcome in a per-area message. All three
 * handlers follow the same sequence: check they run on the UI thread, gate the action string on
 * its Can* property, and capture the selected conductor job. They then build a
 * SimulationOperationsCommand stamped with the session id and current operations revision, and
 * await it through BeginCommand. After the await, the reply is dropped if the view model was
 * disposed, the scope changed, or the session or conductor job switched. A reply counts as
 * confirmed only when it succeeded, carries the session instance now held, and the session is
 * observed. Each handler then calls its matching Notify method.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Handles the manifest save, boarding, alighting and platform confirmation actions and writes
    /// the result to passengerMessage.
    /// </summary>
    public async Task PassengerAsync(string action)
    {
        // Avalonia's VerifyAccess throws when called off the UI thread, so every read of view
        // model state below happens on one thread.
        Dispatcher.UIThread.VerifyAccess();
        // Any action string not listed maps to false, so an unknown action sends nothing.
        var current = action switch
        {
            "save-conductor-passengers" => CanSavePassengerPlan,
            "board-conductor-passengers" => CanBoardPassengerGroup,
            "alight-conductor-passengers" => CanAlightPassengerGroup,
            "clear-conductor-platform" => CanClearPassengerPlatform,
            "secure-conductor-platform-for-switching" => CanSecurePassengerPlatformForSwitching,
            _ => false
        };
        if (!current) return;
        // Captured before the await so the check after it can tell whether the user switched
        // conductor jobs while the command was in flight.
        var previous = SelectedConductorJob!;
        // Only the save action carries a draft plan; keeping the reference lets the success branch
        // compare it with the drafts as they stand afterwards.
        var plan = action == "save-conductor-passengers" ? PassengerDraftPlan() : null;
        var intent = new SimulationOperationsCommand(session!.SessionId, session.Operations.Revision, action,
            previous.EngineerJobId,
            ConductorJobId: previous.ConductorJobId)
        {
            PassengerPlan = plan,
            PassengerGroupId = action is "board-conductor-passengers" or "alight-conductor-passengers"
                ? PassengerGroup!.Id : null
        };
        SimulationSessionResult? response = null;
        // Set before the await so it holds for as long as the command is pending.
        passengerMessage = "Waiting for the passenger service action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(intent), intent.SessionId);
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId ||
            SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        // Success alone is not enough: the reply must carry the same session instance now held and
        // the session must be observed, otherwise no confirmation is shown.
        if (response is null || !response.Success || response.Session != session || !observed)
        {
            // Without a reply, or with a success that could not be applied, the outcome cannot be
            // told and the user is asked to refresh before retrying.
            passengerMessage = response is null || response.Success ? "The passenger service outcome is unknown. Refresh trip work before choosing again." : ExplainPassenger(response.ErrorMessage);
        }
        else
        {
            // The saved plan is reloaded into the drafts only when they still equal what was sent.
            // For example, if the capacity draft was edited during the await, SequenceEqual fails
            // and those newer edits are kept.
            if (plan is not null && passengerCapacityDraft.SequenceEqual(plan.Capacity) &&
                passengerGroupDraft.SequenceEqual(plan.Groups)) LoadPassengerDraft();
            // The final arm covers the clear-platform action, the one listed case without its own
            // arm.
            passengerMessage = action switch
            {
                "save-conductor-passengers" => "Passenger manifest saved. Review the updated briefing before service.",
                "board-conductor-passengers" => "Selected group's boarding confirmation saved.",
                "alight-conductor-passengers" => "Selected group's alighting confirmation saved.",
                "secure-conductor-platform-for-switching" =>
                    "Your passengers and platform secure confirmation is saved for switching. Final platform clearance is still required after returning and completing stop work.",
                _ => "Your doors closed and platform clear confirmation is saved. Departure still requires crew readiness and route and signal authority."
            };
        }
        // Reached on both failure and success, but not after the stale-reply return above.
        NotifyPassenger();
    }

    /// <summary>
    /// Handles party coach allocation and securing of a parked cut, with results written to
    /// passengerCoachesMessage.
    /// </summary>
    private async Task PassengerCoachesAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        // Allocation is gated by CanSavePassengerAllocation. Any other action must be the
        // parked-coach action with CanSecureParkedPassengerCoaches true. An action such as "x"
        // fails the second test and returns.
        if (action == "allocate-conductor-passengers" ? !CanSavePassengerAllocation : action != "secure-conductor-parked-coaches" || !CanSecureParkedPassengerCoaches) return;
        var previous = SelectedConductorJob!;
        // Group id and allocations are filled only for allocation, and the cut id only for
        // securing; the unused fields stay null.
        var command = new SimulationOperationsCommand(session!.SessionId, session.Operations.Revision, action,
            previous.EngineerJobId,
            ConductorJobId: previous.ConductorJobId)
        {
            PassengerGroupId = action == "allocate-conductor-passengers" ? CurrentPassengerGroup!.Group.GroupId : null,
            PassengerAllocations = action == "allocate-conductor-passengers" ? PassengerAllocationDraft : null,
            PassengerCutId = action == "secure-conductor-parked-coaches" ? SelectedParkedPassengerCut!.CutId : null
        };
        SimulationSessionResult? response = null;
        passengerCoachesMessage = "Waiting for the coach action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(command), command.SessionId);
        if (disposed || !ScopeCurrent || session?.SessionId != command.SessionId ||
            SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        // Same confirmation rule as the passenger handler: a success whose session instance
        // differs, or is unobserved, is reported as unknown rather than saved.
        if (response is null || !response.Success || response.Session != session || !observed)
        {
            passengerCoachesMessage = response is null || response.Success ? "The coach action outcome is unknown. Refresh trip work before choosing again."
                : ExplainPassenger(response.ErrorMessage);
        }
        else
        {
            // PassengerGroupId is non-null only for allocation. The group's draft is removed only
            // if it still equals the allocations sent, so edits made during the await survive.
            if (command.PassengerGroupId is { } id && passengerAllocationDrafts.TryGetValue(id, out var drafted) &&
                drafted.SequenceEqual(command.PassengerAllocations!.Value))
                passengerAllocationDrafts.Remove(id);
            passengerCoachesMessage = action == "allocate-conductor-passengers"
                ? "Explicit party coach allocations are saved. Group identity, attendance and tickets are retained."
                : "This parked cut's secure confirmation is saved. Use the actual pickup instruction to rejoin; review the resulting consist before departure.";
        }
        NotifyPassengerCoaches();
    }

    /// <summary>
    /// Handles the ticket book lifecycle and per-ticket actions, writing results to
    /// passengerTicketMessage.
    /// </summary>
    private async Task PassengerTicketsAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        var current = action switch
        {
            "create-ticket-book" => CanCreatePassengerTicketBook,
            "claim-ticket-book" => CanClaimPassengerTicketBook,
            "issue-passenger-ticket" => CanIssuePassengerTicket,
            "report-ticket-collection" => CanCollectPassengerTicket,
            "validate-passenger-ticket" => CanValidatePassengerTicket,
            "reconcile-ticket-book" => CanReconcilePassengerTicketBook,
            "release-ticket-book" => CanReleasePassengerTicketBook,
            _ => false
        };
        if (!current) return;
        var previous = SelectedConductorJob!;
        var book = SelectedPassengerTicketBook!;
        // Creating a book needs a new id, no assignment generation, and a tariff plan tied to the
        // selected station job. Every other action reuses the selected book's id and assignment
        // generation.
        var creating = action == "create-ticket-book";
        var intent = new SimulationOperationsCommand(session!.SessionId, session.Operations.Revision, action,
            previous.EngineerJobId, ConductorJobId: previous.ConductorJobId)
        {
            TicketBookId = creating ? Guid.NewGuid() : book.TicketBookId,
            TicketAssignmentGeneration = creating ? null : book.AssignmentGeneration,
            TicketPlan = creating ? new SimulationTicketBookPlan(
                SelectedStationPassengerWork!.StationJobId, PassengerTicketDraftTariff) : null,
            TicketGroupId = action == "issue-passenger-ticket" ? PassengerTicketGroup!.Id : null,
            TicketId = action is "report-ticket-collection" or "validate-passenger-ticket" ? SelectedPassengerTicket!.TicketId : null,
            TicketCollectionEvidence = action == "report-ticket-collection" ? PassengerTicketCollectionEvidence.Trim() : null,
            TicketReconciliation = action == "reconcile-ticket-book"
                ? new SimulationTicketReconciliation(PassengerTicketReportedTotal!.Value, PassengerTicketReconciliationNote.Trim()) : null
        };
        SimulationSessionResult? response = null;
        passengerTicketMessage = "Waiting for the ticket action to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationOperationsAsync(intent), intent.SessionId);
        if (disposed || !ScopeCurrent || session?.SessionId != intent.SessionId ||
            SelectedConductorJob?.ConductorJobId != previous.ConductorJobId) return;
        if (response is null || !response.Success || response.Session != session || !observed)
        {
            passengerTicketMessage = response is null || response.Success
                ? "The ticket outcome is unknown. Refresh trip work before choosing again."
                : ExplainPassengerTickets(response.ErrorMessage);
        }
        else
        {
            // The group's collection draft is cleared only if the same ticket is still selected
            // and its trimmed evidence still matches what was sent.
            if (action == "report-ticket-collection" &&
                SelectedPassengerTicket?.TicketId == intent.TicketId &&
                PassengerTicketCollectionEvidence.Trim() == intent.TicketCollectionEvidence)
                passengerTicketCollectionDrafts.Remove(PassengerTicketGroup!.Id);
            passengerTicketMessage = action switch
            {
                "create-ticket-book" => "Ticket book and scenario tariff saved. Take its independent Ticket Agent assignment.",
                "claim-ticket-book" => "Ticket Agent book assignment saved. The accepted station report remains unchanged.",
                "issue-passenger-ticket" => "One-way ticket issued and saved. Collection has not been reported.",
                "report-ticket-collection" => "Your scenario collection report is saved. It is not a real payment transaction.",
                "validate-passenger-ticket" => "The Conductor's onboard ticket validation is saved.",
                "reconcile-ticket-book" => "Ticket book reconciliation saved. The Conductor can still validate collected tickets onboard.",
                _ => "Ticket Agent book assignment released. Tickets, collection reports and the tariff are retained."
            };
        }
        NotifyPassengerTickets();
    }

    /// <summary>
    /// Reads mechanic data first, then usage, provided usage reading is allowed at both points.
    /// </summary>
    private async Task LoadUsageIfCurrentAsync()
    {
        if (!CanReadUsage) return;
        // Train and session ids are captured so the second read can be skipped if either selection
        // changed during the first await.
        var trainId = SelectedTrain!.TrainId;
        var sessionId = session!.SessionId;
        await MechanicAsync("read");
        // CanReadUsage is rechecked because the mechanic read may have changed the state it
        // depends on.
        if (session?.SessionId == sessionId &&
            SelectedTrain?.TrainId == trainId && CanReadUsage) await UsageAsync("read");
    }
}
