// STAND-IN (see Program.cs): the cloud's rules assistant, Melraren (POST /api/rc/melraren/start, /layout/start,
// /turn, /proposals/{turnId}/confirm, GET /rulebook-for-layout), in the shapes 005's CloudDeviceAuthTransport .SessionEnd,
// .SendPath and .RowDefects read. The assistant itself is not rebuilt: the stand-in keeps each session and its turns,
// answers a turn with a proposal made from that turn (one rule holding the turn's words and parameters, hashed so
// it can be confirmed), and records a confirmed proposal as a rule in its layout's rulebook.
// Options: --rulebook=LAYOUT_ID (repeatable): a layout that has a rulebook from the start.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Keeps Melraren sessions, their turns and the rulebooks for each layout in memory for the life of
/// the process, under the routes Map registers. A session opens either from the id of a kept
/// rulebook or from a layout id, with an optional block cell and sensor index. Each turn builds one
/// create_rule proposal from the turn's text, or from its template, version and sorted parameters,
/// and answers it with the SHA-256 hex of the proposal's JSON. A confirmation needs the same
/// session, the turn id and that hash. The first confirmation appends the proposal to the layout's
/// rulebook, creating the rulebook if none is kept, and stores a receipt that later confirmations
/// return with alreadyApplied true.
/// </summary>
internal static class Melraren
{
    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var sessions = new ConcurrentDictionary<Guid, Session>();
        var rulebooks = new ConcurrentDictionary<Guid, Rulebook>(); // by layout id
        var gate = new object();
        foreach (var given in options.All("rulebook"))
            rulebooks[Guid.Parse(given)] = new Rulebook(Guid.NewGuid(), Guid.Parse(given));

        app.MapPost("/api/rc/melraren/start", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Field(body, "rulebookId"), out var rulebookId))
                return Wire.Refuse(400, "invalid_request");
            if (rulebooks.Values.FirstOrDefault(book => book.Id == rulebookId) is not { } rulebook)
                return Wire.Refuse(400, "No rulebook with this id is kept for your organization.");
            var session = new Session(Guid.NewGuid(), rulebook.LayoutId, null, null);
            sessions[session.Id] = session;
            return Results.Json(new { sessionId = session.Id });
        });

        app.MapPost("/api/rc/melraren/layout/start", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Field(body, "layoutId"), out var layoutId) || layoutId == Guid.Empty)
                return Wire.Refuse(400, "invalid_request");
            Guid? block = Guid.TryParse(Field(body, "blockCellId"), out var cell) ? cell : null;
            int? sensor = Number(body, "ownedSensorIndex");
            var session = new Session(Guid.NewGuid(), layoutId, block, sensor);
            sessions[session.Id] = session;
            return Results.Json(new { sessionId = session.Id, layoutId });
        });

        app.MapPost("/api/rc/melraren/turn", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Field(body, "sessionId"), out var sessionId))
                return Wire.Refuse(400, "invalid_request");
            if (!sessions.TryGetValue(sessionId, out var session))
                return Wire.Refuse(400, "This Melraren session is not open. Start a new one.");
            var parameters = new SortedDictionary<string, string>(StringComparer.Ordinal);
            if (Property(body, "promptParameters") is { ValueKind: JsonValueKind.Array } list)
                foreach (var row in list.EnumerateArray())
                    if (Field(row, "name") is { } name) parameters[name] = Field(row, "value") ?? string.Empty;
            var words = Field(body, "openPromptText")?.Trim();
            var template = Field(body, "promptTemplateId");
            if (string.IsNullOrEmpty(words) && string.IsNullOrEmpty(template))
                return Wire.Refuse(400, "Say what the rule should do.");
            var asked = string.IsNullOrEmpty(words)
                ? $"{template} v{Number(body, "promptVersion") ?? 1}" + (parameters.Count == 0 ? "" : " with " + string.Join(", ", parameters.Select(pair => pair.Key + " = " + pair.Value)))
                : words;
            // The proposal: one rule on the session's block (or, with none named, on a new flagman cell of its own)
            // that carries the turn's words and parameters.
            var proposal = JsonSerializer.Serialize(new
            {
                commands = new[]
                {
                    new
                    {
                        command = "create_rule",
                        entityType = "flagman_rule",
                        layoutId = session.LayoutId,
                        blockCellId = session.BlockCellId,
                        ownedSensorIndex = session.OwnedSensorIndex ?? 0,
                        rule = asked,
                        parameters,
                    },
                },
            });
            var turn = new Turn(Guid.NewGuid(), proposal, Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(proposal))));
            lock (gate) session.Turns.Add(turn);
            var where = session.BlockCellId is { } blockCell ? $"block {blockCell:D}" : "a new flagman of its own";
            return Results.Json(new
            {
                turnId = turn.Id,
                assistantMessage = $"Proposed rule for {where}, sensor {session.OwnedSensorIndex ?? 0}: \"{asked}\". Confirm it to save it to the layout's rulebook.",
                emittedJson = proposal,
                costUsd = 0m,
                proposalHash = turn.Hash,
                review = $"One new rule ({asked.Length} characters of rule text, {parameters.Count} parameter(s)); nothing is saved before you confirm.",
            });
        });

        app.MapPost("/api/rc/melraren/proposals/{turnId:guid}/confirm", async (HttpContext context, Guid turnId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Field(body, "sessionId"), out var sessionId)
                || Field(body, "proposalHash") is not { } hash)
                return Wire.Refuse(400, "invalid_request");
            if (!sessions.TryGetValue(sessionId, out var session))
                return Wire.Refuse(409, "This Melraren session is not open. Start a new one.");
            lock (gate)
            {
                if (session.Turns.FirstOrDefault(turn => turn.Id == turnId) is not { } turn)
                    return Wire.Refuse(409, "This session holds no such proposal.");
                if (turn.Hash != hash)
                    return Wire.Refuse(409, "The proposal differs from the one Melraren made. Review it again.");
                var already = turn.Receipt is not null;
                if (turn.Receipt is null)
                {
                    var rulebook = rulebooks.GetOrAdd(session.LayoutId, layout => new Rulebook(Guid.NewGuid(), layout));
                    var cell = session.BlockCellId ?? Guid.NewGuid();
                    rulebook.Rules.Add(turn.Proposal);
                    var configuration = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", rulebook.Rules))));
                    var sensor = session.OwnedSensorIndex ?? 0;
                    turn.Receipt = new Receipt(turn.Id, session.LayoutId, cell, sensor, Wire.NamedId($"flagman:{cell:D}:{sensor}"), Guid.NewGuid(),
                        turn.Hash, configuration, DateTime.UtcNow.ToString("O"), 1);
                }
                return Results.Json(new { receipt = turn.Receipt, alreadyApplied = already });
            }
        });

        app.MapGet("/api/rc/melraren/rulebook-for-layout", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (!Guid.TryParse(context.Request.Query["layoutId"], out var layoutId)) return Wire.Refuse(400, "invalid_request");
            return rulebooks.TryGetValue(layoutId, out var rulebook)
                ? Results.Json(new { rulebookId = rulebook.Id })
                : Wire.Refuse(404, "rulebook_not_found");
        });
    }

    // The backend writes some bodies with the records' own member names (BlockCellId, SessionId, ...): names
    // match without regard to case, as an ASP.NET Core service binds them.
    private static JsonElement? Property(JsonElement body, string name) =>
        body.ValueKind == JsonValueKind.Object
            ? body.EnumerateObject().Where(member => string.Equals(member.Name, name, StringComparison.OrdinalIgnoreCase))
                .Select(member => (JsonElement?)member.Value).FirstOrDefault()
            : null;

    private static string? Field(JsonElement body, string name) =>
        Property(body, name) is { ValueKind: JsonValueKind.String } value ? value.GetString() : null;

    private static int? Number(JsonElement body, string name) =>
        Property(body, name) is { ValueKind: JsonValueKind.Number } value && value.TryGetInt32(out var number) ? number : null;

    private sealed record Session(Guid Id, Guid LayoutId, Guid? BlockCellId, int? OwnedSensorIndex)
    {
        internal List<Turn> Turns { get; } = [];
    }

    private sealed record Turn(Guid Id, string Proposal, string Hash)
    {
        internal Receipt? Receipt { get; set; }
    }

    private sealed record Rulebook(Guid Id, Guid LayoutId)
    {
        internal List<string> Rules { get; } = [];
    }

    private sealed record Receipt(Guid TurnId, Guid LayoutId, Guid BlockCellId, int OwnedSensorIndex, Guid FlagmanId, Guid RuleId,
        string ProposalHash, string ConfigurationHash, string AppliedAtUtc, int SchemaVersion);
}
