/*
 * Parses and checks JSON replies from the account service before any of their data reaches the
 * presentation layer. ReadFiles checks a parsed files reply field by field and then across fields,
 * turning any mismatch into FilesFailure("account_payload_invalid"). SendFirstRunClicksWantedAsync
 * fetches the clicks-wanted milestones with a bearer token, bounds the body, and passes the bytes
 * to ReadClicksWanted, which checks the shape, deserializes, then checks meaning. The formation,
 * freight and ground validators combine small predicates and return false at the first field that
 * does not fit. Server reason strings go through SafeFilesReason or SafeDetectionReason so only
 * bounded tokens are kept.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using RenvaTor.Runtime.Contracts;
using NorraTia.App.Services.Pairing;

namespace RenvaTor.Presentation.Accounts;

internal sealed partial class UserAccountHttpTransport
{
    /// <summary>
    /// The flags only change which top-level names the reply may carry, and the first matching test
    /// wins: sensorCalibration, then industrySpots or hardwareConnections, then stopGeometry,
    /// measurements, speedProfiles. For example, measurements and stopGeometry both true selects
    /// the "geometry" list. The extra sections are not read here.
    /// </summary>
    static OrganizationFilesResult ReadFiles(
        JsonElement root,
        bool measurements = false,
        bool stopGeometry = false,
        bool industrySpots = false,
        bool hardwareConnections = false,
        bool speedProfiles = false,
        bool sensorCalibration = false)
    {
        // One short-circuit chain: success must be a JSON boolean, account must parse, ids must be
        // null or a valid Guid, catalogRevision a non-negative Int64, layouts an array of at most
        // 4096, and errorMessage and warning a string or null.
        if (!CompleteKnownObject(
            root,
            sensorCalibration ? ["success", "account", "files", "calibration", "profiles", "errorMessage"] :
            industrySpots || hardwareConnections ? ["success", "account", "files", "catalog", "errorMessage"] :
            stopGeometry ? ["success", "account", "files", "geometry", "errorMessage"] :
            measurements ? ["success", "account", "files", "measurements", "errorMessage"] :
            speedProfiles ? ["success", "account", "files", "profiles", "errorMessage"] : ["success", "account", "files", "errorMessage"], "ReadFiles") ||
            !root.TryGetProperty("success", out var successElement) ||
            successElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            !root.TryGetProperty("account", out var accountElement) ||
            ReadAccount(accountElement) is not { } account ||
            !root.TryGetProperty("files", out var filesElement) ||
            !root.TryGetProperty("errorMessage", out var errorElement) ||
            errorElement.ValueKind is not JsonValueKind.String and not JsonValueKind.Null ||
            !CompleteKnownObject(filesElement, ["mountId", "organizationId", "selectedLayoutId", "catalogRevision", "layouts", "isChanging", "isStopping", "warning"], "ReadFiles") ||
            !FileId(filesElement, "mountId", out var mountId) ||
            !FileId(filesElement, "organizationId", out var organizationId) ||
            !FileId(filesElement, "selectedLayoutId", out var selectedLayoutId) ||
            !filesElement.TryGetProperty("catalogRevision", out var revisionElement) ||
            revisionElement.ValueKind != JsonValueKind.Number ||
            !revisionElement.TryGetInt64(out var catalogRevision) ||
            catalogRevision < 0 ||
            !filesElement.TryGetProperty("layouts", out var layoutElements) ||
            layoutElements.ValueKind != JsonValueKind.Array ||
            layoutElements.GetArrayLength() > 4096 ||
            !filesElement.TryGetProperty("isChanging", out var changingElement) ||
            changingElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            !filesElement.TryGetProperty("isStopping", out var stoppingElement) ||
            stoppingElement.ValueKind is not JsonValueKind.True and not JsonValueKind.False ||
            !filesElement.TryGetProperty("warning", out var warningElement) ||
            warningElement.ValueKind is not JsonValueKind.String and not JsonValueKind.Null)
            return FilesFailure("account_payload_invalid");
        // The builder's capacity equals the array length, and each entry is either added once or
        // ends the method. So MoveToImmutable below finds Count equal to Capacity; an entry
        // skipped without returning would make it throw.
        var layouts = ImmutableArray.CreateBuilder<OrganizationFileLayout>(layoutElements.GetArrayLength());
        // Rejects repeated layout ids and is used again below to confirm that the selected layout
        // is in the list.
        var layoutIds = new HashSet<Guid>();
        foreach (var entry in layoutElements.EnumerateArray())
        {
            // A layout needs a non-null id, a non-blank name of at most 512 characters and 512
            // UTF-8 bytes, and a revision above zero. For example, 200 three-byte characters pass
            // the length test but fail at 600 bytes.
            if (!CompleteKnownObject(entry, ["layoutId", "name", "definitionRevision"], ["operatingStyle", "simulationOnly"], "ReadFiles") ||
                !FileId(entry, "layoutId", out var layoutId) ||
                !layoutId.HasValue ||
                !layoutIds.Add(layoutId.Value) ||
                !entry.TryGetProperty("name", out var nameElement) ||
                nameElement.ValueKind != JsonValueKind.String ||
                nameElement.GetString() is not { } name ||
                string.IsNullOrWhiteSpace(name) ||
                name.Length > 512 ||
                FileUtf8.GetByteCount(name) > 512 ||
                !entry.TryGetProperty("definitionRevision", out var revisionEntry) ||
                revisionEntry.ValueKind != JsonValueKind.Number ||
                !revisionEntry.TryGetInt64(out var definitionRevision) ||
                definitionRevision <= 0 ||
                !OperatingStyle(entry, out var operatingStyle) ||
                !SimulationOnly(entry, out var simulationOnly))
                return FilesFailure("account_payload_invalid");
            layouts.Add(new OrganizationFileLayout(layoutId.Value, name, definitionRevision)
            {
                OperatingStyle = operatingStyle,
                SimulationOnly = simulationOnly
            });
        }
        // Mount and organization ids must both be present or both be null. A mountId with a null
        // organizationId is rejected.
        var partiallySpecified = mountId.HasValue != organizationId.HasValue;
        // Without a mount, the snapshot must be fully empty: no selected layout, revision 0 and no
        // layouts.
        var emptyIdentifiersHaveSignificance = selectedLayoutId.HasValue || catalogRevision != 0 || layouts.Count != 0;
        // A mount is only accepted for an account that operates locally and whose authorized
        // organization matches organizationId.
        var mismatchedRetainedAccount = mountId.HasValue &&
            (!UserAccountOperating.OperatesLocally(account) ||
                account.AuthorizedOrganizationId != organizationId);
        var missingSelectedLayout = selectedLayoutId.HasValue && !layoutIds.Contains(selectedLayoutId.Value);
        // A success reply must also carry a null errorMessage. Its account must either operate
        // locally, or be AccountActive with no mount.
        if (partiallySpecified || (!mountId.HasValue && emptyIdentifiersHaveSignificance) || mismatchedRetainedAccount || missingSelectedLayout ||
            (successElement.GetBoolean() &&
                (!(UserAccountOperating.OperatesLocally(account) ||
                    (!mountId.HasValue && account.Status == UserAccountStatus.AccountActive)) ||
                errorElement.ValueKind != JsonValueKind.Null)))
            return FilesFailure("account_payload_invalid");
        // The raw error is kept here because RetainsFilesOnRefusal needs the server's exact token
        // before it is sanitized.
        var errorReason = errorElement.ValueKind == JsonValueKind.String ? errorElement.GetString() : null;
        var files = new OrganizationFilesSnapshot(
            mountId,
            organizationId,
            selectedLayoutId,
            catalogRevision,
            layouts.MoveToImmutable(),
            changingElement.GetBoolean(),
            stoppingElement.GetBoolean(),
            SafeFilesReason(warningElement.ValueKind == JsonValueKind.String ? warningElement.GetString() : null));
        // A refusal whose reason is not in the retained set drops the files. If the account
        // operates locally, the whole result becomes a failure. SafeFilesReason(null) is null, so
        // a missing reason falls back to organization_files_unavailable.
        if (!successElement.GetBoolean() && !RetainsFilesOnRefusal(errorReason))
        {
            files = OrganizationFilesSnapshot.Empty;
            if (UserAccountOperating.OperatesLocally(account))
                return FilesFailure(SafeFilesReason(errorReason) ?? "organization_files_unavailable");
        }
        // Otherwise the server's success flag and account are kept, and only the error text is
        // sanitized.
        return new OrganizationFilesResult(
            successElement.GetBoolean(),
            account,
            files,
            SafeFilesReason(errorReason));
    }
    /// <summary>
    /// Returns false if the property is missing or not a "D"-format Guid string, and also for
    /// Guid.Empty. JSON null gives true with a null id, so callers must test HasValue when an id is
    /// required. A braced "{...}" string fails.
    /// </summary>
    static bool FileId(JsonElement value, string name, out Guid? id)
    {
        id = null;
        if (!value.TryGetProperty(name, out var element)) return false;
        if (element.ValueKind == JsonValueKind.Null) return true;
        if (element.ValueKind != JsonValueKind.String || !Guid.TryParseExact(element.GetString(), "D", out var parsed) || parsed == Guid.Empty) return false;
        id = parsed;
        return true;
    }
    /// <summary>
    /// A package-door reason counts as known when PackageDoorProtocol.Words returns a value for it.
    /// </summary>
    static bool KnownPackageDoorReason(string reason) =>
        PackageDoorProtocol.Words(reason) is not null;

    /// <summary>
    /// A closed list of files-operation refusal tokens; any other string is not matched here.
    /// </summary>
    static bool KnownFilesReason(string reason) =>
        reason is "organization_files_not_found" or "organization_layout_not_found" or
        "organization_operation_failed" or "organization_mount_changed" or
        "organization_files_invalid" or "organization_files_changing" or
        "organization_files_stopping" or "organization_session_active" or
        "organization_predecessor_write_failed" or "organization_previous_release_failed" or
        "organization_files_unavailable" or "organization_files_request_invalid" or
        "organization_catalog_revision_conflict";

    /// <summary>
    /// The union of every known refusal set plus five auth tokens. ReadFiles uses it to keep the
    /// server's files snapshot on a refusal it recognises.
    /// </summary>
    static bool RetainsFilesOnRefusal(string reason) =>
        KnownPackageDoorReason(reason) || KnownFilesReason(reason) ||
        KnownMeasurementReason(reason) || KnownStopGeometryReason(reason) ||
        KnownIndustrySpotsReason(reason) || KnownHardwareConnectionsReason(reason) ||
        KnownLocomotiveSpeedProfileReason(reason) ||
        KnownSensorCalibrationReason(reason) ||
        reason is "auth_account_busy" or "auth_organization_not_permitted" or
        "auth_organization_request_invalid" or "auth_rate_limited" or
        "auth_organization_switch_unsupported";

    /// <summary>
    /// Null stays null, a token that passes IsBoundedReasonToken is returned as is, and any other
    /// text becomes account_payload_invalid, so free server text never reaches a result.
    /// </summary>
    internal static string? SafeFilesReason(string? reason) =>
        reason is null ? null :
        IsBoundedReasonToken(reason) ? reason : "account_payload_invalid";

    /// <summary>
    /// Builds a failed result with an Indeterminate account and empty files, passing the same
    /// reason into both the account snapshot and the result.
    /// </summary>
    internal static OrganizationFilesResult FilesFailure(string reason) =>
        new(
            false,
            new UserAccountSnapshot(UserAccountStatus.Indeterminate, null, null, null, reason, false),
            OrganizationFilesSnapshot.Empty,
            reason);

    /// <summary>
    /// Checks cancellation before and after resolving the token, so a cancelled call sends nothing.
    /// Only JsonException and HttpRequestException are mapped, so OperationCanceledException
    /// reaches the caller.
    /// </summary>
    internal async Task<FirstRunClicksWanted> SendFirstRunClicksWantedAsync(CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var resolution = await tokenProvider.GetBearerTokenResultAsync(cancellationToken).ConfigureAwait(false);
            cancellationToken.ThrowIfCancellationRequested();
            var bearer = resolution.Token;
            // No request is made unless a token exists and was issued for this client's base
            // address.
            if (bearer is null || !resolution.IsFor(httpClient.BaseAddress))
                return ClicksWantedFailure("account_unpaired");
            using var request = new HttpRequestMessage(HttpMethod.Get, "/api/v1/install/milestones/clicks-wanted");
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", bearer);
            request.Headers.CacheControl = new CacheControlHeaderValue { NoStore = true };
            // ResponseHeadersRead lets status and headers be checked before any body is buffered.
            using var response = await httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken)
                .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized)
            {
                // Only the rejected bearer is invalidated, so the next resolution does not reuse
                // it.
                tokenProvider.InvalidateRejectedToken(bearer);
                return ClicksWantedFailure("account_unpaired");
            }
            // 404 or 405 means the server has no such endpoint; this is reported as unsupported,
            // not as invalid.
            if (response.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed)
                return ClicksWantedFailure("install_milestones_clicks_unsupported");
            // A missing Content-Length passes this test, because null is not greater than the
            // limit, so LoadIntoBufferAsync enforces the same cap. MediaType ignores parameters,
            // so "application/json; charset=utf-8" is accepted.
            if (response.Content.Headers.ContentLength is > 16384L ||
                response.Content.Headers.ContentType?.MediaType != "application/json")
                return ClicksWantedFailure("account_payload_invalid");
            await response.Content.LoadIntoBufferAsync(16384L, cancellationToken)
                .ConfigureAwait(false);
            var result = ReadClicksWanted(
                await response.Content.ReadAsByteArrayAsync(cancellationToken).ConfigureAwait(false));
            // A non-2xx status whose body claims success is inconsistent. A non-2xx body that
            // reports failure keeps its own reason.
            return !response.IsSuccessStatusCode && result.Success ? ClicksWantedFailure("account_payload_invalid") : result;
        }
        catch (JsonException)
        {
            // Also covers a document nested deeper than the MaxDepth of 6 set in ReadClicksWanted.
            return ClicksWantedFailure("account_payload_invalid");
        }
        catch (HttpRequestException ex)
        {
            // A ConfigurationLimitExceeded error is treated as a bad payload; every other
            // transport error becomes account_outcome_uncertain.
            return ClicksWantedFailure(ex.HttpRequestError ==
                HttpRequestError.ConfigurationLimitExceeded
                ? "account_payload_invalid"
                : "account_outcome_uncertain");
        }
    }

    /// <summary>
    /// Checks the shape on the raw document first, so the deserializer only sees bounded arrays:
    /// wanted has at most 2 strings, and milestones has at most one row per known milestone, each
    /// with five named fields.
    /// </summary>
    internal static FirstRunClicksWanted ReadClicksWanted(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes, new JsonDocumentOptions { MaxDepth = 6 });
        var root = document.RootElement;
        if (!CompleteKnownObject(
            root,
            ["success", "organizationId", "milestones", "wanted", "errorMessage"],
            "ReadClicksWanted") ||
            root.GetProperty("wanted") is not { ValueKind: JsonValueKind.Array } wanted ||
            wanted.GetArrayLength() > 2 ||
            wanted.EnumerateArray().Any(name => name.ValueKind != JsonValueKind.String) ||
            root.GetProperty("milestones") is not
                { ValueKind: JsonValueKind.Array } milestones ||
            milestones.GetArrayLength() > InstallMilestonesProtocol.All.Count ||
            !milestones.EnumerateArray().All(row => CompleteKnownObject(
                row,
                ["milestone", "occurredAtUtc", "layoutId", "state", "reason"],
                "ReadClicksWanted")))
            return ClicksWantedFailure("account_payload_invalid");
        var result = JsonSerializer.Deserialize<FirstRunClicksWanted>(
            root, InstallMilestonesJson);
        // A default ImmutableArray throws when used, so a reply that leaves an array unset is
        // rejected here.
        if (result is null || result.Milestones.IsDefault || result.Wanted.IsDefault)
            return ClicksWantedFailure("account_payload_invalid");
        // An empty error string fails the Length > 0 test. The reason is sanitized by
        // SafeDetectionReason, not SafeFilesReason.
        if (!result.Success)
        {
            // A failure carries neither an organization nor data, and
            // its reason is bounded.
            return result.OrganizationId is null && result.Milestones.IsEmpty &&
                result.Wanted.IsEmpty && result.ErrorMessage is { Length: > 0 }
                ? result with
                {
                    ErrorMessage =
                        SafeDetectionReason(result.ErrorMessage)
                }
                : ClicksWantedFailure("account_payload_invalid");
        }
        if (result.OrganizationId is null)
            // No organization: nothing to report.
            return result.Milestones.IsEmpty && result.Wanted.IsEmpty
                && result.ErrorMessage is null
                ? result
                : ClicksWantedFailure("account_payload_invalid");
        // With an organization, the rows must pass ValidMilestones and wanted must have no
        // duplicates. Each wanted name must count clicks and match a row in state "waiting". For
        // example, ["a","a"] fails because Distinct gives 1 against a Length of 2.
        if (!ValidMilestones(new InstallMilestonesResult(
                true, result.OrganizationId, result.Milestones, null)) ||
            result.Wanted.Distinct().Count() != result.Wanted.Length ||
            !result.Wanted.All(name =>
                InstallMilestonesProtocol.CountsClicks(name) &&
                result.Milestones.Any(row =>
                    row.Milestone == name && row.State == "waiting")))
            return ClicksWantedFailure("account_payload_invalid");
        return result;
    }

    /// <summary>
    /// Uses empty arrays, not default ones, so callers can enumerate a failure without checking
    /// IsDefault.
    /// </summary>
    internal static FirstRunClicksWanted ClicksWantedFailure(string reason) =>
        new(
            false,
            null,
            ImmutableArray<InstallMilestoneEntry>.Empty,
            ImmutableArray<string>.Empty,
            reason);

    /// <summary>
    /// members holds at most 512 equipment rows and stock at most AutomationMaximumTreeExcerpt. The
    /// pagination fields go through ScheduleInteger and lengthMm through FormationNumber.
    /// </summary>
    static bool ValidSerializedFormation(JsonElement value)
    {
        if (!CompleteKnownObject(
                value,
                ["sessionId", "trainId", "revision", "savedRevision",
                    "lengthMm", "members", "stock", "page", "pageSize",
                    "totalStock", "search", "canEdit", "reason"],
                "ValidSerializedFormation") ||
            !OperationsGuid(value, "sessionId", false) ||
            !OperationsGuid(value, "trainId", false) ||
            !OperationsLong(value, "revision") ||
            !OperationsLong(value, "savedRevision") ||
            !FormationNumber(value, "lengthMm") ||
            !ScheduleInteger(value, "page") ||
            !ScheduleInteger(value, "pageSize") ||
            !ScheduleInteger(value, "totalStock") ||
            !OperationsString(value, "search", false) ||
            !OperationsBoolean(value, "canEdit", false) ||
            !OperationsString(value, "reason", true) ||
            !value.TryGetProperty("members", out var members) ||
            members.ValueKind != JsonValueKind.Array ||
            members.GetArrayLength() > 512 ||
            !value.TryGetProperty("stock", out var stock) ||
            stock.ValueKind != JsonValueKind.Array ||
            stock.GetArrayLength() > AutomationMaximumTreeExcerpt)
            return false;
        // Members are checked as a whole before the stock rows. Each stock row may leave out
        // detachedCutId, but if it is present it must be a valid Guid; assignedTrainId is null for a
        // car no train holds (one set out of its train's makeup).
        if (!members.EnumerateArray().All(ValidSerializedFormationEquipment))
            return false;
        foreach (var row in stock.EnumerateArray())
        {
            // Stock rows go through UniqueKnownObject, not CompleteKnownObject. knownLengthMm may
            // be null, and the first bad row rejects the whole formation.
            if (!UniqueKnownObject(
                    row,
                    ["equipment", "assignedTrainId", "knownLengthMm",
                        "detachedCutId"],
                    "ValidSerializedFormation") ||
                (row.TryGetProperty("detachedCutId", out _) &&
                    !OperationsGuid(row, "detachedCutId", false)) ||
                !row.TryGetProperty("equipment", out var equipment) ||
                !ValidSerializedFormationEquipment(equipment) ||
                !OperationsGuid(row, "assignedTrainId", true) ||
                !FormationNumber(row, "knownLengthMm", true))
                return false;
        }
        return true;
    }

    /// <summary>
    /// declaredPosition must be present, but it may be null; otherwise it must pass
    /// ScheduleInteger.
    /// </summary>
    static bool ValidSerializedFormationEquipment(JsonElement row) =>
        CompleteKnownObject(
                row,
                ["rollingStockId", "name", "roadName", "roadNumber",
                    "rollingStockType", "isLocomotive", "declaredPosition"],
                "ValidSerializedFormationEquipment") &&
            OperationsGuid(row, "rollingStockId", false) &&
            OperationsString(row, "name", false) &&
            OperationsString(row, "roadName", false) &&
            OperationsString(row, "roadNumber", false) &&
            OperationsString(row, "rollingStockType", false) &&
            OperationsBoolean(row, "isLocomotive", false) &&
            row.TryGetProperty("declaredPosition", out var position) &&
            (position.ValueKind == JsonValueKind.Null ||
                ScheduleInteger(row, "declaredPosition"));

    /// <summary>
    /// The property must exist even when nullable is true. Null is accepted only if nullable is
    /// true, and any number representable as a double passes, so 12.5 is accepted for a length.
    /// </summary>
    static bool FormationNumber(
        JsonElement row,
        string name,
        bool nullable = false) =>
        row.TryGetProperty(name, out var element) &&
        ((nullable && element.ValueKind == JsonValueKind.Null) ||
            (element.ValueKind == JsonValueKind.Number &&
                element.TryGetDouble(out _)));

    /// <summary>
    /// Bounds members to 512, cuts to AutomationMaximumTreeExcerpt and moves to
    /// AutomationMaximumDecisions, and checks each member row, before walking cuts and moves.
    /// </summary>
    static bool ValidSerializedFreight(JsonElement value)
    {
        if (!CompleteKnownObject(
                value,
                ["sessionId", "trainId", "revision", "savedRevision",
                    "formationRevision", "lengthMm", "members", "cuts",
                    "moves", "canSwitch", "reason"],
                "ValidSerializedFreight") ||
            !OperationsGuid(value, "sessionId", false) ||
            !OperationsGuid(value, "trainId", false) ||
            !OperationsLong(value, "revision") ||
            !OperationsLong(value, "savedRevision") ||
            !OperationsLong(value, "formationRevision") ||
            !FormationNumber(value, "lengthMm") ||
            !OperationsBoolean(value, "canSwitch", false) ||
            !OperationsString(value, "reason", true) ||
            !value.TryGetProperty("members", out var members) ||
            members.ValueKind != JsonValueKind.Array ||
            members.GetArrayLength() > 512 ||
            !members.EnumerateArray().All(ValidSerializedFormationEquipment) ||
            !value.TryGetProperty("cuts", out var cuts) ||
            cuts.ValueKind != JsonValueKind.Array ||
            cuts.GetArrayLength() > AutomationMaximumTreeExcerpt ||
            !value.TryGetProperty("moves", out var moves) ||
            moves.ValueKind != JsonValueKind.Array ||
            moves.GetArrayLength() > AutomationMaximumDecisions)
            return false;
        // Each cut has at most 512 cars, and this running total also bounds all cuts together by
        // MaximumOrganizationRows. It is checked after each cut, so the walk stops as soon as the
        // total passes the limit.
        var railEquipment = 0;
        foreach (var cut in cuts.EnumerateArray())
        {
            // oppositeEnd, couplingEnd and passengerReservation are checked only when present, and
            // passengerReservation may also be null. couplingCarIds allows up to 512 Guids and
            // occupiedBlockIds up to 65536.
            if (!UniqueKnownObject(
                    cut,
                    ["cutId", "cars", "lengthMm", "edgeId", "offsetMm",
                        "alongEdge", "occupiedBlockIds", "canPickup", "reason",
                        "couplingCarIds", "oppositeEnd", "couplingEnd",
                        "passengerReservation"],
                    "ValidSerializedFreight") ||
                !OperationsGuid(cut, "cutId", false) ||
                !OperationsGuid(cut, "edgeId", false) ||
                !FormationNumber(cut, "lengthMm") ||
                !FormationNumber(cut, "offsetMm") ||
                !OperationsBoolean(cut, "alongEdge", false) ||
                !OperationsBoolean(cut, "canPickup", false) ||
                !OperationsString(cut, "reason", true) ||
                !FreightGuidArray(cut, "couplingCarIds", 512) ||
                (cut.TryGetProperty("oppositeEnd", out var opposite) &&
                    !FreightEnd(opposite)) ||
                (cut.TryGetProperty("couplingEnd", out var coupling) &&
                    !FreightEnd(coupling)) ||
                (cut.TryGetProperty("passengerReservation", out var reservation) &&
                    reservation.ValueKind != JsonValueKind.Null &&
                    !ValidSerializedPassengerReservation(reservation)) ||
                !FreightGuidArray(cut, "occupiedBlockIds", 65536) ||
                !cut.TryGetProperty("cars", out var cars) ||
                cars.ValueKind != JsonValueKind.Array ||
                cars.GetArrayLength() > 512 ||
                !cars.EnumerateArray().All(ValidSerializedFormationEquipment))
                return false;
            railEquipment += cars.GetArrayLength();
            if (railEquipment > MaximumOrganizationRows) return false;
        }
        // Every move needs the ids, sequence numbers and lengths. remainder is checked by
        // FreightRemainder only when present.
        foreach (var move in moves.EnumerateArray())
        {
            if (!UniqueKnownObject(
                    move,
                    ["sequence", "sessionId", "tickSequence", "operatorId",
                        "action", "trainId", "cutId", "carIds", "lengthMm",
                        "edgeId", "offsetMm", "remainder"],
                    "ValidSerializedFreight") ||
                !OperationsLong(move, "sequence") ||
                !OperationsGuid(move, "sessionId", false) ||
                !OperationsLong(move, "tickSequence") ||
                !OperationsGuid(move, "operatorId", false) ||
                !OperationsString(move, "action", false) ||
                !OperationsGuid(move, "trainId", false) ||
                !OperationsGuid(move, "cutId", false) ||
                !OperationsGuid(move, "edgeId", false) ||
                !FreightGuidArray(move, "carIds", 512) ||
                (move.TryGetProperty("remainder", out var remainder) &&
                    !FreightRemainder(remainder)) ||
                !FormationNumber(move, "lengthMm") ||
                !FormationNumber(move, "offsetMm"))
                return false;
        }
        return true;
    }

    /// <summary>
    /// An end of a cut: an edge id, an offset along that edge and a direction flag, all required.
    /// </summary>
    static bool FreightEnd(JsonElement value) =>
        CompleteKnownObject(
                value,
                ["edgeId", "offsetMm", "alongEdge"],
                "FreightEnd") &&
            OperationsGuid(value, "edgeId", false) &&
            FormationNumber(value, "offsetMm") &&
            OperationsBoolean(value, "alongEdge", false);

    /// <summary>
    /// Same position fields as FreightEnd plus the remaining cars, at most 512, and their length.
    /// </summary>
    static bool FreightRemainder(JsonElement value) =>
        CompleteKnownObject(
                value,
                ["carIds", "lengthMm", "edgeId", "offsetMm", "alongEdge"],
                "FreightRemainder") &&
            FreightGuidArray(value, "carIds", 512) &&
            FormationNumber(value, "lengthMm") &&
            OperationsGuid(value, "edgeId", false) &&
            FormationNumber(value, "offsetMm") &&
            OperationsBoolean(value, "alongEdge", false);

    /// <summary>
    /// An empty array passes. Each entry must be a string that TryGetGuid accepts, and the length
    /// limit is checked before any entry is parsed.
    /// </summary>
    static bool FreightGuidArray(
        JsonElement row, string name, int maximum) =>
        row.TryGetProperty(name, out var array) &&
        array.ValueKind == JsonValueKind.Array &&
        array.GetArrayLength() <= maximum &&
        array.EnumerateArray().All(entry =>
            entry.ValueKind == JsonValueKind.String &&
            entry.TryGetGuid(out _));

    /// <summary>
    /// The array under the given property holds at most MaximumOrganizationRows equipment rows,
    /// each checked as a formation member.
    /// </summary>
    static bool ValidSerializedGroundEquipment(
        JsonElement owner, string property) =>
        owner.TryGetProperty(property, out var array) &&
            array.ValueKind == JsonValueKind.Array &&
            array.GetArrayLength() <= MaximumOrganizationRows &&
            array.EnumerateArray().All(ValidSerializedFormationEquipment);

    /// <summary>
    /// cutLengthMm must be present and may be null; otherwise it is checked like FormationNumber.
    /// The two expected revisions go through OperationsLong.
    /// </summary>
    static bool ValidSerializedGroundExecution(JsonElement value) =>
        CompleteKnownObject(
                value,
                ["orderId", "expectedFreightRevision",
                    "expectedFormationRevision", "cutLengthMm",
                    "confirmed"],
                "ValidSerializedGroundExecution") &&
            OperationsGuid(value, "orderId", false) &&
            OperationsLong(value, "expectedFreightRevision") &&
            OperationsLong(value, "expectedFormationRevision") &&
            value.TryGetProperty("cutLengthMm", out var cutLength) &&
            (cutLength.ValueKind == JsonValueKind.Null ||
                FormationNumber(value, "cutLengthMm")) &&
            OperationsBoolean(value, "confirmed", false);
}
