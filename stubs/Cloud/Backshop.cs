// STAND-IN (see Program.cs): the backshop field board (GET /api/backshop/field/today, /field/work-items/{id}) and
// the mesh witness lease (POST /api/backshop/assistant/mesh/witness/acquire, /takeover, /release), in the shapes
// 005's CloudDeviceAuthTransport.cs, .MeshRegistry and .Mesh read and send.
// The board's work items are those the command line names, --work-item=TITLE (repeatable), open, in that order;
// it holds no sessions or counters, and an item's history is empty. The witness lease is held per mesh (layout)
// by one node at a time, for 60 seconds after each grant; every grant writes a new generation.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

/// <summary>
/// Serves a fixed list of open work items and a per-mesh witness lease over HTTP, and answers 401
/// to any request whose caller the account does not recognize. Acquire, takeover and release each
/// read and replace the lease map under one shared lock, so checking the current holder and the
/// write that follows cannot interleave with another request. Grant builds every new lease with the
/// prior generation plus one, a fresh proof, and the holder's endpoints (up to 8) and subnets (up
/// to 64). Denial reports the current holder and the seconds left on its lease. A release removes
/// the mesh's entry, so the next grant starts again at generation 1.
/// </summary>
internal static class Backshop
{
    private const int LeaseSeconds = 60;

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var items = options.All("work-item").Select((title, index) => new WorkItem(
            Guid.NewGuid(), $"WI-{index + 1}", title, null, "Open", null, null, null, null, null, "Unknown")).ToList();

        app.MapGet("/api/backshop/field/today", (HttpContext context) =>
            account.Caller(context) is null
                ? Wire.Refuse(401, "invalid_token")
                : Results.Json(new
                {
                    generatedAtUtc = DateTime.UtcNow.ToString("O"),
                    organizationTimeZoneId = TimeZoneInfo.Local.Id,
                    workItems = items,
                    sessions = Array.Empty<object>(),
                    counters = Array.Empty<object>(),
                }));

        app.MapGet("/api/backshop/field/work-items/{id:guid}", (HttpContext context, Guid id) =>
            account.Caller(context) is null ? Wire.Refuse(401, "invalid_token")
            : items.FirstOrDefault(item => item.Id == id) is { } found
                ? Results.Json(new { workItem = found, history = Array.Empty<object>() })
                : Wire.Refuse(404, "work_item_not_found"));

        var leases = new ConcurrentDictionary<Guid, Lease>(); // by mesh id
        var gate = new object();

        app.MapPost("/api/backshop/assistant/mesh/witness/acquire", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Wire.Text(body, "meshId"), out var mesh)
                || !Guid.TryParse(Wire.Text(body, "nodeId"), out var node) || !body.TryGetProperty("holder", out var holder))
                return Witness(400, new { code = "witness_request_invalid" });
            var proof = Wire.Text(body, "proof");
            lock (gate)
            {
                var now = DateTimeOffset.UtcNow;
                leases.TryGetValue(mesh, out var held);
                // A renewal (the proof this node was given) by a node another has since taken the lease from.
                if (proof is not null && held is not null && held.NodeId != node && held.DisplacedNodeId == node)
                    return Witness(200, new
                    {
                        granted = false, errorCode = "displaced_by_operator", holderNodeId = held.NodeId, generation = held.Generation,
                        newHolderNodeId = held.NodeId, newHolderMachineName = held.MachineName, retryAfterSeconds = LeaseSeconds,
                    });
                if (held is not null && held.NodeId != node && held.ExpiresAt > now)
                    return Witness(200, Denial(held, "witness_held"));
                return Witness(200, Grant(leases, mesh, node, holder, held, now, held?.NodeId == node ? held.DisplacedNodeId : null));
            }
        });

        app.MapPost("/api/backshop/assistant/mesh/witness/takeover", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Wire.Text(body, "meshId"), out var mesh)
                || !Guid.TryParse(Wire.Text(body, "nodeId"), out var node) || !body.TryGetProperty("holder", out var holder)
                || !Guid.TryParse(Wire.Text(body, "expectedHolderNodeId"), out var expected)
                || !body.TryGetProperty("expectedGeneration", out var generation) || !generation.TryGetInt64(out var expectedGeneration))
                return Witness(400, new { code = "witness_request_invalid" });
            lock (gate)
            {
                // Only the holder the caller names, at the generation it saw, is taken over: one that has renewed
                // since (a new generation) or another holder is refused.
                if (!leases.TryGetValue(mesh, out var held))
                    return Witness(409, new { granted = false, errorCode = "nothing_to_take_over" });
                if (held.NodeId != expected || held.Generation != expectedGeneration)
                    return Witness(409, Denial(held, "holder_moved"));
                return Witness(200, Grant(leases, mesh, node, holder, held, DateTimeOffset.UtcNow,
                    held.NodeId == node ? held.DisplacedNodeId : held.NodeId));
            }
        });

        app.MapPost("/api/backshop/assistant/mesh/witness/release", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Wire.Text(body, "meshId"), out var mesh)
                || !Guid.TryParse(Wire.Text(body, "nodeId"), out var node) || Wire.Text(body, "proof") is not { } proof
                || !body.TryGetProperty("generation", out var generation) || !generation.TryGetInt64(out var releasing))
                return Witness(400, new { code = "witness_request_invalid" });
            lock (gate)
            {
                // Only the current holder, at its current generation and with its proof, releases.
                if (!leases.TryGetValue(mesh, out var held) || held.NodeId != node || held.Generation != releasing || !Wire.Same(held.Proof, proof))
                    return Witness(404, new { code = "not_held" });
                leases.TryRemove(mesh, out _);
                return Results.Json(new { released = true, generation = releasing });
            }
        });
    }

    private static object Grant(ConcurrentDictionary<Guid, Lease> leases, Guid mesh, Guid node, JsonElement holder, Lease? held,
        DateTimeOffset now, Guid? displaced)
    {
        var lease = new Lease(node, Wire.Text(holder, "machineName") ?? string.Empty, (held?.Generation ?? 0) + 1, Wire.Secret(),
            now.AddSeconds(LeaseSeconds), Endpoints(holder), Strings(holder, "subnets"), displaced);
        leases[mesh] = lease;
        return new
        {
            granted = true, holderNodeId = node, generation = lease.Generation, proof = lease.Proof, expiresInSeconds = LeaseSeconds,
            holderMachineName = lease.MachineName, reachable = true, endpoints = lease.Endpoints, subnets = lease.Subnets,
        };
    }

    private static object Denial(Lease held, string code) => new
    {
        granted = false, errorCode = code, holderNodeId = held.NodeId, holderMachineName = held.MachineName, generation = held.Generation,
        retryAfterSeconds = (int)Math.Max(0, (held.ExpiresAt - DateTimeOffset.UtcNow).TotalSeconds),
        reachable = held.ExpiresAt > DateTimeOffset.UtcNow, endpoints = held.Endpoints, subnets = held.Subnets,
    };

    private static IResult Witness(int status, object answer) => Results.Json(answer, statusCode: status);

    // The holder's endpoints and subnets, as it described itself, handed to the nodes the lease is denied to.
    private static List<Dictionary<string, object?>> Endpoints(JsonElement holder) =>
        holder.TryGetProperty("endpoints", out var list) && list.ValueKind == JsonValueKind.Array
            ? list.EnumerateArray().Where(row => row.ValueKind == JsonValueKind.Object).Take(8).Select(row => new Dictionary<string, object?>
            {
                ["scheme"] = Wire.Text(row, "scheme"),
                ["address"] = Wire.Text(row, "address"),
                ["port"] = row.TryGetProperty("port", out var port) && port.TryGetInt32(out var number) ? number : 0,
                ["subnetPrefix"] = Wire.Text(row, "subnetPrefix"),
                ["kind"] = Wire.Text(row, "kind"),
                ["tlsFingerprint"] = Wire.Text(row, "tlsFingerprint"),
            }).ToList()
            : [];

    private static List<string> Strings(JsonElement holder, string name) =>
        holder.TryGetProperty(name, out var list) && list.ValueKind == JsonValueKind.Array
            ? [.. list.EnumerateArray().Where(row => row.ValueKind == JsonValueKind.String).Select(row => row.GetString()!).Take(64)]
            : [];

    private sealed record Lease(Guid NodeId, string MachineName, long Generation, string Proof, DateTimeOffset ExpiresAt,
        List<Dictionary<string, object?>> Endpoints, List<string> Subnets, Guid? DisplacedNodeId);

    private sealed record WorkItem(Guid Id, string PublicId, string Title, string? Description, string Status, string? ProjectName,
        string? AssetName, string? LocationName, string? DueAtUtc, int? EffortEstimateMinutes, string MaterialReadiness);
}
