/*
 * Adds checked-baggage handling to the simulation session view model. It has computed flags that
 * decide when each baggage command may run, read-only text built from the current baggage work
 * (capacity, items, equipment locations, events), and the setup that creates the commands. Two
 * commands edit a local capacity draft and then call NotifyBaggage. Every other command sends a
 * named action through BaggageAsync, and the action names the flags pass to BaggageAction or
 * BaggageItemAction are the same strings the commands send. The flags read BaggageWork,
 * CurrentBaggageUnit, CurrentBaggageItem and the typed evidence or check number.
 */
using System;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
{
    /// <summary>
    /// Handling can begin only on a unit that has a confirmed service stop and whose handling is
    /// still closed. The trimmed evidence text must also pass SimulationBaggageProtocol.Text.
    /// </summary>
    public bool CanBeginBaggageHandling => BaggageAction("begin-baggage-handling")
        && CurrentBaggageUnit is { ServiceLegIndex: not null, HandlingOpen: false }
        && SimulationBaggageProtocol.Text(BaggageEvidence.Trim());
    /// <summary>
    /// The null-forgiving reads of CurrentBaggageItem and BaggageWork come after BaggageItemAction
    /// in the &amp;&amp; chain, so that order matters. The unit must be open at the check's origin
    /// leg and must have a declared capacity row. Example: a check whose origin leg is 2 loads into
    /// a unit open at leg 2, but not into one at leg 3.
    /// </summary>
    public bool CanLoadBaggage => BaggageItemAction("load-baggage", "tagged")
        && CurrentBaggageUnit is { HandlingOpen: true } unit && unit.ServiceLegIndex == CurrentBaggageItem!.Check.OriginLegIndex
        && BaggageWork!.Capacity.Any(capacity => capacity.RollingStockId == unit.Equipment.RollingStockId);
    /// <summary>
    /// Looks up the equipment that holds the item, not CurrentBaggageUnit. That equipment's
    /// location must be open at the check's destination leg.
    /// </summary>
    public bool CanUnloadBaggage => BaggageItemAction("unload-baggage", "loaded")
        && BaggageWork!.Locations.Any(row => row.Equipment.RollingStockId == CurrentBaggageItem!.RollingStockId
            && row.HandlingOpen && row.ServiceLegIndex == CurrentBaggageItem.Check.DestinationLegIndex);
    /// <summary>
    /// Securing is blocked while this equipment still carries a loaded item whose destination is
    /// this stop. Loaded items bound for later stops do not block it.
    /// </summary>
    public bool CanSecureBaggage => BaggageAction("secure-baggage-equipment") && CurrentBaggageUnit is { HandlingOpen: true }
        && CurrentBaggageUnit.ServiceLegIndex is not null && !BaggageWork!.Items.Any(row =>
            row.Stage == "loaded" && row.RollingStockId == CurrentBaggageUnit!.Equipment.RollingStockId &&
            row.Check.DestinationLegIndex == CurrentBaggageUnit.ServiceLegIndex)
        && SimulationBaggageProtocol.Text(BaggageEvidence.Trim());
    /// <summary>
    /// The trimmed presented number must equal the check number exactly, using ordinal,
    /// case-sensitive string equality.
    /// </summary>
    public bool CanDeliverBaggage => BaggageItemAction("claim-checked-baggage", "unloaded")
        && BaggagePresentedCheckNumber.Trim() == CurrentBaggageItem!.Check.CheckNumber;
    /// <summary>
    /// A null BaggageWork means nothing has been declared yet. Otherwise the text depends on
    /// whether OwnsBaggageWork is true and, if not, on whether any operator is assigned.
    /// </summary>
    public string BaggageAssignment => BaggageWork is null
        ? "Declare baggage or combine-car piece capacity before departure. Seats are a separate passenger declaration."
        : OwnsBaggageWork
            ? "Baggage Handler: assigned to you. Ticket Agent book ownership remains separate."
            : BaggageWork.AssignedOperatorId is null
                ? "Baggage Handler assignment available."
                : "Baggage Handler: assigned to another operator.";
    /// <summary>
    /// Piece counts are summed for checked, loaded and awaiting claim, but delivered counts checks.
    /// Example: checks of 3 and 2 pieces, one loaded and one claimed, give "5 checked pieces; 3
    /// loaded; 0 awaiting claim; 1 checks delivered."
    /// </summary>
    public string BaggageSummary => BaggageWork is null
        ? "Checked baggage has not been declared for this trip."
        : $"{BaggageWork.Items.Sum(row => row.Check.Pieces)} checked pieces; {BaggageWork.Items.Where(row => row.Stage == "loaded").Sum(row => row.Check.Pieces)} loaded; {BaggageWork.Items.Where(row => row.Stage == "unloaded").Sum(row => row.Check.Pieces)} awaiting claim; {BaggageWork.Items.Count(row => row.Stage == "claimed")} checks delivered. {BaggageWork.Handling.Count(row => row.Open)} handling areas open.";
    /// <summary>
    /// The hint says the book can issue a check only when its stage is "open" and it is assigned to
    /// the current account. In every other case it points to the station desk.
    /// </summary>
    public string BaggageTicketDetail => BaggageSourceTicket is not { } ticket
        ? "Choose an existing passenger ticket. No baggage count or payment is assumed."
        : $"{TicketGroupName(ticket.GroupId)}: {ticket.Count} ticketed passengers · {PassengerStopName(ticket.BoardLegIndex)} to {PassengerStopName(ticket.AlightLegIndex)}. {(BaggageTicketBook?.Stage == "open" && BaggageTicketBook.AssignedOperatorId is { } bookOperator && bookOperator == Context.Account.UserId ? "Your Ticket Agent book can issue a check." : "Take the open Ticket Agent book assignment in the station desk to issue a check.")}";
    public string BaggageCheckDetail => CurrentBaggageItem is not { } item
        ? "Select a saved baggage check to review custody and work."
        : $"Check {item.Check.CheckNumber} · {TicketGroupName(item.Check.GroupId)} · {item.Check.Pieces} pieces: {item.Check.Description}. {PassengerStopName(item.Check.OriginLegIndex)} to {PassengerStopName(item.Check.DestinationLegIndex)}. {BaggageCustody(item)}";
    /// <summary>
    /// Maps each custody stage to a phrase. An unrecognised stage is shown raw after "Custody:".
    /// </summary>
    private string BaggageCustody(SimulationBaggageItem item) => item.Stage switch
    {
        "checked" => "Check issued; baggage has not been received.",
        "received" => "Received at the origin station; tagging remains.",
        "tagged" => "Tagged at the origin station; loading remains.",
        "loaded" => $"In {BaggageEquipmentName(item.RollingStockId)}.",
        "unloaded" => "At the destination station, awaiting the matching claim check.",
        "claimed" => "Delivered against the matching claim check.",
        _ => "Custody: " + item.Stage
    };
    /// <summary>
    /// Resolves a name in this order: a baggage-work location, then the selected conductor job's
    /// equipment, then fixed text.
    /// </summary>
    private string BaggageEquipmentName(Guid? id) => BaggageWork?.Locations.FirstOrDefault(row => row.Equipment.RollingStockId == id) is { } location
        ? EquipmentTitle(location.Equipment)
        : SelectedConductorJob?.Equipment.FirstOrDefault(row => row.RollingStockId == id) is { } observed
            ? EquipmentTitle(observed)
            : "Retained baggage equipment";
    /// <summary>
    /// Single means each location's rolling stock needs exactly one capacity row, or building the
    /// line throws. For position, a parked cut wins first, then the selected job's train, otherwise
    /// "Observed train". With no baggage work the result is an empty array.
    /// </summary>
    public string[] BaggageLocationLines => BaggageWork?.Locations.Select(row =>
        $"{EquipmentTitle(row.Equipment)} · {row.LoadedPieces} / {BaggageWork.Capacity.Single(capacity => capacity.RollingStockId == row.Equipment.RollingStockId).MaximumPieces} pieces · {(row.CutId is not null ? "Parked cut" : row.TrainId == SelectedConductorJob?.TrainId ? "Attached to trip train" : "Observed train")}{(row.ServiceLegIndex is int stop ? " at " + PassengerStopName(stop) : " · no service location confirmed")} · {(row.HandlingOpen ? "Handling open: movement protected" : "Handling closed")} · containing body: {PassengerFootprintTitle(row.Footprint)}").ToArray() ?? [];
    /// <summary>
    /// Both the service stop and the handling state are reported, because beginning, loading and
    /// securing each depend on them.
    /// </summary>
    public string BaggageUnitStatus => CurrentBaggageUnit is { } row ?
        $"{EquipmentTitle(row.Equipment)}: {(row.ServiceLegIndex is int stop ? PassengerStopName(stop) : "No service stop confirmed")}. {(row.HandlingOpen ? "Handling is open. Explicitly secure this equipment before movement." : "Handling is closed. Begin handling before loading or unloading.")}"
        : "Choose the actual baggage unit before opening handling or loading.";
    /// <summary>
    /// A presented check number that is not the chosen check's, while it waits to be tagged or
    /// delivered, is said in the words of the backend's mismatch refusal, as Tag and Deliver hold.
    /// </summary>
    public string BaggageReason => ExplainBaggage(CurrentBaggageItem is { Stage: "received" or "unloaded" } item
        && BaggagePresentedCheckNumber.Trim() is { Length: > 0 } presented && presented != item.Check.CheckNumber ? "simulation_baggage_claim_check_mismatch" : BaggageWork?.Reason);
    public string BaggageMessage => baggageMessage;
    /// <summary>
    /// Each event is labelled against the current account and the current session. The check comes
    /// from the event itself, else from the items by its id, else "retained".
    /// </summary>
    public string[] BaggageHistory => BaggageWork?.Events.Select(entry =>
        $"{BaggageActionTitle(entry.Kind)} · {(entry.OperatorId == Context.Account.UserId ? "You" : "Another operator")} · {(entry.SessionId == session?.SessionId ? "Current session" : "Earlier session")}{(entry.Check is { } check ? $" · check {check.CheckNumber}: {check.Pieces} pieces" : entry.CheckId is { } id ? $" · check {BaggageWork.Items.FirstOrDefault(row => row.Check.CheckId == id)?.Check.CheckNumber ?? "retained"}" : "")}{(entry.RollingStockId is { } equipment ? $" · {BaggageEquipmentName(equipment)}" : "")}{(entry.Evidence is null ? "" : " · " + entry.Evidence)}").ToArray() ?? [];

    /// <summary>
    /// These command properties stay null until InitializeBaggage assigns them.
    /// </summary>
    public CommunityToolkit.Mvvm.Input.RelayCommand AddBaggageCapacityCommand { get; private set; } = null!;
    public CommunityToolkit.Mvvm.Input.RelayCommand RemoveBaggageCapacityCommand { get; private set; } = null!;
    public AsyncRelayCommand CreateBaggageWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ClaimBaggageWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand ReleaseBaggageWorkCommand { get; private set; } = null!;
    public AsyncRelayCommand IssueBaggageCheckCommand { get; private set; } = null!;
    public AsyncRelayCommand ReceiveBaggageCommand { get; private set; } = null!;
    public AsyncRelayCommand TagBaggageCommand { get; private set; } = null!;
    public AsyncRelayCommand BeginBaggageHandlingCommand { get; private set; } = null!;
    public AsyncRelayCommand LoadBaggageCommand { get; private set; } = null!;
    public AsyncRelayCommand UnloadBaggageCommand { get; private set; } = null!;
    public AsyncRelayCommand SecureBaggageCommand { get; private set; } = null!;
    public AsyncRelayCommand DeliverBaggageCommand { get; private set; } = null!;
    /// <summary>
    /// Builds every baggage command and pairs each one with the eligibility property it uses as
    /// CanExecute.
    /// </summary>
    private void InitializeBaggage()
    {
        // Removes any draft row for the same unit before adding, which keeps one row per unit.
        // Example: a draft holding unit A at 20, then adding A at 30, ends with a single A row at
        // 30. The entered maximum is cleared through its field, and NotifyBaggage then refreshes
        // the dependent state.
        AddBaggageCapacityCommand = new(() => { baggageCapacityDraft.RemoveAll(row => row.RollingStockId == BaggageCapacityUnit!.Id); baggageCapacityDraft.Add(new(BaggageCapacityUnit!.Id, (int)BaggageMaximumPieces!.Value)); baggageMaximumPieces = null; NotifyBaggage(); }, () => CanAddBaggageCapacity);
        // Removes the draft row for the selected capacity row's unit, then refreshes through
        // NotifyBaggage.
        RemoveBaggageCapacityCommand = new(() => { baggageCapacityDraft.RemoveAll(row => row.RollingStockId == BaggageCapacityRow!.Id); NotifyBaggage(); }, () => CanRemoveBaggageCapacity);
        // Each async command passes one action string to BaggageAsync. Its guard is the matching
        // Can... property.
        CreateBaggageWorkCommand = new(() => BaggageAsync("create-baggage-work"), () => CanCreateBaggageWork);
        ClaimBaggageWorkCommand = new(() => BaggageAsync("claim-baggage-work"), () => CanClaimBaggageWork);
        ReleaseBaggageWorkCommand = new(() => BaggageAsync("release-baggage-work"), () => CanReleaseBaggageWork);
        IssueBaggageCheckCommand = new(() => BaggageAsync("issue-baggage-check"), () => CanIssueBaggageCheck);
        ReceiveBaggageCommand = new(() => BaggageAsync("receive-baggage"), () => CanReceiveBaggage);
        TagBaggageCommand = new(() => BaggageAsync("tag-baggage"), () => CanTagBaggage);
        BeginBaggageHandlingCommand = new(() => BaggageAsync("begin-baggage-handling"), () => CanBeginBaggageHandling);
        LoadBaggageCommand = new(() => BaggageAsync("load-baggage"), () => CanLoadBaggage);
        UnloadBaggageCommand = new(() => BaggageAsync("unload-baggage"), () => CanUnloadBaggage);
        SecureBaggageCommand = new(() => BaggageAsync("secure-baggage-equipment"), () => CanSecureBaggage);
        DeliverBaggageCommand = new(() => BaggageAsync("claim-checked-baggage"), () => CanDeliverBaggage);
    }
}
