/*
 * Small helper classes each hold one or a few values in public fields, so their methods can be
 * used as predicates or selectors. They cover work-order matching, finding spans on an edge,
 * positive vehicle lengths from an inventory, and locomotive or equipment matching by id. Those
 * fields have to be set before the methods run. NearestSpanSearch updates a NearestSpanState
 * passed by ref, keeping the nearest span end at or ahead of an offset in the chosen direction.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    private sealed partial class WorkOrderMatch
    {
        public SimulationUsageCommand command;

        /// <summary>
        /// Two missing work-order ids count as a match; if only one is missing there is no match;
        /// otherwise the two values must be equal.
        /// </summary>
        internal bool MatchesEvent(SimulationUsageEvent entry)
        {
            var a = entry.WorkOrderId;
            var b = command.WorkOrderId;
            if (a.HasValue != b.HasValue)
            {
                return false;
            }
            if (!a.HasValue)
            {
                return true;
            }
            return a.GetValueOrDefault() == b.GetValueOrDefault();
        }

        /// <summary>
        /// Unlike MatchesEvent, a command without a work-order id matches no row. A set id matches
        /// only an equal row id, because a null row id compares unequal under lifted ==.
        /// </summary>
        internal bool MatchesMechanicWork(SimulationMechanicWork row)
        {
            var a = row.WorkOrderId;
            var b = command.WorkOrderId;
            if (!b.HasValue)
            {
                return false;
            }
            return a == b.GetValueOrDefault();
        }
    }

    private sealed class NearestSpanSearch
    {
        public RuntimeGraphEdge edge;

        public bool along;

        public double offset;

        public Func<NativeSimulationTrackSpan, bool> edgeFilter;

        internal bool IsOnEdge(NativeSimulationTrackSpan span)
        {
            return span.EdgeId == edge.Id;
        }

        /// <summary>
        /// When along is true the near end is the smaller of FromMm and ToMm, otherwise the larger,
        /// and distance is positive ahead of offset. Example: along, span 500..200, offset 100
        /// gives near end 200 and distance 100. Not along, span 20..60, offset 100 gives near end
        /// 60 and distance 40.
        /// </summary>
        internal void ConsiderSpan(NativeSimulationTrackSpan span, Guid owner, ref NearestSpanState state)
        {
            var nearEnd = (along ? Math.Min(span.FromMm, span.ToMm) : Math.Max(span.FromMm, span.ToMm));
            var distance = (nearEnd - offset) * (along ? 1 : -1);
            // Spans lying behind offset by more than 1e-6 mm are skipped; the tolerance keeps a
            // span whose near end sits at offset despite rounding.
            if (!(distance < -1e-06))
            {
                var nearest = state.nearest;
                // Replaces the stored result when there is none yet or when the stored distance is
                // greater; on a tie the earlier span stays.
                if (!nearest.HasValue || !((nearest.GetValueOrDefault().Item1 - offset) * (along ? 1 : -1) <= distance))
                {
                    state.nearest = (nearEnd, owner);
                }
            }
        }
    }

    private sealed class VehicleLengthLookup
    {
        public Dictionary<Guid, RuntimeRollingStock> inventory;

        internal double? LengthOf(Guid id)
        {
            // Returns null for an id missing from the inventory and for a length that is NaN,
            // infinite, zero or negative.
            if (!inventory.TryGetValue(id, out var runtimeRollingStock) || !double.IsFinite(runtimeRollingStock.LengthMm) || !(runtimeRollingStock.LengthMm > 0.0))
            {
                return null;
            }
            return runtimeRollingStock.LengthMm;
        }

        internal double? LengthOfVehicle(NativeCompositionVehicle item)
        {
            return LengthOf(item.VehicleId);
        }
    }

    private sealed class LocomotiveMatch
    {
        public Guid named;

        internal bool IsNamedLocomotive(NativeCompositionUnit unit)
        {
            return unit.LocomotiveId == named;
        }
    }

    private sealed class EquipmentMatch
    {
        public SimulationConductorEquipment item;

        internal bool IsPowerUnit(PowerUnit unit)
        {
            return unit.Id == item.RollingStockId;
        }

        internal bool IsConsistMember(RuntimeConsistMember member)
        {
            return member.RollingStockId == item.RollingStockId;
        }
    }

    /// <summary>
    /// Static delegate slots shared across all engine instances; each stays null until assigned.
    /// </summary>
    private static class DelegateCache
    {
        public static Func<decimal?, decimal?, decimal?> decimalCombiner;

        public static Func<string, NativeRuleExpressionValue> ruleValueFactory;

        public static Func<NativeSimulationScheduleLegPath, object> legPathSelector;
    }

    /// <summary>
    /// Mutable value grouping a route search's inputs and counters; as a struct it is copied on
    /// assignment, so updates persist only if it is passed by ref.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct RouteSearchState
    {
        public int budget;

        public int found;

        public string unresolved;

        public OrganizationSimulationTrainEngine engine;

        public HashSet<Guid> visited;

        public Guid start;

        public IReadOnlySet<Guid> departures;

        public SignalRoutePlan route;

        public Guid headEdge;

        public bool along;

        public Guid boundary;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct NearestSpanState
    {
        /// <summary>
        /// Null until the first span is accepted; it then holds that span's near-end position and
        /// its owner id.
        /// </summary>
        public (double Position, Guid Owner)? nearest;
    }
}
