using System.Net;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using NorraTia.App.Navigation;
using NorraTia.App.Services;
using NorraTia.App.Services.Pairing;
using NorraTia.RenvaTor.Contracts;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The phone throttle on the seeded layout: the backend started with its phone listener on 127.0.0.1 (as the head
// passes it), the physical startup prepared and the GP9 claimed by the operator. Crew management's pairing issuer mints
// the codes; a phone pairs and drives on the phone listener through the routes the phone page calls.
public sealed class SeededPhoneTests
{
    [Fact]
    public async Task APhonePairsWithAMintedCodeDrivesItsTrainAndIsRefusedOnceRevoked()
    {
        var token = TestContext.Current.CancellationToken;
        int port;
        using (var probe = new TcpListener(IPAddress.Loopback, 0))
        {
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
        }
        await using var physical = await SeededPhysical.StartAsync(token, new PhoneThrottleOffer("127.0.0.1", port));
        var client = physical.Client;
        var control = new PhysicalControlRequest(physical.Startup);
        Assert.True((await client.ReadPhysicalControlAsync(control, token)).Success);
        Assert.True((await client.ClaimPhysicalTrainAsync(control with
        {
            TrainId = SeededPhysical.Gp9, EdgeId = SeededPhysical.ReturnToWestSignal, OffsetMm = 300, FacingIncreasing = true,
        }, token)).Success);
        var issuer = new NativePairingIssuer(physical.Layout.Connection.Account);
        var gp9 = SeededPhysical.Gp9.ToString("D");
        var minted = await issuer.MintAsync("Engineer", gp9, null, token);
        Assert.True(minted.Succeeded, minted.FailureReason);
        using var phone = new Phone(minted);

        // A code never issued, an expired one and one taken back are refused in words.
        var expiring = await issuer.MintAsync("Engineer", gp9, 1, token);
        var takenBack = await issuer.MintAsync("Engineer", gp9, null, token);
        Assert.True((await issuer.InvalidateAsync(takenBack.Code!, token)).Succeeded);
        await Task.Delay(TimeSpan.FromSeconds(1.5), token);
        var unknown = Enumerable.Range(0, 4).Select(digit => new string((char)('0' + digit), 6))
            .First(code => code != minted.Code && code != expiring.Code && code != takenBack.Code);
        Assert.Equal((422, "InvalidCode"), await phone.PairAsync(unknown));
        Assert.Equal((422, "CodeExpired"), await phone.PairAsync(expiring.Code!));
        Assert.Equal((422, "InvalidCode"), await phone.PairAsync(takenBack.Code!));
        Assert.Equal((200, null), await phone.PairAsync(minted.Code!));
        Assert.True(phone.Paired!.IsCompatible);
        Assert.Equal(("Engineer", SeededPhysical.Gp9), (phone.Paired.Role, phone.Paired.TrainId));

        // Its assigned throttle drives the GP9 under the operator's control.
        Assert.Equal(200, (await phone.SendAsync("phone/lease", new { handover = false })).Status);
        var board = (await phone.ReadAsync("throttle-assignments")).Body;
        var assignment = Assert.Single(board.GetProperty("assignments").EnumerateArray());
        Assert.Equal(gp9, assignment.GetProperty("train_id").GetString());
        // The GP9's lone unit faces forward, so the phone's default direction is not backward.
        Assert.False(assignment.GetProperty("backward_by_default").GetBoolean());
        var address = assignment.GetProperty("virtual_address").GetInt32();
        var lease = new { session_id = board.GetProperty("owner_session_id").GetString(), lease_generation = board.GetProperty("lease_generation").GetInt64() };
        Assert.True((await phone.SendAsync($"throttle/{address}", new { speed_step = 40, forward = true, lease.session_id, lease.lease_generation })).Accepted);
        Assert.True((await phone.SendAsync($"function/{address}", new { function = 0, on = true, lease.session_id, lease.lease_generation })).Accepted);
        Assert.Equal(40, Gp9Row(await client.ReadPhysicalControlAsync(control, token)).RequestedSpeedStep);

        // What it reads: the command stations' throttles, the turnouts, the command station and the backend's health.
        Assert.Equal(JsonValueKind.Array, (await phone.ReadAsync("throttles")).Body.ValueKind);
        Assert.Equal(["East turnout", "West turnout"], (await phone.ReadAsync("turnouts")).Body.GetProperty("turnouts")
            .EnumerateArray().Select(row => row.GetProperty("name").GetString()).Order());
        var hardware = (await phone.ReadAsync("hardware")).Body;
        Assert.Equal(("Simulator", true), (hardware.GetProperty("command_station_name").GetString(), hardware.GetProperty("command_station_online").GetBoolean()));
        var health = (await phone.ReadAsync("health")).Body;
        Assert.Equal(("ok", true), (health.GetProperty("status").GetString(), health.GetProperty("session_active").GetBoolean()));

        // Its stops: its own train, then every train.
        Assert.True((await phone.SendAsync("operate/trains/emergency-stop", new { train_id = gp9 })).Accepted);
        Assert.True(Gp9Row(await client.ReadPhysicalControlAsync(control, token)).AppliedSpeedStep <= 1);
        Assert.True((await phone.SendAsync("throttle/estop-all", new { })).Accepted);

        // Revoked from the desktop, the phone is refused.
        using var desktop = new HttpClient { BaseAddress = physical.Layout.Connection.Process.Endpoint!.BaseAddress };
        using (var tokens = new SidecarTokenProvider(desktop))
            desktop.DefaultRequestHeaders.Authorization = new("Bearer", await tokens.GetBearerTokenAsync(token));
        using var revoked = await desktop.PostAsJsonAsync("api/v1/pairing/revoke-device", new { device_id = minted.DeviceId }, token);
        Assert.Equal(HttpStatusCode.OK, revoked.StatusCode);
        Assert.Equal(401, (await phone.ReadAsync("throttle-assignments")).Status);
    }

    // The phone page's bundle lists a file whose name starts with a dot; its checksum keeps the dot, as the
    // bundle's verification looks it up.
    [Fact]
    public void ABundleChecksumForADotFileKeepsItsName()
    {
        var hash = new string('a', 64);
        var sums = RenvaTor.Runtime.Core.NativePhoneWebBundle.ReadChecksums([$"{hash}  ./.well-known/assetlinks.json", $"{hash} *.app.js"]);
        Assert.Equal(hash, sums[".well-known/assetlinks.json"]);
        Assert.Equal(hash, sums[".app.js"]);
    }

    private static PhysicalControlTrain Gp9Row(PhysicalControlResult read)
    {
        Assert.True(read.Success, read.ErrorMessage);
        return read.Control!.Trains.Single(row => row.TrainId == SeededPhysical.Gp9);
    }

    /// <summary>A phone at the host and port the code was minted for, trusting the certificate it names.</summary>
    private sealed class Phone : IDisposable
    {
        private readonly HttpClient http;

        internal Phone(PairingMintResult minted)
        {
            var handler = new HttpClientHandler
            {
                ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate is not null &&
                    string.Equals(Convert.ToHexString(SHA256.HashData(certificate.RawData)), minted.CertSha256, StringComparison.OrdinalIgnoreCase),
            };
            http = new HttpClient(handler) { BaseAddress = new Uri($"https://{minted.Host}:{minted.TlsPort ?? minted.Port}/api/v1/") };
        }

        internal PairResponse? Paired { get; private set; }

        /// <summary>Pairs with <paramref name="code"/>: the answer's status and its refusal (null when paired).</summary>
        internal async Task<(int, string?)> PairAsync(string code)
        {
            using var answer = await http.PostAsJsonAsync("auth/pair", new { originator_display = "Phone", pairing_code = code },
                TestContext.Current.CancellationToken);
            if (answer.StatusCode != HttpStatusCode.OK)
                return ((int)answer.StatusCode, (await answer.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("reason").GetString());
            Paired = await answer.Content.ReadFromJsonAsync<PairResponse>(PairingContract.JsonSerializerOptions);
            http.DefaultRequestHeaders.Authorization = new("Bearer", Paired!.Token);
            return (200, null);
        }

        internal async Task<(int Status, JsonElement Body)> ReadAsync(string path)
        {
            using var answer = await http.GetAsync(path, TestContext.Current.CancellationToken);
            return ((int)answer.StatusCode, await answer.Content.ReadFromJsonAsync<JsonElement>());
        }

        internal async Task<(int Status, bool Accepted)> SendAsync(string path, object body)
        {
            using var answer = await http.PostAsJsonAsync(path, body, TestContext.Current.CancellationToken);
            var read = await answer.Content.ReadFromJsonAsync<JsonElement>();
            return ((int)answer.StatusCode, read.TryGetProperty("accepted", out var accepted) && accepted.GetBoolean());
        }

        public void Dispose() => http.Dispose();
    }
}
