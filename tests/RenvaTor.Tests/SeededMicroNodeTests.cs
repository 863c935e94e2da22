using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using NorraTia.App.Services.Pairing;
using RenvaTor.Presentation.Accounts;
using RenvaTor.Runtime.Contracts.MicroNodes;
using RenvaTor.Runtime.Core.MicroNodes;
using Xunit;

namespace RenvaTor.Tests;

// The seeded layout with its MQTT micro node ("yard-node", seed-micro-nodes/layout/micro-nodes.json) while the
// physical startup runs: the backend hosts it and opens its enrollment listener, where a node enrolls its certificate
// with the layout's pairing PIN. The host listens on every interface and announces over DNS-SD, so the test runs where
// loopback is the sole interface.
public sealed class SeededMicroNodeTests
{
    [Fact]
    public async Task ANodeEnrollsWithThePairingPinShowsEnrolledAndIsRevoked()
    {
        var token = TestContext.Current.CancellationToken;
        if (!LoopbackOnlyNetwork.Here)
        {
            await LoopbackOnlyNetwork.RunThereAsync($"{typeof(SeededMicroNodeTests).FullName}.{nameof(ANodeEnrollsWithThePairingPinShowsEnrolledAndIsRevoked)}", token);
            return;
        }
        await using var physical = await SeededPhysical.StartAsync(token, microNodes: true);
        var status = (IMicroNodeStatusClient)physical.Layout.Connection.Account;
        var hosting = await Read(status, snapshot => snapshot.State == "hosting" && snapshot.BootstrapPort > 0);
        Assert.Equal((physical.Startup.ExpectedSessionId, "yard-node", false),
            (hosting.SessionId, hosting.Nodes.Single().NodeId, hosting.Nodes.Single().Enrolled));

        using var node = new EnrollingNode("yard-node", hosting);
        var wrongPin = hosting.PairingPin == "000000" ? "111111" : "000000";
        Assert.Equal((401, "bootstrap_proof_invalid"), await node.EnrollAsync(wrongPin));
        Assert.Equal((200, null), await node.EnrollAsync(hosting.PairingPin));
        Assert.True((await Read(status, snapshot => snapshot.Nodes.Single().Enrolled == true)).Nodes.Single().Enrolled);

        using var http = new HttpClient { BaseAddress = physical.Layout.Connection.Process.Endpoint!.BaseAddress };
        using var tokens = new SidecarTokenProvider(http);
        http.DefaultRequestHeaders.Authorization = new("Bearer", await tokens.GetBearerTokenAsync(token));
        using var revoked = await http.PostAsJsonAsync("api/v1/micro-nodes/revoke", new { node_id = "yard-node", fingerprint = node.Fingerprint }, token);
        Assert.True((await revoked.Content.ReadFromJsonAsync<JsonElement>(token)).GetProperty("revoked").GetBoolean());
        var after = (await Read(status, snapshot => snapshot.Nodes.Single().Enrolled == false)).Nodes.Single();
        Assert.Equal("micro_node_certificate_not_enrolled", after.Reason);
    }

    // The broker's publish and subscribe rules treat a loopback peer apart; a remote IPv6 peer whose address ends like an
    // IPv4-mapped 127.x address is a remote peer.
    [Fact]
    public void ARemoteIpv6PeerOfTheBrokerIsNotLoopback()
    {
        Assert.True(EmbeddedMqttBroker.IsLoopbackAddress(System.Net.IPAddress.Parse("::ffff:127.0.0.1")));
        Assert.False(EmbeddedMqttBroker.IsLoopbackAddress(System.Net.IPAddress.Parse("2001:db8::ffff:7f00:1")));
    }

    private static async Task<MicroNodeHostSnapshot> Read(IMicroNodeStatusClient client, Func<MicroNodeHostSnapshot, bool> done)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(15);
        while (true)
        {
            var read = await client.ReadMicroNodeStatusAsync(TestContext.Current.CancellationToken);
            Assert.True(read.Success, read.ErrorMessage);
            if (done(read.Status!)) return read.Status!;
            Assert.True(DateTime.UtcNow < deadline, $"not reached: {read.Status}");
            await Task.Delay(100, TestContext.Current.CancellationToken);
        }
    }

    /// <summary>
    /// A micro node enrolling at the host's enrollment listener as <c>MicroNodeHost.Bootstrap</c>, <c>BootstrapCommit</c>
    /// and <c>BootstrapFinalize</c> read it: its own self-signed certificate on the TLS connection and in the body, the
    /// host's certificate pinned by the fingerprint the status shows, and each step's proof keyed by the pairing PIN.
    /// </summary>
    private sealed class EnrollingNode : IDisposable
    {
        private readonly string nodeId;
        private readonly MicroNodeHostSnapshot host;
        private readonly X509Certificate2 certificate;
        private readonly HttpClient http;

        internal EnrollingNode(string nodeId, MicroNodeHostSnapshot host)
        {
            this.nodeId = nodeId;
            this.host = host;
            using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
            var request = new CertificateRequest("CN=" + nodeId, key, HashAlgorithmName.SHA256);
            request.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            using var issued = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddMinutes(-5), DateTimeOffset.UtcNow.AddYears(1));
            certificate = X509CertificateLoader.LoadPkcs12(issued.Export(X509ContentType.Pkcs12), null);
            Fingerprint = Convert.ToHexStringLower(SHA256.HashData(certificate.RawData));
            var handler = new HttpClientHandler
            {
                ClientCertificateOptions = ClientCertificateOption.Manual,
                ServerCertificateCustomValidationCallback = (_, server, _, _) =>
                    server is not null && Convert.ToHexStringLower(SHA256.HashData(server.RawData)) == host.ServerFingerprint,
            };
            handler.ClientCertificates.Add(certificate);
            http = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{host.BootstrapPort}/api/v1/mesh/trust/") };
        }

        internal string Fingerprint { get; }

        /// <summary>Bootstrap, commit and finalize with <paramref name="pin"/>: the first refusal's status and error, or (200, null).</summary>
        internal async Task<(int, string?)> EnrollAsync(string pin)
        {
            var session = host.SessionId!.Value.ToString("D");
            var nonce = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
            var transaction = Guid.NewGuid().ToString("N");
            var expires = DateTimeOffset.UtcNow.AddMinutes(1).ToUnixTimeSeconds();
            string Proof(string direction) => MicroNodeCredential.BuildScopedBootstrapProof(pin, Fingerprint,
                host.ServerFingerprint, nodeId, "mqtt_micro_node", session, nonce, expires, direction);
            var scope = new Dictionary<string, object>
            {
                ["node_id"] = nodeId, ["purpose"] = "mqtt_micro_node", ["session_id"] = session, ["transaction_id"] = transaction,
            };

            var (status, answer) = await PostAsync("bootstrap", new(scope)
            {
                ["certificate_pem"] = certificate.ExportCertificatePem(), ["nonce"] = nonce, ["expires_at"] = expires, ["proof"] = Proof("request"),
            });
            if (status != 200) return (status, answer.GetProperty("error").GetString());
            // The host proves it holds the same PIN before the node commits.
            Assert.Equal(Proof("response"), answer.GetProperty("proof").GetString());
            (status, answer) = await PostAsync("bootstrap/commit", new(scope) { ["proof"] = Proof("commit-" + transaction) });
            if (status != 200) return (status, answer.GetProperty("error").GetString());
            Assert.Equal(Proof("ack-" + transaction), answer.GetProperty("ack").GetString());
            (status, answer) = await PostAsync("bootstrap/finalize", new(scope) { ["proof"] = Proof("receipt-" + transaction) });
            if (status != 200) return (status, answer.GetProperty("error").GetString());
            Assert.Equal(Proof("final-" + transaction), answer.GetProperty("final").GetString());
            return (200, null);
        }

        private async Task<(int, JsonElement)> PostAsync(string path, Dictionary<string, object> body)
        {
            using var answer = await http.PostAsJsonAsync(path, body, TestContext.Current.CancellationToken);
            return ((int)answer.StatusCode, await answer.Content.ReadFromJsonAsync<JsonElement>(TestContext.Current.CancellationToken));
        }

        public void Dispose()
        {
            http.Dispose();
            certificate.Dispose();
        }
    }
}

