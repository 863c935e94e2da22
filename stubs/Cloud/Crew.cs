// STAND-IN (see Program.cs): the organization's crew, in the shapes 005's CloudDeviceAuthTransport.CrewDirectory.cs and
// .Crew.cs read. The members the program creates (POST /api/rc/crew/members) and the assignments it makes, binds,
// links and releases are kept in memory and listed back (/api/rc/crew/members, /principals for a session of
// Sessions.cs, /assignments, /me/eligibility; the directory /api/crew/members and its status write). The roster
// starts empty. A member's qualified roles come back as the numbers the program sent, written as text.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Keeps the roster and its assignments in two static lists that every handler reads and changes
/// under the lock on the member list, so they last as long as the process and are shared by all
/// callers. A member's reported status is derived: while any of its assignments has no end time, it
/// reads as 1 (on duty), and setting status 0 or releasing ends that assignment. A new assignment
/// needs the member to be available by that derived status, so a member holds at most one open
/// assignment at a time. Binding a device, linking a throttle and releasing act only on open
/// assignments.
/// </summary>
internal static class Crew
{
    private static readonly List<Member> members = [];
    private static readonly List<Assignment> assignments = [];

    /// <summary>How many members the roster holds (Sessions.cs's readiness report reads it).</summary>
    internal static int Count
    {
        get { lock (members) return members.Count; }
    }

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        // The directory: every member with its organization, user and status.
        app.MapGet("/api/crew/members", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (members) return Results.Json(members.Select(member => Directory(account, member)).ToArray());
        });

        app.MapPut("/api/crew/members/{crewMemberId:guid}/status", async (HttpContext context, Guid crewMemberId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<StatusBody>(context) is not { Status: >= 0 and <= 4 } body)
                return Wire.Refuse(400, "A crew status is a number from 0 (available) to 4 (unavailable).");
            lock (members)
            {
                if (members.Find(member => member.Id == crewMemberId) is not { } member)
                    return Wire.Refuse(400, "No crew member has that id.");
                // Available means off every assignment: an active one ends here.
                if (body.Status == 0 && Active(member.Id) is { } active) active.EndedAt = DateTimeOffset.UtcNow;
                member.Status = body.Status.Value;
                member.UpdatedAt = DateTimeOffset.UtcNow;
                return Results.Json(Directory(account, member));
            }
        });

        app.MapGet("/api/rc/crew/members", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (members)
                return Results.Json(new
                {
                    members = members.Select(member => new
                    {
                        id = member.Id,
                        name = member.Name,
                        callsign = member.Callsign,
                        status = Status(member),
                        isAvailableForAssignment = Status(member) == 0,
                        qualifiedRoles = member.Roles,
                        activeAssignmentId = Active(member.Id)?.Id,
                        userId = (Guid?)null,
                    }).ToArray(),
                });
        });

        // The one account owns its organization, so it may call crew. No member is its user: the program creates
        // members without one.
        app.MapGet("/api/rc/crew/me/eligibility", (HttpContext context) => account.Caller(context) is null
            ? Wire.Refuse(401, "invalid_token")
            : Results.Json(new { hasLiveRow = false, crewMemberId = (Guid?)null, isEligible = true, reason = "" }));

        app.MapGet("/api/rc/crew/principals", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (!Guid.TryParse(context.Request.Query["opsSessionId"], out var sessionId) || !Sessions.Running(sessionId))
                return Wire.Refuse(400, "No running operations session has that id.");
            lock (members)
                return Results.Json(new
                {
                    principals = members.Select(member =>
                    {
                        var active = Active(member.Id);
                        return new
                        {
                            principalId = member.Id,
                            principalKind = 1,
                            crewMemberId = member.Id,
                            npcPersonaId = (Guid?)null,
                            name = member.Name,
                            callsign = member.Callsign,
                            status = StatusNames[Status(member)],
                            isAvailable = Status(member) == 0,
                            qualifiedRoles = member.Roles,
                            activeAssignmentId = active?.OpsSessionId == sessionId ? active.Id : (Guid?)null,
                            readinessMessage = active is null ? Status(member) == 0 ? "" : $"{member.Name} is {StatusNames[member.Status]}."
                                : $"{member.Name} is on train {active.DccAddress}" + (active.OpsSessionId == sessionId ? "." : " in another session."),
                        };
                    }).ToArray(),
                });
        });

        app.MapGet("/api/rc/crew/assignments", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            Guid? sessionId = null;
            if (context.Request.Query.ContainsKey("opsSessionId"))
            {
                if (!Guid.TryParse(context.Request.Query["opsSessionId"], out var given)) return Wire.Refuse(400, "An operations session id is a GUID.");
                sessionId = given;
            }
            lock (members)
                return Results.Json(new
                {
                    assignments = assignments.Where(row => sessionId is null || row.OpsSessionId == sessionId).Select(row =>
                    {
                        var member = members.Find(candidate => candidate.Id == row.CrewMemberId)!;
                        return new
                        {
                            id = row.Id,
                            crewMemberId = row.CrewMemberId,
                            crewMemberName = member.Name,
                            trainId = row.TrainId,
                            dccAddress = row.DccAddress,
                            role = row.Role,
                            status = row.EndedAt is null ? 0 : 1,
                            durationMinutes = Math.Round(((row.EndedAt ?? DateTimeOffset.UtcNow) - row.StartedAt).TotalMinutes, 2),
                            principalKind = 1,
                            npcPersonaId = (Guid?)null,
                            principalDisplayName = member.Callsign.Length > 0 ? $"{member.Name} ({member.Callsign})" : member.Name,
                            authorityFencePending = false,
                        };
                    }).ToArray(),
                });
        });

        app.MapPost("/api/rc/crew/members", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<CreateBody>(context) is not { } body || string.IsNullOrWhiteSpace(body.Name))
                return Wire.Refuse(400, "A crew member needs a name.");
            var member = new Member(Guid.NewGuid(), body.Name.Trim(), body.Callsign?.Trim() ?? "",
                (body.QualifiedRoles ?? []).Select(role => role.ToString(System.Globalization.CultureInfo.InvariantCulture)).ToArray());
            lock (members) members.Add(member);
            return Results.Json(new { id = member.Id, authorityFencePending = false }, statusCode: 201);
        });

        app.MapPost("/api/rc/crew/assignments", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<AssignBody>(context) is not { } body || body.TrainId == Guid.Empty)
                return Wire.Refuse(400, "An assignment needs a train and a crew member.");
            if (body.NpcPersonaId is not null) return Wire.Refuse(400, "This organization has no NPC personas.");
            if (body.OpsSessionId is { } session && !Sessions.Running(session))
                return Wire.Refuse(400, "No running operations session has that id.");
            lock (members)
            {
                if (members.Find(member => member.Id == body.CrewMemberId) is not { } member)
                    return Wire.Refuse(400, "No crew member has that id.");
                if (Status(member) != 0) return Wire.Refuse(400, $"{member.Name} is not available for assignment.");
                var assignment = new Assignment(Guid.NewGuid(), member.Id, body.TrainId, body.DccAddress ?? 0, body.Role, body.OpsSessionId,
                    body.TerritoryCode, DateTimeOffset.UtcNow) { ThrottleDeviceId = body.ConnectedThrottleId };
                assignments.Add(assignment);
                return Results.Json(new { id = assignment.Id, authorityFencePending = false }, statusCode: 201);
            }
        });

        app.MapPost("/api/rc/crew/assignments/bind-throttle", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<BindBody>(context) is not { } body) return Wire.Refuse(400, "A throttle binding names an assignment, a session, a train and a device.");
            lock (members)
            {
                if (assignments.Find(row => row.Id == body.AssignmentId && row.EndedAt is null) is not { } assignment)
                    return Wire.Refuse(400, "No active assignment has that id.");
                if (assignment.OpsSessionId != body.OpsSessionId || assignment.TrainId != body.TrainId || assignment.Role != body.Role)
                    return Wire.Refuse(400, "That assignment is for another session, train or role.");
                assignment.DeviceId = body.DeviceId;
                return Results.Json(new { authorityFencePending = false });
            }
        });

        app.MapPost("/api/rc/crew/assignments/{assignmentId:guid}/release", async (HttpContext context, Guid assignmentId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.BodyAsync<ReleaseBody>(context);
            lock (members)
            {
                if (assignments.Find(row => row.Id == assignmentId && row.EndedAt is null) is not { } assignment)
                    return Wire.Refuse(400, "No active assignment has that id.");
                assignment.EndedAt = DateTimeOffset.UtcNow;
                assignment.ReleaseReason = body?.Reason;
                return Results.Json(new { authorityFencePending = false });
            }
        });

        app.MapPost("/api/rc/crew/assignments/{assignmentId:guid}/throttle", async (HttpContext context, Guid assignmentId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<LinkBody>(context) is not { } body || body.ThrottleDeviceId == Guid.Empty)
                return Wire.Refuse(400, "A throttle link names the throttle device.");
            lock (members)
            {
                if (assignments.Find(row => row.Id == assignmentId && row.EndedAt is null) is not { } assignment)
                    return Wire.Refuse(400, "No active assignment has that id.");
                assignment.ThrottleDeviceId = body.ThrottleDeviceId;
                return Results.Json(new { authorityFencePending = false });
            }
        });
    }

    private static readonly string[] StatusNames = ["Available", "OnDuty", "OffDuty", "Rest", "Unavailable"];

    // A member on an active assignment is on duty, whatever status it was given.
    private static int Status(Member member) => Active(member.Id) is not null ? 1 : member.Status;

    private static Assignment? Active(Guid memberId) => assignments.Find(row => row.CrewMemberId == memberId && row.EndedAt is null);

    private static object Directory(CloudAccount account, Member member) => new
    {
        id = member.Id,
        organizationId = account.OrganizationId,
        name = member.Name,
        callsign = member.Callsign,
        userId = (Guid?)null,
        status = Status(member),
        activeAssignmentId = Active(member.Id)?.Id,
        updatedAt = member.UpdatedAt,
    };

    private sealed class Member(Guid id, string name, string callsign, string[] roles)
    {
        internal Guid Id { get; } = id;
        internal string Name { get; } = name;
        internal string Callsign { get; } = callsign;
        internal string[] Roles { get; } = roles;
        internal int Status { get; set; }
        internal DateTimeOffset UpdatedAt { get; set; } = DateTimeOffset.UtcNow;
    }

    private sealed record Assignment(Guid Id, Guid CrewMemberId, Guid TrainId, int DccAddress, int Role, Guid? OpsSessionId,
        string? TerritoryCode, DateTimeOffset StartedAt)
    {
        internal Guid? ThrottleDeviceId { get; set; }
        internal Guid? DeviceId { get; set; }
        internal DateTimeOffset? EndedAt { get; set; }
        internal string? ReleaseReason { get; set; }
    }

    private sealed record StatusBody(int? Status);

    private sealed record CreateBody(string? Name, string? Callsign, int[]? QualifiedRoles);

    private sealed record AssignBody(Guid? CrewMemberId, Guid? NpcPersonaId, Guid TrainId, int? DccAddress, int Role, Guid? OpsSessionId,
        string? TerritoryCode, Guid? ConnectedThrottleId);

    private sealed record BindBody(Guid AssignmentId, Guid OpsSessionId, Guid TrainId, Guid DeviceId, int Role);

    private sealed record ReleaseBody(string? Reason);

    private sealed record LinkBody(Guid ThrottleDeviceId);
}
