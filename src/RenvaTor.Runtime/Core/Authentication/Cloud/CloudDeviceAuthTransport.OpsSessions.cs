/*
 * Wraps the cloud operations-session endpoints (list sessions, list participants, create, join,
 * lifecycle actions, layout state), plus organization listing and organization switching. Every
 * entry point first runs ValidateOrganizationGrant, then hands a request to Admit and SendAsync
 * with two things: a fallback result factory, which is Unavailable for reads and Uncertain for
 * writes, and a mapper from HTTP status and body bytes to a CloudAuthResult. The static parsers
 * turn JSON bodies into immutable records. They reject duplicate ids, malformed keys and oversized
 * collections by throwing CloudAuthProtocol.Invalid.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Sends a GET to the sessions collection. A 200 is parsed into a snapshot that holds only
    /// sessions; any other status goes to CatalogRefusal with false, the same flag every read here
    /// passes.
    /// </summary>
    internal Task<CloudAuthResult<CloudOpsSessionSnapshot>> GetOpsSessionsAsync(CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        // Grant validation throws before anything is admitted, so a bad grant surfaces as an
        // exception rather than as a CloudAuthResult.
        ValidateOrganizationGrant(grant);
        return Admit(use => SendAsync(use, "/api/rc/sessions", null, grant.AccessToken,
            () => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK ? new(CloudAuthDisposition.Observed, ParseOpsSessions(bytes), null) : CatalogRefusal<CloudOpsSessionSnapshot>(status, false), false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Lists the participants of one session. The id is formatted with "D", the hyphenated form, to
    /// build the path, and the 200 body fills only the participant half of the snapshot.
    /// </summary>
    internal Task<CloudAuthResult<CloudOpsSessionSnapshot>> GetOpsSessionParticipantsAsync(CloudAccessGrant grant, Guid sessionId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (sessionId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");
        return Admit(use => SendAsync(use, $"/api/rc/sessions/{sessionId:D}/participants", null, grant.AccessToken,
            () => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK ? new(CloudAuthDisposition.Observed, ParseOpsParticipants(bytes), null) : CatalogRefusal<CloudOpsSessionSnapshot>(status, false), false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Creates a session by POSTing a JSON body. A 200 alone does not mean success, because
    /// ParseOpsSessionCreated still inspects the body. This call leaves the method and size
    /// arguments to their defaults, unlike the reads.
    /// </summary>
    internal Task<CloudAuthResult<CloudOpsSessionReceipt>> CreateOpsSessionAsync(
        CloudAccessGrant grant,
        CloudOpsSessionCreateRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // Input rules checked here: the request is non-null, the layout id is non-empty, richness
        // is zero or more, and the session name passes TextValid within 512. Era is optional but
        // must pass the same check when present.
        if (request is null ||
            request.LayoutId == Guid.Empty ||
            request.Richness < 0 ||
            !CloudAuthProtocol.TextValid(request.SessionName, 512, false) ||
            request.Era is not null && !CloudAuthProtocol.TextValid(request.Era, 512, false))
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        // The anonymous object's property names become the JSON field names, so they are written
        // in the server's camelCase spelling.
        var body = new { layoutId = request.LayoutId, sessionName = request.SessionName, era = request.Era, richness = request.Richness };
        return Admit(use => SendAsync(use, "/api/rc/sessions", body, grant.AccessToken,
            () => new(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status == HttpStatusCode.OK
                ? ParseOpsSessionCreated(bytes)
                : CatalogRefusal<CloudOpsSessionReceipt>(status, true), true), cancellationToken);
    }

    /// <summary>
    /// Joining is a body-less POST through the shared write path, so it maps statuses the same way
    /// as lifecycle actions.
    /// </summary>
    internal Task<CloudAuthResult<CloudOpsSessionAction>> JoinOpsSessionAsync(CloudAccessGrant grant, Guid sessionId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (sessionId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteOpsSessionAsync(grant, $"/api/rc/sessions/{sessionId:D}/join", cancellationToken);
    }

    internal Task<CloudAuthResult<CloudOpsSessionAction>> RunOpsSessionLifecycleAsync(
        CloudAccessGrant grant,
        CloudOpsSessionLifecycleRequest request,
        CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // The action text goes straight into the URL, so it is accepted only after
        // IsOpsSessionAction approves it. For example, an approved action gives the path
        // /api/rc/sessions/{id}/{action}.
        if (request is null || request.SessionId == Guid.Empty || !CloudDesktopOpsProtocol.IsOpsSessionAction(request.Action))
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteOpsSessionAsync(grant, $"/api/rc/sessions/{request.SessionId:D}/{request.Action}", cancellationToken);
    }

    /// <summary>
    /// Fetches a session's layout state. The requested id is passed to the parser so that a body
    /// describing a different session is rejected rather than returned.
    /// </summary>
    internal Task<CloudAuthResult<CloudOpsLayoutState>> GetOpsSessionStateAsync(CloudAccessGrant grant, Guid sessionId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (sessionId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");
        return Admit(use => SendAsync(use, $"/api/rc/sessions/{sessionId:D}/state", null, grant.AccessToken,
            () => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK ? new(CloudAuthDisposition.Observed, ParseOpsLayoutState(bytes, sessionId), null) : CatalogRefusal<CloudOpsLayoutState>(status, false), false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Shared POST for join and lifecycle actions. A 200, 201 or 204 is Observed. A 400 becomes
    /// Rejected, carrying the body's refusal words in an otherwise empty action. Every other status
    /// goes to CatalogRefusal with true, the flag the writes use.
    /// </summary>
    private Task<CloudAuthResult<CloudOpsSessionAction>> WriteOpsSessionAsync(CloudAccessGrant grant, string path, CancellationToken cancellationToken)
        => Admit(use => SendAsync(use, path, null, grant.AccessToken,
            () => new(CloudAuthDisposition.Uncertain, null, "cloud_catalog_write_uncertain"),
            (status, bytes) => status is HttpStatusCode.OK or HttpStatusCode.Created or HttpStatusCode.NoContent
                ? new(CloudAuthDisposition.Observed, ParseOpsSessionAction(bytes), null)
                : status == HttpStatusCode.BadRequest
                    ? new(CloudAuthDisposition.Rejected, new(Guid.Empty, false, RefusalWords(bytes)), "cloud_ops_session_rejected")
                    : CatalogRefusal<CloudOpsSessionAction>(status, true), true, HttpMethod.Post, MaximumDriverUsageBatchBytes), cancellationToken);

    private static CloudOpsSessionSnapshot ParseOpsSessions(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 16);
        var rows = CatalogRows(document.RootElement, SessionWrappers, 2000, true, false);
        var ids = new HashSet<Guid>();
        // A repeated session id anywhere in the rows fails the whole response. For example, two
        // rows with the same id throw on the second HashSet.Add. The participant list is left
        // empty.
        return new(CatalogList(rows, row =>
        {
            var id = CatalogGuid(row, "id");
            if (!ids.Add(id)) throw CloudAuthProtocol.Invalid();
            return new CloudOpsSessionSummary(id, CatalogText(row, "sessionName", 512), CatalogText(row, "status", 512), CatalogGuid(row, "layoutId"), CatalogInt(row, "participantCount"), CatalogOptionalText(row, "richness", 512), CatalogOptionalBool(row, "canEnd"));
        }, int.MaxValue), []);
    }

    private static CloudOpsSessionSnapshot ParseOpsParticipants(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 16);
        var rows = CatalogRows(document.RootElement, ParticipantWrappers, 2000, true, false);
        var ids = new HashSet<Guid>();
        // Mirrors ParseOpsSessions with the halves swapped: sessions stay empty and participants
        // are filled, each with a unique id.
        return new([], CatalogList(rows, row =>
        {
            var id = CatalogGuid(row, "id");
            if (!ids.Add(id)) throw CloudAuthProtocol.Invalid();
            return new CloudOpsParticipant(id, CatalogText(row, "displayName", 512), CatalogText(row, "participantType", 512), CatalogText(row, "authorityLevel", 512));
        }, int.MaxValue));
    }

    private static CloudAuthResult<CloudOpsSessionReceipt> ParseOpsSessionCreated(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 4);
        var root = CatalogObject(document.RootElement);
        // A missing or false success flag skips reading sessionId entirely and yields Rejected
        // with the server's optional errorMessage.
        var success = CatalogBool(root, "success", false);
        var id = success ? CatalogGuid(root, "sessionId") : Guid.Empty;
        // A true success flag with a Guid.Empty id is also treated as Rejected, so Observed always
        // carries a non-empty session id.
        return success && id != Guid.Empty
            ? new(CloudAuthDisposition.Observed, new(id, null), null)
            : new(CloudAuthDisposition.Rejected, new(Guid.Empty, CatalogOptionalText(root, "errorMessage", 4000)), "cloud_ops_session_rejected");
    }

    /// <summary>
    /// Deliberately lenient, because the write already succeeded by status. An empty body (as on a
    /// 204), an unparsable body, or a non-object root all yield an empty action with the fence flag
    /// false instead of failing.
    /// </summary>
    private static CloudOpsSessionAction ParseOpsSessionAction(ReadOnlyMemory<byte> bytes)
    {
        if (bytes.IsEmpty) return new(Guid.Empty, false, null);
        // The document is declared outside the try so that only a successful parse reaches the
        // using block. Only CloudAuthException is swallowed; any other exception still propagates.
        JsonDocument document;
        try
        {
            document = CatalogDocument(bytes, 6);
        }
        catch (CloudAuthException)
        {
            return new(Guid.Empty, false, null);
        }
        using (document)
        {
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return new(Guid.Empty, false, null);
            // A missing layoutId falls back to Guid.Empty, and a missing authorityFencePending
            // reads as false.
            return new(CatalogOptionalGuid(root, "layoutId") ?? Guid.Empty,
                CatalogBool(root, "authorityFencePending", false), null);
        }
    }

    private static CloudOpsLayoutState ParseOpsLayoutState(ReadOnlyMemory<byte> bytes, Guid sessionId)
    {
        using var document = CatalogDocument(bytes, 8);
        var root = CatalogObject(document.RootElement);
        // The response must echo the requested session id, otherwise the whole state is discarded
        // as invalid.
        if (CatalogGuid(root, "sessionId") != sessionId) throw CloudAuthProtocol.Invalid();
        // CatalogLong maps a missing or null sequence number to 0, so a fresh session reads as
        // sequence 0.
        var last = CatalogLong(root, "lastSequenceNumber");
        return new(sessionId, CatalogGuid(root, "layoutId"), last,
            StateEntries(root, "turnoutStates", entry => CatalogText(entry, "position", 512)),
            BlockEntries(root, "blockStates"),
            StateEntries(root, "signalStates", entry => CatalogText(entry, "aspect", 512)),
            TrainStates(root));
    }
    /// <summary>
    /// Turnouts and signals share this builder. Only the per-entry reader differs: it reads
    /// position for turnouts and aspect for signals.
    /// </summary>
    private static ImmutableArray<CloudOpsStateEntry> StateEntries(
        JsonElement root, string name, Func<JsonElement, string> read)
    {
        var builder = ImmutableArray.CreateBuilder<CloudOpsStateEntry>();
        foreach (var (id, entry) in KeyedEntries(root, name)) builder.Add(new(id, read(entry)));
        return builder.ToImmutable();
    }

    private static ImmutableArray<CloudOpsBlockEntry> BlockEntries(JsonElement root, string name)
    {
        var builder = ImmutableArray.CreateBuilder<CloudOpsBlockEntry>();
        foreach (var (id, entry) in KeyedEntries(root, name))
            builder.Add(new(id, CatalogBool(entry, "isOccupied", false)));
        return builder.ToImmutable();
    }

    /// <summary>
    /// Yields (key id, value) pairs from a JSON object keyed by GUID strings. An absent or null
    /// property gives an empty sequence, and any other non-object throws. Each key must parse to a
    /// non-empty GUID that has not been seen yet, and its value must be an object. Because
    /// Guid.TryParse ignores case, "AB…" and "ab…" collide and are rejected as duplicates. Checks
    /// run lazily while the caller enumerates, so a bad entry aborts the builder midway.
    /// </summary>
    private static IEnumerable<(Guid, JsonElement)> KeyedEntries(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)) yield break;
        if (value.ValueKind == JsonValueKind.Null) yield break;
        if (value.ValueKind != JsonValueKind.Object) throw CloudAuthProtocol.Invalid();
        var seen = new HashSet<Guid>();
        var count = 0;
        foreach (var property in value.EnumerateObject())
        {
            // The limit is counted before any other check, so the 100,001st entry throws even if
            // it is well formed.
            if (++count > 100000) throw CloudAuthProtocol.Invalid();
            if (!Guid.TryParse(property.Name, out var id) || id == Guid.Empty || !seen.Add(id) || property.Value.ValueKind != JsonValueKind.Object) throw CloudAuthProtocol.Invalid();
            yield return (id, property.Value);
        }
    }
    private static ImmutableArray<CloudOpsTrainState> TrainStates(JsonElement root)
    {
        var builder = ImmutableArray.CreateBuilder<CloudOpsTrainState>();
        var ids = new HashSet<Guid>();
        // Object keys are ignored here. Train identity comes from each entry's trainId, which must
        // be unique across entries. blockId is optional.
        foreach (var (_, entry) in KeyedEntriesBounded(root, "trainStates"))
        {
            var id = CatalogGuid(entry, "trainId"); if (!ids.Add(id)) throw CloudAuthProtocol.Invalid();
            builder.Add(new(id, CatalogText(entry, "name", 512), CatalogInt(entry, "speed"), CatalogText(entry, "direction", 512), CatalogOptionalGuid(entry, "blockId")));
        }
        return builder.ToImmutable();
    }
    private static IEnumerable<(Guid, JsonElement)> KeyedEntriesBounded(JsonElement root, string name)
    { var count = 0; foreach (var item in KeyedEntries(root, name)) { if (++count > 4000) throw CloudAuthProtocol.Invalid(); yield return item; } }

    private static long CatalogLong(JsonElement row, string name)
    {
        // Missing or null reads as 0. A non-number, a fraction such as 3.5, a value outside long
        // range, or a negative such as -1 all throw Invalid.
        if (!row.TryGetProperty(name, out var value) || value.ValueKind == JsonValueKind.Null) return 0;
        if (value.ValueKind != JsonValueKind.Number || !value.TryGetInt64(out var number) || number < 0) throw CloudAuthProtocol.Invalid();
        return number;
    }

    internal Task<CloudAuthResult<CloudOrganizationDirectory>> GetOrganizationsAsync(
        CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // Statuses 404, 405 and 501 become "cloud_organizations_unsupported", so a server without
        // this endpoint is told apart from an outage. Other failures use Refusal rather than
        // CatalogRefusal, and the 1,048,576 here (1 MiB) stands where the reads above pass
        // MaximumDriverUsageBatchBytes.
        return Admit(use => SendAsync(use, "/api/organizations/user-organizations", null, grant.AccessToken,
            () => new(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new(CloudAuthDisposition.Observed, ParseOrganizations(bytes), null)
                : status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
                    ? new(CloudAuthDisposition.Unavailable, null, "cloud_organizations_unsupported")
                    : Refusal<CloudOrganizationDirectory>(status, false), false, HttpMethod.Get, 1_048_576), cancellationToken);
    }

    /// <summary>
    /// Checks both the prior grant and the target id before admitting the switch. The result
    /// carries the grant produced by SwitchOrganizationAsync.
    /// </summary>
    internal Task<CloudAuthResult<CloudAccessGrant>> AuthorizeOrganizationAsync(
        CloudAccessGrant prior, Guid targetOrganizationId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(prior);
        if (targetOrganizationId == Guid.Empty) throw new CloudAuthException("cloud_auth_request_invalid");
        // The switch itself, with its grant checks, is SwitchOrganizationAsync.
        return Admit(use => SwitchOrganizationAsync(prior, use, targetOrganizationId), cancellationToken);
    }

    private void ValidateOrganizationGrant(CloudAccessGrant grant)
    {
        // A null grant, or an access token that fails SecretValid with the 32,768 limit, is
        // reported as "cloud_auth_binding_invalid".
        if (grant is null || !CloudAuthProtocol.SecretValid(grant.AccessToken, 32_768))
            throw new CloudAuthException("cloud_auth_binding_invalid");
        // The stored binding is then checked against this transport's origin and nodeId fields,
        // followed by the access binding of the grant itself.
        CloudAuthProtocol.Binding(grant.Stored, origin, nodeId);
        CloudAuthProtocol.AccessBinding(grant);
    }

    /// <summary>
    /// The checks run in order: 404 means unsupported, 429 means rate limited, and 408 or any 5xx
    /// means unavailable. For 400, 401 and 403 the body's error code is read, and only the three
    /// exact pairs listed become Rejected. Everything else falls through to Uncertain, including a
    /// 403 whose error is anything other than "organization_not_permitted".
    /// </summary>
    private static CloudAuthResult<CloudAccessGrant> OrganizationSwitchRefusal(HttpStatusCode status, ReadOnlyMemory<byte> bytes)
    {
        if (status == HttpStatusCode.NotFound)
            return new(CloudAuthDisposition.Unavailable, null, "cloud_organization_switch_unsupported");
        if (status == HttpStatusCode.TooManyRequests)
            return new(CloudAuthDisposition.Unavailable, null, "cloud_auth_rate_limited");
        // The relational pattern on the enum covers every code from 500 upward, so a 503 lands
        // here too.
        if (status is HttpStatusCode.RequestTimeout or >= HttpStatusCode.InternalServerError)
            return new(CloudAuthDisposition.Unavailable, null, "cloud_organization_switch_unavailable");
        if (status is HttpStatusCode.BadRequest or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            using (var document = CloudAuthProtocol.Document(bytes))
            {
                // The error code is read with a 64 limit and then compared for exact equality, so
                // any other spelling matches none of the pairs.
                var error = CloudAuthProtocol.Text(document.RootElement, "error", 64);
                if (status == HttpStatusCode.BadRequest && error == "invalid_request")
                    return new(CloudAuthDisposition.Rejected, null, "cloud_auth_request_rejected");
                if (status == HttpStatusCode.Unauthorized && error == "device_session_invalid")
                    return new(CloudAuthDisposition.Rejected, null, "cloud_auth_credential_rejected");
                if (status == HttpStatusCode.Forbidden && error == "organization_not_permitted")
                    return new(CloudAuthDisposition.Rejected, null, "cloud_organization_not_permitted");
            }
        return new(CloudAuthDisposition.Uncertain, null, "cloud_organization_switch_uncertain");
    }
}
