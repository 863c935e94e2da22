/*
 * Opens the backend's ops event stream and posts single commands to the same path, turning every
 * HTTP result into an attachment or outcome record instead of an exception. Both calls first ask
 * the shared token provider for a bearer, and they give up as unpaired unless that bearer is
 * reported for the client's base address. A 401 hands the bearer back to the provider as rejected.
 * The stream uses its own client and, on success, gives the live response to the stream object.
 * Command replies and refusal bodies are read into memory under a size cap and parsed as JSON.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The head's side of the backend's ops mirror, /api/v1/realtime/ops: GET opens the event stream
/// (resuming after Last-Event-ID), POST carries one command and answers its outcome. Both send the
/// paired bearer of this backend only; a refused stream answers {accepted:false, verdict}, and any
/// transport failure is told as cloud_unreachable, never as an accepted stream or completed command.
/// </summary>
internal sealed class UserAccountOpsRealtimeTransport
{
    private const string Path = "/api/v1/realtime/ops";
    /// <summary>
    /// 262,144 bytes. LoadIntoBufferAsync throws HttpRequestException past this size, and the
    /// callers' catch turns that into an unreachable result.
    /// </summary>
    private const int MaximumCommandResponseBytes = 256 * 1024;
    private readonly HttpClient http;
    /// <summary>
    /// A separate client for the long-lived GET. The stream's token check and request use this
    /// client's base address, while MirrorUrl and commands use the other client.
    /// </summary>
    private readonly HttpClient streamHttp;
    private readonly SidecarTokenProvider tokens;

    internal UserAccountOpsRealtimeTransport(HttpClient http, HttpClient streamHttp, SidecarTokenProvider tokens)
    {
        this.http = http;
        this.streamHttp = streamHttp;
        this.tokens = tokens;
    }

    /// <summary>The mirror's address on this backend; empty while it has none.</summary>
    public string MirrorUrl => http.BaseAddress is { } origin ? new Uri(origin, Path).ToString() : string.Empty;

    /// <summary>
    /// There are four results. No bearer, a wrong origin or a 401 gives account_unpaired. A 404
    /// sets the third argument true. A 2xx text/event-stream reply gives a live stream. Anything
    /// else gives the refusal's verdict passed through SafeReason, falling back to
    /// cloud_unreachable.
    /// </summary>
    public async Task<NativeOpsRealtimeAttachment> AttachAsync(string lastEventId, CancellationToken cancellationToken)
    {
        // Declared outside the try so the finally disposes it on every path that has not handed it
        // over to the stream.
        HttpResponseMessage? response = null;
        try
        {
            var attempt = await tokens.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            if (attempt.Token is not { } bearer || !attempt.IsFor(streamHttp.BaseAddress))
                return new NativeOpsRealtimeAttachment(null, "account_unpaired", false);
            using var request = new HttpRequestMessage(HttpMethod.Get, Path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            // Only ids of 1 to 256 characters are sent, and they are added unvalidated. An empty
            // or longer id is left out.
            if (lastEventId is { Length: > 0 and <= 256 })
                request.Headers.TryAddWithoutValidation("Last-Event-ID", lastEventId);
            // ResponseHeadersRead returns once the headers arrive, so the open-ended event body is
            // never buffered.
            response = await streamHttp.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokens.InvalidateRejectedToken(bearer);
                response.Dispose();
                return new NativeOpsRealtimeAttachment(null, "account_unpaired", false);
            }
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                response.Dispose();
                return new NativeOpsRealtimeAttachment(null, null, true);
            }
            if (response.IsSuccessStatusCode &&
                response.Content.Headers.ContentType?.MediaType == "text/event-stream")
            {
                var frames = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
                var attached = new NativeOpsRealtimeAttachment(new NativeOpsRealtimeStream(frames, response), null, false);
                // Clearing the local moves ownership of the response to the stream object, so the
                // finally leaves it open.
                response = null;
                return attached;
            }
            // A refusal: {"accepted":false,"verdict":"..."}.
            var text = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            var verdict = document.RootElement.ValueKind == JsonValueKind.Object &&
                document.RootElement.TryGetProperty("verdict", out var value) &&
                value.ValueKind == JsonValueKind.String ? value.GetString() : null;
            return new NativeOpsRealtimeAttachment(null,
                UserAccountHttpTransport.SafeReason(verdict) ?? "cloud_unreachable", false);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException)
        {
            return new NativeOpsRealtimeAttachment(null, "cloud_unreachable", false);
        }
        finally
        {
            response?.Dispose();
        }
    }

    /// <summary>
    /// Serializes the body as JSON, posts it and reads the reply's outcome. An unpaired bearer is
    /// reported as outcome cloud_unreachable with reason account_unpaired. Any status other than
    /// 401 is judged only by its body.
    /// </summary>
    public async Task<NativeOpsRealtimeOutcome> PostAsync(Dictionary<string, object?> body,
        CancellationToken cancellationToken)
    {
        try
        {
            var attempt = await tokens.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            if (attempt.Token is not { } bearer || !attempt.IsFor(http.BaseAddress))
                return new NativeOpsRealtimeOutcome("cloud_unreachable", null, "account_unpaired");
            using var request = new HttpRequestMessage(HttpMethod.Post, Path)
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            using var response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                tokens.InvalidateRejectedToken(bearer);
                return new NativeOpsRealtimeOutcome("cloud_unreachable", null, "account_unpaired");
            }
            var text = await ReadBoundedAsync(response, cancellationToken).ConfigureAwait(false);
            using var document = JsonDocument.Parse(text);
            var root = document.RootElement;
            // A reply that is not an object with a string outcome is reported as invalid_request,
            // whatever its HTTP status.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("outcome", out var outcome) || outcome.ValueKind != JsonValueKind.String)
                return new NativeOpsRealtimeOutcome("invalid_request", null, "account_payload_invalid");
            // A string reason wins over error. For example, {"outcome":"x","reason":5,"error":"e"}
            // gives reason e, because the non-string reason is skipped.
            string? reason = root.TryGetProperty("reason", out var reasonValue) &&
                reasonValue.ValueKind == JsonValueKind.String ? reasonValue.GetString()
                : root.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                    ? error.GetString() : null;
            // Clone detaches the result from the document, which the using disposes on return.
            JsonElement? result = root.TryGetProperty("result", out var resultValue) ? resultValue.Clone() : null;
            return new NativeOpsRealtimeOutcome(outcome.GetString()!, result, reason);
        }
        catch (Exception exception) when (exception is HttpRequestException or JsonException or IOException)
        {
            // Here the reason is backend_unreachable, whereas AttachAsync reports
            // cloud_unreachable for the same failures.
            return new NativeOpsRealtimeOutcome("cloud_unreachable", null, "backend_unreachable");
        }
    }

    /// <summary>
    /// Buffers the whole body under the cap first, so ReadAsStringAsync only ever reads what
    /// fitted.
    /// </summary>
    private static async Task<string> ReadBoundedAsync(HttpResponseMessage response, CancellationToken cancellationToken)
    {
        await response.Content.LoadIntoBufferAsync(MaximumCommandResponseBytes, cancellationToken).ConfigureAwait(false);
        return await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
    }
}
