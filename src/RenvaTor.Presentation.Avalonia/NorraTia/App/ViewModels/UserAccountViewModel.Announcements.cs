/*
 * Turns simulation rows for baggage, station cargo, service equipment, manual switching, industry,
 * track, inspection and mechanic work into display labels, choice items and selection tests for
 * the account panels. It also resolves and caches, by property name, whether an account property
 * can be announced and what its collection items are. It then snapshots an announced value so a
 * later read can be checked against it. AnnouncedMember.For feeds Announcement.Snapshot, and
 * Announcement.Matches compares a fresh property value with that snapshot.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Nodes;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts;
using Timer = System.Threading.Timer;

namespace NorraTia.App.ViewModels;

public sealed partial class UserAccountViewModel : ViewModelBase, IAsyncDisposable
{
        /// <summary>
        /// Pieces are joined with " · ". When the entry carries a full check, its number and piece
        /// count are shown. With only a check id, the number is looked up in
        /// PhysicalBaggageWork.Items, falling back to "retained". For example, an own entry in the
        /// current session with check 12 of 3 pieces reads "title · You · Current session · check
        /// 12: 3 pieces".
        /// </summary>
        private string BaggageEntryText(SimulationBaggageEvent entry) => PhysicalBaggageActionTitle(entry.Kind) + " · " +
            (entry.OperatorId == PhysicalBaggageActor ? "You" : "Another operator") + " · " +
            (entry.SessionId == physicalOperations?.OperatingSessionId ? "Current session" : "Earlier session") +
            (entry.Check is { } check ? " · check " + check.CheckNumber + ": " + check.Pieces + " pieces"
                : entry.CheckId is { } checkId ? " · check " + (PhysicalBaggageWork.Items.FirstOrDefault(row => row.Check.CheckId == checkId)?.Check.CheckNumber ?? "retained") : "") +
            (entry.RollingStockId is { } car ? " · " + PhysicalBaggageEquipmentName(car) : "") +
            (entry.Evidence is null ? "" : " · " + entry.Evidence);
        /// <summary>
        /// The choice is keyed by rolling stock id and labelled with the passenger equipment name
        /// only.
        /// </summary>
        private SimulationInspectionChoice ConductorEquipmentChoice(SimulationConductorEquipment row) => new(row.RollingStockId, PhysicalPassengerEquipmentName(row.RollingStockId));
        /// <summary>
        /// Unlike the conductor choice, the label adds the car's baggage limit, e.g. "name · 6
        /// pieces".
        /// </summary>
        private SimulationInspectionChoice BaggageCapacityChoice(SimulationBaggageCapacity row) =>
            new(row.RollingStockId, PhysicalBaggageEquipmentName(row.RollingStockId) + " · " + row.MaximumPieces + " pieces");
        /// <summary>
        /// Yields one choice per ticket in the book, keyed by ticket id and labelled with its group
        /// and its boarding-to-alighting stop names.
        /// </summary>
        private IEnumerable<SimulationInspectionChoice> TicketChoices(SimulationTicketBookWork book) => book.Tickets.Select(ticket =>
            new SimulationInspectionChoice(ticket.TicketId, PhysicalTicketGroupName(ticket.GroupId) + " · " + PhysicalPassengerStopName(ticket.BoardLegIndex) + " to " + PhysicalPassengerStopName(ticket.AlightLegIndex)));
        /// <summary>
        /// Keyed by check id, so picking it selects the check rather than a car. The label ends
        /// with the item's current stage.
        /// </summary>
        private SimulationInspectionChoice BaggageChoice(SimulationBaggageItem row) => new(row.Check.CheckId, "Check " + row.Check.CheckNumber +
            " · " + PhysicalTicketGroupName(row.Check.GroupId) + " · " + row.Check.Pieces + " pieces · " + row.Stage);
        private SimulationInspectionChoice BaggageLocationChoice(SimulationBaggageLocation row) => new(row.Equipment.RollingStockId, PhysicalPassengerEquipmentName(row.Equipment.RollingStockId));
        /// <summary>
        /// Selection tests compare a row's id with the current selection's Id; the null-conditional
        /// keeps an empty selection from throwing.
        /// </summary>
        private bool IsSelectedCargoProgress(SimulationStationCargoProgress row) => row.Consignment.ConsignmentId == PhysicalStationCargoItem?.Id;
        private bool IsSelectedServiceUnit(SimulationServiceEquipmentLocation row) => row.Equipment.RollingStockId == PhysicalStationCargoUnit?.Id;
        private bool IsSelectedServiceCut(SimulationServiceParkedCut row) => row.CutId == PhysicalServiceCut?.Id;
        /// <summary>
        /// Cargo capacity rows and baggage capacity rows are both matched against the same
        /// PhysicalStationCargoCapacityUnit selection.
        /// </summary>
        private bool IsSelectedCargoUnit(SimulationStationCargoCapacity row) => row.RollingStockId == PhysicalStationCargoCapacityUnit.Id;
        private bool IsSelectedBaggageUnit(SimulationBaggageCapacity row) => row.RollingStockId == PhysicalStationCargoCapacityUnit.Id;
        /// <summary>
        /// The load fraction appears only when the location reports a maximum, e.g. "4 / 10 shared
        /// handling units · ". Either cargo or baggage handling being open is enough to show
        /// movement as protected.
        /// </summary>
        private string ServiceLocationTitle(SimulationServiceEquipmentLocation row) => PhysicalPassengerEquipmentName(row.Equipment.RollingStockId) + " · " +
            (row.MaximumPieces is { } cargoMaximum ? row.LoadedPieces + " / " + cargoMaximum + " shared handling units · " : "") +
            PhysicalStationCargoPlace(row) + (row.ServiceLegIndex is { } serviceLeg ? " at " + PhysicalPassengerStopName(serviceLeg) : " · no service location confirmed") +
            " · " + (row.CargoHandlingOpen || row.BaggageHandlingOpen ? "Handling open: movement protected" : "Handling closed");
        /// <summary>
        /// Mirrors BaggageEntryText for cargo. A consignment id is shown as its reference from
        /// PhysicalStationCargoWork.Items, or as "retained consignment" when no row holds it.
        /// Handled pieces, car, evidence and recipient are appended only when present.
        /// </summary>
        private string CargoEntryText(SimulationStationCargoEvent entry) => PhysicalStationCargoActionTitle(entry.Kind) + " · " +
            (entry.OperatorId == PhysicalStationCargoActor ? "You" : "Another operator") + " · " +
            (entry.SessionId == physicalOperations?.OperatingSessionId ? "Current session" : "Earlier session") +
            (entry.ConsignmentId is { } consignmentId ? " · " + (PhysicalStationCargoWork.Items.FirstOrDefault(row => row.Consignment.ConsignmentId == consignmentId)?.Consignment.Reference ?? "retained consignment") : "") +
            (entry.HandledPieces is { } pieces ? " · " + pieces + " handling units" : "") +
            (entry.RollingStockId is { } carId ? " · " + PhysicalStationCargoEquipmentName(carId) : "") +
            (entry.Evidence is null ? "" : " · " + entry.Evidence) +
            (entry.Recipient is null ? "" : " · recipient: " + entry.Recipient);
        /// <summary>
        /// Builds the same id and label as ConductorEquipmentChoice.
        /// </summary>
        private SimulationInspectionChoice CapacityUnitChoice(SimulationConductorEquipment row) => new(row.RollingStockId, PhysicalPassengerEquipmentName(row.RollingStockId));
        private SimulationInspectionChoice CargoCapacityChoice(SimulationStationCargoCapacity row) => new(row.RollingStockId, PhysicalStationCargoEquipmentName(row.RollingStockId) + " · " + row.MaximumPieces + " handling units");
        private SimulationInspectionChoice CargoConsignmentChoice(SimulationStationCargoConsignment row) => new(row.ConsignmentId, PhysicalStationCargoConsignmentTitle(row));
        private SimulationInspectionChoice CargoProgressChoice(SimulationStationCargoProgress row) => new(row.Consignment.ConsignmentId, PhysicalStationCargoConsignmentTitle(row.Consignment) + " · " + row.Stage);
        /// <summary>
        /// True only when cargo work is loaded and lists capacity for this car; comparing with true
        /// turns a missing work list into false.
        /// </summary>
        private bool IsLoadableServiceUnit(SimulationServiceEquipmentLocation row) => PhysicalStationCargoWork?.Capacity.Any(capacity => capacity.RollingStockId == row.Equipment.RollingStockId) == true;
        private SimulationInspectionChoice ServiceUnitChoice(SimulationServiceEquipmentLocation row) => new(row.Equipment.RollingStockId, PhysicalPassengerEquipmentName(row.Equipment.RollingStockId));
        /// <summary>
        /// Lists every car in the cut by cargo equipment name, comma-separated, then states whether
        /// the cut is secured for pickup.
        /// </summary>
        private SimulationInspectionChoice CargoCutChoice(SimulationServiceParkedCut cut) => new(cut.CutId, PhysicalPassengerStopName(cut.LegIndex) + " · " + string.Join(", ", cut.CarIds.Select(id => PhysicalStationCargoEquipmentName(id))) + (cut.SecuredForPickup ? " · secure for pickup" : " · pickup clearance required"));
        /// <summary>
        /// A request counts for the selected point only in the current dispatch session, for the
        /// same turnout by SamePoint, and while Pending, TimedOut or Cancelled. Requests in any
        /// other state are excluded.
        /// </summary>
        private bool IsManualRequestForPoint(PhysicalManualSwitchRequest row) => row.SessionId == physicalDispatch.Control.SessionId &&
            PhysicalDispatchValidation.SamePoint(row.TurnoutId, dispatchPoint?.TurnoutId) &&
            row.State is "Pending" or "TimedOut" or "Cancelled";
        /// <summary>
        /// Unlike the point filter, this matches timed-out requests of the current session for
        /// every turnout.
        /// </summary>
        private bool IsTimedOutManualRequest(PhysicalManualSwitchRequest row) => row.SessionId == physicalDispatch.Control.SessionId && row.State == "TimedOut";
        /// <summary>
        /// The timestamp is formatted with the invariant culture and labelled UTC. The switch name
        /// comes from PhysicalPoints by SamePoint, with "Retained switch" when none matches.
        /// </summary>
        private string ManualSwitchReportText(PhysicalManualSwitchReport row) =>
            row.At.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " UTC: " +
            (PhysicalPoints.FirstOrDefault(point => PhysicalDispatchValidation.SamePoint(point.TurnoutId, row.TurnoutId))?.Name ?? "Retained switch") + ", " + row.Position + ", " +
            (row.Accepted ? "accepted" : "refused") + (row.Directed ? " directed report. " : " independent report. ") +
            row.Evidence + " Saved revision " + row.SavedStateRevision + ". " + DispatchReason(row.Reason);
        /// <summary>
        /// Path and position are captured by the closure. The command's CanExecute is the given
        /// allowed delegate.
        /// </summary>
        private IAsyncRelayCommand PhysicalDispatchCommand(string path, Func<bool> allowed, string? position = null) => new AsyncRelayCommand(async () => await BeginPhysicalDispatchAsync(path, position), allowed);
        private HostedPhoneChoice ToHostedPhoneChoice(PhysicalHostedTurnoutClient row) => new(row, HostedPhoneLabel(row));
        /// <summary>
        /// Same pattern as PhysicalDispatchCommand, passing a function on/off flag instead of a
        /// position.
        /// </summary>
        private IAsyncRelayCommand PhysicalControlCommand(string path, Func<bool> allowed, bool functionOn = false) => new AsyncRelayCommand(async () => await BeginPhysicalControlAsync(path, functionOn), allowed);
        private bool IsControlTrainAssignment(PhysicalCabAssignment row) => row.TrainId == controlTrain?.TrainId;
        /// <summary>
        /// For example, a service with 3 cars and 2 cycles left reads "title · commodity · 3 cars ·
        /// 2 cycles remaining".
        /// </summary>
        private string IndustryWorkText(SimulationIndustryWork work) => PhysicalIndustryWorkTitle(work) + " · " + work.Service.Commodity + " · " + work.Service.CarIds.Length + " cars · " + work.RemainingCycles + " cycles remaining";
        private bool IsSelectedIndustryWork(SimulationIndustryWork work) => work.Service.WorkId == physicalIndustryWork?.Id;
        private SimulationIndustryChoice IndustryWorkChoice(SimulationIndustryWork row) => new(row.Service.WorkId, PhysicalIndustryWorkTitle(row));
        private bool IsSelectedTrackWork(SimulationTrackWork work) => work.WorkId == physicalTrackWorkSelection?.Id;
        /// <summary>
        /// Looks in PhysicalTrackWorkBlocks first, then in the ledger's blocks, and finally falls
        /// back to "Block".
        /// </summary>
        private string TrackWorkBlockName(Guid id) => PhysicalTrackWorkBlocks.FirstOrDefault(row => row.BlockId == id)?.Name ?? PhysicalTrackWorkLedger?.Blocks.FirstOrDefault(row => row.BlockId == id)?.Name ?? "Block";
        /// <summary>
        /// Both the inspection id and the train must match, so the same inspection shown for
        /// another train is not selected.
        /// </summary>
        private bool IsSelectedInspectionWork(SimulationInspectionWork work) => work.InspectionId == physicalInspectionWork?.Id && work.TrainId == controlTrain?.TrainId;
        private bool IsSelectedInspectionFinding(SimulationInspectionFinding finding) => finding.FindingId == physicalInspectionFinding?.Id;
        /// <summary>
        /// Kinds map to fixed titles. For "observe" the text depends on whether the outcome is
        /// "clear", and "reinspect" appends its outcome. Any unknown kind becomes "Inspection
        /// event". Authorship is judged against the snapshot's user id.
        /// </summary>
        private string InspectionEntryText(SimulationInspectionEvent entry) => (entry.Kind switch
        {
            "create" => "Inspection created",
            "claim" => "Assignment claimed",
            "release" => "Assignment handed off",
            "protect" => "Blue flag applied",
            "release-protection" => "Owner removed blue flag",
            "focus" => "Car check begun",
            "observe" => entry.Outcome == "clear" ? "Observed clear" : "Defect recorded",
            "record-resolution" => "Correction observation recorded",
            "reinspect" => "Reinspection " + entry.Outcome,
            "complete" => "Inspection report completed",
            _ => "Inspection event"
        }) + " · " + (entry.OperatorId == observation.Snapshot.UserId ? "You" : "Another inspector") + " · Entry " + entry.Sequence + (entry.Text is null ? "" : ": " + entry.Text);
        /// <summary>
        /// A work order is selected only when the selected locomotive also matches.
        /// </summary>
        private bool IsSelectedMechanicWork(SimulationMechanicWork work) => work.WorkOrderId == physicalMechanicWork?.Id && work.LocomotiveId == physicalMechanicUnit?.Id;
        private bool IsSelectedMechanicCondition(SimulationMechanicCondition row) => row.LocomotiveId == PhysicalMechanicUnit?.Id;
        /// <summary>
        /// Each optional field is appended only when present. Speed uses "0.##" in the invariant
        /// culture, so 25.5 shows "25.5 mph" and 10 shows "10 mph".
        /// </summary>
        private string MechanicEntryText(SimulationMechanicEvent entry) => PhysicalMechanicActionTitle(entry.Kind) + " · " + (entry.OperatorId == observation.Snapshot.UserId ? "You" : "Another mechanic") +
            (entry.Outcome is null ? "" : " · " + entry.Outcome) + (entry.Serviceability is null ? "" : " · " + entry.Serviceability) +
            (entry.MaximumSpeedMph is null ? "" : " · " + entry.MaximumSpeedMph.Value.ToString("0.##", CultureInfo.InvariantCulture) + " mph") + (entry.Text is null ? "" : ": " + entry.Text);

        /// <summary>A public property resolved once — the member's announcement type
        /// and the item type of its collections.</summary>
        private sealed class AnnouncedMember(System.Reflection.PropertyInfo property, Type? itemType, bool untypedItems)
        {
            /// <summary>The resolved property.</summary>
            internal System.Reflection.PropertyInfo Property { get; } = property;
            /// <summary>The property's type when it can be announced — it has a public
            /// set — otherwise <see langword="null"/>.</summary>
            internal Type? WritableType { get; } = property.SetMethod is { IsPublic: true } ? Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType : null;
            /// <summary>The item type when the property announces a collection, otherwise
            /// <see langword="null"/>.</summary>
            internal Type? ItemType { get; } = itemType;
            /// <summary>A collection whose items are untyped (not resolved).</summary>
            internal bool UntypedItems { get; } = untypedItems;

            /// <summary>
            /// Resolution runs once per name through the AnnouncedMembers cache, and null results
            /// are cached too. A name with no public instance property, no public getter, or one
            /// that is an indexer yields null.
            /// </summary>
            [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2070",
                Justification = "The account view model is rooted by the head; its public properties are the bindings' own targets. A property the trimmer removed is announced, as before.")]
            [System.Diagnostics.CodeAnalysis.UnconditionalSuppressMessage("Trimming", "IL2075",
                Justification = "Only the item type of a public property's own type is read.")]
            internal static AnnouncedMember? For(string name) => AnnouncedMembers.GetOrAdd(name, static key =>
            {
                if (typeof(UserAccountViewModel).GetProperty(key, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance) is not { GetMethod.IsPublic: true } property || property.GetIndexParameters().Length != 0) return null;
                var type = property.PropertyType;
                // Strings and non-enumerable types are scalars with no item type, even though a
                // string enumerates characters.
                if (type == typeof(string) || !typeof(System.Collections.IEnumerable).IsAssignableFrom(type)) return new AnnouncedMember(property, null, false);
                // Takes the IEnumerable<T> either as the type itself or from its interfaces, e.g.
                // List<string> gives IEnumerable<string>.
                var definition = type.IsGenericType && type.GetGenericTypeDefinition() == typeof(IEnumerable<>) ? type : type.GetInterfaces().FirstOrDefault(candidate => candidate.IsGenericType && candidate.GetGenericTypeDefinition() == typeof(IEnumerable<>));
                // Arrays use their element type, so int[] gives int.
                var item = type.IsArray ? type.GetElementType() : definition?.GetGenericArguments()[0];
                // A missing generic item type, as for a non-generic IEnumerable, or an item type
                // of object marks the member as untyped.
                return item is not null && item != typeof(object) ? new AnnouncedMember(property, item, false) : new AnnouncedMember(property, null, true);
            });
        }

        /// <summary>An announcement request for an account property: the member,
        /// the value, a snapshot of its elements, and the request's sequence.</summary>
        /// <remarks>
        /// A value whose enumeration fails is treated as not comparable, so it never
        /// matches a later value.
        /// </remarks>
        private sealed class Announcement
        {
            /// <summary>
            /// The value as it was when announced.
            /// </summary>
            private readonly object? value;
            /// <summary>
            /// A copy of the elements taken at snapshot time. It is null for scalars, observable
            /// collections and non-enumerables.
            /// </summary>
            private readonly object?[]? items;
            /// <summary>
            /// When false, Matches always returns false.
            /// </summary>
            private readonly bool comparable;

            public Announcement(AnnouncedMember member, object? value, object?[]? items, bool comparable, long considered)
            {
                this.value = value;
                this.items = items;
                this.comparable = comparable;
                Member = member;
                Considered = considered;
            }

            /// <summary>The announced member.</summary>
            internal AnnouncedMember Member { get; }

            /// <summary>The sequence of the request.</summary>
            internal long Considered { get; set; }

            /// <summary>Captures a resolved value for later comparison.</summary>
            internal static Announcement Snapshot(AnnouncedMember member, object? value, long sequence)
            {
                // Null, strings, observable collections, primitives and enums are kept without an
                // element copy and are always comparable.
                if (value is null || value is string or System.Collections.Specialized.INotifyCollectionChanged || value.GetType() is { IsPrimitive: true } or { IsEnum: true }) return new Announcement(member, value, null, true, sequence);
                // Other non-enumerable values are comparable only if ValueSemantic accepts their
                // runtime type.
                if (value is not System.Collections.IEnumerable enumerable) return new Announcement(member, value, null, ValueSemantic(value.GetType()), sequence);
                // Copying the elements lets Matches detect a change even when the property still
                // returns the same instance. If enumeration throws either caught exception, the
                // snapshot is not comparable.
                try { return new Announcement(member, value, enumerable.Cast<object?>().ToArray(), true, sequence); }
                catch (InvalidOperationException) { return new Announcement(member, value, null, false, sequence); }
                catch (NullReferenceException) { return new Announcement(member, value, null, false, sequence); }
            }

            /// <summary>Whether <paramref name="current"/> is what was announced.</summary>
            internal bool Matches(object? current)
            {
                if (!comparable) return false;
                // Null matches only null.
                if (value is null || current is null) return value is null && current is null;
                // Differing runtime types never match, e.g. a List<int> and an int[] holding the
                // same numbers.
                if (value.GetType() != current.GetType()) return false;
                // Observable collections match only as the very same instance.
                if (value is System.Collections.Specialized.INotifyCollectionChanged) return ReferenceEquals(value, current);
                // Without an element copy, the value's own Equals decides.
                if (items is null) return value.Equals(current);
                try
                {
                    // Lists are compared by count and then position. A snapshot [1,2] against a
                    // list [1,2,3] fails on the count.
                    if (current is System.Collections.IList list)
                    {
                        if (list.Count != items.Length) return false;
                        for (var index = 0; index < items.Length; ++index) if (!SameItem(items[index], list[index])) return false;
                        return true;
                    }
                    // Other enumerables are walked once. The walk stops early on an extra or
                    // differing element, and the final count check catches a shorter sequence.
                    var count = 0;
                    foreach (var item in (System.Collections.IEnumerable)current)
                    {
                        if (count >= items.Length || !SameItem(items[count], item)) return false;
                        ++count;
                    }
                    return count == items.Length;
                }
                catch (InvalidOperationException) { return false; }
                catch (NullReferenceException) { return false; }
            }
        }
}
