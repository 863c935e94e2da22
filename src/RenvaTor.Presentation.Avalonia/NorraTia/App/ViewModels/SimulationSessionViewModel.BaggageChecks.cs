/*
 * Keeps the passenger planning selections in step with the current session and conductor job, and
 * holds the baggage selection state and the rules that enable each baggage command.
 * NotifyPassenger rebuilds the passenger choice lists, restores earlier selections by id, raises
 * change notifications for the dependent properties and commands, and then refreshes coaches,
 * station passengers and baggage in turn. Baggage setters call back into NotifyBaggage. The
 * baggage Can* properties combine the actions the work allows, assignment to the signed-in user,
 * and local input checks.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.Collections.Immutable;
using System.Linq;
using System.Security.Cryptography;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    private void NotifyPassenger()
    {
        // Re-entry guard: raising property changes below can reach selection setters that call
        // back here, so a nested call returns at once.
        if (notifyingPassenger) return;
        notifyingPassenger = true;
        try
        {
            // The scope is the pair of session and selected job ids, and is null unless the scope
            // is current, a session exists and a job is selected.
            var scope = ScopeCurrent && session is not null && SelectedConductorJob is { } job
                ? ((Guid SessionId, Guid JobId)?)(session.SessionId, job.ConductorJobId)
                : null;
            // On a scope change every selection and typed field is cleared before the draft is
            // reloaded, so no value from the previous job survives into the new one.
            if (scope != passengerScope)
            {
                passengerScope = scope;
                passengerUnit = null;
                passengerCapacityRow = null;
                passengerDraftGroup = null;
                passengerGroup = null;
                passengerBoardStop = null;
                passengerAlightStop = null;
                passengerSeats = null;
                passengerCount = null;
                passengerName = "";
                passengerMessage = "";
                LoadPassengerDraft();
            }
            else if (!passengerDirty)
            {
                // Within the same scope the draft is reloaded only while the user has no unsaved
                // edits, so pending changes are not overwritten.
                LoadPassengerDraft();
            }

            // Only non-locomotive equipment can carry passengers; with no selected job the list
            // becomes empty.
            Replace(PassengerUnits, SelectedConductorJob?.Equipment
                .Where(car => !car.IsLocomotive)
                .Select(car => new SimulationInspectionChoice(car.RollingStockId, EquipmentTitle(car))).ToArray() ??
                Array.Empty<SimulationInspectionChoice>());
            // Each selection is re-found by id in the rebuilt list because the choice objects are
            // new instances; if the old id is gone the unit falls back to the first entry.
            passengerUnit = PassengerUnits.FirstOrDefault(row => row.Id == passengerUnit?.Id) ?? PassengerUnits.FirstOrDefault();
            Replace(PassengerStops, SelectedConductorJob?.Stops.OrderBy(stop => stop.LegIndex).ToArray() ??
                Array.Empty<SimulationConductorStop>());
            // Stops match on LegIndex and have no fallback, so a stop missing from the new list
            // leaves the selection null.
            passengerBoardStop = PassengerStops.FirstOrDefault(stop => stop.LegIndex == passengerBoardStop?.LegIndex);
            passengerAlightStop = PassengerStops.FirstOrDefault(stop => stop.LegIndex == passengerAlightStop?.LegIndex);
            Replace(PassengerCapacityRows, passengerCapacityDraft.Select(row => new SimulationInspectionChoice(
                row.RollingStockId, $"{PassengerEquipmentName(row.RollingStockId)} · {row.Seats} seats")).ToArray());
            // Capacity rows and draft groups fall back to the last entry rather than the first,
            // while units and groups fall back to the first.
            passengerCapacityRow = PassengerCapacityRows.FirstOrDefault(row => row.Id == passengerCapacityRow?.Id) ??
                PassengerCapacityRows.LastOrDefault();
            Replace(PassengerDraftGroups, passengerGroupDraft.Select(group => new SimulationInspectionChoice(
                group.GroupId, PassengerGroupTitle(group))).ToArray());
            passengerDraftGroup = PassengerDraftGroups.FirstOrDefault(row => row.Id == passengerDraftGroup?.Id) ?? PassengerDraftGroups.LastOrDefault();
            Replace(PassengerGroups, PassengerWork?.Groups.Select(row => new SimulationInspectionChoice(
                row.Group.GroupId, PassengerProgressTitle(row))).ToArray() ?? Array.Empty<SimulationInspectionChoice>());
            passengerGroup = PassengerGroups.FirstOrDefault(row => row.Id == passengerGroup?.Id) ?? PassengerGroups.FirstOrDefault();

            // Each name here is raised even if unchanged, because the Can* and summary properties
            // are computed from the fields just reset.
            foreach (var name in new[] { nameof(PassengerUnit), nameof(PassengerCapacityRow),
                nameof(PassengerDraftGroup), nameof(PassengerGroup), nameof(PassengerBoardStop), nameof(PassengerAlightStop),
                nameof(PassengerSeats), nameof(PassengerCount), nameof(PassengerName),
                nameof(HasPassengerWork), nameof(CanEditPassengerPlan),
                nameof(CanAddPassengerCapacity), nameof(CanRemovePassengerCapacity),
                nameof(CanAddPassengerGroup), nameof(CanRemovePassengerGroup), nameof(CanSavePassengerPlan),
                nameof(CanBoardPassengerGroup), nameof(CanAlightPassengerGroup), nameof(CanClearPassengerPlatform),
                nameof(HasMixedConductorWork), nameof(CanSecurePassengerPlatformForSwitching),
                nameof(PassengerSwitchingStatus), nameof(MixedConductorWorkSummary),
                nameof(PassengerRetainedEquipment), nameof(PassengerMessage),
                nameof(PassengerSummary), nameof(PassengerStopStatus), nameof(PassengerPlanReason),
                nameof(PassengerDraftStatus),
                nameof(PassengerManifestLines), nameof(PassengerSavedCapacity), nameof(PassengerClearedStops) })
                OnPropertyChanged(name);
            foreach (var command in new[] { AddPassengerCapacityCommand, RemovePassengerCapacityCommand,
                AddPassengerGroupCommand, RemovePassengerGroupCommand,
                ReloadPassengerPlanCommand })
                command.NotifyCanExecuteChanged();
            foreach (var command in new[] { SavePassengerPlanCommand, BoardPassengerGroupCommand,
                AlightPassengerGroupCommand, ClearPassengerPlatformCommand,
                SecurePassengerPlatformForSwitchingCommand })
                command.NotifyCanExecuteChanged();
        }
        finally { notifyingPassenger = false; }
        // These run after the guard is released so that their own notifications do not meet a set
        // notifyingPassenger flag.
        NotifyPassengerCoaches();
        NotifyStationPassenger();
        NotifyBaggage();
    }

    public ObservableCollection<SimulationInspectionChoice> BaggageCapacityUnits { get; } = new();
    public ObservableCollection<SimulationInspectionChoice> BaggageCapacityRows { get; } = new();
    public ObservableCollection<SimulationInspectionChoice> BaggageTickets { get; } = new();
    public ObservableCollection<SimulationInspectionChoice> BaggageChecks { get; } = new();
    public ObservableCollection<SimulationInspectionChoice> BaggageUnits { get; } = new();
    /// <summary>
    /// Selection setters are ignored while NotifyBaggage is rebuilding the lists, so replacing a
    /// collection cannot push a stale selection back in.
    /// </summary>
    public SimulationInspectionChoice? BaggageCapacityUnit {
        get => baggageCapacityUnit;
        set { if (!notifyingBaggage && SetProperty(ref baggageCapacityUnit, value)) NotifyBaggage(); }
    }
    public SimulationInspectionChoice? BaggageCapacityRow {
        get => baggageCapacityRow;
        set { if (!notifyingBaggage && SetProperty(ref baggageCapacityRow, value)) NotifyBaggage(); }
    }
    public SimulationInspectionChoice? BaggageTicket {
        get => baggageTicket;
        set { if (!notifyingBaggage && SetProperty(ref baggageTicket, value)) NotifyBaggage(); }
    }
    public SimulationInspectionChoice? BaggageCheck {
        get => baggageCheck;
        set { if (!notifyingBaggage && SetProperty(ref baggageCheck, value)) NotifyBaggage(); }
    }
    public SimulationInspectionChoice? BaggageUnit {
        get => baggageUnit;
        set { if (!notifyingBaggage && SetProperty(ref baggageUnit, value)) NotifyBaggage(); }
    }
    /// <summary>
    /// Typed values have no guard: each change re-runs NotifyBaggage so the Can* properties update
    /// as the user types.
    /// </summary>
    public decimal? BaggageMaximumPieces {
        get => baggageMaximumPieces;
        set { if (SetProperty(ref baggageMaximumPieces, value)) NotifyBaggage(); }
    }
    public decimal? BaggagePieces {
        get => baggagePieces;
        set { if (SetProperty(ref baggagePieces, value)) NotifyBaggage(); }
    }
    public string BaggageCheckNumber {
        get => baggageCheckNumber;
        // A null string from the binding is stored as empty, so the Trim calls below never see
        // null.
        set { if (SetProperty(ref baggageCheckNumber, value ?? "")) NotifyBaggage(); }
    }
    public string BaggageDescription {
        get => baggageDescription;
        set { if (SetProperty(ref baggageDescription, value ?? "")) NotifyBaggage(); }
    }
    public string BaggageEvidence {
        get => baggageEvidence;
        set { if (SetProperty(ref baggageEvidence, value ?? "")) NotifyBaggage(); }
    }
    public string BaggagePresentedCheckNumber {
        get => baggagePresentedCheckNumber;
        set { if (SetProperty(ref baggagePresentedCheckNumber, value ?? "")) NotifyBaggage(); }
    }
    /// <summary>
    /// Baggage work hangs off the passenger work and is null whenever there is no passenger work.
    /// </summary>
    public SimulationBaggageWork? BaggageWork => PassengerWork?.Baggage;
    public bool HasBaggageWork => BaggageWork is not null;
    /// <summary>
    /// The current item and unit are looked up by the selected choice id; with no selection both
    /// are null.
    /// </summary>
    private SimulationBaggageItem? CurrentBaggageItem => BaggageWork?.Items
        .FirstOrDefault(row => row.Check.CheckId == BaggageCheck?.Id);
    private SimulationBaggageLocation? CurrentBaggageUnit => BaggageWork?.Locations
        .FirstOrDefault(row => row.Equipment.RollingStockId == BaggageUnit?.Id);
    /// <summary>
    /// The ticket book is the first one that contains the selected ticket, and the source ticket is
    /// then read from that book.
    /// </summary>
    private SimulationTicketBookWork? BaggageTicketBook => PassengerWork?.TicketBooks
        .FirstOrDefault(book => book.Tickets.Any(ticket => ticket.TicketId == BaggageTicket?.Id));
    private SimulationPassengerTicket? BaggageSourceTicket => BaggageTicketBook?.Tickets
        .FirstOrDefault(ticket => ticket.TicketId == BaggageTicket?.Id);
    /// <summary>
    /// Ownership needs the work to be already assigned (no assignment pending) to the signed-in
    /// user's id.
    /// </summary>
    private bool OwnsBaggageWork => BaggageWork is { AssignmentRequired: false, AssignedOperatorId: { } owner }
        && Context.Account.UserId is { } userId && owner == userId;
    /// <summary>
    /// Claim is enabled only while assignment is required; issuing a check skips the ownership
    /// test; every other action needs OwnsBaggageWork. All three also need control rights and the
    /// action in AllowedActions.
    /// </summary>
    private bool BaggageAction(string action) => CanControlOperations &&
        BaggageWork is { } work && work.AllowedActions.Contains(action) && (action == "claim-baggage-work"
            ? work.AssignmentRequired : action == "issue-baggage-check" || OwnsBaggageWork);
    /// <summary>
    /// Accepts whole numbers from 1 to 10,000: 3 passes, while 2.5, 0 and null fail.
    /// </summary>
    private static bool BaggageWholePieces(decimal? value) => value is >= 1 and <= 10_000 &&
        decimal.Truncate(value.Value) == value.Value;
    public bool CanEditBaggageCapacity => CanConductorAction("create-baggage-work") && !HasBaggageWork;
    /// <summary>
    /// Capacity can be edited only before baggage work exists.
    /// </summary>
    public bool CanAddBaggageCapacity => CanEditBaggageCapacity &&
        BaggageCapacityUnit is not null && BaggageCapacityUnits.Contains(BaggageCapacityUnit) &&
        BaggageWholePieces(BaggageMaximumPieces) &&
        (baggageCapacityDraft.Count < 32 || baggageCapacityDraft.Any(row => row.RollingStockId == BaggageCapacityUnit.Id)) &&
        (CargoWork?.Capacity.FirstOrDefault(row => row.RollingStockId == BaggageCapacityUnit.Id) is not
            { MaximumPieces: { } existingPieces } || (decimal)existingPieces == BaggageMaximumPieces);
    public bool CanRemoveBaggageCapacity => CanEditBaggageCapacity && BaggageCapacityRow is not null &&
        BaggageCapacityRows.Contains(BaggageCapacityRow);
    /// <summary>
    /// The full draft must also pass the protocol's plan check before the work can be created.
    /// </summary>
    public bool CanCreateBaggageWork => CanEditBaggageCapacity && SimulationBaggageProtocol.ValidPlan(
        new SimulationBaggagePlan(baggageCapacityDraft.ToImmutableArray()));
    public bool CanClaimBaggageWork => BaggageAction("claim-baggage-work");
    public bool CanReleaseBaggageWork => BaggageAction("release-baggage-work");
    /// <summary>
    /// The ticket's book must be open, held by the signed-in user and not awaiting assignment.
    /// </summary>
    public bool CanIssueBaggageCheck => BaggageAction("issue-baggage-check") &&
        BaggageSourceTicket is { } ticket && BaggageTicketBook is { Stage: "open", AssignmentRequired: false,
            AssignedOperatorId: { } holder } && Context.Account.UserId is { } holderUser && holder == holderUser &&
        !BaggageWork!.Items.Any(row => row.Check.TicketId == ticket.TicketId) &&
        PassengerWork!.Groups.Any(row => row.Group.GroupId == ticket.GroupId && row.Status == "waiting") &&
        !PassengerWork.ClearedStops.Contains(ticket.BoardLegIndex) && BaggageWholePieces(BaggagePieces) &&
        SimulationBaggageProtocol.ValidCheck(
            new SimulationBaggageCheckPlan(BaggageTicketBook.TicketBookId, ticket.TicketId,
                BaggageCheckNumber.Trim(), (int)BaggagePieces!.Value, BaggageDescription.Trim()));
    /// <summary>
    /// Item actions need the selected item to be in the expected stage and the trimmed evidence
    /// text to pass the protocol's text check.
    /// </summary>
    private bool BaggageItemAction(string action, string stage) => BaggageAction(action) &&
        CurrentBaggageItem is { } item && item.Stage == stage &&
        SimulationBaggageProtocol.Text(BaggageEvidence.Trim());
    public bool CanReceiveBaggage => BaggageItemAction("receive-baggage", "checked");
    /// <summary>
    /// Tagging also needs the trimmed number typed in to match the issued check number exactly,
    /// including case.
    /// </summary>
    public bool CanTagBaggage => BaggageItemAction("tag-baggage", "received") &&
        BaggagePresentedCheckNumber.Trim() == CurrentBaggageItem!.Check.CheckNumber;
}
