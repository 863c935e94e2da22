/*
 * Keeps the baggage and station-cargo parts of the trip screen in step with the selected conductor
 * job and the current session. Selection and input setters call back into NotifyBaggage or
 * NotifyStationCargo, which rebuild the choice lists and raise change events for every dependent
 * property and command. The Can* getters work out from the job's saved work, its AllowedActions,
 * the user's assignment and the draft inputs whether each command is enabled. The two explain
 * methods turn action codes and server reasons into text for the history and messages.
 */
using CommunityToolkit.Mvvm.ComponentModel; using CommunityToolkit.Mvvm.Input; using RenvaTor.Runtime.Contracts; using System; using System.Collections.ObjectModel; using System.Linq; namespace NorraTia.App.ViewModels; public sealed partial class SimulationSessionViewModel : ObservableObject, IAsyncDisposable
 {
     /// <summary>
     /// Resets drafts when the job scope changes, rebuilds the five baggage choice lists, then
     /// tells bindings and commands that everything derived from them may have changed.
     /// </summary>
     void NotifyBaggage()
     {
         // Raising property changes can make a binding write a property that calls back here, and
         // this guard makes such a nested call return at once.
         if(notifyingBaggage) return;
         notifyingBaggage = true;
         try
         {
             // The scope is the session id paired with the conductor job id, or null when the
             // scope is not current or either one is missing.
             var v = ScopeCurrent && session != null && SelectedConductorJob != null
                 ? ((Guid, Guid)?)(session.SessionId, SelectedConductorJob.ConductorJobId)
                 : null;
             // Nullable tuples compare by value, so picking another job (or losing the session)
             // counts as a change, while refreshing the same job keeps the drafts.
             if(v != baggageScope)
             {
                 baggageScope = v;
                 // Each draft row and input belongs to one job, so they are all cleared here and
                 // nothing entered for one job can be sent under another.
                 baggageCapacityDraft.Clear();
                 baggageCapacityUnit = baggageCapacityRow = baggageTicket = baggageCheck = baggageUnit = null;
                 baggageMaximumPieces = baggagePieces = null;
                 baggageCheckNumber = baggageDescription = baggageEvidence = baggagePresentedCheckNumber = baggageMessage = "";
             }
             // Locomotives are left out, so only the job's other equipment can get a baggage
             // capacity.
             ReplaceChoices(BaggageCapacityUnits, SelectedConductorJob is null ? [] : SelectedConductorJob.Equipment.Where(r => !r.IsLocomotive).Select(r => new SimulationInspectionChoice(r.RollingStockId, EquipmentTitle(r))), ref baggageCapacityUnit);
             // Each draft row shows the equipment name and its limit, for example "name · 40
             // pieces", and the selection is passed by ref so the helper writes the backing field
             // and skips the setter.
             ReplaceChoices(BaggageCapacityRows, baggageCapacityDraft.Select(r => new SimulationInspectionChoice(r.RollingStockId, BaggageEquipmentName(r.RollingStockId) + " · " + r.MaximumPieces + " pieces")), ref baggageCapacityRow);
             // Tickets from all ticket books go into one flat list, each labelled with its group
             // and its boarding and alighting stops.
             ReplaceChoices(BaggageTickets, PassengerWork is null ? [] : PassengerWork.TicketBooks.SelectMany(book => book.Tickets.Select(ticket => new SimulationInspectionChoice(ticket.TicketId, TicketGroupName(ticket.GroupId) + " · " + PassengerStopName(ticket.BoardLegIndex) + " to " + PassengerStopName(ticket.AlightLegIndex)))), ref baggageTicket);
             // Each saved check shows its number, group, piece count and current stage.
             ReplaceChoices(BaggageChecks, BaggageWork is null ? [] : BaggageWork.Items.Select(row => new SimulationInspectionChoice(row.Check.CheckId, "Check " + row.Check.CheckNumber + " · " + TicketGroupName(row.Check.GroupId) + " · " + row.Check.Pieces + " pieces · " + row.Stage)), ref baggageCheck);
             ReplaceChoices(BaggageUnits, BaggageWork is null ? [] : BaggageWork.Locations.Select(row => new SimulationInspectionChoice(row.Equipment.RollingStockId, EquipmentTitle(row.Equipment))), ref baggageUnit);
             // The Can* and detail properties are computed getters with no backing field, so they
             // must be raised by name here or the view keeps showing stale values.
             foreach(var property in new[]{nameof(BaggageCapacityUnit),nameof(BaggageCapacityRow),nameof(BaggageTicket),nameof(BaggageCheck),nameof(BaggageUnit),nameof(BaggageMaximumPieces),nameof(BaggagePieces),nameof(BaggageCheckNumber),nameof(BaggageDescription),nameof(BaggageEvidence),nameof(BaggagePresentedCheckNumber),nameof(HasBaggageWork),nameof(BaggageWork),nameof(CanEditBaggageCapacity),nameof(CanAddBaggageCapacity),nameof(CanRemoveBaggageCapacity),nameof(CanCreateBaggageWork),nameof(CanClaimBaggageWork),nameof(CanReleaseBaggageWork),nameof(CanIssueBaggageCheck),nameof(CanReceiveBaggage),nameof(CanTagBaggage),nameof(CanBeginBaggageHandling),nameof(CanLoadBaggage),nameof(CanUnloadBaggage),nameof(CanSecureBaggage),nameof(CanDeliverBaggage),nameof(BaggageAssignment),nameof(BaggageSummary),nameof(BaggageTicketDetail),nameof(BaggageCheckDetail),nameof(BaggageLocationLines),nameof(BaggageUnitStatus),nameof(BaggageReason),nameof(BaggageMessage),nameof(BaggageHistory)})OnPropertyChanged(property);
             // Commands cache CanExecute, so each one is asked to query it again after the state
             // changes above.
             foreach(var command in new[]{AddBaggageCapacityCommand,RemoveBaggageCapacityCommand})command.NotifyCanExecuteChanged();
             foreach(var command in new[]{CreateBaggageWorkCommand,ClaimBaggageWorkCommand,ReleaseBaggageWorkCommand,IssueBaggageCheckCommand,ReceiveBaggageCommand,TagBaggageCommand,BeginBaggageHandlingCommand,LoadBaggageCommand,UnloadBaggageCommand,SecureBaggageCommand,DeliverBaggageCommand})command.NotifyCanExecuteChanged();
         }
         finally{notifyingBaggage=false;}
     }
     /// <summary>
     /// Maps action codes to the titles shown in the history, and any code not listed gets a
     /// generic title.
     /// </summary>
     internal static string BaggageActionTitle(string action) => action switch
     {
         "create-baggage-work" => "Baggage capacity declared",
         "claim-baggage-work" => "Baggage Handler assignment accepted",
         "release-baggage-work" => "Baggage Handler assignment released",
         "issue-baggage-check" => "Baggage check issued",
         "receive-baggage" => "Baggage received",
         "tag-baggage" => "Baggage tag matched",
         "begin-baggage-handling" => "Equipment handling opened",
         "load-baggage" => "Baggage loaded",
         "unload-baggage" => "Baggage unloaded",
         "secure-baggage-equipment" => "Baggage equipment secured",
         "claim-checked-baggage" => "Baggage delivered against matching check",
         _ => "Baggage action recorded"
     };

     /// <summary>
     /// Arms are tested in order and the first substring match wins, so a reason holding both
     /// "check" and "capacity" gets the check text. The null arm comes first, so the Contains calls
     /// never run on null.
     /// </summary>
     internal static string ExplainBaggage(string reason) => reason switch
     {
         null => "",
         "simulation_payload_invalid" => "The saved baggage receipt could not be verified. Refresh trip work before choosing again.",
         _ when reason.Contains("check", StringComparison.Ordinal) => "Select the saved baggage check and enter its exact presented check number when tagging or handing over baggage.",
         _ when reason.Contains("capacity", StringComparison.Ordinal) => "Check the selected equipment's declared allowance and all loaded baggage, mail and express. Shared-car declarations must match. Seating does not grant baggage capacity.",
         _ when reason.Contains("ticket", StringComparison.Ordinal) => "Use an existing passenger ticket and the current independent Ticket Agent book assignment to issue baggage checks.",
         _ when reason.Contains("handling", StringComparison.Ordinal) => "Begin handling at the equipment's actual service location before loading or unloading. Explicitly secure it before movement.",
         _ when reason.Contains("assignment", StringComparison.Ordinal) => "Take the current Baggage Handler assignment. Issuing checks uses the independent Ticket Agent book assignment.",
         _ when reason.Contains("location", StringComparison.Ordinal) || reason.Contains("stop", StringComparison.Ordinal) => "The actual baggage unit must be at the required service stop. Review its observed attached or parked location.",
         _ => "Review the saved baggage check, custody, actual equipment location and available actions, then refresh before choosing again."
     };
 /// <summary>
 /// The unit labels follow CargoKind: "Storage mail" gives sack or pouch, "Express" gives parcel or
 /// crate, and any other kind gives an empty list.
 /// </summary>
 public ObservableCollection<SimulationInspectionChoice>CargoCapacityUnits{get;}=[];public ObservableCollection<SimulationInspectionChoice>CargoCapacityRows{get;}=[];public ObservableCollection<SimulationInspectionChoice>CargoDraftRows{get;}=[];public ObservableCollection<SimulationInspectionChoice>CargoItems{get;}=[];public ObservableCollection<SimulationInspectionChoice>CargoUnits{get;}=[];public ObservableCollection<SimulationInspectionChoice>ServiceCuts{get;}=[];public ObservableCollection<SimulationConductorStop>CargoStops{get;}=[];public string[]CargoKinds{get;}=["Storage mail","Express"];static readonly string[]MailUnitLabels=["sack","pouch"],ExpressUnitLabels=["parcel","crate"];public string[]CargoUnitLabels=>CargoKind=="Storage mail"?MailUnitLabels:CargoKind=="Express"?ExpressUnitLabels:[];
 /// <summary>
 /// While notifyingCargo is set, writes coming back from the list rebuild are dropped, and
 /// NotifyStationCargo runs only when SetProperty reports a real change.
 /// </summary>
 public SimulationInspectionChoice?CargoCapacityUnit{get=>cargoCapacityUnit;set{if(!notifyingCargo&&SetProperty(ref cargoCapacityUnit,value))NotifyStationCargo();}}public SimulationInspectionChoice?CargoCapacityRow{get=>cargoCapacityRow;set{if(!notifyingCargo&&SetProperty(ref cargoCapacityRow,value))NotifyStationCargo();}}public SimulationInspectionChoice?CargoDraftRow{get=>cargoDraftRow;set{if(!notifyingCargo&&SetProperty(ref cargoDraftRow,value))NotifyStationCargo();}}public SimulationInspectionChoice?CargoItem{get=>cargoItem;set{if(!notifyingCargo&&SetProperty(ref cargoItem,value))NotifyStationCargo();}}public SimulationInspectionChoice?CargoUnit{get=>cargoUnit;set{if(!notifyingCargo&&SetProperty(ref cargoUnit,value))NotifyStationCargo();}}public SimulationInspectionChoice?ServiceCut{get=>serviceCut;set{if(!notifyingCargo&&SetProperty(ref serviceCut,value))NotifyStationCargo();}}
 /// <summary>
 /// A unit label is valid for only one kind, so changing the kind clears the stored label through
 /// its field, and the single NotifyStationCargo call that follows also covers the label.
 /// </summary>
 public SimulationConductorStop?CargoOrigin{get=>cargoOrigin;set{if(!notifyingCargo&&SetProperty(ref cargoOrigin,value))NotifyStationCargo();}}public SimulationConductorStop?CargoDestination{get=>cargoDestination;set{if(!notifyingCargo&&SetProperty(ref cargoDestination,value))NotifyStationCargo();}}public string CargoKind{get=>cargoKind;set{if(!notifyingCargo&&SetProperty(ref cargoKind,value)){cargoUnitLabel=null;NotifyStationCargo();}}}public string CargoUnitLabel{get=>cargoUnitLabel;set{if(!notifyingCargo&&SetProperty(ref cargoUnitLabel,value))NotifyStationCargo();}}
 /// <summary>
 /// Unlike the selection setters, these input setters skip the notifyingCargo check, and the text
 /// setters turn null into "" so later Trim calls are safe.
 /// </summary>
 public decimal? CargoMaximumPieces{get=>cargoMaximumPieces;set{if(SetProperty(ref cargoMaximumPieces,value))NotifyStationCargo();}}public decimal? CargoPieces{get=>cargoPieces;set{if(SetProperty(ref cargoPieces,value))NotifyStationCargo();}}public decimal? CargoHandledPieces{get=>cargoHandledPieces;set{if(SetProperty(ref cargoHandledPieces,value))NotifyStationCargo();}}public string CargoReference{get=>cargoReference;set{if(SetProperty(ref cargoReference,value??""))NotifyStationCargo();}}public string CargoSender{get=>cargoSender;set{if(SetProperty(ref cargoSender,value??""))NotifyStationCargo();}}public string CargoRecipient{get=>cargoRecipient;set{if(SetProperty(ref cargoRecipient,value??""))NotifyStationCargo();}}public string CargoDescription{get=>cargoDescription;set{if(SetProperty(ref cargoDescription,value??""))NotifyStationCargo();}}public string CargoEvidence{get=>cargoEvidence;set{if(SetProperty(ref cargoEvidence,value??""))NotifyStationCargo();}}public string CargoPresentedReference{get=>cargoPresentedReference;set{if(SetProperty(ref cargoPresentedReference,value??""))NotifyStationCargo();}}public string CargoPresentedRecipient{get=>cargoPresentedRecipient;set{if(SetProperty(ref cargoPresentedRecipient,value??""))NotifyStationCargo();}}public SimulationStationCargoWork? CargoWork=>SelectedConductorJob?.StationCargo;public bool HasCargoWork=>CargoWork is not null;
 /// <summary>
 /// A missing ServiceEquipment gives a null length, which fails the "&gt; 0" pattern. Ownership
 /// means the work needs no claim and has an assigned operator equal to the signed-in user.
 /// </summary>
 public bool HasServiceEquipment=>SelectedConductorJob?.ServiceEquipment?.Locations.Length is >0;SimulationStationCargoProgress? CurrentCargoItem=>CargoWork?.Items.FirstOrDefault(row=>row.Consignment.ConsignmentId==CargoItem?.Id);SimulationServiceEquipmentLocation? CurrentCargoUnit=>SelectedConductorJob?.ServiceEquipment?.Locations.FirstOrDefault(row=>row.Equipment.RollingStockId==CargoUnit?.Id);SimulationServiceParkedCut? CurrentServiceCut=>SelectedConductorJob?.ServiceEquipment?.ParkedCuts.FirstOrDefault(row=>row.CutId==ServiceCut?.Id);bool OwnsCargoWork=>CargoWork is{AssignmentRequired:false,AssignedOperatorId:{} assigned}&&assigned==Context.Account.UserId;
 /// <summary>
 /// Claiming is allowed only while the work still needs an assignment, and every other action needs
 /// this user to own it. Pieces must be whole numbers from 1 to 10,000, so 12 passes while 0, 2.5
 /// and 10,001 fail.
 /// </summary>
 bool CargoAction(string action)=>CanControlOperations&&CargoWork?.AllowedActions.Contains(action)==true&&(action=="claim-station-cargo-work"?CargoWork.AssignmentRequired:OwnsCargoWork);static bool CargoWholePieces(decimal? value)=>value is >=1 and<=10_000&&decimal.Truncate(value.Value)==value.Value;
 /// <summary>
 /// Builds a draft with a new id. The kind label becomes a protocol code, a missing label or stop
 /// becomes "" or leg -2, and pieces that fail the whole-number check become 0, so ValidConsignment
 /// decides whether the draft is usable.
 /// </summary>
 SimulationStationCargoConsignment CargoDraftConsignment()=>new(Guid.NewGuid(),CargoKind=="Storage mail"?"storage-mail":CargoKind=="Express"?"express":"",CargoUnitLabel??"",CargoReference.Trim(),CargoSender.Trim(),CargoRecipient.Trim(),CargoDescription.Trim(),CargoWholePieces(CargoPieces)?(int)CargoPieces!.Value:0,CargoOrigin?.LegIndex??-2,CargoDestination?.LegIndex??-2);
 /// <summary>
 /// The draft holds up to 32 capacity rows, but a unit already in it can still be re-entered. If
 /// baggage work already declared this unit, the cargo limit must equal it, so a car stored at 40
 /// accepts only 40. Consignments are limited to 16 and their trimmed references must be unique.
 /// Item actions need the expected stage, handled pieces equal to the consignment's pieces, and
 /// evidence text that passes the protocol. Tagging needs an exact, case-sensitive reference match,
 /// and handling opens only at a service leg where it is not already open.
 /// </summary>
 public bool CanEditCargoPlan=>CanConductorAction("create-station-cargo-work")&&!HasCargoWork;public bool CanAddCargoCapacity=>CanEditCargoPlan&&CargoCapacityUnit!=null&&CargoCapacityUnits.Contains(CargoCapacityUnit)&&CargoWholePieces(CargoMaximumPieces)&&(cargoCapacityDraft.Count<32||cargoCapacityDraft.Any(row=>row.RollingStockId==CargoCapacityUnit!.Id))&&(BaggageWork?.Capacity.FirstOrDefault(row=>row.RollingStockId==CargoCapacityUnit!.Id) is not{} stored||stored.MaximumPieces==(int)CargoMaximumPieces!.Value);public bool CanRemoveCargoCapacity=>CanEditCargoPlan&&CargoCapacityRow!=null;public bool CanAddCargoConsignment=>CanEditCargoPlan&&cargoConsignmentDraft.Count<16&&CargoOrigin is not null&&CargoDestination is not null&&CargoStops.Contains(CargoOrigin)&&CargoStops.Contains(CargoDestination)&&SimulationStationCargoProtocol.ValidConsignment(CargoDraftConsignment())&&cargoConsignmentDraft.All(row=>row.Reference!=CargoReference.Trim());public bool CanRemoveCargoConsignment=>CanEditCargoPlan&&CargoDraftRow!=null;public bool CanCreateCargoWork=>CanEditCargoPlan&&SimulationStationCargoProtocol.ValidPlan(new([.. cargoCapacityDraft],[.. cargoConsignmentDraft]));public bool CanClaimCargoWork=>CargoAction("claim-station-cargo-work");public bool CanReleaseCargoWork=>CargoAction("release-station-cargo-work");bool CargoItemAction(string action,string stage)=>CargoAction(action)&&CurrentCargoItem?.Stage==stage&&CargoHandledPieces==CurrentCargoItem.Consignment.Pieces&&SimulationStationCargoProtocol.Text(CargoEvidence.Trim());public bool CanReceiveCargo=>CargoItemAction("receive-station-cargo","planned");public bool CanTagCargo=>CargoItemAction("tag-station-cargo","received")&&CargoPresentedReference.Trim()==CurrentCargoItem!.Consignment.Reference;public bool CanBeginCargoHandling=>CargoAction("begin-station-cargo-handling")&&CurrentCargoUnit is{ServiceLegIndex:not null,CargoHandlingOpen:false}&&SimulationStationCargoProtocol.Text(CargoEvidence.Trim());
 }
