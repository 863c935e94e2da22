/*
 * Talks to the cloud crew service for an organization-scoped grant and turns its JSON replies into
 * crew results. Public entry points check the grant and request fields first. Reads go through
 * Admit and SendAsync, or through the shared ReadCrewCatalogAsync. Writes go through
 * WriteCrewCatalogAsync. Each reply is mapped from its HTTP status: OK bodies are parsed strictly,
 * and every shape, kind, range, duplicate-name or organization mismatch becomes a
 * CloudAuthProtocol.Invalid exception rather than a partial result. The static Catalog* and crew
 * parsing helpers hold no state, so the only shared input per call is the grant's access token and
 * organization id.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Length caps passed to CloudAuthProtocol.Text when reading a crew member's name and callsign.
    /// </summary>
    private const int MaximumCrewNameLength = 200;
    private const int MaximumCrewCallsignLength = 100;
    /// <summary>
    /// 8 * 1024 * 1024 = 8,388,608 bytes. Used here as the response size limit for the eligibility
    /// and catalog GET requests, next to the 1,048,576-byte limit on the older crew endpoints.
    /// </summary>
    internal const int MaximumDriverUsageBatchBytes = 8 * 1024 * 1024;

    /// <summary>
    /// Reads an optional array of GUID strings under the given property name. A missing or null
    /// property yields an empty array, so callers cannot tell absent from null. Any element that is
    /// not a string, does not parse, or is Guid.Empty fails the whole array. Guid.TryParse accepts
    /// any standard GUID format here, unlike OptionalGuid, which requires the "D" form.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<Guid> CatalogGuids(
        JsonElement row,
        string name,
        int maximumRows)
    {
        JsonElement value;
        if (!row.TryGetProperty(name, out value) || value.ValueKind is JsonValueKind.Null)
            return [];
        if (value.ValueKind is not JsonValueKind.Array)
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("guids_kind", name));
        // The row count is checked before anything is allocated. With maximumRows 2 and three
        // elements, the message gets " rows=3 cap=2" appended to the rule text.
        if (value.GetArrayLength() > maximumRows)
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("guids_over_cap", name) + $" rows={value.GetArrayLength()} cap={maximumRows}");
        // The builder is sized to the exact element count, which MoveToImmutable requires; any
        // element that is not added would have thrown first.
        var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<Guid>(value.GetArrayLength());
        foreach (var item in value.EnumerateArray())
        {
            Guid parsed;
            if (item.ValueKind is not JsonValueKind.String ||
                !Guid.TryParse(item.GetString(), out parsed) || parsed == Guid.Empty)
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("guid_item_kind", name));
            builder.Add(parsed);
        }

        return builder.MoveToImmutable();
    }

    /// <summary>
    /// Validates a required timestamp read through CatalogText (limit 64) but returns the original
    /// text, not the parsed value, so callers keep the server's exact string. RoundtripKind keeps
    /// the offset or kind from the text. A value that parses to default(DateTimeOffset) is rejected
    /// like an unparseable one.
    /// </summary>
    private static string CatalogTimestamp(JsonElement row, string name)
    {
        var text = CatalogText(row, name, 64);
        if (!DateTimeOffset.TryParse(
                text,
                null,
                System.Globalization.DateTimeStyles.RoundtripKind,
                out var parsed) ||
            parsed == default)
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("timestamp_format", name));
        return text;
    }

    /// <summary>
    /// Returns null when the property is missing or JSON null. Otherwise it requires a valid
    /// timestamp, so an empty or malformed string still throws instead of becoming null.
    /// </summary>
    private static string? CatalogOptionalTimestamp(JsonElement row, string name)
    {
        JsonElement value;
        return !row.TryGetProperty(name, out value) || value.ValueKind is JsonValueKind.Null
            ? null : CatalogTimestamp(row, name);
    }

    /// <summary>
    /// Same missing/null/kind/cap rules as CatalogGuids, but each element is handed to the caller's
    /// read function through CatalogList. The cap is enforced here, which is why CatalogList gets
    /// int.MaxValue.
    /// </summary>
    private static System.Collections.Immutable.ImmutableArray<T> CatalogChildren<T>(
        JsonElement row,
        string name,
        int maximumRows,
        Func<JsonElement, T> read)
    {
        JsonElement children;
        if (!row.TryGetProperty(name, out children) || children.ValueKind is JsonValueKind.Null)
            return [];
        if (children.ValueKind is not JsonValueKind.Array)
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("children_kind", name));
        if (children.GetArrayLength() > maximumRows)
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("children_over_cap", name) +
                $" rows={children.GetArrayLength()} cap={maximumRows}");
        return CatalogList(children, read, int.MaxValue);
    }

    /// <summary>
    /// Builds "path?name=value&amp;..." from the pairs, dropping any pair whose value is null and
    /// escaping the values. With ("opsSessionId", null), only the bare path comes back; with a GUID
    /// value, the result is path + "?opsSessionId=" + the escaped GUID.
    /// </summary>
    private static string CatalogQuery(
        string path,
        params (string Name, string? Value)[] parameters)
    {
        var query = string.Join(
            '&',
            parameters.Where(static row => row.Value is not null)
                .Select(static row => row.Name + "=" + Uri.EscapeDataString(row.Value!)));
        return query.Length == 0 ? path : path + "?" + query;
    }

    /// <summary>
    /// Lists crew members. The organization id is taken from the grant before sending, so
    /// ParseCrewDirectory can reject any row that belongs to another organization.
    /// </summary>
    internal Task<CloudAuthResult<CloudCrewDirectory>> GetCrewMembersAsync(
        CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        var organizationId = grant.Stored.Identity.OrganizationId;
        // The first lambda builds an Unavailable result with no payload. The second maps the
        // status: OK is parsed; 404, 405 or 501 are reported as cloud_crew_unsupported, meaning
        // the endpoint is absent; anything else goes to Refusal. The body limit is 1,048,576
        // bytes, matching the check inside ParseCrewDirectory.
        return Admit(use => SendAsync(
            use,
            "/api/crew/members",
            null,
            grant.AccessToken,
            () => new CloudAuthResult<CloudCrewDirectory>(
                CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status is HttpStatusCode.OK
                ? new CloudAuthResult<CloudCrewDirectory>(
                    CloudAuthDisposition.Observed,
                    ParseCrewDirectory(bytes, organizationId),
                    null)
                : status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    ? new CloudAuthResult<CloudCrewDirectory>(
                        CloudAuthDisposition.Unavailable, null,
                        "cloud_crew_unsupported")
                    : Refusal<CloudCrewDirectory>(status),
            false,
            HttpMethod.Get,
            1_048_576),
            cancellationToken);
    }

    /// <summary>
    /// Sets a crew member to status 0, which MapCrewStatus reads back as "Available". Both ids must
    /// be non-empty, because the reply is later matched against them.
    /// </summary>
    internal Task<CloudAuthResult<CloudCrewMemberObservation>> SetCrewAvailableAsync(
        CloudAccessGrant grant, Guid crewMemberId, Guid expectedUserId,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (crewMemberId == Guid.Empty || expectedUserId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        var organizationId = grant.Stored.Identity.OrganizationId;
        return Admit(use => SendAsync(
            use,
            $"/api/crew/members/{crewMemberId:D}/status",
            new
            {
                status = 0
            },
            grant.AccessToken,
            () => new CloudAuthResult<CloudCrewMemberObservation>(
                CloudAuthDisposition.Uncertain, null, "cloud_crew_status_uncertain"),
            (status, bytes) => status is not HttpStatusCode.OK
                ? CrewStatusRefusal(status, bytes)
                : ParseCrewMemberObject(bytes, organizationId) is
                    { } observation && observation.CrewMemberId == crewMemberId &&
                    observation.UserId == expectedUserId &&
                    observation.OrganizationId == organizationId &&
                    observation.Status == "Available" &&
                    observation.ActiveAssignmentId is null &&
                    observation.UpdatedAtUtc is not null
                ? new CloudAuthResult<CloudCrewMemberObservation>(
                    CloudAuthDisposition.Observed, observation, null)
                : throw CloudAuthProtocol.Invalid(),
            true,
            HttpMethod.Put,
            1_048_576),
            cancellationToken);
    }

    /// <summary>
    /// Maps a failed status update to a result. A 400 needs a JSON object, with no duplicate names
    /// at any depth, holding a string "error" member before it is reported as Rejected; any other
    /// 400 body throws Invalid. 401 and 403 are credential or permission rejections. 404, 405 and
    /// 501 mean unsupported, 429 means rate limited, and every other status is Uncertain because
    /// the change may or may not have been applied.
    /// </summary>
    private static CloudAuthResult<CloudCrewMemberObservation> CrewStatusRefusal(
        HttpStatusCode status,
        ReadOnlyMemory<byte> bytes)
    {
        if (status is HttpStatusCode.BadRequest)
        {
            // MaxDepth 4 limits nesting, since only a flat error object is expected.
            using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 4 });
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object)
                throw CloudAuthProtocol.Invalid();
            EnsureUniqueNames(root);
            if (!root.TryGetProperty("error", out var error) ||
                error.ValueKind is not JsonValueKind.String || error.GetString() is null)
                throw CloudAuthProtocol.Invalid();
            return new CloudAuthResult<CloudCrewMemberObservation>(
                CloudAuthDisposition.Rejected, null,
                "cloud_crew_status_rejected");
        }

        return status is HttpStatusCode.Unauthorized
            ? new CloudAuthResult<CloudCrewMemberObservation>(
                CloudAuthDisposition.Rejected,
                null, "cloud_auth_credential_rejected")
            : status is HttpStatusCode.Forbidden
                ? new CloudAuthResult<CloudCrewMemberObservation>(
                    CloudAuthDisposition.Rejected,
                    null, "cloud_auth_not_permitted")
                : status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    ? new CloudAuthResult<CloudCrewMemberObservation>(
                        CloudAuthDisposition.Unavailable,
                        null, "cloud_crew_unsupported")
                    : status is HttpStatusCode.TooManyRequests
                        ? new CloudAuthResult<CloudCrewMemberObservation>(
                            CloudAuthDisposition.Unavailable,
                            null, "cloud_auth_rate_limited")
                        : new CloudAuthResult<CloudCrewMemberObservation>(
                            CloudAuthDisposition.Uncertain, null,
                            "cloud_crew_status_uncertain");
    }

    /// <summary>
    /// Parses the member list: a non-empty body of at most 1,048,576 bytes holding a JSON array of
    /// at most 4,096 objects.
    /// </summary>
    private static CloudCrewDirectory ParseCrewDirectory(
        ReadOnlyMemory<byte> bytes,
        Guid organizationId)
    {
        if (bytes.IsEmpty || bytes.Length > 1_048_576)
            throw CloudAuthProtocol.Invalid();
        try
        {
            using var document = JsonDocument.Parse(
                bytes, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Array || root.GetArrayLength() > 4_096)
                throw CloudAuthProtocol.Invalid();
            var builder = System.Collections.Immutable.ImmutableArray.CreateBuilder<CloudCrewMemberObservation>(
                root.GetArrayLength());
            // Crew ids must be unique across rows, and so must user ids that are not null. Rows
            // without a user may repeat. A second row with the same crew id, or two rows linked to
            // one user, fails the whole directory.
            var ids = new HashSet<Guid>();
            var users = new HashSet<Guid>();
            foreach (var row in root.EnumerateArray())
            {
                if (row.ValueKind is not JsonValueKind.Object)
                    throw CloudAuthProtocol.Invalid();
                var observation = ParseCrewMember(row, organizationId);
                if (!ids.Add(observation.CrewMemberId) ||
                    observation.UserId is { } user && !users.Add(user))
                    throw CloudAuthProtocol.Invalid();
                builder.Add(observation);
            }

            return new CloudCrewDirectory(builder.MoveToImmutable());
        }
        catch (JsonException)
        {
            throw CloudAuthProtocol.Invalid();
        }
    }

    /// <summary>
    /// Parses the single member object returned by the status update. A root carrying an "error"
    /// member is refused even on an OK status. requireReleaseFields makes userId and
    /// activeAssignmentId mandatory as properties, though either may still be JSON null.
    /// </summary>
    private static CloudCrewMemberObservation ParseCrewMemberObject(
        ReadOnlyMemory<byte> bytes,
        Guid organizationId)
    {
        if (bytes.IsEmpty || bytes.Length > 1_048_576)
            throw CloudAuthProtocol.Invalid();
        try
        {
            using var document = JsonDocument.Parse(
                bytes, new JsonDocumentOptions { MaxDepth = 8 });
            var root = document.RootElement;
            if (root.ValueKind is not JsonValueKind.Object ||
                root.TryGetProperty("error", out _))
                throw CloudAuthProtocol.Invalid();
            return ParseCrewMember(root, organizationId, true);
        }
        catch (JsonException)
        {
            throw CloudAuthProtocol.Invalid();
        }
    }

    /// <summary>
    /// Builds one observation from a JSON object. Duplicate property names are rejected first, so
    /// every lookup below sees a single value. The row's organizationId must equal the caller's,
    /// and the crew id is required.
    /// </summary>
    private static CloudCrewMemberObservation ParseCrewMember(
        JsonElement row,
        Guid organizationId,
        bool requireReleaseFields = false)
    {
        EnsureUniqueNames(row);
        var crewMemberId = RequiredGuid(row, "id");
        var rowOrganizationId = RequiredGuid(row, "organizationId");
        if (rowOrganizationId != organizationId)
            throw CloudAuthProtocol.Invalid();
        return new CloudCrewMemberObservation(
            crewMemberId,
            rowOrganizationId,
            CloudAuthProtocol.Text(row, "name", MaximumCrewNameLength),
            CloudAuthProtocol.Text(row, "callsign", MaximumCrewCallsignLength),
            OptionalGuid(row, "userId", requireReleaseFields),
            MapCrewStatus(row),
            OptionalGuid(row, "activeAssignmentId", requireReleaseFields),
            OptionalTimestamp(row, "updatedAt"));
    }

    /// <summary>
    /// Status must be a JSON number that fits an Int32, with 0 through 4 mapped to names; for
    /// example 2 gives "OffDuty". Other integers, fractions and strings throw.
    /// </summary>
    private static string MapCrewStatus(JsonElement row)
    {
        if (!row.TryGetProperty("status", out var status) ||
            status.ValueKind is not JsonValueKind.Number ||
            !status.TryGetInt32(out var value))
            throw CloudAuthProtocol.Invalid();
        return value switch
        {
            0 => "Available",
            1 => "OnDuty",
            2 => "OffDuty",
            3 => "Rest",
            4 => "Unavailable",
            _ => throw CloudAuthProtocol.Invalid(),
        };
    }

    private static Guid RequiredGuid(JsonElement row, string name) =>
        OptionalGuid(row, name) ?? throw CloudAuthProtocol.Invalid();

    /// <summary>
    /// Returns null for an explicit JSON null, and also for a missing property unless required is
    /// set. Present values must be strings in the hyphenated "D" form and not Guid.Empty, so braced
    /// or unhyphenated GUIDs are refused.
    /// </summary>
    private static Guid? OptionalGuid(
        JsonElement row,
        string name,
        bool required = false)
    {
        if (!row.TryGetProperty(name, out var value))
        {
            return required ? throw CloudAuthProtocol.Invalid() : null;
        }
        if (value.ValueKind is JsonValueKind.Null)
            return null;
        if (value.ValueKind is not JsonValueKind.String ||
            !Guid.TryParseExact(value.GetString(), "D", out var guid) ||
            guid == Guid.Empty)
            throw CloudAuthProtocol.Invalid();
        return guid;
    }

    /// <summary>
    /// Normalizes an optional timestamp string to UTC; a missing or null value gives null.
    /// </summary>
    private static DateTimeOffset? OptionalTimestamp(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var value) ||
            value.ValueKind is JsonValueKind.Null)
            return null;
        if (value.ValueKind is not JsonValueKind.String)
            throw CloudAuthProtocol.Invalid();
        // TryGetDateTime accepts only ISO 8601 text. Text without an offset comes back Unspecified
        // and is taken to be UTC. Text ending in Z is already UTC. Text with an explicit offset
        // comes back as local time, so it is re-read with its offset and converted.
        if (value.TryGetDateTime(out var local))
        {
            if (local == default)
                throw CloudAuthProtocol.Invalid();
            if (local.Kind is DateTimeKind.Unspecified)
                return new DateTimeOffset(DateTime.SpecifyKind(
                    local, DateTimeKind.Utc));
            if (local.Kind is DateTimeKind.Utc)
                return new DateTimeOffset(local, TimeSpan.Zero);
            return value.TryGetDateTimeOffset(out var offset) && offset != default
                ? offset.ToUniversalTime()
                : throw CloudAuthProtocol.Invalid();
        }
        // Reached when TryGetDateTime fails, such as when a value converts out of DateTime range;
        // the offset form is tried before the value is rejected.
        return value.TryGetDateTimeOffset(out var utc) && utc != default
            ? utc.ToUniversalTime()
            : throw CloudAuthProtocol.Invalid();
    }

    /// <summary>
    /// Walks objects and arrays recursively and throws on the first repeated property name in any
    /// object. Ordinal comparison means "id" and "Id" count as different names. Scalars are
    /// ignored.
    /// </summary>
    private static void EnsureUniqueNames(JsonElement value)
    {
        if (value.ValueKind is JsonValueKind.Object)
        {
            var names = new HashSet<string>(StringComparer.Ordinal);
            foreach (var property in value.EnumerateObject())
            {
                if (!names.Add(property.Name))
                    throw CloudAuthProtocol.Invalid(
                        CloudAuthProtocol.Rule("duplicate_member", property.Name));
                EnsureUniqueNames(property.Value);
            }
        }
        else if (value.ValueKind is JsonValueKind.Array)
        {
            foreach (var row in value.EnumerateArray())
                EnsureUniqueNames(row);
        }
    }

    /// <summary>
    /// Reads the crew catalog member list through the shared GET path, parsed by
    /// ParseCrewCatalogMembers.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>>
        GetCrewCatalogMembersAsync(
            CloudAccessGrant grant,
            CancellationToken cancellationToken = default) =>
        ReadCrewCatalogAsync(
            grant,
            "/api/rc/crew/members",
            ParseCrewCatalogMembers,
            cancellationToken);

    /// <summary>
    /// Reads the calling user's crew eligibility. It follows ReadCrewCatalogAsync except that the
    /// parser returns an eligibility value rather than a catalog snapshot.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewCallerEligibility>>
        GetCrewCallerEligibilityAsync(
            CloudAccessGrant grant,
            CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        return Admit(use => SendAsync(
            use,
            "/api/rc/crew/me/eligibility",
            null,
            grant.AccessToken,
            () => new CloudAuthResult<
                RenvaTor.Runtime.Contracts.CloudCrewCallerEligibility>(
                    CloudAuthDisposition.Unavailable,
                    null,
                    "cloud_auth_unavailable"),
            (status, bytes) => status is HttpStatusCode.OK
                ? new CloudAuthResult<
                    RenvaTor.Runtime.Contracts.CloudCrewCallerEligibility>(
                        CloudAuthDisposition.Observed,
                        ParseCrewCallerEligibility(bytes),
                        null)
                : CatalogRefusal<
                    RenvaTor.Runtime.Contracts.CloudCrewCallerEligibility>(status),
            false,
            HttpMethod.Get,
            MaximumDriverUsageBatchBytes),
            cancellationToken);
    }

    /// <summary>
    /// Principals are always scoped to an operations session, so Guid.Empty is refused before any
    /// request is sent.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>>
        GetCrewPrincipalsAsync(
            CloudAccessGrant grant, Guid opsSessionId,
            CancellationToken cancellationToken = default)
    {
        if (opsSessionId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_crew_session_required");
        return ReadCrewCatalogAsync(
            grant,
            CatalogQuery(
                "/api/rc/crew/principals",
                ("opsSessionId", opsSessionId.ToString("D"))),
            ParseCrewPrincipals,
            cancellationToken);
    }

    /// <summary>
    /// The session filter is optional here: null leaves it out of the query, while an explicit
    /// Guid.Empty is still refused.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>>
        GetCrewAssignmentsAsync(
            CloudAccessGrant grant, Guid? opsSessionId,
            CancellationToken cancellationToken = default)
    {
        if (opsSessionId is { } required && required == Guid.Empty)
            throw new CloudAuthException("cloud_auth_crew_session_required");
        return ReadCrewCatalogAsync(
            grant,
            CatalogQuery(
                "/api/rc/crew/assignments",
                ("opsSessionId", opsSessionId?.ToString("D"))),
            ParseCrewAssignments,
            cancellationToken);
    }

    /// <summary>
    /// Creates a catalog member. Only Name is checked here, through TextValid with a limit of 512;
    /// Callsign and roles are sent as given. The roles are copied into an array for the request
    /// body.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewWriteReceipt>>
        CreateCrewCatalogMemberAsync(
            CloudAccessGrant grant,
            RenvaTor.Runtime.Contracts.CloudCrewCreateMemberRequest request,
            CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudAuthProtocol.TextValid(request.Name, 512, false))
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteCrewCatalogAsync(
            grant,
            "/api/rc/crew/members",
            new
            {
                request.Name,
                request.Callsign,
                QualifiedRoles = request.QualifiedRoles.ToArray()
            },
            cancellationToken);
    }

    /// <summary>
    /// An assignment needs a train and at least one of a crew member or an NPC persona. Supplying
    /// both passes this check. The remaining fields are forwarded unchecked.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewWriteReceipt>>
        AssignCrewAsync(
            CloudAccessGrant grant,
            RenvaTor.Runtime.Contracts.CloudCrewAssignRequest request,
            CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (request.TrainId == Guid.Empty ||
            request.CrewMemberId is null && request.NpcPersonaId is null)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteCrewCatalogAsync(
            grant,
            "/api/rc/crew/assignments",
            new
            {
                request.CrewMemberId,
                request.NpcPersonaId,
                request.TrainId,
                request.DccAddress,
                request.Role,
                request.OpsSessionId,
                request.TerritoryCode,
                request.ConnectedThrottleId
            },
            cancellationToken);
    }

    /// <summary>
    /// All four ids must be non-empty before the throttle binding is posted; Role is forwarded
    /// unchecked.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewWriteReceipt>>
        BindCrewThrottleAsync(
            CloudAccessGrant grant,
            RenvaTor.Runtime.Contracts.CloudCrewBindThrottleRequest request,
            CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (request.AssignmentId == Guid.Empty ||
            request.OpsSessionId == Guid.Empty ||
            request.TrainId == Guid.Empty ||
            request.DeviceId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteCrewCatalogAsync(
            grant,
            "/api/rc/crew/assignments/bind-throttle",
            new
            {
                request.AssignmentId,
                request.OpsSessionId,
                request.TrainId,
                request.DeviceId,
                request.Role
            },
            cancellationToken);
    }

    /// <summary>
    /// The assignment id is placed in the path in "D" format, and the body carries only the reason.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewWriteReceipt>>
        ReleaseCrewAsync(
            CloudAccessGrant grant,
            RenvaTor.Runtime.Contracts.CloudCrewReleaseRequest request,
            CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (request.AssignmentId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteCrewCatalogAsync(
            grant,
            $"/api/rc/crew/assignments/{request.AssignmentId:D}/release",
            new { request.Reason },
            cancellationToken);
    }

    /// <summary>
    /// Links a throttle device to an assignment. Both ids are required, and the assignment id goes
    /// in the path as with release.
    /// </summary>
    internal Task<CloudAuthResult<RenvaTor.Runtime.Contracts.CloudCrewWriteReceipt>>
        LinkCrewThrottleAsync(
            CloudAccessGrant grant,
            RenvaTor.Runtime.Contracts.CloudCrewLinkThrottleRequest request,
            CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (request.AssignmentId == Guid.Empty || request.ThrottleDeviceId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteCrewCatalogAsync(
            grant,
            $"/api/rc/crew/assignments/{request.AssignmentId:D}/throttle",
            new { request.ThrottleDeviceId },
            cancellationToken);
    }

    /// <summary>
    /// Shared GET path for catalog reads. It validates the grant, sends with the grant's token,
    /// parses an OK body with the caller's parse function, and maps every other status through
    /// CatalogRefusal. The response limit is MaximumDriverUsageBatchBytes.
    /// </summary>
    private Task<CloudAuthResult<
        RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>>
        ReadCrewCatalogAsync(
            CloudAccessGrant grant,
            string path,
            Func<ReadOnlyMemory<byte>,
                RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot> parse,
            CancellationToken cancellationToken)
    {
        ValidateOrganizationGrant(grant);
        return Admit(use => SendAsync(
            use,
            path,
            null,
            grant.AccessToken,
            () => new CloudAuthResult<
                RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>(
                    CloudAuthDisposition.Unavailable,
                    null,
                    "cloud_auth_unavailable"),
            (status, bytes) => status is HttpStatusCode.OK
                ? new CloudAuthResult<
                    RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>(
                        CloudAuthDisposition.Observed,
                        parse(bytes),
                        null)
                : CatalogRefusal<
                    RenvaTor.Runtime.Contracts.CloudCrewCatalogSnapshot>(status),
            false,
            HttpMethod.Get,
            MaximumDriverUsageBatchBytes),
            cancellationToken);
    }
}
