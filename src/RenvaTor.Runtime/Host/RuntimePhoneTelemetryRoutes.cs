/*
 * Maps the phone-facing GET endpoints for hardware, throttles, health and turnouts, plus a turnout
 * POST that always answers 403. Each read handler marks the response no-store, registers the
 * request through state.Requests.RequireUse, takes a snapshot from RuntimeProcessState, and calls
 * RequireCurrent before building the body. Disposal, or an InvalidDataException whose message is
 * exactly "hardware_runtime_unavailable", becomes a 503 phone_telemetry_unavailable. Bodies pass
 * through BoundedJson, which swaps any payload over 4 MiB for that same 503.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Core;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Host;

internal static class RuntimePhoneTelemetryRoutes
{
    /// <summary>
    /// Snake_case names with null properties omitted. The same options are used for the size check
    /// and for the written response, so the measured bytes match what is sent.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/hardware", (Func<HttpContext, Task<IResult>>)(context => HardwareAsync(context, state)));
        app.MapGet("/api/v1/throttles", (Func<HttpContext, Task<IResult>>)(context => ThrottlesAsync(context, state)));
        app.MapGet("/api/v1/health", (Func<HttpContext, Task<IResult>>)(context => HealthAsync(context, state)));
        app.MapGet("/api/v1/turnouts", (Func<HttpContext, Task<IResult>>)(context => TurnoutsAsync(context, state)));
        // The {node} route value and the body are never read.
        app.MapPost("/api/v1/turnout/{node}", (Func<HttpContext, IResult>)(context =>
        {
            // Grantless turnout-node command is categorically unservable: every
            // caller is refused regardless of body shape/validity.
            context.Response.Headers.CacheControl = "no-store";
            return Results.Json(new { outcome = "phone_turnout_grant_required" }, statusCode: StatusCodes.Status403Forbidden);
        }));
    }

    /// <summary>
    /// Needs both a current phone pairing and a physical startup, or it answers 404 not served. A
    /// non-empty bearer must be admitted by pairing.AdmitRead with a grant, or the answer is 401
    /// with the admission reason. A null or empty bearer projects the catalog with a null grant.
    /// </summary>
    private static Task<IResult> TurnoutsAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var use = state.Requests.RequireUse(context);
        var bearer = state.Requests.CapturePhoneBearer(use);
        var pairing = state.CurrentPhonePairing();
        var startup = state.CurrentPhysicalStartup();
        if (pairing is null || startup is null)
        {
            return Task.FromResult<IResult>(TurnoutsNotServed());
        }

        NativePhoneTrainGrant? grant = null;
        if (!string.IsNullOrEmpty(bearer))
        {
            var admission = pairing.AdmitRead(bearer);
            if (!admission.Accepted || admission.Grant is null)
            {
                // An accepted admission without a grant is refused the same way, falling back to
                // "invalid_bearer" when no reason is given.
                return Task.FromResult<IResult>(TurnoutsRefused(admission.Reason ?? "invalid_bearer", StatusCodes.Status401Unauthorized));
            }

            grant = admission.Grant;
        }

        NativePhoneTurnoutCatalogResult result;
        // Disposal, invalid data and invalid operation during projection all collapse to the same
        // 404 not-served answer.
        try
        {
            result = startup.ProjectPhoneTurnoutCatalog(grant);
        }
        catch (ObjectDisposedException)
        {
            return Task.FromResult<IResult>(TurnoutsNotServed());
        }
        catch (InvalidDataException)
        {
            return Task.FromResult<IResult>(TurnoutsNotServed());
        }
        catch (InvalidOperationException)
        {
            return Task.FromResult<IResult>(TurnoutsNotServed());
        }
        if (!result.Accepted || result.Catalog is null)
        {
            // A refusal from the projection keeps its own reason, defaulting to the not-served
            // outcome, always with 404.
            return Task.FromResult<IResult>(TurnoutsRefused(result.Reason ?? "phone_turnout_catalog_not_served", StatusCodes.Status404NotFound));
        }

        state.Requests.RequireCurrent(use);
        // An oversize catalog still becomes the 503 phone_telemetry_unavailable answer, not a
        // turnout outcome.
        return Task.FromResult(BoundedJson(result.Catalog));
    }

    private static IResult TurnoutsNotServed()
    {
        return TurnoutsRefused("phone_turnout_catalog_not_served", StatusCodes.Status404NotFound);
    }

    private static IResult TurnoutsRefused(string reason, int status)
    {
        return Results.Json(new { outcome = reason }, statusCode: status);
    }

    private static Task<IResult> HardwareAsync(HttpContext context, RuntimeProcessState state)
    {
        return ReadAsync(context, state, snapshot => snapshot.Hardware);
    }

    private static Task<IResult> ThrottlesAsync(HttpContext context, RuntimeProcessState state)
    {
        return ReadAsync(context, state, snapshot => snapshot.Throttles);
    }

    /// <summary>
    /// Passes the use's token into SnapshotAsync, so the snapshot call receives the request's
    /// cancellation.
    /// </summary>
    internal static async Task<IResult> HealthAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        var use = state.Requests.RequireUse(context);
        try
        {

            var health = await state.SnapshotAsync(use.Token).ConfigureAwait(false);
            // A request terminated by phone close/start shutdown/quarantine
            // never crosses the read projection's HAL branch.
            state.Requests.RequireCurrent(use);
            return BoundedJson(health);
        }
        catch (ObjectDisposedException)
        {
            return TelemetryUnavailable();
        }
        catch (InvalidDataException exception) when (exception.Message == "hardware_runtime_unavailable")
        {
            return TelemetryUnavailable();
        }
    }

    /// <summary>
    /// Shared path for hardware and throttles: one SnapshotPhoneTelemetry call, then the selector
    /// picks a section. For example, ThrottlesAsync passes snapshot =&gt; snapshot.Throttles, so
    /// only that property is serialized.
    /// </summary>
    private static Task<IResult> ReadAsync(
        HttpContext context,
        RuntimeProcessState state,
        Func<NativePhoneTelemetrySnapshot, object?> body)
    {
        context.Response.Headers.CacheControl = "no-store";
        var use = state.Requests.RequireUse(context);
        try
        {
            var snapshot = state.SnapshotPhoneTelemetry();
            // A request terminated by phone close/start shutdown/quarantine
            // never crosses the read projection's HAL branch.
            state.Requests.RequireCurrent(use);
            return Task.FromResult(BoundedJson(body(snapshot)));
        }
        catch (ObjectDisposedException)
        {
            return Task.FromResult(TelemetryUnavailable());
        }
        catch (InvalidDataException exception) when (exception.Message == "hardware_runtime_unavailable")
        {
            return Task.FromResult(TelemetryUnavailable());
        }
    }

    /// <summary>
    /// Serializes once to measure and again when the result is written. The limit is 4194304 bytes
    /// (4 MiB): a 4194304-byte payload is sent, while 4194305 bytes becomes a 503.
    /// </summary>
    private static IResult BoundedJson(object value)
    {
        if (JsonSerializer.SerializeToUtf8Bytes(value, Json).Length > 4194304)
        {
            return TelemetryUnavailable();
        }

        return Results.Json(value, Json);
    }

    private static IResult TelemetryUnavailable()
    {
        return Results.Json(new { outcome = "phone_telemetry_unavailable" }, statusCode: StatusCodes.Status503ServiceUnavailable);
    }
}
