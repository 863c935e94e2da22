/*
 * Lists and changes organization operating sessions, and reads operating-readiness evidence for
 * one layout. Each entry point validates the grant first and then sends through Admit and
 * SendAsync. The two reads use GET with an Unavailable fallback and pass false to CatalogRefusal.
 * Start and lifecycle calls share WriteSessionAsync, which uses an Uncertain fallback and passes
 * true instead. Response parsers throw CloudAuthProtocol.Invalid on duplicate keys, out-of-range
 * values or a mismatched layout id, so a partly bad response is rejected whole. Response sizes are
 * capped by MaximumDriverUsageBatchBytes.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>Reads the organization-wide operating authority envelope used by this driver.</summary>
    internal Task<CloudAuthResult<CloudOperatingSessionSnapshot>> GetOperatingSessionsAsync(
        CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // The body is null for this GET. Any status other than 200 is classified by CatalogRefusal
        // with its flag set to false.
        return Admit(use => SendAsync(use, "/api/rc/operating-sessions", null, grant.AccessToken,
            () => new CloudAuthResult<CloudOperatingSessionSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new(CloudAuthDisposition.Observed, ParseOperatingSessions(bytes), null)
                : CatalogRefusal<CloudOperatingSessionSnapshot>(status, false), false, HttpMethod.Get,
            MaximumDriverUsageBatchBytes), cancellationToken);
    }

    internal Task<CloudAuthResult<CloudSessionAuthority>> StartOperatingSessionAsync(
        CloudAccessGrant grant, CloudSessionStartRequest request, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // An empty layout id is refused locally before any request is sent. The body is an
        // anonymous object carrying layout id, name, role and era.
        if (request.LayoutId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");
        var body = new { request.LayoutId, request.LayoutName, request.Role, request.Era };
        return WriteSessionAsync(grant, "/api/rc/operating-sessions", body, cancellationToken);
    }

    internal Task<CloudAuthResult<CloudSessionAuthority>> RunSessionLifecycleAsync(
        CloudAccessGrant grant, CloudSessionLifecycleRequest request, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // The action must pass IsSessionAction before it is interpolated into the URL path. The
        // session id is formatted with "D", the hyphenated 36-character form.
        if (request.SessionId == Guid.Empty || !CloudCatalogProtocol.IsSessionAction(request.Action))
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteSessionAsync(grant, $"/api/rc/operating-sessions/{request.SessionId:D}/{request.Action}", null, cancellationToken);
    }

    /// <summary>
    /// Both 200 and 201 count as Observed. A 400 is always Rejected with "cloud_session_rejected";
    /// its value is the parsed refusal, or null when the body cannot be read. Other statuses go to
    /// CatalogRefusal with its flag set to true.
    /// </summary>
    private Task<CloudAuthResult<CloudSessionAuthority>> WriteSessionAsync(CloudAccessGrant grant, string path, object? body, CancellationToken cancellationToken)
        => Admit(use => SendAsync(use, path, body, grant.AccessToken,
            () => new CloudAuthResult<CloudSessionAuthority>(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK or HttpStatusCode.Created => new(CloudAuthDisposition.Observed, ParseSessionAuthority(bytes), null),
                HttpStatusCode.BadRequest => new(CloudAuthDisposition.Rejected, ParseSessionRefusal(bytes), "cloud_session_rejected"),
                _ => CatalogRefusal<CloudSessionAuthority>(status, true)
            }, true, maximumResponseBytes: MaximumDriverUsageBatchBytes), cancellationToken);

    private static CloudOperatingSessionSnapshot ParseOperatingSessions(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 16);
        // Rows are read through SessionWrappers with a limit of 2000, and the whole list is built
        // before the snapshot is returned.
        var rows = CatalogRows(document.RootElement, SessionWrappers, 2000, true, false);
        var ids = new HashSet<Guid>();
        return new CloudOperatingSessionSnapshot(CatalogList(rows, row =>
        {
            var id = CatalogGuid(row, "id");
            // A repeated session id invalidates the entire snapshot rather than overwriting the
            // earlier row.
            if (!ids.Add(id)) throw CloudAuthProtocol.Invalid();
            return new CloudOperatingSession(id, CatalogGuid(row, "layoutId"), CatalogText(row, "layoutName", 512),
                CatalogText(row, "name", 512), CatalogInt(row, "status"), CatalogInt(row, "activeParticipantCount"),
                CatalogInt(row, "maxParticipants"), CatalogInt(row, "currentShift"),
                CatalogOptionalInt(row, "richness"), CatalogOptionalBool(row, "canEnd"));
        }, int.MaxValue));
    }

    private static CloudSessionAuthority ParseSessionAuthority(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 16);
        var root = CatalogObject(document.RootElement);
        // "authorityFencePending" defaults to false when absent. The refusal text slot is null on
        // success.
        return new CloudSessionAuthority(CatalogGuid(root, "sessionId"), CatalogGuid(root, "opsSessionId"),
            CatalogGuid(root, "layoutId"), CatalogBool(root, "authorityFencePending", false), null);
    }

    private static CloudSessionAuthority? ParseSessionRefusal(ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using var document = CatalogDocument(bytes, 16);
            var root = CatalogObject(document.RootElement);
            // A refusal carries only the "error" text, with empty ids. A body that fails to parse
            // yields null, and the caller still reports the rejection code.
            return new(Guid.Empty, Guid.Empty, Guid.Empty, false, CatalogOptionalText(root, "error", 4000));
        }
        catch (CloudAuthException) { return null; }
    }

    /// <summary>Reads bounded operating-readiness workflow evidence for one Cloud layout.</summary>
    internal Task<CloudAuthResult<CloudOpsReadinessSnapshot>> GetOpsReadinessAsync(
        CloudAccessGrant grant, Guid layoutId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // An empty layout id is refused locally, so no request is made for it.
        if (layoutId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return Admit(use => SendAsync(use, $"/api/rc/layouts/{layoutId:D}/ops-readiness",
            null, grant.AccessToken,
            () => new CloudAuthResult<CloudOpsReadinessSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new(CloudAuthDisposition.Observed, ParseOpsReadiness(bytes, layoutId), null)
                : CatalogRefusal<CloudOpsReadinessSnapshot>(status, false),
            false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    private static CloudOpsReadinessSnapshot ParseOpsReadiness(ReadOnlyMemory<byte> bytes, Guid layoutId)
    {
        using var document = CatalogDocument(bytes, 16);
        var root = CatalogObject(document.RootElement);
        var snapshotLayoutId = CatalogGuid(root, "layoutId");
        // The layout id echoed in the response must equal the requested one; otherwise the whole
        // snapshot is rejected.
        if (snapshotLayoutId != layoutId) throw CloudAuthProtocol.Invalid();
        var keys = new HashSet<string>(StringComparer.Ordinal);
        // Up to 512 items are read. Keys must be unique under ordinal comparison, so "A" and "a"
        // count as distinct. The tier must be 0, 1 or 2; for example, a tier of 3 rejects the
        // snapshot.
        var items = CatalogChildren(root, "items", 512, row =>
        {
            var key = CatalogText(row, "key", 512);
            if (!keys.Add(key)) throw CloudAuthProtocol.Invalid();
            var tier = CatalogInt(row, "tier");
            if (tier is < 0 or > 2) throw CloudAuthProtocol.Invalid();
            return new CloudOpsReadinessItem(key,
                CatalogText(row, "label", 512),
                tier,
                CatalogText(row, "consequence", 4000),
                CatalogBool(row, "isComplete", false),
                CatalogText(row, "evidence", 4000),
                CatalogText(row, "actionLabel", 512),
                CatalogText(row, "actionSurface", 512),
                CatalogText(row, "actionHref", 2048),
                CatalogText(row, "actionHint", 4000));
        });
        var layoutName = CatalogText(root, "layoutName", 512);
        // An absent "schemaVersion" is treated as 1. The three readiness flags each default to
        // false when missing.
        var schemaVersion = CatalogOptionalInt(root, "schemaVersion") ?? 1;
        var supportsOperations = CatalogBool(root, "supportsOperations", false);
        var essentialsMet = CatalogBool(root, "essentialsMet", false);
        var roleSurfacesMet = CatalogBool(root, "roleSurfacesMet", false);
        return new CloudOpsReadinessSnapshot(snapshotLayoutId, layoutName, schemaVersion,
            supportsOperations, essentialsMet, roleSurfacesMet, items);
    }
}
