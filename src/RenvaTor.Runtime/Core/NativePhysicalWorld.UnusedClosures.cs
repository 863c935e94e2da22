/*
 * Nested scope classes hold the values that predicates, projections and commit steps need while
 * the world runs shunting, splitting, merging, detaching, restoring, composing and
 * industry-service work over its immutable collections. CachedLambdas holds stateless selectors
 * and checks over conductor and engineer job state. The scope classes read their public fields,
 * which must be filled in before any method runs, because none of them checks for null. The split
 * scopes chain through their cutScope and split fields back to one SplitScope, whose world field
 * is the NativePhysicalWorld that the commit methods change. SplitMergeScope.Commit rewrites
 * trains, consists and registrations, then raises the world revision and sets requiresSave.
 */
using System.Collections.Immutable;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core
{
    internal sealed partial class NativePhysicalWorld
    {
        private sealed partial class CachedLambdas
        {
            /// <summary>
            /// Reads the consist definition through the row's address binding, so a row whose
            /// Binding is null throws here; DefinitionOfConsist gives the same result.
            /// </summary>
            internal SoftwareConsistDefinition DefinitionOf(NativeWorldConsist row)
            {
                return row.Binding.Definition;
            }

            /// <summary>
            /// Swaps only the two ends on the same edge, so a span from 100 mm to 400 mm becomes
            /// 400 mm to 100 mm; the covered stretch is unchanged and only its direction flips.
            /// </summary>
            internal RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan Reversed(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan span)
            {
                return new RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan(span.EdgeId, span.ToMm, span.FromMm);
            }

            /// <summary>
            /// The placement dictionary is keyed by train id, so the key alone identifies the
            /// restored train.
            /// </summary>
            internal System.Guid PlacementTrainId(System.Collections.Generic.KeyValuePair<System.Guid, RestoredTrainPlacement> pair)
            {
                return pair.Key;
            }

            internal System.Guid NodeIdOf(RuntimeGraphNode node)
            {
                return node.Id;
            }

            internal System.Guid EdgeIdOf(RuntimeGraphEdge edge)
            {
                return edge.Id;
            }

            /// <summary>
            /// Returns the panel's Cells sequence itself, so a selector over panels yields every
            /// cell of each panel in the panel's own order.
            /// </summary>
            internal System.Collections.Generic.IEnumerable<RuntimePanelCell> CellsOf(RuntimePanel panel)
            {
                return panel.Cells;
            }

            internal System.Guid CellIdOf(RuntimePanelCell cell)
            {
                return cell.CellId;
            }

            /// <summary>
            /// Equipment rows are keyed by rolling stock id; EquipmentKey and CarEquipmentId read
            /// the same field and give identical results.
            /// </summary>
            internal System.Guid EquipmentId(RenvaTor.Runtime.Contracts.SimulationConductorEquipment row)
            {
                return row.RollingStockId;
            }

            internal System.Guid EquipmentKey(RenvaTor.Runtime.Contracts.SimulationConductorEquipment row)
            {
                return row.RollingStockId;
            }

            /// <summary>
            /// Negates the locomotive flag, so as a filter it keeps car rows and drops locomotive
            /// rows.
            /// </summary>
            internal bool IsNotLocomotive(RenvaTor.Runtime.Contracts.SimulationConductorEquipment row)
            {
                return !row.IsLocomotive;
            }

            internal System.Guid CarEquipmentId(RenvaTor.Runtime.Contracts.SimulationConductorEquipment row)
            {
                return row.RollingStockId;
            }

            internal System.Guid StockId(RuntimeRollingStock row)
            {
                return row.Id;
            }

            /// <summary>
            /// Returns its input unchanged, so a check over a sequence of engine flags is true
            /// exactly where a flag is true.
            /// </summary>
            internal bool IsEngine(bool engine)
            {
                return engine;
            }

            internal System.Guid FormationTrainId(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrainFormation row)
            {
                return row.TrainId;
            }

            internal SoftwareConsistDefinition DefinitionOfConsist(NativeWorldConsist row)
            {
                return row.Binding.Definition;
            }

            /// <summary>
            /// Counts track spans in the footprint, not millimetres of train; the Footprint array
            /// must be initialized, since Length on a default ImmutableArray throws, whereas
            /// CutOverlapsSpot checks IsDefaultOrEmpty first.
            /// </summary>
            internal int FootprintLength(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain row)
            {
                return row.Footprint.Length;
            }

            /// <summary>
            /// Position is the index that CompositionScope.ToPowerUnit writes when a composition is
            /// rebuilt, so ordering by it follows composition order.
            /// </summary>
            internal int UnitPosition(ConsistPowerUnit unit)
            {
                return unit.Position;
            }

            /// <summary>
            /// A job without GroundWork has no settled order; otherwise any single order in stage
            /// "performed" or "clear" is enough, and an empty Orders list gives false.
            /// </summary>
            internal bool HasSettledGroundOrder(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                RenvaTor.Runtime.Core.Organizations.OrganizationGroundWorkState groundWork = row.GroundWork;
                if (groundWork is null)
                {
                    return false;
                }
                return System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationGroundOrderProgress>(groundWork.Orders, new System.Func<RenvaTor.Runtime.Contracts.SimulationGroundOrderProgress, bool>((RenvaTor.Runtime.Contracts.SimulationGroundOrderProgress order) => {
                    // The stage comparison is ordinal and case-sensitive, so "Performed" or a null
                    // stage does not count as settled; IsSettledGroundOrder applies the same test
                    // to one order.
                    string stage = order.Stage;
                    return stage == "performed" || stage == "clear";
                }));
            }

            /// <summary>
            /// Same stage test as the inline check in HasSettledGroundOrder, for use on a single
            /// order.
            /// </summary>
            internal bool IsSettledGroundOrder(RenvaTor.Runtime.Contracts.SimulationGroundOrderProgress order)
            {
                string stage = order.Stage;
                return stage == "performed" || stage == "clear";
            }

            internal System.Guid GraphEdgeId(RuntimeGraphEdge edge)
            {
                return edge.Id;
            }

            /// <summary>
            /// A job counts as freight work whenever a Freight state is attached, whatever that
            /// state contains.
            /// </summary>
            internal bool HasFreight(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                return !(row.Freight is null);
            }

            internal bool HasPassenger(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                return !(row.Passenger is null);
            }

            /// <summary>
            /// Checks four sources in order and stops at the first that shows work: allocation or
            /// secured-coach events, passenger groups holding allocations, parked cuts or unsecured
            /// coaches, then a freight passenger-stop footprint; for example, a job with no events
            /// and no passenger state but a non-empty PassengerStopFootprint still returns true.
            /// </summary>
            internal bool HasPassengerAllocationWork(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                // Either event kind counts on its own; the strings are compared exactly, so any
                // other spelling or case is ignored.
                bool allocated = System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationConductorEvent>(row.Events, new System.Func<RenvaTor.Runtime.Contracts.SimulationConductorEvent, bool>((RenvaTor.Runtime.Contracts.SimulationConductorEvent entry) => {
                    string kind = entry.Kind;
                    return kind == "passengers-allocated" || kind == "parked-coaches-secured";
                }));
                if (allocated)
                {
                    return true;
                }
                RenvaTor.Runtime.Core.Organizations.OrganizationConductorPassengerState passenger = row.Passenger;
                bool hasAllocations;
                if (passenger is null)
                {
                    hasAllocations = false;
                }
                else
                {
                    // A group counts only when its Allocations array is neither default nor empty,
                    // so groups that exist but hold no allocations do not count.
                    hasAllocations = System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationPassengerProgress>(passenger.Groups, new System.Func<RenvaTor.Runtime.Contracts.SimulationPassengerProgress, bool>((RenvaTor.Runtime.Contracts.SimulationPassengerProgress group) => {
                        return !group.Allocations.IsDefaultOrEmpty;
                    }));
                }
                if (hasAllocations)
                {
                    return true;
                }
                // Passenger state still counts with no allocations at all when it has parked cuts
                // or coach ids not yet secured.
                if (passenger is not null && (!passenger.ParkedCuts.IsDefaultOrEmpty || !passenger.UnsecuredCoachIds.IsDefaultOrEmpty))
                {
                    return true;
                }
                RenvaTor.Runtime.Core.Organizations.OrganizationConductorFreightState freight = row.Freight;
                // The freight side is checked last and only its passenger-stop footprint matters;
                // a null Freight gives false.
                return freight is not null && !freight.PassengerStopFootprint.IsDefaultOrEmpty;
            }

            /// <summary>
            /// Same event test as the inline lambda in HasPassengerAllocationWork, for use on a
            /// single event.
            /// </summary>
            internal bool IsAllocationEvent(RenvaTor.Runtime.Contracts.SimulationConductorEvent entry)
            {
                string kind = entry.Kind;
                return kind == "passengers-allocated" || kind == "parked-coaches-secured";
            }

            /// <summary>
            /// Same test as the group check inside HasPassengerAllocationWork; a default
            /// Allocations array counts as empty.
            /// </summary>
            internal bool HasAllocations(RenvaTor.Runtime.Contracts.SimulationPassengerProgress group)
            {
                return !group.Allocations.IsDefaultOrEmpty;
            }

            /// <summary>
            /// Follows the pattern of HasPassengerAllocationWork but for station passengers: an
            /// accepted-passengers event, then groups with allocations, then a non-empty Stations
            /// list, returning at the first match.
            /// </summary>
            internal bool HasStationPassengerWork(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                // The ??= pattern creates the delegate on the first call only and keeps it in
                // abfs, so later calls reuse one instance; abft is filled the same way for the
                // group check.
                bool accepted = System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationConductorEvent>(row.Events, abfs ?? (abfs = new System.Func<RenvaTor.Runtime.Contracts.SimulationConductorEvent, bool>(aawt.IsStationPassengersAccepted)));
                if (accepted)
                {
                    return true;
                }
                RenvaTor.Runtime.Core.Organizations.OrganizationConductorPassengerState passenger = row.Passenger;
                bool hasAllocations;
                if (passenger is null)
                {
                    hasAllocations = false;
                }
                else
                {
                    hasAllocations = System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationPassengerProgress>(passenger.Groups, abft ?? (abft = new System.Func<RenvaTor.Runtime.Contracts.SimulationPassengerProgress, bool>(aawt.abrk)));
                }
                if (hasAllocations)
                {
                    return true;
                }
                // With no event and no allocations, listed stations alone are enough; a null
                // Passenger gives false.
                return passenger is not null && !passenger.Stations.IsDefaultOrEmpty;
            }

            internal bool IsStationPassengersAccepted(RenvaTor.Runtime.Contracts.SimulationConductorEvent entry)
            {
                return entry.Kind == "station-passengers-accepted";
            }

            /// <summary>
            /// A validated-ticket event is enough; otherwise work exists only when passenger state
            /// holds ticket books that are neither default nor empty.
            /// </summary>
            internal bool HasTicketWork(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                bool validated = System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationConductorEvent>(row.Events, new System.Func<RenvaTor.Runtime.Contracts.SimulationConductorEvent, bool>((RenvaTor.Runtime.Contracts.SimulationConductorEvent entry) => {
                    return entry.Kind == "passenger-ticket-validated";
                }));
                if (validated)
                {
                    return true;
                }
                RenvaTor.Runtime.Core.Organizations.OrganizationConductorPassengerState passenger = row.Passenger;
                return passenger is not null && !passenger.TicketBooks.IsDefaultOrEmpty;
            }

            internal bool HasBaggage(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                // The null-conditional read turns a missing Passenger into null, so the check
                // returns false instead of throwing.
                return !(row.Passenger?.Baggage is null);
            }

            /// <summary>
            /// Either StationCargo or ServiceEquipment present returns true at once; only when both
            /// are null does it search the events for a "service-cut-secured" entry.
            /// </summary>
            internal bool HasServiceWork(RenvaTor.Runtime.Core.Organizations.OrganizationConductorJobState row)
            {
                if (row.StationCargo is null && row.ServiceEquipment is null)
                {
                    return System.Linq.ImmutableArrayExtensions.Any<RenvaTor.Runtime.Contracts.SimulationConductorEvent>(row.Events, new System.Func<RenvaTor.Runtime.Contracts.SimulationConductorEvent, bool>((RenvaTor.Runtime.Contracts.SimulationConductorEvent entry) => {
                        return entry.Kind == "service-cut-secured";
                    }));
                }
                return true;
            }

            /// <summary>
            /// Returns true when the engineer state cannot be resumed: no job id, no plan, no legs,
            /// a leg index outside the legs, or Notes or Events never initialized; an empty but
            /// initialized array is accepted.
            /// </summary>
            internal bool IsIncompleteEngineerState(RenvaTor.Runtime.Core.Organizations.NativePhysicalEngineerState row)
            {
                // Plan is tested for null here so the next check can read row.Plan.Legs without
                // throwing.
                if (row.JobId == System.Guid.Empty || row.Plan is null)
                {
                    return true;
                }
                // IsDefaultOrEmpty is tested before Length so Length is never read on a default
                // array; with three legs, LegIndex must be 0, 1 or 2, so 3 or -1 both mark the
                // state incomplete.
                if (row.Plan.Legs.IsDefaultOrEmpty || row.LegIndex < 0 || row.LegIndex >= row.Plan.Legs.Length)
                {
                    return true;
                }
                // IsDefault, not IsDefaultOrEmpty: an engineer state with no notes yet is valid,
                // but one whose Notes array was never created is not.
                if (row.Notes.IsDefault)
                {
                    return true;
                }
                return row.Events.IsDefault;
            }
        }
        /// <summary>
        /// Carries one train id and the track body it should have; CouplingPairScope uses it to
        /// swap that train's entry inside a coupling pair.
        /// </summary>
        private sealed class CouplingBodyScope
        {
            public System.Guid trainId;

            public System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan> body;

            /// <summary>
            /// Stays null until the first ReplaceBody call creates the filter and stores it here;
            /// every pair scope sharing this scope then reuses that one delegate.
            /// </summary>
            public System.Func<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody, bool> otherBodies;

            /// <summary>
            /// True for bodies that belong to any train other than trainId; the filter built in
            /// ReplaceBody runs the same test.
            /// </summary>
            internal bool IsOtherBody(RenvaTor.Runtime.Core.Organizations.NativeCouplingBody entry)
            {
                System.Guid entryTrainId = entry.TrainId;
                System.Guid ownTrainId = trainId;
                bool isOther;
                if (entryTrainId != ownTrainId)
                {
                    isOther = true;
                }
                else
                {
                    isOther = false;
                }
                return isOther;
            }
        }
        /// <summary>
        /// Pairs the coupling pair to change with the body scope that supplies the train id and the
        /// replacement body.
        /// </summary>
        private sealed class CouplingPairScope
        {
            public RenvaTor.Runtime.Core.Organizations.NativeCouplingPair pair;

            public NativePhysicalWorld.CouplingBodyScope scope;

            /// <summary>
            /// Meant as a projection over all pairs: every row except pair comes back unchanged,
            /// and pair comes back with its bodies rebuilt.
            /// </summary>
            internal RenvaTor.Runtime.Core.Organizations.NativeCouplingPair ReplaceBody(RenvaTor.Runtime.Core.Organizations.NativeCouplingPair row)
            {
                if (row != pair)
                {
                    return row;
                }
                // Bodies of other trains keep their order and the replacement goes last, so [A, T,
                // B] for train T becomes [A, B, T with the new body]; if T had several entries all
                // are dropped, and if it had none it is added.
                System.Collections.Generic.List<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody> bodies = new System.Collections.Generic.List<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody>();
                System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody> existing = row.Bodies;
                System.Func<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody, bool> filter = scope.otherBodies;
                // Builds the other-train filter once and stores it on the shared body scope so
                // later calls do not allocate again.
                if (filter == null)
                {
                    filter = scope.otherBodies = new System.Func<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody, bool>((RenvaTor.Runtime.Core.Organizations.NativeCouplingBody entry) => {
                        System.Guid entryTrainId = entry.TrainId;
                        System.Guid ownTrainId = scope.trainId;
                        bool isOther;
                        if (entryTrainId != ownTrainId)
                        {
                            isOther = true;
                        }
                        else
                        {
                            isOther = false;
                        }
                        return isOther;
                    });
                }
                bodies.AddRange(System.Linq.ImmutableArrayExtensions.Where<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody>(existing, filter));
                bodies.Add(new RenvaTor.Runtime.Core.Organizations.NativeCouplingBody(scope.trainId, scope.body));
                // AsImmutableArray wraps the array from ToArray without copying; nothing else
                // holds that array, so the returned pair cannot be changed through it.
                return row with { Bodies = System.Runtime.InteropServices.ImmutableCollectionsMarshal.AsImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeCouplingBody>(bodies.ToArray()) };
            }
        }
        /// <summary>
        /// Holds one shunt's context: trains taking part, freight geometry, turnout settings, the
        /// manual graph, and the block sets used to tell which blocks were left behind.
        /// </summary>
        private sealed class ShuntScope
        {
            public System.Collections.Generic.HashSet<System.Guid> involved;

            public NativePhysicalFreightGeometry geometry;

            public System.Collections.Generic.IReadOnlyDictionary<TurnoutIdentity, ManualTurnoutPosition> points;

            public NativePhysicalManualGraph graph;

            public System.Collections.Generic.HashSet<System.Guid> others;

            public System.Collections.Immutable.ImmutableArray<System.Guid> wholeBefore;

            public System.Collections.Generic.HashSet<System.Guid> apart;

            /// <summary>
            /// True for world trains whose id is not in involved, so filtering with it leaves only
            /// the trains outside the shunt.
            /// </summary>
            internal bool IsUninvolved(System.Collections.Generic.KeyValuePair<System.Guid, NativeWorldTrain> pair)
            {
                bool isInvolved = involved.Contains(pair.Key);
                bool uninvolved;
                if (!isInvolved)
                {
                    uninvolved = true;
                }
                else
                {
                    uninvolved = false;
                }
                return uninvolved;
            }
            /// <summary>
            /// Rebuilds a freight body of mm millimetres from the head's edge, offset and
            /// direction, resolving turnouts with the manual positions in points.
            /// </summary>
            internal NativePhysicalFreightBody BodyAt(RenvaTor.Runtime.Contracts.PhysicalFreightPosition head, double mm)
            {
                NativePhysicalFreightBody body = geometry.Reconstruct(head.EdgeId, head.OffsetMm, head.ForwardAlongEdge, mm, points);
                return body;
            }

            /// <summary>
            /// Moves the head by the given distance over the manual graph with the same turnout
            /// positions, so moves and rebuilt bodies follow the same route.
            /// </summary>
            internal RenvaTor.Runtime.Contracts.PhysicalFreightPosition MoveHead(RenvaTor.Runtime.Contracts.PhysicalFreightPosition head, double by)
            {
                RenvaTor.Runtime.Contracts.PhysicalFreightPosition moved = NativePhysicalWorld.MovedHead(graph, head, by, points);
                return moved;
            }

            /// <summary>
            /// A block is left behind only when all three hold: it was in wholeBefore, it is not in
            /// apart, and it is not in others; for example, a block held before and now held by
            /// another train gives false.
            /// </summary>
            internal bool IsLeftBehind(System.Guid block)
            {
                bool wasHeld = wholeBefore.Contains(block);
                bool notApart;
                if (!wasHeld)
                {
                    notApart = false;
                }
                else
                {
                    notApart = !apart.Contains(block);
                }
                bool leftBehind;
                if (!notApart)
                {
                    leftBehind = false;
                }
                else
                {
                    leftBehind = !others.Contains(block);
                }
                return leftBehind;
            }
        }
        /// <summary>
        /// Pairs the block set of one train with its shunt scope, so free-block checks see both
        /// that train and the other trains.
        /// </summary>
        private sealed class ShuntTrainScope
        {
            public System.Collections.Generic.HashSet<System.Guid> train;

            public NativePhysicalWorld.ShuntScope shunt;

            /// <summary>
            /// Free means held neither by this train nor by any train in the shunt's others set; a
            /// block in train returns false without looking at others.
            /// </summary>
            internal bool IsFreeBlock(System.Guid block)
            {
                bool held = train.Contains(block);
                bool free;
                if (!held)
                {
                    free = !shunt.others.Contains(block);
                }
                else
                {
                    free = false;
                }
                return free;
            }
        }
        /// <summary>
        /// Holds the world and the single observation time stamped on every train rebuilt from
        /// saved placements.
        /// </summary>
        private sealed class RestoreScope
        {
            public NativePhysicalWorld world;

            public System.DateTimeOffset observedAtUtc;

            /// <summary>
            /// Each restored placement needs a consist registered for its train id; if none is
            /// found, restoring stops with the invalid-state code instead of creating a train with
            /// no consist.
            /// </summary>
            internal NativeWorldTrain ToWorldTrain(System.Collections.Generic.KeyValuePair<System.Guid, RestoredTrainPlacement> pair)
            {
                ConsistAddressBinding consistAddressBinding = (world.registry.FindByTrainId(pair.Key) ?? throw NativePhysicalWorld.Invalid("native_physical_train_consist_missing"));
                // The new train takes its consist id and registration id from the binding, and
                // every train restored in one pass gets the same observedAtUtc.
                NativeWorldTrain train = new NativeWorldTrain(pair.Value, consistAddressBinding.Definition.ConsistId, consistAddressBinding.RegistrationId, observedAtUtc);
                NativeWorldTrain result = train;
                return result;
            }
        }
        private sealed class JsonPropertyScope
        {
            public System.Text.Json.JsonProperty property;

            /// <summary>
            /// True only when name matches the property name ignoring case but differs in exact
            /// spelling: for a property "trainId", "TrainId" gives true, "trainId" false and
            /// "edgeId" false; a null name throws, because Equals is called on it.
            /// </summary>
            internal bool IsCaseVariant(string name)
            {
                bool sameIgnoringCase = name.Equals(property.Name, System.StringComparison.OrdinalIgnoreCase);
                if (!sameIgnoringCase)
                {
                    return false;
                }
                bool result;
                if (name != property.Name)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }
        }
        /// <summary>
        /// Shared state for one split: the train being split, the world that is changed, and the
        /// time stamped on updated trains.
        /// </summary>
        private sealed class SplitScope
        {
            public System.Guid trainId;
            public NativePhysicalWorld world;

            public System.DateTimeOffset now;

            /// <summary>
            /// Selects the consists bound to the train being split; IsTrainConsistEntry and
            /// IsTrainDefinition run the same test on other shapes.
            /// </summary>
            internal bool IsTrainConsist(NativeWorldConsist row)
            {
                System.Guid rowTrainId = row.Binding.Definition.TrainId;
                System.Guid ownTrainId = trainId;
                bool result;
                if (rowTrainId == ownTrainId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            /// <summary>
            /// Keeps engineless cuts other than the train being split.
            /// </summary>
            internal bool IsOtherCut(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownTrainId = trainId;
                bool isOther;
                if (rowTrainId != ownTrainId)
                {
                    isOther = true;
                }
                else
                {
                    isOther = false;
                }
                return isOther;
            }

            internal bool IsTrainConsistEntry(NativeWorldConsist row)
            {
                System.Guid rowTrainId = row.Binding.Definition.TrainId;
                System.Guid ownTrainId = trainId;
                bool result;
                if (rowTrainId == ownTrainId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            internal bool IsTrainDefinition(SoftwareConsistDefinition row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownTrainId = trainId;
                bool result;
                if (rowTrainId == ownTrainId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }
        }
        /// <summary>
        /// Holds one cut's side of a split: the cut's train id, rolling stock by id, geometry, the
        /// proposed body, the placed train and its power units, plus the parent split scope.
        /// </summary>
        private sealed class SplitCutScope
        {
            public System.Guid cutId;

            public System.Collections.Generic.Dictionary<System.Guid, RuntimeRollingStock> inventory;

            public NativePhysicalFreightGeometry geometry;

            public System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan> proposedBody;

            public NativeWorldTrain placed;

            public System.Collections.Immutable.ImmutableArray<ConsistPowerUnit> power;

            public NativePhysicalWorld.SplitScope split;

            /// <summary>
            /// Picks the freight moves that belong to the cut.
            /// </summary>
            internal bool IsCutMove(RenvaTor.Runtime.Contracts.SimulationFreightMove row)
            {
                System.Guid rowCutId = row.CutId;
                System.Guid ownCutId = cutId;
                bool result;
                if (rowCutId == ownCutId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            internal bool IsCut(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownCutId = cutId;
                bool result;
                if (rowTrainId == ownCutId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            /// <summary>
            /// An id missing from inventory returns true, the same answer as a locomotive; only a
            /// known car that is not a locomotive returns false. IsUnknownOrLocomotiveCar is
            /// identical.
            /// </summary>
            internal bool IsUnknownOrLocomotive(System.Guid id)
            {
                if (!inventory.TryGetValue(id, out RuntimeRollingStock stock))
                {
                    return true;
                }
                return stock.IsLocomotive;
            }

            internal bool IsUnknownOrLocomotiveCar(System.Guid id)
            {
                if (!inventory.TryGetValue(id, out RuntimeRollingStock stock))
                {
                    return true;
                }
                return stock.IsLocomotive;
            }

            /// <summary>
            /// Excludes both sides of the split, the original train and the cut, so only formations
            /// of unrelated trains remain.
            /// </summary>
            internal bool IsOtherFormation(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrainFormation row)
            {
                return row.TrainId != split.trainId && row.TrainId != cutId;
            }

            internal bool IsOtherEngineless(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain row)
            {
                return row.TrainId != cutId;
            }

            /// <summary>
            /// Selects consists whose definition belongs to the cut rather than to the train being
            /// split.
            /// </summary>
            internal bool IsCutConsist(NativeWorldConsist row)
            {
                return row.Binding.Definition.TrainId == cutId;
            }

            /// <summary>
            /// The dictionary indexer throws when the locomotive is missing from inventory; the
            /// power unit's index in the sequence becomes its position.
            /// </summary>
            internal RenvaTor.Runtime.Contracts.SimulationConductorEquipment PowerEquipment(ConsistPowerUnit unit, int index)
            {
                return NativePhysicalWorld.FormationEquipment(inventory[unit.LocoId], new System.Nullable<int>(index));
            }

            /// <summary>
            /// Cars are numbered after all power units: with two power units, the car at index 0
            /// gets position 2 and the next car position 3.
            /// </summary>
            internal RenvaTor.Runtime.Contracts.SimulationConductorEquipment CarEquipment(System.Guid id, int index)
            {
                return NativePhysicalWorld.FormationEquipment(inventory[id], new System.Nullable<int>(power.Length + index));
            }
        }
        /// <summary>
        /// Connects a prepared split plan to the world of its cut scope, so a commit needs only the
        /// encoded operational data.
        /// </summary>
        private sealed class SplitCommitScope
        {
            public NativePhysicalWorld.PhysicalSplit plan;

            public NativePhysicalWorld.SplitCutScope cutScope;

            /// <summary>
            /// The commit uses the split's shared now, so it carries the same time as the other
            /// trains updated in that split.
            /// </summary>
            internal void Commit(string encoded)
            {
                cutScope.split.world.CommitSplit(plan, encoded, cutScope.split.now);
            }
        }
        /// <summary>
        /// Holds the values for ending a split by merging: the scale ratio to match, the residual
        /// cut and its blocks, the target and surviving consist definitions, and the train's own
        /// blocks.
        /// </summary>
        private sealed class SplitMergeScope
        {
            public double ratio;

            public System.Collections.Immutable.ImmutableArray<System.Guid> residualBlocks;

            public RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain residual;

            public SoftwareConsistDefinition targetConsist;

            public SoftwareConsistDefinition survivor;

            public System.Collections.Immutable.ImmutableArray<System.Guid> trainBlocks;

            public System.Guid residualCurrent;

            public NativePhysicalWorld.SplitCutScope cutScope;

            /// <summary>
            /// Scale ratios are compared with exact double equality, so any difference at all marks
            /// the unit as another scale; a locomotive missing from inventory throws.
            /// </summary>
            internal bool IsOtherScaleUnit(ConsistPowerUnit unit)
            {
                double scaleRatio = cutScope.inventory[unit.LocoId].ScaleRatio;
                double num = ratio;
                bool result;
                if (scaleRatio == num)
                {
                    result = false;
                    return result;
                }
                result = true;
                return result;
            }

            /// <summary>
            /// Same exact comparison as for power units, applied to a car id.
            /// </summary>
            internal bool IsOtherScaleCar(System.Guid id)
            {
                double scaleRatio = cutScope.inventory[id].ScaleRatio;
                double num = ratio;
                bool result;
                if (scaleRatio == num)
                {
                    result = false;
                    return result;
                }
                result = true;
                return result;
            }

            /// <summary>
            /// Blocks outside the residual are always kept; a residual block is kept only when the
            /// occupancy of the proposed body touches it.
            /// </summary>
            internal bool KeepsBlock(System.Guid block)
            {
                bool inResidual = residualBlocks.Contains(block);
                if (!inResidual)
                {
                    return true;
                }
                return cutScope.geometry.Occupancy(cutScope.proposedBody).TouchedBlockIds.Contains(block);
            }

            /// <summary>
            /// The split train's own definition is never unrelated; the cut's definition counts as
            /// unrelated only while a residual exists, so once the cut is absorbed its definition
            /// drops out as well.
            /// </summary>
            internal bool IsUnrelatedDefinition(SoftwareConsistDefinition row)
            {
                return row.TrainId != cutScope.split.trainId && (residual != null || row.TrainId != cutScope.cutId);
            }

            internal void Commit(string encoded)
            {
                // A null residual means the cut is absorbed into the split train; otherwise both
                // trains stay in the world with their blocks split between them.
                bool absorbed = residual == null;
                if (!absorbed)
                {
                    // The cut's record is read before SetTrains so the update below starts from
                    // its current placement.
                    NativeWorldTrain value = cutScope.split.world.trains[cutScope.cutId];
                    NativePhysicalWorld world = cutScope.split.world;
                    // Both trains are updated in one map and stored with a single SetTrains call:
                    // the split train gets trainBlocks, the cut keeps its record but gets
                    // residualCurrent and residualBlocks, and both get now.
                    System.Collections.Immutable.ImmutableDictionary<System.Guid, NativeWorldTrain> p = cutScope.split.world.trains.SetItem(cutScope.split.trainId, cutScope.placed with {Placement = cutScope.placed.Placement with
                    {OccupiedBlockIds = trainBlocks}, LastUpdatedUtc = cutScope.split.now});
                    world.SetTrains(p.SetItem(cutScope.cutId, value with {Placement = value.Placement with
                    {CurrentBlockId = residualCurrent, OccupiedBlockIds = residualBlocks}, LastUpdatedUtc = cutScope.split.now}));
                }
                else
                {
                    // The target consist's registration is removed before the survivor is
                    // registered. If registration then fails, the target consist is registered
                    // again and the reported reason is thrown, and if none is given a fixed code
                    // is used.
                    cutScope.split.world.registry.Unregister(targetConsist.ConsistId);
                    ConsistAddressRegistrationResult consistAddressRegistrationResult = cutScope.split.world.registry.Register(survivor);
                    ConsistAddressRegistrationResult registration = consistAddressRegistrationResult;
                    if (!registration.Success)
                    {
                        cutScope.split.world.registry.Register(targetConsist);
                        throw NativePhysicalWorld.Invalid((registration.Reason ?? "native_physical_composition_address_changed"));
                    }
                    // The target consist is replaced by the survivor under the survivor's id,
                    // bound to the new registration.
                    cutScope.split.world.consists = cutScope.split.world.consists.Remove(targetConsist.ConsistId).SetItem(survivor.ConsistId, new NativeWorldConsist(registration.Binding, false, System.Collections.Immutable.ImmutableArray<string>.Empty));
                    // The absorbed cut no longer exists as a train, so it is dropped from
                    // knownTrains, from trains below, and from facingEvidence.
                    cutScope.split.world.knownTrains = cutScope.split.world.knownTrains.Remove(cutScope.cutId);
                    // The split train is rebuilt from the placed placement with trainBlocks and
                    // the survivor's consist and registration ids, so it now refers to the
                    // surviving consist.
                    cutScope.split.world.SetTrains(cutScope.split.world.trains.Remove(cutScope.cutId).SetItem(cutScope.split.trainId, new NativeWorldTrain(cutScope.placed.Placement with
                    {OccupiedBlockIds = trainBlocks}, survivor.ConsistId, registration.Binding.RegistrationId, cutScope.split.now)));
                    cutScope.split.world.facingEvidence = cutScope.split.world.facingEvidence.Remove(cutScope.cutId);
                }
                // Runs after both branches; when registration failed above, the throw skips this,
                // so revision, operational data and the save flag stay unchanged.
                cutScope.split.world.RetireTrainWorldProof(cutScope.cutId);
                NativePhysicalWorld owner = cutScope.split.world;
                owner.operationalData = encoded;
                // Each commit raises the revision by one and marks the world as needing a save.
                owner.revision = owner.revision + 1L;
                owner.requiresSave = true;
            }
        }
        /// <summary>
        /// Holds a single graph node for checks on edges and industry spots.
        /// </summary>
        private sealed class NodeScope
        {
            public RuntimeGraphNode node;

            /// <summary>
            /// True only for a measured edge whose source or target is the node; an unmeasured edge
            /// returns false even when it is attached.
            /// </summary>
            internal bool IsMeasuredEdgeAtNode(RuntimeGraphEdge edge)
            {
                bool measured = edge.IsMeasured;
                bool touches;
                bool result0;
                if (!measured)
                {
                    touches = false;
                }
                else
                {
                    System.Guid sourceNodeId = node.Id;
                    System.Guid source = edge.SourceNodeId;
                    bool result;
                    if (sourceNodeId == source)
                    {
                        result = true;
                        return result;
                    }
                    System.Guid targetNodeId = node.Id;
                    System.Guid target = edge.TargetNodeId;
                    bool flag;
                    if (targetNodeId == target)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    touches = flag;
                }
                if (!touches)
                {
                    result0 = false;
                }
                else {
                    result0 = true;
                }
                return result0;
            }
            /// <summary>
            /// Matches spots whose industry node is this node.
            /// </summary>
            internal bool IsSpotAtNode(RenvaTor.Runtime.Contracts.IndustrySpotDefinition spot)
            {
                System.Guid industryNodeId = spot.IndustryNodeId;
                System.Guid nodeId = node.Id;
                bool result;
                if (industryNodeId == nodeId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }
        }
        /// <summary>
        /// Holds one industry service request, the chosen spot profile and rolling stock by id,
        /// used to match spots, test footprints against the spot and reject cars.
        /// </summary>
        private sealed class IndustryServiceScope
        {
            public RenvaTor.Runtime.Contracts.SimulationIndustryServiceRequest service;

            public RenvaTor.Runtime.Contracts.IndustrySpotDefinition profile;

            public System.Collections.Generic.Dictionary<System.Guid, RuntimeRollingStock> inventory;

            /// <summary>
            /// Matches spots that belong to the requested industry node.
            /// </summary>
            internal bool IsServiceIndustrySpot(RenvaTor.Runtime.Contracts.IndustrySpotDefinition spot)
            {
                System.Guid industryNodeId = spot.IndustryNodeId;
                System.Guid id = service.IndustryNodeId;
                bool result;
                if (industryNodeId == id)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            /// <summary>
            /// With no SpotId in the request, no spot matches: a missing id returns false rather
            /// than matching every spot.
            /// </summary>
            internal bool IsRequestedSpot(RenvaTor.Runtime.Contracts.IndustrySpotDefinition spot)
            {
                System.Guid spotId = spot.SpotId;
                System.Nullable<System.Guid> expected = service.SpotId;
                bool flag;
                if (!expected.HasValue)
                {
                    flag = false;
                }
                else
                {
                    flag = (spotId == expected.GetValueOrDefault());
                }
                return flag;
            }

            internal bool OverlapsSpot(System.Collections.Generic.IEnumerable<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan> footprint)
            {
                // Only spans on the spot's edge count; each span is turned into a low and a high
                // end, so a span given in either direction, as Reversed produces, gives the same
                // result.
                return System.Linq.Enumerable.Any<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan>(footprint, new System.Func<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan, bool>((RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan span) => {
                    System.Guid edgeId = span.EdgeId;
                    System.Guid edge = profile.EdgeId;
                    bool result;
                    if (edgeId != edge)
                    {
                        result = false;
                        return result;
                    }
                    double fromMm = span.FromMm;
                    double toMm0 = span.ToMm;
                    double upper = System.Math.Max(fromMm, toMm0);
                    double max = System.Math.Min(upper, profile.ToMm);
                    double fromMm0 = span.FromMm;
                    double toMm = span.ToMm;
                    double lower = System.Math.Min(fromMm0, toMm);
                    double min = System.Math.Max(lower, profile.FromMm);
                    // The overlap is the smaller high end minus the larger low end, and must
                    // exceed 0.000001 mm: a span 500 to 200 against a spot 300 to 800 overlaps by
                    // 200 mm, while 100 to 300 only touches it and does not count. The spot's
                    // FromMm must not be greater than its ToMm.
                    double overlap = max - min;
                    bool overlaps = overlap > 0.000001;
                    bool result0;
                    if (overlaps)
                    {
                        result0 = true;
                        return result0;
                    }
                    result0 = false;
                    return result0;
                }));
            }

            /// <summary>
            /// A default or empty footprint returns false instead of being enumerated.
            /// </summary>
            internal bool CutOverlapsSpot(RenvaTor.Runtime.Core.Organizations.NativeEnginelessTrain cut)
            {
                bool empty = cut.Footprint.IsDefaultOrEmpty;
                bool overlaps;
                if (empty)
                {
                    overlaps = false;
                }
                else
                {
                    overlaps = OverlapsSpot(cut.Footprint);
                }
                return overlaps;
            }

            /// <summary>
            /// Unknown cars are rejected; known cars pass only when their type appears in
            /// AcceptedCarTypes, compared ordinally and with case, so an empty accepted list
            /// rejects every car.
            /// </summary>
            internal bool IsRejectedCar(System.Guid id)
            {
                bool known = inventory.TryGetValue(id, out RuntimeRollingStock row);
                bool result;
                if (!known)
                {
                    result = true;
                    return result;
                }
                bool flag = profile.AcceptedCarTypes.Contains(row.RollingStockType, System.StringComparer.Ordinal);
                bool rejected;
                if (flag)
                {
                    rejected = false;
                }
                else
                {
                    rejected = true;
                }
                return rejected;
            }
        }
        /// <summary>
        /// Holds a composition result and, per locomotive id, every power unit and consist
        /// definition found for it, so units can be carried into the rebuilt trains.
        /// </summary>
        private sealed class CompositionScope
        {
            public RenvaTor.Runtime.Core.Organizations.NativeCompositionResult composition;

            public System.Collections.Generic.Dictionary<System.Guid, System.ValueTuple<ConsistPowerUnit, SoftwareConsistDefinition>[]> units;

            public System.Func<RenvaTor.Runtime.Core.Organizations.NativeCompositionTrain, bool> changedTrains;

            public System.Func<RenvaTor.Runtime.Core.Organizations.NativeCompositionUnit, int, ConsistPowerUnit> powerUnits;

            /// <summary>
            /// Only trains the composition changed or created are selected; Changed is tested first
            /// and Created only when that fails.
            /// </summary>
            internal bool IsChangedOrCreated(RenvaTor.Runtime.Core.Organizations.NativeCompositionTrain row)
            {
                bool changed = composition.Changed.Contains(row.TrainId);
                bool touched;
                if (!changed)
                {
                    touched = composition.Created.Contains(row.TrainId);
                }
                else
                {
                    touched = true;
                }
                return touched;
            }

            /// <summary>
            /// Starts from the matched existing unit and overwrites only Position, with the unit's
            /// index in the composition, and FacingForward; other fields carry over.
            /// </summary>
            internal ConsistPowerUnit ToPowerUnit(RenvaTor.Runtime.Core.Organizations.NativeCompositionUnit unit, int index)
            {
                ConsistPowerUnit powerUnit = FindUnit(unit.LocomotiveId).Item1 with
                {Position = index, FacingForward = unit.FacingForward};
                return powerUnit;
            }

            /// <summary>
            /// A locomotive id must map to exactly one candidate; an id not in units throws the
            /// missing code, and any other count, including an empty array, throws the reused code.
            /// </summary>
            internal System.ValueTuple<ConsistPowerUnit, SoftwareConsistDefinition> FindUnit(System.Guid locomotiveId)
            {
                bool found = units.TryGetValue(locomotiveId, out System.ValueTuple<ConsistPowerUnit, SoftwareConsistDefinition>[] candidates);
                if (found)
                {
                    if (candidates.Length == 1)
                    {
                        return candidates[0];
                    }
                    throw NativePhysicalWorld.Invalid("native_physical_composition_locomotive_reused");
                }
                throw NativePhysicalWorld.Invalid("native_physical_composition_locomotive_missing");
            }
        }
        /// <summary>
        /// Holds one consist definition and its lead locomotive id, for finding the package consist
        /// of the same train and the lead unit within a composition.
        /// </summary>
        private sealed class PackageConsistScope
        {
            public SoftwareConsistDefinition definition;

            public System.Guid lead;

            internal bool IsDefinitionPackage(RuntimePackageConsist row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid definitionTrainId = definition.TrainId;
                bool result;
                if (rowTrainId == definitionTrainId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            internal bool IsLeadUnit(RenvaTor.Runtime.Core.Organizations.NativeCompositionUnit unit)
            {
                System.Guid locomotiveId = unit.LocomotiveId;
                System.Guid leadId = lead;
                bool result;
                if (locomotiveId == leadId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }
        }
        /// <summary>
        /// Gives vehicle lengths from rolling stock, returning null when the length cannot be used.
        /// </summary>
        private sealed class VehicleLengthScope
        {
            public System.Collections.Generic.Dictionary<System.Guid, RuntimeRollingStock> inventory;

            /// <summary>
            /// Null for an unknown id, a NaN or infinite length, or a length of zero or less; a car
            /// of 14500 mm gives 14500, and one of 0 gives null.
            /// </summary>
            internal System.Nullable<double> LengthOf(System.Guid id)
            {
                bool known = inventory.TryGetValue(id, out RuntimeRollingStock car);
                bool usable;
                if (!known)
                {
                    usable = false;
                }
                else
                {
                    bool finite = double.IsFinite(car.LengthMm);
                    if (!finite)
                    {
                        usable = false;
                    }
                    else {
                        usable = (car.LengthMm > 0.0);
                    }
                }
                System.Nullable<double> result;
                if (!usable)
                {
                    result = default(System.Nullable<double>);
                    return result;
                }
                result = new System.Nullable<double>(car.LengthMm);
                return result;
            }

            /// <summary>
            /// Looks up a composition vehicle by its VehicleId, with the same null rules as
            /// LengthOf.
            /// </summary>
            internal System.Nullable<double> VehicleLength(RenvaTor.Runtime.Core.Organizations.NativeCompositionVehicle item)
            {
                System.Nullable<double> length = LengthOf(item.VehicleId);
                return length;
            }
        }
        /// <summary>
        /// Holds the values for detaching part of a train as a new train: the new id and consist,
        /// names, the leaving makeup and body, the tail blocks, and the train it leaves.
        /// </summary>
        private sealed class DetachScope
        {
            public System.Guid newId;

            public System.Collections.Immutable.ImmutableArray<System.Guid> tailBlocks;

            public System.Guid newConsist;

            public string name;

            public RenvaTor.Runtime.Core.Organizations.NativeCompositionMakeup leaving;

            public string newName;

            public bool engineless;

            public System.Guid trainId;

            public bool markAsSet;

            public System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan> leavingBody;

            public System.Func<ConsistAddressBinding, bool> otherBindings;

            internal bool IsNewCutMove(RenvaTor.Runtime.Contracts.SimulationFreightMove move)
            {
                System.Guid cutId = move.CutId;
                System.Guid id = newId;
                bool result;
                if (cutId == id)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            /// <summary>
            /// A row matches when newId equals either its train id or its consist id; the composed
            /// and retired checks below use the same rule.
            /// </summary>
            internal bool IsNewCompositionTrain(RenvaTor.Runtime.Core.Organizations.NativeCompositionTrain row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownId = newId;
                bool matches;
                if (rowTrainId == ownId)
                {
                    matches = true;
                }
                else
                {
                    System.Guid consistId = row.ConsistId;
                    System.Guid id = newId;
                    bool flag;
                    if (consistId == id)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    matches = flag;
                }
                return matches;
            }

            internal bool IsNewComposedTrain(RenvaTor.Runtime.Core.Organizations.NativeComposedTrain row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownId = newId;
                bool matches;
                if (rowTrainId == ownId)
                {
                    matches = true;
                }
                else
                {
                    System.Guid consistId = row.ConsistId;
                    System.Guid id = newId;
                    bool flag;
                    if (consistId == id)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    matches = flag;
                }
                return matches;
            }

            internal bool IsNewRetiredTrain(RenvaTor.Runtime.Core.Organizations.NativeRetiredTrain row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownId = newId;
                bool matches;
                if (rowTrainId == ownId)
                {
                    matches = true;
                }
                else
                {
                    System.Guid consistId = row.ConsistId;
                    System.Guid id = newId;
                    bool flag;
                    if (consistId == id)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    matches = flag;
                }
                return matches;
            }

            /// <summary>
            /// An engineless departure records the train it left as LeftBy and keeps leavingBody as
            /// its body; otherwise LeftBy is null and the body is empty. The dial value and the
            /// leaving locomotives pass through unchanged.
            /// </summary>
            internal RenvaTor.Runtime.Core.Organizations.NativeComposedTrain ComposeLeaving(int dial)
            {
                System.Nullable<System.Guid> leftBy;
                if (!engineless)
                {
                    leftBy = default(System.Nullable<System.Guid>);
                }
                else
                {
                    leftBy = new System.Nullable<System.Guid>(trainId);
                }
                RenvaTor.Runtime.Core.Organizations.NativeComposedTrain composed = new RenvaTor.Runtime.Core.Organizations.NativeComposedTrain(newId, newConsist, true, name, dial, leaving.Locomotives)
                {
                    NameOrigin = TrainCouplingDecider.NewTrainOrigin(newName),
                    LeftBy = leftBy,
                    IsSet = markAsSet,
                    Body = (engineless ? leavingBody : System.Collections.Immutable.ImmutableArray<RenvaTor.Runtime.Core.Organizations.NativeSimulationTrackSpan>.Empty)
                };
                return composed;
            }

            /// <summary>
            /// Selects bindings of every train except the one the cut leaves.
            /// </summary>
            internal bool IsOtherBinding(ConsistAddressBinding row)
            {
                System.Guid rowTrainId = row.Definition.TrainId;
                System.Guid ownTrainId = trainId;
                bool isOther;
                if (rowTrainId == ownTrainId)
                {
                    isOther = false;
                }
                else
                {
                    isOther = true;
                }
                return isOther;
            }

            internal bool IsTrainConsist(NativeWorldConsist row)
            {
                System.Guid rowTrainId = row.Binding.Definition.TrainId;
                System.Guid ownTrainId = trainId;
                bool result;
                if (rowTrainId == ownTrainId)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            /// <summary>
            /// Marks one block as shared with the train the cut leaves.
            /// </summary>
            internal RenvaTor.Runtime.Core.Organizations.NativeSharedBlock ShareBlock(System.Guid block)
            {
                RenvaTor.Runtime.Core.Organizations.NativeSharedBlock shared = new RenvaTor.Runtime.Core.Organizations.NativeSharedBlock(block, trainId);
                return shared;
            }

            /// <summary>
            /// Keeps formations of every train except the one the cut leaves.
            /// </summary>
            internal bool IsOtherFormation(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrainFormation row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid ownTrainId = trainId;
                bool isOther;
                if (rowTrainId != ownTrainId)
                {
                    isOther = true;
                }
                else
                {
                    isOther = false;
                }
                return isOther;
            }
        }
        /// <summary>
        /// Holds the blocks that the remaining train still touches, alongside the detach scope with
        /// the tail blocks.
        /// </summary>
        private sealed class DetachBlockScope
        {
            public System.Collections.Immutable.ImmutableArray<System.Guid> retainedTouched;

            public NativePhysicalWorld.DetachScope detach;

            /// <summary>
            /// A block the remaining train touches is kept even when it is also a tail block; any
            /// other block is kept only when it is not in the tail, so a block only in the tail is
            /// dropped.
            /// </summary>
            internal bool KeepsBlock(System.Guid block)
            {
                bool touched = retainedTouched.Contains(block);
                bool keeps;
                if (touched)
                {
                    keeps = true;
                }
                else
                {
                    keeps = !detach.tailBlocks.Contains(block);
                }
                return keeps;
            }
        }
        /// <summary>
        /// Holds the ids for a merge: the primary and secondary trains taking part, and which of
        /// them survives and which is absorbed.
        /// </summary>
        private sealed class MergeScope
        {
            public System.Guid primaryId;

            public System.Guid survivorId;

            public System.Guid absorbedId;

            public System.Guid secondaryId;

            /// <summary>
            /// Can hold a delegate for the uninvolved-binding filter so it is created once per
            /// merge.
            /// </summary>
            public System.Func<ConsistAddressBinding, bool> uninvolvedBindings;

            /// <summary>
            /// Survivor and absorbed checks use survivorId and absorbedId, while the uninvolved
            /// checks below use primaryId and secondaryId.
            /// </summary>
            internal bool IsSurvivorConsist(NativeWorldConsist row)
            {
                System.Guid rowTrainId = row.Binding.Definition.TrainId;
                System.Guid survivor = survivorId;
                bool result;
                if (rowTrainId == survivor)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            internal bool IsAbsorbedConsist(NativeWorldConsist row)
            {
                System.Guid rowTrainId = row.Binding.Definition.TrainId;
                System.Guid absorbed = absorbedId;
                bool result;
                if (rowTrainId == absorbed)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            /// <summary>
            /// A binding is uninvolved only when its train is neither the primary nor the
            /// secondary; the formation and definition checks below apply the same rule.
            /// </summary>
            internal bool IsUninvolvedBinding(ConsistAddressBinding row)
            {
                System.Guid rowTrainId = row.Definition.TrainId;
                System.Guid primary = primaryId;
                bool uninvolved;
                if (rowTrainId == primary)
                {
                    uninvolved = false;
                }
                else
                {
                    System.Guid id = row.Definition.TrainId;
                    System.Guid secondary = secondaryId;
                    bool flag;
                    if (id != secondary)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    uninvolved = flag;
                }
                return uninvolved;
            }

            /// <summary>
            /// IsSurvivorDefinitionEntry gives the same result, so either can select the survivor's
            /// definition.
            /// </summary>
            internal bool IsSurvivorDefinition(SoftwareConsistDefinition row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid survivor = survivorId;
                bool matches;
                if (rowTrainId == survivor)
                {
                    matches = true;
                }
                else
                {
                    matches = false;
                }
                return matches;
            }

            internal bool IsSurvivorDefinitionEntry(SoftwareConsistDefinition row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid survivor = survivorId;
                bool result;
                if (rowTrainId == survivor)
                {
                    result = true;
                    return result;
                }
                result = false;
                return result;
            }

            internal bool IsUninvolvedFormation(RenvaTor.Runtime.Core.Organizations.NativeSimulationTrainFormation row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid primary = primaryId;
                bool uninvolved;
                if (rowTrainId == primary)
                {
                    uninvolved = false;
                }
                else
                {
                    System.Guid trainId = row.TrainId;
                    System.Guid secondary = secondaryId;
                    bool flag;
                    if (trainId != secondary)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    uninvolved = flag;
                }
                return uninvolved;
            }

            internal bool IsUninvolvedDefinition(SoftwareConsistDefinition row)
            {
                System.Guid rowTrainId = row.TrainId;
                System.Guid primary = primaryId;
                bool uninvolved;
                if (rowTrainId == primary)
                {
                    uninvolved = false;
                }
                else
                {
                    System.Guid trainId = row.TrainId;
                    System.Guid secondary = secondaryId;
                    bool flag;
                    if (trainId != secondary)
                    {
                        flag = true;
                    }
                    else
                    {
                        flag = false;
                    }
                    uninvolved = flag;
                }
                return uninvolved;
            }
        }
        private sealed partial class MeetScope
        {
            /// <summary>
            /// Holds the two trains of a meet, the blocks where they meet and rolling stock by id.
            /// </summary>
            public System.Guid primaryId;

            public System.Guid secondaryId;

            public System.Collections.Generic.HashSet<System.Guid> meetBlocks;

            public System.Collections.Generic.Dictionary<System.Guid, RuntimeRollingStock> inventory;
        }
    }
}
