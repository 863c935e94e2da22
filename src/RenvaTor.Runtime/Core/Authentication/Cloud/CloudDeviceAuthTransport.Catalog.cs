/*
 * Fetches role-panel data, panel decisions and rolling stock from the cloud catalog API and turns
 * the JSON replies into snapshot and receipt records. Each request method first validates the
 * organization grant and its own arguments, throwing CloudAuthException on bad input. For role
 * routes, it then returns an Unavailable "cloud_catalog_unsupported" result, without sending
 * anything, when the service does not serve that role. Otherwise it passes SendAsync, through
 * Admit, a path, the access token, a fallback that builds the Unavailable result, and a status
 * mapper: success codes reach a parser, and any other status goes to CatalogRefusal.
 */
namespace RenvaTor.Runtime.Core.Authentication.Cloud;

using System.Collections.Immutable;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using static RenvaTor.Runtime.Core.Authentication.Cloud.CloudAuthProtocol;

internal sealed partial class CloudDeviceAuthTransport
{
    /// <summary>
    /// Reads one decision item for a role. The tag must pass TagValid and itemId must be non-empty
    /// before anything is sent. The parsed detail is placed on an otherwise empty panel through a
    /// with expression. ParsePanelDecision rejects a reply whose id or tag differs from the ones
    /// requested here.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelDecisionAsync(CloudAccessGrant grant, string roleKey, string tag, Guid itemId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudDesktopOpsProtocol.IsRoleKey(roleKey) || !TagValid(tag) || itemId == Guid.Empty)
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        // The role check runs after argument validation, so an unserved role with valid arguments
        // yields a result rather than an exception, and costs no network request.
        return CloudDesktopOpsProtocol.ServiceServesRole(roleKey) is false
            ? UnsupportedRole()
            : Admit(use => SendAsync(use, $"/api/rc/roles/{roleKey}/decisions/{Uri.EscapeDataString(tag)}/{itemId:D}", null, grant.AccessToken,
                () => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
                (status, bytes) => status switch
                {
                    HttpStatusCode.OK => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Observed, EmptyPanel(roleKey) with { Decision = ParsePanelDecision(bytes, itemId, tag) }),
                    _ => CatalogRefusal<CloudRolePanelSnapshot>(status),
                }, false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Reads the role's board packet. includeClosed is written as lowercase "true" or "false",
    /// because bool.ToString would put "True" or "False" into the query string.
    /// </summary>
    internal Task<CloudAuthResult<CloudRolePanelSnapshot>> GetRolePanelBoardPacketAsync(CloudAccessGrant grant, string roleKey, bool includeClosed, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudDesktopOpsProtocol.IsRoleKey(roleKey))
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        return CloudDesktopOpsProtocol.ServiceServesRole(roleKey) is false
            ? UnsupportedRole()
            : Admit(use => SendAsync(use, $"/api/rc/roles/{roleKey}/board-packet?includeClosed={(includeClosed ? "true" : "false")}", null, grant.AccessToken,
                () => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
                (status, bytes) => status switch
                {
                    HttpStatusCode.OK => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Observed, EmptyPanel(roleKey) with { BoardPacket = ParseBoardPacket(bytes) }),
                    _ => CatalogRefusal<CloudRolePanelSnapshot>(status),
                }, false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Records a decision for an item. The note is optional, but when present it must pass
    /// TextValid with 4000 as the limit. For an unserved role, the unsupported result is wrapped in
    /// Task.FromResult, since this method returns a different result type than UnsupportedRole.
    /// Both 201 Created and 200 OK count as success.
    /// </summary>
    internal Task<CloudAuthResult<CloudPanelDecisionReceipt>> RecordPanelDecisionAsync(CloudAccessGrant grant, CloudPanelDecisionRequest request, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        if (request is null || !CloudDesktopOpsProtocol.IsRoleKey(request.RoleKey) || !CloudDesktopOpsProtocol.IsDecision(request.Decision) || request.ItemId == Guid.Empty || !TagValid(request.Tag) ||
            request.Note is not null && !TextValid(request.Note, 4000, true))
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        if (CloudDesktopOpsProtocol.ServiceServesRole(request.RoleKey) is false)
        {
            return Task.FromResult(new CloudAuthResult<CloudPanelDecisionReceipt>(CloudAuthDisposition.Unavailable, null, "cloud_catalog_unsupported"));
        }
        // The anonymous body serializes only ItemId, Tag and Note. The role key travels in the
        // path instead.
        var body = new { request.ItemId, request.Tag, request.Note };
        // itemId and tag are held in locals for the response lambda, so ParseDecisionReceipt can
        // check the server's echo against what was sent.
        var itemId = request.ItemId;
        var tag = request.Tag;
        return Admit(use => SendAsync(use, $"/api/rc/roles/{request.RoleKey}/decisions", body, grant.AccessToken,
            () => new CloudAuthResult<CloudPanelDecisionReceipt>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status switch
            {
                HttpStatusCode.Created or HttpStatusCode.OK => new CloudAuthResult<CloudPanelDecisionReceipt>(CloudAuthDisposition.Observed, ParseDecisionReceipt(bytes, itemId, tag)),
                _ => CatalogRefusal<CloudPanelDecisionReceipt>(status),
            }, true, HttpMethod.Post, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Shared GET for a named role surface, with a caller-supplied parser that has the shape of
    /// ParsePanelDefinition and receives the reply bytes plus the role key. Validation and the
    /// unsupported-role short circuit follow the same order as the public role methods.
    /// </summary>
    private Task<CloudAuthResult<CloudRolePanelSnapshot>> ReadRolePanelAsync(CloudAccessGrant grant, string roleKey, string surface, Func<ReadOnlyMemory<byte>, string, CloudRolePanelSnapshot> parse, CancellationToken cancellationToken)
    {
        ValidateOrganizationGrant(grant);
        if (!CloudDesktopOpsProtocol.IsRoleKey(roleKey))
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        return CloudDesktopOpsProtocol.ServiceServesRole(roleKey) is false
            ? UnsupportedRole()
            : Admit(use => SendAsync(use, $"/api/rc/roles/{roleKey}/{surface}", null, grant.AccessToken,
                () => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
                (status, bytes) => status switch
                {
                    HttpStatusCode.OK => new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Observed, parse(bytes, roleKey)),
                    _ => CatalogRefusal<CloudRolePanelSnapshot>(status),
                }, false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Returns the same Unavailable "cloud_catalog_unsupported" result used by every role route
    /// when the service does not serve the role.
    /// </summary>
    private static Task<CloudAuthResult<CloudRolePanelSnapshot>> UnsupportedRole() =>
        Task.FromResult(new CloudAuthResult<CloudRolePanelSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_catalog_unsupported"));

    /// <summary>
    /// A snapshot carrying only the role key, with null members and empty lists. Callers fill
    /// exactly one member through with, so each result carries only the data its endpoint returned.
    /// </summary>
    private static CloudRolePanelSnapshot EmptyPanel(string roleKey) => new(roleKey, null, null, ImmutableArray<CloudPanelBriefItem>.Empty, ImmutableArray<CloudPanelInitiative>.Empty, ImmutableArray<CloudPanelCalendarEvent>.Empty, null, null);

    /// <summary>
    /// The tag must be 1 to 64 characters, each an ASCII letter, digit or hyphen. For example,
    /// "ops-7" passes, while "", "ops_7" or a 65-character tag fail, as does null through the
    /// pattern match.
    /// </summary>
    private static bool TagValid(string? tag) => tag is { Length: > 0 and <= 64 } && tag.All(character => char.IsAsciiLetterOrDigit(character) || character == '-');

    /// <summary>
    /// The reply must be 1 to 262144 bytes and its root must be a JSON object. The document is
    /// disposed once checked, and the raw text is kept as the definition rather than a parsed tree.
    /// </summary>
    private static CloudRolePanelSnapshot ParsePanelDefinition(ReadOnlyMemory<byte> bytes, string roleKey)
    {
        if (bytes.IsEmpty || bytes.Length > 262144)
        {
            throw Invalid();
        }
        using (var document = CatalogDocument(bytes))
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw Invalid();
            }
        }
        string json;
        try
        {
            // The second constructor argument makes invalid UTF-8 throw DecoderFallbackException,
            // which is mapped to Invalid. The first argument means no byte-order mark is emitted.
            json = new UTF8Encoding(false, true).GetString(bytes.Span);
        }
        catch (DecoderFallbackException)
        {
            throw Invalid();
        }
        return EmptyPanel(roleKey) with { Definition = new RenvaTor.Runtime.Contracts.CloudPanelDefinition(roleKey, json) };
    }

    /// <summary>
    /// Builds the KPI record from the root object, passing 64 to CatalogChildren as the tiles
    /// limit. The trend field is optional, while the other fields use the required readers.
    /// </summary>
    private static CloudPanelKpis ParsePanelKpis(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        return new CloudPanelKpis(
            CatalogText(row, "fiscalQuarter", 512), CatalogBool(row, "hasData"), CatalogText(row, "era", 512),
            CatalogChildren(row, "tiles", 64, tile => new CloudPanelTile(
                CatalogText(tile, "label", 512), CatalogText(tile, "value", 512), CatalogInt(tile, "tone"),
                CatalogOptionalText(tile, "trend", 512), CatalogBool(tile, "isApprox"))));
    }

    private static ImmutableArray<CloudPanelBriefItem> ParsePanelBriefing(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        // A repeated item id fails the whole briefing with Invalid, rather than dropping the
        // second row.
        var ids = new HashSet<Guid>();
        return CatalogChildren(row, "items", 2000, item =>
        {
            var id = CatalogGuid(item, "id");
            if (!ids.Add(id))
            {
                throw Invalid();
            }
            return new CloudPanelBriefItem(id, CatalogText(item, "tag", 512), CatalogText(item, "title", 512), CatalogText(item, "body", 4000), CatalogText(item, "timeLabel", 512), CatalogInt(item, "severity"), CatalogBool(item, "isApprox"));
        });
    }

    /// <summary>
    /// Maps each initiative row. The note is optional, and every other field uses the required
    /// readers.
    /// </summary>
    private static ImmutableArray<CloudPanelInitiative> ParsePanelInitiatives(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        return CatalogChildren(row, "items", 2000, item => new CloudPanelInitiative(
            CatalogText(item, "name", 512), CatalogText(item, "category", 512), CatalogInt(item, "percentComplete"),
            CatalogOptionalText(item, "note", 4000), CatalogBool(item, "isApprox")));
    }

    /// <summary>
    /// Maps each calendar row. All four fields use the required readers.
    /// </summary>
    private static ImmutableArray<CloudPanelCalendarEvent> ParsePanelCalendar(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        return CatalogChildren(row, "items", 2000, item => new CloudPanelCalendarEvent(
            CatalogText(item, "when", 512), CatalogText(item, "what", 4000), CatalogText(item, "tag", 512), CatalogBool(item, "isApprox")));
    }

    private static CloudPanelDecisionDetail ParsePanelDecision(ReadOnlyMemory<byte> bytes, Guid itemId, string tag)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        var id = CatalogGuid(row, "id");
        var rowTag = CatalogText(row, "tag", 512);
        // The id must match exactly, while the tag compares case-insensitively, so a reply tag
        // "OPS-7" is accepted for a request tag "ops-7". The reply's own casing is what gets
        // stored.
        if (id != itemId || !string.Equals(rowTag, tag, StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid();
        }
        var actions = CatalogChildren(row, "actions", 16, action => new CloudPanelDecisionAction(
            CatalogText(action, "decision", 512), CatalogText(action, "label", 512), CatalogBool(action, "isPrimary")));
        var reason = CatalogOptionalText(row, "actionsUnavailableReason", 4000);
        // Actions and the unavailable reason must be exclusive. Zero actions require a reason, and
        // any action forbids one. For example, an empty list with a null reason, or two actions
        // with a reason, both throw Invalid.
        if (actions.IsEmpty != (reason is not null))
        {
            throw Invalid();
        }
        return new CloudPanelDecisionDetail(
            id, rowTag, CatalogText(row, "title", 512), CatalogText(row, "body", 4000), CatalogText(row, "severityLabel", 512),
            CatalogChildren(row, "facts", 128, fact => new CloudPanelFact(CatalogText(fact, "label", 512), CatalogText(fact, "value", 4000))),
            actions, CatalogBool(row, "isApprox"), reason, CatalogOptionalText(row, "authorityNote", 4000));
    }

    /// <summary>
    /// Referral ids must be unique across the packet, and a duplicate rejects the whole packet. The
    /// open count and the pending-mechanics note are read from the root alongside the list.
    /// </summary>
    private static CloudPanelBoardPacket ParseBoardPacket(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        var ids = new HashSet<Guid>();
        return new CloudPanelBoardPacket(
            CatalogChildren(row, "referrals", 2000, referral =>
            {
                var id = CatalogGuid(referral, "id");
                if (!ids.Add(id))
                {
                    throw Invalid();
                }
                return new CloudPanelBoardReferral(
                    id, CatalogText(referral, "subjectTag", 512), CatalogGuid(referral, "subjectId"), CatalogText(referral, "title", 512),
                    CatalogTimestamp(referral, "referredAt"), CatalogOptionalText(referral, "referredInFiscalQuarter", 512),
                    CatalogOptionalText(referral, "referralNote", 4000), CatalogText(referral, "status", 512), CatalogOptionalText(referral, "outcome", 512));
            }),
            CatalogInt(row, "openCount"), CatalogOptionalText(row, "pendingMechanicsNote", 4000));
    }

    /// <summary>
    /// As in ParsePanelDecision, the echoed item id must match exactly and the tag
    /// case-insensitively. The last member of the receipt is always null here.
    /// </summary>
    private static CloudPanelDecisionReceipt ParseDecisionReceipt(ReadOnlyMemory<byte> bytes, Guid itemId, string tag)
    {
        using var document = CatalogDocument(bytes);
        var row = CatalogObject(document.RootElement);
        var echoedItem = CatalogGuid(row, "itemId");
        var echoedTag = CatalogText(row, "tag", 512);
        if (echoedItem != itemId || !string.Equals(echoedTag, tag, StringComparison.OrdinalIgnoreCase))
        {
            throw Invalid();
        }
        return new CloudPanelDecisionReceipt(
            echoedItem, echoedTag, CatalogText(row, "subjectStatus", 512), CatalogBool(row, "boardNotificationRequired"),
            CatalogOptionalText(row, "routeTo", 2048), null);
    }

    /// <summary>
    /// Rolling stock is not role-scoped, so only the grant is checked before sending.
    /// </summary>
    internal Task<CloudAuthResult<CloudRosterSnapshot>> GetRollingStockAsync(CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        return Admit(use => SendAsync(use, "/api/rc/rollingstock", null, grant.AccessToken,
            () => new CloudAuthResult<CloudRosterSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new CloudAuthResult<CloudRosterSnapshot>(CloudAuthDisposition.Observed, ParseRollingStock(bytes)),
                _ => CatalogRefusal<CloudRosterSnapshot>(status),
            }, false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Like GetRollingStockAsync but for the consists route, with its own parser.
    /// </summary>
    internal Task<CloudAuthResult<CloudRosterSnapshot>> GetConsistsAsync(CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        return Admit(use => SendAsync(use, "/api/rc/consists", null, grant.AccessToken,
            () => new CloudAuthResult<CloudRosterSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status switch
            {
                HttpStatusCode.OK => new CloudAuthResult<CloudRosterSnapshot>(CloudAuthDisposition.Observed, ParseConsists(bytes)),
                _ => CatalogRefusal<CloudRosterSnapshot>(status),
            }, false, HttpMethod.Get, MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Unlike the panel parsers, this one tolerates bad rows. CatalogRows looks for the row array
    /// under the ItemWrappers names, with 20000 as the limit and truncate set, and Truncation
    /// records the result for this route. Each field is read through CatalogRowDefects, which
    /// substitutes the given default and flags the field name when a read fails.
    /// </summary>
    private static CloudRosterSnapshot ParseRollingStock(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var table = CatalogRows(document.RootElement, ItemWrappers, 20000, requireSuccessFlag: false, truncate: true);
        var truncation = Truncation(table, 20000, "/api/rc/rollingstock");
        var ids = new HashSet<Guid>();
        var items = CatalogList(table, row =>
        {
            var defects = new CatalogRowDefects();
            // Only id and dccAddress use withholdRow. A failure there flags the row for
            // withholding, while a failed name or scale just becomes an empty string.
            var id = defects.Read(() => CatalogGuid(row, "id"), (Guid?)null, "id", withholdRow: true);
            // A repeated id does not fail the response. The later row is flagged for withholding
            // and its id cleared to null, so the id set keeps only the first owner.
            if (id is not null && !ids.Add(id.Value))
            {
                defects.Flag("id", withholdRow: true);
                id = null;
            }
            return new CloudRosterItem(
                id,
                defects.Read(() => CatalogText(row, "name", 512), string.Empty, "name"),
                defects.Read(() => CatalogText(row, "roadName", 512), string.Empty, "roadName"),
                defects.Read(() => CatalogText(row, "roadNumber", 512), string.Empty, "roadNumber"),
                defects.Read(() => CatalogInt(row, "dccAddress"), 0, "dccAddress", withholdRow: true),
                defects.Read(() => CatalogText(row, "rollingStockType", 512), string.Empty, "rollingStockType"),
                defects.Read(() => CatalogText(row, "scale", 512), string.Empty, "scale"),
                defects.Read(() => CatalogOptionalText(row, "decoderFamily", 512), null, "decoderFamily"),
                defects.Read(() => CatalogOptionalText(row, "decoderModel", 512), null, "decoderModel"),
                defects.Read(() => CatalogDecimal(row, "odometerMiles"), 0m, "odometerMiles"),
                defects.Read(() => CatalogBool(row, "hasSpeedProfile"), false, "hasSpeedProfile"),
                defects.Read(() => CatalogBool(row, "hasPhoto"), false, "hasPhoto"),
                defects.Read(() => CatalogOptionalGuid(row, "activeConsistId"), null, "activeConsistId"),
                defects.Review(row));
        }, 20000);
        // This route fills only the items list. The consist list stays empty here, and
        // GetConsistsAsync reads consists separately.
        return new CloudRosterSnapshot(items, ImmutableArray<CloudRosterConsist>.Empty, truncation);
    }
}
