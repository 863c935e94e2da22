using System.IO;
using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

// Element restrictions: rows the layout writes under `layout/element-restrictions.json`,
// each holding one slot of one block, marker or control together with a rule condition.
// A row that cannot be read is left out and named in the install log, and the layout's
// other restrictions are still read.

/// <summary>How to read the restrictions a layout wrote into its file.</summary>
internal static class ElementRestrictionReader
{
    /// <summary>The layout's restriction file, inside the layout package.</summary>
    internal const string ArtifactPath = "layout/element-restrictions.json";

    /// <summary>The most restrictions one layout's file may hold.</summary>
    internal const int MaximumRestrictions = 65536;

    /// <summary>The longest name a restriction may carry.</summary>
    private const int MaximumNameLength = 240;

    /// <summary>The kinds of element a restriction can hold.</summary>
    internal const string MarkerElement = "Marker";

    internal const string ControlElement = "Control";

    // ----- reading ------------------------------------------------------------------

    private static JsonElement? Field(JsonElement value, string name) =>
        value.TryGetProperty(name, out var field) ? field : null;

    /// <summary>
    /// Yields null for a missing field, a non-number, or a number that does not fit in an int, such
    /// as a fraction or a value above int.MaxValue.
    /// </summary>
    private static int? Integer(JsonElement value, string name) =>
        Field(value, name) is { ValueKind: JsonValueKind.Number } field
        && field.TryGetInt32(out var number) ? number : null;

    /// <summary>
    /// The all-zero Guid counts as missing, as does any string Guid.TryParse rejects.
    /// </summary>
    private static Guid? Identity(JsonElement value, string name) =>
        Field(value, name) is { ValueKind: JsonValueKind.String } field
        && Guid.TryParse(field.GetString(), out var parsed) && parsed != Guid.Empty
            ? parsed
            : null;

    /// <summary>
    /// A name shortened for a log line, with every control character replaced by a space.
    /// </summary>
    private static string Clip(string value) =>
        new(value.Take(64).Select(c => char.IsControl(c) ? ' ' : c).ToArray());

    /// <summary>One reason the file cannot be read, coded so the cause is spelled once.</summary>
    private static InvalidDataException Refused(string reason) =>
        new("element_restrictions_invalid:" + reason);

    /// <summary>
    /// Reads a layout's restriction file. No file is no restrictions. The file is a list of rows
    /// (bare or under "restrictions"); each names its id, a name, the element it holds ("Block",
    /// "Marker" or "Control", a block by default) and that element's id, the condition slot, the
    /// state code and, for controls, the state name, and its rule condition. A row that names
    /// nothing this layout holds, repeats an id or lacks a field is left out and named in
    /// <see cref="ElementRestrictionCatalog.Skipped"/>; a condition this build cannot evaluate is
    /// kept as null. A file that is not such a list is refused whole.
    /// </summary>
    internal static ElementRestrictionCatalog Read(ReadOnlyMemory<byte>? bytes, LayoutRuntimeDefinition layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        if (bytes is not { } source) return ElementRestrictionCatalog.Absent;
        var root = RuntimeDefinitionJson.Parse(source);
        var rows = root.ValueKind == JsonValueKind.Array
            ? root
            : root.ValueKind == JsonValueKind.Object && Field(root, "restrictions") is { ValueKind: JsonValueKind.Array } wrapped
                ? wrapped
                : throw Refused("shape");
        if (rows.GetArrayLength() > MaximumRestrictions) throw Refused("limit");
        var blockIds = layout.Blocks.Select(block => block.BlockId).ToHashSet();
        var cellIds = layout.PanelDocument.Panels.SelectMany(panel => panel.Cells).Select(cell => cell.CellId).ToHashSet();
        var blocks = new Dictionary<Guid, List<ElementRestriction>>();
        var markers = new Dictionary<Guid, List<ElementRestriction>>();
        var controls = new Dictionary<Guid, List<ElementRestriction>>();
        var skipped = new List<string>();
        var ids = new HashSet<Guid>();
        var index = 0;
        foreach (var row in rows.EnumerateArray())
        {
            index++;
            if (row.ValueKind != JsonValueKind.Object) { skipped.Add($"#{index} (not an object)"); continue; }
            var id = Identity(row, "id");
            var label = id is { } known ? $"{known:D}" : $"#{index}";
            var name = Field(row, "name") is { ValueKind: JsonValueKind.String } nameField ? nameField.GetString() : null;
            var kind = Field(row, "elementType") is { ValueKind: JsonValueKind.String } kindField
                ? kindField.GetString() : "Block";
            var element = Identity(row, "elementId") ?? Identity(row, "blockId");
            var slot = Integer(row, "slot");
            var stateCode = Integer(row, "stateCode");
            string? reason =
                id is null ? "no id"
                : !ids.Add(id.Value) ? "repeated id"
                : string.IsNullOrWhiteSpace(name) || name.Length > MaximumNameLength ? "no usable name"
                : element is null ? "no element"
                : slot is not { } readSlot || readSlot < 0 ? "no slot"
                : stateCode is null ? "no state code"
                : kind switch
                {
                    "Block" => blockIds.Contains(element.Value) ? null : "block not in this layout",
                    MarkerElement or ControlElement => cellIds.Contains(element.Value) ? null : "element not on the panel",
                    _ => "unknown element kind",
                };
            if (reason is not null)
            {
                skipped.Add($"{label} '{Clip(name ?? "")}' ({reason})");
                continue;
            }
            var restriction = new ElementRestriction(
                id!.Value, name!, element!.Value, slot!.Value, stateCode!.Value, ReadCondition(row))
            {
                State = Field(row, "state") is { ValueKind: JsonValueKind.String } state ? state.GetString() : null,
            };
            var target = kind == MarkerElement ? markers : kind == ControlElement ? controls : blocks;
            if (!target.TryGetValue(restriction.BlockId, out var list)) target.Add(restriction.BlockId, list = []);
            list.Add(restriction);
        }
        static ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>> Freeze(
            Dictionary<Guid, List<ElementRestriction>> rows) =>
            rows.ToImmutableDictionary(pair => pair.Key,
                pair => pair.Value.OrderBy(row => row.Slot).ThenBy(row => row.Id).ToImmutableArray());
        return new ElementRestrictionCatalog(true, Freeze(blocks), [.. skipped])
        {
            Markers = Freeze(markers),
            Controls = Freeze(controls),
        };
    }

    /// <summary>The row's rule condition, or null when it is absent or this build cannot evaluate it.</summary>
    private static RuleConditionTree? ReadCondition(JsonElement row)
    {
        if (Field(row, "conditionJson") is not { ValueKind: JsonValueKind.String } field
            || field.GetString() is not { Length: > 0 } text)
            return null;
        try
        {
            var tree = RuleConditionTree.Read(text);
            return tree.Evaluable ? tree : null;
        }
        catch (Exception error) when (error is InvalidDataException or JsonException or FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// The install-log lines for a layout's restrictions: every restriction left out, every
    /// block restriction in a slot a reservation does not evaluate, and every block or
    /// control restriction whose condition this build cannot evaluate.
    /// </summary>
    internal static ImmutableArray<string> InstallLogLines(
        Guid layoutId, ElementRestrictionCatalog catalog)
    {
        // The layout id is only formatted into text, so only the catalog is checked.
        ArgumentNullException.ThrowIfNull(catalog);

        // The slots a block reservation evaluates; a block restriction in any other slot is
        // reported as never deciding.
        var evaluated = NativeBlockReservationRules.ConditionSlots
            .Select(row => row.Slot).ToHashSet();
        // The evaluated slots are sorted before joining so the log names them in the same order
        // every time, for example "1 and 2".
        var slots = string.Join(" and ", evaluated.Order());

        // Each list is read in a stable order so the log is the same on every install.
        var blocks = catalog.Blocks.Values.SelectMany(list => list)
            .OrderBy(row => row.BlockId).ThenBy(row => row.Slot).ToArray();
        var controls = catalog.Controls.Values.SelectMany(list => list)
            .OrderBy(row => row.BlockId).ThenBy(row => row.Slot).ToArray();

        var lines = new List<string>();

        // Rows left out while reading come first, as their already-formatted descriptions, so the
        // log opens with what was not read at all.
        lines.AddRange(catalog.Skipped.Select(
            row => $"layout {layoutId:D} element restrictions: left out restriction {row}; " +
                "the layout's other restrictions were read"));

        // A row in a slot outside the evaluated set is reported here whether or not its condition
        // was read. It is kept out of the next pass, so no row gets two lines.
        lines.AddRange(blocks
            .Where(row => !evaluated.Contains(row.Slot))
            .Select(row =>
                $"layout {layoutId:D} element restrictions: restriction {row.Id:D} " +
                $"on block {row.BlockId:D} is in condition slot {row.Slot}, which a " +
                $"reservation does not evaluate (it evaluates slots {slots}); " +
                $"it is kept and never decides"));

        // A null condition marks a condition this build could not evaluate. Only rows in evaluated
        // slots reach this pass, because those are the ones that refuse the block.
        lines.AddRange(blocks
            .Where(row => evaluated.Contains(row.Slot) && row.Condition is null)
            .Select(row =>
                $"layout {layoutId:D} element restrictions: restriction {row.Id:D} " +
                $"on block {row.BlockId:D} has a condition this build cannot " +
                $"evaluate, so the block is refused to every " +
                $"train by name until it can"));

        // Controls have no slot filter, so every control row without a condition is reported.
        lines.AddRange(controls
            .Where(row => row.Condition is null)
            .Select(row =>
                $"layout {layoutId:D} element restrictions: restriction {row.Id:D} " +
                $"on control {row.BlockId:D} for state {row.State} has a condition " +
                $"this build cannot evaluate, so that change is refused by " +
                $"name until it can"));

        // The array is built here and not kept elsewhere, so wrapping it without a copy leaves
        // nothing else able to change it.
        return ImmutableCollectionsMarshal.AsImmutableArray(lines.ToArray());
    }
}

/// <summary>
/// One authored restriction: a named hold on one slot of one block, marker or control,
/// carrying the state code it is for and the rule condition that decides it.
/// </summary>
internal sealed record ElementRestriction(
    Guid Id,
    string Name,
    Guid BlockId,
    int Slot,
    int StateCode,
    RuleConditionTree? Condition)
{
    /// <summary>The name of the state <see cref="StateCode"/> stands for, as written into log lines.</summary>
    internal string? State { get; init; }
}

/// <summary>
/// One layout's restrictions: <see cref="Blocks"/> holds one list per block,
/// <see cref="Markers"/> and <see cref="Controls"/> those of markers and controls, and
/// <see cref="Skipped"/> names every restriction that was left out.
/// </summary>
internal sealed record ElementRestrictionCatalog(
    bool IsPresent,
    ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>> Blocks,
    ImmutableArray<string> Skipped)
{
    /// <summary>
    /// The shared value for a layout with no restriction file: IsPresent is false and every lookup
    /// finds nothing.
    /// </summary>
    internal static ElementRestrictionCatalog Absent { get; } = new(
        IsPresent: false,
        Blocks: ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>>.Empty,
        Skipped: ImmutableArray<string>.Empty);

    /// <summary>
    /// Markers and Controls default to empty so a catalog built without them still answers
    /// ForMarker and ForControl with empty ranges.
    /// </summary>
    internal ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>> Markers { get; init; } =
        ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>>.Empty;

    internal ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>> Controls { get; init; } =
        ImmutableDictionary<Guid, ImmutableArray<ElementRestriction>>.Empty;

    /// <summary>A marker's restrictions, or the empty range.</summary>
    internal ImmutableArray<ElementRestriction> ForMarker(Guid markerId) =>
        Markers.TryGetValue(markerId, out var list) ? list : [];

    /// <summary>A control's restrictions, or the empty range.</summary>
    internal ImmutableArray<ElementRestriction> ForControl(Guid controlId) =>
        Controls.TryGetValue(controlId, out var list) ? list : [];

    /// <summary>A block's restrictions, or the empty range.</summary>
    internal ImmutableArray<ElementRestriction> ForBlock(Guid blockId) =>
        Blocks.TryGetValue(blockId, out var list) ? list : [];
}
