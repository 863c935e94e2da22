/*
 * Builds a slim ASP.NET Core app that serves HTTPS on one port with the supplied certificate, with
 * every configuration source and logging provider removed. Paths outside /api/v1 pass straight
 * through both middlewares; /api/v1 requests first go through RuntimeHostApplication.AdmitAsync,
 * then a gate that answers 503 while the runtime snapshot status is not "ok". A
 * RuntimeStorageUnavailableException raised anywhere below the gate runs the storageFailure
 * callback and stops the application. Routes are mapped after the middleware so they run inside
 * it, and the caller gets the app together with the web bundle plan.
 */
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// Deny-by-default phone-only Kestrel listener.
/// </summary>
internal static class RuntimePhoneApplication
{
    internal static (WebApplication Application, NativePhoneWebBundle.Plan WebBundle) Create(
        RuntimeProcessState state,
        X509Certificate2 certificate,
        string advertisedHost,
        int port,
        Action storageFailure)
    {
        ArgumentNullException.ThrowIfNull(certificate);
        ArgumentException.ThrowIfNullOrWhiteSpace(advertisedHost);
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            ApplicationName = typeof(RuntimePhoneApplication).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production
        });
        // With sources cleared and Args empty, no settings file, environment variable or
        // command-line value can change how this listener behaves.
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(server =>
        {
            server.AddServerHeader = false;
            // A literal IP binds only that address; a host name binds every interface on the same
            // port.
            if (IPAddress.TryParse(advertisedHost, out _))
                server.Listen(IPAddress.Parse(advertisedHost), port, listen => listen.UseHttps(certificate));
            else server.ListenAnyIP(port, listen => listen.UseHttps(certificate));
            // These are server-wide ceilings; the control routes lower the body limit to 4096
            // bytes per request.
            server.Limits.MaxRequestBodySize = 64L * 1024L;
            server.Limits.MaxRequestHeadersTotalSize = 16 * 1024;
        });
        builder.Services.Configure<HostOptions>(host => { host.ShutdownTimeout = TimeSpan.FromSeconds(5); });
        var app = builder.Build();
        // Runs first for /api/v1, so the status gate below only sees requests that AdmitAsync
        // passes on.
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/v1"))
            {
                await next(context);
                return;
            }
            await RuntimeHostApplication.AdmitAsync(context, next, state);
        });
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/v1"))
            {
                await next(context);
                return;
            }
            try
            {
                string route = context.Request.Path.Value ?? "";
                bool pureStop = HttpMethods.IsPost(context.Request.Method) &&
                    NativePhoneCommandProtocol.IsPureStop(route);
                bool health = HttpMethods.IsGet(context.Request.Method) && route == "/api/v1/health";
                // A pure stop POST and GET /api/v1/health skip the snapshot check, so both stay
                // reachable while the runtime is stopping.
                if (!(pureStop || health) && (await state.SnapshotAsync(state.Requests.RequireUse(context).Token).ConfigureAwait(false)).Status != "ok")
                {
                    await Results.Json(new { error = "runtime_stopping" }, statusCode: 503).ExecuteAsync(context);
                    return;
                }
                // Re-checks the request use after the awaited snapshot, before any route handler
                // runs.
                state.Requests.RequireCurrent(state.Requests.RequireUse(context));
                await next(context);
            }
            catch (RuntimeStorageUnavailableException)
            {
                // Because next() runs inside the try, this also catches storage failures thrown by
                // the route handlers.
                storageFailure();
                app.Lifetime.StopApplication();
                await Results.Json(new { error = "runtime_storage_unavailable" }, statusCode: 503).ExecuteAsync(context);
            }
        });
        RuntimePhoneRoutes.Map(app, state);
        RuntimePhoneControlRoutes.Map(app, state);
        RuntimePhoneTelemetryRoutes.Map(app, state);
        return (app, RuntimePhoneWebRoutes.Map(app));
    }
}
