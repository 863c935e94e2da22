/*
 * Fetches the engine-state snapshot and long-polls event batches over HTTP GET, each request
 * carrying a bearer token from the shared token provider. Both public calls go through one send
 * loop, which retries once after a 401 and then hands the response text to a parser chosen per
 * call. Missing tokens, transport failures, non-success statuses and malformed JSON all come back
 * as null. Only the caller's own cancellation throws.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using NorraTia.App.Desktop.Hosting;
using NorraTia.App.Services.EngineState;
using NorraTia.App.Services.Pairing;
using NorraTia.RenvaTor.Contracts;
using System.Text.Json;

namespace NorraTia.App.Desktop.Hosting;

/// <summary>
/// <see cref="IEngineStateTransport"/> over <c>GET /api/v1/engine/state</c> and
/// <c>GET /api/v1/events</c> — the station-app side of
/// STATION-ENGINE-STATE-0001 §5.1, carried the same way the <c>/control</c>
/// carry is: bearer flavor, one refresh and one replay on a 401 (§12.5), the
/// wire codecs untouched (the types marshal themselves under
/// <see cref="EngineStateProjectionContract.JsonSerializerOptions"/>).
/// Non-transport HTTP failures surface as null (WELD-0014 §14.2).
/// </summary>
internal sealed class SidecarEngineStateTransport : IEngineStateTransport {
    private readonly HttpClient _http;
    private readonly SidecarTokenProvider _tokens;

    public SidecarEngineStateTransport(HttpClient http, SidecarTokenProvider tokens) {
        ArgumentNullException.ThrowIfNull(http);
        ArgumentNullException.ThrowIfNull(tokens);
        _http = http;
        _tokens = tokens;
    }

    public Task<EngineStateSnapshot?> GetSnapshotAsync(CancellationToken cancellationToken = default) =>
        SendAsync("/api/v1/engine/state", static (json, _) => ParseSnapshot(json), cancellationToken);

    /// <summary>
    /// since and timeoutMs go into the query string unchanged; for example, since 42 and timeoutMs
    /// 5000 request /api/v1/events?since=42&amp;timeout_ms=5000.
    /// </summary>
    public Task<EngineStateEventBatch?> PollAsync(long since, int timeoutMs,
        CancellationToken cancellationToken = default) =>
        SendAsync($"/api/v1/events?since={since}&timeout_ms={timeoutMs}",
            static (json, _) => ParseBatch(json), cancellationToken);

    private async Task<T?> SendAsync<T>(string requestUri, Func<string, CancellationToken, T?> parse,
        CancellationToken cancellationToken) where T : class {
        // The loop makes at most two passes. The first 401 drops the rejected token and loops to
        // ask for another. A 401 on the second pass falls through to the non-success branch and
        // returns null.
        for (var attempt = 0; attempt < 2; attempt++) {
            var token = await _tokens.GetBearerTokenAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            // Without a token the request is never sent.
            if (token is null) {
                return null;
            }
            try {
                using var request = new HttpRequestMessage(HttpMethod.Get, requestUri);
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
                using var response = await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
                if (response.StatusCode == HttpStatusCode.Unauthorized && attempt == 0) {
                    cancellationToken.ThrowIfCancellationRequested();
                    // The provider is told which token the server refused before the second pass
                    // asks it for one again.
                    _tokens.InvalidateRejectedToken(token);
                    continue;
                }
                if (!response.IsSuccessStatusCode) {
                    return null;
                }
                var text = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
                return parse(text, cancellationToken);
            } catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException) {
                cancellationToken.ThrowIfCancellationRequested();
                return null;
            }
        }
        return null;
    }

    private static EngineStateSnapshot? ParseSnapshot(string json) =>
        JsonSerializer.Deserialize<EngineStateSnapshot>(json, EngineStateProjectionContract.JsonSerializerOptions);

    /// <summary>
    /// A missing or non-array "events" property gives an empty list rather than a failure.
    /// </summary>
    private static EngineStateEventBatch? ParseBatch(string json) {
        using var document = JsonDocument.Parse(json);
        var root = document.RootElement;
        // events are decoded element-by-element so an event of a future slice
        // (an unrecognized kind) is skipped rather than failing the whole
        // batch (EDITING-PROPOSAL-0001 §3.1): this client speaks the kinds it
        // knows, ignoring the rest.
        var events = new List<EngineStateEvent>();
        if (root.TryGetProperty("events", out var eventsElement)
            && eventsElement.ValueKind == JsonValueKind.Array) {
            foreach (var element in eventsElement.EnumerateArray()) {
                // Only the kind is checked before full decoding. A recognized kind whose body
                // fails to decode throws JsonException, which makes the whole poll return null.
                if (element.TryGetProperty("kind", out var kindElement)
                    && kindElement.ValueKind == JsonValueKind.String
                    && EngineStateProjectionContract.IsEngineStateKind(kindElement.GetString()!)
                    && JsonSerializer.Deserialize<EngineStateEvent>(
                        element, EngineStateProjectionContract.JsonSerializerOptions) is { } decoded) {
                    events.Add(decoded);
                }
            }
        }
        // Absent or mistyped fields fall back to defaults: emitter_epoch becomes null, gap is
        // false unless it is literally true, and next_since becomes 0.
        return new EngineStateEventBatch(
            ReadString(root, "emitter_epoch"),
            events,
            root.TryGetProperty("gap", out var gapElement)
                 && gapElement.ValueKind == JsonValueKind.True,
            ReadInt64(root, "next_since"));
    }

    private static string? ReadString(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.String ? element.GetString() : null;

    /// <summary>
    /// A number with a fraction, which TryGetInt64 rejects, is read as a double and cast, so 12.7
    /// gives 12.
    /// </summary>
    private static long ReadInt64(JsonElement root, string name) =>
        root.TryGetProperty(name, out var element) && element.ValueKind == JsonValueKind.Number
            ? element.TryGetInt64(out var value) ? value : (long)element.GetDouble()
            : 0;
}
