// STAND-IN (see Program.cs): the layout and panel editor's catalog, in the shapes 005's CloudDeviceAuthTransport
// pieces send and read (.LayoutUploads editor writes and switchboard, .EditorWrites derive/signal groups/element types/episodes, .LayoutUploads trains
// sync). It keeps in memory the panels and cells the editor writes and answers
// the switchboard document from them. A layout is one of Layouts.cs's list; another is 404 (refused in words).
// - GET /api/rc/element-types: the element types of the file given as --element-types=FILE (stubs/Cloud/
//   element-types.tsv, written from the types the program names); without it the palette is empty.
// - POST /api/rc/layouts/{id}/panels, PUT /api/rc/panels/{id}, POST /api/rc/panels/{id}/cells,
//   PUT|DELETE /api/rc/panels/{id}/cells/{cellId}: a panel's grid and its cells; one cell of a band on a place, inside
//   the grid, of a known element type (a refusal is 400 {error} in words).
// - GET /api/rc/layouts/{id}/switchboard: the layout's panels and cells as stored; at start those of --panels=FILE (a
//   layout package's config/panels.json), else none.
// - POST /api/rc/layouts/{id}/derive-graph: a plain graph of what is stored: every cell of a track lane (track
//   geometry, turnouts, crossings, structures) is a node (one without a node of its own gets one), two such cells
//   of a panel that touch at a side or a corner are joined by an edge.
// - POST /api/rc/panels/{id}/signal-groups, /signal-groups/ungroup, /signals/aspect-family: signal heads on one mast
//   (its anchor is the first head named), a mast taken apart, a signal given the element type signal-N-aspect.
// - POST /api/rc/layouts/{id}/trains/sync: the layout's trains, each kept at its newest revision; a repeated operation
//   answers its first receipt. GET /api/rc/layouts/{id}/trains reads them as last sent (name, members, placement).
// - GET /api/rc/episodes/context: the contexts of --episode-contexts=FILE (a JSON array), else none.
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Editor
{
    // The track lanes of SwitchboardBand (TrackGeometry, Turnout, Crossing, TrackStructure) and its Signal lane.
    private static readonly HashSet<int> TrackBands = [0, 1, 2, 3];
    private const int SignalBand = 5;

    private const string NoLayout = "This layout is not one of the organization's layouts.";

    // OperationalTrackClass (001), in order: the editor sends a track class by name, the document reads its number.
    private static readonly string[] TrackClasses =
        ["Main", "Branch", "Siding", "Yard", "Industry", "Staging", "Interchange", "Lead", "Runaround", "Maintenance"];

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var types = options.One("element-types") is { } typesFile ? ReadElementTypes(typesFile) : [];
        var episodes = options.One("episode-contexts") is { } episodesFile ? File.ReadAllText(episodesFile) : "[]";
        using (var parsed = JsonDocument.Parse(episodes))
            if (parsed.RootElement.ValueKind != JsonValueKind.Array) throw new InvalidDataException("--episode-contexts names no JSON array");

        var gate = new object();
        var panels = new Dictionary<Guid, Panel>();
        var trains = new Dictionary<(Guid Layout, Guid Train), (long Revision, Guid[] Members, JsonElement Sent)>();
        var operations = new Dictionary<Guid, (string Payload, Receipt Receipt)>();
        // --panels=FILE: the panels and cells the layouts start with, as a layout package's config/panels.json holds them.
        if (options.One("panels") is { } panelsFile)
            using (var given = JsonDocument.Parse(File.ReadAllText(panelsFile)))
                foreach (var b in given.RootElement.EnumerateArray().Select(Pascal))
                {
                    var panel = panels[Id(b, "PanelId")!.Value] = new Panel(Id(b, "PanelId")!.Value, Id(b, "LayoutId")!.Value,
                        Text(b, "Name")!, Int(b, "Index")!.Value) { GridWidth = Int(b, "GridWidth")!.Value, GridHeight = Int(b, "GridHeight")!.Value,
                        CellSize = Int(b, "CellSize")!.Value };
                    foreach (var c in b.GetProperty("Cells").EnumerateArray().Select(Pascal))
                    {
                        var type = types.FirstOrDefault(type => type.Code == Text(c, "ElementTypeCode"))
                            ?? throw new InvalidDataException($"--panels names element type '{Text(c, "ElementTypeCode")}', which --element-types does not give");
                        var cell = new Cell(Id(c, "CellId")!.Value) { Col = Int(c, "Col")!.Value, Row = Int(c, "Row")!.Value,
                            Band = Int(c, "Band")!.Value, ElementTypeId = type.Id, ZIndex = type.DefaultZIndex };
                        Apply(cell, c);
                        panel.Cells.Add(cell);
                    }
                }

        app.MapGet("/api/rc/element-types", (HttpContext context) => account.Caller(context) is null
            ? Wire.Refuse(401, "invalid_token")
            : Results.Json(types.Select(type => new
            {
                id = type.Id, code = type.Code, band = type.Band, displayName = type.DisplayName,
                isTrackElement = type.IsTrackElement, defaultZIndex = type.DefaultZIndex,
            })));

        app.MapGet("/api/rc/layouts/{layoutId:guid}/switchboard", (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (Layouts.Find(layoutId) is null) return Wire.Refuse(404, NoLayout);
            lock (gate)
                return Results.Json(new
                {
                    layoutId,
                    panels = panels.Values.Where(panel => panel.LayoutId == layoutId).OrderBy(panel => panel.Index).Select(panel => new
                    {
                        panelId = panel.Id, name = panel.Name, index = panel.Index, gridWidth = panel.GridWidth,
                        gridHeight = panel.GridHeight, cellSize = panel.CellSize,
                        cells = panel.Cells.Select(cell => new
                        {
                            cellId = cell.Id, col = cell.Col, row = cell.Row, band = cell.Band, elevation = cell.Elevation,
                            zIndex = cell.ZIndex, elementTypeId = cell.ElementTypeId,
                            elementTypeCode = types.First(type => type.Id == cell.ElementTypeId).Code,
                            orientation = cell.Orientation, spanWidth = cell.SpanWidth, spanHeight = cell.SpanHeight,
                            isBlockSegment = cell.IsBlockSegment, name = cell.Name, dccAddress = cell.DccAddress,
                            trackClass = cell.TrackClass is { } named ? Array.IndexOf(TrackClasses, named) : (int?)null,
                            graphNodeId = cell.GraphNodeId, configJson = cell.ConfigJson,
                        }),
                    }),
                });
        });

        app.MapPost("/api/rc/layouts/{layoutId:guid}/panels", async (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (Layouts.Find(layoutId) is null) return Wire.Refuse(404, NoLayout);
            if (await Wire.ReadAsync(context) is not { } b || Wire.Text(b, "Name") is not { } name || Int(b, "GridWidth") is not { } width
                || Int(b, "GridHeight") is not { } height || Int(b, "CellSize") is not { } cellSize || Int(b, "Index") is not { } index)
                return Wire.Refuse(400, "The panel request is incomplete.");
            if (string.IsNullOrWhiteSpace(name) || width < 1 || height < 1 || cellSize < 1)
                return Wire.Refuse(400, "A panel needs a name and a grid of at least one cell.");
            lock (gate)
            {
                var id = Id(b, "Id") ?? Guid.NewGuid();
                if (panels.ContainsKey(id)) return Wire.Refuse(400, "A panel with this id already exists.");
                panels[id] = new Panel(id, layoutId, name.Trim(), index) { GridWidth = width, GridHeight = height, CellSize = cellSize };
                return Results.Json(new { panelId = id }, statusCode: 201);
            }
        });

        app.MapPut("/api/rc/panels/{panelId:guid}", async (HttpContext context, Guid panelId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } b || Int(b, "GridWidth") is not { } width || Int(b, "GridHeight") is not { } height
                || width < 1 || height < 1)
                return Wire.Refuse(400, "A panel's grid is at least one cell wide and high.");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel)) return Wire.Refuse(404, "This panel does not exist.");
                panel.GridWidth = width;
                panel.GridHeight = height;
                return Results.NoContent();
            }
        });

        app.MapPost("/api/rc/panels/{panelId:guid}/cells", async (HttpContext context, Guid panelId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } b || Int(b, "Col") is not { } col || Int(b, "Row") is not { } row
                || Int(b, "Band") is not { } band || Int(b, "ElementTypeId") is not { } typeId)
                return Wire.Refuse(400, "The cell request is incomplete.");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel)) return Wire.Refuse(404, "This panel does not exist.");
                if (types.FirstOrDefault(type => type.Id == typeId) is not { } type)
                    return Wire.Refuse(400, $"Element type {typeId} is not in the catalog.");
                if (Refusal(panel, col, row, band, new HashSet<Guid>()) is { } refused) return Wire.Refuse(400, refused);
                if (Text(b, "TrackClass") is { Length: > 0 } named && !TrackClasses.Contains(named))
                    return Wire.Refuse(400, $"'{named}' is not a track class.");
                var id = Id(b, "Id") ?? Guid.NewGuid();
                if (panels.Values.Any(other => other.Cells.Any(cell => cell.Id == id)))
                    return Wire.Refuse(400, "A cell with this id already exists.");
                var cell = new Cell(id) { Col = col, Row = row, Band = band, ElementTypeId = typeId, ZIndex = type.DefaultZIndex };
                Apply(cell, b);
                panel.Cells.Add(cell);
                return Results.Json(new { cellId = id }, statusCode: 201);
            }
        });

        app.MapPut("/api/rc/panels/{panelId:guid}/cells/{cellId:guid}", async (HttpContext context, Guid panelId, Guid cellId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } b) return Wire.Refuse(400, "The cell request is not JSON.");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel) || panel.Cells.FirstOrDefault(cell => cell.Id == cellId) is not { } cell)
                    return Wire.Refuse(404, "This cell does not exist on this panel.");
                // A move names the new place (and the cells moving with it, which may be passed over); an update does not.
                if (Int(b, "Col") is { } col && Int(b, "Row") is { } row)
                {
                    var moving = b.TryGetProperty("MovingCellIds", out var ids) && ids.ValueKind == JsonValueKind.Array
                        ? ids.EnumerateArray().Select(id => id.GetGuid()).Append(cellId).ToHashSet()
                        : [cellId];
                    if (Refusal(panel, col, row, cell.Band, moving) is { } refused) return Wire.Refuse(400, refused);
                    cell.Col = col;
                    cell.Row = row;
                }
                else
                {
                    if (Text(b, "TrackClass") is { Length: > 0 } named && !TrackClasses.Contains(named))
                        return Wire.Refuse(400, $"'{named}' is not a track class.");
                    Apply(cell, b);
                }
                return Results.NoContent();
            }
        });

        app.MapDelete("/api/rc/panels/{panelId:guid}/cells/{cellId:guid}", (HttpContext context, Guid panelId, Guid cellId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel) || panel.Cells.RemoveAll(cell => cell.Id == cellId) == 0)
                    return Wire.Refuse(404, "This cell does not exist on this panel.");
                return Results.NoContent();
            }
        });

        app.MapPost("/api/rc/layouts/{layoutId:guid}/derive-graph", (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (Layouts.Find(layoutId) is null) return Wire.Refuse(404, NoLayout);
            lock (gate)
            {
                int nodes = 0, edges = 0, patched = 0;
                var taken = new HashSet<Guid>();
                foreach (var panel in panels.Values.Where(panel => panel.LayoutId == layoutId))
                {
                    var track = panel.Cells.Where(cell => TrackBands.Contains(cell.Band)).ToList();
                    // A cell without a node, or with one an earlier cell holds (a copy), gets a node of its own.
                    foreach (var cell in track.Where(cell => cell.GraphNodeId is not { } node || !taken.Add(node)))
                    {
                        cell.GraphNodeId = Guid.NewGuid();
                        taken.Add(cell.GraphNodeId.Value);
                        patched++;
                    }
                    nodes += track.Count;
                    edges += track.SelectMany(a => track.Where(c => (c.Row, c.Col).CompareTo((a.Row, a.Col)) > 0
                        && Math.Abs(c.Row - a.Row) <= 1 && Math.Abs(c.Col - a.Col) <= 1)).Count();
                }
                return Results.Json(new { success = true, nodeCount = nodes, edgeCount = edges, cellsPatched = patched });
            }
        });

        app.MapPost("/api/rc/panels/{panelId:guid}/signal-groups", async (HttpContext context, Guid panelId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } b || !b.TryGetProperty("cellIds", out var given) || given.ValueKind != JsonValueKind.Array)
                return Wire.Refuse(400, "Name the signal heads to group.");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel)) return Wire.Refuse(404, "This panel does not exist.");
                var heads = given.EnumerateArray().Select(id => panel.Cells.FirstOrDefault(cell => cell.Id == id.GetGuid())).ToList();
                if (heads.Count < 2 || heads.Any(head => head is null || head.Band != SignalBand))
                    return Wire.Refuse(400, "A mast groups two or more signal heads of this panel.");
                foreach (var head in heads) head!.Mast = heads[0]!.Id;
                return Results.Json(new { anchorCellId = heads[0]!.Id });
            }
        });

        app.MapPost("/api/rc/panels/{panelId:guid}/signal-groups/ungroup", async (HttpContext context, Guid panelId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } b || Id(b, "cellId") is not { } cellId) return Wire.Refuse(400, "Name a head of the mast.");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel) || panel.Cells.FirstOrDefault(cell => cell.Id == cellId) is not { } head)
                    return Wire.Refuse(404, "This cell does not exist on this panel.");
                if (head.Mast is not { } anchor) return Wire.Refuse(400, "This signal is not on a multi-head mast.");
                foreach (var member in panel.Cells.Where(cell => cell.Mast == anchor)) member.Mast = null;
                return Results.Json(new { anchorCellId = anchor });
            }
        });

        app.MapPost("/api/rc/panels/{panelId:guid}/signals/aspect-family", async (HttpContext context, Guid panelId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } b || Id(b, "cellId") is not { } cellId || Int(b, "aspectCount") is not { } aspects)
                return Wire.Refuse(400, "Name a signal and its number of aspects.");
            lock (gate)
            {
                if (!panels.TryGetValue(panelId, out var panel) || panel.Cells.FirstOrDefault(cell => cell.Id == cellId) is not { } signal)
                    return Wire.Refuse(404, "This cell does not exist on this panel.");
                if (signal.Band != SignalBand) return Wire.Refuse(400, "Only a signal has an aspect family.");
                if (types.FirstOrDefault(type => type.Code == $"signal-{aspects}-aspect") is not { } family)
                    return Wire.Refuse(400, $"The catalog has no {aspects}-aspect signal.");
                signal.ElementTypeId = family.Id;
                return Results.Json(new { anchorCellId = signal.Mast ?? signal.Id });
            }
        });

        app.MapPost("/api/rc/layouts/{layoutId:guid}/trains/sync", async (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (Layouts.Find(layoutId) is null) return Results.Json(new { reason = "layout_not_found", error = NoLayout }, statusCode: 404);
            using var reader = new StreamReader(context.Request.Body);
            var payload = await reader.ReadToEndAsync();
            Guid operationId;
            List<(Guid Train, long Revision, bool Removed, Guid[] Members, JsonElement Sent)> changes;
            try
            {
                using var batch = JsonDocument.Parse(payload);
                operationId = batch.RootElement.GetProperty("operationId").GetGuid();
                changes = batch.RootElement.GetProperty("trains").EnumerateArray().Select(change => (
                    change.GetProperty("trainId").GetGuid(), change.GetProperty("revision").GetInt64(),
                    change.GetProperty("removed").GetBoolean(),
                    change.TryGetProperty("members", out var members) && members.ValueKind == JsonValueKind.Array
                        ? members.EnumerateArray().Select(member => member.GetProperty("rollingStockId").GetGuid()).ToArray()
                        : [], change.Clone())).ToList();
            }
            catch (Exception exception) when (exception is JsonException or KeyNotFoundException or InvalidOperationException or FormatException)
            {
                return Results.Json(new { reason = "batch_invalid", error = "The train batch does not read." }, statusCode: 400);
            }
            lock (gate)
            {
                if (operations.TryGetValue(operationId, out var earlier))
                    return earlier.Payload == payload
                        ? Results.Json(earlier.Receipt)
                        : Results.Json(new { reason = "operation_reused", error = "This operation id was sent before with other trains." }, statusCode: 400);
                var outcomes = new List<object>();
                var touched = new HashSet<Guid>();
                foreach (var (train, revision, removed, members, sent) in changes)
                {
                    var known = trains.TryGetValue((layoutId, train), out var stored);
                    if (known && stored.Revision >= revision)
                    {
                        outcomes.Add(new { trainId = train, revision, outcome = "stale" });
                        continue;
                    }
                    if (removed) trains.Remove((layoutId, train));
                    else
                    {
                        // A vehicle stands in one train: the train taking it takes it from any other.
                        foreach (var (key, other) in trains.Where(row => row.Key.Layout == layoutId && row.Key.Train != train).ToList())
                            if (other.Members.Intersect(members).Any())
                            {
                                trains[key] = (other.Revision, other.Members.Except(members).ToArray(), other.Sent);
                                touched.Add(key.Train);
                            }
                        trains[(layoutId, train)] = (revision, members, sent);
                    }
                    outcomes.Add(new { trainId = train, revision, outcome = removed ? "removed" : known ? "updated" : "created" });
                }
                var receipt = new Receipt(true, operationId, false, outcomes,
                    touched.Where(train => trains[(layoutId, train)].Members.Length == 0).ToArray());
                operations[operationId] = (payload, receipt with { replayed = true });
                return Results.Json(receipt);
            }
        });

        app.MapGet("/api/rc/layouts/{layoutId:guid}/trains", (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (gate) return Results.Json(trains.Where(row => row.Key.Layout == layoutId).Select(row => row.Value.Sent).ToArray());
        });

        app.MapGet("/api/rc/episodes/context", (HttpContext context) => account.Caller(context) is null
            ? Wire.Refuse(401, "invalid_token")
            : Results.Content(episodes, "application/json"));
    }

    /// <summary>Why a cell of <paramref name="band"/> cannot stand at (col, row) of the panel, or null; the cells of
    /// <paramref name="moving"/> leave their places.</summary>
    private static string? Refusal(Panel panel, int col, int row, int band, IReadOnlySet<Guid> moving) =>
        col < 0 || row < 0 || col >= panel.GridWidth || row >= panel.GridHeight
            ? $"Column {col}, row {row} lies outside the panel's {panel.GridWidth}×{panel.GridHeight} grid."
            : panel.Cells.Any(cell => cell.Band == band && cell.Col == col && cell.Row == row && !moving.Contains(cell.Id))
                ? $"Column {col}, row {row} of '{panel.Name}' already holds an element of that kind."
                : null;

    /// <summary>The fields of a cell write that are given (not null); an empty track class clears it.</summary>
    private static void Apply(Cell cell, JsonElement b)
    {
        cell.Elevation = Int(b, "Elevation") ?? cell.Elevation;
        cell.ZIndex = Int(b, "ZIndex") ?? cell.ZIndex;
        cell.Orientation = Int(b, "Orientation") ?? cell.Orientation;
        cell.SpanWidth = Int(b, "SpanWidth") ?? cell.SpanWidth;
        cell.SpanHeight = Int(b, "SpanHeight") ?? cell.SpanHeight;
        cell.IsBlockSegment = b.TryGetProperty("IsBlockSegment", out var segment) && segment.ValueKind is JsonValueKind.True or JsonValueKind.False
            ? segment.GetBoolean() : cell.IsBlockSegment;
        cell.Name = Text(b, "Name") ?? cell.Name;
        cell.DccAddress = Int(b, "DccAddress") ?? cell.DccAddress;
        cell.ConfigJson = Text(b, "ConfigJson") ?? cell.ConfigJson;
        cell.GraphNodeId = Id(b, "GraphNodeId") ?? cell.GraphNodeId;
        if (Text(b, "TrackClass") is { } trackClass) cell.TrackClass = trackClass.Length == 0 ? null : trackClass;
    }

    /// <summary>An object of the package's camel-case file with the names the editor's writes use.</summary>
    private static JsonElement Pascal(JsonElement b) => JsonSerializer.SerializeToElement(
        b.EnumerateObject().ToDictionary(field => char.ToUpperInvariant(field.Name[0]) + field.Name[1..], field => field.Value));

    private static int? Int(JsonElement b, string name) =>
        b.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.Number && value.TryGetInt32(out var number) ? number : null;

    private static string? Text(JsonElement b, string name) => Wire.Text(b, name);

    private static Guid? Id(JsonElement b, string name) =>
        Guid.TryParse(Wire.Text(b, name), out var id) && id != Guid.Empty ? id : null;

    /// <summary>Element types, one a line: id, code, band (SwitchboardBand's number), track element (yes/no), default
    /// z-index, display name, separated by tabs; lines starting with # are comments.</summary>
    private static List<ElementType> ReadElementTypes(string path) =>
        File.ReadLines(path).Where(line => line.Length > 0 && !line.StartsWith('#')).Select(line => line.Split('\t')).Select(row =>
            new ElementType(int.Parse(row[0]), row[1], int.Parse(row[2]), row[3] == "yes", int.Parse(row[4]), row[5])).ToList();

    private sealed record ElementType(int Id, string Code, int Band, bool IsTrackElement, int DefaultZIndex, string DisplayName);

    private sealed record Receipt(bool success, Guid operationId, bool replayed, List<object> trains, Guid[] emptied);

    private sealed class Panel(Guid id, Guid layoutId, string name, int index)
    {
        internal Guid Id { get; } = id;
        internal Guid LayoutId { get; } = layoutId;
        internal string Name { get; } = name;
        internal int Index { get; } = index;
        internal int GridWidth { get; set; }
        internal int GridHeight { get; set; }
        internal int CellSize { get; set; }
        internal List<Cell> Cells { get; } = [];
    }

    private sealed class Cell(Guid id)
    {
        internal Guid Id { get; } = id;
        internal int Col { get; set; }
        internal int Row { get; set; }
        internal int Band { get; set; }
        internal int Elevation { get; set; }
        internal int ZIndex { get; set; }
        internal int ElementTypeId { get; set; }
        internal int Orientation { get; set; }
        internal int SpanWidth { get; set; } = 1;
        internal int SpanHeight { get; set; } = 1;
        internal bool IsBlockSegment { get; set; }
        internal string? Name { get; set; }
        internal int? DccAddress { get; set; }
        internal string? TrackClass { get; set; }
        internal string? ConfigJson { get; set; }
        internal Guid? GraphNodeId { get; set; }
        internal Guid? Mast { get; set; }
    }
}
