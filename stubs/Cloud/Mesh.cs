// STAND-IN (see Program.cs): the organization's mesh registry, POST /api/rc/mesh-sessions/report, in the shape
// 005's CloudDeviceAuthTransport.MeshRegistry.cs (RecordMeshMembershipAsync) sends and reads. A report is kept under its
// (meshSessionId, term): the same report again records nothing new, another primary for a kept key is a conflict.
using System.Collections.Concurrent;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Mesh
{
    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var reports = new ConcurrentDictionary<(Guid Session, long Term), string>();
        var primaries = new ConcurrentDictionary<(Guid Session, long Term), Guid>();

        app.MapPost("/api/rc/mesh-sessions/report", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.ReadAsync(context) is not { } body || !Guid.TryParse(Wire.Text(body, "meshSessionId"), out var session)
                || session == Guid.Empty || !Guid.TryParse(Wire.Text(body, "primaryNodeId"), out var primary) || primary == Guid.Empty
                || !body.TryGetProperty("term", out var term) || !term.TryGetInt64(out var number) || number < 1
                || !DateTimeOffset.TryParse(Wire.Text(body, "reportedAtUtc"), out _)
                || !body.TryGetProperty("nodes", out var nodes) || nodes.ValueKind != JsonValueKind.Array || nodes.GetArrayLength() == 0
                || nodes.EnumerateArray().Any(node => !Guid.TryParse(Wire.Text(node, "nodeId"), out _)))
                return Results.Json(new { reason = "mesh_report_invalid", error = "The mesh report names no session, primary, term or node." }, statusCode: 400);
            var key = (session, number);
            if (primaries.GetOrAdd(key, primary) != primary)
                return Results.Json(new { reason = "mesh_session_conflict", error = "Another primary already reported this mesh session's term." }, statusCode: 409);
            // Kept without its timestamp: a primary re-announcing the same membership records nothing new.
            var kept = JsonSerializer.Serialize(body.EnumerateObject().Where(member => member.Name != "reportedAtUtc")
                .ToDictionary(member => member.Name, member => member.Value));
            var recorded = !reports.TryGetValue(key, out var previous) || previous != kept;
            reports[key] = kept;
            return Results.Json(new { success = true, recorded });
        });
    }
}
