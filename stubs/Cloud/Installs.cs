// STAND-IN (see Program.cs): this organization's installs and what they report, in the shapes 005's
// CloudDeviceAuthTransport pieces read: POST /api/rc/installs/register (RegisterInstallAsync, .MeshRegistry.cs: an install's public key, answered
// with the organization LCC node byte it is given), /api/rc/installs/milestones (RecordInstallMilestoneAsync, .EditorWrites.cs), /api/rc/installs/capability
// (NodeCapability.cs) and /api/rc/telemetry/driver-usage (UploadDriverUsageAsync, .LayoutUploads.cs). Milestones and capability name no install: they
// count for the install the caller's device session registered. Driver-usage batches name theirs; their events
// are kept by id (the batch signature is not checked). What arrives is kept in memory.
using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Installs
{
    private static readonly string[] Milestones = ["first_sign_in", "first_session", "first_simulated_movement", "first_physical_movement"];

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var installs = new ConcurrentDictionary<Guid, Install>();
        var byDevice = new ConcurrentDictionary<string, Install>();
        var events = new ConcurrentDictionary<string, JsonElement>();

        // The install the caller's device session registered, or null (then 409 install_not_registered).
        Install? Registered(JsonElement caller) =>
            byDevice.TryGetValue(caller.GetProperty("rsp_device_id").GetString()!, out var install) ? install : null;

        app.MapPost("/api/rc/installs/register", async (HttpContext context) =>
        {
            if (account.Caller(context) is not { } caller) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.ReadAsync(context);
            byte[]? key = null;
            if (body is not { } b || !Guid.TryParse(Wire.Text(b, "installId"), out var installId) || installId == Guid.Empty
                || !TryBase64(Wire.Text(b, "publicKey"), out key) || key!.Length != 32)
                return Wire.Refuse(400, "installId and a 32-byte publicKey are required");
            Install install;
            lock (installs)
            {
                // An install keeps its node byte; a new one takes the next free byte (1..254) of the organization.
                install = installs.TryGetValue(installId, out var known) ? known
                    : new Install(installId, Enumerable.Range(1, 254).Select(n => (byte)n).FirstOrDefault(n => installs.Values.All(other => other.Suffix != n)));
                if (install.Suffix == 0)
                    return Results.Json(new { accepted = false, reason = "This organization has no free LCC node address left." });
                install.PublicKey = key;
                installs[installId] = install;
            }
            byDevice[caller.GetProperty("rsp_device_id").GetString()!] = install;
            var node = account.OrganizationId.ToByteArray()[..5].Append(install.Suffix).Select(part => part.ToString("X2"));
            return Results.Json(new { accepted = true, lccNodeIdSuffix = (int)install.Suffix, lccNodeId = string.Join('.', node) });
        });

        app.MapPost("/api/rc/installs/milestones", async (HttpContext context) =>
        {
            if (account.Caller(context) is not { } caller) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || Wire.Text(b, "milestone") is not { } milestone || !Milestones.Contains(milestone)
                || !DateTimeOffset.TryParse(Wire.Text(b, "occurredAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at))
                return Reason(400, "milestone_invalid");
            if (at > DateTimeOffset.UtcNow.AddMinutes(5)) return Reason(400, "occurred_in_future");
            var layout = Wire.Text(b, "layoutId");
            if ((layout is null) != (milestone == "first_sign_in")) return Reason(400, "milestone_invalid");
            if (layout is not null && (!Guid.TryParse(layout, out var layoutId) || Layouts.Find(layoutId) is null))
                return Reason(400, "layout_not_found");
            if (Registered(caller) is not { } install) return Reason(409, "install_not_registered");
            bool recorded;
            lock (install) recorded = install.Milestones.TryAdd(milestone, b);
            return Results.Json(new { success = true, recorded });
        });

        app.MapPost("/api/rc/installs/capability", async (HttpContext context) =>
        {
            if (account.Caller(context) is not { } caller) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.ReadAsync(context);
            if (body is not { } b
                || !DateTimeOffset.TryParse(Wire.Text(b, "measuredAtUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var at)
                || !b.TryGetProperty("probes", out var probes) || probes.ValueKind != JsonValueKind.Array || probes.GetArrayLength() == 0
                || !b.TryGetProperty("workloads", out var workloads) || workloads.ValueKind != JsonValueKind.Array || workloads.GetArrayLength() == 0)
                return Reason(400, "node_capability_invalid");
            if (Registered(caller) is not { } install) return Reason(409, "install_not_registered");
            bool recorded;
            lock (install)
            {
                // Only a later measurement replaces the one kept.
                recorded = install.Capability is not { } held || at > held.At;
                if (recorded) install.Capability = (at, b);
            }
            return Results.Json(new { success = true, recorded });
        });

        app.MapPost("/api/rc/telemetry/driver-usage", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || !Guid.TryParse(Wire.Text(b, "installId"), out var installId)
                || !b.TryGetProperty("configEvents", out var config) || config.ValueKind != JsonValueKind.Array
                || !b.TryGetProperty("usageEvents", out var usage) || usage.ValueKind != JsonValueKind.Array)
                return Wire.Refuse(400, "malformed batch");
            if (!installs.ContainsKey(installId)) return Wire.Refuse(400, "unknown install");
            // An event already kept (the same batch sent again) is not counted twice.
            int Insert(JsonElement list) => list.EnumerateArray().Count(item =>
                item.ValueKind == JsonValueKind.Object && Wire.Text(item, "eventId") is { } id && events.TryAdd(id, item.Clone()));
            return Results.Json(new { accepted = true, configInserted = Insert(config), usageInserted = Insert(usage) });
        });
    }

    private static IResult Reason(int status, string reason) => Results.Json(new { reason }, statusCode: status);

    private static bool TryBase64(string? text, out byte[]? bytes)
    {
        bytes = null;
        if (text is null) return false;
        try { bytes = Convert.FromBase64String(text); return true; }
        catch (FormatException) { return false; }
    }

    private sealed class Install(Guid id, byte suffix)
    {
        internal Guid Id { get; } = id;

        internal byte Suffix { get; } = suffix;

        internal byte[] PublicKey { get; set; } = [];

        internal Dictionary<string, JsonElement> Milestones { get; } = [];

        internal (DateTimeOffset At, JsonElement Report)? Capability { get; set; }
    }
}
