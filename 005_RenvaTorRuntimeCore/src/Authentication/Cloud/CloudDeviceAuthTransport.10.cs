using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    public async Task<CloudAuthResult<CloudAccessGrant>> SwitchOrganizationAsync(
        CloudAccessGrant prior, CloudRequestCancellation cancellation, Guid targetOrganizationId)
    {
        CloudAuthResult<CloudAccessGrant> result = await SendAsync<CloudAccessGrant>(
            cancellation,
            "/api/auth/device/organization",
            new { targetOrganizationId },
            prior.AccessToken,
            () => new CloudAuthResult<CloudAccessGrant>(
                CloudAuthDisposition.Unavailable,
                null,
                "cloud_organization_switch_unavailable"),
            (status, bytes) =>
            {
                // A non-OK status never parses a grant. The refusal decides the result on its own.
                if (status != HttpStatusCode.OK)
                    return OrganizationSwitchRefusal(status, bytes);
                using JsonDocument document = CloudAuthProtocol.Document(bytes);
                CloudAccessGrant grant = CloudAuthProtocol.Grant(
                    document.RootElement,
                    origin,
                    nodeId);
                // The switch may keep this exact live session only while the organization stays
                // the same; a move to another organization must name a new session.
                if (grant.Stored.Identity.UserId != prior.Stored.Identity.UserId
                    || grant.Stored.Identity.Email != prior.Stored.Identity.Email
                    || grant.Stored.Identity.OrganizationId != targetOrganizationId
                    || targetOrganizationId != prior.Stored.Identity.OrganizationId
                        && grant.Stored.SessionId == prior.Stored.SessionId)
                {
                    // This throw is caught in SendAsync as a refused payload while the status is
                    // OK. It therefore comes back as InvalidPayload, which the caller turns into
                    // Uncertain rather than Unavailable.
                    throw CloudAuthProtocol.Invalid();
                }
                return new CloudAuthResult<CloudAccessGrant>(
                    CloudAuthDisposition.Granted,
                    grant);
            },
            uncertainRefusals: true,
            method: null,
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: prior.Stored.SessionProof).ConfigureAwait(false);
        // Only an OK answer can reach here as InvalidPayload, because a refused non-OK body
        // already became the unavailable result inside SendAsync. The cloud may have switched the
        // organization before the grant failed the identity checks, so the result is reported as
        // uncertain rather than as a bad payload.
        return result.Disposition == CloudAuthDisposition.InvalidPayload
            ? new CloudAuthResult<CloudAccessGrant>(
                CloudAuthDisposition.Uncertain,
                null,
                "cloud_organization_switch_uncertain")
            : result;
    }

    internal async Task<CloudAuthResult<CloudMeasurementBatchReceipt>> RecordMeasurementsAsync(
        CloudAccessGrant grant, CloudRequestCancellation cancellation,
        IReadOnlyList<CloudBlockMeasurement> measurements)
    {
        // A longer list is divided into consecutive windows of at most 480 rows, posted in order,
        // each under the same cancellation and the same bearer.
        string route = "/api/measurements";
        long attempted = 0;
        long received = 0;
        // Sorted ordinal sets drop type names repeated across windows and give the joined strings
        // a stable order.
        var measured = new SortedSet<string>(StringComparer.Ordinal);
        var missing = new SortedSet<string>(StringComparer.Ordinal);
        // An empty list sends nothing and returns Observed with zero received and empty type
        // lists.
        for (int offset = 0; offset < measurements.Count;)
        {
            // Windows are taken in order from the front. For example, 1000 rows are sent as
            // windows of 480, 480 and 40.
            int count = Math.Min(480, measurements.Count - offset);
            // The list and offset are copied into locals so the row lambda reads fixed values for
            // this window.
            var window = measurements;
            int start = offset;
            object rows = Enumerable.Range(0, count)
                .Select(index => CloudMeasurementRequestRow(window[start + index]))
                .ToArray();
            var body = new Dictionary<string, object> { ["measurements"] = rows };
            var result = await SendAsync<CloudBlockMeasurementReceipt>(
                cancellation,
                route,
                body,
                grant.AccessToken,
                () => new CloudAuthResult<CloudBlockMeasurementReceipt>(
                    CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
                (status, bytes) => status switch
                {
                    HttpStatusCode.OK => new CloudAuthResult<CloudBlockMeasurementReceipt>(
                        CloudAuthDisposition.Observed, ParseMeasurementRecorded(bytes), null),
                    // 400 is the whole-batch refusal: a body naming a reason is Rejected; an
                    // unrecognised 400 body falls back to the catalogue refusal.
                    HttpStatusCode.BadRequest => ParseMeasurementRefusal(bytes, "measurement_invalid")
                        is { } refused
                        ? new CloudAuthResult<CloudBlockMeasurementReceipt>(
                            CloudAuthDisposition.Rejected, refused, refused.Reason)
                        : CatalogRefusal<CloudBlockMeasurementReceipt>(status, uncertainRefusals: false),
                    HttpStatusCode.NotFound => ParseMeasurementRefusal(bytes, "block_not_found")
                        is { } unfindable
                        ? new CloudAuthResult<CloudBlockMeasurementReceipt>(
                            CloudAuthDisposition.Rejected, unfindable, unfindable.Reason)
                        : CatalogRefusal<CloudBlockMeasurementReceipt>(status, uncertainRefusals: true),
                    // Any other answer after the bytes were sent: the cloud may have recorded
                    // part of the window.
                    _ => CatalogRefusal<CloudBlockMeasurementReceipt>(status, uncertainRefusals: true),
                },
                uncertainRefusals: true,
                method: HttpMethod.Post,
                maximumResponseBytes: MaximumDriverUsageBatchBytes).ConfigureAwait(false);
            // The loop stops at the first window that is not Observed. Windows already posted stay
            // recorded by the cloud, yet no partial totals are returned. A retry of the whole list
            // would therefore resend those windows.
            if (result.Disposition != CloudAuthDisposition.Observed)
                return new CloudAuthResult<CloudMeasurementBatchReceipt>(result.Disposition, null, result.Reason);
            // The count of rows actually sent accumulates here. It is compared with the cloud's
            // own count once every window has been posted.
            attempted += count;
            // Received can be read without a null check only because the Observed branch above is
            // the one that carries a parsed receipt.
            received += result.Value!.Received;
            measured.UnionWith(result.Value.TypesMeasured);
            missing.UnionWith(result.Value.TypesMissing);
            offset += count;
        }
        // A receipt naming fewer or more rows than were sent is rejected outright.
        if (received != attempted)
        {
            return new CloudAuthResult<CloudMeasurementBatchReceipt>(
                CloudAuthDisposition.Rejected, null, "cloud_auth_payload_invalid");
        }
        return new CloudAuthResult<CloudMeasurementBatchReceipt>(
            CloudAuthDisposition.Observed,
            new CloudMeasurementBatchReceipt(
                string.Join(",", measured), string.Join(",", missing), 0, true, null, received, 0, 0, 0));
    }

    internal async Task<CloudAuthResult<CloudPanelDecisionReceipt>> ActOnPanelItemAsync(
        CloudAccessGrant grant, CloudRequestCancellation cancellation,
        CloudPanelDecisionRequest request)
    {
        // No organization or subject id travels: the cloud resolves the item from the
        // authenticated identity alone.
        object body = new { itemId = request.ItemId, tag = request.Tag, action = request.Action };
        return await SendAsync<CloudPanelDecisionReceipt>(
            cancellation,
            "/api/rc/roles/" + request.RoleKey + "/decisions/" + request.Decision,
            body,
            grant.AccessToken,
            DecodeDecisionReceipt,
            (status, bytes) =>
            {
                switch (status)
                {
                    // Both 200 and 201 count as an observed decision and parse the same way.
                    case HttpStatusCode.OK:
                    case HttpStatusCode.Created:
                        return new CloudAuthResult<CloudPanelDecisionReceipt>(
                            CloudAuthDisposition.Observed,
                            ParseDecisionReceipt(bytes, request.ItemId, request.Tag),
                            null);
                    // 400 Bad Request means the cloud understood and refused; the refused
                    // subject is named back with the refusal words.
                    case HttpStatusCode.BadRequest:
                        // A rejected decision echoes the item and tag from the request with an
                        // empty third field. The cloud named no subject of its own, so the receipt
                        // cannot come from a parsed body.
                        return new CloudAuthResult<CloudPanelDecisionReceipt>(
                            CloudAuthDisposition.Rejected,
                            new CloudPanelDecisionReceipt(
                                request.ItemId, request.Tag, string.Empty,
                                false, null, RefusalWords(bytes)),
                            "cloud_panel_rejected");
                    // Any other status is treated as possibly applied, since uncertain refusals
                    // are on.
                    default:
                        return CatalogRefusal<CloudPanelDecisionReceipt>(
                            status, uncertainRefusals: true);
                }
            },
            uncertainRefusals: true,
            method: null,
            maximumResponseBytes: MaximumDriverUsageBatchBytes).ConfigureAwait(false);
    }

    internal async Task<CloudAuthResult<CloudMelrarenTurn>> ConverseWithMelrarenAsync(
        CloudAccessGrant grant, CloudRequestCancellation cancellation,
        CloudMelrarenConversationRequest request)
    {
        // A first turn sends no conversation identifier; a later turn carries the one the
        // cloud returned.
        object body = request.ConversationId is { } conversationId
            ? new { message = request.Message, conversationId, prior = request.Prior }
            : new { message = request.Message, prior = request.Prior };
        return await SendAsync<CloudMelrarenTurn>(
            cancellation,
            "/api/rc/melraren/turn",
            body,
            grant.AccessToken,
            () => new CloudAuthResult<CloudMelrarenTurn>(
                CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status switch
            {
                // The ask spends the cloud's AI budget, so even a refused ask is not safe to
                // replay blind: the cloud may already have spent.
                HttpStatusCode.OK => new CloudAuthResult<CloudMelrarenTurn>(
                    CloudAuthDisposition.Observed, ParseMelrarenTurn(bytes), null),
                HttpStatusCode.BadRequest => new CloudAuthResult<CloudMelrarenTurn>(
                    CloudAuthDisposition.Rejected,
                    new CloudMelrarenTurn(Guid.Empty, string.Empty, null, 0m, RefusalWords(bytes)),
                    "cloud_melraren_rejected"),
                _ => CatalogRefusal<CloudMelrarenTurn>(status, uncertainRefusals: true),
            },
            uncertainRefusals: true,
            method: null,
            maximumResponseBytes: MaximumDriverUsageBatchBytes).ConfigureAwait(false);
    }

    private async Task<CloudAuthResult<T>> SendAsync<T>(
        CloudRequestCancellation use,
        string path,
        object? body,
        string? bearer,
        Func<CloudAuthResult<T>> unknown,
        Func<HttpStatusCode, ReadOnlyMemory<byte>, CloudAuthResult<T>> parse,
        bool uncertainRefusals,
        HttpMethod? method,
        int maximumResponseBytes,
        string? sessionProof = null,
        string? accept = null,
        Action<HttpResponseHeaders>? observeHeaders = null)
        where T : class
    {
        HttpRequestMessage? request = null;
        HttpResponseMessage? response = null;
        bool cleanupFailed = false;
        CloudAuthResult<T> result;
        try
        {
            // A cancellation raised here, before anything is sent, lands in the general catch and
            // yields the caller's unknown result. It is not rethrown.
            use.Token.ThrowIfCancellationRequested();
            // A null method means POST, so every caller passing null posts.
            request = new HttpRequestMessage(method ?? HttpMethod.Post, new Uri(origin, path));
            if (body is not null)
            {
                // The body is serialized once into a byte array, so the content length is known
                // when the request is sent.
                request.Content = new ByteArrayContent(JsonSerializer.SerializeToUtf8Bytes(body));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            if (bearer is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // The live session's verifier travels beside the bearer when one is given.
            if (sessionProof is not null)
                request.Headers.Add("X-Rsp-Device-Session-Proof", sessionProof);
            if (accept is not null)
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            // Reading only the headers first lets the declared length be checked against the cap
            // before any body bytes are buffered.
            response = await client.SendAsync(
                request,
                HttpCompletionOption.ResponseHeadersRead,
                use.Token).ConfigureAwait(false);
            observeHeaders?.Invoke(response.Headers);
            // A declared body beyond the cap is refused before any of it is read.
            if (response.Content.Headers.ContentLength is { } declared
                && declared > maximumResponseBytes)
                throw CloudAuthProtocol.Invalid(
                    $"response_over_cap bytes={declared} cap={maximumResponseBytes}");
            // A ByteArrayContent body is already in memory, so copying it can block only the caller.
            // Every other body's copy stays bound to the request's own cancellation.
            CancellationToken copyCancellation = response.Content is ByteArrayContent
                ? CancellationToken.None
                : use.Token;
            // A body with no declared length that runs past the cap throws HttpRequestException
            // with ConfigurationLimitExceeded. That exception is handled by the second catch
            // below.
            await response.Content.LoadIntoBufferAsync(
                maximumResponseBytes,
                copyCancellation).ConfigureAwait(false);
            // The body is fully buffered at this point, so the read no longer needs the request's
            // token.
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(CancellationToken.None)
                .ConfigureAwait(false);
            result = parse(response.StatusCode, bytes);
            // Only non-OK answers are traced. Successful exchanges leave no trace line.
            if (response.StatusCode is not HttpStatusCode.OK)
                RuntimeTrace.Write($"cloud {path} answered HTTP {(int)response.StatusCode} -> {result.Disposition} {result.Reason ?? "-"}");
        }
        catch (CloudAuthException exception)
            when (exception.Reason == "cloud_auth_payload_invalid")
        {
            // A body the contract refused is traced locally; under uncertain refusals a non-OK
            // answer becomes unknown, any other keeps the invalid payload.
            RuntimeTrace.Write($"cloud {path} answered HTTP {(int?)response?.StatusCode ?? 0} with a payload the contract refused"
                + (exception.Detail is null ? "" : ": " + RuntimeTrace.Bounded(exception.Detail)));
            // When uncertain refusals are on, a refused body on a non-OK status becomes the
            // caller's unknown result. Only an OK answer, or a call with them off, keeps
            // InvalidPayload and its detail.
            result = uncertainRefusals && response?.StatusCode != HttpStatusCode.OK
                ? unknown()
                : new CloudAuthResult<T>(CloudAuthDisposition.InvalidPayload, null, exception.Reason) { Detail = exception.Detail };
        }
        catch (HttpRequestException exception)
            when (exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded)
        {
            RuntimeTrace.Write($"cloud {path} answered HTTP {(int?)response?.StatusCode ?? 0}"
                + " beyond the response limit");
            // This applies the same split as the refused-payload case. A body that outgrew the
            // buffer cap is unknown on non-OK and invalid on OK.
            result = uncertainRefusals && response?.StatusCode != HttpStatusCode.OK
                ? unknown()
                : new CloudAuthResult<T>(CloudAuthDisposition.InvalidPayload, null, "cloud_auth_payload_invalid");
        }
        catch (Exception exception)
        {
            // A transport failure leaves the outcome unknown; its text is bounded before it is traced.
            RuntimeTrace.Write($"cloud {path} failed before an answer: {exception.GetType().Name}: {RuntimeTrace.Bounded(exception.Message)}"
                + (exception.InnerException is { } inner
                    ? " <- " + inner.GetType().Name + ": " + RuntimeTrace.Bounded(inner.Message)
                    : ""));
            // Any failure not handled above, cancellation included, becomes the caller's unknown
            // result. Callers therefore see no exception from the send itself.
            result = unknown();
        }

        try
        {
            response?.Dispose();
        }
        catch { cleanupFailed = true; }
        try
        {
            request?.Dispose();
        }
        catch { cleanupFailed = true; }

        // If either Dispose throws, the disposition is forced to Uncertain even when the request
        // succeeded. The parsed value is still passed on, so a caller must not treat a value as
        // proof of Granted or Observed.
        return cleanupFailed
            ? new CloudAuthResult<T>(CloudAuthDisposition.Uncertain, result.Value, "cloud_auth_cleanup_failed")
            : result;
    }
}
