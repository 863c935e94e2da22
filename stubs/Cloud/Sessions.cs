// STAND-IN (see Program.cs): the organization's sessions, in the shapes 005's CloudDeviceAuthTransport.OpsSessions.cs, .SessionEnd.cs,
// .OperatingSessions.cs and .LayoutUploads.cs read. One list in memory, empty at start, serves both names the program uses:
// the multiplayer operations sessions (/api/rc/sessions: create, join, participants, start/pause/resume/complete,
// end, the dispatch plane's board reports and the state read back from the last of them) and the operating
// sessions (/api/rc/operating-sessions: start, which opens an operations session with the starter as its host,
// resume, complete, end). A layout's session lock (/api/rc/layouts/{id}/session-lock) names the first running
// session on it; switch throw counts are added up per layout and switch; the operations readiness report is made
// from what the stand-in holds (crew roster, rolling stock, role panels) for a layout of Layouts.cs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Sessions
{
    private static readonly List<Session> list = [];
    private static readonly Dictionary<(Guid Layout, Guid Switch), long> throws = [];
    private static readonly string[] Actions = ["start", "pause", "resume", "complete"];
    private static readonly string[] StatusNames = ["Scheduled", "Active", "Paused", "Completed"];

    /// <summary>True when a session with this id has not ended (Crew.cs scopes principals and assignments to one).</summary>
    internal static bool Running(Guid id)
    {
        lock (list) return list.Exists(session => session.Id == id);
    }

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        app.MapGet("/api/rc/sessions", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (list)
                return Results.Json(new
                {
                    success = true,
                    sessions = list.Select(session => new
                    {
                        id = session.Id,
                        sessionName = session.Name,
                        status = StatusNames[session.Status],
                        layoutId = session.LayoutId,
                        participantCount = session.Participants.Count,
                        richness = session.Richness switch { 0 => "Arcade", 1 => "OperatingSession", _ => null },
                        canEnd = true,
                    }).ToArray(),
                });
        });

        app.MapPost("/api/rc/sessions", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.BodyAsync<CreateBody>(context);
            if (body is not { LayoutId: { } layoutId } || layoutId == Guid.Empty)
                return Results.Json(new { success = false, errorMessage = "A session runs on a layout: name one." });
            if (string.IsNullOrWhiteSpace(body.SessionName))
                return Results.Json(new { success = false, errorMessage = "A session needs a name." });
            var session = new Session(Guid.NewGuid(), null, layoutId, null, body.SessionName.Trim(), body.Era, body.Richness, DateTimeOffset.UtcNow);
            lock (list) list.Add(session);
            return Results.Json(new { success = true, sessionId = session.Id });
        });

        app.MapPost("/api/rc/sessions/{sessionId:guid}/join", (HttpContext context, Guid sessionId) =>
        {
            if (account.Caller(context) is not { } caller) return Wire.Refuse(401, "invalid_token");
            lock (list)
            {
                if (Find(sessionId) is not { } session) return Wire.Refuse(400, "No running session has that id.");
                if (session.Status == 3) return Wire.Refuse(400, $"{session.Name} has completed; it takes no one more.");
                Join(session, caller);
                return Results.Json(new { layoutId = session.LayoutId, authorityFencePending = false });
            }
        });

        foreach (var action in Actions)
        {
            app.MapPost($"/api/rc/sessions/{{sessionId:guid}}/{action}", (HttpContext context, Guid sessionId) =>
            {
                if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
                lock (list)
                {
                    if (Find(sessionId) is not { } session) return Wire.Refuse(400, "No running session has that id.");
                    if (Step(session, action) is { } refusal) return Wire.Refuse(400, refusal);
                    return Results.Json(new { layoutId = session.LayoutId, authorityFencePending = false });
                }
            });
        }

        app.MapGet("/api/rc/sessions/{sessionId:guid}/participants", (HttpContext context, Guid sessionId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (list)
                return Find(sessionId) is not { } session
                    ? Wire.Refuse(400, "No running session has that id.")
                    : Results.Json(new
                    {
                        success = true,
                        participants = session.Participants.Select(participant => new
                        {
                            id = participant.Id,
                            displayName = participant.Name,
                            participantType = participant.Id == session.HostId ? "Host" : "Crew",
                            authorityLevel = participant.Id == session.HostId ? "Controller" : "Operator",
                        }).ToArray(),
                    });
        });

        // The board as the last dispatch-plane report of the session left it.
        app.MapGet("/api/rc/sessions/{sessionId:guid}/state", (HttpContext context, Guid sessionId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (list)
            {
                if (Find(sessionId) is not { } session) return Wire.Refuse(400, "No running session has that id.");
                var board = session.Board;
                return Results.Json(new
                {
                    sessionId = session.Id,
                    layoutId = session.LayoutId,
                    lastSequenceNumber = board?.StateSequence ?? 0,
                    turnoutStates = (board?.TurnoutPositions ?? []).ToDictionary(row => row.Key.ToString("D"), row => new { position = row.Value }),
                    blockStates = (board?.BlockStates ?? []).ToDictionary(row => row.Key.ToString("D"), row => new { isOccupied = row.Value.IsOccupied }),
                    signalStates = (board?.SignalAspects ?? []).ToDictionary(row => row.Key.ToString("D"), row => new { aspect = row.Value }),
                });
            }
        });

        app.MapPost("/api/rc/sessions/{sessionId:guid}/dispatch-plane", async (HttpContext context, Guid sessionId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<Board>(context) is not { StateSequence: > 0 } board)
                return Results.Json(new { reason = "dispatch_plane_board_invalid" }, statusCode: 400);
            lock (list)
            {
                if (Find(sessionId) is not { } session) return Results.Json(new { reason = "dispatch_plane_session_not_found" }, statusCode: 404);
                if (board.SessionId != sessionId) return Results.Json(new { reason = "dispatch_plane_session_mismatch" }, statusCode: 409);
                if (board.LayoutId != session.LayoutId) return Results.Json(new { reason = "dispatch_plane_layout_mismatch" }, statusCode: 409);
                session.Board = board;
                return Results.Json(new { success = true, hostGeneration = session.HostGeneration, stateSequence = board.StateSequence });
            }
        });

        app.MapPost("/api/rc/sessions/{sessionId:guid}/end", (HttpContext context, Guid sessionId) => End(account, context, sessionId, false));

        app.MapGet("/api/rc/operating-sessions", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (list)
                return Results.Json(new
                {
                    success = true,
                    sessions = list.Where(session => session.GameplayId is not null).Select(session => new
                    {
                        id = session.GameplayId,
                        layoutId = session.LayoutId,
                        layoutName = session.LayoutName ?? "",
                        name = session.Name,
                        status = session.Status,
                        activeParticipantCount = session.Participants.Count,
                        maxParticipants = 0,
                        currentShift = 1,
                        richness = session.Richness,
                        canEnd = true,
                    }).ToArray(),
                });
        });

        app.MapPost("/api/rc/operating-sessions", async (HttpContext context) =>
        {
            if (account.Caller(context) is not { } caller) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<StartBody>(context) is not { } body || body.LayoutId == Guid.Empty)
                return Wire.Refuse(400, "A session runs on a layout: name one.");
            var name = string.IsNullOrWhiteSpace(body.LayoutName) ? "Operating session" : body.LayoutName.Trim();
            // Its kind is an operating session (richness 1): the start names the crew role and era only such a session has.
            var session = new Session(Guid.NewGuid(), Guid.NewGuid(), body.LayoutId, body.LayoutName, name, body.Era, 1, DateTimeOffset.UtcNow);
            lock (list)
            {
                Join(session, caller);
                Step(session, "start");
                list.Add(session);
            }
            return Results.Json(Authority(session));
        });

        foreach (var action in (string[])["resume", "complete"])
        {
            app.MapPost($"/api/rc/operating-sessions/{{sessionId:guid}}/{action}", (HttpContext context, Guid sessionId) =>
            {
                if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
                lock (list)
                {
                    if (list.Find(session => session.GameplayId == sessionId) is not { } session)
                        return Wire.Refuse(400, "No running operating session has that id.");
                    // Resuming a session that runs already resumes nothing and stands.
                    if (!(action == "resume" && session.Status == 1) && Step(session, action) is { } refusal) return Wire.Refuse(400, refusal);
                    return Results.Json(Authority(session));
                }
            });
        }

        app.MapPost("/api/rc/operating-sessions/{sessionId:guid}/end", (HttpContext context, Guid sessionId) => End(account, context, sessionId, true));

        app.MapGet("/api/rc/layouts/{layoutId:guid}/session-lock", (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (list)
            {
                if (list.Find(session => session.LayoutId == layoutId && session.Status != 3) is not { } session)
                    return Results.Json(new { isActive = false, canEnd = false });
                return Results.Json(new
                {
                    isActive = true,
                    canEnd = true,
                    reason = "layout_session_active",
                    error = $"{session.Name} is {StatusNames[session.Status].ToLowerInvariant()} on this layout; end it before changing the layout.",
                    session = new
                    {
                        sessionId = session.GameplayId ?? session.Id,
                        opsSessionId = session.Id,
                        gameplaySessionId = session.GameplayId,
                        sessionName = session.Name,
                        state = StatusNames[session.Status],
                        startedByName = session.Participants.Find(participant => participant.Id == session.HostId)?.Name,
                        startedAtUtc = session.CreatedAt.ToString("O"),
                    },
                });
            }
        });

        app.MapGet("/api/rc/layouts/{layoutId:guid}/ops-readiness", (HttpContext context, Guid layoutId) =>
            account.Caller(context) is null ? Wire.Refuse(401, "invalid_token")
            : Layouts.Find(layoutId) is { } layout ? Readiness(layoutId, layout.Name)
            : Results.Json(new { reason = "layout_not_found", error = "No such layout in this organization." }, statusCode: 404));

        app.MapPost("/api/rc/layouts/{layoutId:guid}/switches/throw-counts", async (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<ThrowCounts>(context) is not { Switches: { Length: > 0 } switches }
                || switches.Any(row => row.SwitchCellId == Guid.Empty || row.Throws < 1))
                return Results.Json(new { reason = "throw_counts_invalid", error = "Each switch row needs its switch and at least one throw." }, statusCode: 400);
            lock (throws)
                foreach (var row in switches)
                    throws[(layoutId, row.SwitchCellId)] = throws.GetValueOrDefault((layoutId, row.SwitchCellId)) + row.Throws;
            return Results.Json(new { recorded = switches.Length, added = switches.Sum(row => (long)row.Throws), unknownSwitchCellIds = Array.Empty<Guid>() });
        });
    }

    // The layout's readiness for operations, made from what the stand-in holds: crew and rolling stock are the
    // essentials, a panel definition for some role the role surfaces.
    private static IResult Readiness(Guid layoutId, string layoutName)
    {
        var items = new[]
        {
            Item("crew-roster", "Crew roster", 0, "No one can be called to a train.", Crew.Count, "crew member(s) on the roster",
                "Add crew", "CrewManagement", "Add crew members in Crew Management."),
            Item("rolling-stock", "Rolling stock", 0, "Trains have no engines or cars to run.", Roster.Count, "piece(s) of rolling stock on the roster",
                "Add rolling stock", "AssetManagement", "Rolling stock is added through Asset Management on the web."),
            Item("role-panels", "Role panels", 1, "The officers' roles have no panel to work from.", Roles.Defined, "role(s) with a panel definition",
                "Design a panel", "RolePanels", "A role's panel is designed on the web."),
        };
        return Results.Json(new
        {
            layoutId,
            layoutName,
            schemaVersion = 1,
            supportsOperations = true,
            essentialsMet = items.Where(item => item.tier == 0).All(item => item.isComplete),
            roleSurfacesMet = items.Where(item => item.tier == 1).All(item => item.isComplete),
            items,
        });
    }

    private static ReadinessItem Item(string key, string label, int tier, string consequence, int count, string counted,
        string actionLabel, string actionSurface, string actionHint) =>
        new(key, label, tier, consequence, count > 0, $"{count} {counted}.", actionLabel, actionSurface, "", actionHint);

    private sealed record ReadinessItem(string key, string label, int tier, string consequence, bool isComplete, string evidence,
        string actionLabel, string actionSurface, string actionHref, string actionHint);

    private static Session? Find(Guid id) => list.Find(session => session.Id == id);

    private static void Join(Session session, System.Text.Json.JsonElement caller)
    {
        var userId = Guid.Parse(caller.GetProperty("sub").GetString()!);
        if (session.Participants.Exists(participant => participant.Id == userId)) return;
        session.Participants.Add(new Participant(userId, caller.GetProperty("email").GetString()!));
        // The first to join hosts the session.
        session.HostId ??= userId;
    }

    /// <summary>Moves the session by a lifecycle action, or says why it cannot.</summary>
    private static string? Step(Session session, string action)
    {
        var (from, to) = action switch
        {
            "start" => (new[] { 0 }, 1),
            "pause" => ([1], 2),
            "resume" => ([2], 1),
            _ => ([1, 2], 3),
        };
        if (!from.Contains(session.Status)) return $"{session.Name} is {StatusNames[session.Status].ToLowerInvariant()}; it cannot {action}.";
        // Each start or resume opens a new hosting period.
        if (to == 1) session.HostGeneration++;
        session.Status = to;
        return null;
    }

    private static object Authority(Session session) =>
        new { sessionId = session.GameplayId, opsSessionId = session.Id, layoutId = session.LayoutId, authorityFencePending = false };

    private static IResult End(CloudAccount account, HttpContext context, Guid sessionId, bool operating)
    {
        if (account.Caller(context) is not { } caller) return Wire.Refuse(401, "invalid_token");
        var userId = Guid.Parse(caller.GetProperty("sub").GetString()!);
        lock (list)
        {
            if (list.Find(session => (operating ? session.GameplayId : session.Id) == sessionId) is not { } session)
                return Results.Json(new { reason = "session_not_found", error = "No running session has that id; refresh the list." }, statusCode: 400);
            list.Remove(session);
            // The one account owns its organization: it ends its own session as the holder, any other as the owner.
            return Results.Json(new
            {
                sessionId,
                opsSessionId = session.Id,
                reason = session.HostId == userId ? "ended_by_holder" : "ended_by_owner_or_admin",
                hostLeaseRevoked = session.HostId is not null,
                participantsNotified = session.Participants.Count > 0,
                priorHolderUserId = session.HostId,
            });
        }
    }

    private sealed class Session(Guid id, Guid? gameplayId, Guid layoutId, string? layoutName, string name, string? era, int? richness, DateTimeOffset createdAt)
    {
        internal Guid Id { get; } = id;
        internal Guid? GameplayId { get; } = gameplayId;
        internal Guid LayoutId { get; } = layoutId;
        internal string? LayoutName { get; } = layoutName;
        internal string Name { get; } = name;
        internal string? Era { get; } = era;
        internal int? Richness { get; } = richness;
        internal DateTimeOffset CreatedAt { get; } = createdAt;
        internal int Status { get; set; }
        internal List<Participant> Participants { get; } = [];
        internal Guid? HostId { get; set; }
        internal long HostGeneration { get; set; }
        internal Board? Board { get; set; }
    }

    private sealed record Participant(Guid Id, string Name);

    private sealed record CreateBody(Guid? LayoutId, string? SessionName, string? Era, int? Richness);

    private sealed record StartBody(Guid LayoutId, string? LayoutName, string? Role, string? Era);

    private sealed record Board(Guid SessionId, Guid LayoutId, long StateSequence, Dictionary<Guid, string>? SignalAspects,
        Dictionary<Guid, string>? TurnoutPositions, Dictionary<Guid, BlockState>? BlockStates);

    private sealed record BlockState(bool IsOccupied);

    private sealed record ThrowCounts(string? Device, SwitchThrows[]? Switches);

    private sealed record SwitchThrows(Guid SwitchCellId, Guid? GraphNodeId, int Throws, DateTimeOffset? LastThrownAtUtc);
}
