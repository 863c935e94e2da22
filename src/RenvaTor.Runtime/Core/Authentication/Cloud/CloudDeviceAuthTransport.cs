/*
 * Reads back-shop catalog responses (today's snapshot and one work item's history with photos) and
 * block measurement receipts, turning JSON bodies into typed records through strict field readers.
 * The public entry points check the grant and arguments, then hand Admit a SendAsync call whose
 * parse callback maps status 200 to an Observed result and other statuses to CatalogRefusal.
 * Parsing starts in CatalogDocument, which bounds body size and nesting depth. CatalogObject or
 * CatalogRows then selects the payload, and the Catalog* readers pull each field. Any missing,
 * mistyped, over-length or out-of-range value throws a protocol-invalid CloudAuthException tagged
 * with a rule name and the field. Each parse method disposes its JsonDocument before returning.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using NSec.Cryptography;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
    /// <summary>
    /// Upper bound on the writtenCellIds array in ParseMeasurementRecorded; one element more and
    /// the whole receipt is rejected rather than trimmed.
    /// </summary>
    private const int MaximumWrittenCells = 4096;
    private const int MaximumCrewResponseBytes = 1_048_576;
    private const int MaximumCrewRows = 4096;

    private readonly object gate = new();
    private readonly Uri origin;
    private readonly Guid nodeId;
    private readonly HttpClient client;
    private readonly TimeSpan requestTimeout;
    private readonly int capacity;
    /// <summary>
    /// Requests are tracked by reference identity, so two cancellation objects that compare equal
    /// by value are still held as separate entries.
    /// </summary>
    private readonly HashSet<CloudRequestCancellation> requests =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiters of this task from running inline on whichever
    /// thread completes it.
    /// </summary>
    private readonly TaskCompletionSource drained =
        new(TaskCreationOptions.RunContinuationsAsynchronously);
    private bool disposed;
    private bool cleanupStarted;
    private bool cleanupFailed;

    private const int MaximumDemoRailroadResponseBytes = 16_384;
    private const int MaximumInstallReasonLength = 512;
    private const int MaximumLayoutResponseBytes = 4_194_304;
    private const int MaximumLayoutRows = 4096;
    private const int MaximumLayoutNameLength = 512;
    private const int MaximumLayoutRowFields = 64;
    internal const string MeshPairingRotateNotPermitted = "mesh_pairing_rotate_not_permitted";
    internal const string MeshPairingLayoutNotFound = "layout_not_found";
    internal const string MeshRegistryPath = "/api/rc/mesh-sessions/report";
    internal const string MeshReportInvalid = "mesh_report_invalid";
    internal const string MeshSessionConflict = "mesh_session_conflict";
    internal const string NodeCapabilityPath = "/api/rc/installs/capability";
    internal const string NodeCapabilityInvalid = "node_capability_invalid";
    private const int MaximumOrganizationResponseBytes = 1_048_576;
    private const int MaximumOrganizationRows = 1024;
    private const int MaximumOrganizationRowFields = 64;
    internal const int DefaultPackageRetryAfterSeconds = 2;
    internal const int MaximumPackageRetryAfterSeconds = 120;
    private const int MaximumPackageUrlLength = 8192;
    private const int MaximumPackageStateLength = 32;
    private const int MaximumPreferencesResponseBytes = 65_536;

    /// <summary>
    /// Fetches the organization's back-shop view for today; only a 200 response is parsed, and
    /// every other status goes through CatalogRefusal.
    /// </summary>
    internal Task<CloudAuthResult<CloudBackshopSnapshot>> GetBackshopTodayAsync(
        CloudAccessGrant grant, CancellationToken cancellationToken = default)
    {
        // Grant validation throws before Admit is reached, so an unusable grant never produces a
        // request.
        ValidateOrganizationGrant(grant);
        // The unknown delegate yields Unavailable with cloud_auth_unavailable. The same
        // MaximumDriverUsageBatchBytes constant that CatalogDocument enforces is passed to
        // SendAsync here.
        return Admit(use => SendAsync<CloudBackshopSnapshot>(
            use, "/api/backshop/field/today", body: null, grant.AccessToken,
            unknown: () => new CloudAuthResult<CloudBackshopSnapshot>(
                CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            parse: (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudBackshopSnapshot>(
                    CloudAuthDisposition.Observed, ParseBackshopToday(bytes), null)
                : CatalogRefusal<CloudBackshopSnapshot>(status, false),
            false, HttpMethod.Get, MaximumDriverUsageBatchBytes, null, null, null), cancellationToken);
    }

    // One work item's full history with photo decisions (read-only).
    internal Task<CloudAuthResult<CloudBackshopSnapshot>> GetBackshopWorkItemAsync(
        CloudAccessGrant grant, Guid workItemId, CancellationToken cancellationToken = default)
    {
        ValidateOrganizationGrant(grant);
        // An empty id is rejected by throwing before any request is built, instead of being
        // returned as a refusal result.
        if (workItemId == Guid.Empty)
        {
            throw new CloudAuthException("cloud_auth_request_invalid");
        }
        // The D format puts the id in the path as 36 hyphenated characters without braces. The
        // requested id is passed on to ParseBackshopWorkItem so the reply can be checked against
        // it.
        return Admit(use => SendAsync<CloudBackshopSnapshot>(
            use, $"/api/backshop/field/work-items/{workItemId:D}", body: null, grant.AccessToken,
            unknown: () => new CloudAuthResult<CloudBackshopSnapshot>(
                CloudAuthDisposition.Unavailable, null, "cloud_auth_unavailable"),
            parse: (status, bytes) => status == HttpStatusCode.OK
                ? new CloudAuthResult<CloudBackshopSnapshot>(
                    CloudAuthDisposition.Observed, ParseBackshopWorkItem(bytes, workItemId), null)
                : CatalogRefusal<CloudBackshopSnapshot>(status, false),
            false, HttpMethod.Get, MaximumDriverUsageBatchBytes, null, null, null), cancellationToken);
    }

    /// <summary>
    /// Requires a JSON object root and reads a timestamp, a time zone id and three child
    /// collections. Any bad field fails the whole snapshot, not just its row.
    /// </summary>
    private static CloudBackshopSnapshot ParseBackshopToday(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes);
        var root = CatalogObject(document.RootElement);
        // Each collection is read with a row limit of 2000, and most text fields are capped at 512
        // characters. locationName may be absent or null.
        var today = new CloudBackshopToday(
            CatalogTimestamp(root, "generatedAtUtc"),
            CatalogText(root, "organizationTimeZoneId", 512),
            CatalogChildren(root, "workItems", 2000, ReadBackshopWorkItem),
            CatalogChildren(root, "sessions", 2000, row => new CloudBackshopSession(
                CatalogGuid(row, "id"),
                CatalogText(row, "publicId", 512),
                CatalogText(row, "title", 512),
                CatalogText(row, "kind", 512),
                CatalogText(row, "status", 512),
                CatalogTimestamp(row, "startsAtUtc"),
                CatalogTimestamp(row, "endsAtUtc"),
                CatalogOptionalText(row, "locationName", 512),
                CatalogInt(row, "signupCount"))),
            CatalogChildren(root, "counters", 2000, row => new CloudBackshopCounter(
                CatalogGuid(row, "id"),
                CatalogText(row, "componentKey", 512),
                CatalogText(row, "counterType", 512),
                CatalogDecimal(row, "value"),
                CatalogText(row, "source", 512),
                CatalogOptionalTimestamp(row, "lastAccruedAtUtc"))));
        // The same snapshot type serves both endpoints: this one fills only the today part, and
        // the work-item parse fills only the detail part.
        return new CloudBackshopSnapshot(today, null);
    }

    private static CloudBackshopSnapshot ParseBackshopWorkItem(
        ReadOnlyMemory<byte> bytes, Guid workItemId)
    {
        using var document = CatalogDocument(bytes);
        var root = CatalogObject(document.RootElement);
        // The root must carry a workItem member that is a JSON object; absent, null or any other
        // kind is protocol-invalid.
        if (!root.TryGetProperty("workItem", out var rowElement)
            || rowElement.ValueKind != JsonValueKind.Object)
        {
            throw CloudAuthProtocol.Invalid();
        }
        var workItem = ReadBackshopWorkItem(rowElement);
        // The returned item must be the one requested, so a reply for a different id is rejected
        // rather than shown under the requested id.
        if (workItem.Id != workItemId)
        {
            throw CloudAuthProtocol.Invalid();
        }
        // History rows are capped at 2000 and photos at 64 per entry. notes has no explicit cap
        // and falls back to CatalogText's default of 4000 characters.
        var detail = new CloudBackshopWorkItemDetail(
            workItem,
            CatalogChildren(root, "history", 2000, entry => new CloudBackshopHistoryEntry(
                CatalogGuid(entry, "id"),
                CatalogInt(entry, "minutes"),
                CatalogOptionalText(entry, "notes"),
                CatalogText(entry, "entryKind", 512),
                CatalogTimestamp(entry, "occurredAtUtc"),
                CatalogChildren(entry, "photos", 64, photo => new CloudBackshopPhoto(
                    CatalogGuid(photo, "id"),
                    CatalogText(photo, "url", 2048),
                    CatalogOptionalText(photo, "thumbnailUrl", 2048),
                    CatalogOptionalText(photo, "caption", 512),
                    CatalogBool(photo, "isBefore"),
                    CatalogBool(photo, "isAfter"))))));
        return new CloudBackshopSnapshot(null, detail);
    }

    /// <summary>
    /// Shared by both parse paths. description uses the 4000-character default, while the other
    /// texts are capped at 512 and the due date and effort estimate may be absent.
    /// </summary>
    private static CloudBackshopWorkItem ReadBackshopWorkItem(JsonElement row) =>
        new(
            CatalogGuid(row, "id"),
            CatalogText(row, "publicId", 512),
            CatalogText(row, "title", 512),
            CatalogOptionalText(row, "description"),
            CatalogText(row, "status", 512),
            CatalogOptionalText(row, "projectName", 512),
            CatalogOptionalText(row, "assetName", 512),
            CatalogOptionalText(row, "locationName", 512),
            CatalogOptionalTimestamp(row, "dueAtUtc"),
            CatalogOptionalInt(row, "effortEstimateMinutes"),
            CatalogText(row, "materialReadiness", 512));

    /// <summary>
    /// Parses a measurement receipt with a nesting depth of only 4, which is enough for a flat
    /// object holding one array of strings.
    /// </summary>
    private static CloudBlockMeasurementReceipt ParseMeasurementRecorded(ReadOnlyMemory<byte> bytes)
    {
        using var document = CatalogDocument(bytes, 4);
        var root = CatalogObject(document.RootElement);
        // CatalogBool treats an absent or null success as false, so a receipt without the flag is
        // rejected just like one that says false.
        if (!CatalogBool(root, "success"))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("success_false", "success"));
        }
        var writtenCells = 0;
        // writtenCellIds is optional; when it is absent or null, the count stays 0.
        if (root.TryGetProperty("writtenCellIds", out var cells)
            && cells.ValueKind != JsonValueKind.Null)
        {
            // Every element must be a GUID string, but only the count is kept. For example, two
            // valid GUID strings give writtenCells = 2. Guid.TryParse here accepts the empty GUID,
            // which CatalogGuid would reject.
            if (cells.ValueKind != JsonValueKind.Array
                || cells.GetArrayLength() > MaximumWrittenCells
                || cells.EnumerateArray().Any(cell =>
                    cell.ValueKind != JsonValueKind.String || !Guid.TryParse(cell.GetString(), out _)))
            {
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("written_cells", "writtenCellIds"));
            }
            writtenCells = cells.GetArrayLength();
        }
        var measuredLength = CatalogOptionalNumber(root, "measuredLengthMm");
        // Valid range is greater than 0 and at most 1e6 mm: 0 is rejected, 1000000 is accepted and
        // 1000000.5 is rejected. An absent length stays null.
        if (measuredLength is { } length && (length <= 0d || length > 1e6))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("length_range", "measuredLengthMm"));
        }
        return new CloudBlockMeasurementReceipt(true, writtenCells, measuredLength, null, null);
    }

    /// <summary>
    /// Returns a refusal receipt only when the body's reason equals the expected one. Any other
    /// body, including malformed JSON, yields null rather than an exception.
    /// </summary>
    private static CloudBlockMeasurementReceipt? ParseMeasurementRefusal(
        ReadOnlyMemory<byte> bytes, string reason)
    {
        try
        {
            using var document = CatalogDocument(bytes, 4);
            var root = CatalogObject(document.RootElement);
            // An absent or null reason reads as null, which never equals a non-null expected
            // reason, so such bodies return null.
            if (CatalogOptionalText(root, "reason", 512) != reason)
            {
                return null;
            }
            return new CloudBlockMeasurementReceipt(
                false, 0, null, reason, CatalogOptionalText(root, "error"));
        }
        catch (CloudAuthException)
        {
            // Only CloudAuthException is caught. JSON parse errors arrive in that form because
            // CatalogDocument converts them.
            return null;
        }
    }

    /// <summary>
    /// Statuses 404, 405 and 501 become Unavailable with cloud_catalog_unsupported. Every other
    /// status is passed to Refusal together with the uncertain flag.
    /// </summary>
    private static CloudAuthResult<T> CatalogRefusal<T>(HttpStatusCode status, bool uncertain = false)
        where T : class =>
        status is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented
            ? new CloudAuthResult<T>(CloudAuthDisposition.Unavailable, null, "cloud_catalog_unsupported")
            : Refusal<T>(status, uncertain);

    /// <summary>
    /// The default depth of 16 bounds nesting. A deeper document makes JsonDocument.Parse throw a
    /// JsonException, which is converted below.
    /// </summary>
    private static JsonDocument CatalogDocument(ReadOnlyMemory<byte> bytes, int depth = 16)
    {
        // An empty body is checked first, so a zero-length reply reports body_empty rather than a
        // JSON error.
        if (bytes.IsEmpty)
        {
            throw CloudAuthProtocol.Invalid("body_empty");
        }
        // A body larger than the cap is rejected before parsing, and the message records both
        // sizes.
        if (bytes.Length > MaximumDriverUsageBatchBytes)
        {
            throw CloudAuthProtocol.Invalid(
                $"body_over_cap bytes={bytes.Length} cap={MaximumDriverUsageBatchBytes}");
        }
        // The document is declared outside the try so that it can be disposed when
        // EnsureUniqueNames throws after a successful parse.
        JsonDocument? document = null;
        try
        {
            document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = depth });
            EnsureUniqueNames(document.RootElement);
            return document;
        }
        catch (Exception exception) when (exception is JsonException or CloudAuthException)
        {
            // A CloudAuthException keeps its own detail; a JsonException is reported as
            // json_unreadable with the byte count. Exceptions of any other type propagate
            // unchanged.
            document?.Dispose();
            throw CloudAuthProtocol.Invalid(
                (exception as CloudAuthException)?.Detail ?? $"json_unreadable bytes={bytes.Length}");
        }
    }

    /// <summary>
    /// Accepts either a bare array or an object that wraps the array under one of the wrapper
    /// names. For example, with wrappers items and rows, a body holding a rows array returns that
    /// array.
    /// </summary>
    private static JsonElement CatalogRows(
        JsonElement root, string[] wrappers, int maximumRows,
        bool requireSuccessFlag = false, bool truncate = false)
    {
        var rows = root;
        if (root.ValueKind == JsonValueKind.Object)
        {
            // With requireSuccessFlag set, a wrapped body must carry a boolean success that is
            // true. A bare array passes without any flag.
            if (requireSuccessFlag
                && (!root.TryGetProperty("success", out var success)
                    || success.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                    || !success.GetBoolean()))
            {
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("success_flag", "success"));
            }
            var found = false;
            // Wrappers are tried in the given order, and the first one present wins even if later
            // names also exist.
            foreach (var wrapper in wrappers)
            {
                if (root.TryGetProperty(wrapper, out var candidate))
                {
                    // A present but null wrapper is rejected outright instead of falling through
                    // to the next name.
                    if (candidate.ValueKind == JsonValueKind.Null)
                    {
                        throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("wrapper_null", wrapper));
                    }
                    rows = candidate;
                    found = true;
                    break;
                }
            }
            if (!found)
            {
                throw CloudAuthProtocol.Invalid("wrapper_missing member=" + string.Join('|', wrappers));
            }
        }
        else if (requireSuccessFlag && root.ValueKind != JsonValueKind.Array)
        {
            throw CloudAuthProtocol.Invalid("rows_kind");
        }
        if (rows.ValueKind != JsonValueKind.Array)
        {
            throw CloudAuthProtocol.Invalid("rows_kind");
        }
        // With 4097 rows and a limit of 4096 this throws. With truncate set, the count is not
        // checked and the full array is returned.
        if (!truncate && rows.GetArrayLength() > maximumRows)
        {
            throw CloudAuthProtocol.Invalid(
                $"rows_over_cap rows={rows.GetArrayLength()} cap={maximumRows}");
        }
        return rows;
    }

    private static JsonElement CatalogObject(JsonElement root)
    {
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw CloudAuthProtocol.Invalid("object_kind");
        }
        return root;
    }

    /// <summary>
    /// Requires a present JSON string of at most maximum UTF-16 code units. For example, 300 emoji
    /// count as 600, because each one is a surrogate pair.
    /// </summary>
    private static string CatalogText(JsonElement row, string name, int maximum = 4000)
    {
        if (!row.TryGetProperty(name, out var element))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("text_missing", name));
        }
        if (element.ValueKind != JsonValueKind.String)
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("text_kind", name));
        }
        var text = element.GetString();
        if (text == null)
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("text_kind", name));
        }
        if (text.Length > maximum)
        {
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("text_length", name) + $" length={text.Length} cap={maximum}");
        }
        // Control characters are rejected, except tab, line feed and carriage return, which
        // multi-line text may contain.
        if (text.Any(character =>
                char.IsControl(character) && character is not ('\t' or '\n' or '\r')))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("text_control", name));
        }
        return text;
    }

    /// <summary>
    /// Absent and null both return null. A present value goes through all of CatalogText's checks.
    /// </summary>
    private static string? CatalogOptionalText(JsonElement row, string name, int maximum = 4000)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        return CatalogText(row, name, maximum);
    }

    /// <summary>
    /// Turns the optional reader's null into guid_missing; malformed values already throw guid_kind
    /// inside the optional reader.
    /// </summary>
    private static Guid CatalogGuid(JsonElement row, string name) =>
        CatalogOptionalGuid(row, name)
        ?? throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("guid_missing", name));

    private static Guid? CatalogOptionalGuid(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // The value must be a string that parses as a GUID and is not the empty GUID, so the
        // all-zero value counts as malformed.
        if (element.ValueKind != JsonValueKind.String
            || !Guid.TryParse(element.GetString(), out var value)
            || value == Guid.Empty)
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("guid_kind", name));
        }
        return value;
    }

    private static int CatalogInt(JsonElement row, string name) =>
        CatalogOptionalInt(row, name)
        ?? throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("int_missing", name));

    /// <summary>
    /// The value must be a JSON number that fits in Int32, so 1.5 and 3000000000 are rejected. An
    /// absent or null value returns null.
    /// </summary>
    private static int? CatalogOptionalInt(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind != JsonValueKind.Number || !element.TryGetInt32(out var value))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("int_kind", name));
        }
        return value;
    }

    private static double? CatalogOptionalNumber(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        // A literal such as 1e400 that overflows is rejected, either by TryGetDouble or by the
        // finiteness check.
        if (element.ValueKind != JsonValueKind.Number
            || !element.TryGetDouble(out var value)
            || !double.IsFinite(value))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("number_kind", name));
        }
        return value;
    }

    /// <summary>
    /// An absent or null field returns whenAbsent, false by default. Strings such as "true" are
    /// rejected as bool_kind.
    /// </summary>
    private static bool CatalogBool(JsonElement row, string name, bool whenAbsent = false)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return whenAbsent;
        }
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("bool_kind", name));
        }
        return element.GetBoolean();
    }

    /// <summary>
    /// A three-state reader: absent and null give null, which the caller can tell apart from an
    /// explicit false.
    /// </summary>
    private static bool? CatalogOptionalBool(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return null;
        }
        if (element.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("bool_kind", name));
        }
        return element.GetBoolean();
    }

    /// <summary>
    /// Unlike CatalogOptionalNumber, an absent or null field fails here with the same double_kind
    /// error as a non-number.
    /// </summary>
    private static double CatalogDouble(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetDouble(out var value)
            || !double.IsFinite(value))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("double_kind", name));
        }
        return value;
    }

    /// <summary>
    /// TryGetDecimal fails on values outside decimal's range, so a number such as 1e30 is rejected
    /// as decimal_kind.
    /// </summary>
    private static decimal CatalogDecimal(JsonElement row, string name)
    {
        if (!row.TryGetProperty(name, out var element)
            || element.ValueKind != JsonValueKind.Number
            || !element.TryGetDecimal(out var value))
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("decimal_kind", name));
        }
        return value;
    }

    /// <summary>
    /// An absent or null array gives an empty result. The item count is checked against maximumRows
    /// before any item is read.
    /// </summary>
    private static ImmutableArray<string> CatalogStrings(JsonElement row, string name, int maximumRows)
    {
        if (!row.TryGetProperty(name, out var element) || element.ValueKind == JsonValueKind.Null)
        {
            return ImmutableArray<string>.Empty;
        }
        if (element.ValueKind != JsonValueKind.Array)
        {
            throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("strings_kind", name));
        }
        if (element.GetArrayLength() > maximumRows)
        {
            throw CloudAuthProtocol.Invalid(
                CloudAuthProtocol.Rule("strings_over_cap", name)
                + $" rows={element.GetArrayLength()} cap={maximumRows}");
        }
        // The builder is sized to the exact array length, as MoveToImmutable requires Count to
        // equal Capacity. The loop either adds every item or throws, so the counts match.
        var builder = ImmutableArray.CreateBuilder<string>(element.GetArrayLength());
        foreach (var item in element.EnumerateArray())
        {
            if (item.ValueKind != JsonValueKind.String)
            {
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("string_item_kind", name));
            }
            var text = item.GetString();
            // Items are stricter than CatalogText: at most 512 characters and no control
            // characters at all, so tab and newline are rejected too.
            if (text == null || text.Length > 512 || text.Any(char.IsControl))
            {
                throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("string_item_invalid", name));
            }
            builder.Add(text);
        }
        return builder.MoveToImmutable();
    }
}
