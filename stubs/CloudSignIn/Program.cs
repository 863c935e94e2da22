// STAND-IN, not the real service: a plain local replacement for the cloud sign-in service the backend
// reaches through --cloud-origin=https://HOST/ (005 CloudDeviceAuthTransport.SignIn.cs), which cannot be
// had here. It answers only device sign-in (POST /api/auth/device/login), session restore
// (POST /api/auth/device/refresh) and sign-out (POST /api/auth/device/revoke), for the ONE account given on
// its command line; any other e-mail or password is refused (401), and nothing else (licences, purchases,
// organizations) is served.
// It serves https on 127.0.0.1 with a self-signed certificate it makes at start (subject alternative names
// 127.0.0.1 and localhost), whose public part it writes to --trust-dir=DIR/cloud-signin.pem; the backend
// accepts it only when DIR is among its trusted certificate folders (SSL_CERT_DIR=DIR:/etc/ssl/certs; .NET
// reads every certificate file in those folders, so no hash-named link is needed).
// Usage: CloudSignIn --user=EMAIL --password=SECRET --trust-dir=DIR [--port=N]   (prints "listening URL")
using System.Collections.Concurrent;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

string? user = null, password = null, trustDir = null;
var port = 0;
foreach (var argument in args)
{
    if (argument.StartsWith("--user=", StringComparison.Ordinal)) user = argument["--user=".Length..];
    else if (argument.StartsWith("--password=", StringComparison.Ordinal)) password = argument["--password=".Length..];
    else if (argument.StartsWith("--trust-dir=", StringComparison.Ordinal)) trustDir = argument["--trust-dir=".Length..];
    else if (argument.StartsWith("--port=", StringComparison.Ordinal)) port = int.Parse(argument["--port=".Length..]);
    else { Console.Error.WriteLine($"unknown argument '{argument}'"); return 1; }
}
if (string.IsNullOrWhiteSpace(user) || string.IsNullOrEmpty(password) || string.IsNullOrWhiteSpace(trustDir))
{
    Console.Error.WriteLine("usage: CloudSignIn --user=EMAIL --password=SECRET --trust-dir=DIR [--port=N]");
    return 1;
}

// The certificate: made fresh at every start, its public part written where the backend is told to trust it.
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest("CN=RenvaTor cloud sign-in stand-in", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);
Directory.CreateDirectory(trustDir);
File.WriteAllText(Path.Combine(trustDir, "cloud-signin.pem"), certificate.ExportCertificatePem());

// The one account: its ids follow from the e-mail, so a restarted stand-in knows the same account.
var email = user.Trim();
var userId = NamedId("user:" + email);
var organizationId = NamedId("organization:" + email);
var signingKey = RandomNumberGenerator.GetBytes(64);
var sessions = new ConcurrentDictionary<Guid, Session>();

var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
var app = builder.Build();

app.MapPost("/api/auth/device/login", async (HttpContext context) =>
{
    var body = await ReadAsync(context);
    if (body is not { } b || Text(b, "email") is not { } givenEmail || Text(b, "password") is not { } givenPassword
        || !Guid.TryParse(Text(b, "deviceId"), out var deviceId) || deviceId == Guid.Empty)
        return Refuse(400, "invalid_request");
    if (!string.Equals(givenEmail, email, StringComparison.OrdinalIgnoreCase)
        || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(givenPassword), Encoding.UTF8.GetBytes(password)))
        return Refuse(401, "invalid_credentials");
    var session = new Session(Guid.NewGuid(), deviceId, Secret(), Secret());
    sessions[session.Id] = session;
    return Grant(session);
});

app.MapPost("/api/auth/device/refresh", async (HttpContext context) =>
{
    var body = await ReadAsync(context);
    if (body is not { } b || !Guid.TryParse(Text(b, "sessionId"), out var sessionId)
        || !Guid.TryParse(Text(b, "deviceId"), out var deviceId) || Text(b, "refreshToken") is not { } refresh)
        return Refuse(400, "invalid_request");
    if (!sessions.TryGetValue(sessionId, out var session) || session.DeviceId != deviceId
        || !Same(session.RefreshToken, refresh) || !Same(session.Proof, context.Request.Headers["X-Rsp-Device-Session-Proof"].ToString()))
        return Refuse(401, "invalid_grant");
    var rotated = session with { RefreshToken = Secret(), Proof = Secret() };
    if (!sessions.TryUpdate(sessionId, rotated, session)) return Refuse(401, "invalid_grant");
    return Grant(rotated);
});

app.MapPost("/api/auth/device/revoke", async (HttpContext context) =>
{
    var body = await ReadAsync(context);
    if (body is not { } b || !Guid.TryParse(Text(b, "sessionId"), out var sessionId)
        || !Guid.TryParse(Text(b, "deviceId"), out var deviceId))
        return Refuse(400, "invalid_request");
    if (!sessions.TryGetValue(sessionId, out var session)) return Results.StatusCode(410);
    if (session.DeviceId != deviceId || !Same(session.Proof, context.Request.Headers["X-Rsp-Device-Session-Proof"].ToString())
        || !BearerValid(context, session))
        return Refuse(401, "invalid_token");
    sessions.TryRemove(sessionId, out _);
    return Results.Json(new { sessionId = sessionId.ToString("D") });
});

await app.StartAsync();
Console.WriteLine("listening " + app.Urls.First());
await app.WaitForShutdownAsync();
return 0;

// The grant the backend's CloudAuthProtocol.Grant reads, with an HS512 access token carrying its claims.
IResult Grant(Session session)
{
    const int lifetime = 900;
    var access = Token(new Dictionary<string, object>
    {
        ["sub"] = userId.ToString("D"),
        ["nameid"] = userId.ToString("D"),
        ["org_id"] = organizationId.ToString("D"),
        ["organization_id"] = organizationId.ToString("D"),
        ["rsp_session_id"] = session.Id.ToString("D"),
        ["rsp_device_id"] = session.DeviceId.ToString("D"),
        ["rsp_session_kind"] = "renvator-device",
        ["email"] = email,
        ["iss"] = "renvator-cloud-signin-stand-in",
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
        userId = userId.ToString("D"),
        organizationId = organizationId.ToString("D"),
        email,
    });
}

string Token(Dictionary<string, object> claims)
{
    var head = Base64Url(JsonSerializer.SerializeToUtf8Bytes(new { alg = "HS512", typ = "JWT" }));
    var payload = Base64Url(JsonSerializer.SerializeToUtf8Bytes(claims));
    var signature = HMACSHA512.HashData(signingKey, Encoding.ASCII.GetBytes(head + "." + payload));
    return head + "." + payload + "." + Base64Url(signature);
}

bool BearerValid(HttpContext context, Session session)
{
    var header = context.Request.Headers.Authorization.ToString();
    if (!header.StartsWith("Bearer ", StringComparison.Ordinal)) return false;
    var parts = header["Bearer ".Length..].Split('.');
    if (parts.Length != 3) return false;
    var expected = Base64Url(HMACSHA512.HashData(signingKey, Encoding.ASCII.GetBytes(parts[0] + "." + parts[1])));
    if (!Same(expected, parts[2])) return false;
    var padded = parts[1].Replace('-', '+').Replace('_', '/');
    using var claims = JsonDocument.Parse(Convert.FromBase64String(padded + new string('=', (4 - padded.Length % 4) % 4)));
    return claims.RootElement.GetProperty("rsp_session_id").GetString() == session.Id.ToString("D")
        && claims.RootElement.GetProperty("exp").GetInt64() > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
}

static async Task<JsonElement?> ReadAsync(HttpContext context)
{
    try
    {
        using var document = await JsonDocument.ParseAsync(context.Request.Body);
        return document.RootElement.ValueKind == JsonValueKind.Object ? document.RootElement.Clone() : null;
    }
    catch (JsonException) { return null; }
}

static string? Text(JsonElement body, string name) =>
    body.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() : null;

static IResult Refuse(int status, string error) => Results.Json(new { error }, statusCode: status);

static bool Same(string expected, string given) =>
    CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(expected), Encoding.UTF8.GetBytes(given));

static string Secret() => Base64Url(RandomNumberGenerator.GetBytes(32));

static string Base64Url(byte[] bytes) => Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');

static Guid NamedId(string name) => new(SHA256.HashData(Encoding.UTF8.GetBytes(name.ToLowerInvariant()))[..16]);

internal sealed record Session(Guid Id, Guid DeviceId, string RefreshToken, string Proof);
