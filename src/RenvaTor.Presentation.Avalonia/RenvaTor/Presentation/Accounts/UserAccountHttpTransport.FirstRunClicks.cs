/*
 * Reports first-run click counts and reads install milestones over the shared httpClient, using
 * tokenProvider for the bearer. Both calls share one path. They get a token and stop if it is
 * missing or belongs to another base address, send with no-store, and drop the token on a 401.
 * They refuse bodies that are too large or not JSON, then parse with a depth cap, check the shape
 * and cross-check the parsed success against the HTTP status. Outcomes are reported as
 * "account_unpaired", "account_payload_invalid" or "account_outcome_uncertain". Cancellation is
 * never caught here, so OperationCanceledException reaches the caller.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The account protocol: every request bears the paired sidecar token,
/// every response is size-bounded before parsing, and every not-recorded
/// outcome is distinguished so an uncertain one is never presented as a
/// clean failure.
/// </summary>
internal sealed partial class UserAccountHttpTransport
{
    public async Task<FirstRunClicksReceipt> SendFirstRunClicksAsync(
        FirstRunClicksReport report,
        CancellationToken cancellationToken = default)
    {
        // This check runs outside the try, so a bad count throws to the caller instead of
        // producing a receipt, and only for milestones that count clicks. For example, -1 and
        // 10001 throw, while 0 and 10000 pass.
        if (InstallMilestonesProtocol.CountsClicks(report.Milestone)
            && report.Clicks is < 0 or > 10000)
        {
            throw new ArgumentException("install_milestone_clicks_invalid");
        }

        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            // Checked again after the token await, so a cancellation that arrives during token
            // retrieval never leads to a send.
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // The bearer is only ever sent to the base address it was issued for.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                return new FirstRunClicksReceipt(false, false, "account_unpaired");
            }

            using var message = new HttpRequestMessage(
                HttpMethod.Post,
                "/api/v1/install/milestones/clicks");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            message.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            message.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(
                report,
                AccountProtocol.Json));
            message.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");

            // ResponseHeadersRead returns once the headers arrive, so the length and type checks
            // run before any of the body is read.
            using var response = await httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The exact token the server refused is handed back to the provider before the
                // call reports unpaired.
                tokenProvider.InvalidateRejectedToken(bearer);
                return new FirstRunClicksReceipt(false, false, "account_unpaired");
            }

            var length = response.Content.Headers.ContentLength;
            // ContentLength is null when the header is absent, and the lifted comparison null >
            // 16384 is false, so such a response passes here and is bounded by the buffer cap
            // below. MediaType excludes parameters, so "application/json; charset=utf-8" passes.
            if (length > 16384L
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return new FirstRunClicksReceipt(false, false, "account_payload_invalid");
            }

            // A body longer than 16384 bytes makes this throw. In this method every
            // HttpRequestException becomes "account_outcome_uncertain".
            await response.Content.LoadIntoBufferAsync(
                    16384L,
                    cancellationToken)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // The receipt is a flat object, and deeper nesting throws JsonException, which maps to
            // payload invalid.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 3 });
            // The root is checked against exactly these three keys before it is deserialized.
            if (!CompleteKnownObject(
                    document.RootElement,
                    ["success", "settled", "errorMessage"],
                    nameof(SendFirstRunClicksAsync)))
            {
                return new FirstRunClicksReceipt(false, false, "account_payload_invalid");
            }
            var parsed = JsonSerializer.Deserialize<FirstRunClicksReceipt>(
                document.RootElement,
                InstallMilestonesJson);
            // Two more contradictions are also refused: a failure marked settled, and a success
            // carried on a non-2xx status. For example, HTTP 500 with success:true becomes payload
            // invalid.
            if (parsed is null
                // Verify the success == (ErrorMessage == null) invariant:
                // the JSON `success` field is independent state from the
                // ErrorMessage parameter, so a response with success:true
                // plus an error string is refused here.
                || parsed.Success != (parsed.ErrorMessage is null)
                || ((!parsed.Success && parsed.Settled)
                    || (!response.IsSuccessStatusCode && parsed.Success)))
            {
                return new FirstRunClicksReceipt(false, false, "account_payload_invalid");
            }

            // Only failure text is passed through SafeDetectionReason; a successful receipt is
            // returned exactly as parsed.
            return parsed.Success
                ? parsed
                : parsed with { ErrorMessage = SafeDetectionReason(parsed.ErrorMessage) };
        }
        catch (JsonException)
        {
            return new FirstRunClicksReceipt(false, false, "account_payload_invalid");
        }
        catch (HttpRequestException)
        {
            // A transport failure can occur after the server received the post, so whether the
            // clicks were recorded is unknown rather than refused.
            return new FirstRunClicksReceipt(false, false, "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Same pipeline as the click report, with four differences: there is no input check, the parse
    /// allows depth 6, the shape is checked by InstallMilestonesShape, and the values are
    /// range-checked by ValidMilestones.
    /// </summary>
    public async Task<InstallMilestonesResult> GetInstallMilestonesAsync(
        CancellationToken cancellationToken = default)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // A token that is missing or not issued for this client's
            // address is treated exactly as no token.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
            {
                // Both checks fail before any request is built, so nothing goes on the wire.
                return UserAccountClient.MilestonesFailure("account_unpaired");
            }

            using var message = new HttpRequestMessage(
                HttpMethod.Get,
                "/api/v1/install/milestones");
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            message.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };

            using var response = await httpClient
                .SendAsync(message, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);

            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The rejected bearer is dropped, so a later call does not reuse it.
                tokenProvider.InvalidateRejectedToken(bearer);
                return UserAccountClient.MilestonesFailure("account_unpaired");
            }

            // The response shape is closed: unknown keys make the result
            // invalid, and success also requires a success status so the
            // status can never contradict the parsed shape.
            var length = response.Content.Headers.ContentLength;
            if (length > 16384L
                || response.Content.Headers.ContentType?.MediaType != "application/json")
            {
                return UserAccountClient.MilestonesFailure("account_payload_invalid");
            }

            await response.Content.LoadIntoBufferAsync(
                    16384L,
                    cancellationToken)
                .ConfigureAwait(false);
            var body = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // Depth 6 leaves room for the nested milestone data that depth 3 would reject.
            using var document = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 6 });
            if (!InstallMilestonesShape(document.RootElement))
            {
                return UserAccountClient.MilestonesFailure("account_payload_invalid");
            }

            // Deserialization runs only after the shape check, on the already parsed document
            // rather than the raw bytes.
            var parsed = JsonSerializer.Deserialize<InstallMilestonesResult>(
                document.RootElement,
                InstallMilestonesJson);
            if (parsed is null
                || (!response.IsSuccessStatusCode && parsed.Success)
                // Every present number inside its own bound before any of
                // it is trusted.
                || !ValidMilestones(parsed))
            {
                return UserAccountClient.MilestonesFailure("account_payload_invalid");
            }

            // Remote text is never shown as it arrives.
            return parsed.Success
                ? parsed
                : parsed with { ErrorMessage = SafeDetectionReason(parsed.ErrorMessage) };
        }
        catch (JsonException)
        {
            // Covers malformed JSON, a depth breach and a deserialization failure alike.
            return UserAccountClient.MilestonesFailure("account_payload_invalid");
        }
        catch (HttpRequestException exception)
        {
            // A breached response cap presents as payload invalid, exactly
            // as the Content-Length guard does, not as an outage state.
            return UserAccountClient.MilestonesFailure(
                exception.HttpRequestError == HttpRequestError.ConfigurationLimitExceeded
                    ? "account_payload_invalid"
                    : "account_outcome_uncertain");
        }
    }
}
