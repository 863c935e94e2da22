/*
 * Builds a sorted, per-block snapshot of track lengths from a layout design. Read checks the
 * design, parses its layout definition and optional panels artifact, and keeps the graph nodes
 * that own block-segment cells. For each node, Lengths combines the node's own JSON config with
 * its cells' configs, and the result is paired with the newest pending length upload for that
 * block. Label trims and cleans display names. Invalid input is rejected as InvalidDataException
 * with a reason code as the message.
 */
#nullable enable

using System.Collections.Immutable;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core.Organizations;

internal static class OrganizationTrackMeasurements
{
    internal const string OriginMeasured = "measured";
    internal const string OriginAuthored = "authored";
    internal const string OriginUnknown = "unknown";
    internal const int MaximumBlocks = 65_536;
    internal const int MaximumEdits = 128;
    /// <summary>
    /// Invalid bytes throw on decode, and lone surrogates throw on encode. Both fallback exceptions
    /// derive from ArgumentException, so the catches below handle them.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

    internal static OrganizationTrackMeasurementSnapshot Read(
        OrganizationLayoutDesign design,
        IReadOnlyList<OrganizationBlockMeasurementUpload>? pending = null)
    {
        ArgumentNullException.ThrowIfNull(design);
        if (design.OrganizationId == Guid.Empty || design.LayoutId == Guid.Empty || design.DefinitionRevision <= 0 ||
            design.Definition.IsDefaultOrEmpty || design.Definition.Length > 16_777_216 ||
            design.Artifacts is null || !OrganizationFileStore.WithinArtifactCap(design.Artifacts))
            throw Invalid("organization_measurement_design_invalid");
        LayoutRuntimeDefinition layout;
        RuntimePanelDocument panels;
        try
        {
            layout = LayoutRuntimeDefinitionReader.Read(design.LayoutId, design.Definition.ToArray());
            panels = design.Artifacts.TryGetValue("config/panels.json", out var payload)
                ? RuntimePanelDocumentReader.ReadNativeDocument(design.LayoutId, StrictUtf8.GetString(payload.AsSpan()))
                : RuntimePanelDocument.Absent(design.LayoutId);
        }
        catch (Exception exception) when (exception is JsonException or ArgumentException or InvalidOperationException)
        {
            throw new InvalidDataException("organization_measurement_design_invalid", exception);
        }
        // The node count is capped before any per-node work is done.
        if (layout.Nodes.Count > MaximumBlocks) throw Invalid("organization_measurement_inventory_limit");
        var declared = layout.Blocks.Select(static block => block.BlockId).ToHashSet();
        // Ordering panels by index then id, and cells by id, makes cells[0] deterministic. A node
        // with no matching cells gets an empty lookup group.
        var segments = panels.TopologyPanels.OrderBy(static panel => panel.Index).ThenBy(static panel => panel.PanelId)
            .SelectMany(static panel => panel.Cells.OrderBy(static cell => cell.CellId))
            .Where(static cell => cell.GraphNodeId is { } id && id != Guid.Empty &&
                                  (cell.IsBlockSegment || cell.ElementTypeCode.StartsWith("block", StringComparison.OrdinalIgnoreCase)))
            .ToLookup(static cell => cell.GraphNodeId!.Value);
        // Only this layout's "length" uploads count, and each block keeps its latest by
        // MeasuredAtUtc. For example, uploads at 09:00 and 10:00 for one block keep the 10:00 row.
        var pendingNow = (pending ?? Array.Empty<OrganizationBlockMeasurementUpload>()).Where(row => row.LayoutId == design.LayoutId && row.Kind == "length")
            .GroupBy(static row => row.BlockId).ToDictionary(static group => group.Key, group => group.MaxBy(static row => row.MeasuredAtUtc)!);
        var rows = ImmutableArray.CreateBuilder<OrganizationTrackMeasurement>();
        // && binds tighter than ||, so stations are always included. Other nodes need a declared
        // block and must not be a signal or detector kind.
        foreach (var node in layout.Nodes.Where(node => node.Kind == RuntimeGraphNodeKind.Station || declared.Contains(node.Id) && node.Kind is not (RuntimeGraphNodeKind.Signal or RuntimeGraphNodeKind.Detector or RuntimeGraphNodeKind.DigestDetector)))
        {
            var cells = segments[node.Id].ToArray();
            if (cells.Length == 0) continue;
            // The node's config is prepended, so its values win over its cells' values.
            var (authored, measured) = Lengths(cells.Select(static cell => cell.ConfigJson).Prepend(node.ConfigJson));
            // A measured length overrides the authored one. Without either, mm is 0.
            var mm = measured?.LengthMm ?? authored;
            var pendingRow = pendingNow.GetValueOrDefault(node.Id);
            // Origin is "measured" when a measurement exists, "authored" when the authored length
            // is above 0, and otherwise "unknown". A missing pending row gives length 0 and a null
            // reason.
            rows.Add(new OrganizationTrackMeasurement(
                node.Id, cells[0].CellId, Label(node.Name), mm,
                measured is not null ? OriginMeasured : authored > 0 ? OriginAuthored : OriginUnknown,
                authored, measured?.MeasuredAtUtc, measured?.MeasuredByName, measured?.Device,
                pendingRow?.LengthMm ?? 0d, pendingRow?.LastReason ?? (pendingRow is not null ? "measurement_upload_pending" : null)));
        }
        // Ties on the case-insensitive name are broken by block id, which keeps the order stable.
        return new(design.OrganizationId, design.LayoutId, design.DefinitionRevision,
            [.. rows.OrderBy(static row => row.BlockName, StringComparer.CurrentCultureIgnoreCase).ThenBy(static row => row.BlockId)]);
    }
    private static (double Authored, RuntimeBlockMeasuredLength? Measured) Lengths(IEnumerable<string> sources)
    {
        var authored = 0d; RuntimeBlockMeasuredLength? measured = null;
        foreach (var source in sources)
        {
            // Blank or oversized sources are skipped rather than rejected.
            if (string.IsNullOrWhiteSpace(source) || source.Length > 16_777_216) continue;
            JsonElement config;
            try { config = RuntimeDefinitionJson.Parse(StrictUtf8.GetBytes(source), 16_777_216); }
            catch (Exception exception) when (exception is JsonException or InvalidDataException or EncoderFallbackException) { continue; }
            if (config.ValueKind != JsonValueKind.Object || BlockGovernedConfiguration.Root(config) is not { } root) continue;
            // The first source that yields a measurement keeps it.
            measured ??= RuntimeBlockMeasuredLength.Read(root);
            // Authored is set from the first source whose length is at most 1,000,000, and only
            // while authored is still 0.
            if (authored != 0d || RuntimeBlockLength.Authored(root).Item1 is not { } length || length > 1_000_000) continue;
            authored = length;
        }
        return (authored, measured);
    }

    private static string Label(string value)
    {
        // Cuts at 240 UTF-16 units. If unit 240 is a high surrogate, 239 are kept so a surrogate
        // pair is not split. Control characters become spaces.
        var take = Math.Min(240, value.Length); if (take > 0 && char.IsHighSurrogate(value[take - 1])) take--;
        return new(value.Take(take).Select(static character => char.IsControl(character) ? ' ' : character).ToArray());
    }
    private static InvalidDataException Invalid(string reason) => new(reason);
}
