using System.Net;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace RenvaTor.Runtime.Host;

/// <summary>
/// The backend's own Kestrel application on 127.0.0.1: every /api/v1 request passes request
/// admission, and every route class of the backend is mapped on it. The phone routes live on
/// the phone listener (RuntimePhoneApplication) instead.
/// </summary>
internal static class RuntimeHostApplication
{
    internal static WebApplication Create(RuntimeProcessState state, int port, Action storageFailure)
    {
        ArgumentNullException.ThrowIfNull(state);
        ArgumentNullException.ThrowIfNull(storageFailure);
        if (port is < 0 or > 65535) throw new ArgumentOutOfRangeException(nameof(port));
        // Slim builder with no args, the base directory and Production, so the backend never
        // picks up command-line or environment settings.
        var builder = WebApplication.CreateSlimBuilder(new WebApplicationOptions
        {
            Args = [],
            ApplicationName = typeof(RuntimeHostApplication).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production
        });
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(server =>
        {
            server.AddServerHeader = false;
            // Loopback only; port 0 lets the kernel choose, read back after start.
            server.Listen(IPAddress.Loopback, port);
        });
        builder.Services.Configure<HostOptions>(host => { host.ShutdownTimeout = TimeSpan.FromSeconds(5); });
        var app = builder.Build();
        app.Use(async (context, next) =>
        {
            if (!context.Request.Path.StartsWithSegments("/api/v1"))
            {
                await next(context);
                return;
            }
            await AdmitAsync(context, next, state);
        });
        app.Use(async (context, next) =>
        {
            try
            {
                await next(context);
            }
            catch (RuntimeStorageUnavailableException) when (!context.Response.HasStarted)
            {
                // Storage loss is fatal: report it, stop the whole host, then answer this request
                // with 503.
                storageFailure();
                app.Lifetime.StopApplication();
                await Results.Json(new { error = "runtime_storage_unavailable" }, statusCode: 503).ExecuteAsync(context);
            }
        });
        RuntimeAuthenticationRoutes.Map(app, state);
        RuntimeAccountRoutes.Map(app, state);
        RuntimeEngineStateRoutes.Map(app, state);
        // The same health probe the phone listener serves.
        app.MapGet("/api/v1/health", (Func<HttpContext, Task<IResult>>)(context => RuntimePhoneTelemetryRoutes.HealthAsync(context, state)));
        RuntimeWorkspaceRoutes.Map(app, state);
        RuntimeHardwareConnectionsRoutes.Map(app, state);
        RuntimeHardwareRuntimeRoutes.Map(app, state);
        RuntimeHardwareDetectionRoutes.Map(app, state);
        RuntimeHardwareLayoutFeedbackRoutes.Map(app, state);
        RuntimeHardwareLearnRoutes.Map(app, state);
        RuntimeBlockStopGeometryRoutes.Map(app, state);
        RuntimeCloudCatalogRoutes.Map(app, state);
        RuntimeCrewPaperworkRoutes.Map(app, state);
        RuntimeDriverUsageRoutes.Map(app, state);
        RuntimeIndustrySpotsRoutes.Map(app, state);
        RuntimeInstallMilestoneRoutes.Map(app, state);
        RuntimeInterlockingRouteRoutes.Map(app, state);
        RuntimeLocomotiveSpeedProfilesRoutes.Map(app, state);
        RuntimeMeshRoutes.Map(app, state);
        RuntimeMeshAuthorityRoutes.Map(app, state);
        RuntimeMeshTransportRoutes.Map(app, state);
        RuntimeMicroNodeRoutes.Map(app, state);
        RuntimeNodeCapabilityRoutes.Map(app, state);
        RuntimeOpsRealtimeRoutes.Map(app, state);
        RuntimeOrganizationAcquisitionRoutes.Map(app, state);
        RuntimeOrganizationFilesRoutes.Map(app, state);
        RuntimeOrganizationReturnRoutes.Map(app, state);
        RuntimePackageRosterRoutes.Map(app, state);
        RuntimePhonePairingRoutes.Map(app, state);
        RuntimePhysicalCabRoutes.Map(app, state);
        RuntimePhysicalCompositionRoutes.Map(app, state);
        RuntimePhysicalConductorFreightRoutes.Map(app, state);
        RuntimePhysicalControlRoutes.Map(app, state);
        RuntimePhysicalDispatchRoutes.Map(app, state);
        RuntimePhysicalFormationRoutes.Map(app, state);
        RuntimePhysicalFreightRoutes.Map(app, state);
        RuntimePhysicalHostedTurnoutRoutes.Map(app, state);
        RuntimePhysicalIndustryRoutes.Map(app, state);
        RuntimePhysicalInspectionRoutes.Map(app, state);
        RuntimePhysicalMechanicRoutes.Map(app, state);
        RuntimePhysicalOperationsRoutes.Map(app, state);
        RuntimePhysicalScheduleRoutes.Map(app, state);
        RuntimePhysicalStartupRoutes.Map(app, state);
        RuntimePhysicalTrackWorkRoutes.Map(app, state);
        RuntimeRuleNotificationRoutes.Map(app, state);
        RuntimeSimulationRoutes.Map(app, state);
        RuntimeTrackMeasurementsRoutes.Map(app, state);
        RuntimeTrainMovementRoutes.Map(app, state);
        RuntimeTrainPlacementRoutes.Map(app, state);
        return app;
    }

    /// <summary>
    /// Runs one /api/v1 request inside request admission. A refusal, at admission or thrown by
    /// a route (a bad bearer, a stale request), is answered with its own status and reason.
    /// </summary>
    internal static async Task AdmitAsync(HttpContext context, RequestDelegate next, RuntimeProcessState state)
    {
        try
        {
            await state.Requests.RunAsync(context, async admitted =>
            {
                try
                {
                    await next(admitted).ConfigureAwait(false);
                }
                catch (RuntimeRequestAdmissionException refusal) when (!admitted.Response.HasStarted)
                {
                    await RefuseAsync(admitted, refusal).ConfigureAwait(false);
                }
            }, RefuseAsync).ConfigureAwait(false);
        }
        catch (RuntimeRequestAdmissionException refusal) when (!context.Response.HasStarted)
        {
            await RefuseAsync(context, refusal).ConfigureAwait(false);
        }
    }

    private static Task RefuseAsync(HttpContext context, RuntimeRequestAdmissionException refusal)
    {
        context.Response.Headers.CacheControl = "no-store";
        return Results.Json(new { error = refusal.Reason }, statusCode: refusal.StatusCode).ExecuteAsync(context);
    }
}

/// <summary>
/// A lambda <c>context => HandlerAsync(context, …)</c> returning Task&lt;IResult&gt; otherwise binds to the
/// RequestDelegate overload, which drops the result and answers 200 with no body; these, found first
/// in this namespace, map it as a route handler so the result is written.
/// </summary>
internal static class RuntimeRouteResultMapping
{
    internal static RouteHandlerBuilder MapGet(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app, string pattern, Func<HttpContext, Task<IResult>> handler) => EndpointRouteBuilderExtensions.MapGet(app, pattern, (Delegate)handler);
    internal static RouteHandlerBuilder MapPost(this Microsoft.AspNetCore.Routing.IEndpointRouteBuilder app, string pattern, Func<HttpContext, Task<IResult>> handler) => EndpointRouteBuilderExtensions.MapPost(app, pattern, (Delegate)handler);
}
