/*
 * Under one lock, reports placed trains that cannot be driven ("engineless" cuts), drives the
 * episode automation's clock and session, and builds a paged formation-editing snapshot.
 * Engineless views are built from operational data, the trains map and the consists, and are
 * cached against those three references. Most mutating episode calls require a live world, then
 * bump the revision and set requiresSave so the change is persisted. Formation capture merges
 * captured world state, stored formation data and the roster inventory into one page of up to 64
 * stock items plus a single refusal reason.
 */
using System.Collections.Immutable;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core.Organizations;

namespace RenvaTor.Runtime.Core;

internal sealed partial class NativePhysicalWorld
{
    internal ImmutableArray<NativeEnginelessTrain> CaptureEngineless()
    {
        // Holding the gate keeps the cache check and any recomputation atomic with respect to
        // other world calls.
        lock (gate) return EnginelessUnlocked();
    }

    private bool EnginelessTrain(Guid trainId)
    {
        // Returns false when no consist carries this train id, and true only when TrainDrivability
        // reports a refusal for it.
        var definition = consists.Values.FirstOrDefault(row => row.Binding.Definition.TrainId == trainId)?.Binding.Definition;
        return definition is not null && TrainDrivability.Refusal(definition) is not null;
    }

    private ImmutableArray<NativeEnginelessTrain> EnginelessUnlocked()
    {
        // The cache is reused only while the very same operationalData, trains and consists
        // instances are held, so replacing any of those fields forces a rebuild.
        if (enginelessCache is { } cached
            && ReferenceEquals(cached.Data, operationalData)
            && ReferenceEquals(cached.Trains, trains)
            && ReferenceEquals(cached.Consists, consists))
            return cached.Result;
        ImmutableArray<NativeEnginelessTrain> result;
        // Malformed stored data yields an empty list instead of an exception, and that empty
        // result is cached like any other.
        try { result = EnginelessViews(); }
        catch (Exception error) when (error is InvalidDataException or JsonException)
        { result = ImmutableArray<NativeEnginelessTrain>.Empty; }
        enginelessCache = (operationalData, trains, consists, result);
        return result;
    }

    private ImmutableArray<NativeEnginelessTrain> EnginelessViews()
    {
        var composition = NativeCompositionState.ReadField(operationalData, "nativeComposition", scope.LayoutId);
        var formation = ReadFormationData(operationalData).Item1;
        var inventory = input.Definition.Roster.Inventory.GroupBy(item => item.Id)
            .ToDictionary(group => group.Key, group => group.First());
        var result = ImmutableArray.CreateBuilder<NativeEnginelessTrain>();
        // Ordering by train id keeps the output order stable between calls.
        foreach (var row in consists.Values.OrderBy(row => row.Binding.Definition.TrainId))
        {
            var definition = row.Binding.Definition;
            if (TrainDrivability.Refusal(definition) is null) continue;
            // Trains without a placement entry or with no occupied blocks are skipped, since a
            // view needs block positions.
            if (!trains.TryGetValue(definition.TrainId, out var train) || train.Placement.OccupiedBlockIds.IsDefaultOrEmpty)
                continue;
            var current = composition.Trains
                .FirstOrDefault(train => train.TrainId == definition.TrainId);
            var formed = formation.Trains
                .FirstOrDefault(train => train.TrainId == definition.TrainId);
            ImmutableArray<Guid> carIds;
            // Formation data wins: power units in position order, then the formed cars. Without
            // it, the authored roster consist members are used in position order.
            if (formed is not null)
            {
                carIds = [.. definition.PowerUnits.OrderBy(unit => unit.Position).Select(unit => unit.LocoId),
                    .. formed.CarIds];
            }
            else
            {
                carIds = [.. input.Definition.Roster.Consists.Where(authored => authored.TrainId == definition.TrainId)
                        .SelectMany(authored => authored.Members.OrderBy(member => member.Position))
                        .Select(member => member.RollingStockId)];
            }
            if (carIds.IsDefaultOrEmpty) continue;
            var body = current?.Body ?? [];
            // Without a formed length, cars are summed only when every one has a finite positive
            // inventory length, e.g. 12000 + 15000 gives 27000; one unknown car makes it 0.
            var length = formed?.LengthMm ?? (carIds.All(id => inventory.TryGetValue(id, out var item) && double.IsFinite(item.LengthMm) && item.LengthMm > 0d)
                ? carIds.Sum(id => inventory[id].LengthMm) : 0d);
            // A non-empty body overrides both, summing absolute span lengths, so a span from 100
            // to 40 counts as 60.
            if (!body.IsEmpty) length = body.Sum(span => Math.Abs(span.ToMm - span.FromMm));
            result.Add(new NativeEnginelessTrain(definition.TrainId, current?.LeftBy, carIds, length,
                train.Placement.CurrentBlockId, train.Placement.OccupiedBlockIds.Order().ToImmutableArray(),
                body, current?.IsSet ?? false));
        }
        return result.ToImmutable();
    }

    internal bool EpisodeSavePending
    {
        // Reads false when no automation runtime exists.
        get { lock (gate) return automation?.EpisodeSavePending == true; }
    }

    internal void BeginAutomationSession()
    {
        lock (gate)
        {
            RequireLive();
            automation?.BeginSession();
        }
    }

    internal bool PrepareEpisode(SimulationExecutionScope execution)
    {
        lock (gate)
        {
            RequireLive();
            InitializeAutomation(execution);
            // The revision and save flag change only when initialization left an episode save
            // pending.
            if (automation!.EpisodeSavePending)
            {
                revision++;
                requiresSave = true;
            }
            return automation.EpisodeSavePending;
        }
    }

    internal void SuspendClock()
    {
        lock (gate)
        {
            // A missing automation or a stopped clock makes this a no-op; unlike the other clock
            // calls it does not require a live world.
            if (automation?.CaptureClock() is not { Running: true }) return;
            automation.SuspendClock();
            revision++;
            requiresSave = true;
        }
    }

    internal void CommandClock(SimulationClockCommand command)
    {
        lock (gate)
        {
            RequireLive();
            if (automation is null) throw Invalid("episode_runtime_unavailable");
            // A refusal string from the automation becomes an exception, leaving the revision and
            // save flag untouched.
            if (automation.CommandClock(command) is { } refusal) throw Invalid(refusal);
            revision++;
            requiresSave = true;
        }
    }

    internal Func<DateTimeOffset>? CaptureEpisodeClock()
    {
        lock (gate) return automation?.CaptureEpisodeClock();
    }

    internal DateTimeOffset OperatingTime(DateTimeOffset now)
    {
        // Falls back first to the episode catalog's time for the input episode, then to the given
        // wall time unchanged.
        lock (gate) return automation?.OperatingTime(now)
            ?? (input.Episode is { } episode ? NativeEpisodeCatalog.OperatingTime(episode, now) : now);
    }

    internal void ApplyEpisode(EpisodeContextSnapshot? next)
    {
        lock (gate)
        {
            RequireLive();
            if (automation is null) throw Invalid("episode_runtime_unavailable");
            automation.ApplyEpisode(next);
            revision++;
            requiresSave = true;
        }
    }

    internal void ApplyAutomationSessionBoundaryReset()
    {
        lock (gate)
        {
            RequireLive();
            // The revision is bumped and a save requested even when no automation exists.
            automation?.ApplySessionBoundaryReset();
            revision++;
            requiresSave = true;
        }
    }

    internal PhysicalFormationSnapshot CaptureFormation(
        Guid sessionId,
        Guid trainId,
        int page,
        string? search,
        string? outerRefusal = null)
    {
        lock (gate)
        {
            // Empty ids and trains absent from knownTrains are rejected before any state is read.
            if (sessionId == Guid.Empty || trainId == Guid.Empty || !knownTrains.ContainsKey(trainId))
                throw Invalid("native_physical_train_missing");
            search = (search ?? "").Trim();
            // The length limit applies after trimming, so surrounding whitespace does not count
            // toward the 80 characters.
            if (page < 0 || search.Length > 80)
                throw Invalid("native_physical_formation_request_invalid");
            var captured = Capture();
            var equipment = NativePhysicalOperatingEquipment.Capture(
                input.Definition, captured, trainId);
            NativeSimulationFormationState formation;
            NativePhysicalFormationReportState reports;
            Dictionary<Guid, Guid> owners;
            string? formationRefusal = null;
            try
            {
                (formation, _, reports) = ReadFormationData(operationalData);
                owners = FormationOwners(
                    formation, consists.Values.Select(row => row.Binding.Definition));
            }
            catch (Exception error) when (error is InvalidDataException or JsonException or ArgumentException)
            {
                // An InvalidDataException passes its message through as the refusal; JSON and
                // argument errors get a generic code. The fallback state keeps a formation
                // revision of at least 1.
                formationRefusal = error is InvalidDataException ? error.Message : "native_physical_formation_state_invalid";
                formation = new(1, scope.LayoutId, Math.Max(1, savedFormationRevision), []);
                _ = NativeSimulationFreightState.Empty(scope.LayoutId);
                reports = new(1, scope.LayoutId, []);
                owners = new();
            }
            // Locomotives are excluded, the search matches name, road name or road number
            // case-insensitively, and the id tie-break makes paging deterministic.
            var inventory = input.Definition.Roster.Inventory
                .Where(item => !item.IsLocomotive
                    && (search.Length == 0 || item.Name.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || item.RoadName.Contains(search, StringComparison.OrdinalIgnoreCase)
                        || item.RoadNumber.Contains(search, StringComparison.OrdinalIgnoreCase)))
                .OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.RoadName, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.RoadNumber, StringComparer.OrdinalIgnoreCase)
                .ThenBy(item => item.Id)
                .ToArray();
            // Out-of-range pages clamp to the last page: 130 items give (130 - 1) / 64 = 2, so a
            // request for page 7 returns page 2; an empty inventory clamps to 0.
            page = Math.Clamp(page, 0, Math.Max(0, (inventory.Length - 1) / 64));
            var stock = inventory.Skip(page * 64).Take(64)
                .Select(item => {
                    var conductor = FormationEquipment(item, null);
                    var owner = owners.TryGetValue(item.Id, out var ownerId) ? ownerId : (Guid?)null;
                    var length = double.IsFinite(item.LengthMm) && item.LengthMm > 0 ? item.LengthMm : (double?)null;
                    // A car is tagged with the first engineless cut that contains it, or null when
                    // none does.
                    var detachedCut = captured.Engineless.FirstOrDefault(cut => cut.CarIds.Contains(item.Id))?.TrainId;
                    return new SimulationFormationStock(conductor, owner, length) { DetachedCutId = detachedCut };
                })
                .ToImmutableArray();
            // The first non-null reason wins, in this order: caller refusal, edit state,
            // unreadable formation data, equipment, inspection protection, then 256 or more stored
            // reports.
            var reason = outerRefusal ?? FormationEditReason()
                ?? formationRefusal
                ?? equipment.Reason ?? InspectionProtectionRefusal(equipment.Equipment.Select(car => car.RollingStockId))
                ?? (reports.Reports.Length >= 256 ? "native_physical_formation_history_capacity" : null);
            // Measured length is withheld when the formation data could not be read, and the edit
            // flag is true only when no reason was found.
            return new(new(scope.MountId, scope.LayoutId, scope.CatalogRevision, scope.DefinitionRevision, scope.RuntimeId, sessionId),
                scope.OrganizationId, trainId, formation.Revision, savedFormationRevision,
                formationRefusal is not null ? null
                    : RenvaTor.Runtime.Core.Organizations.NativePhysicalOperatingEquipment.MeasuredLengthMm(input.Definition, captured, trainId),
                equipment.Equipment,
                stock, page, 64, inventory.Length, search, reason is null, reason);
        }
    }
}
