/*
 * Sends car-makeup (formation) and switching (freight) commands for the selected train through the
 * simulation client, then folds each reply back into the view model's lists, selections and status
 * messages. Both methods run the same way: they check the UI thread and an action-specific Can
 * flag, snapshot the epoch, train id and session, build a SimulationSessionCommand, and await it
 * through BeginCommand. After the await they drop the reply if the view model was disposed, the
 * scope changed, the epoch moved, or the train or session changed. A reply is applied only when
 * its session equals the current one, it passes validation and it names the same train. A
 * successful makeup save resets freight state and a successful switching move resets formation
 * state, because both share one train length.
 */
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Presentation.Accounts;
using System.Collections.Concurrent;
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace NorraTia.App.ViewModels;

/// <summary>
/// Presents the training-only fictional route and five narrow train roles.
/// It is deliberately isolated from every route, asset, identity, device, and
/// consequence vocabulary used by production operations.
/// </summary>
public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Accepts "load", "search", "previous", "next" and "save"; any other action, or one whose Can
    /// flag is false, returns before anything is sent.
    /// </summary>
    private async Task FormationAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        bool valid = action switch
        {
            "load" or "search" => CanLoadFormation,
            "previous" => CanPreviousFormationPage,
            "next" => CanNextFormationPage,
            "save" => CanSaveFormation,
            _ => false
        };
        if (!valid) return;
        bool save = action == "save";
        // Save, load, or a first read with no formation yet rebuilds the car list and draft
        // revision; paging or searching an existing formation refreshes only the stock page.
        bool prime = save || action == "load" || formation is null;
        // Compared after the await so a reply overtaken by a newer request or a reset is
        // discarded.
        long epoch = formationEpoch;
        Guid trainId = SelectedTrain!.TrainId;
        // Only a save carries the draft revision, car order and measured length; reads send 0, an
        // empty list and null.
        long draft = save ? formationDraftRevision : 0;
        var rows = save
            ? FormationCars.Select(row => row.Equipment.RollingStockId).ToImmutableArray()
            : ImmutableArray<Guid>.Empty;
        double? formationLength = save ? (double)FormationMeasuredLength!.Value : null;
        // The page is the current page minus or plus one for previous or next, kept for save, and
        // 0 for load or search. Only load and search take a newly trimmed search text; the others
        // reuse the formation's stored search.
        var request = new SimulationFormationRequest(draft, rows, formationLength,
            action == "previous" ? formation!.Page - 1 :
            action == "next" ? formation!.Page + 1 :
            save ? formation!.Page : 0,
            action is "load" or "search" ? FormationSearch.Trim() : formation!.Search);
        var intent = new SimulationSessionCommand(session!.SessionId,
            save ? "save-formation" : "read-formation", trainId, null, null, null, null, null) { Formation = request };
        // Assigned inside the command delegate and null-checked below; if it stays null, the
        // outcome is reported as unknown.
        SimulationSessionResult response = null!;
        formationMessage = save
            ? "Waiting for the car order and measured length to be saved."
            : "Loading the requested car stock page.";
        await BeginCommand(async () => response = await client.SendSimulationCommandAsync(intent, CancellationToken.None),
            intent.SessionId).ConfigureAwait(true);
        // A stale reply returns here without changing the message or raising notifications.
        if (disposed || !ScopeCurrent || epoch != formationEpoch
            || SelectedTrain?.TrainId != trainId
            || session?.SessionId != intent.SessionId) return;
        var result = response?.Formation;
        if (result is not null && response!.Session == session
            && SimulationFormationValidation.IsValid(result, session!)
            && result.TrainId == trainId)
        {
            formation = result;
            // A failed reply still updates the formation and stock page, but only a successful
            // primed reply replaces the car list.
            if (response.Success && prime)
            {
                // An explicit formation load supersedes any measured-length draft
                // that has not yet been captured, preventing the next save from
                // blocking on old car-count validation.
                formationDraftRevision = result.Revision;
                // Locomotives are left out, so FormationCars holds only cars.
                Replace(FormationCars,
                    result.Members.Where(row => !row.IsLocomotive)
                        .Select(row => new SimulationFormationChoice(row, EquipmentTitle(row)))
                        .ToArray());
                selectedFormationCar = FormationCars.FirstOrDefault();
                // A zero length from the server becomes null, so a length has to be entered again.
                formationMeasuredLength = result.LengthMm > 0 ? (decimal)result.LengthMm : null;
                formationLengthConfirmed = false;
                if (save)
                {
                    // After a save, the train length control takes the measured length and drops
                    // its edited flag.
                    trainLength = (decimal)result.LengthMm;
                    lengthEdited = false;
                    OnPropertyChanged(nameof(TrainLength));
                    // Switch-car cutting and pickup share one train length.
                    ResetFreight();
                    NotifyFreight();
                }
            }
            // The stock selection follows the same rolling stock id across pages; otherwise it
            // falls to the first row, or null when the page is empty.
            var previousStock = selectedFormationStock?.Equipment.RollingStockId;
            Replace(FormationStock, result.Stock.Select(row => new SimulationFormationChoice(row.Equipment, StockTitle(row), row.AssignedTrainId, row.DetachedCutId)).ToArray());
            selectedFormationStock = FormationStock.FirstOrDefault(row => row.Equipment.RollingStockId == previousStock)
                ?? FormationStock.FirstOrDefault();
        }
        // Success counts only when the reply exists, reports success and observed is set. A
        // missing reply, or a success without observed, asks for a reload. A failure shows the
        // explained error. This runs even when the reply failed validation above.
        formationMessage = response is not null && response.Success && observed
            ? save ? "Car order and measured train length saved locally." : "Requested car stock page loaded. Review any assignments before adding a car."
            : response is null || response.Success ? "The makeup action's outcome is unknown. Load saved makeup to reconcile before trying again."
                : ExplainFormation(response.ErrorMessage);
        NotifyFormation();
    }

    /// <summary>
    /// Accepts "read-freight", "setout-cars" and "pickup-cars"; any other action, or one whose Can
    /// flag is false, returns without sending.
    /// </summary>
    public async Task FreightAsync(string action)
    {
        Dispatcher.UIThread.VerifyAccess();
        bool valid = action switch
        {
            "read-freight" => CanReadFreight,
            "setout-cars" => CanSetoutFreight,
            "pickup-cars" => CanPickupFreight,
            _ => false
        };
        if (!valid) return;
        bool read = action == "read-freight";
        var previous = freight;
        long epoch = freightEpoch;
        Guid trainId = SelectedTrain!.TrainId;
        // A read sends zero revisions and no cut. A set-out creates a new cut id on the client and
        // sends the tail count and cut length. A pickup sends the selected cut's id, a length only
        // when partial, and car ids only when some are selected.
        var intent = new SimulationSessionCommand(session!.SessionId, action, trainId, null, null, null, null, null)
        {
            Freight = read
                ? new SimulationFreightRequest(0, 0, null, null, null, false)
                : new SimulationFreightRequest(freight.Revision, freight.FormationRevision,
                    action == "setout-cars" ? Guid.NewGuid() : SelectedFreightCut!.Cut.CutId,
                    action == "setout-cars" ? (int)FreightTailCount!.Value : null,
                    action == "setout-cars" ? (double)FreightCutLength
                        : FreightPickupIsPartial ? (double)FreightPickupLength!.Value : null,
                    true)
                {
                    PickupCarIds = action == "pickup-cars" && !FreightSelectedPickupIds.IsEmpty
                        ? FreightSelectedPickupIds : null
                }
        };
        SimulationSessionResult response = null!;
        freightMessage = read
            ? "Loading the train's current switching work."
            : "Waiting for the switching move to be acknowledged and saved.";
        await BeginCommand(async () => response = await client.SendSimulationCommandAsync(intent, CancellationToken.None),
            intent.SessionId).ConfigureAwait(true);
        if (disposed || !ScopeCurrent || epoch != freightEpoch
            || SelectedTrain?.TrainId != trainId
            || session?.SessionId != intent.SessionId) return;
        var result = response?.Freight;
        if (result is not null && response!.Session == session
            && SimulationFreightValidation.IsValid(result, session!)
            && result.TrainId == trainId)
        {
            // With no earlier freight this is false; otherwise a refresh counts as changed when
            // either revision moved or the position is not current.
            bool workChanged = previous is not null && (previous.FormationRevision != result.FormationRevision
                || previous.Revision != result.Revision || !FreightPositionCurrent);
            freight = result;
            // Single throws unless the session holds exactly one train with this id.
            freightTrain = session!.Trains.Single(train => train.TrainId == trainId);
            // Confirmations and entered lengths are cleared after any successful move, or after a
            // refresh that found changed work; an unchanged refresh keeps them.
            if (response.Success && (!read || workChanged))
            {
                freightUncoupledConfirmed = false;
                freightCoupledConfirmed = false;
                freightCutLength = null;
                freightPickupLength = null;
                freightPickupCount = null;
            }
            // After a successful set-out, the selection moves to the newly created cut; otherwise
            // it keeps the current cut id.
            var selectedId = action == "setout-cars" && response.Success ? intent.Freight.CutId
                : selectedFreightCut?.Cut.CutId;
            // Stays true only while cuts are rebuilt and reselected; the finally resets it even if
            // that throws.
            reconcilingFreightCuts = true;
            try
            {
                // Labels use an invariant-culture car count, e.g. a three-car cut reads "3 cars ·
                // " plus its location and pickup availability.
                Replace(FreightCuts, result.Cuts.Select(cut => new SimulationFreightCutChoice(cut, string.Concat(cut.Cars.Length.ToString(System.Globalization.CultureInfo.InvariantCulture), " cars · ", CutLocation(cut), cut.CanPickup ? " · Pickup available" : " · Pickup unavailable"))).ToArray());
                selectedFreightCut = FreightCuts.FirstOrDefault(row => row.Cut.CutId == selectedId)
                    ?? FreightCuts.FirstOrDefault();
            }
            finally { reconcilingFreightCuts = false; }
            // A successful move discards the formation state and takes the server-measured length
            // into the length control.
            if (response.Success && !read)
            {
                ResetFormation();
                NotifyFormation();
                // The server measures the exact occupied train. Reflect it in
                // the normal controls while retaining the base/defer boundary.
                trainLength = (decimal)result.LengthMm;
                lengthEdited = false;
                OnPropertyChanged(nameof(TrainLength));
            }
        }
        // After a pickup, a last move with no Remainder reports the whole cut taken; a Remainder
        // reports a partial pickup.
        freightMessage = response is not null && response.Success && observed
            ? read ? "Switching work refreshed from the train's actual position."
                : action == "setout-cars" ? "Tail cars set out and saved locally. They stand where they were left, as a train with no engine."
                : response.Freight?.Moves.LastOrDefault()?.Remainder is null ? "Cars picked up and saved locally. The saved train length includes the actual coupler spacing."
                : "Selected cars picked up and saved locally. The cars that stay keep their saved place on the track."
            : response is null || response.Success ? "The switching outcome is unknown. Refresh switching to reconcile before choosing again."
                : ExplainFreight(response.ErrorMessage);
        // Raised on every non-stale reply, including failed or invalid ones, so the message and
        // command states refresh.
        NotifyFreight();
    }
}
