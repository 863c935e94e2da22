/*
 * Adds the cloud calls that work on layouts: seeding a demo railroad, syncing desktop train
 * batches, reporting dispatch-plane state, uploading driver usage telemetry, reading the editor
 * switchboard document, and writing editor cells and panels. Each internal method first calls
 * ValidateOrganizationGrant, and most also check their own arguments, throwing CloudAuthException
 * "cloud_auth_request_invalid" before any request is built. The method then hands Admit a closure
 * that calls SendAsync with a path, a body, the grant's access token, a no-argument fallback
 * result and a mapper from HTTP status and capped response bytes to a CloudAuthResult. The
 * result's disposition is Observed, Rejected, Unavailable or Uncertain. Success parsers throw
 * protocol errors when a body breaks its rules, while refusal parsers catch CloudAuthException and
 * return null so the mapper can fall back to a generic code.
 */
using System.Text.Json;
using System.Net;
using System.Net.Http.Headers;
using System.Collections.Concurrent;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

internal sealed partial class CloudDeviceAuthTransport : IDisposable, IAsyncDisposable
{
/// <summary>
/// Asks the cloud to create the demo railroad, or reset it when reset is true. The JSON body
/// carries only the "reset" flag, built with an ordinal key comparer.
/// </summary>
internal Task<CloudAuthResult<CloudDemoRailroad>> SeedDemoRailroadAsync(
CloudAccessGrant grant,
bool reset,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

Dictionary<string, object?> body = new(StringComparer.Ordinal)
{
["reset"] = reset,
};

// Statuses that can carry a refusal (403, 400, 409, 500, 503) first try ParseDemoRailroadRefusal.
// For example, a 409 with {"reason":"plan_layout_limit"} becomes Rejected with code
// "plan_layout_limit", and the same 409 with an unlisted reason becomes Uncertain. Without a
// readable refusal, only 403 maps to Rejected "cloud_auth_not_permitted". 404, 405 and 501 report
// the endpoint as unsupported, 429 as rate limited, and any other status as Uncertain.
return Admit(
async use => await SendAsync(
use,
"/api/rc/layouts/demo",
body,
grant.AccessToken,
() => new CloudAuthResult<CloudDemoRailroad>(
CloudAuthDisposition.Uncertain,
null,
"demo_railroad_uncertain"),
(status, bytes) => status switch
{
HttpStatusCode.OK => new CloudAuthResult<CloudDemoRailroad>(
CloudAuthDisposition.Observed,
ParseDemoRailroad(bytes),
null),
HttpStatusCode.Unauthorized => new CloudAuthResult<CloudDemoRailroad>(
CloudAuthDisposition.Rejected,
null,
"cloud_auth_credential_rejected"),
HttpStatusCode.Forbidden or HttpStatusCode.BadRequest
or HttpStatusCode.Conflict or HttpStatusCode.InternalServerError
or HttpStatusCode.ServiceUnavailable =>
ParseDemoRailroadRefusal(bytes) is CloudDemoRailroad refusal
? new CloudAuthResult<CloudDemoRailroad>(
    CloudAuthDisposition.Rejected,
    refusal,
    refusal.Reason)
: status == HttpStatusCode.Forbidden
    ? new CloudAuthResult<CloudDemoRailroad>(
        CloudAuthDisposition.Rejected,
        null,
        "cloud_auth_not_permitted")
    : new CloudAuthResult<CloudDemoRailroad>(
        CloudAuthDisposition.Uncertain,
        null,
        "demo_railroad_uncertain"),
HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
or HttpStatusCode.NotImplemented =>
new CloudAuthResult<CloudDemoRailroad>(
CloudAuthDisposition.Unavailable,
null,
"demo_railroad_unsupported"),
HttpStatusCode.TooManyRequests =>
new CloudAuthResult<CloudDemoRailroad>(
CloudAuthDisposition.Unavailable,
null,
"cloud_auth_rate_limited"),
_ => new CloudAuthResult<CloudDemoRailroad>(
CloudAuthDisposition.Uncertain,
null,
"demo_railroad_uncertain"),
},
maximumResponseBytes: MaximumDemoRailroadResponseBytes),
cancellationToken);
}

/// <summary>
/// Accepts a 200 body only when "success" is true (a missing flag counts as false), "outcome" is a
/// value DemoRailroadProtocol recognizes, and "layoutId" reads as a Guid. Any failure throws
/// instead of returning a partial record. The optional name is bounded to 512 characters, and the
/// reason and message stay null on success.
/// </summary>
private static CloudDemoRailroad ParseDemoRailroad(ReadOnlyMemory<byte> bytes)
{
using JsonDocument document = CatalogDocument(bytes);
JsonElement response = CatalogObject(document.RootElement);

if (!CatalogBool(response, "success", false))
{
throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("success_false", "success"));
}

string? outcome = CatalogOptionalText(response, "outcome", MaximumPackageStateLength);

// An outcome the protocol does not know is treated as a protocol error, so callers never receive
// an unrecognized outcome string.
if (!DemoRailroadProtocol.IsOutcome(outcome))
{
throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("outcome_unknown", "outcome"));
}

Guid layoutId = CatalogGuid(response, "layoutId");

return new CloudDemoRailroad(
true,
outcome!,
layoutId,
Bounded(CatalogOptionalText(response, "name", 512)),
null,
null);
}

/// <summary>
/// Returns a refusal record only for the five listed reasons. Any other reason, a missing reason,
/// or a CloudAuthException from the Catalog helpers returns null, which sends the status mapper to
/// its generic fallback.
/// </summary>
private static CloudDemoRailroad? ParseDemoRailroadRefusal(ReadOnlyMemory<byte> bytes)
{
try
{
using JsonDocument document = CatalogDocument(bytes);
JsonElement response = CatalogObject(document.RootElement);
string? reason = CatalogOptionalText(response, "reason");

if (reason is not ("organization_required" or "plan_layout_limit"
               or "demo_session_active" or "demo_graph_not_derived"
               or "demo_seed_failed"))
{
return null;
}

// The server error text is read up to 4,000 characters and then reduced by DemoMessage, so the
// stored message never exceeds 512 characters.
string? error = CatalogOptionalText(response, "error", 4_000);
string? message = error is null ? null : DemoMessage(error);
return new CloudDemoRailroad(
false,
null,
CatalogOptionalGuid(response, "layoutId"),
null,
reason,
message);
}
catch (CloudAuthException)
{
return null;
}
}

/// <summary>
/// Removes control characters rather than replacing them, then trims, returns null when nothing is
/// left, and cuts the text to 512 characters. For example, "  Seed\tfailed\n" becomes "Seedfailed",
/// and a string made only of spaces and newlines becomes null.
/// </summary>
private static string? DemoMessage(string value)
{
string cleaned = new string(
value.Where(character => !char.IsControl(character)).ToArray()).Trim();

return cleaned.Length == 0
    ? null
    : cleaned.Length > 512 ? cleaned[..512] : cleaned;
}

/// <summary>
/// Sends a desktop train batch for one layout. The layout id must not be empty, and the batch must
/// be non-empty and no larger than MaximumDriverUsageBatchBytes.
/// </summary>
internal Task<CloudAuthResult<CloudDesktopTrainSyncReceipt>> SyncDesktopTrainsAsync(
CloudAccessGrant grant,
Guid layoutId,
byte[] batch,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (layoutId == Guid.Empty
    || batch is null
    || batch.Length is 0 or > MaximumDriverUsageBatchBytes)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

// The batch is parsed once only to prove it is well formed, and the result is discarded. An
// InvalidDataException becomes a request error, so a malformed batch is never sent.
try { _ = DesktopTrainSyncProtocol.ReadBatch(batch); }
catch (InvalidDataException) { throw new CloudAuthException("cloud_auth_request_invalid", null); }

// The batch bytes go out unchanged as RawJson with the stored session proof, and the response is
// capped at 65,536 bytes. A 400 is Rejected only when a refusal can be read, and is otherwise
// Uncertain. A 404 counts as a missing layout only when its reason equals
// MeshPairingLayoutNotFound, and is otherwise treated as an unsupported endpoint. A 403 is always
// Rejected, with the refusal attached only when its reason is "not_permitted".
return Admit(
async use => await SendAsync(
use,
$"/api/rc/layouts/{layoutId:D}/trains/sync",
new RawJson(batch),
grant.AccessToken,
() => new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Uncertain,
    null,
    "cloud_train_sync_uncertain"),
(status, bytes) => status switch
{
HttpStatusCode.OK => new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Observed,
    new CloudDesktopTrainSyncReceipt(
DesktopTrainSyncProtocol.ReadReceipt(bytes.Span),
Refusal: null),
    null),
HttpStatusCode.BadRequest =>
DesktopTrainSyncProtocol.ReadRefusal(bytes.Span) is { } refusal
? new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
CloudAuthDisposition.Rejected,
new CloudDesktopTrainSyncReceipt(null, refusal),
"cloud_train_sync_refused")
: new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
CloudAuthDisposition.Uncertain,
null,
"cloud_train_sync_uncertain"),
HttpStatusCode.NotFound =>
DesktopTrainSyncProtocol.ReadRefusal(bytes.Span)
is { Reason: MeshPairingLayoutNotFound } refusal
? new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
CloudAuthDisposition.Rejected,
new CloudDesktopTrainSyncReceipt(null, refusal),
"cloud_train_sync_layout_not_found")
: new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
CloudAuthDisposition.Unavailable,
null,
"cloud_train_sync_unsupported"),
HttpStatusCode.Forbidden =>
DesktopTrainSyncProtocol.ReadRefusal(bytes.Span)
is { Reason: "not_permitted" } refusal
? new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
CloudAuthDisposition.Rejected,
new CloudDesktopTrainSyncReceipt(null, refusal),
"cloud_train_sync_not_permitted")
: new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
CloudAuthDisposition.Rejected,
null,
"cloud_train_sync_not_permitted"),
HttpStatusCode.Unauthorized => new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Rejected,
    null,
    "cloud_auth_credential_rejected"),
HttpStatusCode.MethodNotAllowed or HttpStatusCode.NotImplemented =>
new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Unavailable,
    null,
    "cloud_train_sync_unsupported"),
HttpStatusCode.RequestEntityTooLarge =>
new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Rejected,
    null,
    "cloud_train_sync_too_large"),
HttpStatusCode.TooManyRequests =>
new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Unavailable,
    null,
    "cloud_auth_rate_limited"),
_ => new CloudAuthResult<CloudDesktopTrainSyncReceipt>(
    CloudAuthDisposition.Uncertain,
    null,
    "cloud_train_sync_uncertain"),
},
sessionProof: grant.Stored.SessionProof,
maximumResponseBytes: 65_536),
cancellationToken);
}
/// <summary>
/// Posts a dispatch-plane report to its session's path after CloudDispatchPlaneValidation accepts
/// it. Unlike the other senders in this file, the fallback result here is Unavailable rather than
/// Uncertain.
/// </summary>
internal Task<CloudAuthResult<CloudDispatchPlaneReceipt>> ReportDispatchPlaneAsync(
CloudAccessGrant grant,
CloudDispatchPlaneReport report,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (!CloudDispatchPlaneValidation.Valid(report))
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

// The when guard covers the whole or-pattern. A 400, 403, 404, 409 or 503 becomes Rejected with
// the reason as its code only when DispatchPlaneRefusal recognizes that reason. Those statuses
// without such a reason, and every other status except 200, go to CatalogRefusal.
return Admit(
    async use => await SendAsync(
        use,
        $"/api/rc/sessions/{report.SessionId:D}/dispatch-plane",
        report,
        grant.AccessToken,
        () => new CloudAuthResult<CloudDispatchPlaneReceipt>(
            CloudAuthDisposition.Unavailable,
            null,
            "cloud_auth_unavailable"),
        (status, bytes) => status switch
        {
            HttpStatusCode.OK => new CloudAuthResult<CloudDispatchPlaneReceipt>(
                CloudAuthDisposition.Observed,
                ParseDispatchPlaneReceipt(bytes),
                null),
            HttpStatusCode.BadRequest or HttpStatusCode.Forbidden
            or HttpStatusCode.NotFound or HttpStatusCode.Conflict
            or HttpStatusCode.ServiceUnavailable
                when DispatchPlaneRefusal(bytes) is { } refusal =>
                    new CloudAuthResult<CloudDispatchPlaneReceipt>(
                        CloudAuthDisposition.Rejected,
                        null,
                        refusal),
            _ => CatalogRefusal<CloudDispatchPlaneReceipt>(status),
        },
        uncertainRefusals: true,
        method: HttpMethod.Post,
        maximumResponseBytes: MaximumDriverUsageBatchBytes),
    cancellationToken);
}

/// <summary>
/// A receipt requires "success" to be true and returns the server's hostGeneration and
/// stateSequence as longs.
/// </summary>
private static CloudDispatchPlaneReceipt ParseDispatchPlaneReceipt(
    ReadOnlyMemory<byte> bytes)
{
    using JsonDocument document = CatalogDocument(bytes);
    JsonElement response = CatalogObject(document.RootElement);

    if (!CatalogBool(response, "success", false))
    {
        throw CloudAuthProtocol.Invalid(
            CloudAuthProtocol.Rule("success_false", "success"));
    }

    return new CloudDispatchPlaneReceipt(
        CatalogLong(response, "hostGeneration"),
        CatalogLong(response, "stateSequence"));
}

/// <summary>
/// A root that is not a JSON object returns null directly instead of throwing. A reason is passed
/// on only when CloudDispatchPlaneProtocol counts it as a website refusal, so unknown reasons fall
/// through to CatalogRefusal.
/// </summary>
private static string? DispatchPlaneRefusal(ReadOnlyMemory<byte> bytes)
{
    try
    {
        using JsonDocument document = CatalogDocument(bytes);

        if (document.RootElement.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        string? reason = CatalogOptionalText(document.RootElement, "reason");

        return CloudDispatchPlaneProtocol.IsWebsiteRefusal(reason)
            ? reason
            : null;
    }
    catch (CloudAuthException)
    {
        return null;
    }
}

/// <summary>
/// Uploads a driver usage batch. Only its size is checked (non-empty and no larger than
/// MaximumDriverUsageBatchBytes); unlike the train sync, its content is not parsed before sending.
/// </summary>
internal Task<CloudAuthResult<CloudDriverUsageReceipt>> UploadDriverUsageAsync(
CloudAccessGrant grant,
byte[] batch,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (batch is null || batch.Length is 0 or > MaximumDriverUsageBatchBytes)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

// A 400 is always Rejected with "cloud_driver_usage_rejected". The receipt carrying the server's
// error is attached only when that error text can be read.
return Admit(
async use => await SendAsync(
use,
"/api/rc/telemetry/driver-usage",
new RawJson(batch),
grant.AccessToken,
() => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Uncertain,
null,
"cloud_driver_usage_uncertain"),
(status, bytes) => status switch
{
HttpStatusCode.OK => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Observed,
ParseDriverUsageAccepted(bytes),
null),
HttpStatusCode.BadRequest =>
ParseDriverUsageRefusal(bytes) is { } refusal
? new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Rejected,
refusal,
"cloud_driver_usage_rejected")
: new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Rejected,
null,
"cloud_driver_usage_rejected"),
HttpStatusCode.Unauthorized => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Rejected,
null,
"cloud_auth_credential_rejected"),
HttpStatusCode.Forbidden => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Rejected,
null,
"cloud_driver_usage_not_permitted"),
HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed
or HttpStatusCode.NotImplemented => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Unavailable,
null,
"cloud_driver_usage_unsupported"),
HttpStatusCode.RequestEntityTooLarge => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Rejected,
null,
"cloud_driver_usage_too_large"),
HttpStatusCode.TooManyRequests => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Unavailable,
null,
"cloud_auth_rate_limited"),
_ => new CloudAuthResult<CloudDriverUsageReceipt>(
CloudAuthDisposition.Uncertain,
null,
"cloud_driver_usage_uncertain"),
},
sessionProof: grant.Stored.SessionProof,
maximumResponseBytes: 65_536),
cancellationToken);
}

/// <summary>
/// Requires "accepted" to be true. Missing counts default to zero and negative counts throw. For
/// example, {"accepted":true,"usageInserted":3} yields a receipt of (true, 0, 3, null).
/// </summary>
private static CloudDriverUsageReceipt ParseDriverUsageAccepted(ReadOnlyMemory<byte> bytes)
{
using JsonDocument document = CatalogDocument(bytes);
JsonElement response = CatalogObject(document.RootElement);

if (!CatalogBool(response, "accepted", false))
{
throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("accepted_false", "accepted"));
}

int configInserted = CatalogOptionalInt(response, "configInserted") ?? 0;
int usageInserted = CatalogOptionalInt(response, "usageInserted") ?? 0;

if (configInserted < 0 || usageInserted < 0)
{
throw CloudAuthProtocol.Invalid(CloudAuthProtocol.Rule("count_range", "configInserted"));
}

return new CloudDriverUsageReceipt(true, configInserted, usageInserted, null);
}

/// <summary>
/// Returns a failed receipt carrying the bounded "error" text. It returns null when the field is
/// absent or the body cannot be read as an object.
/// </summary>
private static CloudDriverUsageReceipt? ParseDriverUsageRefusal(ReadOnlyMemory<byte> bytes)
{
try
{
using JsonDocument document = CatalogDocument(bytes);
string? error = CatalogOptionalText(CatalogObject(document.RootElement), "error", 4_000);
return error is null ? null : new CloudDriverUsageReceipt(false, 0, 0, Bounded(error));
}
catch (CloudAuthException)
{
return null;
}
}
/// <summary>
/// Fetches the switchboard document for a layout with a GET and no body. Only a 200 is parsed, and
/// the requested layoutId is handed to ParseEditorDocument; every other status goes to
/// CatalogRefusal.
/// </summary>
internal Task<CloudAuthResult<CloudEditorDocument>> GetEditorDocumentAsync(
CloudAccessGrant grant,
Guid layoutId,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (layoutId == Guid.Empty)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return Admit(
use => SendAsync(
    use,
    $"/api/rc/layouts/{layoutId:D}/switchboard",
    null,
    grant.AccessToken,
    () => new CloudAuthResult<CloudEditorDocument>(
        CloudAuthDisposition.Unavailable,
        null,
        "cloud_auth_unavailable"),
    (status, bytes) => status == HttpStatusCode.OK
        ? new CloudAuthResult<CloudEditorDocument>(
            CloudAuthDisposition.Observed,
            ParseEditorDocument(bytes, layoutId),
            null)
        : CatalogRefusal<CloudEditorDocument>(status),
    uncertainRefusals: true,
    method: HttpMethod.Get,
    maximumResponseBytes: MaximumDriverUsageBatchBytes),
cancellationToken);
}

/// <summary>
/// Creates a cell on a panel and requires a non-empty PanelId and a positive ElementTypeId; CellId
/// is not checked here. The created cell's receipt is read by ParseCellCreated through the shared
/// WriteEditorAsync path.
/// </summary>
internal Task<CloudAuthResult<CloudEditorWriteReceipt>> CreateEditorCellAsync(
CloudAccessGrant grant,
CloudEditorCreateCellRequest request,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (request.PanelId == Guid.Empty || request.ElementTypeId <= 0)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return WriteEditorAsync(
grant,
HttpMethod.Post,
$"/api/rc/panels/{request.PanelId:D}/cells",
new
{
Id = request.CellId,
Col = request.Col,
Row = request.Row,
Band = request.Band,
Elevation = request.Elevation,
ZIndex = request.ZIndex,
ElementTypeId = request.ElementTypeId,
Orientation = request.Orientation,
Name = request.Name,
DccAddress = request.DccAddress,
SpanWidth = request.SpanWidth,
SpanHeight = request.SpanHeight,
IsBlockSegment = request.IsBlockSegment,
ConfigJson = request.ConfigJson,
TrackClass = request.TrackClass,
GraphNodeId = request.GraphNodeId,
},
ParseCellCreated,
cancellationToken);
}

/// <summary>
/// Updates cell properties with a PUT to the same cell path that MoveEditorCellAsync uses. This
/// body leaves out Col and Row, which only the move sends.
/// </summary>
internal Task<CloudAuthResult<CloudEditorWriteReceipt>> UpdateEditorCellAsync(
CloudAccessGrant grant,
CloudEditorUpdateCellRequest request,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (request.PanelId == Guid.Empty || request.CellId == Guid.Empty)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return WriteEditorAsync(
grant,
HttpMethod.Put,
$"/api/rc/panels/{request.PanelId:D}/cells/{request.CellId:D}",
new
{
Name = request.Name,
DccAddress = request.DccAddress,
TrackClass = request.TrackClass,
ConfigJson = request.ConfigJson,
GraphNodeId = request.GraphNodeId,
Orientation = request.Orientation,
SpanWidth = request.SpanWidth,
SpanHeight = request.SpanHeight,
IsBlockSegment = request.IsBlockSegment,
Elevation = request.Elevation,
ZIndex = request.ZIndex,
},
ParseAcknowledged,
cancellationToken);
}

/// <summary>
/// Moves a cell to a new column and row, optionally with up to 4,000 companion cell ids. A default
/// MovingCellIds skips the length check, and its AsSpan is empty, so an empty array is sent.
/// </summary>
internal Task<CloudAuthResult<CloudEditorWriteReceipt>> MoveEditorCellAsync(
CloudAccessGrant grant,
CloudEditorMoveCellRequest request,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (request.PanelId == Guid.Empty
    || request.CellId == Guid.Empty
    || (!request.MovingCellIds.IsDefault && request.MovingCellIds.Length > 4_000))
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return WriteEditorAsync(
grant,
HttpMethod.Put,
$"/api/rc/panels/{request.PanelId:D}/cells/{request.CellId:D}",
new
{
Col = request.Col,
Row = request.Row,
MovingCellIds = request.MovingCellIds.AsSpan().ToArray(),
},
ParseAcknowledged,
cancellationToken);
}

/// <summary>
/// Deletes a cell with no request body. The reply is read by ParseAcknowledged.
/// </summary>
internal Task<CloudAuthResult<CloudEditorWriteReceipt>> DeleteEditorCellAsync(
CloudAccessGrant grant,
CloudEditorDeleteCellRequest request,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (request.PanelId == Guid.Empty || request.CellId == Guid.Empty)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return WriteEditorAsync(
grant,
HttpMethod.Delete,
$"/api/rc/panels/{request.PanelId:D}/cells/{request.CellId:D}",
null,
ParseAcknowledged,
cancellationToken);
}

/// <summary>
/// Creates a panel on a layout after CloudAuthProtocol.TextValid accepts the name at up to 512
/// characters. PanelId and the grid sizes are passed through without checks here.
/// </summary>
internal Task<CloudAuthResult<CloudEditorWriteReceipt>> CreateEditorPanelAsync(
CloudAccessGrant grant,
CloudEditorCreatePanelRequest request,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (request.LayoutId == Guid.Empty
    || !CloudAuthProtocol.TextValid(request.Name, 512))
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return WriteEditorAsync(
grant,
HttpMethod.Post,
$"/api/rc/layouts/{request.LayoutId:D}/panels",
new
{
Id = request.PanelId,
Name = request.Name,
Index = request.Index,
GridWidth = request.GridWidth,
GridHeight = request.GridHeight,
CellSize = request.CellSize,
},
ParsePanelCreated,
cancellationToken);
}

/// <summary>
/// Resizes a panel. Only PanelId is checked, and the new GridWidth and GridHeight are sent as
/// given.
/// </summary>
internal Task<CloudAuthResult<CloudEditorWriteReceipt>> ResizeEditorPanelAsync(
CloudAccessGrant grant,
CloudEditorResizePanelRequest request,
CancellationToken cancellationToken = default)
{
ValidateOrganizationGrant(grant);

if (request.PanelId == Guid.Empty)
{
throw new CloudAuthException("cloud_auth_request_invalid", null);
}

return WriteEditorAsync(
grant,
HttpMethod.Put,
$"/api/rc/panels/{request.PanelId:D}",
new
{
GridWidth = request.GridWidth,
GridHeight = request.GridHeight,
},
ParseAcknowledged,
cancellationToken);
}
}
