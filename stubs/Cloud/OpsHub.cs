// STAND-IN (see Program.cs): the cloud's ops hub, <origin>/hubs/ops (ASP.NET Core SignalR), which 002's
// SignalROpsMirrorHub dials with the account's access token and whose methods it invokes for the backend's
// /api/v1/realtime/ops. Its methods are those the program names (OpsMirrorCommand, 005; their arguments in the
// order the head's OpsMirrorVocabulary gives), answering from what they were sent: who joined which ops session at
// what authority, which connection holds a session's host lease and at what generation, the last dispatch-plane
// snapshot a host published; relay verbs are handed on to the session's host connection and its answer returned.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.SignalR;

/// <summary>
/// Registers the /hubs/ops SignalR hub behind a check that answers 401 to any request on that path
/// whose caller the account does not recognize, and gives the Ops hub the account it reads claims
/// from; Map has to run before any connection, since Ops.Account is null until then. Ops keeps its
/// state in static dictionaries shared by every connection: members by connection id, one host
/// lease per ops session, the last published dispatch plane per session, and completed crew
/// handoffs by id. A lease's generation is 1 on a first claim and rises by one on each repeat claim
/// by its holder. Host-side calls are checked against the caller's lease generation. Relay calls
/// from members are forwarded to the registered host connection with that generation appended. A
/// disconnect drops the connection's membership and every lease it held.
/// </summary>
internal static class OpsHub
{
    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        Ops.Account = account;
        app.UseWebSockets();
        // Only the bearer of an access token this stand-in issued connects.
        app.Use(async (context, next) =>
        {
            if (context.Request.Path.StartsWithSegments("/hubs/ops") && account.Caller(context) is null)
            {
                context.Response.StatusCode = StatusCodes.Status401Unauthorized;
                return;
            }
            await next(context);
        });
        app.MapHub<Ops>("/hubs/ops");
    }
}

internal sealed class Ops : Hub
{
    internal static CloudAccount Account = null!;

    private static readonly ConcurrentDictionary<string, Member> Members = new();
    private static readonly ConcurrentDictionary<Guid, HostLease> Hosts = new(); // by ops session
    private static readonly ConcurrentDictionary<Guid, JsonElement> Planes = new(); // by ops session
    private static readonly ConcurrentDictionary<Guid, object> Handoffs = new();
    private static readonly object Gate = new();
    private static int admissions;
    private static long sequence;

    public async Task JoinOpsSession(Guid sessionId, string authorityLevel)
    {
        var claims = Account.Caller(Context.GetHttpContext()!)!.Value;
        var member = new Member(Context.ConnectionId, sessionId, claims.GetProperty("sub").GetString()!,
            claims.GetProperty("email").GetString()!, authorityLevel, Interlocked.Increment(ref admissions));
        Members[Context.ConnectionId] = member;
        await Groups.AddToGroupAsync(Context.ConnectionId, sessionId.ToString("D"));
        await Clients.OthersInGroup(sessionId.ToString("D")).SendAsync("ParticipantJoined", Participant(member));
        await Clients.Caller.SendAsync("OpsSessionAccessChanged", Access(member));
    }

    public async Task<bool> LeaveOpsSession()
    {
        if (!Members.TryRemove(Context.ConnectionId, out var member)) return false;
        await Groups.RemoveFromGroupAsync(Context.ConnectionId, member.SessionId.ToString("D"));
        await Clients.Group(member.SessionId.ToString("D")).SendAsync("ParticipantLeft", Participant(member));
        return true;
    }

    public object? GetOpsSessionAccess() => Members.TryGetValue(Context.ConnectionId, out var member) ? Access(member) : null;

    public Task RefreshOpsSessionAdmission() =>
        Members.TryGetValue(Context.ConnectionId, out var member)
            ? Clients.Caller.SendAsync("OpsSessionAccessChanged", Access(member))
            : Clients.Caller.SendAsync("OpsError", "This connection has joined no ops session.");

    // The lease protocols this hub serves: ClaimHostLease and ClaimHostLeaseV2 (a release proof).
    public int GetHostLeaseProtocolVersion() => 2;

    public object ClaimHostLease(Guid sessionId, Guid layoutId) => Claim(sessionId, layoutId, null);

    public object ClaimHostLeaseV2(Guid sessionId, Guid layoutId, string? releaseProofToken) => Claim(sessionId, layoutId, releaseProofToken);

    public bool RegisterAsLayoutHost(long leaseGeneration)
    {
        lock (Gate)
        {
            var held = Hosts.Values.FirstOrDefault(lease => lease.ConnectionId == Context.ConnectionId && lease.Generation == leaseGeneration);
            if (held is null) return false;
            Hosts[held.SessionId] = held with { Registered = true };
            return true;
        }
    }

    public bool LeaveHostedOpsSession(Guid opsSessionId, long generation, string? releaseProofToken)
    {
        lock (Gate)
        {
            if (!Hosts.TryGetValue(opsSessionId, out var held) || held.ConnectionId != Context.ConnectionId || held.Generation != generation
                || (held.ReleaseProof is { } proof && proof != releaseProofToken))
                return false;
            return Hosts.TryRemove(opsSessionId, out _);
        }
    }

    public async Task PublishDispatchPlaneSnapshot(JsonElement snapshot)
    {
        if (HostOf(Context.ConnectionId) is not { } lease)
        {
            await Clients.Caller.SendAsync("OpsError", "Only the session's layout host publishes its dispatch plane.");
            return;
        }
        Planes[lease.SessionId] = snapshot.Clone();
        await Clients.OthersInGroup(lease.SessionId.ToString("D")).SendAsync("DispatchPlaneSnapshot", snapshot);
    }

    public Task RequestStateSnapshot() =>
        Members.TryGetValue(Context.ConnectionId, out var member) && Planes.TryGetValue(member.SessionId, out var plane)
            ? Clients.Caller.SendAsync("DispatchPlaneSnapshot", plane)
            : Clients.Caller.SendAsync("OpsError", "No dispatch plane has been published for this session.");

    public async Task<object> SendDispatcherRadioTransmission(string trainSymbol, string transmission)
    {
        var speaker = Members.TryGetValue(Context.ConnectionId, out var member) ? member : null;
        if (speaker is not null)
            await Clients.OthersInGroup(speaker.SessionId.ToString("D")).SendAsync("OperationsEvents",
                new[] { Event("radio_transmission", null, null, new { trainSymbol, transmission, from = speaker.Email }) });
        return new
        {
            playerText = transmission,
            dispatcherReply = speaker is null ? null : $"{trainSymbol}, your transmission reached the session's dispatch channel.",
            voiceUnavailable = true,
        };
    }

    public Task<object> HostNotifyThrowTurnout(Guid turnoutNodeId, string position, long expectedHostGeneration) =>
        HostNotify(expectedHostGeneration, "turnout_thrown", turnoutNodeId, null, new { position });

    public Task<object> HostNotifySetThrottle(Guid trainId, int speed, string direction, long expectedHostGeneration) =>
        HostNotify(expectedHostGeneration, "throttle_set", null, trainId, new { speed, direction });

    public Task<object> HostNotifySetFunction(Guid trainId, int unitPosition, int functionNumber, bool activate, long expectedHostGeneration) =>
        HostNotify(expectedHostGeneration, "function_set", null, trainId, new { unitPosition, functionNumber, activate });

    public object BindCrewThrottleAsCurrentHost(Guid assignmentId, Guid trainId, Guid deviceId, string role, long expectedHostGeneration)
    {
        var refused = Fenced(expectedHostGeneration);
        return new { succeeded = refused is null, failureReason = refused };
    }

    public object ReassignCrewAsCurrentHost(Guid handoffId, Guid trainId, Guid outgoingAssignmentId, Guid authorizingAssignmentId,
        Guid authorizingCrewMemberId, Guid authorizingDeviceId, Guid replacementCrewMemberId, Guid replacementDeviceId, long expectedHostGeneration)
    {
        if (Fenced(expectedHostGeneration) is { } refused)
            return new { succeeded = false, retryable = refused == "host_generation_stale", failureReason = refused, handoffId };
        // A repeated handoff answers what the first one did.
        if (Handoffs.TryGetValue(handoffId, out var done)) return done;
        var lease = HostOf(Context.ConnectionId)!;
        var made = new
        {
            succeeded = true, retryable = false, handoffId, authorizingAssignmentId, releasedAssignmentId = outgoingAssignmentId,
            replacementAssignmentId = Guid.NewGuid(), replacementCrewMemberId, replacementDeviceId, sessionId = lease.SessionId, trainId,
            assignedAtUtc = DateTime.UtcNow.ToString("O"), wasAlreadyCompleted = false,
        };
        Handoffs[handoffId] = made with { wasAlreadyCompleted = true };
        return made;
    }

    public Task<JsonElement> RelaySetThrottle(Guid trainId, int speedStep, bool forward) =>
        Relay("RelaySetThrottle", trainId, speedStep, forward);

    public Task<JsonElement> RelaySetFunction(Guid trainId, int functionNumber, bool on) =>
        Relay("RelaySetFunction", trainId, functionNumber, on);

    public Task<JsonElement> RelayThrowTurnout(Guid turnoutNodeId, string position) =>
        Relay("RelayThrowTurnout", turnoutNodeId, position, identity: false);

    public Task<JsonElement> RelayAlignTurntable(Guid turntableNodeId, int positionIndex) =>
        Relay("RelayAlignTurntable", turntableNodeId, positionIndex, identity: false);

    public Task<JsonElement> RelayEmergencyStop(Guid trainId) => Relay("RelayEmergencyStop", trainId);

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Members.TryRemove(Context.ConnectionId, out var member))
            await Clients.Group(member.SessionId.ToString("D")).SendAsync("ParticipantLeft", Participant(member));
        lock (Gate)
            foreach (var lease in Hosts.Values.Where(lease => lease.ConnectionId == Context.ConnectionId).ToList())
                Hosts.TryRemove(lease.SessionId, out _);
    }

    private object Claim(Guid sessionId, Guid layoutId, string? releaseProof)
    {
        lock (Gate)
        {
            // The lease goes to the first claimant; a claim by its holder again writes a new generation.
            if (Hosts.TryGetValue(sessionId, out var held) && held.ConnectionId != Context.ConnectionId)
                return new { granted = false, sessionId, layoutId = held.LayoutId, generation = held.Generation, reason = "host_lease_held" };
            var lease = new HostLease(sessionId, layoutId, Context.ConnectionId, (held?.Generation ?? 0) + 1, releaseProof, false);
            Hosts[sessionId] = lease;
            return new { granted = true, sessionId, layoutId, generation = lease.Generation };
        }
    }

    private async Task<object> HostNotify(long expectedHostGeneration, string eventType, Guid? nodeId, Guid? trainId, object data)
    {
        if (Fenced(expectedHostGeneration) is { } refused) return new { confirmed = false, failureReason = refused };
        var lease = HostOf(Context.ConnectionId)!;
        await Clients.OthersInGroup(lease.SessionId.ToString("D")).SendAsync("OperationsEvents", new[] { Event(eventType, nodeId, trainId, data) });
        return new { confirmed = true, failureReason = (string?)null };
    }

    // Null when the caller holds its session's host lease at the generation it names, else the refusal.
    private string? Fenced(long expectedHostGeneration) =>
        HostOf(Context.ConnectionId) is not { } lease ? "not_layout_host"
        : lease.Generation != expectedHostGeneration ? "host_generation_stale"
        : null;

    private async Task<JsonElement> Relay(string method, Guid target, object? argument = null, object? value = null, bool identity = true)
    {
        if (!Members.TryGetValue(Context.ConnectionId, out var member))
            return JsonSerializer.SerializeToElement(new { confirmed = false, failureReason = "not_in_ops_session" });
        if (!Hosts.TryGetValue(member.SessionId, out var host) || !host.Registered)
            return JsonSerializer.SerializeToElement(new { confirmed = false, failureReason = "no_layout_host" });
        var arguments = new List<object?> { target };
        if (argument is not null) arguments.Add(argument);
        if (value is not null) arguments.Add(value);
        if (identity)
            arguments.Add(new
            {
                humanUserId = member.UserId, displayName = member.Email, roleCode = member.Authority, principalKind = "human",
                principalId = member.UserId, opsSessionId = member.SessionId,
            });
        arguments.Add(host.Generation);
        return await Clients.Client(host.ConnectionId).InvokeCoreAsync<JsonElement>(method, [.. arguments], Context.ConnectionAborted);
    }

    private static HostLease? HostOf(string connectionId) => Hosts.Values.FirstOrDefault(lease => lease.ConnectionId == connectionId);

    private static object Participant(Member member) =>
        new { userId = member.UserId, displayName = member.Email, timestamp = DateTime.UtcNow.ToString("O") };

    private static object Event(string eventType, Guid? nodeId, Guid? trainId, object data) => new
    {
        eventType, nodeId, trainId, dataJson = JsonSerializer.Serialize(data),
        sequenceNumber = Interlocked.Increment(ref sequence), timestampUtc = DateTime.UtcNow.ToString("O"),
    };

    // What the joined authority level allows, lowest to highest: Observer watches, Operator runs trains,
    // Supervisor also works turnouts and turntables, Controller also signals.
    private static object Access(Member member)
    {
        var level = Enum.TryParse<Level>(member.Authority, ignoreCase: true, out var parsed) ? parsed : Level.Observer;
        return new
        {
            sessionId = member.SessionId, admissionGeneration = member.Admission, isAdmitted = true, roleCode = member.Authority,
            canSetThrottle = level >= Level.Operator, canSetFunction = level >= Level.Operator, canThrowTurnout = level >= Level.Supervisor,
            canAlignTurntable = level >= Level.Supervisor, canControlSignals = level >= Level.Controller, canEmergencyStop = level >= Level.Operator,
            assignedTrains = Array.Empty<object>(),
        };
    }

    private enum Level { Observer, Operator, Supervisor, Controller }

    private sealed record Member(string ConnectionId, Guid SessionId, string UserId, string Email, string Authority, int Admission);

    private sealed record HostLease(Guid SessionId, Guid LayoutId, string ConnectionId, long Generation, string? ReleaseProof, bool Registered);
}
