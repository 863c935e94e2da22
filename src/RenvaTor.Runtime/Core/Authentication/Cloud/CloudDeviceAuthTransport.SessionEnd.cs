/*
 * Sends session-ending, layout session-lock, switch throw-count and melraren start/confirm
 * requests to the cloud API and turns each HTTP reply into a CloudAuthResult. Every entry point
 * first checks the organization grant and its arguments and throws CloudAuthException
 * "cloud_auth_request_invalid" before any network call. It then hands Admit a delegate that calls
 * SendAsync with a route, an optional body, the grant's access token, a factory for an Uncertain
 * or Unavailable result, and a status-to-result mapper. The mappers parse bodies through the
 * shared Catalog helpers, and the refusal parsers turn parse failures into null so the mapper can
 * fall back to CatalogRefusal. Consist roster parsing, with row truncation tracing and review
 * entries, sits alongside.
 */
using Microsoft.Data.Sqlite;
using RenvaTor.Runtime.Contracts;
using System;
using System.Buffers;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading.Channels;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Ends a session addressed by its session id, reusing the shared end-session request path.
    /// </summary>
    internal System.Threading.Tasks.Task<CloudAuthResult<CloudSessionEnd>>
        EndOpsSessionAsync(
            CloudAccessGrant grant,
            System.Guid sessionId,
            System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // An empty id is rejected locally, so no request is ever sent for a route ending in
        // Guid.Empty.
        if (sessionId == System.Guid.Empty)
        {
            throw new CloudAuthException(
                "cloud_auth_request_invalid",
                null);
        }

        // The "D" format with invariant culture gives the hyphenated 32-hex-digit form, so the
        // route does not depend on the current culture.
        return EndSessionAsync(grant, System.FormattableString.Invariant(
            $"/api/rc/sessions/{sessionId:D}/end"), cancellationToken);
    }

    /// <summary>
    /// Same contract as EndOpsSessionAsync, but the route is keyed by the gameplay session id under
    /// operating-sessions.
    /// </summary>
    internal System.Threading.Tasks.Task<CloudAuthResult<CloudSessionEnd>>
        EndOperatingSessionAsync(
            CloudAccessGrant grant,
            System.Guid gameplaySessionId,
            System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (gameplaySessionId == System.Guid.Empty)
        {
            throw new CloudAuthException(
                "cloud_auth_request_invalid",
                null);
        }

        return EndSessionAsync(grant, System.FormattableString.Invariant(
            $"/api/rc/operating-sessions/{gameplaySessionId:D}/end"),
            cancellationToken);
    }

    /// <summary>
    /// Posts with no body. OK, Created and NoContent all count as Observed, with the body parsed
    /// leniently. BadRequest becomes a Rejected result built from the refusal body. Any other
    /// status goes to CatalogRefusal with its flag set to true.
    /// </summary>
    private System.Threading.Tasks.Task<CloudAuthResult<CloudSessionEnd>>
        EndSessionAsync(
            CloudAccessGrant grant,
            string path,
            System.Threading.CancellationToken cancellationToken)
    {
        return Admit(use => SendAsync<CloudSessionEnd>(use,
            path, null, grant.AccessToken,
            () => new(CloudAuthDisposition.Uncertain, null,
                "cloud_catalog_write_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK or HttpStatusCode.Created
                    or HttpStatusCode.NoContent => new(
                    CloudAuthDisposition.Observed,
                    ParseSessionEnded(bytes), null),
                HttpStatusCode.BadRequest => Refused(
                    ParseSessionEndRefusal(bytes)),
                _ => CatalogRefusal<CloudSessionEnd>(status, true),
            },
            true, HttpMethod.Post, MaximumDriverUsageBatchBytes),
            cancellationToken);
    }

    /// <summary>
    /// Detail is copied from the refusal only when SessionEndProtocol recognizes the reason, so
    /// unrecognized server text never reaches Detail. The null-conditional read covers a refusal
    /// body that failed to parse.
    /// </summary>
    private static CloudAuthResult<CloudSessionEnd> Refused(
        CloudSessionEnd refusal) =>
        new(CloudAuthDisposition.Rejected, refusal,
            "cloud_session_end_rejected")
        {
            Detail = SessionEndProtocol.IsRefusal(refusal?.Reason)
                ? refusal.Reason
                : null,
        };

    /// <summary>
    /// A success body is optional here: NoContent replies arrive empty and yield a record with null
    /// ids, no reason and both flags false.
    /// </summary>
    private static CloudSessionEnd ParseSessionEnded(
        ReadOnlyMemory<byte> bytes)
    {
        if (bytes.IsEmpty)
            return new(null, null, null, false, false, null, null);

        // The document is declared outside the try so that only a successful parse enters the
        // using block. Malformed JSON is treated like an empty body instead of failing the
        // request.
        JsonDocument document;
        try
        {
            document = CatalogDocument(bytes, depth: 6);
        }
        catch (CloudAuthException)
        {
            return new(null, null, null, false, false, null, null);
        }

        using (document)
        {
            var root = document.RootElement;
            // A valid JSON value that is not an object, such as an array, also yields the empty
            // record.
            if (root.ValueKind != JsonValueKind.Object)
                return new(null, null, null, false, false, null, null);
            // Only document-level failures are tolerated. A present id that is not a GUID string
            // still throws from NamedOrNone, because the try covers only CatalogDocument.
            return new(
                NamedOrNone(root, "sessionId"),
                NamedOrNone(root, "opsSessionId"),
                CatalogOptionalText(root, "reason", 512),
                CatalogBool(root, "hostLeaseRevoked", false),
                CatalogBool(root, "participantsNotified", false),
                NamedOrNone(root, "priorHolderUserId"),
                null);
        }
    }

    /// <summary>
    /// Any CloudAuthException while reading the refusal yields null, which Refused accepts and
    /// which leaves Detail null.
    /// </summary>
    private static CloudSessionEnd ParseSessionEndRefusal(
        ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using JsonDocument document = CatalogDocument(bytes, depth: 4);
            var root = CatalogObject(document.RootElement);
            return new(
                null,
                null,
                CatalogOptionalText(root, "reason", 512),
                false,
                false,
                null,
                CatalogOptionalText(root, "error", 4000));
        }
        catch (CloudAuthException) { return null; }
    }

    /// <summary>
    /// Reads an optional GUID. A missing property or JSON null gives null, and a string that parses
    /// to Guid.Empty is also turned into null.
    /// </summary>
    private static System.Guid? NamedOrNone(JsonElement root, string name)
    {
        if (!root.TryGetProperty(name, out var value)
            || value.ValueKind == JsonValueKind.Null)
            return null;
        // A number, an object or an unparseable string is a protocol error tagged with the
        // "guid_kind" rule and the property name, not a silent null.
        if (value.ValueKind != JsonValueKind.String
            || !System.Guid.TryParse(value.GetString(), out var parsed))
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("guid_kind", name));
        return parsed == System.Guid.Empty ? null : parsed;
    }

    /// <summary>
    /// Read-only lookup of who holds a layout's session lock. Only 200 counts as Observed. Every
    /// other status goes to CatalogRefusal with its flag false, and the factory yields Unavailable
    /// instead of Uncertain because a GET changes nothing.
    /// </summary>
    internal System.Threading.Tasks.Task<
        CloudAuthResult<CloudLayoutSessionLock>> GetLayoutSessionLockAsync(
        CloudAccessGrant grant,
        System.Guid layoutId,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (layoutId == System.Guid.Empty)
            throw new CloudAuthException(
                "cloud_auth_request_invalid",
                null);

        return Admit(use => SendAsync<CloudLayoutSessionLock>(use,
            $"/api/rc/layouts/{layoutId:D}/session-lock", null,
            grant.AccessToken, () => new(
                CloudAuthDisposition.Unavailable, null,
                "cloud_auth_unavailable"), (status, bytes) => status == HttpStatusCode.OK
                ? new(CloudAuthDisposition.Observed,
                    ParseLayoutSessionLock(bytes), null)
                : CatalogRefusal<CloudLayoutSessionLock>(status, false),
            false, HttpMethod.Get, MaximumDriverUsageBatchBytes),
            cancellationToken);
    }

    /// <summary>
    /// Enforces that the lock fields agree with each other and throws a protocol error when they
    /// don't.
    /// </summary>
    private static CloudLayoutSessionLock ParseLayoutSessionLock(
        ReadOnlyMemory<byte> bytes)
    {
        using JsonDocument document = CatalogDocument(bytes, depth: 6);
        var root = CatalogObject(document.RootElement);
        var active = CatalogBool(root, "isActive", false);
        var canEnd = CatalogBool(root, "canEnd", false);
        var error = CatalogOptionalText(root, "error", 1000);
        var reason = CatalogOptionalText(root, "reason", 512);
        var hasSession = root.TryGetProperty("session", out var sessionElement)
            && sessionElement.ValueKind != JsonValueKind.Null;
        // An inactive lock must carry no session, error or reason. For example, isActive false
        // together with a session object throws instead of returning Unlocked.
        if (!active)
        {
            if (hasSession || error is not null || reason is not null)
                throw CloudAuthProtocol.Invalid(
                    "session_lock_inactive_with_session");
            return CloudLayoutSessionLock.Unlocked;
        }

        // An active lock needs a session object, an error sentence and the exact reason
        // "layout_session_active". The same error code is thrown even when only the error or the
        // reason is wrong.
        if (!hasSession || error is null
            || reason != "layout_session_active")
        {
            throw CloudAuthProtocol.Invalid(
                "session_lock_active_without_session");
        }
        // The error text becomes the lock's Sentence, and canEnd is passed through unchanged.
        return SessionLockFrom(
            CatalogObject(sessionElement), error, canEnd);
    }

    /// <summary>
    /// Builds a refusal receipt only for the "layout_session_active" reason. Any other reason, or a
    /// missing required error text that makes CatalogText throw, yields null.
    /// </summary>
    private static CloudEditorWriteReceipt ParseSessionLockRefusal(
        ReadOnlyMemory<byte> bytes)
    {
        try
        {
            using JsonDocument document = CatalogDocument(bytes, depth: 4);
            var root = CatalogObject(document.RootElement);
            if (CatalogOptionalText(root, "reason", 512)
                != "layout_session_active")
                return null;
            // Copies Acknowledged with the acknowledgement cleared and the server's error as
            // OperatorMessage.
            return Acknowledged with
            {
                Acknowledged = false,
                OperatorMessage = CatalogText(root, "error", 1000),
            };
        }
        catch (CloudAuthException) { return null; }
    }

    /// <summary>
    /// Only sessionId is required, so CatalogGuid throws when it is absent. startedAtUtc is kept as
    /// text of up to 64 characters and is not parsed as a date.
    /// </summary>
    private static CloudLayoutSessionLock SessionLockFrom(
        JsonElement session,
        string sentence,
        bool canEnd) =>
        new(
            IsActive: true,
            Sentence: sentence,
            CanEnd: canEnd,
            SessionId: CatalogGuid(session, "sessionId"),
            OpsSessionId: CatalogOptionalGuid(session, "opsSessionId"),
            GameplaySessionId: CatalogOptionalGuid(session,
                "gameplaySessionId"),
            SessionName: CatalogOptionalText(session, "sessionName", 512),
            SessionState: CatalogOptionalText(session, "state", 512),
            StartedByName: CatalogOptionalText(session, "startedByName", 512),
            StartedAtUtc: CatalogOptionalText(session, "startedAtUtc", 64));

    /// <summary>
    /// Records per-switch throw counts for one layout in a single POST.
    /// </summary>
    internal System.Threading.Tasks.Task<
        CloudAuthResult<CloudSwitchThrowCountReceipt>>
        RecordSwitchThrowCountsAsync(
            CloudAccessGrant grant,
            CloudSwitchThrowCountRequest request,
            System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        ArgumentNullException.ThrowIfNull(request);
        // Rejects an empty layout id, a default or empty list, or more than 500 rows. It also
        // rejects null rows, empty switch or node ids, counts below 1, a timestamp that is default
        // or not at offset zero, and any repeated SwitchCellId (two rows sharing one id give a
        // distinct count of 1 against a length of 2). A device string that is too long or contains
        // control characters is refused as well.
        if (request.LayoutId == System.Guid.Empty
            || request.Switches.IsDefaultOrEmpty
            || request.Switches.Length > 500
            || request.Switches.Any(row => row is null
                || row.SwitchCellId == System.Guid.Empty
                || row.GraphNodeId == System.Guid.Empty
                || row.Throws < 1
                || row.LastThrownAtUtc is { } moment
                    && (moment == default
                        || moment.Offset != System.TimeSpan.Zero))
            || request.Switches.Select(row => row.SwitchCellId).Distinct()
                .Count() != request.Switches.Length
            || request.Device is { } deviceText
                && (deviceText.Length > MaximumCrewCallsignLength
                    || deviceText.Any(char.IsControl)))
        {
            throw new CloudAuthException("cloud_auth_request_invalid",
                null);
        }

        // The device is sent trimmed and only when it has visible text. Whitespace made only of
        // spaces passes validation and is simply left out of the body.
        var body = new Dictionary<string, object>(StringComparer.Ordinal);
        if (!string.IsNullOrWhiteSpace(request.Device))
            body["device"] = request.Device.Trim();
        // A null GraphNodeId is serialized as null. The timestamp is written in UTC with
        // millisecond precision and a literal Z, and the fff specifier drops sub-millisecond
        // ticks.
        body["switches"] = request.Switches.Select(
            row => new Dictionary<string, object?>(StringComparer.Ordinal)
            {
                ["switchCellId"] = row.SwitchCellId.ToString("D"),
                ["graphNodeId"] = row.GraphNodeId?.ToString("D"),
                ["throws"] = row.Throws,
                ["lastThrownAtUtc"] = row.LastThrownAtUtc?.UtcDateTime
                    .ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                        System.Globalization.CultureInfo.InvariantCulture),
            }).ToArray();
        var route = System.FormattableString.Invariant(
            $"/api/rc/layouts/{request.LayoutId:D}/switches/throw-counts");
        // The row count is captured so the success parser can check recorded and unknown ids
        // against what was sent.
        var sent = request.Switches.Length;
        // BadRequest and NotFound become Rejected only when the body carries the expected reason
        // string, which is reused as the result code. Otherwise they fall back to CatalogRefusal,
        // with its flag false for BadRequest and true for all other statuses.
        return Admit(use => SendAsync<CloudSwitchThrowCountReceipt>(use,
            route, body, grant.AccessToken,
            () => new(CloudAuthDisposition.Uncertain, null,
                "cloud_catalog_write_uncertain"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new(
                    CloudAuthDisposition.Observed,
                    ParseThrowCountsRecorded(bytes, sent), null),
                HttpStatusCode.BadRequest => ParseThrowCountRefusal(
                    bytes, "throw_counts_invalid") is { } refusal
                    ? new(CloudAuthDisposition.Rejected, refusal, refusal.Reason)
                    : CatalogRefusal<CloudSwitchThrowCountReceipt>(status, false),
                HttpStatusCode.NotFound => ParseThrowCountRefusal(
                    bytes, MeshPairingLayoutNotFound) is { } missing
                    ? new(CloudAuthDisposition.Rejected, missing, missing.Reason)
                    : CatalogRefusal<CloudSwitchThrowCountReceipt>(status, true),
                _ => CatalogRefusal<CloudSwitchThrowCountReceipt>(status, true),
            },
            true, HttpMethod.Post, MaximumDriverUsageBatchBytes),
            cancellationToken);
    }

    /// <summary>
    /// Validates the success receipt against the request size.
    /// </summary>
    private static CloudSwitchThrowCountReceipt ParseThrowCountsRecorded(
        ReadOnlyMemory<byte> bytes, int sent)
    {
        using JsonDocument document = CatalogDocument(bytes,
            depth: 4);
        var root = CatalogObject(document.RootElement);
        var recorded = CatalogInt(root, "recorded");
        // For example, with 3 rows sent, a recorded value of 4 or -1 throws the "recorded_range"
        // protocol error.
        if (recorded < 0 || recorded > sent)
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("recorded_range", "recorded"));
        // added must be a present JSON number that fits in Int64 and is not negative. A missing or
        // fractional value throws.
        if (!root.TryGetProperty("added", out var added)
            || added.ValueKind != JsonValueKind.Number
                || !added.TryGetInt64(out var addedValue)
                || addedValue < 0)
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("added_range", "added"));
        // Unknown switch ids are read with the sent count as their limit.
        var unknown = CatalogGuids(root, "unknownSwitchCellIds", sent);
        return new(true, recorded, addedValue, unknown,
            Reason: null, OperatorMessage: null);
    }

    /// <summary>
    /// Returns a failure receipt only when the body's reason exactly matches the expected one. A
    /// different reason or an unreadable body gives null, so the caller uses its generic refusal.
    /// </summary>
    private static CloudSwitchThrowCountReceipt ParseThrowCountRefusal(
        ReadOnlyMemory<byte> bytes, string reason)
    {
        try
        {
            using JsonDocument document = CatalogDocument(bytes, depth: 4);
            var root = CatalogObject(document.RootElement);
            if (CatalogOptionalText(root, "reason", 512) != reason)
                return null;
            return new(
                Recorded: false,
                RecordedSwitches: 0,
                Added: 0,
                UnknownSwitchCellIds: ImmutableArray<System.Guid>.Empty,
                Reason: reason,
                OperatorMessage: CatalogOptionalText(root, "error", 4000));
        }
        catch (CloudAuthException) { return null; }
    }

    /// <summary>
    /// The request shape decides both body and route. With a LayoutId it posts layoutId,
    /// BlockCellId and OwnedSensorIndex to the layout start route; without one it posts only
    /// rulebookId to the plain start route.
    /// </summary>
    internal System.Threading.Tasks.Task<CloudAuthResult<CloudMelrarenSession>> StartMelrarenSessionAsync(
        CloudAccessGrant grant,
        CloudMelrarenStartRequest request,
        System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudDesktopOpsValidation.Valid(request))
            throw new CloudAuthException(
                "cloud_auth_request_invalid",
                null);
        object body = request.LayoutId is { } layoutId
            ? new { layoutId, request.BlockCellId, request.OwnedSensorIndex }
            : new { rulebookId = request.RulebookId };
        var path = request.LayoutId is null
            ? "/api/rc/melraren/start"
            : "/api/rc/melraren/layout/start";
        return Admit(use => SendAsync<CloudMelrarenSession>(
            use, path, body,
            grant.AccessToken, () => new(CloudAuthDisposition.Uncertain,
                null,
                "cloud_catalog_write_uncertain"), (status, bytes) => status
                switch
            {
                // OK and Created both parse a session. BadRequest yields a Rejected result whose
                // session id is Guid.Empty and whose text comes from RefusalWords.
                HttpStatusCode.OK or HttpStatusCode.Created => new(
                CloudAuthDisposition.Observed,
                ParseMelrarenSession(bytes), null),
                HttpStatusCode.BadRequest => new(
                CloudAuthDisposition.Rejected,
                new(Guid.Empty, RefusalWords(bytes)), "cloud_melraren_rejected"),
                _ => CatalogRefusal<CloudMelrarenSession>(status, true),
            }, uncertainRefusals: true,
            maximumResponseBytes: MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Confirms a proposal addressed by its turn id, sending the session id and proposal hash in
    /// the body.
    /// </summary>
    internal System.Threading.Tasks.Task<CloudAuthResult<CloudMelrarenConfirmation>>
        ConfirmMelrarenProposalAsync(
            CloudAccessGrant grant,
            CloudMelrarenConfirmRequest request,
            System.Threading.CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudDesktopOpsValidation.Valid(request))
            throw new CloudAuthException(
                "cloud_auth_request_invalid",
                null);
        return Admit(use => SendAsync<CloudMelrarenConfirmation>(
            use, System.FormattableString.Invariant(
                $"/api/rc/melraren/proposals/{request.TurnId:D}/confirm"),
            new { request.SessionId, request.ProposalHash },
            grant.AccessToken, () => new(CloudAuthDisposition.Uncertain,
                null,
                "cloud_catalog_write_uncertain"), (status, bytes) => status
                switch
            {
                // The request is passed to the confirmation parser along with the body. BadRequest
                // and Conflict both become Rejected results carrying RefusalWords text.
                HttpStatusCode.OK =>
                new(CloudAuthDisposition.Observed,
                ParseMelrarenConfirmation(bytes, request), null),
                HttpStatusCode.BadRequest or HttpStatusCode.Conflict =>
                new(CloudAuthDisposition.Rejected, new(null, false,
                RefusalWords(bytes)), "cloud_melraren_rejected"),
                _ => CatalogRefusal<CloudMelrarenConfirmation>(status, true),
            }, uncertainRefusals: true,
            maximumResponseBytes: MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Parses at most 4000 consist rows. Per-field failures are collected on each row's defect
    /// record instead of failing the whole list.
    /// </summary>
    private static CloudRosterSnapshot ParseConsists(ReadOnlyMemory<byte> bytes)
    {
        using JsonDocument document = CatalogDocument(bytes, depth: 16);
        var rows = CatalogRows(document.RootElement, ItemWrappers, 4000, false, true);
        var truncation = Truncation(
            rows, 4000, "/api/rc/consists");
        var identifiers = new HashSet<Guid>();
        var consists = CatalogList(rows, row =>
        {
            var defects = new CatalogRowDefects();
            var id = defects.Read<Guid?>(() => CatalogGuid(row, "id"), null, "id", required: true);
            // When an id repeats, the later row is flagged on "id" and loses its id, so the first
            // occurrence keeps it.
            if (id is { } present && !identifiers.Add(present))
            {
                defects.Flag("id", true);
                id = null;
            }
            return new CloudRosterConsist(
                id,
                defects.Read(() => CatalogText(row, "name", 512), "", "name"),
                defects.Read(() => CatalogOptionalInt(row, "consistAddress"), null, "consistAddress"),
                defects.Read(() => CatalogText(row, "consistType", 512), "", "consistType"),
                defects.Read(() => CatalogBool(row, "isActive", false), false, "isActive"),
                defects.Read(() => CatalogOptionalGuid(row, "leadLocomotiveId"), null, "leadLocomotiveId"),
                defects.Members(row),
                defects.Review(row));
        },
        4000);
        // Only consists are produced here, so the item list is always empty.
        return new(
            ImmutableArray<CloudRosterItem>.Empty,
            consists,
            truncation);
    }

    /// <summary>
    /// Traces how many rows were kept. It returns null when nothing was cut; otherwise it writes a
    /// second trace line and returns the cap and the real count, for example 4000 and 4500 when
    /// 4500 rows arrived against a cap of 4000.
    /// </summary>
    private static CloudCatalogTruncation Truncation(
        JsonElement rows,
        int maximumRows,
        string path)
    {
        var present = rows.GetArrayLength();
        var kept = Math.Min(present, maximumRows);
        RuntimeTrace.Write(FormattableString.Invariant($"cloud {path} read {kept} of {present} rows"));
        if (present <= maximumRows)
            return null;
        RuntimeTrace.Write(FormattableString.Invariant($"cloud {path} truncated at {maximumRows} of {present} rows"));
        return new(maximumRows, present);
    }

    /// <summary>
    /// Each needsReview entry requires reason and field text, takes at most 256 ids, and defaults
    /// blocksOperation to false. The number of entries is capped by MaximumPackageStateLength.
    /// </summary>
    private static ImmutableArray<CloudReviewEntry> CatalogReview(JsonElement row) =>
        CatalogChildren(row, "needsReview", MaximumPackageStateLength, entry => new CloudReviewEntry(
            CatalogText(entry, "reason", 512),
            CatalogText(entry, "field", 512),
            CatalogGuids(entry, "ids", 256),
            CatalogBool(entry, "blocksOperation", false)));
}
