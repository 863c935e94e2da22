/*
 * Reads desktop-sync data from the cloud service for a signed-in device: organization listings,
 * package export jobs, interface preferences and role panel sections. Each request method first
 * checks the grant with ValidateOrganizationGrant. It then gives Admit a delegate that calls
 * SendAsync with a path, an optional JSON body, the grant's access token, a fallback result
 * factory and a handler that maps the HTTP status and response bytes to a CloudAuthResult. The
 * static parsers are strict: a wrong JSON kind, an out-of-range value or a missing required field
 * raises CloudAuthProtocol.Invalid instead of yielding partial data. Refusal bodies are read
 * leniently. Both package calls also take a retry delay from the response headers.
 */
using System.Collections.Immutable;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Turns a JSON array of organization rows into a directory, refusing the whole payload if any
    /// single row is malformed. Duplicate ids, duplicate field names, wrong value kinds and
    /// over-long text all end in the same CloudAuthProtocol.Invalid exception, so a caller never
    /// receives a partial list.
    /// </summary>
    private static CloudOrganizationDirectory ParseOrganizations(ReadOnlyMemory<byte> bytes)
    {
        // Empty input and input over 1 MiB (1,048,576 bytes) are refused before any parsing work
        // is done.
        if (bytes.IsEmpty || bytes.Length > 1024 * 1024)
            throw CloudAuthProtocol.Invalid();

        // Only JsonException is translated here; the CloudAuthException values built by Refused
        // are not JsonException, so they pass through this catch unchanged.
        try
        {
            // MaxDepth 8 makes the parser throw JsonException on deeper nesting, which the catch
            // below turns into the protocol error.
            using var document = JsonDocument.Parse(
                bytes,
                new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;

            // The kind check runs first because GetArrayLength throws on a non-array; the
            // short-circuit keeps that from happening.
            if (root.ValueKind != JsonValueKind.Array
                || root.GetArrayLength() > MaximumOrganizationRows)
                throw CloudAuthProtocol.Invalid();

            // The capacity equals the row count, and MoveToImmutable needs the count to match it
            // exactly. That holds because every row either adds one summary or throws.
            var rows = ImmutableArray.CreateBuilder<UserOrganizationSummary>(
                root.GetArrayLength());
            // Collects ids across all rows so a second row with an id already seen is refused.
            var identifiers = new HashSet<Guid>();
            foreach (var row in root.EnumerateArray())
            {
                if (row.ValueKind != JsonValueKind.Object)
                    throw Refused("<row>", row.ValueKind);

                // JsonDocument keeps repeated property names, so they are rejected here; that way
                // each TryGetProperty below has only one candidate value.
                var names = new HashSet<string>(StringComparer.Ordinal);
                foreach (var field in row.EnumerateObject())
                {
                    // Count exceeds 64 on the 65th distinct name, so at most 64 fields per row are
                    // accepted.
                    if (!names.Add(field.Name) || names.Count > 64)
                        throw Refused(field.Name, field.Value.ValueKind);
                }

                // A missing id leaves a default JsonElement, whose ValueKind is Undefined; it then
                // fails the String check and is logged as Undefined.
                var identifierElement = row.TryGetProperty(
                        "id",
                        out var identifier)
                    ? identifier
                    : default;
                // The "D" format accepts only the 36-character hyphenated form. Guid.Empty is
                // refused, and HashSet.Add returning false refuses a repeated id.
                if (identifierElement.ValueKind != JsonValueKind.String
                    || !Guid.TryParseExact(
                        identifierElement.GetString(),
                        "D",
                        out var organizationId)
                    || organizationId == Guid.Empty
                    || !identifiers.Add(organizationId))
                    throw Refused("id", identifierElement.ValueKind);

                // The name is the one required text field: absent or JSON null yields null here
                // and is refused, while a present but invalid value is already refused inside
                // OrganizationText.
                var name = OrganizationText(row, "name", 256);
                if (name is null)
                    throw Refused("name",
                        row.TryGetProperty("name", out var rejectedName)
                            ? rejectedName.ValueKind
                            : JsonValueKind.Undefined);
                // The logo URL is validated so a malformed value refuses the row, but its text is
                // discarded and not stored in the summary.
                _ = OrganizationText(row, "logoUrl", 2048);

                rows.Add(new UserOrganizationSummary(
                    organizationId,
                    name,
                    OrganizationText(row, "role", 64),
                    OrganizationText(row, "plan", 64),
                    OrganizationBoolean(row, "isHome"),
                    OrganizationBoolean(row, "isPrimary"),
                    OrganizationText(row, "type", 64)));
            }

            // Reaching this point means every row passed, so the builder is full and can be moved
            // without copying.
            return new CloudOrganizationDirectory(rows.MoveToImmutable());
        }
        catch (JsonException)
        {
            throw CloudAuthProtocol.Invalid();
        }
    }

    /// <summary>
    /// Reads an optional text field. Absent or JSON null gives null, and a string passing
    /// CloudAuthProtocol.TextValid with the given maximum is returned. Any other kind, or text
    /// failing validation, is refused with the field name.
    /// </summary>
    private static string? OrganizationText(JsonElement row, string name, int maximum)
    {
        if (!row.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null)
            return null;
        if (value.ValueKind != JsonValueKind.String
            || !CloudAuthProtocol.TextValid(value.GetString(), maximum, false))
            throw Refused(name, value.ValueKind);

        return value.GetString();
    }

    /// <summary>
    /// Reads an optional flag where absent or JSON null counts as false; only true and false
    /// literals are accepted, so "true" as a string or 1 is refused.
    /// </summary>
    private static bool OrganizationBoolean(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null)
            return false;
        if (value.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
            throw Refused(name, value.ValueKind);

        return value.GetBoolean();
    }

    /// <summary>
    /// Logs which field failed and its JSON kind, never its value, and returns the exception for
    /// the caller to throw. The field name comes from the response, so it goes through
    /// RuntimeTrace.Bounded before logging.
    /// </summary>
    private static CloudAuthException Refused(string field, JsonValueKind kind)
    {
        RuntimeTrace.Write(
            $"cloud organization row refused: field '{RuntimeTrace.Bounded(field)}' was {kind}");
        return CloudAuthProtocol.Invalid();
    }

    /// <summary>
    /// Asks the service to start a package export for a layout and returns either the queued job id
    /// or a refusal carrying the server's error and message. An empty layout id is refused locally
    /// before any request is admitted.
    /// </summary>
    internal Task<CloudAuthResult<CloudPackageExportOutcome>> RequestPackageExportAsync(
        CloudAccessGrant grant,
        Guid layoutId,
        Guid installId,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (layoutId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");

        // An empty install id is left out of the body entirely rather than sent as an all-zero
        // value.
        object? body = installId == Guid.Empty
            ? new { layoutId, target = "connected_cache" }
            : new { layoutId, installId, target = "connected_cache" };
        return Admit(
            use =>
            {
                // Starts at 2 seconds; the header callback passed last to SendAsync overwrites it.
                // The status handler reads this captured variable when it runs, so it sees the
                // header value only if the callback ran first.
                var retryAfter = 2;
                return SendAsync(
                    use,
                    "/api/rc/packages/export",
                    body,
                    grant.AccessToken,
                    () => new CloudAuthResult<CloudPackageExportOutcome>(
                        CloudAuthDisposition.Uncertain,
                        null,
                        "cloud_package_export_uncertain"),
                    (status, bytes) =>
                    {
                        // A 202 Accepted is the only success and must carry a non-empty "D"-format
                        // jobId string; a 202 without one is a protocol error, not a refusal.
                        if (status == HttpStatusCode.Accepted)
                        {
                            using var document = CloudAuthProtocol.Document(bytes);
                            var response = document.RootElement;
                            if (!response.TryGetProperty("jobId", out var identifier)
                                || identifier.ValueKind != JsonValueKind.String
                                || !Guid.TryParseExact(
                                    identifier.GetString(),
                                    "D",
                                    out var jobId)
                                || jobId == Guid.Empty)
                                throw CloudAuthProtocol.Invalid();
                            return new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Observed,
                                new CloudPackageExportOutcome(jobId, retryAfter, null, null));
                        }

                        // The refusal body is parsed for every non-202 status, even those whose
                        // result below drops the outcome.
                        var (error, message) = ReadPackageRefusal(bytes);
                        var outcome = new CloudPackageExportOutcome(
                            null,
                            retryAfter,
                            error,
                            message);
                        // Outcome details are kept for 400, 403, 404, 429 and 503. A 401 maps to
                        // the shared credential-rejected code with no outcome. 405 and 501 mean
                        // the service lacks the endpoint, and any other status is reported as
                        // Uncertain.
                        return status switch
                        {
                            HttpStatusCode.BadRequest => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Rejected,
                                outcome,
                                "cloud_package_export_rejected"),
                            HttpStatusCode.Unauthorized => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Rejected,
                                null,
                                "cloud_auth_credential_rejected"),
                            HttpStatusCode.Forbidden => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Rejected,
                                outcome,
                                "cloud_package_export_not_permitted"),
                            HttpStatusCode.NotFound => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Rejected,
                                outcome,
                                "cloud_package_layout_not_found"),
                            HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented =>
                                new CloudAuthResult<CloudPackageExportOutcome>(
                                    CloudAuthDisposition.Unavailable,
                                    null,
                                    "cloud_package_export_unsupported"),
                            HttpStatusCode.TooManyRequests => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Unavailable,
                                outcome,
                                "cloud_auth_rate_limited"),
                            HttpStatusCode.ServiceUnavailable => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Unavailable,
                                outcome,
                                "cloud_package_export_busy"),
                            _ => new CloudAuthResult<CloudPackageExportOutcome>(
                                CloudAuthDisposition.Uncertain,
                                null,
                                "cloud_package_export_uncertain"),
                        };
                    },
                    true,
                    null,
                    MaximumPreferencesResponseBytes,
                    null,
                    "application/json",
                    headers => retryAfter = ReadRetryAfter(headers));
            },
            cancellationToken);
    }

    /// <summary>
    /// Polls one export job by id. A 200 response is parsed strictly into a job status that carries
    /// the current retry delay, and every other status maps to a fixed refusal with no payload.
    /// </summary>
    internal Task<CloudAuthResult<CloudPackageJobStatus>> GetPackageJobAsync(
        CloudAccessGrant grant,
        Guid jobId,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (jobId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");

        return Admit(
            use =>
            {
                // Same captured-delay scheme as the export request: 2 seconds unless the header
                // callback sets it before the handler runs.
                var retryAfter = 2;
                return SendAsync(
                    use,
                    $"/api/rc/packages/exports/{jobId:D}",
                    null,
                    grant.AccessToken,
                    () => new CloudAuthResult<CloudPackageJobStatus>(
                        CloudAuthDisposition.Unavailable,
                        null,
                        "cloud_package_job_unavailable"),
                    (status, bytes) => status switch
                    {
                        HttpStatusCode.OK => new CloudAuthResult<CloudPackageJobStatus>(
                            CloudAuthDisposition.Observed,
                            ParsePackageJob(bytes, retryAfter)),
                        HttpStatusCode.Unauthorized => new CloudAuthResult<CloudPackageJobStatus>(
                            CloudAuthDisposition.Rejected,
                            null,
                            "cloud_auth_credential_rejected"),
                        HttpStatusCode.Forbidden => new CloudAuthResult<CloudPackageJobStatus>(
                            CloudAuthDisposition.Rejected,
                            null,
                            "cloud_package_export_not_permitted"),
                        HttpStatusCode.NotFound => new CloudAuthResult<CloudPackageJobStatus>(
                            CloudAuthDisposition.Rejected,
                            null,
                            "cloud_package_job_not_found"),
                        HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented =>
                            new CloudAuthResult<CloudPackageJobStatus>(
                                CloudAuthDisposition.Unavailable,
                                null,
                                "cloud_package_export_unsupported"),
                        HttpStatusCode.TooManyRequests => new CloudAuthResult<CloudPackageJobStatus>(
                            CloudAuthDisposition.Unavailable,
                            null,
                            "cloud_auth_rate_limited"),
                        _ => new CloudAuthResult<CloudPackageJobStatus>(
                            CloudAuthDisposition.Unavailable,
                            null,
                            "cloud_package_job_unavailable"),
                    },
                    false,
                    HttpMethod.Get,
                    MaximumPreferencesResponseBytes,
                    null,
                    null,
                    headers => retryAfter = ReadRetryAfter(headers));
            },
            cancellationToken);
    }

    /// <summary>
    /// Converts a Retry-After header into whole seconds for polling. A delta is rounded up, so 1.2
    /// s becomes 2. A date is measured from now, and one already past gives zero or less, which
    /// clamps to 1. A missing header gives 2, and large values clamp to
    /// MaximumPackageRetryAfterSeconds.
    /// </summary>
    private static int ReadRetryAfter(HttpResponseHeaders headers)
    {
        var value = headers.RetryAfter;
        if (value is null)
            return 2;
        var seconds = value.Delta is { } delta
            ? (int)Math.Ceiling(delta.TotalSeconds)
            : value.Date is { } date
                ? (int)Math.Ceiling((date - DateTimeOffset.UtcNow).TotalSeconds)
                : 2;
        return Math.Clamp(seconds, 1, MaximumPackageRetryAfterSeconds);
    }

    /// <summary>
    /// Extracts optional "error" and "message" strings from a refusal body, each passed through
    /// Bounded. Non-string values are ignored. A CloudAuthException during parsing yields (null,
    /// null), so the status code alone still decides the result.
    /// </summary>
    private static (string? Error, string? Message) ReadPackageRefusal(
        ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using var document = CloudAuthProtocol.Document(bytes);
            var value = document.RootElement;
            return (
                value.TryGetProperty("error", out var error) && error.ValueKind == JsonValueKind.String
                    ? Bounded(error.GetString())
                    : null,
                value.TryGetProperty("message", out var message) && message.ValueKind == JsonValueKind.String
                    ? Bounded(message.GetString())
                    : null);
        }
        catch (CloudAuthException)
        {
            return (null, null);
        }
    }

    /// <summary>
    /// Validates a job status document. The state must be one of seven known values, and each
    /// optional field is either absent, JSON null or well formed; any other value throws
    /// CloudAuthProtocol.Invalid.
    /// </summary>
    private static CloudPackageJobStatus ParsePackageJob(
        ReadOnlyMemory<byte> bytes,
        int retryAfter)
    {
        using var document = CloudAuthProtocol.Document(bytes);
        var value = document.RootElement;
        var state = CloudAuthProtocol.Text(value, "state", MaximumPackageStateLength);
        if (state is not ("queued" or "failed" or "deriving" or "packaging"
            or "signing" or "ready" or "superseded"))
            throw CloudAuthProtocol.Invalid();

        string? sha256 = null;
        // The digest must be exactly 64 ASCII hex characters and is normalised to lower case, so
        // "AB12…" and "ab12…" compare equal afterwards.
        if (value.TryGetProperty("sha256", out var hash)
            && hash.ValueKind is not JsonValueKind.Null)
        {
            var text = hash.ValueKind == JsonValueKind.String
                ? hash.GetString()
                : null;
            if (text is not { Length: 64 } || !text.All(char.IsAsciiHexDigit))
                throw CloudAuthProtocol.Invalid();
            sha256 = text.ToLowerInvariant();
        }

        long? size = null;
        // TryGetInt64 fails for fractions and values beyond the long range, so 12.5 or a 20-digit
        // number is refused, as is any negative size.
        if (value.TryGetProperty("sizeBytes", out var bytesAssigned)
            && bytesAssigned.ValueKind is not JsonValueKind.Null)
        {
            if (bytesAssigned.ValueKind != JsonValueKind.Number
                || !bytesAssigned.TryGetInt64(out var number)
                || number < 0)
                throw CloudAuthProtocol.Invalid();
            size = number;
        }

        string? url = null;
        if (value.TryGetProperty("url", out var urlValue)
            && urlValue.ValueKind is not JsonValueKind.Null)
        {
            if (urlValue.ValueKind != JsonValueKind.String
                || !CloudAuthProtocol.TextValid(urlValue.GetString(), MaximumPackageUrlLength, false))
                throw CloudAuthProtocol.Invalid();
            url = urlValue.GetString();
        }

        DateTimeOffset? expiresAt = null;
        // The timestamp must be a string that System.Text.Json can read as a DateTimeOffset; a
        // number or free-form date is refused.
        if (value.TryGetProperty("expiresAt", out var expiresValue)
            && expiresValue.ValueKind is not JsonValueKind.Null)
        {
            if (expiresValue.ValueKind != JsonValueKind.String
                || !expiresValue.TryGetDateTimeOffset(out var parsed))
                throw CloudAuthProtocol.Invalid();
            expiresAt = parsed;
        }

        // Reason code and operator message are informational, so a wrong kind is silently dropped
        // instead of failing the whole status.
        var reason = value.TryGetProperty("reasonCode", out var reasonValue)
            && reasonValue.ValueKind == JsonValueKind.String
            ? Bounded(reasonValue.GetString())
            : null;
        var message = value.TryGetProperty("operatorMessage", out var messageValue)
            && messageValue.ValueKind == JsonValueKind.String
            ? Bounded(messageValue.GetString())
            : null;

        // A ready job must be downloadable: digest, a size above zero and a URL are all required.
        // Other states may leave them null.
        if (state == "ready"
            && (sha256 is null || size is null or 0 || url is null))
            throw CloudAuthProtocol.Invalid();

        return new CloudPackageJobStatus(
            state,
            sha256,
            size,
            url,
            expiresAt,
            reason,
            message,
            retryAfter);
    }

    /// <summary>
    /// Fetches the stored interface preferences with a GET. Only 200 is parsed; any other status
    /// goes to CatalogRefusal with false, whereas the save path passes true.
    /// </summary>
    internal Task<CloudAuthResult<CloudInterfacePreferences>> GetInterfacePreferencesAsync(
        CloudAccessGrant grant,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        return Admit(
            use => SendAsync(
                use,
                "/api/rc/preferences",
                null,
                grant.AccessToken,
                () => new CloudAuthResult<CloudInterfacePreferences>(
                    CloudAuthDisposition.Unavailable,
                    null,
                    "cloud_auth_unavailable"),
                (status, bytes) => status == HttpStatusCode.OK
                    ? new CloudAuthResult<CloudInterfacePreferences>(
                        CloudAuthDisposition.Observed,
                        ParseInterfacePreferences(bytes))
                    : CatalogRefusal<CloudInterfacePreferences>(status, false),
                false,
                HttpMethod.Get,
                MaximumPreferencesResponseBytes,
                null,
                null,
                null),
            cancellationToken);
    }

    /// <summary>
    /// Stores interface preferences with a PUT and reports success on 200 or 204 without reading
    /// the response body.
    /// </summary>
    internal Task<CloudAuthResult<CloudCatalogAcknowledgement>> SaveInterfacePreferencesAsync(
        CloudAccessGrant grant,
        CloudSavePreferencesRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // HideVirtualSignals is sent only when it has a value; when it is null the property is
        // omitted rather than serialized as null.
        object body = request.HideVirtualSignals is { } hide
            ? new
            {
                interfaceStyle = request.InterfaceStyle,
                phosphorColor = request.PhosphorColor,
                crtEffects = request.CrtEffects,
                uppercaseMode = request.UppercaseMode,
                hideVirtualSignals = hide
            }
            : new
            {
                interfaceStyle = request.InterfaceStyle,
                phosphorColor = request.PhosphorColor,
                crtEffects = request.CrtEffects,
                uppercaseMode = request.UppercaseMode
            };
        return Admit(
            use => SendAsync(
                use,
                "/api/rc/preferences",
                body,
                grant.AccessToken,
                () => new CloudAuthResult<CloudCatalogAcknowledgement>(
                    CloudAuthDisposition.Uncertain,
                    null,
                    "cloud_catalog_write_uncertain"),
                (status, _) => status is HttpStatusCode.OK or HttpStatusCode.NoContent
                    ? new CloudAuthResult<CloudCatalogAcknowledgement>(
                        CloudAuthDisposition.Observed,
                        new CloudCatalogAcknowledgement(true))
                    : CatalogRefusal<CloudCatalogAcknowledgement>(status, true),
                true,
                HttpMethod.Put,
                MaximumPreferencesResponseBytes,
                null,
                null,
                null),
            cancellationToken);
    }

    /// <summary>
    /// Builds preferences from a JSON object through the Catalog helpers. The three flag fields
    /// "found", "crtEffects" and "uppercaseMode" default to false, as does "hideVirtualSignals".
    /// </summary>
    private static CloudInterfacePreferences ParseInterfacePreferences(
        ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 4);
        var value = CatalogObject(document.RootElement);
        return new(
            CatalogBool(value, "found", false),
            CatalogInt(value, "interfaceStyle"),
            CatalogInt(value, "phosphorColor"),
            CatalogBool(value, "crtEffects", false),
            CatalogBool(value, "uppercaseMode", false),
            CatalogBool(value, "hideVirtualSignals", false));
    }

    /// <summary>
    /// Fetches the panel definition for one role. A malformed role key throws before any request. A
    /// well-formed key the service does not serve returns UnsupportedRole without contacting it.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelDefinitionAsync(
        CloudAccessGrant grant,
        string roleKey,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudDesktopOpsProtocol.IsRoleKey(roleKey))
            throw new CloudAuthException("cloud_auth_request_invalid");
        if (!CloudDesktopOpsProtocol.ServiceServesRole(roleKey))
            return UnsupportedRole();

        // A 404 counts as an observed answer: the snapshot carries a definition for the role with
        // a null second argument instead of an error.
        return Admit(
            use => SendAsync(
                use,
                $"/api/rc/panels/definitions/{roleKey}",
                null,
                grant.AccessToken,
                () => new CloudAuthResult<CloudRolePanelSnapshot>(
                    CloudAuthDisposition.Unavailable,
                    null,
                    "cloud_auth_unavailable"),
                (status, bytes) => status switch
                {
                    HttpStatusCode.OK => new CloudAuthResult<CloudRolePanelSnapshot>(
                        CloudAuthDisposition.Observed,
                        ParsePanelDefinition(bytes, roleKey)),
                    HttpStatusCode.NotFound => new CloudAuthResult<CloudRolePanelSnapshot>(
                        CloudAuthDisposition.Observed,
                        EmptyPanel(roleKey) with { Definition = new CloudPanelDefinition(roleKey, null) }),
                    _ => CatalogRefusal<CloudRolePanelSnapshot>(status, false),
                },
                false,
                HttpMethod.Get,
                MaximumDriverUsageBatchBytes,
                null,
                null,
                null),
            cancellationToken);
    }

    /// <summary>
    /// The four section readers share ReadRolePanelAsync and differ only in the path segment and
    /// projection. Each projection fills exactly one section of an otherwise empty snapshot for the
    /// role, so callers merge sections themselves.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelKpisAsync(
        CloudAccessGrant grant,
        string roleKey,
        CancellationToken cancellationToken = default) =>
        ReadRolePanelAsync(
            grant,
            roleKey,
            "kpis",
            (bytes, role) => EmptyPanel(role) with { Kpis = ParsePanelKpis(bytes) },
            cancellationToken);

    /// <summary>
    /// Reads the "briefing" section through the shared role panel path and places the parsed result
    /// in the Briefing member of an empty snapshot.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelBriefingAsync(
        CloudAccessGrant grant,
        string roleKey,
        CancellationToken cancellationToken = default) =>
        ReadRolePanelAsync(
            grant,
            roleKey,
            "briefing",
            (bytes, role) => EmptyPanel(role) with { Briefing = ParsePanelBriefing(bytes) },
            cancellationToken);

    /// <summary>
    /// Reads the "initiatives" section the same way, filling only the Initiatives member.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelInitiativesAsync(
        CloudAccessGrant grant,
        string roleKey,
        CancellationToken cancellationToken = default) =>
        ReadRolePanelAsync(
            grant,
            roleKey,
            "initiatives",
            (bytes, role) => EmptyPanel(role) with { Initiatives = ParsePanelInitiatives(bytes) },
            cancellationToken);

    /// <summary>
    /// Reads the "calendar" section the same way, filling only the Calendar member.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelCalendarAsync(
        CloudAccessGrant grant,
        string roleKey,
        CancellationToken cancellationToken = default) =>
        ReadRolePanelAsync(
            grant,
            roleKey,
            "calendar",
            (bytes, role) => EmptyPanel(role) with { Calendar = ParsePanelCalendar(bytes) },
            cancellationToken);
}
