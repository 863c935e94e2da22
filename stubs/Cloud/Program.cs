// STAND-IN, not the real service: a plain local replacement for the cloud service the backend reaches through
// --cloud-origin=https://HOST/ (005 CloudDeviceAuthTransport pieces), which cannot be had here. It keeps in memory
// what the program sends and answers reads from that; lists start empty or with what its command line names.
// Each area's endpoints stand in a file of their own (SignIn.cs, ...); Stand.cs holds the account, the command
// line and the wire helpers they share. Only the ONE account named on the command line signs in.
// It serves https on 127.0.0.1 with a self-signed certificate it makes at start (subject alternative names
// 127.0.0.1 and localhost), whose public part it writes to --trust-dir=DIR/cloud-PORT.pem; the backend accepts it
// only when DIR is among its trusted certificate folders (SSL_CERT_DIR=DIR:/etc/ssl/certs; .NET reads every
// certificate file in those folders, so no hash-named link is needed).
// Usage: Cloud --user=EMAIL --password=SECRET --trust-dir=DIR [--port=N] [area options]   (prints "listening URL",
// then "account EMAIL organization ID": the organization the account signs in to)
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

var options = CloudOptions.Parse(args);
if (options is null || options.One("user") is not { } user || options.One("password") is not { } password
    || options.One("trust-dir") is not { } trustDir || string.IsNullOrWhiteSpace(user) || password.Length == 0)
{
    Console.Error.WriteLine("usage: Cloud --user=EMAIL --password=SECRET --trust-dir=DIR [--port=N] [area options]");
    return 1;
}
var port = options.One("port") is { } givenPort ? int.Parse(givenPort) : 0;

// The certificate: made fresh at every start under a name of its own (a trust folder may hold several), its public
// part written where the backend is told to trust it.
using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
var request = new CertificateRequest($"CN=RenvaTor cloud stand-in {Guid.NewGuid():N}", key, HashAlgorithmName.SHA256);
var names = new SubjectAlternativeNameBuilder();
names.AddIpAddress(IPAddress.Loopback);
names.AddDnsName("localhost");
request.CertificateExtensions.Add(names.Build());
request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
request.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
request.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid("1.3.6.1.5.5.7.3.1")], false));
using var made = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddDays(7));
var certificate = X509CertificateLoader.LoadPkcs12(made.Export(X509ContentType.Pkcs12), null);

var account = new CloudAccount(user.Trim(), password);
var builder = WebApplication.CreateSlimBuilder();
builder.Logging.ClearProviders();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port, listen => listen.UseHttps(certificate)));
builder.Services.AddSignalR();
var app = builder.Build();

// The areas, each in its own file.
SignIn.Map(app, account);
Melraren.Map(app, account, options);
Backshop.Map(app, account, options);
Mesh.Map(app, account, options);
OpsHub.Map(app, account, options);
Organizations.Map(app, account, options);
Installs.Map(app, account, options);
Layouts.Map(app, account, options);
Packages.Map(app, account, options);
Crew.Map(app, account, options);
Roster.Map(app, account, options);
Roles.Map(app, account, options);
Sessions.Map(app, account, options);
Preferences.Map(app, account, options);
Editor.Map(app, account, options);

if (options.Unused() is { } unknown)
{
    Console.Error.WriteLine($"unknown argument '{unknown}'");
    return 1;
}
await app.StartAsync();
// Written once listening, under its port's name, so stand-ins on other ports each keep their own certificate there.
Directory.CreateDirectory(trustDir);
File.WriteAllText(Path.Combine(trustDir, $"cloud-{new Uri(app.Urls.First()).Port}.pem"), certificate.ExportCertificatePem());
Console.WriteLine("listening " + app.Urls.First());
Console.WriteLine($"account {account.Email} organization {account.OrganizationId:D}");
await app.WaitForShutdownAsync();
return 0;
