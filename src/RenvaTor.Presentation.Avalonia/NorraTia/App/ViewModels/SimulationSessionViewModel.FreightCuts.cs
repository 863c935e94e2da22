/*
 * Backs the freight-switching and track-work parts of a simulation session screen. Track-work
 * blocks are reconciled in place into a bound collection, and their names feed readable titles for
 * track work. For freight, the user either sets out a tail of unpowered cars from the selected
 * train or picks up a standing cut, fully or partly. Each input setter clears the dependent
 * measurements and the manual confirmations and then calls NotifyFreight. The status text and the
 * CanSetoutFreight and CanPickupFreight predicates gate the moves on the train being stopped, free
 * of active work, and still where it was when freight data was read.
 */
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Reconciles by position rather than rebuilding the list. Slots with a matching id are kept,
    /// unmatched slots are replaced, extra blocks are appended unselected, and surplus rows are
    /// trimmed. For example, previous [A, B] and next [B, C] puts B in slot 0 with B's earlier
    /// selection, and C in slot 1 unselected. Appended rows always start unselected, even if that
    /// block appeared earlier in the list.
    /// </summary>
    private void SyncTrackWorkBlocks(SimulationTrackWorkBlock[] next)
    {
        // The snapshot is taken before the loop because replacing rows overwrites the slots that
        // later lookups read from.
        var previous = TrackWorkBlocks.ToArray();
        for (var index = 0; index < next.Length; index++)
        {
            var block = next[index];
            if (index < TrackWorkBlocks.Count && TrackWorkBlocks[index].BlockId == block.BlockId)
            {
                // A row is replaced only on rename, carrying its selection over; otherwise the
                // same instance stays in place.
                if (TrackWorkBlocks[index].Name != block.Name)
                    TrackWorkBlocks[index] = new SimulationTrackWorkBlockChoice(
                        block.BlockId,
                        block.Name,
                        TrackWorkBlocks[index].IsSelected,
                        OnTrackWorkBlockChanged);
                continue;
            }

            if (index < TrackWorkBlocks.Count)
            {
                // A different block now occupies this slot. Its earlier selection is looked up
                // anywhere in the list as it stood before reconciliation began, so a block that
                // moved position keeps its checked state.
                var selected = previous.FirstOrDefault(row => row.BlockId == block.BlockId)?.IsSelected ?? false;
                TrackWorkBlocks[index] = new SimulationTrackWorkBlockChoice(
                    block.BlockId,
                    block.Name,
                    selected,
                    OnTrackWorkBlockChanged);
            }
            else
            {
                TrackWorkBlocks.Add(new SimulationTrackWorkBlockChoice(
                    block.BlockId,
                    block.Name,
                    false,
                    OnTrackWorkBlockChanged));
            }
        }

        // Rows beyond the new length are removed from the end, one at a time.
        while (TrackWorkBlocks.Count > next.Length)
            TrackWorkBlocks.RemoveAt(TrackWorkBlocks.Count - 1);
    }

    /// <summary>
    /// A default or empty array yields "none". An id with no matching row is shown as "Selected
    /// block" rather than dropped.
    /// </summary>
    private string NamedTrackWorkBlocks(ImmutableArray<Guid> ids)
    {
        return ids.IsDefaultOrEmpty
            ? "none"
            : string.Join(", ", ids.Select(id => TrackWorkBlocks.FirstOrDefault(row => row.BlockId == id)?.Name ?? "Selected block"));
    }

    /// <summary>
    /// The result reads description, status and block names joined by " · ". An empty description
    /// falls back to "Track work".
    /// </summary>
    private string WorkTitle(SimulationTrackWork work)
        => (work.Description.Length == 0
                ? "Track work"
                : work.Description) + " · " + work.Status + " · " + NamedTrackWorkBlocks(work.BlockIds);

    /// <summary>
    /// Any action string not listed falls through to the generic "Maintenance-of-way".
    /// </summary>
    internal static string TrackWorkActionTitle(string action)
        => action switch
        {
            "request" => "Unprotected request",
            "claim" => "Foreman claim",
            "release-assignment" => "Foreman assignment released",
            "protect" => "Dispatcher protection",
            "start" => "Foreman start",
            "report-clear" => "Foreman clear report",
            "release-protection" => "Dispatcher release",
            "cancel" => "Request cancelled",
            _ => "Maintenance-of-way"
        };

    /// <summary>
    /// Unlisted non-blank roles are shown as given. Null, empty or whitespace roles become
    /// "Operator".
    /// </summary>
    internal static string TrackWorkRoleTitle(string role)
        => role switch
        {
            "Dispatcher" => "Dispatcher",
            "Foreman" => "Foreman",
            _ when !string.IsNullOrWhiteSpace(role) => role,
            _ => "Operator"
        };



    public ObservableCollection<SimulationFreightCutChoice> FreightCuts { get; } = [];
    /// <summary>
    /// The setter is ignored while reconcilingFreightCuts is set. A real change clears the coupling
    /// confirmation and both pickup overrides, so the pickup count falls back to the whole new cut.
    /// </summary>
    public SimulationFreightCutChoice? SelectedFreightCut
    {
        get => selectedFreightCut;
        set
        {
            if (reconcilingFreightCuts)
                return;
            if (!SetProperty(ref selectedFreightCut, value))
                return;
            freightCoupledConfirmed = false;
            freightPickupCount = null;
            freightPickupLength = null;
            NotifyFreight();
        }
    }

    /// <summary>
    /// A new tail count invalidates the measured cut length and the uncoupling confirmation.
    /// </summary>
    public decimal? FreightTailCount
    {
        get => freightTailCount;
        set
        {
            if (!SetProperty(ref freightTailCount, value))
                return;
            freightCutLength = null;
            freightUncoupledConfirmed = false;
            NotifyFreight();
        }
    }

    public decimal? FreightCutLength
    {
        get => freightCutLength;
        set
        {
            if (!SetProperty(ref freightCutLength, value))
                return;
            freightUncoupledConfirmed = false;
            NotifyFreight();
        }
    }

    /// <summary>
    /// A null backing field means "the whole cut", so the getter reports the cut's car count.
    /// Setting the count clears the measured pickup length and the coupling confirmation.
    /// </summary>
    public decimal? FreightPickupCount
    {
        get => freightPickupCount ?? (decimal?)SelectedFreightCut?.Cut.Cars.Length;
        set
        {
            if (SetProperty(ref freightPickupCount, value))
            {
                freightPickupLength = null;
                freightCoupledConfirmed = false;
                NotifyFreight();
            }
        }
    }

    public decimal? FreightPickupLength
    {
        get => freightPickupLength;
        set
        {
            if (SetProperty(ref freightPickupLength, value))
            {
                freightCoupledConfirmed = false;
                NotifyFreight();
            }
        }
    }

    /// <summary>
    /// True only when the count is below the cut size; for example, 2 of 5 cars.
    /// </summary>
    public bool FreightPickupIsPartial
        => SelectedFreightCut is { } cut
           && FreightPickupCount is { } count
           && count < cut.Cut.Cars.Length;

    /// <summary>
    /// The count must be a whole number from 1 to the cut's car count. A partial pickup also needs
    /// coupling-order ids. For a 5-car cut, 2.5 and 6 fail, and 3 fails when CouplingCarIds is
    /// empty.
    /// </summary>
    private bool ValidFreightPickupCount
        => SelectedFreightCut is { } cut
           && FreightPickupCount is > 0 and { } count
           && decimal.Truncate(count) == count
           && count <= cut.Cut.Cars.Length
           && (!FreightPickupIsPartial || !cut.Cut.CouplingCarIds.IsEmpty);

    /// <summary>
    /// Takes the first N ids in coupling order. An empty result means either an invalid count or a
    /// cut without coupling ids, where the whole cut is used.
    /// </summary>
    private ImmutableArray<Guid> FreightSelectedPickupIds
        => ValidFreightPickupCount && !SelectedFreightCut!.Cut.CouplingCarIds.IsEmpty
            ? [.. SelectedFreightCut!.Cut.CouplingCarIds.Take((int)FreightPickupCount!.Value)]
            : ImmutableArray<Guid>.Empty;

    /// <summary>
    /// Lists the whole cut when no coupling ids were selected. Otherwise each selected id is
    /// matched to exactly one car; Single throws if none or several match.
    /// </summary>
    public string[] FreightPickupPreview
        => ValidFreightPickupCount
            ? (FreightSelectedPickupIds.IsEmpty
                ? SelectedFreightCut!.Cut.Cars
                : FreightSelectedPickupIds.Select(id => SelectedFreightCut!.Cut.Cars.Single(car => car.RollingStockId == id)))
                .Select(EquipmentTitle)
                .ToArray()
            : [];

    public string FreightPickupFace
    {
        get
        {
            // With no coupling end reported, the text tells the user to refresh after moving the
            // train.
            var end = SelectedFreightCut?.Cut.CouplingEnd;
            if (end is null)
            {
                return "Pickup follows the actual adjacent end. Refresh switching after moving the train.";
            }
            var edge = PlacementEdges.FirstOrDefault(edge => edge.EdgeId == end.EdgeId);
            // The offset is formatted invariantly with up to two decimals, so 1234.5 becomes
            // "1234.5 mm".
            return "Actual coupling face: " + (edge?.Name ?? "Track") + " at " + end.OffsetMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm.";
        }
    }

    public string FreightPickupConfirmation
        => FreightPickupIsPartial
            ? "I have coupled the selected cars and measured the picked portion"
            : "I have coupled all of those cars to this train's rear";

    public bool FreightUncoupledConfirmed
    {
        get => freightUncoupledConfirmed;
        set
        {
            if (SetProperty(ref freightUncoupledConfirmed, value))
                NotifyFreight();
        }
    }

    public bool FreightCoupledConfirmed
    {
        get => freightCoupledConfirmed;
        set
        {
            if (SetProperty(ref freightCoupledConfirmed, value))
                NotifyFreight();
        }
    }

    public bool HasFreight => freight is not null;
    public bool HasFreightCuts => FreightCuts.Count > 0;
    public bool HasSelectedFreightCut => SelectedFreightCut is not null;

    public string FreightMessage => freightMessage;
    /// <summary>
    /// Walks the members from the rear and stops at the first locomotive. Members [Loco, Car, Car,
    /// Loco, Car] give 1.
    /// </summary>
    public int FreightAvailableTailCount =>
        freight?.Members.Reverse().TakeWhile(car => !car.IsLocomotive).Count() ?? 0;

    /// <summary>
    /// Requires a whole number from 1 to 512 that does not exceed the unpowered tail count.
    /// </summary>
    private bool ValidFreightTailCount
        => FreightTailCount is > 0 and <= 512 and { } ct &&
           decimal.Truncate(ct) == ct &&
           ct <= FreightAvailableTailCount;

    /// <summary>
    /// Because the count is capped by the unpowered tail, TakeLast never includes a locomotive. The
    /// rows stay in front-to-rear order.
    /// </summary>
    public string[] FreightTailPreview =>
        ValidFreightTailCount && freight is not null
            ? [.. freight.Members.TakeLast((int)FreightTailCount!.Value).Select(EquipmentTitle)]
            : [];

    public string FreightTrainSummary => freight is null
        ? ""
        : freight.Members.Count(car => !car.IsLocomotive).ToString(CultureInfo.InvariantCulture) +
          " coupled cars · Full train length " +
          freight.LengthMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm";
    public string FreightTailSummary =>
        FreightAvailableTailCount.ToString(CultureInfo.InvariantCulture) +
        " unpowered tail cars available. Preview is in front-to-rear order.";

    /// <summary>
    /// Compares the position captured with the freight data against the live observation. Any
    /// change of edge, offset, direction or length means the data is stale.
    /// </summary>
    private bool FreightPositionCurrent
        => freightTrain is not null && SelectedTrain?.Observation is { } current &&
           freightTrain.EdgeId == current.EdgeId &&
           freightTrain.OffsetMm == current.OffsetMm &&
           freightTrain.Forward == current.Forward &&
           freight?.LengthMm == current.LengthMm;

    /// <summary>
    /// Counts as stopped only on a known edge, with requested and effective steps at most 1 and
    /// speed exactly zero.
    /// </summary>
    private bool FreightTrainStopped
    {
        get
        {
            var observation = SelectedTrain?.Observation;
            return observation is not null &&
                   observation.EdgeId is not null &&
                   observation.RequestedStep <= 1 &&
                   observation.EffectiveStep <= 1 &&
                   observation.SpeedMmPerSecond == 0;
        }
    }

    /// <summary>
    /// A job blocks switching unless it is completed or cancelled. A run blocks unless it is
    /// completed, cancelled, taken over, failed or expired.
    /// </summary>
    private bool FreightTrainHasWork
    {
        get
        {
            var train = SelectedTrain;
            return train is not null && (session?.Operations?.Jobs.Any(job => job.TrainId == train.TrainId && job.Stage is not ("completed" or "cancelled")) == true ||
                session?.Schedules?.Runs.Any(run => run.TrainId == train.TrainId && run.Status is not ("completed" or "cancelled" or "taken-over" or "failed" or "expired")) == true);
        }
    }

    /// <summary>
    /// Conditions are checked in a fixed order, and only the first failing one is reported.
    /// </summary>
    public string FreightStatus => freight is null
        ? "Stop and place the train before switching cars."
        : !FreightTrainStopped
            ? "Place this train and bring it to a complete stop before switching cars."
            : FreightTrainHasWork
                ? "Finish or cancel the train's active Engineer job or automatic run before switching cars."
                : !FreightPositionCurrent
                    ? "Train position or makeup changed. Refresh switching before confirming a move."
                    : freight.CanSwitch
                        ? "Switching is available at the train's actual position. Confirm each manual coupling or uncoupling operation."
                        : ExplainFreight(freight.Reason);

    /// <summary>
    /// A saved revision of 0 means nothing was saved. Matching revisions mean the latest work is
    /// saved.
    /// </summary>
    public string FreightSavedText => freight is null
        ? ""
        : freight.SavedRevision == 0
            ? "No switching move has been saved yet."
            : freight.SavedRevision == freight.Revision
                ? "Current switching work is saved locally."
                : "Current switching work has unsaved changes.";

    public string SelectedFreightCutLocation
        => SelectedFreightCut is null
            ? ""
            : CutLocation(SelectedFreightCut.Cut) + " · " + SelectedFreightCut.Cut.LengthMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm";

    /// <summary>
    /// A passenger reservation takes precedence over the position and pickup checks. Position
    /// freshness is checked before the cut's own pickup flag.
    /// </summary>
    public string SelectedFreightCutAvailability
        => SelectedFreightCut is { Cut: var cut } selected
            ? cut.PassengerReservation is { } reservation
                ? "Passenger coaches reserved to their Conductor trip. " +
                  (reservation.SecuredForPickup
                      ? "The owning crew has confirmed them secure; rejoin uses that trip's actual pickup instruction."
                      : "The owning crew must confirm the parked coaches secure before its actual pickup.")
                : FreightPositionCurrent
                ? cut.CanPickup
                    ? "Those cars stand against this train's rear coupler. Confirm coupling before pickup."
                    : ExplainFreight(cut.Reason)
                : "Refresh switching to check where those cars stand relative to this train's rear coupler."
            : "Select cars standing with no engine to review them and whether they can be picked up.";

    public string[] SelectedFreightCutCars
        => SelectedFreightCut is { } selected ? [.. selected.Cut.Cars.Select(EquipmentTitle)] : [];
    /// <summary>
    /// Any action other than "setout-cars" is shown as a pickup. Unknown trains, edges and
    /// operators are named by the first eight hex digits of their id.
    /// </summary>
    public string[] FreightMoveLines =>
        freight is null
            ? []
            : [.. freight.Moves.Select(move =>
                move.Sequence.ToString(CultureInfo.InvariantCulture) + ". " +
                (move.Action == "setout-cars" ? "Set out " : "Picked up ") +
                move.CarIds.Length.ToString(CultureInfo.InvariantCulture) +
                " cars · " +
                (Trains.FirstOrDefault(train => train.TrainId == move.TrainId)?.Name ?? "Train " + move.TrainId.ToString("N")[..8]) +
                " · " + (move.OperatorId == Context.Account.UserId ? "You" : "Operator " + move.OperatorId.ToString("N")[..8]) +
                " · " + (move.SessionId == session?.SessionId ? "Current session" : "Earlier session") +
                " · " + (PlacementEdges.FirstOrDefault(edge => edge.EdgeId == move.EdgeId)?.Name ?? "Track " + move.EdgeId.ToString("N")[..8]) +
                " at " + move.OffsetMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm" +
                (move.Remainder is { } remainder
                    ? " · " + remainder.CarIds.Length + " cars remain, " +
                      remainder.LengthMm.ToString("0.##", CultureInfo.InvariantCulture) + " mm"
                    : ""))];

    /// <summary>
    /// Pattern precedence makes this Status is ("running" or "paused").
    /// </summary>
    public bool CanReadFreight
        => Active && observed && !IsBusy && session!.Status is "running" or "paused" && SelectedTrain is not null;

    /// <summary>
    /// The freight data must belong to the current session and the selected train, in addition to
    /// the position, stop and work checks.
    /// </summary>
    public bool CanSwitchFreight
        => CanReadFreight && freight is { CanSwitch: true } &&
           freight.SessionId == session!.SessionId &&
           freight.TrainId == SelectedTrain!.TrainId &&
           FreightPositionCurrent && FreightTrainStopped && !FreightTrainHasWork;

    /// <summary>
    /// The cut length must be positive, at most 1,000,000, and strictly below the full train
    /// length. For a 2400 mm train, a 2400 mm cut is rejected.
    /// </summary>
    public bool CanSetoutFreight
        => CanSwitchFreight && ValidFreightTailCount &&
           FreightCutLength is > 0 and <= 1000000 and { } length &&
           (double)length < freight!.LengthMm &&
           FreightUncoupledConfirmed;

    /// <summary>
    /// The selected cut must still be in FreightCuts and none of its chosen cars may be
    /// industry-held. A partial pickup also needs a measured length strictly below the cut's
    /// length.
    /// </summary>
    public bool CanPickupFreight
        => CanSwitchFreight && SelectedFreightCut is { Cut.CanPickup: true } selected &&
           FreightCuts.Contains(selected) &&
           ValidFreightPickupCount &&
           FreightCoupledConfirmed &&
           !(FreightSelectedPickupIds.IsEmpty
                ? selected.Cut.Cars.Select(car => car.RollingStockId)
                : FreightSelectedPickupIds).Any(IndustryCarHeld) &&
           (!FreightPickupIsPartial || FreightPickupLength is > 0 and { } length && (double)length < selected.Cut.LengthMm);
}
