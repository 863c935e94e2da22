// STAND-IN (see Program.cs): the organization's layouts. GET /api/rc/layouts lists them (those named by
// --layout=ID:NAME, then those the demo route added), POST /api/rc/layouts/demo adds the layout the program calls
// the demo railroad (or answers the one there is), POST /api/rc/layouts/{id}/mesh-pairing/rotate records a
// rotation of that layout's pairing code; in the shapes 005's CloudDeviceAuthTransport.LayoutUploads.cs and .MeshRegistry.cs read.
// The layouts hold no content: no package is made from them (Packages.cs refuses every export).
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Layouts
{
    // The name the program recognizes the demo railroad by (DemoRailroadOffer.IsDemoName).
    private const string DemoName = "Demo Railroad";

    private static readonly List<Layout> list = [];

    /// <summary>The account organization's layout with this id, or null.</summary>
    internal static Layout? Find(Guid id)
    {
        lock (list) return list.Find(layout => layout.Id == id);
    }

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        foreach (var value in options.All("layout"))
        {
            var colon = value.IndexOf(':');
            if (colon < 0 || !Guid.TryParseExact(value[..colon], "D", out var id) || id == Guid.Empty
                || value[(colon + 1)..].Trim() is not { Length: > 0 } name || Find(id) is not null)
            {
                Console.Error.WriteLine($"bad argument '--layout={value}' (--layout=ID:NAME, ID a GUID named once)");
                Environment.Exit(1);
                return;
            }
            list.Add(new Layout(id, name));
        }

        app.MapGet("/api/rc/layouts", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            lock (list) return Results.Json(list.Select(layout => new { id = layout.Id.ToString("D"), name = layout.Name }).ToArray());
        });

        app.MapPost("/api/rc/layouts/demo", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || !b.TryGetProperty("reset", out var reset) || reset.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Wire.Refuse(400, "invalid_request");
            Layout demo;
            string outcome;
            lock (list)
            {
                var found = list.Find(layout => string.Equals(layout.Name.Trim(), DemoName, StringComparison.OrdinalIgnoreCase));
                // A reset keeps the layout's id: the stand-in holds no content to restore.
                outcome = found is null ? "created" : reset.GetBoolean() ? "reset" : "existing";
                demo = found ?? new Layout(Guid.NewGuid(), DemoName);
                if (found is null) list.Add(demo);
            }
            return Results.Json(new { success = true, outcome, layoutId = demo.Id.ToString("D"), name = demo.Name });
        });

        app.MapPost("/api/rc/layouts/{layoutId:guid}/mesh-pairing/rotate", (HttpContext context, Guid layoutId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (Find(layoutId) is not { } layout)
                return Results.Json(new { reason = "layout_not_found", error = "No such layout in this organization." }, statusCode: 404);
            var at = DateTimeOffset.UtcNow;
            lock (layout) layout.PairingRotatedAt = at;
            return Results.Json(new { rotatedAt = at.ToString("O") });
        });
    }

    internal sealed class Layout(Guid id, string name)
    {
        internal Guid Id { get; } = id;

        internal string Name { get; } = name;

        /// <summary>When its mesh pairing code was last rotated, if ever.</summary>
        internal DateTimeOffset? PairingRotatedAt { get; set; }
    }
}
