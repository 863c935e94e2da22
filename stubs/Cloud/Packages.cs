// STAND-IN (see Program.cs): layout package export, POST /api/rc/packages/export and
// GET /api/rc/packages/exports/{jobId}, in the shapes 005's CloudDeviceAuthTransport.DesktopSync.cs reads.
// A layout's package is signed with the vendor's issuer key, which this stand-in does not hold and must not
// make: it never produces a package. An export of a listed layout starts a job that ends "failed" with a
// reasonCode and an operatorMessage the program shows; an export of a layout the organization does not list is
// refused at once (404 layout_not_found).
using System.Collections.Concurrent;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class Packages
{
    private const string Refusal = "package_signing_unavailable";

    private const string RefusalText = "This cloud stand-in cannot produce a layout package: a package must be signed "
        + "with the vendor's issuer key, which it does not hold.";

    internal static void Map(WebApplication app, CloudAccount account, CloudOptions options)
    {
        var jobs = new ConcurrentDictionary<Guid, Job>();

        app.MapPost("/api/rc/packages/export", async (HttpContext context) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            var body = await Wire.ReadAsync(context);
            var installText = body is { } given ? Wire.Text(given, "installId") : null;
            if (body is not { } b || !Guid.TryParseExact(Wire.Text(b, "layoutId"), "D", out var layoutId)
                || Wire.Text(b, "target") is null || installText is not null && !Guid.TryParseExact(installText, "D", out _))
                return Results.Json(new { error = "request_invalid", message = "The export request was not understood." }, statusCode: 400);
            if (Layouts.Find(layoutId) is null)
                return Results.Json(new { error = "layout_not_found" }, statusCode: 404);
            var job = new Job(Guid.NewGuid(), layoutId, installText is null ? null : Guid.Parse(installText), DateTimeOffset.UtcNow);
            jobs[job.Id] = job;
            context.Response.Headers.RetryAfter = "1";
            return Results.Json(new { jobId = job.Id.ToString("D") }, statusCode: 202);
        });

        app.MapGet("/api/rc/packages/exports/{jobId:guid}", (HttpContext context, Guid jobId) =>
        {
            if (account.Caller(context) is null) return Wire.Refuse(401, "invalid_token");
            if (!jobs.ContainsKey(jobId)) return Wire.Refuse(404, "job_not_found");
            return Results.Json(new { state = "failed", reasonCode = Refusal, operatorMessage = RefusalText });
        });
    }

    private sealed record Job(Guid Id, Guid LayoutId, Guid? InstallId, DateTimeOffset RequestedAt);
}
