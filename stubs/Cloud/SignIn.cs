// STAND-IN (see Program.cs): device sign-in (POST /api/auth/device/login), session restore (/refresh),
// sign-out (/revoke) and the switch to an organization (/organization) for the one account, in the shapes 005's
// CloudDeviceAuthTransport.SignIn.cs, .SendPath.cs and CloudAuthProtocol.Grant read.
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

internal static class SignIn
{
    internal static void Map(WebApplication app, CloudAccount account)
    {
        var sessions = new ConcurrentDictionary<Guid, Session>();

        app.MapPost("/api/auth/device/login", async (HttpContext context) =>
        {
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || Wire.Text(b, "email") is not { } givenEmail || Wire.Text(b, "password") is not { } givenPassword
                || !Guid.TryParse(Wire.Text(b, "deviceId"), out var deviceId) || deviceId == Guid.Empty)
                return Wire.Refuse(400, "invalid_request");
            if (!string.Equals(givenEmail, account.Email, StringComparison.OrdinalIgnoreCase) || !Wire.Same(account.Password, givenPassword))
                return Wire.Refuse(401, "invalid_credentials");
            var session = new Session(Guid.NewGuid(), deviceId, Wire.Secret(), Wire.Secret());
            sessions[session.Id] = session;
            return Grant(account, session);
        });

        app.MapPost("/api/auth/device/refresh", async (HttpContext context) =>
        {
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || !Guid.TryParse(Wire.Text(b, "sessionId"), out var sessionId)
                || !Guid.TryParse(Wire.Text(b, "deviceId"), out var deviceId) || Wire.Text(b, "refreshToken") is not { } refresh)
                return Wire.Refuse(400, "invalid_request");
            if (!sessions.TryGetValue(sessionId, out var session) || session.DeviceId != deviceId
                || !Wire.Same(session.RefreshToken, refresh) || !Wire.Same(session.Proof, context.Request.Headers["X-Rsp-Device-Session-Proof"].ToString()))
                return Wire.Refuse(401, "invalid_grant");
            var rotated = session with { RefreshToken = Wire.Secret(), Proof = Wire.Secret() };
            if (!sessions.TryUpdate(sessionId, rotated, session)) return Wire.Refuse(401, "invalid_grant");
            return Grant(account, rotated);
        });

        app.MapPost("/api/auth/device/revoke", async (HttpContext context) =>
        {
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || !Guid.TryParse(Wire.Text(b, "sessionId"), out var sessionId)
                || !Guid.TryParse(Wire.Text(b, "deviceId"), out var deviceId))
                return Wire.Refuse(400, "invalid_request");
            if (!sessions.TryGetValue(sessionId, out var session)) return Results.StatusCode(410);
            if (session.DeviceId != deviceId || !Wire.Same(session.Proof, context.Request.Headers["X-Rsp-Device-Session-Proof"].ToString())
                || account.Caller(context)?.GetProperty("rsp_session_id").GetString() != sessionId.ToString("D"))
                return Wire.Refuse(401, "invalid_token");
            sessions.TryRemove(sessionId, out _);
            return Results.Json(new { sessionId = sessionId.ToString("D") });
        });

        // The account belongs to its one organization: a switch to it keeps the live session, any other is refused.
        app.MapPost("/api/auth/device/organization", async (HttpContext context) =>
        {
            var body = await Wire.ReadAsync(context);
            if (body is not { } b || !Guid.TryParse(Wire.Text(b, "targetOrganizationId"), out var target))
                return Wire.Refuse(400, "invalid_request");
            if (!Guid.TryParse(account.Caller(context)?.GetProperty("rsp_session_id").GetString(), out var sessionId)
                || !sessions.TryGetValue(sessionId, out var session)
                || !Wire.Same(session.Proof, context.Request.Headers["X-Rsp-Device-Session-Proof"].ToString()))
                return Wire.Refuse(401, "device_session_invalid");
            return target == account.OrganizationId ? Grant(account, session) : Wire.Refuse(403, "organization_not_permitted");
        });
    }

    // The grant the backend's CloudAuthProtocol.Grant reads, with an HS512 access token carrying its claims.
    private static IResult Grant(CloudAccount account, Session session)
    {
        const int lifetime = 900;
        var access = account.Token(new Dictionary<string, object>
        {
            ["sub"] = account.UserId.ToString("D"),
            ["nameid"] = account.UserId.ToString("D"),
            ["org_id"] = account.OrganizationId.ToString("D"),
            ["organization_id"] = account.OrganizationId.ToString("D"),
            ["rsp_session_id"] = session.Id.ToString("D"),
            ["rsp_device_id"] = session.DeviceId.ToString("D"),
            ["rsp_session_kind"] = "renvator-device",
            ["email"] = account.Email,
            ["iss"] = "renvator-cloud-stand-in",
            ["aud"] = "renvator-device",
            ["exp"] = DateTimeOffset.UtcNow.AddSeconds(lifetime).ToUnixTimeSeconds(),
        });
        return Results.Json(new
        {
            tokenType = "Bearer",
            accessToken = access,
            refreshToken = session.RefreshToken,
            sessionProof = session.Proof,
            expiresIn = lifetime,
            deviceId = session.DeviceId.ToString("D"),
            sessionId = session.Id.ToString("D"),
            userId = account.UserId.ToString("D"),
            organizationId = account.OrganizationId.ToString("D"),
            email = account.Email,
        });
    }

    private sealed record Session(Guid Id, Guid DeviceId, string RefreshToken, string Proof);
}
