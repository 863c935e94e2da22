/*
 * Works out how far a train may step under speed limits, returns snapshots of trains taken under
 * the gate lock, and builds the train catalog. BuildCatalog registers trains in a fixed order.
 * Roster consists with no saved counterpart come first, then saved consists, and last every
 * inventory item no train has claimed. That order matters because each registration adds its
 * vehicles to a shared assigned set, and the final pass reads that set to find the leftovers. The
 * capture methods read the trains dictionary that BuildCatalog fills.
 */
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed partial class OrganizationSimulationTrainEngine
{
    /// <summary>
    /// First clamps to the requested MaximumStep. If a mph limit is set, it then probes steps
    /// downward from the maximum and returns the first step whose leading movement fact is at or
    /// under the limit. For example, with maximum 5, requested step 3 and limit 20, step 3 at 25
    /// mph fails and step 2 at 15 mph returns 2. Step 1 is never probed, so a failure at step 2
    /// returns 0.
    /// </summary>
    private int ApplyRequestedTrainSpeedLimit(
        Train train,
        int maximum,
        NativeTrainSpeedLimitDecision? request)
    {
        if (request?.MaximumStep is { } requestedStep)
        {
            maximum = Math.Min(maximum, requestedStep);
        }

        if (request?.MaximumSpeedMph is not { } limit)
        {
            return maximum;
        }

        while (maximum >= 2)
        {
            var footprint = CaptureTrainMovementFacts(
                train,
                maximum,
                train.Forward);
            // Only the first footprint entry is checked. An empty footprint or a null speed counts
            // as over the limit, so the loop moves to a lower step.
            var speed = footprint.FirstOrDefault()?.SpeedMph;
            if (speed is not null && speed <= limit)
            {
                return maximum;
            }

            maximum--;
        }

        return 0;
    }

    /// <summary>
    /// With no request, or a step of 1 or less, the step comes back unchanged and no refusal is
    /// set. Otherwise each step from the given one down to 2 is checked against the intersection of
    /// the request and the rule evaluation for that step. Most candidate refusals only lower the
    /// step. A missing evaluation, an unmatched intersection or a projection refusal stops the
    /// search at once with 0.
    /// </summary>
    private int ApplyCandidateTrainSpeedLimit(
        Train train,
        int step,
        NativeTrainSpeedLimitDecision? request,
        DateTimeOffset at,
        NativeRuleEvaluationBudget? budget,
        out string? refusal)
    {
        refusal = null;
        if (request is null || step <= 1)
        {
            return step;
        }

        while (step >= 2)
        {
            var evaluated = EvaluateTrainSpeedLimits(
                train,
                step,
                train.Forward,
                at,
                budget);
            if (evaluated is null)
            {
                refusal = "train_speed_limit_rule_world_required";
                return 0;
            }

            var combined = NativeTrainSpeedLimitDecision.Intersect(request, evaluated);
            if (combined.Matched is null)
            {
                refusal = combined.Reason ?? "train_speed_limit_rule_unresolved";
                return 0;
            }

            var reason = combined.CandidateRefusal(
                step,
                evaluated.SimulationFacts?.SpeedMph);
            // This refusal ends the search, unlike other candidate refusals, which make the loop
            // try a smaller step.
            if (reason == "train_speed_limit_rule_projection_required")
            {
                refusal = reason;
                return 0;
            }

            if (reason is null)
            {
                return step;
            }

            step--;
        }

        refusal = "train_speed_limit_rule_stopped";
        return 0;
    }

    /// <summary>
    /// Gives null for an unknown train, or for one with no current block or an empty footprint. The
    /// footprint is spread into a new collection for the result.
    /// </summary>
    internal NativeSimulationTrainMovement? CaptureStartRetryPlacement(Guid trainId)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train) ||
                train.CurrentBlockId == Guid.Empty ||
                train.Footprint.Count == 0)
            {
                return null;
            }

            return new NativeSimulationTrainMovement(
                train.Id,
                train.LengthMm,
                train.CurrentBlockId,
                train.Forward,
                [.. train.Footprint]);
        }
    }

    internal NativeTrainReversalFacts? CaptureReversalFacts(Guid trainId, string kind)
    {
        lock (gate)
        {
            if (!trains.TryGetValue(trainId, out var train))
            {
                return null;
            }

            // Null when formation state has no row for this train.
            var carIds = formationState.Trains
                .FirstOrDefault(row => row.TrainId == trainId)
                ?.CarIds;
            var type = NativeTrainTypeClassifier.Classify(train.Equipment).Type;
            // DistinctBy keeps the first item for each id, so repeated inventory ids do not make
            // ToDictionary throw here.
            var equipment = definition.Roster.Inventory
                .DistinctBy(item => item.Id)
                .ToDictionary(item => item.Id);
            var powerUnits = train.PowerUnits
                .Select(unit => unit.Id)
                .ToArray();
            return RuntimeTrainComposition.ReversalFacts(
                kind,
                trainId,
                type,
                train.Package,
                equipment,
                powerUnits,
                train.LightEngine,
                carIds);
        }
    }

    internal NativeTrainType ScheduleTrainType(Guid trainId)
    {
        lock (gate)
        {
            // Trains not in the catalog are reported as Unknown, not as an error.
            return trains.TryGetValue(trainId, out var train)
                ? NativeTrainTypeClassifier.Classify(train.Equipment).Type
                : NativeTrainType.Unknown;
        }
    }

    /// <summary>
    /// Only placed trains are listed, meaning those with a footprint and a current block. They are
    /// ordered by id, so the output order is stable.
    /// </summary>
    internal ImmutableArray<NativeSimulationScheduleStartCandidate>
        CaptureScheduleStartCandidates()
    {
        lock (gate)
        {
            return [.. trains.Values
                .Where(train => train.Footprint.Count != 0 &&
                    train.CurrentBlockId != Guid.Empty)
                .OrderBy(train => train.Id)
                .Select(train =>
                {
                    // Refusal precedence: a drive refusal first, then ownership by a schedule,
                    // then a hostler refusal, then a requested step above 1, then an effective
                    // step above 1. A null reason marks the train as able to start.
                    var trainDriveRefusal = DriveRefusal(train);
                    var reason = trainDriveRefusal ??
                        (train.Schedule is null
                            ? HostlerOwnershipRefusal(train.Id) is { } hostlerRefusal
                                ? hostlerRefusal
                                : train.RequestedStep > 1
                                ? "simulation_schedule_start_train_driven"
                                : train.EffectiveStep > 1
                                    ? "simulation_schedule_start_train_moving"
                                    : null
                            : "simulation_schedule_train_owned");
                    return new NativeSimulationScheduleStartCandidate(
                        train.Id,
                        train.CurrentBlockId,
                        reason);
                })];
        }
    }

    /// <summary>
    /// Throws when every consist was excluded and no train at all was registered. A catalog that
    /// ends up empty with nothing excluded is accepted.
    /// </summary>
    private void BuildCatalog(SavedOperationalState? restored)
    {
        // ToDictionary throws on repeated inventory ids here, before any train is registered.
        var inventory = definition.Roster.Inventory.ToDictionary(item => item.Id);
        var assigned = new HashSet<Guid>();
        var excluded = new List<SimulationExcludedTrain>();
        var memberCount = 0;
        // A null restored state gives an empty map. Saved rows with a default train id are
        // ignored.
        var savedConsists = restored?.Consists
            .Where(row => row.TrainId != default)
            .ToDictionary(row => row.TrainId) ?? [];

        foreach (var definitionConsist in definition.Roster.Consists.Where(row => row.TrainId != Guid.Empty))
        {
            // A saved consist with the same train id takes precedence; it is registered in the
            // second loop instead.
            if (savedConsists.ContainsKey(definitionConsist.TrainId))
            {
                continue;
            }

            var cab = definitionConsist.LeadLocomotiveId;
            // Only members that resolve to locomotives in the inventory become power units.
            var powerUnits = definitionConsist.Members
                .Where(member => inventory.TryGetValue(member.RollingStockId, out var item)
                    && item.IsLocomotive)
                .Select(member => new PowerUnit(
                    member.RollingStockId,
                    member.FacingForward))
                .ToArray();
            var reason = CatalogMemberReason(
                cab,
                definitionConsist.Members.Select(member => member.RollingStockId).ToArray(),
                powerUnits);
            if (reason is not null)
            {
                excluded.Add(new SimulationExcludedTrain(
                    definitionConsist.TrainId,
                    definitionConsist.Name,
                    reason));
                // Members of an excluded consist are still marked assigned, so the leftover pass
                // does not turn them into standalone trains.
                foreach (var member in definitionConsist.Members)
                {
                    assigned.Add(member.RollingStockId);
                }

                RuntimeTrace.Write(
                    $"simulation catalog left out consist {definitionConsist.TrainId:D} \"{RuntimeTrace.Bounded(definitionConsist.Name)}\" " +
                    $"reason {reason} layout {definition.LayoutId:D}");
                continue;
            }

            // The running locomotive is the lead if it is a known locomotive. Otherwise it is the
            // lowest-position locomotive member, and otherwise Guid.Empty.
            var runTrain = inventory.TryGetValue(cab, out var cabItem) && cabItem.IsLocomotive
                ? cab
                : definitionConsist.Members
                    .OrderBy(member => member.Position)
                    .FirstOrDefault(member => inventory.TryGetValue(member.RollingStockId, out var item) && item.IsLocomotive)?.RollingStockId
                    ?? Guid.Empty;
            Register(
                definitionConsist.TrainId,
                definitionConsist.Name,
                runTrain,
                definitionConsist.ConsistAddress,
                definitionConsist.Members.Select(member => member.RollingStockId),
                powerUnits,
                RuntimeTrainComposition.LengthMm(
                    definitionConsist,
                    inventory,
                    definitionConsist.Members.Select(member => member.RollingStockId)),
                definitionConsist.Members
                    .GroupBy(member => member.RollingStockId)
                    .Where(group => group.Count() == 1)
                    .ToDictionary(group => group.Key, group => group.Single().Position),
                definitionConsist);
        }

        foreach (var consist in savedConsists.Values)
        {
            // The lowest-position power unit drives the train. First throws if a saved consist has
            // no power units.
            var locoId = consist.PowerUnits.OrderBy(unit => unit.Position).First().LocoId;
            // SingleOrDefault throws if the roster lists two consists with this train id.
            var definitionConsist = definition.Roster.Consists.SingleOrDefault(row => row.TrainId == consist.TrainId);
            var composition = definitionConsist?.Members.Select(member => member.RollingStockId) ?? [];
            var consistMembers = composition
                .Concat(consist.PowerUnits.Select(unit => unit.LocoId))
                .Distinct()
                .ToArray();
            var locoScaleRatio = inventory.GetValueOrDefault(locoId)?.ScaleRatio ?? 0;
            // Converts the saved length in feet to model millimetres: feet × 304.8 / scale ratio.
            // For example, 40 ft at ratio 87 gives 12192 / 87 ≈ 140.1 mm. When either value is not
            // positive the result is null, and the length falls back to the composition length.
            var carLengthMm = consist.TotalLengthFeet > 0f && locoScaleRatio > 0
                ? consist.TotalLengthFeet * 304.8d / locoScaleRatio
                : (double?)null;
            // Setting 0 rather than null here means the composition fallback below is not used.
            if (carLengthMm > 1_000_000)
            {
                carLengthMm = 0;
            }

            Register(
                consist.TrainId,
                consist.TrainName,
                locoId,
                consist.VirtualAddress,
                consistMembers,
                consist.PowerUnits
                    .Where(unit => !unit.WithoutConnection)
                    .Select(unit => new PowerUnit(unit.LocoId, unit.FacingForward)),
                carLengthMm ??
                    RuntimeTrainComposition.LengthMm(
                        definitionConsist,
                        inventory,
                        consist.PowerUnits.Select(unit => unit.LocoId)),
                (definitionConsist?.Members ?? [])
                    .Select(member => (member.RollingStockId, member.Position))
                    .Concat(consist.PowerUnits.Select(unit => (unit.LocoId, unit.Position)))
                    .GroupBy(row => row.Item1)
                    .ToDictionary(group => group.Key, group => group.Last().Position),
                definitionConsist);
        }

        // Every inventory item never marked assigned becomes its own train, keyed by its own id: a
        // locomotive a light engine, a car a cut standing with no engine (no power unit).
        foreach (var equipment in inventory.Values.Where(item => !assigned.Contains(item.Id)))
        {
            // The train uses the item's own id as its train id and locomotive id, even when the
            // item is a car.
            Register(
                equipment.Id,
                equipment.Name,
                equipment.Id,
                equipment.DccAddress,
                [equipment.Id],
                equipment.IsLocomotive ? [new PowerUnit(equipment.Id, true)] : []);
            // Register does not set LightEngine, so it is set here from whether the item is a
            // locomotive.
            trains[equipment.Id].LightEngine = equipment.IsLocomotive;
        }

        // The array is wrapped as an ImmutableArray without being copied.
        ExcludedTrains = ImmutableCollectionsMarshal.AsImmutableArray(excluded.ToArray());
        if (trains.Count == 0 && excluded.Count != 0)
        {
            throw Invalid(excluded[0].Reason);
        }

        // A consist is left out when a member is missing from the roster, or when it names the
        // same power unit twice.
        string? CatalogMemberReason(Guid lead, Guid[] members, PowerUnit[] units) =>
            members.Any(member => !inventory.ContainsKey(member))
                ? "simulation_consist_roster_unresolved"
                : units.Select(unit => unit.Id).Distinct().Count() != units.Length
                    ? "simulation_power_unit_invalid"
                    : null;

        // Adds one train to the catalog and marks its members assigned. The catalog holds at most
        // MaximumTrains trains and MaximumCatalogMembers members, and every train needs a name and
        // its own id.
        void Register(Guid trainId, string name, Guid locomotiveId, int address, IEnumerable<Guid> members,
            IEnumerable<PowerUnit> units, double? lengthMm = null, IReadOnlyDictionary<Guid, int>? positions = null,
            RuntimePackageConsist? package = null)
        {
            // Members missing from the inventory are dropped. memberCount totals vehicles across
            // every registration before the limit check, so MaximumCatalogMembers caps the whole
            // catalog, not each train.
            Guid[] vehicles = [.. members.Where(inventory.ContainsKey)];
            memberCount += vehicles.Length;
            // The count is checked before the new train is inserted, so the catalog never exceeds
            // MaximumTrains.
            if (string.IsNullOrWhiteSpace(name) || trains.Count >= MaximumTrains || memberCount > MaximumCatalogMembers)
            {
                throw Invalid("simulation_train_catalog_invalid");
            }
            if (trains.ContainsKey(trainId))
            {
                throw Invalid("simulation_train_identity_duplicate");
            }
            // An explicit length wins, then the summed unit lengths, then 0. Any length above 1e6
            // mm is stored as 0.
            var length = lengthMm ?? UnitsLength(vehicles, inventory) ?? 0;
            trains[trainId] = new Train(trainId, name, locomotiveId, address, length <= 1e6 ? length : 0)
            {
                Package = package,
                PowerUnits = [.. units],
                Equipment = [.. vehicles.Select(vehicle => Equipment(inventory[vehicle],
                    positions is not null && positions.TryGetValue(vehicle, out var position) ? position : null))]
            };
            // Vehicles are marked assigned only after the train is stored, so a failed
            // registration throws before it changes the assigned set.
            assigned.UnionWith(vehicles);
        }
    }
}
