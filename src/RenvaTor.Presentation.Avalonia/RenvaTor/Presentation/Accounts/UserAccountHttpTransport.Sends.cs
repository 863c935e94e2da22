/*
 * Sends many backend calls through one generic sender, with each caller supplying a failure
 * factory and a reply reader. SendDocumentAsync runs the shared sequence in order: it checks for
 * cancellation, fetches the bearer and checks it against the client's base address, builds the
 * request, and drops the token on a 401. It then checks the declared length and media type, reads
 * into a buffer capped at MaximumDocumentBytes, parses the JSON and hands an object root to the
 * reader. Most public methods pick GET or POST and the route from their arguments, then pass Bind,
 * Payload or a composed reader to shape the reply. Transport, parse and binding failures come back
 * as values built by the caller's failure delegate, while cancellation is not caught and
 * propagates.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>
/// The backend calls the client pieces make whose sending code stands in no other piece. Each
/// goes to its route of the backend (the Runtime*Routes of the host) through
/// <see cref="SendDocumentAsync{T}"/>: a paired bearer for this backend only, a bounded JSON reply,
/// and a reply whose success contradicts the status code read as account_payload_invalid.
/// </summary>
internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// The byte cap is shared with UserAccountClient and is used twice below: once against the
    /// declared Content-Length, and again as the buffering limit that bounds replies sent without a
    /// length.
    /// </summary>
    private const long MaximumDocumentBytes = UserAccountClient.MaximumResponseBytes;

    /// <summary>
    /// failure turns a reason string into the caller's result type, and read maps an object root to
    /// a result or returns null to mark the reply unusable. The class constraint on T is what lets
    /// null carry that meaning.
    /// </summary>
    private async Task<T> SendDocumentAsync<T>(HttpMethod method, string path, object? body,
        Func<string, T> failure, Func<JsonElement, T?> read, CancellationToken cancellationToken)
        where T : class
    {
        try
        {
            // Cancellation is checked before the token fetch and again after it. A cancel that
            // arrives while the token is being fetched therefore ends the call before any request
            // leaves.
            cancellationToken.ThrowIfCancellationRequested();
            var attempt = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = attempt.Token;
            // A missing token, or one obtained for a different base address, is reported as
            // unpaired and nothing is sent. This way the bearer only ever goes to the host it was
            // issued for.
            if (bearer is null || !attempt.IsFor(httpClient.BaseAddress))
                return failure("account_unpaired");
            using var request = new HttpRequestMessage(method, path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            // A body is attached whenever one is given. A POST without one still carries an empty
            // JSON object, so the route always receives JSON, while a GET with no body sends no
            // content at all.
            if (body is not null || method == HttpMethod.Post)
            {
                // The body is serialized by its runtime type with the shared AccountProtocol.Json
                // options. This covers both anonymous objects such as new { port } and the
                // string-keyed dictionary built for files calls.
                request.Content = new ByteArrayContent(body is null ? "{}"u8.ToArray()
                    : JsonSerializer.SerializeToUtf8Bytes(body, body.GetType(), AccountProtocol.Json));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json");
            }
            // ResponseHeadersRead returns as soon as the headers arrive, so the status, length and
            // media type are checked before any body is read. The request and the response are
            // both disposed when the method exits.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead,
                cancellationToken).ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // The rejected token is dropped so that the next call asks the provider again. The
                // caller sees the same unpaired reason it would get with no token.
                tokenProvider.InvalidateRejectedToken(bearer);
                return failure("account_unpaired");
            }
            // A reply with no Content-Length passes this test, because comparing a null length
            // with the cap is false. Such a reply is bounded by the buffer cap on the next step
            // instead.
            if (response.Content.Headers.ContentLength > MaximumDocumentBytes ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
                return failure("account_payload_invalid");
            // Buffering past the cap raises HttpRequestException with ConfigurationLimitExceeded,
            // which the catch below maps to account_payload_invalid.
            await response.Content.LoadIntoBufferAsync(MaximumDocumentBytes, cancellationToken)
                .ConfigureAwait(false);
            var bytes = await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false);
            // MaxDepth 64 bounds nesting. Deeper input throws JsonException, which is reported as
            // account_payload_invalid.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 64 });
            cancellationToken.ThrowIfCancellationRequested();
            // Only an object root reaches the reader. An array, string, number or null root yields
            // null here, and therefore the invalid-payload failure.
            var result = document.RootElement.ValueKind == JsonValueKind.Object
                ? read(document.RootElement) : null;
            // Operator precedence reads this as "null, or (not 2xx and claims success)". For
            // example, a 409 whose body says success is rejected, but a 409 whose body reports a
            // failure is returned to the caller as the result.
            return result is null || !response.IsSuccessStatusCode && SuccessOf(result)
                ? failure("account_payload_invalid") : result;
        }
        catch (JsonException) { return failure("account_payload_invalid"); }
        catch (NotSupportedException) { return failure("account_payload_invalid"); }
        catch (HttpRequestException exception)
        {
            // Breaking the buffer cap counts as a bad payload. Any other transport failure may
            // have happened after the server acted, so it is reported as uncertain rather than
            // failed.
            return failure(exception.HttpRequestError is HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid" : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Binds the whole object root with the shared protocol options. A member whose JSON type does
    /// not fit the target throws JsonException, which SendDocumentAsync maps to
    /// account_payload_invalid.
    /// </summary>
    private static T? Bind<T>(JsonElement root) where T : class =>
        root.Deserialize<T>(AccountProtocol.Json);

    // A files-family reply: ReadFiles checks success, account and files; the payload member named
    // by the caller is then bound on its own (null stays null).
    private static TPayload? Payload<TPayload>(JsonElement root, string name) where TPayload : class =>
        root.TryGetProperty(name, out var value) && value.ValueKind != JsonValueKind.Null
            ? value.Deserialize<TPayload>(AccountProtocol.Json) : null;

    /// <summary>GET /api/v1/organization-files, or a POST of the file action's fields.</summary>
    internal Task<OrganizationFilesResult> SendFilesAsync(string path, Guid? organizationId, Guid? mountId,
        Guid? layoutId, CancellationToken cancellationToken, string? sourcePath = null,
        long? expectedCatalogRevision = null)
    {
        // Ordinal keys keep the member names exact. Only the values actually supplied are added,
        // so an absent identifier is left out of the JSON instead of being sent as null.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal);
        if (organizationId is { } organization) body["organizationId"] = organization;
        if (mountId is { } mount) body["mountId"] = mount;
        if (layoutId is { } layout) body["layoutId"] = layout;
        if (sourcePath is not null) body["sourcePath"] = sourcePath;
        // expectedCatalogRevision is written only for the import route. On any other path it is
        // ignored even when supplied.
        if (expectedCatalogRevision is { } revision && path == "/api/v1/organization-files/import")
            body["expectedCatalogRevision"] = revision;
        // The plain listing route is a GET with no body. Every other path POSTs the dictionary,
        // and an empty dictionary still serializes as {}.
        return SendDocumentAsync(path == "/api/v1/organization-files" ? HttpMethod.Get : HttpMethod.Post,
            path, path == "/api/v1/organization-files" ? null : body, FilesFailure,
            root => ReadFiles(root), cancellationToken);
    }

    /// <summary>
    /// Without a save payload, the read route is posted with the read object. With one, the save
    /// route is posted with save and read is not sent. The is var pattern always matches, so it
    /// only names the ReadFiles result, and the measurements member is then bound on its own.
    /// </summary>
    internal Task<TrackMeasurementsResult> SendMeasurementsAsync(object read, object? save,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, save is null
                ? "/api/v1/organization-files/track-measurements/read"
                : "/api/v1/organization-files/track-measurements/save", save ?? read, MeasurementsFailure,
            root => ReadFiles(root, measurements: true) is var files
                ? new TrackMeasurementsResult(files.Success, files.Account, files.Files,
                    Payload<TrackMeasurementsSnapshot>(root, "measurements"), files.ErrorMessage)
                : null, cancellationToken);

    /// <summary>
    /// Uses the same read-or-save choice as track measurements. The snapshot is taken from the
    /// catalog member.
    /// </summary>
    internal Task<HardwareConnectionsResult> SendHardwareConnectionsAsync(object read, object? save,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, save is null
                ? "/api/v1/organization-files/hardware-connections/read"
                : "/api/v1/organization-files/hardware-connections/save", save ?? read, HardwareConnectionsFailure,
            root => ReadFiles(root, hardwareConnections: true) is var files
                ? new HardwareConnectionsResult(files.Success, files.Account, files.Files,
                    Payload<HardwareConnectionsSnapshot>(root, "catalog"), files.ErrorMessage)
                : null, cancellationToken);

    /// <summary>
    /// Routes take precedence in the order save, select, read. If both save and select are given,
    /// only save is sent, and the select object is dropped.
    /// </summary>
    internal Task<LocomotiveSpeedProfilesResult> SendLocomotiveSpeedProfilesAsync(object read, object? save,
        object? select, CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, save is not null
                ? "/api/v1/organization-files/locomotive-speed-profiles/save"
                : select is not null
                    ? "/api/v1/organization-files/locomotive-speed-profiles/select"
                    : "/api/v1/organization-files/locomotive-speed-profiles/read",
            save ?? select ?? read, LocomotiveSpeedProfilesFailure,
            root => ReadFiles(root, speedProfiles: true) is var files
                ? new LocomotiveSpeedProfilesResult(files.Success, files.Account, files.Files,
                    Payload<LocomotiveSpeedProfilesSnapshot>(root, "profiles"), files.ErrorMessage)
                : null, cancellationToken);

    /// <summary>
    /// The caller chooses the route. The reply carries two separate payloads, calibration and
    /// profiles, and each stays null when its member is absent or null.
    /// </summary>
    internal Task<SensorCalibrationResult> SendSensorCalibrationAsync(string path, object intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, path, intent, SensorCalibrationFailure,
            root => ReadFiles(root, sensorCalibration: true) is var files
                ? new SensorCalibrationResult(files.Success, files.Account, files.Files,
                    Payload<SensorCalibrationSnapshot>(root, "calibration"),
                    Payload<LocomotiveSpeedProfilesSnapshot>(root, "profiles"), files.ErrorMessage)
                : null, cancellationToken);

    /// <summary>
    /// The whole reply binds to HardwareRuntimeResult. A failure result carries no payload, only
    /// the reason.
    /// </summary>
    internal Task<HardwareRuntimeResult> SendHardwareRuntimeAsync(string path, object intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, path, intent,
            reason => new HardwareRuntimeResult(false, null, reason), Bind<HardwareRuntimeResult>,
            cancellationToken);

    /// <summary>
    /// Reading layout feedback is still a POST, because the intent travels in the body.
    /// </summary>
    internal Task<HardwareLayoutFeedbackResult> ReadHardwareLayoutFeedbackAsync(object intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, "/api/v1/organization-files/hardware-runtime/layout-feedback/read",
            intent, UserAccountClient.HardwareLayoutFeedbackFailure, Bind<HardwareLayoutFeedbackResult>,
            cancellationToken);

    /// <summary>
    /// start chooses between launching an inventory and polling its status. Both calls POST the
    /// same request object.
    /// </summary>
    internal Task<LocoNetInventoryResult> SendConnectionInventoryAsync(object request, bool start,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, start
                ? "/api/v1/organization-files/hardware-runtime/loconet-inventory"
                : "/api/v1/organization-files/hardware-runtime/loconet-inventory/status",
            request, LocoNetInventoryFailure, Bind<LocoNetInventoryResult>, cancellationToken);

    /// <summary>
    /// Starting POSTs the port inside a JSON object. Polling is a GET with the port escaped into
    /// the query string, so a port name containing spaces or slashes does not change the URL's
    /// path.
    /// </summary>
    internal Task<LocoNetInventoryResult> SendLocoNetInventoryAsync(string port, bool start,
        CancellationToken cancellationToken) =>
        start
            ? SendDocumentAsync(HttpMethod.Post, "/api/v1/hardware/detect/loconet-inventory",
                new { port }, LocoNetInventoryFailure, Bind<LocoNetInventoryResult>, cancellationToken)
            : SendDocumentAsync(HttpMethod.Get,
                "/api/v1/hardware/detect/loconet-inventory/status?port=" + Uri.EscapeDataString(port),
                null, LocoNetInventoryFailure, Bind<LocoNetInventoryResult>, cancellationToken);

    /// <summary>
    /// Only the status route is a GET. Other paths POST either a {system} object or, when no system
    /// is given, the {} default that SendDocumentAsync sends for a bodiless POST.
    /// </summary>
    internal Task<HardwareDetectionResult> SendHardwareDetectionAsync(string path,
        CancellationToken cancellationToken, string? system = null) =>
        SendDocumentAsync(path == "/api/v1/hardware/detect/status" ? HttpMethod.Get : HttpMethod.Post, path,
            system is null ? null : new { system }, HardwareDetectionFailure, Bind<HardwareDetectionResult>,
            cancellationToken);

    /// <summary>
    /// The status poll puts the session id in the query string using the D format: hyphenated
    /// digits with no braces. Other paths POST the request, and a null request still sends {}.
    /// </summary>
    internal Task<HardwareLearnResult> SendHardwareLearnAsync(string path, object? request,
        Guid learnSessionId, CancellationToken cancellationToken) =>
        path == "/api/v1/hardware/learn/status"
            ? SendDocumentAsync(HttpMethod.Get, $"{path}?learn_session_id={learnSessionId:D}", null,
                HardwareLearnFailure, Bind<HardwareLearnResult>, cancellationToken)
            : SendDocumentAsync(HttpMethod.Post, path, request, HardwareLearnFailure,
                Bind<HardwareLearnResult>, cancellationToken);

    /// <summary>
    /// The caller supplies both the store route and the request, and the whole reply is bound
    /// directly.
    /// </summary>
    internal Task<HardwareLearnStoreResult> SendHardwareLearnStoreAsync(string path, object request,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, path, request, HardwareLearnStoreFailure,
            Bind<HardwareLearnStoreResult>, cancellationToken);

    /// <summary>
    /// Posts to a fixed route under the operate package and binds the whole reply to the roster
    /// result.
    /// </summary>
    internal Task<HardwareLearnRosterResult> SendHardwareLearnRosterAsync(object request,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, "/api/v1/operate/package/hardware-learn/roster", request,
            HardwareLearnRosterFailure, Bind<HardwareLearnRosterResult>, cancellationToken);

    /// <summary>
    /// Follows the same pattern as the roster call, on the fixed unplaced route.
    /// </summary>
    internal Task<HardwareLearnUnplacedResult> SendHardwareLearnUnplacedAsync(object request,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, "/api/v1/operate/package/hardware-learn/unplaced", request,
            HardwareLearnUnplacedFailure, Bind<HardwareLearnUnplacedResult>, cancellationToken);

    /// <summary>
    /// A bodiless GET whose reply binds directly to DriverUsageStatus.
    /// </summary>
    internal Task<DriverUsageStatus> SendDriverUsageStatusAsync(CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Get, "/api/v1/driver-usage/status", null,
            UserAccountClient.DriverUsageStatusFailure, Bind<DriverUsageStatus>, cancellationToken);

    /// <summary>
    /// Posts the typed export request and binds the whole reply to the export result.
    /// </summary>
    internal Task<DriverUsageExportResult> SendDriverUsageExportAsync(DriverUsageExportRequest request,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, "/api/v1/driver-usage/export", request,
            UserAccountClient.DriverUsageExportFailure, Bind<DriverUsageExportResult>, cancellationToken);

    /// <summary>
    /// Goes through SendNodeCapabilityAsync with a shape check, a binder and an acceptance rule.
    /// The snapshot is accepted only when its Success equals the ok flag and ValidNodeCapability
    /// passes.
    /// </summary>
    internal Task<NodeCapabilitySnapshot> SendNodeCapabilityReadAsync(CancellationToken cancellationToken) =>
        SendNodeCapabilityAsync(HttpMethod.Get, "/api/v1/node/capability", null, NodeCapabilityShape,
            root => Bind<NodeCapabilitySnapshot>(root)!, UserAccountClient.NodeCapabilityFailure,
            (read, ok) => ok == read.Success && ValidNodeCapability(read), read => read, cancellationToken);

    /// <summary>
    /// Posts an empty object. The acceptance rule keeps the receipt when ok holds, or when the
    /// receipt does not claim success.
    /// </summary>
    internal Task<NodeCapabilityReceipt> SendNodeCalibrationRunAsync(CancellationToken cancellationToken) =>
        SendNodeCapabilityAsync(HttpMethod.Post, "/api/v1/node/capability/run", new { },
            root => root.ValueKind == JsonValueKind.Object, root => Bind<NodeCapabilityReceipt>(root)!,
            UserAccountClient.NodeReceiptFailure, (read, ok) => ok || !SuccessOf(read), read => read,
            cancellationToken);

    /// <summary>
    /// Uses the same receipt rule as the calibration run, but posts the caller's report.
    /// </summary>
    internal Task<NodeCapabilityReceipt> SendNodeRenderAsync(object report, CancellationToken cancellationToken) =>
        SendNodeCapabilityAsync(HttpMethod.Post, "/api/v1/node/capability/render", report,
            root => root.ValueKind == JsonValueKind.Object, root => Bind<NodeCapabilityReceipt>(root)!,
            UserAccountClient.NodeReceiptFailure, (read, ok) => ok || !SuccessOf(read), read => read,
            cancellationToken);

    /// <summary>
    /// A root with a state member is bound as the host snapshot and marked successful. Any other
    /// object becomes a failure that carries its reason member when one exists.
    /// </summary>
    internal Task<MicroNodeStatusResult> SendMicroNodeStatusReadAsync(CancellationToken cancellationToken) =>
        SendNodeCapabilityAsync(HttpMethod.Get, "/api/v1/micro-nodes/status", null,
            // The route answers the bare host snapshot, or {reason} when it refuses.
            root => root.ValueKind == JsonValueKind.Object, root => root.TryGetProperty("state", out _)
                ? new MicroNodeStatusResult(true, Bind<RenvaTor.Runtime.Contracts.MicroNodes.MicroNodeHostSnapshot>(root), null)
                : new MicroNodeStatusResult(false, null, root.TryGetProperty("reason", out var reason) ? reason.GetString() : null),
            UserAccountClient.MicroNodeStatusFailure, (read, ok) => ok == read.Success, read => read,
            cancellationToken);

    /// <summary>
    /// The caller picks the dispatch path. The whole reply binds to the result, and a failure
    /// result carries no payload.
    /// </summary>
    internal Task<PhysicalDispatchResult> SendPhysicalDispatchAsync(string path, object intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, path, intent,
            reason => new PhysicalDispatchResult(false, null, reason), Bind<PhysicalDispatchResult>,
            cancellationToken);

    /// <summary>
    /// Formation and freight calls follow the same path-and-bind pattern, each using its failure
    /// factory from UserAccountClient.
    /// </summary>
    internal Task<PhysicalFormationResult> SendPhysicalFormationAsync(string path, object intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, path, intent, UserAccountClient.PhysicalFormationFailure,
            Bind<PhysicalFormationResult>, cancellationToken);

    internal Task<PhysicalFreightResult> SendPhysicalFreightAsync(string path, object intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(HttpMethod.Post, path, intent, UserAccountClient.PhysicalFreightFailure,
            Bind<PhysicalFreightResult>, cancellationToken);

    /// <summary>
    /// The simulation session: GET /api/v1/simulation-session reads it, every other path POSTs the
    /// command; the reply is read by <see cref="ReadSimulation"/>.
    /// </summary>
    internal Task<SimulationSessionResult> SendSimulationAsync(string path, object? intent,
        CancellationToken cancellationToken) =>
        SendDocumentAsync(path == "/api/v1/simulation-session" ? HttpMethod.Get : HttpMethod.Post, path,
            path == "/api/v1/simulation-session" ? null : intent, SimulationFailure,
            root => ReadSimulation(JsonSerializer.SerializeToUtf8Bytes(root)), cancellationToken);
}
