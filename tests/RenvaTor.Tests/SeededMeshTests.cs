using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Text.Json;
using NorraTia.App.Services.Pairing;
using Xunit;

namespace RenvaTor.Tests;

// The node mesh between two backends on two data roots, each seeded with the layout (and so with its mesh pairing
// secret), started with their mesh on 127.0.0.1, at one cloud stand-in that lists the layout (the pairing rotation).
// The mesh browses and announces over DNS-SD, so the test runs where loopback is the sole interface.
public sealed class SeededMeshTests
{
    [Fact]
    public async Task TwoSeededBackendsJoinByTheSessionPinAndOneSequencesTheMesh()
    {
        var token = TestContext.Current.CancellationToken;
        if (!LoopbackOnlyNetwork.Here)
        {
            await LoopbackOnlyNetwork.RunThereAsync($"{typeof(SeededMeshTests).FullName}.{nameof(TwoSeededBackendsJoinByTheSessionPinAndOneSequencesTheMesh)}", token);
            return;
        }
        await using var standIn = await CloudStandIn.StartAsync(token, $"--layout={LayoutSeed.Layout.Id:D}:{LayoutSeed.Layout.Name}");
        await using var a = await Node.StartAsync(standIn, token);
        await using var b = await Node.StartAsync(standIn, token);

        // A malformed PIN is refused; the session pin A offers joins B to A.
        Assert.Equal((400, "mesh_transport_request_invalid"), await b.PostAsync("transport/endpoints", new { host = "127.0.0.1", port = a.Port, pin = "12a456" }));
        var pin = (await a.ReadAsync("transport/session-pin")).GetProperty("pin").GetString();
        Assert.Equal((200, (string?)null), await b.PostAsync("transport/endpoints", new { host = "127.0.0.1", port = a.Port, pin }));

        // Both show the other as a member and agree on one sequencer, the other following it.
        var (sequencer, follower) = await Settled(a, b, token);
        var link = Assert.Single((await b.ReadAsync("transport")).GetProperty("peers").EnumerateArray());
        Assert.Equal((a.Id, "session_pin"), (link.GetProperty("nodeId").GetGuid(), link.GetProperty("trust").GetString()));

        // The sequencer has nothing to take over; the follower takes over with the loss attested, and sequences.
        Assert.Equal((409, "mesh_takeover_already_primary"), await sequencer.PostAsync("takeover",
            new { operatorName = "Ann", statement = "Taking over", acceptLoss = false, attestation = (string?)null }));
        Assert.Equal((200, (string?)null), await follower.PostAsync("takeover",
            new { operatorName = "Bob", statement = "Taking over", acceptLoss = true, attestation = "The layout is stopped" }));
        Assert.Equal((follower, sequencer), await Settled(a, b, token, follower));

        // B forgets A's endpoint; A revokes B, which rotates the layout's pairing secret at the cloud.
        Assert.Equal((200, (string?)null), await b.PostAsync("transport/endpoints/remove", new { host = "127.0.0.1", port = a.Port, pin = (string?)null }));
        Assert.DoesNotContain((await b.ReadAsync("transport")).GetProperty("endpoints").EnumerateArray(), row => row.GetProperty("host").GetString() == "127.0.0.1");
        using var revoked = await a.Http.PostAsJsonAsync("api/v1/mesh/transport/revoke", new { nodeId = b.Id }, token);
        Assert.Equal("rotated", (await revoked.Content.ReadFromJsonAsync<JsonElement>(token)).GetProperty("pairingSecretRotation").GetString());
        var trusted = (await a.ReadAsync("transport")).GetProperty("trusted").EnumerateArray().Single(row => row.GetProperty("nodeId").GetGuid() == b.Id);
        Assert.True(trusted.GetProperty("revoked").GetBoolean());
    }

    // Waits until each node lists the other as a member and both name the same sequencer (the one expected, if
    // given), the other following it.
    private static async Task<(Node Sequencer, Node Follower)> Settled(Node a, Node b, CancellationToken token, Node? expected = null)
    {
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(30);
        while (true)
        {
            JsonElement sa = await a.ReadAsync("status"), sb = await b.ReadAsync("status");
            bool Lists(JsonElement status, Node other) => status.GetProperty("members").EnumerateArray()
                .Any(row => row.GetProperty("node").GetProperty("nodeId").GetGuid() == other.Id);
            var states = (sa.GetProperty("state").GetString(), sb.GetProperty("state").GetString());
            var primary = sa.GetProperty("primaryNodeId").ToString();
            if (Lists(sa, b) && Lists(sb, a) && primary == sb.GetProperty("primaryNodeId").ToString())
            {
                if (states == ("sequencer", "follower") && primary == a.Id.ToString("D") && expected != b) return (a, b);
                if (states == ("follower", "sequencer") && primary == b.Id.ToString("D") && expected != a) return (b, a);
            }
            Assert.True(DateTime.UtcNow < deadline, $"mesh not settled: {sa} {sb}");
            await Task.Delay(200, token);
        }
    }

    /// <summary>A seeded backend with its mesh on 127.0.0.1, and the head's bearer to its loopback routes.</summary>
    private sealed class Node : IAsyncDisposable
    {
        private Node(SeededLayout layout, HttpClient http, int port, Guid id) => (Layout, Http, Port, Id) = (layout, http, port, id);

        internal SeededLayout Layout { get; }
        internal HttpClient Http { get; }
        internal int Port { get; }
        internal Guid Id { get; }

        internal static async Task<Node> StartAsync(CloudStandIn standIn, CancellationToken token)
        {
            int port;
            using (var probe = new TcpListener(IPAddress.Loopback, 0))
            {
                probe.Start();
                port = ((IPEndPoint)probe.LocalEndpoint).Port;
            }
            var layout = await SeededLayout.StartAsync(token, standIn, null, "--mesh-port=" + port, "--mesh-bind=127.0.0.1");
            var http = new HttpClient { BaseAddress = layout.Connection.Process.Endpoint!.BaseAddress };
            using (var tokens = new SidecarTokenProvider(http))
                http.DefaultRequestHeaders.Authorization = new("Bearer", await tokens.GetBearerTokenAsync(token));
            var status = await http.GetFromJsonAsync<JsonElement>("api/v1/mesh/status", token);
            return new Node(layout, http, port, status.GetProperty("local").GetProperty("nodeId").GetGuid());
        }

        internal Task<JsonElement> ReadAsync(string path) =>
            Http.GetFromJsonAsync<JsonElement>("api/v1/mesh/" + path, TestContext.Current.CancellationToken);

        /// <summary>The answer's status and its refusal reason (null when accepted).</summary>
        internal async Task<(int, string?)> PostAsync(string path, object body)
        {
            using var answer = await Http.PostAsJsonAsync("api/v1/mesh/" + path, body, TestContext.Current.CancellationToken);
            var read = await answer.Content.ReadFromJsonAsync<JsonElement>(TestContext.Current.CancellationToken);
            return ((int)answer.StatusCode, read.GetProperty("reason").GetString());
        }

        public async ValueTask DisposeAsync()
        {
            Http.Dispose();
            await Layout.DisposeAsync();
        }
    }
}
