// STAND-IN (see Program.cs): the account's interface preferences, GET and PUT /api/rc/preferences in the shapes
// 005's CloudDeviceAuthTransport.DesktopSync.cs sends and reads. None are saved at start ("found": false); what
// the program saves is what it reads back for as long as the stand-in runs.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Preferences
{
    private static Saved? saved;

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        app.MapGet("/api/rc/preferences", (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            var current = saved;
            return Results.Json(new
            {
                found = current is not null,
                interfaceStyle = current?.InterfaceStyle ?? 0,
                phosphorColor = current?.PhosphorColor ?? 0,
                crtEffects = current?.CrtEffects ?? false,
                uppercaseMode = current?.UppercaseMode ?? false,
                hideVirtualSignals = current?.HideVirtualSignals ?? false,
            });
        });

        app.MapPut("/api/rc/preferences", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (await Wire.BodyAsync<Saved>(context) is not { InterfaceStyle: >= 0, PhosphorColor: >= 0 } body)
                return Wire.Refuse(400, "The preferences need an interface style and a phosphor colour.");
            // A save that leaves hideVirtualSignals out keeps the value saved before.
            saved = body with { HideVirtualSignals = body.HideVirtualSignals ?? saved?.HideVirtualSignals };
            return Results.NoContent();
        });
    }

    private sealed record Saved(int? InterfaceStyle, int? PhosphorColor, bool CrtEffects, bool UppercaseMode, bool? HideVirtualSignals);
}
