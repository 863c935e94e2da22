/*
 * Sends the device's authenticated calls to the cloud over HTTP and turns each answer into a
 * CloudAuthResult with a disposition. Each entry method builds a route and body, then hands
 * SendAsync two delegates: one that yields the result for an unknown outcome, and one that maps
 * the status code and body bytes to a result. SendAsync builds the request, enforces the response
 * size cap, buffers the body, runs the mapper, and turns payload, limit and transport failures
 * into results rather than exceptions. It then disposes the response and request. The measurement,
 * turn and rulebook calls check the grant with ValidateOrganizationGrant and run through Admit
 * with the caller's token; the organization switch takes a CloudRequestCancellation directly. The
 * shared fields origin, nodeId and client supply the base address, the node used to read grants,
 * and the HTTP sender.
 */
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
    /// <summary>
    /// Exchanges the prior grant for one scoped to targetOrganizationId. It sends the prior access
    /// token and session proof with a POST, because a null method falls back to POST in SendAsync.
    /// A call that never gets an answer reads as Unavailable.
    /// </summary>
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
                // Every non-OK status is mapped by OrganizationSwitchRefusal, so the identity
                // checks below run only on an OK body.
                if (status != HttpStatusCode.OK)
                    return OrganizationSwitchRefusal(status, bytes);
                using JsonDocument document = CloudAuthProtocol.Document(bytes);
                // The new grant is read against this transport's own origin and nodeId, and its
                // identity is then compared with the prior grant's.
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
                    // && binds tighter than ||, so the last test is "organization changes and
                    // session is reused". Example: staying in the same organization with the same
                    // session passes, while moving to another organization with the same session
                    // fails. The exception thrown here is handled inside SendAsync's catch blocks.
                    throw CloudAuthProtocol.Invalid();
                }
                // Only a grant for the same user and email, scoped to the target organization,
                // with a new session on any organization change, is Accepted.
                return new CloudAuthResult<CloudAccessGrant>(
                    CloudAuthDisposition.Accepted,
                    grant);
            },
            uncertainRefusals: true,
            method: null,
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: prior.Stored.SessionProof).ConfigureAwait(false);
        // When SendAsync reports InvalidPayload, which can happen on an OK answer whose grant
        // failed the checks above, the result is reported as Uncertain, because the cloud answered
        // OK and the switch may have taken effect.
        return result.Disposition == CloudAuthDisposition.InvalidPayload
            ? new CloudAuthResult<CloudAccessGrant>(
                CloudAuthDisposition.Uncertain,
                null,
                "cloud_organization_switch_uncertain")
            : result;
    }

    /// <summary>
    /// Posts one block measurement as a single-row batch. An unknown outcome is Uncertain rather
    /// than Unavailable, because the write may have landed.
    /// </summary>
    internal Task<CloudAuthResult<CloudBlockMeasurementReceipt>> RecordBlockMeasurementAsync(
        CloudAccessGrant grant, CloudBlockMeasurementRequest request, CancellationToken cancellationToken = default)
    {
        // The grant is validated and a null request is refused before anything is sent.
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(request);
        string route = "/api/measurements";
        // The cloud reads a "measurements" array, so the single row is wrapped in a one-element
        // array.
        var body = new Dictionary<string, object> { ["measurements"] = new[] { CloudMeasurementRequestRow(request) } };
        // A 404 whose body names no reason becomes an uncertain catalogue refusal, while an
        // unreadable 400 becomes a certain one. The response cap used here is the larger batch
        // cap, not the preferences cap.
        return Admit(use => SendAsync<CloudBlockMeasurementReceipt>(
                use,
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
                        : CatalogRefusal<CloudBlockMeasurementReceipt>(status, uncertain: false),
                    HttpStatusCode.NotFound => ParseMeasurementRefusal(bytes, "block_not_found")
                        is { } unfindable
                        ? new CloudAuthResult<CloudBlockMeasurementReceipt>(
                            CloudAuthDisposition.Rejected, unfindable, unfindable.Reason)
                        : CatalogRefusal<CloudBlockMeasurementReceipt>(status, uncertain: true),
                    // Any other answer after the bytes were sent: the cloud may have recorded
                    // the measurement.
                    _ => CatalogRefusal<CloudBlockMeasurementReceipt>(status, uncertain: true),
                },
                uncertainRefusals: true,
                method: HttpMethod.Post,
                maximumResponseBytes: MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>One measurement as the cloud reads it: the block, its length and its stop markers.</summary>
    private static Dictionary<string, object?> CloudMeasurementRequestRow(CloudBlockMeasurementRequest request) => new()
    {
        ["layoutId"] = request.LayoutId.ToString("D"),
        ["blockCellId"] = request.BlockCellId.ToString("D"),
        ["measuredLengthMm"] = request.MeasuredLengthMm,
        ["measuredAtUtc"] = request.MeasuredAtUtc.UtcDateTime.ToString("O", System.Globalization.CultureInfo.InvariantCulture),
        ["device"] = request.Device,
        ["stopMarkers"] = (request.StopMarkers.IsDefault ? [] : request.StopMarkers).Select(marker => new Dictionary<string, object?>
        {
            ["type"] = marker.Type,
            ["parentIndicatorId"] = marker.ParentIndicatorId?.ToString("D"),
            ["distanceMm"] = marker.DistanceMm,
            ["rampMm"] = marker.RampMm,
            ["anchorKind"] = marker.AnchorKind,
            ["end"] = marker.End,
        }).ToArray(),
    };

    /// <summary>
    /// Sends one prompt turn for an existing session. The route gets a POST because the method is
    /// null. Every non-OK status other than 400 is treated as uncertain.
    /// </summary>
    internal Task<CloudAuthResult<CloudMelrarenTurn>> SubmitMelrarenTurnAsync(
        CloudAccessGrant grant, CloudMelrarenTurnRequest request, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(request);
        // An empty session id is refused locally with no request sent.
        if (request.SessionId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        // A default (uninitialised) PromptParameters array is sent as an empty list, so the JSON
        // never carries null for it.
        object body = new
        {
            sessionId = request.SessionId,
            promptTemplateId = request.PromptTemplateId,
            promptVersion = request.PromptVersion,
            openPromptText = request.OpenPromptText,
            promptParameters = request.PromptParameters.IsDefault ? [] : request.PromptParameters,
        };
        // A 400 becomes Rejected with a placeholder turn: an empty id, empty texts and zero cost,
        // with its error taken from RefusalWords. An OK body that fails to parse stays
        // InvalidPayload, because uncertain refusals apply only to non-OK answers.
        return Admit(use => SendAsync<CloudMelrarenTurn>(
            use,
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
                    new CloudMelrarenTurn(Guid.Empty, string.Empty, string.Empty, 0m, RefusalWords(bytes)),
                    "cloud_melraren_rejected"),
                _ => CatalogRefusal<CloudMelrarenTurn>(status, uncertain: true),
            },
            uncertainRefusals: true,
            method: null,
            maximumResponseBytes: MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>The rulebook the cloud keeps for one layout; a layout without one is Unavailable.</summary>
    internal Task<CloudAuthResult<CloudMelrarenRulebook>> GetMelrarenRulebookForLayoutAsync(
        CloudAccessGrant grant, Guid layoutId, CancellationToken cancellationToken = default)
    {
        // The grant is validated first, then an empty layout id is refused locally.
        ValidateOrganizationGrant(grant);
        if (layoutId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        // This is a GET with the layout id in the query and no body. An unknown outcome is
        // Unavailable, and because uncertainRefusals is false, a refused body stays InvalidPayload
        // whatever the status.
        return Admit(use => SendAsync<CloudMelrarenRulebook>(
            use,
            CatalogQuery("/api/rc/melraren/rulebook-for-layout", ("layoutId", layoutId.ToString("D"))),
            null,
            grant.AccessToken,
            () => new CloudAuthResult<CloudMelrarenRulebook>(
                CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) =>
            {
                // Every non-OK status is a certain catalogue refusal, since a read changes nothing
                // in the cloud.
                if (status != HttpStatusCode.OK)
                    return CatalogRefusal<CloudMelrarenRulebook>(status, uncertain: false);
                // Only rulebookId is read from the root object; any other fields in the answer are
                // ignored.
                using var document = CatalogDocument(bytes, 4);
                return new CloudAuthResult<CloudMelrarenRulebook>(
                    CloudAuthDisposition.Observed,
                    new CloudMelrarenRulebook(CatalogGuid(CatalogObject(document.RootElement), "rulebookId")),
                    null);
            },
            uncertainRefusals: false,
            method: HttpMethod.Get,
            maximumResponseBytes: MaximumPreferencesResponseBytes), cancellationToken);
    }

    /// <summary>
    /// Reads a turn from an OK body. turnId, assistantMessage and costUsd are read with the
    /// required readers, and each text is bounded by its own limit. An absent emittedJson becomes
    /// an empty string, while the other optional fields may stay null.
    /// </summary>
    private static CloudMelrarenTurn ParseMelrarenTurn(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var root = CatalogObject(document.RootElement);
        return new CloudMelrarenTurn(
            CatalogGuid(root, "turnId"),
            CatalogText(root, "assistantMessage", 65_536),
            CatalogOptionalText(root, "emittedJson", 1_048_576) ?? string.Empty,
            CatalogDecimal(root, "costUsd"),
            CatalogOptionalText(root, "error", 512),
            CatalogOptionalText(root, "proposalHash", 128),
            CatalogOptionalText(root, "review", 65_536),
            CatalogOptionalText(root, "proposalError", 512));
    }

    /// <summary>The refusal's own words ("error", else "reason"), or null when the body does not read.</summary>
    private static string? RefusalWords(ReadOnlyMemory<byte> bytes)
    {
        // Reading refusal words must not turn a 400 into a failure, so a body that cannot be read
        // yields null words and the caller still reports Rejected.
        try
        {
            using var document = CatalogDocument(bytes, 4);
            var root = CatalogObject(document.RootElement);
            // "error" wins when both fields are present; "reason" is read only when "error" is
            // absent.
            return CatalogOptionalText(root, "error", 512) ?? CatalogOptionalText(root, "reason", 512);
        }
        catch (CloudAuthException)
        {
            return null;
        }
    }

    /// <summary>
    /// The single send path for every call in the class. A null method means POST. Only a
    /// CloudAuthException with the payload-invalid reason, or an HttpRequestException for a
    /// configuration limit, is told apart from other failures. Every other exception, cancellation
    /// included, ends in unknown() rather than propagating.
    /// </summary>
    private async Task<CloudAuthResult<T>> SendAsync<T>(
        CloudRequestCancellation use,
        string path,
        object? body,
        string? bearer,
        Func<CloudAuthResult<T>> unknown,
        Func<HttpStatusCode, ReadOnlyMemory<byte>, CloudAuthResult<T>> parse,
        bool uncertainRefusals = false,
        HttpMethod? method = null,
        int maximumResponseBytes = MaximumDriverUsageBatchBytes,
        string? sessionProof = null,
        string? accept = null,
        Action<HttpResponseHeaders>? observeHeaders = null)
        where T : class
    {
        // The request and response are kept outside the try so they can be disposed after any
        // outcome, and so the catch blocks can read the status code.
        HttpRequestMessage? request = null;
        HttpResponseMessage? response = null;
        bool cleanupFailed = false;
        CloudAuthResult<T> result;
        try
        {
            // A request cancelled before it starts is caught below and reported as unknown, with
            // nothing sent.
            use.Token.ThrowIfCancellationRequested();
            // A path beginning with "/" replaces any path on origin, so routes are always rooted
            // at the host.
            request = new HttpRequestMessage(method ?? HttpMethod.Post, new Uri(origin, path));
            if (body is not null)
            {
                // A RawJson body is sent as its UTF-8 bytes unchanged; any other object is
                // serialised with the default JSON options.
                request.Content = new ByteArrayContent(body is RawJson raw ? raw.Utf8 : JsonSerializer.SerializeToUtf8Bytes(body));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            if (bearer is not null)
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            // The live session's verifier travels beside the bearer when one is given.
            if (sessionProof is not null)
                request.Headers.Add("X-Rsp-Device-Session-Proof", sessionProof);
            if (accept is not null)
                request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue(accept));
            // ResponseHeadersRead returns once the headers arrive, so the declared length can be
            // checked before the body is read.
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
            // A body without a declared length that grows past the cap while buffering surfaces as
            // the ConfigurationLimitExceeded request error handled below.
            await response.Content.LoadIntoBufferAsync(
                maximumResponseBytes,
                copyCancellation).ConfigureAwait(false);
            // The body is already buffered at this point, so reading it needs no cancellation
            // token.
            byte[] bytes = await response.Content.ReadAsByteArrayAsync(CancellationToken.None)
                .ConfigureAwait(false);
            // The mapper may throw, for example through CloudAuthProtocol.Invalid, and the catch
            // blocks below turn that into a result.
            result = parse(response.StatusCode, bytes);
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
            // Example: with uncertainRefusals set, a 404 with a bad body yields unknown(), while
            // an OK with a bad body yields InvalidPayload. When no response arrived, the status is
            // null, which also counts as non-OK.
            result = uncertainRefusals && response?.StatusCode != HttpStatusCode.OK
                ? unknown()
                : new CloudAuthResult<T>(CloudAuthDisposition.InvalidPayload, null, exception.Reason) { Detail = exception.Detail };
        }
        catch (HttpRequestException exception)
            when (exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded)
        {
            // An over-cap body is traced with its status, or 0 when no response was recorded.
            RuntimeTrace.Write($"cloud {path} answered HTTP {(int?)response?.StatusCode ?? 0}"
                + " beyond the response limit");
            // Same split as the payload case: a non-OK answer under uncertain refusals is unknown,
            // and anything else is InvalidPayload with the payload-invalid reason.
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
            // This also covers timeouts, cancellation, and any other exception from the mapper.
            result = unknown();
        }

        // Each disposal is guarded on its own, so a throw from the response still lets the request
        // be disposed.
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

        // A failed cleanup keeps any parsed value but marks the call Uncertain with the cleanup
        // reason, replacing the earlier disposition.
        return cleanupFailed
            ? new CloudAuthResult<T>(CloudAuthDisposition.Uncertain, result.Value, "cloud_auth_cleanup_failed")
            : result;
    }
}
