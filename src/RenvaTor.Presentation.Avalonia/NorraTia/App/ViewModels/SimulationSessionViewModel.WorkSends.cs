/*
 * Sends stop-work and passenger-work commands through the client and checks each reply before the
 * rest of the view model sees it. A reply is checked against the command's session, the signed-in
 * account and a per-kind acknowledgement validator. A reply that fails is replaced by a failed
 * result, and the kept result is stored in the response field. The remaining helpers build display
 * strings: freight cut choices, passenger coach location options and conductor event log lines.
 * Job data and the current session resolve ids carried in event text into readable names.
 */
using System;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels
{
    public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
    {
        /// <summary>The last checked reply of a stop-work or passenger-work command.</summary>
        private SimulationSessionResult? response;

        /// <summary>
        /// Returns the checked reply and also stores it in the field, since the local name shadows
        /// the field. A failed reply with no session passes through unchanged. A failed reply with
        /// a mismatched session is still replaced.
        /// </summary>
        private async Task<SimulationSessionResult> SendStopWorkAsync(SimulationOperationsCommand intent, SimulationConductorJobObservation? previous = null)
        {
            SimulationSessionResult response = await client.SendSimulationOperationsAsync(intent);
            // Because && binds tighter than ||, the session-id check applies to every reply. The
            // account, session-presence and ground acknowledgement checks apply only when Success
            // is true. A rejected reply keeps the reply's Account, drops the session and carries
            // the reason "simulation_payload_invalid".
            if ((response.Session is not null && response.Session.SessionId != intent.SessionId) ||
                response.Success && (response.Account != Context.Account ||
                response.Session is not { } responseSession ||
                !SimulationGroundValidation.MatchesAcknowledgement(responseSession, response.Freight, intent, Context.Account.UserId, previous)))
                response = new(false, response.Account, null, "simulation_payload_invalid");
            this.response = response;
            return response;
        }

        /// <summary>
        /// Uses the same accept-or-replace rule as SendStopWorkAsync, but validates with the
        /// passenger acknowledgement check. That check receives no freight data.
        /// </summary>
        private async Task<SimulationSessionResult> SendPassengerWorkAsync(
            SimulationOperationsCommand command,
            SimulationConductorJobObservation? previous = null)
        {
            var response = await client.SendSimulationOperationsAsync(command);
            // The session-id mismatch rejects any reply. The remaining checks run only for
            // successful replies, and the session is known to be non-null when the validator is
            // called.
            if (response.Session is not null && response.Session.SessionId != command.SessionId ||
                response.Success && (response.Account != Context.Account ||
                response.Session is null ||
                !SimulationPassengerValidation.MatchesAcknowledgement(
                    response.Session, command, Context.Account.UserId, previous)))
                response = new(false, response.Account, null, "simulation_payload_invalid");
            this.response = response;
            return response;
        }


        /// <summary>
        /// Pairs the cut with a label built from its car count and location. For example, a
        /// three-car cut reads "3 cars · " followed by CutLocation's text.
        /// </summary>
        private SimulationFreightCutChoice FreightCut(SimulationFreightCut cut) => new(
            cut,
            cut.Cars.Length.ToString() + " cars · " + CutLocation(cut));

        /// <summary>
        /// Seats come from the first capacity entry whose RollingStockId matches the coach, or
        /// "undeclared" if none matches. The onboard count uses invariant culture, or "unknown"
        /// when null. An example result is "&lt;title&gt; · 64 seats · 12 passengers ·
        /// &lt;location&gt;".
        /// </summary>
        private string PassengerCoachLocationOption(
            SimulationPassengerCoachLocation row,
            SimulationPassengerWork work)
            => EquipmentTitle(row.Equipment) + " · " +
               (work.Capacity.FirstOrDefault(capacity => capacity.RollingStockId == row.Equipment.RollingStockId)?.Seats.ToString() ??
                "undeclared") +
               " seats · " + (row.Onboard?.ToString(CultureInfo.InvariantCulture) ??
                "unknown") + " passengers · " +
               PassengerCoachLocationTitle(row);

        /// <summary>
        /// Builds one log line as title · actor · session, then detail, then optional allocations.
        /// Ids stored in the entry text are resolved against the job's own data.
        /// </summary>
        private string ConductorEventText(
            SimulationConductorJobObservation job,
            SimulationConductorEvent entry)
        {
            // Any kind not listed falls back to "Trip work recorded". A new server event kind
            // still renders under that generic title.
            string title = entry.Kind switch
            {
                "created" => "Trip work prepared",
                "claimed" => "Conductor assignment accepted",
                "briefing-reviewed" => "Briefing reviewed",
                "consist-confirmed" => "Declared consist confirmed",
                "ready" => "Crew ready",
                "held" => "Crew hold recorded",
                "released" => "Conductor handed off",
                "completed" => "Trip report saved",
                "cancelled" => "Cancellation report saved",
                "ground-order-accepted" => "Ground report accepted",
                "orders-saved" => "Freight instructions saved",
                "switching-begun" => "Stop work begun",
                "order-executed" => "Freight move completed",
                "passengers-allocated" => "Party coach allocations saved",
                "parked-coaches-secured" => "Parked coaches secured for coupling",
                "service-cut-secured" => "Parked service cut secured for pickup",
                "platform-secured-for-switching" => "Passengers and platform secured for switching",
                "passenger-ticket-validated" => "Onboard ticket validated",
                "station-passengers-accepted" => "Station passenger report accepted",
                "passengers-saved" => "Passenger manifest saved",
                "passengers-boarded" => "Passenger boarding confirmed",
                "passengers-alighted" => "Passenger alighting confirmed",
                "platform-cleared" => "Doors closed and platform clear confirmed",
                "return-started" => "Return to stop begun",
                "switching-finished" => "Stop work finished",
                _ => "Trip work recorded",
            };
            // Other operators are shown by the first 8 of the 32 hex digits of their id in "N"
            // format.
            string actor = entry.OperatorId == Context.Account.UserId
                ? "You"
                : "Operator " + entry.OperatorId.ToString("N").Substring(0, 8);
            // Only entries whose session id equals the open session's id are labelled "Current
            // session".
            string era = entry.SessionId == session?.SessionId ? "Current session" : "Earlier session";
            string detail;
            // For these kinds the text holds an id. If it parses but matches nothing in the job, a
            // "Retained …" label is shown instead. If it does not parse, control falls to the
            // final branch and the raw text is shown.
            if (entry.Kind is "passengers-boarded" or "passengers-alighted" or "passengers-allocated" &&
                Guid.TryParse(entry.Text, out Guid groupId))
                detail = ": " + (job.Passenger?.Groups
                    .FirstOrDefault(row => row.Group.GroupId == groupId)?.Group.Name ?? "Retained passenger group");
            else if (entry.Kind == "ground-order-accepted" && Guid.TryParse(entry.Text, out Guid groundOrderId))
                detail = ": " + (job.Freight?.Orders
                    .FirstOrDefault(row => row.Order.OrderId == groundOrderId)?.Order is { } order
                    ? PassengerStopName(order.LegIndex) + " · " + (order.Action == "setout-cars" ? "Set out" : "Pick up")
                    : "Retained ground instruction");
            else if (entry.Kind == "service-cut-secured" && Guid.TryParse(entry.Text, out Guid serviceCutId))
                detail = ": " + (job.ServiceEquipment?.ParkedCuts
                    .FirstOrDefault(row => row.CutId == serviceCutId) is { } serviceCut
                    ? PassengerStopName(serviceCut.LegIndex)
                    : "Retained service-car work");
            else if (entry.Kind == "parked-coaches-secured" && Guid.TryParse(entry.Text, out Guid parkedId))
                detail = ": " + (job.Passenger?.ParkedCuts
                    .FirstOrDefault(row => row.CutId == parkedId) is { } parkedCut
                    ? PassengerStopName(parkedCut.LegIndex)
                    : "Retained parked coach work");
            else if (entry.Kind == "passenger-ticket-validated" && Guid.TryParse(entry.Text, out Guid ticketId))
                detail = ": " + (job.Passenger?.TicketBooks
                    .SelectMany(book => book.Tickets)
                    .FirstOrDefault(ticket => ticket.TicketId == ticketId) is { } validated
                    ? TicketGroupName(validated.GroupId)
                    : "Retained passenger ticket");
            else if (entry.Kind == "station-passengers-accepted" && Guid.TryParse(entry.Text, out Guid stationId))
                detail = ": " + PassengerStopName(job.Passenger?.Stations
                    .FirstOrDefault(station => station.StationJobId == stationId)?.LegIndex ?? -1);
            else if (entry.Kind is "platform-cleared" or "platform-secured-for-switching" &&
                int.TryParse(entry.Text, out int stopLeg))
                detail = ": " + PassengerStopName(stopLeg);
            else
                detail = entry.Text is { } text ? ": " + text : ".";
            // Each allocation row is formatted by PassengerAllocationText and joined with "; ".
            // When there are no allocation rows, nothing is appended.
            string allocations = entry.Allocations is { } rows
                ? " · " + string.Join("; ", rows.Select(PassengerAllocationText))
                : "";
            // The detail supplies its own leading ": " or a closing ".". For example, a "ready"
            // entry by you with null text gives "Crew ready · You · Current session.".
            return title + " · " + actor + " · " + era + detail + allocations;
        }


    }
}
