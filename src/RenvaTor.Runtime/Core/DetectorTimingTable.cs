/*
 * Builds an immutable map from detector address to debounce and memory timing out of each panel
 * cell's JSON configuration, and attaches it to a runtime layout definition. Attach calls Read,
 * which parses each cell through Contact and keeps only cells that carry timing settings. Read
 * then matches those cells to sensor and block hardware bindings by cell id or graph node, and
 * merges the timings per address. Diagnostics gathered along the way are appended after the
 * definition's existing ones. For falls back to DetectorTiming.Default for any address without an
 * entry.
 */
using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core;

internal sealed record DetectorTimingTable(
    ImmutableDictionary<SensorAddress, DetectorTiming> Timings)
{
    /// <summary>
    /// Empty table, which Read returns when no cell carries timing settings, so every For call then
    /// yields DetectorTiming.Default.
    /// </summary>
    internal static readonly DetectorTimingTable Defaults = new(
        ImmutableDictionary<SensorAddress, DetectorTiming>.Empty);

    /// <summary>
    /// Matched case-insensitively; the numeric strings match what ModeText produces from integer
    /// JSON values.
    /// </summary>
    private static readonly ImmutableHashSet<string> TimeModes =
        ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase,
            "Timer", "TimerOnBeginning", "TimerOffBeginning", "2", "5");

    /// <summary>
    /// A missing (null) mode also means no memory; Contact handles that case separately.
    /// </summary>
    private static readonly ImmutableHashSet<string> NoMemoryModes =
        ImmutableHashSet.Create(StringComparer.OrdinalIgnoreCase,
            string.Empty, "Automatic");

    internal DetectorTiming For(SensorAddress address) =>
        Timings.TryGetValue(address, out var timing) ? timing : DetectorTiming.Default;

    /// <summary>
    /// Addresses without an entry contribute the default through For, and an empty sequence yields
    /// the default instead of making Max throw.
    /// </summary>
    internal int LongestSettleSteps(IEnumerable<SensorAddress> addresses) =>
        addresses.Select(For).Select(t => t.SettleSteps)
            .DefaultIfEmpty(DetectorTiming.Default.SettleSteps).Max();

    internal int LongestDebounceSteps(IEnumerable<SensorAddress> addresses) =>
        addresses.Select(For).Select(t => t.DebounceSteps)
            .DefaultIfEmpty(DetectorTiming.Default.DebounceSteps).Max();

    /// <summary>
    /// Compares the entries by key and value, so two tables built separately can still count as the
    /// same.
    /// </summary>
    internal bool SameAs(DetectorTimingTable other) =>
        Timings.Count == other.Timings.Count
        && Timings.All(pair => other.Timings.TryGetValue(pair.Key, out var timing)
                               && timing == pair.Value);

    /// <summary>Reads the debounce and time-based memory settings of the
    /// detector cells in the panel document and attaches them to the
    /// definition, keyed by detector address. Conflicting timings, invalid
    /// values and non-time memory modes are reported as diagnostics.</summary>
    internal static LayoutRuntimeDefinition Attach(LayoutRuntimeDefinition definition)
    {
        ArgumentNullException.ThrowIfNull(definition);
        var diagnostics = new List<string>();
        var table = Read(definition, diagnostics);
        return definition with
        {
            DetectorTimings = table,
            Diagnostics = diagnostics.Count == 0
                ? definition.Diagnostics
                : [.. definition.Diagnostics, .. diagnostics]
        };
    }

    private static DetectorTimingTable Read(
        LayoutRuntimeDefinition definition, List<string> diagnostics)
    {
        // Contact returns null for unparsable or untimed cells, and OfType drops those nulls.
        var contacts = definition.PanelDocument.Panels
            .SelectMany(panel => panel.Cells)
            .Select(cell => Contact(cell, diagnostics))
            .OfType<TimedContact>()
            .ToArray();
        if (contacts.Length == 0)
            return Defaults;
        // Cell ids must be unique across all panels, because ToDictionary throws on a duplicate
        // key.
        var byId = contacts.ToDictionary(row => row.CellId);
        // Cells without a graph node can only be matched by cell id.
        var byNode = contacts.Where(row => row.GraphNodeId is not null)
            .ToLookup(row => row.GraphNodeId!.Value);
        var merged = new Dictionary<SensorAddress, List<DetectorTiming>>();
        foreach (var binding in definition.HardwareBindings.Where(row =>
            row.Target is RuntimeHardwareTarget.Sensor or RuntimeHardwareTarget.Block))
        {
            IEnumerable<TimedContact> candidates;
            // A cell-id match wins. Otherwise node matches are filtered by feedback value: with
            // cells on one node having values 3 and 4, a binding whose NumericAddress is 4 takes
            // only the second. An unknown node gives an empty lookup group.
            if (byId.TryGetValue(binding.TargetId, out var contact))
            {
                candidates = [contact];
            }
            else
            {
                candidates = byNode[binding.TargetId]
                    .Where(row => row.FeedbackValue is null
                        || row.FeedbackValue == binding.NumericAddress);
            }
            // Several bindings or cells can resolve to the same address, so timings accumulate in
            // a list.
            var address = binding.DetectorAddress();
            foreach (var row in candidates)
            {
                if (!merged.TryGetValue(address, out var list))
                    merged[address] = list = [];
                list.Add(row.Timing);
            }
        }
        var builder = ImmutableDictionary.CreateBuilder<SensorAddress, DetectorTiming>();
        // Sorting by name keeps the order of conflict diagnostics stable.
        foreach (var (address, timings) in merged
            .OrderBy(pair => Name(pair.Key), StringComparer.Ordinal))
        {
            // Record equality means identical timings from several cells do not count as a
            // conflict.
            var distinct = timings.Distinct().ToArray();
            if (distinct.Length > 1)
                diagnostics.Add($"detector_timing_conflict:{Name(address)}");
            // Differing timings are still combined pairwise through Longer after being reported.
            builder[address] = distinct.Aggregate((left, right) => left.Longer(right));
        }
        return new DetectorTimingTable(builder.ToImmutable());
    }

    private static TimedContact? Contact(
        RuntimePanelCell cell, List<string> diagnostics)
    {
        JsonObject? root;
        // Invalid JSON or a non-object root skips the cell without a diagnostic.
        try { root = JsonNode.Parse(cell.ConfigJson) as JsonObject; }
        catch (JsonException) { return null; }
        if (root is null) return null;
        var behavior = root["sensorBehavior"] as JsonObject;
        // A top-level key shadows the same key in sensorBehavior, even when its value is an
        // explicit JSON null.
        JsonNode? Node(string name) => root.ContainsKey(name)
            ? root[name] : behavior?[name];
        bool Has(string name) => root.ContainsKey(name)
            || behavior?.ContainsKey(name) is true;
        var memoryMode = ModeText(Node("memoryMode"));
        var hasMemory = memoryMode is not null && !NoMemoryModes.Contains(memoryMode);
        // memoryPeriodMs alone does not make a cell timed.
        if (!Has("debounceMs") && !Has("memoryMs") && !hasMemory) return null;
        var cellId = cell.CellId.ToString("D");
        var invalid = false;
        // Accepts only integers from 0 to 600000. Any other present value, such as 700000 or a
        // string, marks the cell invalid and yields null.
        int? Value(string name)
        {
            var node = Node(name);
            if (node is null) return null;
            if (node is JsonValue value && value.TryGetValue<int>(out var number)
                                        && number is >= 0 and <= 600_000)
                return number;
            invalid = true;
            return null;
        }
        var debounce = Value("debounceMs");
        var memory = Value("memoryMs");
        // A non-time memory mode discards memoryMs. A time mode without memoryMs falls back to
        // memoryPeriodMs.
        if (hasMemory && !TimeModes.Contains(memoryMode!))
        {
            diagnostics.Add($"detector_memory_mode_not_time:{cellId}:{memoryMode}");
            memory = null;
        }
        else if (hasMemory && memory is null)
            memory = Value("memoryPeriodMs");
        if (invalid)
            diagnostics.Add($"detector_timing_invalid:{cellId}");
        return new TimedContact(
            cell.CellId,
            cell.GraphNodeId,
            Node("rawFeedbackValue") is JsonValue raw
                && raw.TryGetValue<int>(out var rawValue) ? rawValue : null,
            DetectorTiming.FromMilliseconds(debounce, memory));
    }

    /// <summary>
    /// Other JSON kinds, such as true, keep their JSON text, which is not a no-memory mode and so
    /// counts as memory.
    /// </summary>
    private static string? ModeText(JsonNode? value) => value switch
    {
        null => null,
        JsonValue handle when handle.TryGetValue<string>(out var text) => text.Trim(),
        JsonValue handle when handle.TryGetValue<int>(out var number) =>
            number.ToString(System.Globalization.CultureInfo.InvariantCulture),
        _ => value.ToJsonString()
    };

    /// <summary>
    /// Used both for sort order and for diagnostic text; other address types print only the
    /// connection id.
    /// </summary>
    private static string Name(SensorAddress address) => address switch
    {
        NumericSensorAddress numeric =>
            $"{numeric.ConnectionId:D}:"
            + $"{numeric.Address.ToString(System.Globalization.CultureInfo.InvariantCulture)}",
        SymbolicSensorAddress symbolic =>
            $"{symbolic.ConnectionId:D}:{symbolic.Input.NodeId}:{symbolic.Address}",
        _ => address.ConnectionId.ToString("D")
    };

    private sealed record TimedContact(
        Guid CellId, Guid? GraphNodeId, int? FeedbackValue, DetectorTiming Timing);
}
