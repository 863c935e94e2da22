/*
 * Adds to the cloud device transport the layout-editor write calls, the element-type and
 * episode-context reads, install-milestone recording and the JSON parsers behind them. Each entry
 * point checks the grant and request locally and throws CloudAuthException before any request is
 * built. It then hands Admit a SendAsync call made of a path, an optional body, a parameterless
 * result factory and a mapping from HTTP status and response bytes to a CloudAuthResult. The
 * factory yields Uncertain for writes and Unavailable for reads. Parsers read the response through
 * the shared Catalog helpers and build immutable receipts or snapshots from copies of the static
 * Acknowledged receipt.
 */
using System.Collections.Immutable;
using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable {
    /// <summary>
    /// Asks the server to derive the track graph for one layout by posting with no body. An empty
    /// layout id is refused locally. A 200 or 201 reply is read by ParseDerive.
    /// </summary>
    internal Task<CloudAuthResult<CloudEditorWriteReceipt>> DeriveEditorGraphAsync(
        CloudAccessGrant grant,
        CloudEditorDeriveGraphRequest request,
        CancellationToken cancellationToken = default
    ) {
        ValidateOrganizationGrant(grant);
        if (request.LayoutId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteEditorAsync(
            grant,
            HttpMethod.Post,
            $"/api/rc/layouts/{request.LayoutId:D}/derive-graph",
            body: null,
            ParseDerive,
            cancellationToken
        );
    }

    internal Task<CloudAuthResult<CloudEditorWriteReceipt>> GroupSignalCellsAsync(
        CloudAccessGrant grant,
        CloudEditorGroupSignalsRequest request,
        CancellationToken cancellationToken = default
    ) {
        ValidateOrganizationGrant(grant);
        // IsDefaultOrEmpty must come before Length, because reading Length on a default
        // ImmutableArray throws. The rules allow 1 to 64 non-empty cell ids, so 64 ids pass and 65
        // throw.
        if (
            request.PanelId == Guid.Empty
            || request.CellIds.IsDefaultOrEmpty
            || request.CellIds.Length > 64
            || request.CellIds.Any(id => id == Guid.Empty)
        )
            throw new CloudAuthException("cloud_auth_request_invalid");
        // The anonymous body serializes as an object with one cellIds array. ParseSignalGroup
        // reads the anchorCellId back from a 200 or 201 reply.
        return WriteEditorAsync(
            grant,
            HttpMethod.Post,
            $"/api/rc/panels/{request.PanelId:D}/signal-groups",
            new { cellIds = request.CellIds.ToArray() },
            ParseSignalGroup,
            cancellationToken
        );
    }

    internal Task<CloudAuthResult<CloudEditorWriteReceipt>> UngroupSignalMastAsync(
        CloudAccessGrant grant,
        CloudEditorUngroupMastRequest request,
        CancellationToken cancellationToken = default
    ) {
        ValidateOrganizationGrant(grant);
        // Ungrouping names one cell of the mast, and the same anchorCellId parser reads the reply.
        if (request.PanelId == Guid.Empty || request.CellId == Guid.Empty)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteEditorAsync(
            grant,
            HttpMethod.Post,
            $"/api/rc/panels/{request.PanelId:D}/signal-groups/ungroup",
            new { cellId = request.CellId },
            ParseSignalGroup,
            cancellationToken
        );
    }

    internal Task<CloudAuthResult<CloudEditorWriteReceipt>> ReassignSignalAspectFamilyAsync(
        CloudAccessGrant grant,
        CloudEditorAspectFamilyRequest request,
        CancellationToken cancellationToken = default
    ) {
        ValidateOrganizationGrant(grant);
        // The pattern allows only aspect counts 2, 3 and 4; for example 1 or 5 throws before
        // anything is sent.
        if (request.PanelId == Guid.Empty || request.CellId == Guid.Empty ||
            request.AspectCount is < 2 or > 4)
            throw new CloudAuthException("cloud_auth_request_invalid");
        return WriteEditorAsync(
            grant,
            HttpMethod.Post,
            $"/api/rc/panels/{request.PanelId:D}/signals/aspect-family",
            new { cellId = request.CellId, aspectCount = request.AspectCount },
            ParseSignalGroup,
            cancellationToken
        );
    }

    /// <summary>
    /// Shared path for every editor write. 200 and 201 are read by the caller's parser, while 204
    /// returns Acknowledged without touching the empty body. 400 and 404 are Rejected, carrying the
    /// server's error text when ParseEditorRefusal can read it and a null receipt otherwise. 409 is
    /// a session-lock rejection only when ParseSessionLockRefusal returns a receipt; any other 409,
    /// like every remaining status, goes to CatalogRefusal with true. The session proof from the
    /// stored grant goes with each write.
    /// </summary>
    private Task<CloudAuthResult<CloudEditorWriteReceipt>> WriteEditorAsync(
        CloudAccessGrant grant,
        HttpMethod method,
        string path,
        object? body,
        Func<ReadOnlyMemory<byte>, CloudEditorWriteReceipt> parse,
        CancellationToken cancellationToken
    ) =>
        Admit(
            use =>
                SendAsync(
                    use,
                    path,
                    body: body,
                    grant.AccessToken,
                    () =>
                        new CloudAuthResult<CloudEditorWriteReceipt>(
                            CloudAuthDisposition.Uncertain,
                            null,
                            "cloud_catalog_write_uncertain"
                        ),
                    (status, bytes) =>
                        status switch {
                            HttpStatusCode.OK or HttpStatusCode.Created or
                            HttpStatusCode.NoContent => new CloudAuthResult<CloudEditorWriteReceipt>(
                                CloudAuthDisposition.Observed,
                                status == HttpStatusCode.NoContent
                                    ? Acknowledged
                                    : parse(bytes),
                                null
                            ),
                            HttpStatusCode.BadRequest or HttpStatusCode.NotFound =>
                                new CloudAuthResult<CloudEditorWriteReceipt>(
                                    CloudAuthDisposition.Rejected,
                                    ParseEditorRefusal(bytes),
                                    "cloud_editor_rejected"
                                ),
                            HttpStatusCode.Conflict when ParseSessionLockRefusal(bytes)
                                is { } refusal =>
                                new CloudAuthResult<CloudEditorWriteReceipt>(
                                    CloudAuthDisposition.Rejected,
                                    refusal,
                                    "cloud_layout_session_active"
                                ),
                            _ => CatalogRefusal<CloudEditorWriteReceipt>(status, true),
                        },
                    sessionProof: grant.Stored.SessionProof,
                    method: method,
                    maximumResponseBytes:
                        MaximumDriverUsageBatchBytes
                ),
            cancellationToken
        );

    /// <summary>
    /// Ignores the body and returns the shared acknowledgement unchanged.
    /// </summary>
    private static CloudEditorWriteReceipt ParseAcknowledged(ReadOnlyMemory<byte> bytes)
        => Acknowledged;
    /// <summary>
    /// The with expression copies Acknowledged and sets one field, so the static receipt itself is
    /// never changed. The Guid is read before the using block disposes the document.
    /// </summary>
    private static CloudEditorWriteReceipt ParseCellCreated(ReadOnlyMemory<byte> bytes) {
        using var document = CatalogDocument(bytes);
        return Acknowledged with {
            CellId = CatalogGuid(CatalogObject(document.RootElement), "cellId")
        };
    }
    private static CloudEditorWriteReceipt ParsePanelCreated(ReadOnlyMemory<byte> bytes) {
        using var document = CatalogDocument(bytes);
        return Acknowledged with {
            PanelId = CatalogGuid(CatalogObject(document.RootElement), "panelId")
        };
    }
    /// <summary>
    /// Used by the group, ungroup and aspect-family calls, which all report the cell that anchors
    /// the resulting mast.
    /// </summary>
    private static CloudEditorWriteReceipt ParseSignalGroup(ReadOnlyMemory<byte> bytes) {
        using var document = CatalogDocument(bytes);
        return Acknowledged with {
            AnchorCellId = CatalogGuid(CatalogObject(document.RootElement), "anchorCellId")
        };
    }
    /// <summary>
    /// A 200 reply whose success flag is false still becomes an Observed result here, so callers
    /// must read DeriveSucceeded and OperatorMessage, not the disposition, to know whether the
    /// derive worked. The numeric arguments are the limits handed to the Catalog helpers: 4000 for
    /// errorMessage and each coverage block, 64000 for coverageNotice.
    /// </summary>
    private static CloudEditorWriteReceipt ParseDerive(ReadOnlyMemory<byte> bytes) {
        using var document = CatalogDocument(bytes);
        var response = CatalogObject(document.RootElement);
        return Acknowledged with {
            DeriveSucceeded = CatalogBool(response, "success", false),
            NodeCount = CatalogInt(response, "nodeCount"),
            EdgeCount = CatalogInt(response, "edgeCount"),
            CellsPatched = CatalogInt(response, "cellsPatched"),
            OperatorMessage = CatalogOptionalText(response, "errorMessage", 4000),
            AddedCoverageBlocks = CatalogStrings(
                response, "addedCoverageBlocks", 4000),
            CoverageNotice = CatalogOptionalText(
                response, "coverageNotice", 64000),
        };
    }
    /// <summary>
    /// Turns a 400 or 404 body into a receipt with Acknowledged set to false and the server's error
    /// text. Any CloudAuthException raised while parsing is swallowed and null is returned, so an
    /// unreadable refusal body still yields a Rejected result rather than an exception.
    /// </summary>
    private static CloudEditorWriteReceipt? ParseEditorRefusal(ReadOnlyMemory<byte> bytes) {
        try {
            using var document = CatalogDocument(bytes);
            return Acknowledged with {
                Acknowledged = false,
                OperatorMessage = CatalogOptionalText(CatalogObject(document.RootElement), "error", 4000)
            };
        } catch (CloudAuthException) {
            return null;
        }
    }

    /// <summary>
    /// Reads a whole editor document for the layout the caller asked for, passing 8 to
    /// CatalogDocument. It rejects the document if its layoutId differs, if panel ids repeat, or if
    /// the cell count over all panels goes above 100,000.
    /// </summary>
    private static CloudEditorDocument ParseEditorDocument(
        ReadOnlyMemory<byte> bytes,
        Guid layoutId
    ) {
        using var document = CatalogDocument(bytes, 8);
        var root = CatalogObject(document.RootElement);
        var documentLayoutId = CatalogGuid(root, "layoutId");
        if (documentLayoutId != layoutId)
            throw CloudAuthProtocol.Invalid();
        // Both locals are captured by the lambdas below, so their state carries across every panel
        // and cell of this call.
        var panelIds = new HashSet<Guid>();
        var cells = 0;
        var panels = CatalogChildren(root, "panels", 512, panel => {
            var panelId = CatalogGuid(panel, "panelId");
            if (!panelIds.Add(panelId))
                throw CloudAuthProtocol.Invalid();
            return new CloudEditorPanel(
                PanelId: panelId,
                Name: CatalogText(panel, "name", 512),
                Index: CatalogInt(panel, "index"),
                GridWidth: CatalogInt(panel, "gridWidth"),
                GridHeight: CatalogInt(panel, "gridHeight"),
                CellSize: CatalogInt(panel, "cellSize"),
                MouseZoomEnabled: CatalogBool(panel, "mouseZoomEnabled", true),
                CompactSignalGlyphs: CatalogBool(panel, "compactSignalGlyphs", true),
                Cells: CatalogChildren(panel, "cells", 100_000, cell => {
                    // The per-panel limit of 100,000 passed to CatalogChildren does not bound the
                    // total on its own. This shared counter does: with two panels of 60,000 cells
                    // each, reading throws on the 100,001st cell, which is the 40,001st cell of
                    // the second panel.
                    var count = cells + 1;
                    cells = count;
                    if (count > 100_000)
                        throw CloudAuthProtocol.Invalid();
                    return ReadEditorCell(cell);
                }),
                PanelKind: CatalogOptionalText(panel, "panelKind", 512),
                FlagmenEditModeOnly: CatalogBool(panel, "flagmenEditModeOnly"),
                TextLabelPlates: CatalogBool(panel, "textLabelPlates"),
                CtcMachine: EditorCtcMachine(panel)
            );
        });
        return new CloudEditorDocument(documentLayoutId, panels);
    }
    /// <summary>
    /// Returns null when ctcMachine is missing or not an object. Unlike the rest of the document
    /// reader, it skips malformed name entries instead of throwing.
    /// </summary>
    private static CloudEditorCtcMachine? EditorCtcMachine(JsonElement panel)
    {
        if (!panel.TryGetProperty("ctcMachine", out var machine) ||
            machine.ValueKind != JsonValueKind.Object)
            return null;
        // byteCode is true unless codeButton is exactly the JSON literal true. A missing key,
        // false, or the string "true" all give true.
        var byteCode = !machine.TryGetProperty("codeButton", out var button) ||
            button.ValueKind != JsonValueKind.True;
        var names = ImmutableDictionary.CreateBuilder<string, string>(
            StringComparer.Ordinal);
        if (machine.TryGetProperty("names", out var rows) &&
            rows.ValueKind == JsonValueKind.Object)
            foreach (var row in rows.EnumerateObject())
            {
                // A non-string value becomes null and is skipped. Trimming happens before the
                // length check, so a whitespace-only name becomes empty and is dropped, and "  A
                // " is stored as "A".
                var name = row.Value.ValueKind == JsonValueKind.String
                    ? row.Value.GetString()?.Trim() : null;
                // Keys must be 1 to 512 characters and names 1 to 80. Once 100,000 entries are
                // held, further rows are ignored. A repeated key overwrites the earlier value
                // through the indexer.
                if (row.Name.Length > 0 && row.Name.Length <= 512 &&
                    name is { Length: > 0 and <= 80 } && names.Count < 100_000)
                    names[row.Name] = name;
            }
        return new CloudEditorCtcMachine(byteCode, names.ToImmutable());
    }
    /// <summary>
    /// Each required field goes through a Catalog reader and each optional field through a
    /// CatalogOptional reader. configJson gets the largest text limit, 262,144.
    /// </summary>
    private static CloudEditorCell ReadEditorCell(JsonElement cell)
        => new(
            Id: CatalogGuid(cell, "cellId"),
            Col: CatalogInt(cell, "col"), Row: CatalogInt(cell, "row"),
            Band: CatalogInt(cell, "band"), Elevation: CatalogInt(cell, "elevation"),
            ZIndex: CatalogInt(cell, "zIndex"),
            ElementTypeId: CatalogInt(cell, "elementTypeId"),
            ElementTypeCode: CatalogText(cell, "elementTypeCode", 512),
            Orientation: CatalogInt(cell, "orientation"),
            SpanWidth: CatalogInt(cell, "spanWidth"),
            SpanHeight: CatalogInt(cell, "spanHeight"),
            IsBlockSegment: CatalogBool(cell, "isBlockSegment"),
            Name: CatalogOptionalText(cell, "name", 512),
            DccAddress: CatalogOptionalInt(cell, "dccAddress"),
            TrackClass: CatalogOptionalInt(cell, "trackClass"),
            ResolvedTrackClass: CatalogOptionalInt(cell, "resolvedTrackClass"),
            TrackClassFromBlock: CatalogOptionalText(cell, "trackClassFromBlock", 512),
            GraphNodeId: CatalogOptionalGuid(cell, "graphNodeId"),
            GraphEdgeId: CatalogOptionalGuid(cell, "graphEdgeId"),
            ConfigJson: CatalogOptionalText(cell, "configJson", 262_144),
            IsLocked: CatalogBool(cell, "isLocked")
        );

    /// <summary>
    /// Reads the element-type catalog with a GET. Only 200 is Observed; every other status goes to
    /// CatalogRefusal without the extra true argument the editor writes pass.
    /// </summary>
    internal Task<CloudAuthResult<CloudElementTypeSnapshot>> GetElementTypesAsync(
        CloudAccessGrant grant,
        CancellationToken cancellationToken = default
    ) {
        ValidateOrganizationGrant(grant);
        return Admit(use => SendAsync(use, "/api/rc/element-types", body: null, grant.AccessToken,
            () => new CloudAuthResult<CloudElementTypeSnapshot>(
                CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudElementTypeSnapshot>(CloudAuthDisposition.Observed,
                    ParseElementTypes(bytes), null)
                : CatalogRefusal<CloudElementTypeSnapshot>(status),
             method: HttpMethod.Get,
            maximumResponseBytes: MaximumDriverUsageBatchBytes), cancellationToken);
    }

    /// <summary>
    /// Passes 16 to CatalogDocument and accepts at most 2000 rows found through ItemWrappers. Every
    /// id must be positive and unique, so a row with id 0, or a second row with id 7, makes the
    /// whole snapshot fail rather than dropping that row.
    /// </summary>
    private static CloudElementTypeSnapshot ParseElementTypes(ReadOnlyMemory<byte> bytes) {
        using var document = CatalogDocument(bytes, 16);
        var rows = CatalogRows(document.RootElement, ItemWrappers, 2000);
        var ids = new HashSet<int>();
        var types = CatalogList(rows, row => {
            var id = CatalogInt(row, "id");
            if (id <= 0 || !ids.Add(id))
                throw CloudAuthProtocol.Invalid();
            var code = CatalogText(row, "code", 512);
            return new CloudElementType(
                Id: id,
                Code: code,
                Band: CatalogInt(row, "band"),
                DisplayName: CatalogText(row, "displayName", 512),
                IsTrackElement: CatalogBool(row, "isTrackElement"),
                DefaultZIndex: CatalogInt(row, "defaultZIndex"),
                ConfigSchema: CatalogOptionalText(row, "configSchema", 262_144));
        });
        return new CloudElementTypeSnapshot(types);
    }

    /// <summary>
    /// Maps InvalidDataException from NativeEpisodeCatalog onto the transport's protocol error, so
    /// callers deal with one kind of parse failure.
    /// </summary>
    private static ImmutableArray<EpisodeAuthorityContext> ReadEpisodeResponse(
        ReadOnlyMemory<byte> bytes
    )
    {
        try
        {
            return NativeEpisodeCatalog.ReadContexts(bytes);
        }
        catch (InvalidDataException)
        {
            throw CloudAuthProtocol.Invalid();
        }
    }

    internal Task<CloudAuthResult<EpisodeContextsSnapshot>> GetEpisodeContextsAsync(
        CloudAccessGrant grant,
        CancellationToken cancellationToken = default
    ) {
        ValidateOrganizationGrant(grant);
        // Unlike the other reads, the response limit is written out here as 1024 * 1024 bytes,
        // which is 1,048,576.
        return Admit(use => SendAsync(use,
            "/api/rc/episodes/context", null, grant.AccessToken,
            () => new CloudAuthResult<EpisodeContextsSnapshot>(CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<EpisodeContextsSnapshot>(CloudAuthDisposition.Observed,
                    new EpisodeContextsSnapshot(ReadEpisodeResponse(bytes)), null)
                : CatalogRefusal<EpisodeContextsSnapshot>(status), 
            method: HttpMethod.Get, maximumResponseBytes: 1024 * 1024), cancellationToken);
    }

    internal Task<CloudAuthResult<CloudInstallMilestoneReceipt>>
        RecordInstallMilestoneAsync(
            CloudAccessGrant grant,
            string milestone,
            DateTimeOffset occurredAtUtc,
            Guid? layoutId,
            CancellationToken cancellationToken = default,
            int? clicks = null
        ) {
        ValidateOrganizationGrant(grant);
        // Offset must be exactly zero, so an instant given with a +02:00 offset throws even though
        // it names a valid time; callers convert to UTC first. UtcTicks of zero or less rejects
        // default and MinValue. clicks may be null, and otherwise must be 0 to 10,000.
        if (!InstallMilestoneProtocol.Valid(milestone, layoutId) ||
            occurredAtUtc.UtcTicks <= 0 || occurredAtUtc.Offset != TimeSpan.Zero ||
            clicks is < 0 or > 10000)
            throw new CloudAuthException("cloud_auth_request_invalid");
        // The fff specifier truncates to milliseconds and the Z is a literal, so sub-millisecond
        // ticks are dropped and the text is always UTC.
        var body = new Dictionary<string, object?>(StringComparer.Ordinal) {
            ["milestone"] = milestone,
            ["occurredAtUtc"] = occurredAtUtc.UtcDateTime.ToString(
                "yyyy-MM-dd'T'HH:mm:ss.fff'Z'",
                CultureInfo.InvariantCulture),
        };
        // Optional keys are added only when a value is present, so the body never carries null
        // layoutId or clicks.
        if (layoutId is { } requested)
            body["layoutId"] = requested.ToString("D");
        if (clicks is { } observedClicks)
            body["clicks"] = observedClicks;
        // Arm order matters. A 400 whose refusal names a reason that
        // InstallMilestoneProtocol.Decided accepts comes first and reports the server's own reason
        // as the code. Any other 400 falls to the generic rejection. A 409 is a recognized
        // rejection only for install_not_registered; other 409s, like unlisted statuses, become
        // Uncertain. 404, 405 and 501 mean the endpoint is unsupported, and 429 means rate
        // limited, both as Unavailable.
        return Admit(use => SendAsync(use,
            "/api/rc/installs/milestones", body, grant.AccessToken,
            () => new CloudAuthResult<CloudInstallMilestoneReceipt>(
                CloudAuthDisposition.Uncertain,
                null,
                "cloud_install_milestone_uncertain"
            ),
            (status, bytes) => status switch {
                HttpStatusCode.OK => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Observed,
                        ParseMilestoneRecorded(bytes),
                        null),
                HttpStatusCode.BadRequest
                when ParseMilestoneRefusal(bytes) is { Reason: { } reason } recognized &&
                     InstallMilestoneProtocol.Decided(reason) => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Rejected,
                        recognized,
                        reason),
                HttpStatusCode.BadRequest => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Rejected,
                        null,
                        "cloud_install_milestone_rejected"),
                HttpStatusCode.Conflict
                when ParseMilestoneRefusal(bytes) is
                         { Reason: "install_not_registered" } recognized => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Rejected,
                        recognized,
                        recognized.Reason),
                HttpStatusCode.Unauthorized => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Rejected,
                        null,
                        "cloud_auth_credential_rejected"),
                HttpStatusCode.Forbidden => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Rejected,
                        null,
                        "cloud_install_milestone_not_permitted"),
                HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or
                HttpStatusCode.NotImplemented => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Unavailable,
                        null,
                        "cloud_install_milestone_unsupported"),
                HttpStatusCode.TooManyRequests => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Unavailable,
                        null,
                        "cloud_auth_rate_limited"),
                _ => new CloudAuthResult
                    <CloudInstallMilestoneReceipt>(
                        CloudAuthDisposition.Uncertain,
                        null,
                        "cloud_install_milestone_uncertain"),
            },
            maximumResponseBytes: MaximumPreferencesResponseBytes,
            sessionProof: grant.Stored.SessionProof), cancellationToken);
    }

    /// <summary>
    /// A 200 reply must state success as true and carry recorded as a JSON boolean, or it is a
    /// protocol error. recorded may be false even when success is true, and that result is still
    /// Observed.
    /// </summary>
    private static CloudInstallMilestoneReceipt ParseMilestoneRecorded(
        ReadOnlyMemory<byte> bytes
    ) {
        using var document = CatalogDocument(bytes);
        var root = CatalogObject(document.RootElement);
        if (!CatalogBool(root, "success"))
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("success_false", "success"));
        // The token kind is checked directly so that a missing or non-boolean recorded fails with
        // its own bool_missing rule.
        if (!root.TryGetProperty("recorded", out var recorded) ||
            recorded.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("bool_missing", "recorded"));
        return new CloudInstallMilestoneReceipt(
            Success: true,
            recorded.GetBoolean(), null, null
        );
    }

    /// <summary>
    /// Returns a refusal receipt only when the body parses and carries a reason of up to 512
    /// characters. A missing reason or any CloudAuthException while parsing yields null, which
    /// sends the status mapping to its fallback arms.
    /// </summary>
    private static CloudInstallMilestoneReceipt? ParseMilestoneRefusal(
        ReadOnlyMemory<byte> bytes
    ) {
        try {
            using var document = CatalogDocument(bytes);
            var root = CatalogObject(document.RootElement);
            var reason = CatalogOptionalText(root, "reason", 512);
            return reason is null
                ? null
                : new CloudInstallMilestoneReceipt(
                    Success: false,
                    Recorded: false,
                    Reason: reason,
                    Bounded(CatalogOptionalText(root, "error", 4000))
                );
        } catch (CloudAuthException) {
            return null;
        }
    }
}
