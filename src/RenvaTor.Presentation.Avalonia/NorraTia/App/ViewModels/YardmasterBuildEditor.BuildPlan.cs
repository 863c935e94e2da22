/*
 * Edits an optional destination-blocking plan for one target train. Each non-locomotive car is
 * mapped to a stop, identified by a leg index and block id, and the cars are reordered by
 * descending leg. The plan is validated against optional limits and label filters, and becomes a
 * SimulationYardmasterBuildPlan. LoadSaved, SyncCars, RefreshStops and Retire replace stops and
 * cars in bulk while the updating flag suppresses per-property notifications. Assign changes
 * mappings and clears the confirmed order, and ArrangeCarIds sets it again. TryCreateBuild returns
 * a plan only while the current car order still equals that confirmed order.
 */
using System.Collections.Immutable;
using System.Collections.ObjectModel;
using System.Globalization;
using RenvaTor.Runtime.Contracts;

namespace NorraTia.App.ViewModels;

/// <summary>Optional actual Yardmaster destination blocks, train limits, and local filters for one target train.</summary>
public sealed class YardmasterBuildEditor : ViewModelBase
{
    /// <summary>
    /// Car id to destination key. An entry can outlive its stop after RefreshStops; BindRows then
    /// flags that row invalid instead of dropping the mapping.
    /// </summary>
    private readonly Dictionary<Guid, (int LegIndex, Guid BlockId)> destinations = new();
    /// <summary>
    /// Car-id order last produced by ArrangeCarIds or accepted by LoadSaved. Any assignment change
    /// clears it, and so does a change in car order during SyncCars. Arranged and TryCreateBuild
    /// require Cars to match it exactly.
    /// </summary>
    private ImmutableArray<Guid>? arrangedOrder;
    private bool enabled;
    /// <summary>
    /// True during bulk updates. Setters then write fields without coercion or notification, and
    /// row edit callbacks are ignored; each bulk method raises one NotifyChanged at its end.
    /// </summary>
    private bool updating;
    private decimal? maximumCars;
    private decimal? maximumLengthMm;
    private decimal? maximumWeightGrams;
    private string allowedCarTypes = "";
    private string allowedRoadNames = "";
    private YardmasterBuildCarRow? selectedCar;
    private YardmasterBuildStopChoice? selectedStop;

    public ObservableCollection<YardmasterBuildStopChoice> Stops { get; } = [];
    public ObservableCollection<YardmasterBuildCarRow> Cars { get; } = [];

    public event EventHandler? Changed;

    public bool Enabled
    {
        get => enabled;
        set
        {
            // Bulk updates set the field directly so no notification fires mid-update.
            if (updating)
            {
                enabled = value;
                return;
            }

            if (SetProperty(ref enabled, value))
                NotifyChanged();
        }
    }

    public bool HasStops => Stops.Count > 0;

    public decimal? MaximumCars
    {
        get => maximumCars;
        set
        {
            if (SetProperty(ref maximumCars, value))
                NotifyChanged();
        }
    }

    public decimal? MaximumLengthMm
    {
        get => maximumLengthMm;
        set
        {
            if (SetProperty(ref maximumLengthMm, value))
                NotifyChanged();
        }
    }

    public decimal? MaximumWeightGrams
    {
        get => maximumWeightGrams;
        set
        {
            if (SetProperty(ref maximumWeightGrams, value))
                NotifyChanged();
        }
    }

    public string AllowedCarTypes
    {
        get => allowedCarTypes;
        set
        {
            if (SetProperty(ref allowedCarTypes, value ?? ""))
                NotifyChanged();
        }
    }

    public string AllowedRoadNames
    {
        get => allowedRoadNames;
        set
        {
            if (SetProperty(ref allowedRoadNames, value ?? ""))
                NotifyChanged();
        }
    }

    public YardmasterBuildCarRow? SelectedCar
    {
        get => selectedCar;
        set
        {
            if (updating)
            {
                selectedCar = value;
                return;
            }

            // A car that is not in Cars is coerced to null rather than stored.
            if (SetProperty(ref selectedCar, value is not null && Cars.Contains(value) ? value : null))
                NotifyChanged();
        }
    }

    public YardmasterBuildStopChoice? SelectedStop
    {
        get => selectedStop;
        set
        {
            if (updating)
            {
                selectedStop = value;
                return;
            }

            if (SetProperty(ref selectedStop, value is not null && Stops.Contains(value) ? value : null))
                NotifyChanged();
        }
    }

    public bool Arranged => arrangedOrder is { } order && Cars.Select(row => row.CarId).SequenceEqual(order);

    public bool CanAssign =>
        Enabled &&
        HasStops &&
        SelectedCar is { } car &&
        Cars.Contains(car) &&
        SelectedStop is { } stop &&
        Stops.Contains(stop);

    public bool CanClearAssignment =>
        Enabled &&
        SelectedCar is { } car &&
        Cars.Contains(car) &&
        destinations.ContainsKey(car.CarId);

    /// <summary>
    /// Runs a full TryArrangement on every read, so it is true only when every car has a valid,
    /// unambiguous destination.
    /// </summary>
    public bool CanArrange =>
        Enabled &&
        HasStops &&
        Cars.Count > 0 &&
        TryArrangement(out var _);

    /// <summary>
    /// With blocking off, saving is allowed and no plan is produced.
    /// </summary>
    public bool AllowsSave => !Enabled || TryCreateBuild() is not null;

    public string[] UnassignedLines =>
        Cars.Where(row => !destinations.ContainsKey(row.CarId))
            .Select(row => row.Title)
            .ToArray();

    /// <summary>
    /// IsInvalid is set by BindRows for cars whose mapped destination no longer matches any offered
    /// stop.
    /// </summary>
    public string[] InvalidLines =>
        Cars.Where(row => row.IsInvalid)
            .Select(row => row.Title + " · " + FormatMappedStop(row.CarId))
            .ToArray();

    public string[] BlockSummaryLines =>
        BlockGroups()
            .Select(group => group.Title + ": " + string.Join(", ", group.CarTitles))
            .ToArray();

    public string Summary
    {
        get
        {
            if (!Enabled)
                return "Destination blocking is off. The target saves car order and measured length.";
            if (!HasStops)
                return "This Engineer trip has no stopping destinations available for assignment.";
            var unassigned = UnassignedLines.Length;
            var invalid = InvalidLines.Length;
            if (unassigned > 0 || invalid > 0)
                return "Assign every target car to an actual Engineer stop. Unassigned: " + unassigned + ". Invalid: " + invalid + ".";
            if (!Arranged)
                return "Destinations are assigned. Arrange blocks so earlier deliveries are nearest the rear, then confirm the measured length.";
            // TryLimits checks only value ranges and label text; the car-count cap is compared
            // with the car count in CreateBuild.
            return TryLimits(out _)
                ? "Destination blocks are arranged. Optional car-count and length caps must cover the current requested cars and confirmed measured full-train length. Weight is inventory model grams, not prototype tonnage, and is not totaled here."
                : "Review the optional consist limits. Leave a limit empty or enter a positive value that covers the requested train.";
        }
    }

    public string LimitsCaption =>
        "Optional consist limits. Maximum cars exclude locomotives. Length is measured full-train millimetres including power. Weight is total inventory model grams including power, not prototype tonnage. Leave a field empty for no limit. Types and roads are semicolon-separated local labels.";

    /// <summary>Discards stale simulator identifiers while a new Engineer source is preparing.</summary>
    public void Retire()
    {
        // Everything is reset under updating so that the stop and car collection changes and field
        // writes produce a single notification afterwards.
        updating = true;
        try
        {
            destinations.Clear();
            arrangedOrder = null;
            enabled = false;
            maximumCars = null;
            maximumLengthMm = null;
            maximumWeightGrams = null;
            allowedCarTypes = "";
            allowedRoadNames = "";
            selectedCar = null;
            selectedStop = null;
            Stops.Clear();
            Cars.Clear();
        }
        finally
        {
            updating = false;
        }

        NotifyChanged();
    }

    /// <summary>
    /// Rebuilds stops and cars, then restores mappings and limits from a saved plan. A null plan
    /// leaves blocking off with no limits.
    /// </summary>
    public void LoadSaved(
        SimulationYardmasterBuildPlan? build,
        IReadOnlyList<SimulationFormationChoice> targetCars,
        ImmutableArray<SimulationConductorStop> stops)
    {
        updating = true;
        try
        {
            // Mappings are rebuilt from the saved plan; ReplaceCars still reuses any existing row
            // objects that have the same car id.
            destinations.Clear();
            arrangedOrder = null;
            ReplaceStops(stops);
            ReplaceCars(targetCars);
            if (build is null)
            {
                enabled = false;
                maximumCars = null;
                maximumLengthMm = null;
                maximumWeightGrams = null;
                allowedCarTypes = "";
                allowedRoadNames = "";
            }
            else
            {
                enabled = true;
                // Must follow ReplaceCars, because ApplySavedBuild drops saved car ids that are
                // not in Cars.
                ApplySavedBuild(build);
                maximumCars = build.Limits.MaximumCars is { } cars ? cars : null;
                maximumLengthMm = build.Limits.MaximumLengthMm is { } length ? (decimal)length : null;
                maximumWeightGrams = build.Limits.MaximumWeightGrams is { } weight ? (decimal)weight : null;
                allowedCarTypes = FormatLabels(build.Limits.AllowedCarTypes);
                allowedRoadNames = FormatLabels(build.Limits.AllowedRoadNames);
                // The saved order counts as arranged only if CreateBuild accepts the current car
                // order. That requires contiguous blocks in descending leg order, valid limits,
                // and a car count within the cap; otherwise the user has to arrange again.
                var saved = Cars.Select(row => row.CarId).ToImmutableArray();
                if (CreateBuild(saved) is not null)
                    arrangedOrder = saved;
            }

            // Selection resets to the first car and stop; either is null when its collection is
            // empty.
            selectedCar = Cars.FirstOrDefault();
            selectedStop = Stops.FirstOrDefault();
            BindRows();
        }
        finally
        {
            updating = false;
        }

        NotifyChanged();
    }

    public void RefreshStops(ImmutableArray<SimulationConductorStop> stops)
    {
        // The selected stop's key is captured before ReplaceStops creates new choice objects, so
        // the selection can be restored by matching the destination rather than by reference.
        var selected = SelectedStop is { } currentStop
            ? (currentStop.LegIndex, currentStop.BlockId)
            : ((int LegIndex, Guid BlockId)?)null;
        updating = true;
        try
        {
            ReplaceStops(stops);
            // While updating, this setter assigns directly, so the selection becomes null if the
            // previous stop is gone.
            SelectedStop = selected is { } key
                ? Stops.FirstOrDefault(row => row.SameDestination(key.LegIndex, key.BlockId))
                : Stops.FirstOrDefault();
            BindRows();
        }
        finally
        {
            updating = false;
        }

        NotifyChanged();
    }

    public void SyncCars(IReadOnlyList<SimulationFormationChoice> targetCars)
    {
        var selected = SelectedCar?.CarId;
        var oldOrder = Cars.Select(row => row.CarId).ToArray();
        // Uses the same locomotive filter as ReplaceCars, so newOrder can be compared with the
        // rows' car ids.
        var newOrder = targetCars.Where(row => !row.Equipment.IsLocomotive).Select(row => row.Equipment.RollingStockId).ToArray();
        updating = true;
        try
        {
            // Mappings of cars that left the train are dropped; mappings of cars that remain
            // survive.
            foreach (var key in destinations.Keys.Except(newOrder).ToArray())
                destinations.Remove(key);
            ReplaceCars(targetCars);
            // The confirmed order is kept only if the car id sequence is unchanged. For example,
            // [A,B,C] becoming [A,C] or [C,B,A] clears it.
            if (!oldOrder.AsSpan().SequenceEqual(newOrder))
                arrangedOrder = null;
            SelectedCar = selected is { } id
                ? Cars.FirstOrDefault(row => row.CarId == id)
                : Cars.FirstOrDefault();
            BindRows();
        }
        finally
        {
            updating = false;
        }

        NotifyChanged();
    }

    public void AssignSelected()
    {
        if (!CanAssign)
            return;
        Assign(SelectedCar!.CarId, SelectedStop);
    }

    public void ClearSelectedAssignment()
    {
        if (!CanClearAssignment)
            return;
        Assign(SelectedCar!.CarId, null);
    }

    /// <summary>
    /// Ignores unknown cars and stop objects that are not in Stops. Any accepted change clears the
    /// confirmed order, even reassigning the same stop.
    /// </summary>
    public void Assign(Guid carId, YardmasterBuildStopChoice? stop)
    {
        if (Cars.All(row => row.CarId != carId))
            return;
        if (stop is null)
        {
            destinations.Remove(carId);
        }
        else
        {
            if (!Stops.Contains(stop))
                return;
            destinations[carId] = (stop.LegIndex, stop.BlockId);
        }

        arrangedOrder = null;
        BindRows();
        NotifyChanged();
    }

    /// <summary>
    /// Reorders Cars into arrangement order and records that order as confirmed. Returns an empty
    /// array, changing nothing, when an arrangement is impossible.
    /// </summary>
    public ImmutableArray<Guid> ArrangeCarIds()
    {
        if (!TryArrangement(out var order))
            return ImmutableArray<Guid>.Empty;
        updating = true;
        try
        {
            ReorderCars(order);
            arrangedOrder = order;
            SelectedCar = SelectedCar is { } selected
                ? Cars.FirstOrDefault(row => row.CarId == selected.CarId)
                : Cars.FirstOrDefault();
            BindRows();
        }
        finally
        {
            updating = false;
        }

        NotifyChanged();
        return order;
    }

    public SimulationYardmasterBuildPlan? TryCreateBuild()
    {
        if (!Enabled)
            return null;
        var carIds = Cars.Select(row => row.CarId).ToImmutableArray();
        return ArrangedFor(carIds) && CreateBuild(carIds) is { } build ? build : null;
    }

    private SimulationYardmasterBuildPlan? CreateBuild(ImmutableArray<Guid> carIds)
    {
        // Rejects the plan when the car cap is below the number of cars. For example, MaximumCars
        // 10 with 12 cars yields null.
        if (carIds.IsDefaultOrEmpty || !HasStops ||
            !TryLimits(out var limits) ||
            limits.MaximumCars is { } maximumCars && maximumCars < carIds.Length ||
            !TryBlocks(carIds, out var blocks))
        {
            return null;
        }

        return new SimulationYardmasterBuildPlan(blocks, limits);
    }

    private bool ArrangedFor(ImmutableArray<Guid> carIds) =>
        arrangedOrder is { } order && order.SequenceEqual(carIds);

    /// <summary>
    /// Groups cars by destination, keeping groups in first-seen order and cars in their current
    /// order within each group, then sorts the groups by descending leg. The sort is stable, so
    /// ties cannot occur because each leg has one group. Example: A→leg0, B→leg2, C→leg0 gives [B,
    /// A, C].
    /// </summary>
    private bool TryArrangement(out ImmutableArray<Guid> order)
    {
        order = ImmutableArray<Guid>.Empty;
        if (Cars.Count == 0 || !HasStops)
            return false;
        var groups = new Dictionary<(int LegIndex, Guid BlockId), List<Guid>>();
        var keys = new List<(int LegIndex, Guid BlockId)>();
        foreach (var row in Cars)
        {
            // Every car needs a mapping that matches an offered stop; one unassigned or stale car
            // makes the whole arrangement fail.
            if (!destinations.TryGetValue(row.CarId, out var mapped) ||
                mapped.BlockId == Guid.Empty ||
                mapped.LegIndex < 0 ||
                Stops.All(stop => !stop.SameDestination(mapped.LegIndex, mapped.BlockId)))
            {
                return false;
            }

            var key = (mapped.LegIndex, mapped.BlockId);
            if (!groups.TryGetValue(key, out var ids))
            {
                // A leg can hold only one block, so a second block id on an already used leg is
                // ambiguous and rejected.
                if (keys.Any(existing => existing.LegIndex == key.LegIndex))
                    return false;
                ids = [];
                groups[key] = ids;
                keys.Add(key);
            }

            ids.Add(row.CarId);
        }

        if (groups.Count == 0)
            return false;
        order = keys.OrderByDescending(key => key.LegIndex).SelectMany(key => groups[key]).ToImmutableArray();
        return order.Length == Cars.Count;
    }

    /// <summary>
    /// Validates a given car order as blocks. Runs of equal destinations form one block, and a
    /// destination that reappears after another block fails because its leg is already used.
    /// Example: [B(leg2), A(leg0), C(leg0)] gives blocks leg2[B] and leg0[A,C]; [A(0), B(2), C(0)]
    /// fails at C.
    /// </summary>
    private bool TryBlocks(
        ImmutableArray<Guid> carIds,
        out ImmutableArray<SimulationYardmasterDestinationBlock> blocks)
    {
        blocks = ImmutableArray<SimulationYardmasterDestinationBlock>.Empty;
        // Duplicate car ids would put one car in two positions, so they are rejected.
        if (carIds.IsDefaultOrEmpty || carIds.Distinct().Count() != carIds.Length)
            return false;
        var groups = new List<(int LegIndex, Guid BlockId, List<Guid> CarIds)>();
        foreach (var carId in carIds)
        {
            if (!destinations.TryGetValue(carId, out var mapped) ||
                mapped.BlockId == Guid.Empty ||
                mapped.LegIndex < 0 ||
                Stops.All(stop => !stop.SameDestination(mapped.LegIndex, mapped.BlockId)))
            {
                return false;
            }

            if (groups.Count > 0 &&
                groups[^1].LegIndex == mapped.LegIndex &&
                groups[^1].BlockId == mapped.BlockId)
            {
                groups[^1].CarIds.Add(carId);
            }
            else
            {
                if (groups.Any(group => group.LegIndex == mapped.LegIndex))
                    return false;
                groups.Add((mapped.LegIndex, mapped.BlockId, [carId]));
            }
        }

        // Legs are already unique here, so matching the descending sort means the blocks run in
        // strictly descending leg order.
        if (groups.Count == 0 ||
            groups.Any(group => group.CarIds.Count == 0) ||
            !groups.Select(group => group.LegIndex)
                .SequenceEqual(groups.OrderByDescending(group => group.LegIndex).Select(group => group.LegIndex)))
            return false;
        blocks = groups.Select(group =>
            new SimulationYardmasterDestinationBlock(group.LegIndex, group.BlockId, group.CarIds.ToImmutableArray()))
            .ToImmutableArray();
        return true;
    }

    private bool TryLimits(out SimulationYardmasterTrainLimits limits)
    {
        limits = new SimulationYardmasterTrainLimits(null, null, null, ImmutableArray<string>.Empty, ImmutableArray<string>.Empty);
        // Caps are 512 cars as a whole number, 1,000,000 mm of length and 1,000,000,000 grams of
        // weight. An empty field means no limit; an out-of-range value fails the whole set.
        if (!TryWholeLimit(MaximumCars, 512, out var cars) ||
            !TryMeasuredLimit(MaximumLengthMm, 1_000_000, out var length) ||
            !TryMeasuredLimit(MaximumWeightGrams, 1_000_000_000, out var weight) ||
            !TryLabels(AllowedCarTypes, out var types) ||
            !TryLabels(AllowedRoadNames, out var roads))
        {
            return false;
        }

        limits = new SimulationYardmasterTrainLimits(cars, length, weight, types, roads);
        return true;
    }

    /// <summary>
    /// Tolerates default arrays and null blocks. Skips empty ids and cars not in the current train,
    /// and a car listed in several blocks keeps the last one.
    /// </summary>
    private void ApplySavedBuild(SimulationYardmasterBuildPlan build)
    {
        if (build.Blocks.IsDefaultOrEmpty)
            return;
        foreach (var saved in build.Blocks.Where(block => block is not null))
        {
            if (saved.CarIds.IsDefaultOrEmpty)
                continue;
            foreach (var carId in saved.CarIds)
            {
                if (carId == Guid.Empty || Cars.All(row => row.CarId != carId))
                    continue;
                destinations[carId] = (saved.LegIndex, saved.BlockId);
            }
        }
    }

    /// <summary>
    /// Deduplicates stops by (leg, block), keeping the first. Stops for which From returns null are
    /// not offered.
    /// </summary>
    private void ReplaceStops(ImmutableArray<SimulationConductorStop> stops)
    {
        Stops.Clear();
        if (stops.IsDefaultOrEmpty)
            return;
        var seen = new HashSet<(int LegIndex, Guid BlockId)>();
        foreach (var stop in stops)
        {
            var row = YardmasterBuildStopChoice.From(stop);
            if (row is not null && seen.Add((row.LegIndex, row.BlockId)))
                Stops.Add(row);
        }
    }

    /// <summary>
    /// Keeps locomotives out and follows the order of targetCars. Existing row objects are reused
    /// and retitled so their bound state carries over; new cars get fresh rows with no destination.
    /// </summary>
    private void ReplaceCars(IReadOnlyList<SimulationFormationChoice> targetCars)
    {
        var replacements = new List<YardmasterBuildCarRow>();
        foreach (var car in targetCars)
        {
            if (car.Equipment.IsLocomotive)
                continue;
            var existing = Cars.FirstOrDefault(row => row.CarId == car.Equipment.RollingStockId);
            replacements.Add(existing ?? new YardmasterBuildCarRow(this, car.Equipment.RollingStockId, car.Title, null));
            if (existing is not null)
                existing.Title = car.Title;
        }

        Cars.Clear();
        foreach (var row in replacements)
            Cars.Add(row);
    }

    private void ReorderCars(ImmutableArray<Guid> order)
    {
        // First cannot miss here, because the order comes from TryArrangement over these same
        // rows.
        var rows = order.Select(id => Cars.First(row => row.CarId == id)).ToArray();
        Cars.Clear();
        foreach (var row in rows)
            Cars.Add(row);
    }

    /// <summary>
    /// Saves and restores the previous flag instead of clearing it, so it works both inside bulk
    /// updates and from Assign. Binding a row's destination then never re-enters Assign through
    /// OnCarDestinationEdited.
    /// </summary>
    private void BindRows()
    {
        var old = updating;
        updating = true;
        try
        {
            foreach (var row in Cars)
            {
                var hasDestination = destinations.TryGetValue(row.CarId, out var destination);
                var choice = hasDestination
                    ? Stops.FirstOrDefault(choice => choice.SameDestination(destination.LegIndex, destination.BlockId))
                    : null;
                // A car is invalid when it has a mapping but no offered stop matches it.
                row.Bind(row.Title, choice, hasDestination && choice is null);
            }
        }
        finally
        {
            updating = old;
        }
    }

    internal void OnCarDestinationEdited(YardmasterBuildCarRow row)
    {
        // Edits made through a row become assignments only outside bulk updates and binding, which
        // prevents feedback loops.
        if (!updating)
            Assign(row.CarId, row.Destination);
    }

    /// <summary>
    /// Builds display groups from runs of equal destinations in the current car order. Unassigned
    /// cars are skipped, so cars on either side of one can join a single run. A destination split
    /// by another block appears as two groups, and the groups are then listed by descending leg.
    /// </summary>
    private IEnumerable<(string Title, IEnumerable<string> CarTitles)> BlockGroups()
    {
        var groups = new List<(int LegIndex, Guid BlockId, List<string> CarTitles)>();
        foreach (var row in Cars)
        {
            if (!destinations.TryGetValue(row.CarId, out var mapped))
                continue;
            if (groups.Count > 0 && groups[^1].LegIndex == mapped.LegIndex && groups[^1].BlockId == mapped.BlockId)
            {
                groups[^1].CarTitles.Add(row.Title);
            }
            else
            {
                groups.Add((mapped.LegIndex, mapped.BlockId, [row.Title]));
            }
        }

        return groups
            .OrderByDescending(group => group.LegIndex)
            .Select(group => (StopTitle(group.LegIndex, group.BlockId) + " · " + group.CarTitles.Count.ToString(CultureInfo.InvariantCulture) + " cars",
                group.CarTitles.AsEnumerable()));
    }

    /// <summary>
    /// When the stop is no longer offered, the raw leg and block id are shown instead.
    /// </summary>
    private string StopTitle(int legIndex, Guid blockId) =>
        Stops.FirstOrDefault(stop => stop.SameDestination(legIndex, blockId))?.Title ?? FormatMappedStop(legIndex, blockId);

    private string FormatMappedStop(Guid carId) =>
        destinations.TryGetValue(carId, out var mapped) ? FormatMappedStop(mapped.LegIndex, mapped.BlockId) : "Unassigned";

    /// <summary>
    /// Shows the leg as 1-based; for example, leg index 0 displays as "stop 1". The block id uses
    /// the "N" format: 32 hex digits without hyphens.
    /// </summary>
    private static string FormatMappedStop(int legIndex, Guid blockId) =>
        "stop " + (legIndex + 1).ToString(CultureInfo.InvariantCulture) + " · " + blockId.ToString("N");

    /// <summary>
    /// Joins with "; " so that TryLabels can parse the text back into the same labels.
    /// </summary>
    private static string FormatLabels(ImmutableArray<string> labels) =>
        labels.IsDefaultOrEmpty ? "" : string.Join("; ", labels.Where(label => !string.IsNullOrWhiteSpace(label)).Select(label => label.Trim()));

    /// <summary>
    /// Splits on semicolons, trims each piece and skips empty pieces. Any label over 240
    /// characters, or containing control or surrogate characters, fails the whole field. Duplicates
    /// are dropped case-insensitively, keeping the first spelling, so "Box; box ;Tank" becomes
    /// [Box, Tank]. Blank text means no filter.
    /// </summary>
    private static bool TryLabels(string text, out ImmutableArray<string> labels)
    {
        labels = ImmutableArray<string>.Empty;
        if (string.IsNullOrWhiteSpace(text))
            return true;
        var items = new List<string>();
        foreach (var piece in text.Split(';'))
        {
            var label = piece.Trim();
            if (label.Length == 0)
                continue;
            if (label.Length > 240 || label.Any(character => char.IsControl(character) || char.IsSurrogate(character)))
                return false;
            if (items.All(existing => !string.Equals(existing, label, StringComparison.OrdinalIgnoreCase)))
                items.Add(label);
        }

        labels = items.ToImmutableArray();
        return true;
    }

    /// <summary>
    /// Accepts only positive whole values up to the maximum. Examples: 3.5, 0 and 513 (with maximum
    /// 512) fail, while null passes as no limit.
    /// </summary>
    private static bool TryWholeLimit(decimal? value, int maximum, out int? parsed)
    {
        parsed = null;
        if (value is null)
            return true;
        if (value.Value <= 0m || value.Value > maximum || decimal.Truncate(value.Value) != value.Value)
            return false;
        parsed = (int)value.Value;
        return true;
    }

    private static bool TryMeasuredLimit(decimal? value, double maximum, out double? parsed)
    {
        parsed = null;
        if (value is null)
            return true;
        // The decimal is converted to double before the finite, positive and maximum checks.
        var converted = (double)value.Value;
        if (!double.IsFinite(converted) || converted is <= 0 || converted > maximum)
            return false;
        parsed = converted;
        return true;
    }

    /// <summary>
    /// Raises every property, including the computed ones, because most of them depend on several
    /// fields. Changed fires after all property notifications.
    /// </summary>
    private void NotifyChanged()
    {
        OnPropertyChanged(nameof(Enabled));
        OnPropertyChanged(nameof(HasStops));
        OnPropertyChanged(nameof(MaximumCars));
        OnPropertyChanged(nameof(MaximumLengthMm));
        OnPropertyChanged(nameof(MaximumWeightGrams));
        OnPropertyChanged(nameof(AllowedCarTypes));
        OnPropertyChanged(nameof(AllowedRoadNames));
        OnPropertyChanged(nameof(SelectedCar));
        OnPropertyChanged(nameof(SelectedStop));
        OnPropertyChanged(nameof(Arranged));
        OnPropertyChanged(nameof(CanAssign));
        OnPropertyChanged(nameof(CanClearAssignment));
        OnPropertyChanged(nameof(CanArrange));
        OnPropertyChanged(nameof(AllowsSave));
        OnPropertyChanged(nameof(UnassignedLines));
        OnPropertyChanged(nameof(InvalidLines));
        OnPropertyChanged(nameof(BlockSummaryLines));
        OnPropertyChanged(nameof(Summary));
        OnPropertyChanged(nameof(LimitsCaption));
        Changed?.Invoke(this, EventArgs.Empty);
    }
}
