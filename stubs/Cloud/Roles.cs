// STAND-IN (see Program.cs): the role panels (ceo, cfo, vp-mechanical, vp-engineering), in the shapes 005's
// CloudDeviceAuthTransport.Catalog.cs and .DesktopSync.cs read. A role's panel holds what the command line names:
//   --panel=ROLE:FILE                          its panel definition, the JSON document in FILE, served as it is
//   --brief=ROLE:TAG:TITLE:BODY                an item of its briefing, awaiting a decision
//   --initiative=ROLE:NAME:CATEGORY:PERCENT    one of its initiatives
//   --event=ROLE:WHEN:WHAT:TAG                 an entry of its calendar
//   --kpi=ROLE:LABEL:VALUE                     a tile of its key figures
// A decision the program records on a brief (POST /api/rc/roles/{role}/decisions, which carries the item, its tag
// and a note, not the decision itself) closes the brief's actions, shows in its detail and is listed in the role's
// board packet.
using System.Globalization;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Roles
{
    private static readonly string[] Keys = ["ceo", "cfo", "vp-mechanical", "vp-engineering"];
    private static readonly Dictionary<string, Panel> panels = Keys.ToDictionary(key => key, _ => new Panel());

    /// <summary>How many roles have a panel definition (Sessions.cs's readiness report reads it).</summary>
    internal static int Defined => panels.Values.Count(panel => panel.Definition is not null);

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        foreach (var value in options.All("panel"))
        {
            var (panel, parts) = Parse("panel", value, 1, "ROLE:FILE");
            try { panel.Definition = File.ReadAllText(parts[0]); }
            catch (IOException failure) { Refuse("--panel=" + value, failure.Message); }
        }
        foreach (var value in options.All("brief"))
        {
            var (panel, parts) = Parse("brief", value, 3, "ROLE:TAG:TITLE:BODY, TAG of letters, digits and '-'");
            if (!parts[0].All(character => char.IsAsciiLetterOrDigit(character) || character == '-'))
                Refuse("--brief=" + value, "TAG of letters, digits and '-'");
            panel.Briefs.Add(new Brief(Guid.NewGuid(), parts[0], parts[1], parts[2], DateTimeOffset.UtcNow));
        }
        foreach (var value in options.All("initiative"))
        {
            var (panel, parts) = Parse("initiative", value, 3, "ROLE:NAME:CATEGORY:PERCENT");
            if (!int.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out var percent) || percent > 100)
                Refuse("--initiative=" + value, "PERCENT from 0 to 100");
            panel.Initiatives.Add((parts[0], parts[1], percent));
        }
        foreach (var value in options.All("event"))
        {
            var (panel, parts) = Parse("event", value, 3, "ROLE:WHEN:WHAT:TAG");
            panel.Calendar.Add((parts[0], parts[1], parts[2]));
        }
        foreach (var value in options.All("kpi"))
        {
            var (panel, parts) = Parse("kpi", value, 2, "ROLE:LABEL:VALUE");
            panel.Tiles.Add((parts[0], parts[1]));
        }

        app.MapGet("/api/rc/panels/definitions/{role}", (HttpContext context, string role) =>
            account.Caller(context) is null ? Wire.Refuse(401, "invalid_token")
            : panels.GetValueOrDefault(role)?.Definition is { } definition ? Results.Text(definition, "application/json")
            : Wire.Refuse(404, "This role has no panel definition."));

        app.MapGet("/api/rc/roles/{role}/kpis", (HttpContext context, string role) => Read(account, context, role, panel => new
        {
            fiscalQuarter = FiscalQuarter(DateTimeOffset.UtcNow),
            hasData = panel.Tiles.Count > 0,
            era = "",
            tiles = panel.Tiles.Select(tile => new { label = tile.Label, value = tile.Value, tone = 0, trend = (string?)null, isApprox = false }).ToArray(),
        }));

        app.MapGet("/api/rc/roles/{role}/briefing", (HttpContext context, string role) => Read(account, context, role, panel => new
        {
            items = panel.Briefs.Select(brief => new
            {
                id = brief.Id,
                tag = brief.Tag,
                title = brief.Title,
                body = brief.Body,
                timeLabel = brief.Decision is { } decision ? "decided " + Clock(decision.At) : "posted " + Clock(brief.PostedAt),
                severity = 0,
                isApprox = false,
            }).ToArray(),
        }));

        app.MapGet("/api/rc/roles/{role}/initiatives", (HttpContext context, string role) => Read(account, context, role, panel => new
        {
            items = panel.Initiatives.Select(item => new
            {
                name = item.Name, category = item.Category, percentComplete = item.Percent, note = (string?)null, isApprox = false,
            }).ToArray(),
        }));

        app.MapGet("/api/rc/roles/{role}/calendar", (HttpContext context, string role) => Read(account, context, role, panel => new
        {
            items = panel.Calendar.Select(item => new { when = item.When, what = item.What, tag = item.Tag, isApprox = false }).ToArray(),
        }));

        app.MapGet("/api/rc/roles/{role}/decisions/{tag}/{itemId:guid}", (HttpContext context, string role, string tag, Guid itemId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (panels.GetValueOrDefault(role) is not { } panel) return Wire.Refuse(404, "No such role.");
            lock (panel)
            {
                if (panel.Briefs.Find(brief => brief.Id == itemId && string.Equals(brief.Tag, tag, StringComparison.OrdinalIgnoreCase)) is not { } brief)
                    return Wire.Refuse(400, "No briefing item has that id and tag.");
                var decision = brief.Decision;
                return Results.Json(new
                {
                    id = brief.Id,
                    tag = brief.Tag,
                    title = brief.Title,
                    body = brief.Body,
                    severityLabel = "Routine",
                    facts = (decision?.Note is { } note
                        ? new[] { new { label = "Posted", value = Clock(brief.PostedAt) }, new { label = "Decision note", value = note } }
                        : [new { label = "Posted", value = Clock(brief.PostedAt) }]),
                    actions = decision is null ? Decisions : [],
                    isApprox = false,
                    actionsUnavailableReason = decision is null ? null : "A decision on this item was recorded at " + Clock(decision.At) + ".",
                    authorityNote = (string?)null,
                });
            }
        });

        app.MapPost("/api/rc/roles/{role}/decisions", async (HttpContext context, string role) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (panels.GetValueOrDefault(role) is not { } panel) return Wire.Refuse(404, "No such role.");
            if (await Wire.BodyAsync<DecisionBody>(context) is not { Tag: { } tag } body) return Wire.Refuse(400, "A decision names its item and tag.");
            lock (panel)
            {
                if (panel.Briefs.Find(brief => brief.Id == body.ItemId && string.Equals(brief.Tag, tag, StringComparison.OrdinalIgnoreCase)) is not { } brief)
                    return Wire.Refuse(400, "No briefing item has that id and tag.");
                if (brief.Decision is not null) return Wire.Refuse(400, "A decision on this item was recorded already.");
                brief.Decision = new Decision(Guid.NewGuid(), body.Note, DateTimeOffset.UtcNow);
                return Results.Json(new { itemId = brief.Id, tag = brief.Tag, subjectStatus = "Decided", boardNotificationRequired = false }, statusCode: 201);
            }
        });

        app.MapGet("/api/rc/roles/{role}/board-packet", (HttpContext context, string role) => Read(account, context, role, panel => new
        {
            referrals = panel.Briefs.Where(brief => brief.Decision is not null).Select(brief => new
            {
                id = brief.Decision!.Id,
                subjectTag = brief.Tag,
                subjectId = brief.Id,
                title = brief.Title,
                referredAt = brief.Decision.At.ToString("O"),
                referredInFiscalQuarter = FiscalQuarter(brief.Decision.At),
                referralNote = brief.Decision.Note,
                status = "Decided",
                outcome = (string?)null,
            }).ToArray(),
            openCount = panel.Briefs.Count(brief => brief.Decision is null),
            pendingMechanicsNote = (string?)null,
        }));
    }

    // The decisions the program's panels offer (PanelDecisionKind's names).
    private static readonly object[] Decisions =
    [
        new { decision = "Authorize", label = "Authorize", isPrimary = true },
        new { decision = "ReferUp", label = "Refer to the Board", isPrimary = false },
        new { decision = "Defer", label = "Defer", isPrimary = false },
        new { decision = "Cancel", label = "Cancel", isPrimary = false },
    ];

    private static IResult Read(CloudAccount account, HttpContext context, string role, Func<Panel, object> answer)
    {
        if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
        if (panels.GetValueOrDefault(role) is not { } panel) return Wire.Refuse(404, "No such role.");
        lock (panel) return Results.Json(answer(panel));
    }

    private static (Panel Panel, string[] Parts) Parse(string name, string value, int fields, string form)
    {
        var parts = value.Split(':', fields + 1);
        if (parts.Length != fields + 1 || !panels.TryGetValue(parts[0], out var panel) || parts.Skip(1).Any(part => part.Trim().Length == 0))
        {
            Refuse($"--{name}={value}", $"--{name}={form}, ROLE one of {string.Join(", ", Keys)}");
            return default;
        }
        return (panel, parts.Skip(1).Select(part => part.Trim()).ToArray());
    }

    private static void Refuse(string argument, string form)
    {
        Console.Error.WriteLine($"bad argument '{argument}' ({form})");
        Environment.Exit(1);
    }

    private static string FiscalQuarter(DateTimeOffset at) => $"Q{(at.Month - 1) / 3 + 1} {at.Year}";

    private static string Clock(DateTimeOffset at) => at.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);

    private sealed class Panel
    {
        internal string? Definition { get; set; }
        internal List<Brief> Briefs { get; } = [];
        internal List<(string Name, string Category, int Percent)> Initiatives { get; } = [];
        internal List<(string When, string What, string Tag)> Calendar { get; } = [];
        internal List<(string Label, string Value)> Tiles { get; } = [];
    }

    private sealed class Brief(Guid id, string tag, string title, string body, DateTimeOffset postedAt)
    {
        internal Guid Id { get; } = id;
        internal string Tag { get; } = tag;
        internal string Title { get; } = title;
        internal string Body { get; } = body;
        internal DateTimeOffset PostedAt { get; } = postedAt;
        internal Decision? Decision { get; set; }
    }

    private sealed record Decision(Guid Id, string? Note, DateTimeOffset At);

    private sealed record DecisionBody(Guid ItemId, string? Tag, string? Note);
}
