/*
 * Turns panel JSON into validated RuntimePanelDocument records. ReadSeed reads raw export bytes
 * leniently, and the panel array is the root. ReadDocument and ReadNativeDocument take a
 * working-document string, check its schema version and layout, and read the "panels" field
 * strictly. Every route goes through ReadPanels, which builds each panel and its cells, collects
 * soft problems into one diagnostics list, and then validates the whole set. Each result carries a
 * lowercase hex SHA-256 of the exact bytes read, and hard failures throw InvalidDataException with
 * a short code.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// SourceSha256 is null only for an absent document; both readers fill it with the hash of their
/// input.
/// </summary>
internal sealed record RuntimePanelDocument(
    Guid LayoutId,
    PanelDocumentSource Source,
    IReadOnlyList<RuntimePanel> Panels,
    string? SourceSha256,
    IReadOnlyList<string> Diagnostics)
{
    /// <summary>
    /// Stands for a layout with no panel data at all: no panels, no hash and no diagnostics.
    /// </summary>
    internal static RuntimePanelDocument Absent(Guid layoutId) =>
        new(
            layoutId,
            PanelDocumentSource.Absent,
            Array.Empty<RuntimePanel>(),
            null,
            Array.Empty<string>());

    internal IReadOnlyList<RuntimePanel> TopologyPanels
    {
        get
        {
            // Builds a new filtered collection on every access, so callers get a snapshot rather
            // than a live view.
            return [.. Panels.Where(panel => panel.IsTopologySource)];
        }
    }
}

internal static class RuntimePanelDocumentReader
{
    /// <summary>
    /// The character cap is checked on the string before encoding; the byte cap of four times that
    /// leaves room for UTF-8 expansion.
    /// </summary>
    internal const int MaximumCharacters = 8 * 1024 * 1024;
    internal const int MaximumUtf8Bytes = 32 * 1024 * 1024;
    private const int MaximumSeedBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Order is significant because TrackClass maps numeric tokens to positions here, so "3"
    /// becomes "Yard"; reordering would change the meaning of stored ordinals.
    /// </summary>
    private static readonly string[] Classes =
        ["Main", "Branch", "Siding", "Yard", "Lead", "Industry", "Staging", "Interchange", "Runaround", "Maintenance"];

    /// <summary>
    /// An empty layout id throws before anything else, and null bytes give an Absent document
    /// rather than an error; non-strict reading lets missing integers fall back to defaults.
    /// </summary>
    internal static RuntimePanelDocument ReadSeed(Guid layout, ReadOnlyMemory<byte>? bytes)
    {
        if (layout == Guid.Empty) throw new InvalidDataException("local_presentation_layout_invalid");
        if (bytes is null) return RuntimePanelDocument.Absent(layout);
        var root = RuntimeDefinitionJson.Parse(bytes.Value, MaximumSeedBytes);
        var diagnostics = new List<string>();
        var panels = ReadPanels(layout, root, strict: false, diagnostics, allowUnresolvedElementType: false);
        return new RuntimePanelDocument(
            layout,
            PanelDocumentSource.ExportSeed,
            panels,
            Convert.ToHexStringLower(SHA256.HashData(bytes.Value.Span)),
            diagnostics.AsReadOnly());
    }

    /// <summary>
    /// Strict mode with no tolerance means any cell whose elementTypeId is not positive fails
    /// validation.
    /// </summary>
    internal static RuntimePanelDocument ReadDocument(Guid layout, string json) =>
        ReadDocumentCore(layout, json, allowUnresolvedElementType: false);

    /// <summary>
    /// The native variant keeps cells with a non-positive element type, recording a diagnostic for
    /// each instead of rejecting them.
    /// </summary>
    internal static RuntimePanelDocument ReadNativeDocument(Guid layout, string json) =>
        ReadDocumentCore(layout, json, allowUnresolvedElementType: true);

    private static RuntimePanelDocument ReadDocumentCore(Guid layout, string json, bool allowUnresolvedElementType)
    {
        // Empty or oversized input is rejected before any encoding or parsing work is done.
        if (json.Length is 0 or > MaximumCharacters) throw new InvalidDataException("local_presentation_document_size_invalid");
        var bytes = Encoding.UTF8.GetBytes(json);
        try
        {
            // The outer try exists so the encoded copy is wiped in finally whether parsing and
            // validation succeed or throw.
            var root = RuntimeDefinitionJson.Parse(bytes, MaximumUtf8Bytes);
            // schemaVersion must be present as a number equal to 1, and the document's layoutId
            // must match the caller's layout.
            if (RequiredNumber(root, "schemaVersion") != 1 || RuntimeDefinitionJson.Id(root, "layoutId") != layout)
                throw new InvalidDataException("local_presentation_document_contract_invalid");
            var diagnostics = new List<string>();
            var panels = ReadPanels(layout, RuntimeDefinitionJson.Field(root, "panels"), strict: true, diagnostics, allowUnresolvedElementType);
            return new RuntimePanelDocument(
                layout,
                PanelDocumentSource.WorkingDocument,
                panels,
                Convert.ToHexStringLower(SHA256.HashData(bytes)),
                diagnostics.AsReadOnly());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes.AsSpan());
        }
    }

    private static IReadOnlyList<RuntimePanel> ReadPanels(
        Guid layout,
        JsonElement value,
        bool strict,
        List<string> diagnostics,
        bool allowUnresolvedElementType = false)
    {
        // Both readers pass through this check, so a non-array panel list always fails.
        if (layout == Guid.Empty || value.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("local_presentation_document_contract_invalid");

        // The projection is materialised with ToArray so that validation sees every panel at once.
        var panels = RuntimeDefinitionJson.Rows(value).Select(panel =>
        {
            var cells = RuntimeDefinitionJson.Field(panel, "cells");
            // Only strict mode demands that cells be an array.
            if (strict && cells.ValueKind != JsonValueKind.Array)
                throw new InvalidDataException("local_presentation_panel_decode_failed");
            return new RuntimePanel(
                RuntimeDefinitionJson.Id(panel, "panelId"),
                RuntimeDefinitionJson.Id(panel, "layoutId"),
                RuntimeDefinitionJson.Text(panel, "name", "", true),
                Integer(panel, "index", strict),
                Integer(panel, "gridWidth", strict, 60),
                Integer(panel, "gridHeight", strict, 20),
                Integer(panel, "cellSize", strict, 80),
                Array.AsReadOnly(RuntimeDefinitionJson.Rows(cells).Select(cell =>
                    ReadCellCore(cell, strict, diagnostics, allowUnresolvedElementType)).ToArray()),
                panel,
                PanelKind(panel, diagnostics))
            {
                // Compact signal glyphs default to on and the other two flags to off; a value that
                // is not a boolean keeps the default and adds a diagnostic.
                CompactSignalGlyphs = DisplaySetting(panel, "compactSignalGlyphs", true, diagnostics),
                FlagmenEditModeOnly = DisplaySetting(panel, "flagmenEditModeOnly", false, diagnostics),
                TextLabelPlates = DisplaySetting(panel, "textLabelPlates", false, diagnostics),
                CtcMachine = CtcMachine(panel, diagnostics)
            };
        }).ToArray();
        // Validation runs after every panel is built, so duplicate ids or indexes across panels
        // are caught.
        ValidateCore(layout, panels, strict, allowUnresolvedElementType);
        return Array.AsReadOnly(panels);
    }

    /// <summary>
    /// With strict set, a non-positive element type adds no diagnostic here, because the condition
    /// in ReadCellCore only fires when lenient or tolerant.
    /// </summary>
    internal static RuntimePanelCell ReadCell(
        JsonElement c,
        bool strict,
        List<string> diagnostics) =>
        ReadCellCore(c, strict, diagnostics, allowUnresolvedElementType: false);

    private static RuntimePanelCell ReadCellCore(
        JsonElement c,
        bool strict,
        List<string> diagnostics,
        bool allowUnresolvedElementType)
    {
        var cellId = RuntimeDefinitionJson.Id(c, "cellId");
        var band = Integer(c, "band", strict);
        var configJson = RuntimeDefinitionJson.Text(c, "configJson", "", true);
        // The config text is parsed only to prove that it is well-formed JSON; the original string
        // is what the cell keeps.
        if (!string.IsNullOrWhiteSpace(configJson)) RuntimeDefinitionJson.Parse(Encoding.UTF8.GetBytes(configJson), MaximumUtf8Bytes);
        var elementType = Integer(c, "elementTypeId", strict);
        // In strict ReadDocument no diagnostic is added, because ValidateCore rejects the cell
        // instead.
        if (elementType <= 0 && (!strict || allowUnresolvedElementType)) diagnostics.Add("panel_element_type_unresolved:" + cellId);
        // resolvedTrackClass wins when present and non-null; otherwise the plain trackClass token
        // is used.
        var trackToken = RuntimeDefinitionJson.Token(c, RuntimeDefinitionJson.Field(c, "resolvedTrackClass").ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
            ? "trackClass"
            : "resolvedTrackClass");
        var resolvedTrackClass = TrackClass(trackToken);
        // A blank token simply leaves the class null, while an unrecognised non-blank one also
        // records a diagnostic.
        if (resolvedTrackClass is null && !string.IsNullOrWhiteSpace(trackToken)) diagnostics.Add("panel_track_class_unresolved:" + cellId);
        return new RuntimePanelCell(
            cellId,
            Integer(c, "col", strict),
            Integer(c, "row", strict),
            band,
            Integer(c, "elevation", strict), Integer(c, "zIndex", strict, band), elementType,
            RuntimeDefinitionJson.Text(c, "elementTypeCode", "", true),
            Integer(c, "orientation", strict), Integer(c, "spanWidth", strict, 1),
            Integer(c, "spanHeight", strict, 1),
            RuntimeDefinitionJson.Text(c, "name", "", true),
            RuntimeDefinitionJson.Field(c, "dccAddress").ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
                ? 0
                : RuntimeDefinitionJson.Number(c, "dccAddress", 0),
            RuntimeDefinitionJson.Flag(c, "isBlockSegment", false),
            OptionalId(c, "graphNodeId"),
            OptionalId(c, "graphEdgeId"),
            resolvedTrackClass,
            configJson,
            RuntimeDefinitionJson.Flag(c, "isLocked", false),
            c);
    }

    internal static void Validate(Guid layout, IReadOnlyList<RuntimePanel> panels, bool strict) =>
        ValidateCore(layout, panels, strict, allowUnresolvedElementType: false);

    /// <summary>
    /// The id and index sets span the whole document, so a cell id reused on another panel is
    /// rejected too.
    /// </summary>
    private static void ValidateCore(Guid layout, IReadOnlyList<RuntimePanel> panels, bool strict, bool allowUnresolvedElementType)
    {
        var panelIds = new HashSet<Guid>();
        var indexes = new HashSet<int>();
        var cellIds = new HashSet<Guid>();
        foreach (var panel in panels)
        {
            if (panel.PanelId == Guid.Empty || !panelIds.Add(panel.PanelId) || panel.LayoutId != layout ||
                string.IsNullOrWhiteSpace(panel.Name) || panel.Name.Length > 200 || panel.Index < 0 ||
                !indexes.Add(panel.Index) || panel.GridWidth <= 0 || panel.GridWidth > 10_000 ||
                panel.GridHeight <= 0 || panel.GridHeight > 10_000 || panel.CellSize <= 0 || panel.CellSize > short.MaxValue)
                throw new InvalidDataException("local_presentation_panel_invalid");
            foreach (var cell in panel.Cells)
            {
                // The sums are widened to long so Col plus span cannot overflow; for example, col
                // 58 with span 3 on a width of 60 gives 61, which is rejected.
                if (cell.CellId == Guid.Empty || !cellIds.Add(cell.CellId) || cell.Col < 0 || cell.Row < 0 ||
                    cell.SpanWidth <= 0 || cell.SpanHeight <= 0 ||
                    (long)cell.Col + cell.SpanWidth > panel.GridWidth ||
                    (long)cell.Row + cell.SpanHeight > panel.GridHeight ||
                    cell.Band is < 0 or > 15 || cell.Elevation is < short.MinValue or > short.MaxValue || cell.ZIndex is < short.MinValue or > short.MaxValue ||
                    strict && !allowUnresolvedElementType && cell.ElementTypeId <= 0 || cell.ElementTypeId < 0 ||
                    string.IsNullOrWhiteSpace(cell.ElementTypeCode) || cell.ElementTypeCode.Length > 100 ||
                    cell.Orientation is < 0 or > 7 || cell.DccAddress is < 0 or > 9_999)
                    throw new InvalidDataException("local_presentation_cell_invalid");
            }
        }
    }

    /// <summary>
    /// The kind is trimmed first; empty gives null silently, while over 200 characters gives null
    /// with a diagnostic keyed by the panel id text.
    /// </summary>
    private static string? PanelKind(JsonElement panel, List<string> diagnostics)
    {
        var kind = RuntimeDefinitionJson.Text(panel, "panelKind", "", true).Trim();
        if (kind.Length == 0) return null;
        if (kind.Length > 200)
        {
            diagnostics.Add("panel_kind_unreadable:" + RuntimeDefinitionJson.Text(panel, "panelId", "", true));
            return null;
        }

        return kind;
    }

    /// <summary>
    /// An absent machine gives null; a non-object value gives a machine that accepts code and has
    /// no names, plus a diagnostic.
    /// </summary>
    private static RuntimePanelCtcMachine? CtcMachine(JsonElement panel, List<string> diagnostics)
    {
        // Returns true, so an unreadable codeButton still lets the machine take code.
        bool Unreadable(string diagnostic)
        {
            diagnostics.Add(diagnostic);
            return true;
        }

        var root = RuntimeDefinitionJson.Field(panel, "ctcMachine");
        if (root.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
            return null;

        var panelId = RuntimeDefinitionJson.Text(panel, "panelId", "", true);
        if (root.ValueKind is not JsonValueKind.Object)
        {
            diagnostics.Add("panel_ctc_machine_unreadable:" + panelId);
            return new RuntimePanelCtcMachine(true, new Dictionary<string, string>());
        }

        // A missing or null codeButton means code is allowed; only an explicit false turns it off.
        var canTakeCode = RuntimeDefinitionJson.Field(root, "codeButton").ValueKind switch
        {
            JsonValueKind.False => false,
            JsonValueKind.True or JsonValueKind.Null or JsonValueKind.Undefined => true,
            _ => Unreadable("panel_ctc_machine_code_unreadable:" + panelId)
        };

        var names = new Dictionary<string, string>(StringComparer.Ordinal);
        var nameRoot = RuntimeDefinitionJson.Field(root, "names");
        if (nameRoot.ValueKind is JsonValueKind.Object)
        {
            foreach (var property in nameRoot.EnumerateObject())
            {
                var text = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString()?.Trim() : null;
                // Entries are dropped when the value is not a string, is empty after trimming, or
                // is over 80 characters long, or when the key is empty.
                if (string.IsNullOrEmpty(text) || text.Length > 80 || property.Name.Length == 0)
                {
                    diagnostics.Add("panel_ctc_machine_name_dropped:" + panelId + ":" + property.Name);
                    continue;
                }

                // Keys compare ordinally, so case differs between keys, and a repeated key
                // overwrites the earlier value.
                names[property.Name] = text;
            }
        }
        else if (nameRoot.ValueKind is not JsonValueKind.Null and not JsonValueKind.Undefined)
            diagnostics.Add("panel_ctc_machine_names_unreadable:" + panelId);

        return new RuntimePanelCtcMachine(canTakeCode, names);
    }

    private static bool DisplaySetting(JsonElement panel, string name, bool standard, List<string> diagnostics)
    {
        var value = RuntimeDefinitionJson.Field(panel, name);
        switch (value.ValueKind)
        {
            case JsonValueKind.Null or JsonValueKind.Undefined:
                return standard;
            case JsonValueKind.True:
                return true;
            case JsonValueKind.False:
                return false;
            default:
                diagnostics.Add(
                    "panel_display_setting_unreadable:" +
                    name +
                    ":" +
                    RuntimeDefinitionJson.Text(panel, "panelId", "", true));
                return standard;
        }
    }

    private static string? TrackClass(string token)
    {
        var value = token.Trim();
        if (int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out var ordinal))
            return ordinal >= 0 && ordinal < Classes.Length ? Classes[ordinal] : null;
        // Numeric tokens select by position, so "2" gives "Siding" and "10" gives null; other
        // tokens match names ignoring case, so "yard" gives "Yard".
        return Classes.FirstOrDefault(c => c.Equals(value, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// An absent or null field gives null; any other value must read as an id.
    /// </summary>
    private static Guid? OptionalId(JsonElement obj, string name) =>
        RuntimeDefinitionJson.Field(obj, name).ValueKind is JsonValueKind.Null or JsonValueKind.Undefined
            ? null
            : RuntimeDefinitionJson.Id(obj, name);

    /// <summary>
    /// In strict mode the absent default is ignored and the field must exist as a number.
    /// </summary>
    private static int Integer(JsonElement obj, string name, bool strict, int absent = 0) =>
        strict ? RequiredNumber(obj, name) : RuntimeDefinitionJson.Number(obj, name, absent);

    private static int RequiredNumber(JsonElement obj, string name)
    {
        // The kind check happens before any conversion, so a numeric string such as "5" fails.
        if (RuntimeDefinitionJson.Field(obj, name).ValueKind is not JsonValueKind.Number)
            throw new InvalidDataException("local_presentation_integer_invalid");
        return RuntimeDefinitionJson.Number(obj, name, 0);
    }
}
