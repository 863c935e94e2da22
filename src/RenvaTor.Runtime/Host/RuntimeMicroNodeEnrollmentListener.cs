/*
 * Builds and starts a standalone slim ASP.NET Core app on one HTTPS port and maps three POST
 * enrollment phases onto a MicroNodeHost. StartAsync configures Kestrel, maps the routes, starts
 * the server and reads back the port it actually bound. Each route goes through HandleAsync, which
 * gets the TLS client certificate, buffers the body and hands the fingerprint and bytes to a Phase
 * delegate. The returned object owns the WebApplication, and DisposeAsync stops and then disposes
 * it.
 */
namespace RenvaTor.Runtime.Host;
using System.Net;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.Kestrel.Https;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RenvaTor.Runtime.Core.MicroNodes;
using RenvaTor.Runtime.Core;
/// <summary>
/// One Kestrel HTTPS listener for micro-node enrollment. Only
/// `/api/v1/mesh/trust/bootstrap`, `/api/v1/mesh/trust/bootstrap/commit` and
/// `/api/v1/mesh/trust/bootstrap/finalize` are available here. A client certificate is
/// required but any chain is accepted; its fingerprint is handed to the host together
/// with the request body, which decides whether the enrollment is trusted.
/// </summary>
internal sealed class RuntimeMicroNodeEnrollmentListener : IMicroNodeEnrollmentEndpoint
{
    /// <summary>
    /// 32 * 1024 = 32768 bytes; Kestrel enforces this as MaxRequestBodySize below, so HandleAsync
    /// never buffers more than this.
    /// </summary>
    const long MaximumBodyBytes = 32 * 1024;
    /// <summary>
    /// Set only after the server has started, from the bound address, so a caller passing port 0
    /// reads the OS-chosen port here.
    /// </summary>
    public int Port { get; private set; }
    readonly WebApplication app;
    RuntimeMicroNodeEnrollmentListener(WebApplication app) => this.app = app;
    internal static async Task<IMicroNodeEnrollmentEndpoint> StartAsync(MicroNodeHost host,
        X509Certificate2 certificate, int port, IPAddress? bindAddress = null)
    {
        var options = new WebApplicationOptions
        {
            Args = Array.Empty<string>(),
            ApplicationName = typeof(RuntimeMicroNodeEnrollmentListener).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
            EnvironmentName = Environments.Production
        };
        // Configuration sources and logging providers are cleared so that no default source or
        // provider applies to this listener.
        var builder = WebApplication.CreateSlimBuilder(options);
        builder.Configuration.Sources.Clear();
        builder.Logging.ClearProviders();
        builder.WebHost.ConfigureKestrel(server =>
        {
            server.AddServerHeader = false;
            // Listens on IPAddress.Any unless a bind address is given, with TLS 1.2 or 1.3 only;
            // the certificate is demanded during the handshake.
            server.Listen(bindAddress ?? IPAddress.Any, port, listen => listen.UseHttps(
                new HttpsConnectionAdapterOptions
                {
                    ServerCertificate = certificate,
                    SslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                    ClientCertificateMode = ClientCertificateMode.RequireCertificate,
                    ClientCertificateValidation = (_, _, _) => true
                }));
            server.Limits.MaxRequestBodySize = MaximumBodyBytes;
            server.Limits.MaxRequestHeadersTotalSize = 16 * 1024;
        });
        // Bounds how long StopAsync in DisposeAsync waits for in-flight requests to five seconds.
        builder.Services.Configure<HostOptions>(hostOptions =>
            hostOptions.ShutdownTimeout = TimeSpan.FromSeconds(5));
        var app = builder.Build();
        // Only the bootstrap phase also gets the peer IP, as a string, or an empty string when the
        // connection has no remote address.
        app.MapPost("/api/v1/mesh/trust/bootstrap", context => HandleAsync(
            context, (fingerprint, body) => host.Bootstrap(fingerprint,
                context.Connection.RemoteIpAddress?.ToString() ?? "", body)));
        app.MapPost("/api/v1/mesh/trust/bootstrap/commit", context => HandleAsync(
            context, (fingerprint, body) => host.BootstrapCommit(fingerprint, body)));
        app.MapPost("/api/v1/mesh/trust/bootstrap/finalize", context => HandleAsync(
            context, (fingerprint, body) => host.BootstrapFinalize(fingerprint, body)));
        var listener = new RuntimeMicroNodeEnrollmentListener(app);
        try
        {
            await app.StartAsync().ConfigureAwait(false);
            var addresses = app.Services.GetRequiredService<IServer>()
                .Features.Get<IServerAddressesFeature>()!.Addresses;
            // Single() relies on the one Listen call producing exactly one address; the port is
            // parsed from that URI.
            listener.Port = new Uri(addresses.Single()).Port;
            return listener;
        }
        catch
        {
            // The caller never receives an object to dispose if start fails, so the app is
            // disposed here before rethrowing.
            await app.DisposeAsync().ConfigureAwait(false);
            throw;
        }
    }
    static async Task HandleAsync(HttpContext context, Phase phase)
    {
        // Set first so that every outcome, including the 401, carries no-store.
        context.Response.Headers.CacheControl = "no-store";
        // Kestrel usually negotiates this during the handshake and returns it as the
        // property value before the handler runs; only fall back to the async lookup.
        var certificate = context.Connection.ClientCertificate ??
            await context.Connection.GetClientCertificateAsync(context.RequestAborted)
                .ConfigureAwait(false);
        MicroNodeHttpResult result;
        if (certificate is null)
        {
            // Without a certificate the phase is never called and the body is never read.
            result = new MicroNodeHttpResult(401, "{\"error\":\"client_certificate_required\"}");
        }
        else
        {
            using var body = new MemoryStream();
            try
            {
                await context.Request.Body.CopyToAsync(body, context.RequestAborted)
                    .ConfigureAwait(false);
            }
            // A body over the size limit is passed on as empty.
            catch (Microsoft.AspNetCore.Http.BadHttpRequestException) { body.SetLength(0); }
            // The phase runs synchronously, and its status and JSON are written back unchanged.
            result = phase(MicroNodeCertificates.Fingerprint(certificate), body.ToArray());
        }
        context.Response.StatusCode = result.Status;
        context.Response.ContentType = "application/json; charset=utf-8";
        await context.Response.WriteAsync(result.Json, context.RequestAborted).ConfigureAwait(false);
    }
    public async ValueTask DisposeAsync()
    {
        // The finally block disposes the app even when StopAsync throws.
        try { await app.StopAsync().ConfigureAwait(false); }
        finally { await app.DisposeAsync().ConfigureAwait(false); }
    }
    /// <summary>
    /// The result a phase returns for a certificate fingerprint and a raw request body.
    /// </summary>
    delegate MicroNodeHttpResult Phase(string fingerprint, byte[] body);
}
