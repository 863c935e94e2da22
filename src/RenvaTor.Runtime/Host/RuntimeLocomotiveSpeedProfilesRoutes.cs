/*
 * Exposes locomotive speed profiles, braking capture and sensor calibration as POST endpoints over
 * RuntimeProcessState. Each route fixes an operation value and hands it to a dispatcher. The
 * dispatcher picks the request and result types, a body byte limit, a validator, the state method
 * to run, an answer function and a refusal function. It then calls RunBodyAsync, which is the
 * single pipeline for every route. The shared Json options both read requests and write replies.
 * Braking and sensor replies pass through envelopes that cap their serialized size, and every
 * refusal reuses the matching result shape with an Unavailable account snapshot.
 */
using System.Collections.Immutable;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static partial class RuntimeLocomotiveSpeedProfilesRoutes
{
    /// <summary>
    /// Starts from AccountProtocol.Json and tightens it for untrusted bodies. Numbers written as
    /// strings are rejected, names must match case exactly, any unknown property throws, and
    /// required constructor parameters must be present. Depth is capped at 8, the same cap the
    /// parser uses in RunBodyAsync. Since replies use these options too, response shapes follow the
    /// same naming.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        RespectRequiredConstructorParameters = true,
        MaxDepth = 8
    };

    /// <summary>
    /// Six braking routes, each bound to one BrakingOperation and dispatched through
    /// BrakingCaptureAsync. Map already calls this, so calling it again would map the same paths
    /// twice.
    /// </summary>
    internal static void MapBrakingCapture(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/braking-capture/begin",
            context => BrakingCaptureAsync(context, state, BrakingOperation.Begin));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/braking-capture/mark",
            context => BrakingCaptureAsync(context, state, BrakingOperation.Mark));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/braking-capture/read",
            context => BrakingCaptureAsync(context, state, BrakingOperation.Read));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/braking-capture/rest",
            context => BrakingCaptureAsync(context, state, BrakingOperation.Rest));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/braking-capture/cancel",
            context => BrakingCaptureAsync(context, state, BrakingOperation.Cancel));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/braking-capture/save",
            context => BrakingCaptureAsync(context, state, BrakingOperation.Save));
    }

    /// <summary>
    /// A mark must name an existing run at revision 1 or later. Revision 0 is refused, so a caller
    /// cannot mark before the run has any revision.
    /// </summary>
    private static bool ValidBrakingMark(MarkBrakingCaptureRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;

    /// <summary>
    /// Read carries no revision, so only the two identifiers are checked.
    /// </summary>
    private static bool ValidBrakingRead(ReadBrakingCaptureRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty;

    /// <summary>
    /// The distance must be a finite positive number, so 0, negative values, NaN and infinity are
    /// all refused. The origin must equal "operator-observed" exactly: the comparison is ordinal,
    /// and a null origin fails.
    /// </summary>
    private static bool ValidBrakingRest(RestBrakingCaptureRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1
        && double.IsFinite(request.DistanceFromReferenceMm)
        && request.DistanceFromReferenceMm > 0
        && request.Origin == "operator-observed";

    private static bool ValidBrakingCancel(CancelBrakingCaptureRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;

    /// <summary>
    /// The run revision must be at least 1, while the catalog and library revisions may be 0. A
    /// save against a still-empty catalog or library therefore passes this check.
    /// </summary>
    private static bool ValidBrakingSave(SaveBrakingCaptureRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1
        && request.ExpectedCatalogRevision >= 0
        && request.ExpectedLibraryRevision >= 0;

    /// <summary>
    /// An "unknown" load must not carry a mass, and an "operator-entered" load needs a mass above
    /// zero. For example, "operator-entered" with a null mass or 0 fails, and "unknown" with 500
    /// fails. Any other origin, including null, falls to false.
    /// </summary>
    private static bool ValidLoad(BrakingLoadEvidence load) => load.Origin switch
    {
        "unknown" => load.TotalMassGrams is null,
        "operator-entered" => load.TotalMassGrams is > 0,
        _ => false
    };

    /// <summary>
    /// Applies two size caps. The capture evidence serialized on its own must fit in 65536 bytes,
    /// and the whole result must fit in 20971520 bytes. Either overflow becomes a 400 refusal. A
    /// result with no capture skips the first cap. Sending the already-serialized bytes avoids
    /// serializing the result a second time.
    /// </summary>
    private static IResult BrakingEnvelope(BrakingCaptureResult result)
    {
        if (result.Capture is { } evidence
            && JsonSerializer.SerializeToUtf8Bytes(evidence, Json).Length > 65536)
        {
            return BrakingRefuse(400, "braking_capture_payload_invalid");
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(result, Json);
        return bytes.Length > 20971520
            ? BrakingRefuse(400, "braking_capture_payload_invalid")
            : Results.Bytes(bytes, "application/json");
    }

    private static IResult BrakingJson(BrakingCaptureResult result) =>
        Results.Json(result, Json);

    /// <summary>
    /// The refusal shape for braking routes. Success is false, the account snapshot is Unavailable
    /// with the reason, the organization files are empty and both nullable fields are null. The
    /// reason is also repeated at top level, and the caller supplies the HTTP status.
    /// </summary>
    private static IResult BrakingRefuse(int status, string reason) =>
        Results.Json(
            new BrakingCaptureResult(
                false,
                new UserAccountSnapshot(
                    UserAccountStatus.Unavailable, Reason: reason),
                OrganizationFilesSnapshot.Empty,
                null,
                null,
                reason),
            Json,
            statusCode: status);

    /// <summary>
    /// The single registration entry point. It maps read, save and select here, then adds the
    /// sensor and braking groups, so calling Map once registers all fifteen routes.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/read",
            context => RunAsync(context, state, Operation.Read));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/save",
            context => RunAsync(context, state, Operation.Save));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/select",
            context => RunAsync(context, state, Operation.Select));
        MapSensorCalibration(app, state);
        MapBrakingCapture(app, state);
    }

    /// <summary>
    /// The offset may run from 0 to 65536 inclusive. The filter may be absent, or up to 200
    /// characters with no control characters, so "a\tb" is refused for its tab.
    /// </summary>
    private static bool ValidRead(ReadLocomotiveSpeedProfilesRequest request) =>
        request.MountId != Guid.Empty
        && request.ExpectedCatalogRevision >= 0
        && request.LocomotiveId != Guid.Empty
        && request.Offset is >= 0 and <= 65536
        && request.Filter is null or { Length: <= 200 }
        && (request.Filter is null || !request.Filter.Any(char.IsControl));

    /// <summary>
    /// Every identifier must be non-empty, and both revisions may be 0.
    /// </summary>
    private static bool ValidSelect(SelectLocomotiveSpeedProfileRequest request) =>
        request.MountId != Guid.Empty && request.LocomotiveId != Guid.Empty
        && request.VariantId != Guid.Empty
        && request.ExpectedCatalogRevision >= 0
        && request.ExpectedLibraryRevision >= 0;

    /// <summary>
    /// Each direction must hold either nothing or exactly three timings, and at least one direction
    /// must hold three. Forward 3 with reverse 0 passes; both empty fails.
    /// </summary>
    private static bool ValidDirections(
        ImmutableArray<LocomotiveSpeedTiming> forward,
        ImmutableArray<LocomotiveSpeedTiming> reverse) =>
        ValidTimings(forward) && ValidTimings(reverse)
        && (forward.Length == 3 || reverse.Length == 3);

    /// <summary>
    /// Walks the timings in order. A default array or any length other than 0 or 3 is refused.
    /// Steps must lie in 2..128 and strictly increase, and each distance and elapsed time must be
    /// finite and above zero. For example, steps 10, 40, 90 pass, while 10, 10, 90 fails at the
    /// second entry because 10 is not above 10. A null entry also fails.
    /// </summary>
    private static bool ValidTimings(ImmutableArray<LocomotiveSpeedTiming> timings)
    {
        if (timings.IsDefault || timings.Length is not (0 or 3))
        {
            return false;
        }
        // Starting at 1 lets the first step's comparison run before any real step has been seen.
        var previous = 1;
        var seen = new HashSet<int>();
        foreach (var timing in timings)
        {
            if (timing is null
                || timing.Step is < 2 or > 128
                || !seen.Add(timing.Step)
                || timing.Step <= previous
                || !double.IsFinite(timing.DistanceMm)
                || timing.DistanceMm <= 0
                || !double.IsFinite(timing.ElapsedSeconds)
                || timing.ElapsedSeconds <= 0)
            {
                return false;
            }
            previous = timing.Step;
        }
        return true;
    }

    /// <summary>
    /// Runs SidecarJwtSigner.IsUniqueObject on every object in the parsed document, descending into
    /// each property value and array element. Scalars pass. RunBodyAsync runs this on the raw
    /// document before deserializing it.
    /// </summary>
    private static bool UniqueTree(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.Object => SidecarJwtSigner.IsUniqueObject(value)
                                && value.EnumerateObject().All(row => UniqueTree(row.Value)),
        JsonValueKind.Array => value.EnumerateArray().All(UniqueTree),
        _ => true
    };

    /// <summary>
    /// The refusal shape for speed-profile routes, built like BrakingRefuse but with one fewer
    /// nullable field.
    /// </summary>
    private static IResult Refuse(int status, string reason) =>
        Results.Json(
            new LocomotiveSpeedProfilesResult(
                false,
                new UserAccountSnapshot(
                    UserAccountStatus.Unavailable, Reason: reason),
                OrganizationFilesSnapshot.Empty,
                null,
                reason),
            Json,
            statusCode: status);

    /// <summary>
    /// One value per braking route. The dispatcher's discard arm turns anything other than the
    /// first five values into a save.
    /// </summary>
    private enum BrakingOperation
    {
        Begin,
        Mark,
        Read,
        Rest,
        Cancel,
        Save
    }

    /// <summary>
    /// The dispatcher's discard arm turns anything other than Read and Save into a select.
    /// </summary>
    private enum Operation
    {
        Read,
        Save,
        Select
    }

    /// <summary>
    /// Six sensor-calibration routes, each bound to one SensorOperation and dispatched through
    /// SensorCalibrationAsync.
    /// </summary>
    internal static void MapSensorCalibration(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/begin",
            context => SensorCalibrationAsync(context, state, SensorOperation.Begin));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/arm",
            context => SensorCalibrationAsync(context, state, SensorOperation.Arm));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/read",
            context => SensorCalibrationAsync(context, state, SensorOperation.Read));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/finish",
            context => SensorCalibrationAsync(context, state, SensorOperation.Finish));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/cancel",
            context => SensorCalibrationAsync(context, state, SensorOperation.Cancel));
        app.MapPost("/api/v1/organization-files/locomotive-speed-profiles/sensor-calibration/save",
            context => SensorCalibrationAsync(context, state, SensorOperation.Save));
    }

    /// <summary>
    /// A begin request must carry a startup block and both detectors. The startup must have
    /// non-empty mount, layout, runtime and session identifiers and non-negative revisions. The
    /// request itself needs a run, a train and a finite positive distance. The two detectors must
    /// also resolve to different addresses.
    /// </summary>
    private static bool ValidBegin(BeginSensorCalibrationRequest request)
    {
        if (request.Startup is not { } startup
            || request.FirstDetector is not { } first
            || request.SecondDetector is not { } second)
        {
            return false;
        }
        // Any identity already on the startup block makes the request invalid: rolling stock,
        // output connection, train, current block, or a non-empty occupied-block list. A default
        // or empty occupied list counts as absent.
        var hasIdentity = startup.RollingStockId is not null
            || startup.OutputConnectionId is not null
            || startup.TrainId is not null
            || startup.CurrentBlockId is not null
            || !startup.OccupiedBlockIds.IsDefaultOrEmpty;
        if (startup.MountId == Guid.Empty || startup.LayoutId == Guid.Empty
            || startup.ExpectedRuntimeId == Guid.Empty
            || startup.ExpectedSessionId is null || startup.ExpectedSessionId == Guid.Empty
            || startup.ExpectedCatalogRevision < 0 || startup.ExpectedDefinitionRevision < 0
            || hasIdentity
            || request.RunId == Guid.Empty || request.TrainId == Guid.Empty
            || !double.IsFinite(request.DistanceMm) || request.DistanceMm <= 0)
        {
            return false;
        }
        // The detectors are compared after conversion to SensorAddress rather than field by field,
        // so the equality rules of that type decide whether two detectors count as the same.
        var firstAddress = NativeDetector(first);
        var secondAddress = NativeDetector(second);
        return !firstAddress.Equals(secondAddress);
    }

    /// <summary>
    /// Arm, finish and cancel each need a run revision of at least 1, while the read check below
    /// needs only the identifiers. The ValidRead overload chosen for the sensor read route is the
    /// one taking ReadSensorCalibrationRequest.
    /// </summary>
    private static bool ValidArm(ArmSensorCalibrationRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;

    private static bool ValidRead(ReadSensorCalibrationRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty;

    private static bool ValidFinish(FinishSensorCalibrationRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;

    private static bool ValidCancel(CancelSensorCalibrationRequest request) =>
        request.MountId != Guid.Empty && request.RunId != Guid.Empty
        && request.ExpectedRevision >= 1;

    /// <summary>
    /// Builds a NativeSensorCalibrationAddress from the detector's five fields and converts it,
    /// which gives ValidBegin one value per detector to compare.
    /// </summary>
    private static SensorAddress NativeDetector(
        SensorCalibrationDetector detector) => new NativeSensorCalibrationAddress(
            detector.ConnectionId,
            detector.NumericAddress,
            detector.Protocol,
            detector.NodeId,
            detector.SymbolicAddress).ToAddress();

    /// <summary>
    /// Works like BrakingEnvelope, but the calibration snapshot alone is capped at 32768 bytes. The
    /// whole result keeps the 20971520-byte cap.
    /// </summary>
    private static IResult SensorEnvelope(SensorCalibrationResult result)
    {
        if (result.Calibration is { } snapshot
            && JsonSerializer.SerializeToUtf8Bytes(snapshot, Json).Length
            > 32768)
        {
            return SensorRefuse(400, "sensor_calibration_payload_invalid");
        }
        var bytes = JsonSerializer.SerializeToUtf8Bytes(result, Json);
        return bytes.Length > 20971520
            ? SensorRefuse(400, "sensor_calibration_payload_invalid")
            : Results.Bytes(bytes, "application/json");
    }

    private static IResult SensorJson(SensorCalibrationResult result) =>
        Results.Json(result, Json);

    /// <summary>
    /// The refusal shape for sensor routes, matching BrakingRefuse field for field.
    /// </summary>
    private static IResult SensorRefuse(int status, string reason) =>
        Results.Json(
            new SensorCalibrationResult(
                false,
                new UserAccountSnapshot(
                    UserAccountStatus.Unavailable, Reason: reason),
                OrganizationFilesSnapshot.Empty,
                null,
                null,
                reason),
            Json,
            statusCode: status);

    private enum SensorOperation
    {
        Begin,
        Arm,
        Read,
        Finish,
        Cancel,
        Save
    }

    /// <summary>
    /// The one shape every speed-profile, braking and sensor route shares: authentication, a JSON
    /// body of bounded size whose objects never repeat a name, the typed request and its check,
    /// then the account's own step; currency and authentication are checked again after it.
    /// </summary>
    private static async Task<IResult> RunBodyAsync<TRequest, TResult>(
        HttpContext context,
        RuntimeProcessState state,
        long maximumBytes,
        string invalid,
        Func<TRequest, bool> valid,
        Func<OperatorAccountOwner, TRequest, UserAccountSnapshot, CancellationToken, Task<TResult>> step,
        Func<TResult, IResult> answer,
        Func<int, string, IResult> refuse)
        where TRequest : class
    {
        // Set before any check, so refusals and authentication failures are also marked not to be
        // cached.
        context.Response.Headers.CacheControl = "no-store";
        // A non-null result means authentication failed, and that response is returned unchanged.
        var auth = RuntimeEngineStateRoutes.Authenticate(context, state);
        if (auth is not null) return auth;
        if (!context.Request.HasJsonContentType()) return refuse(415, "account_json_required");
        // When Content-Length is absent the lifted comparison is false and the request passes. An
        // oversized body is then caught by the reading limit set below.
        if (context.Request.ContentLength > maximumBytes) return refuse(413, invalid);
        var limit = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        // Caps the bytes the server will read from this body. If the feature is read-only, only
        // the Content-Length check applies. Reading past the cap raises BadHttpRequestException,
        // which is answered with that exception's own status.
        if (limit is not null && !limit.IsReadOnly) limit.MaxRequestBodySize = maximumBytes;
        // Failures inside the try become refusals. JsonException gives 400, and
        // BadHttpRequestException gives its own status. InvalidOperationException gives 503 only
        // when its message is exactly account_cloud_not_configured. ObjectDisposedException,
        // IOException and UnauthorizedAccessException give 503. Any other exception propagates.
        try
        {
            var use = state.Requests.RequireUse(context);
            // The account is read before parsing, but its null check waits until the body is
            // valid. A malformed body therefore gets 400 even when no account is signed in.
            var requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body, new JsonDocumentOptions { MaxDepth = 8 }, use.Token).ConfigureAwait(false);
            // A root that is not an object, or an object tree with a repeated name, is refused
            // before any typed binding happens.
            if (document.RootElement.ValueKind != JsonValueKind.Object || !UniqueTree(document.RootElement))
                return refuse(400, invalid);
            var request = document.RootElement.Deserialize<TRequest>(Json);
            if (request is null || !valid(request)) return refuse(400, invalid);
            // The 401 comes only after the body has passed validation.
            if (requestAccount is null) return refuse(401, "auth_required");
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            // Currency and authentication are checked again after loading the owner and before the
            // step runs. A change while the owner was loading then stops the request before it has
            // any effect.
            state.Requests.RequireCurrent(use);
            auth = RuntimeEngineStateRoutes.Authenticate(context, state);
            if (auth is not null) return auth;
            var result = await step(owner, request, requestAccount, use.Token).ConfigureAwait(false);
            // Checked once more after the step, so a result produced under an authentication that
            // has since failed is replaced by that failure response.
            state.Requests.RequireCurrent(use);
            auth = RuntimeEngineStateRoutes.Authenticate(context, state);
            return auth ?? answer(result);
        }
        catch (JsonException) { return refuse(400, invalid); }
        catch (BadHttpRequestException fault) { return refuse(fault.StatusCode, invalid); }
        catch (InvalidOperationException fault) when (fault.Message == "account_cloud_not_configured") { return refuse(503, "account_cloud_not_configured"); }
        catch (ObjectDisposedException) { return refuse(503, "account_stopping"); }
        catch (Exception fault) when (fault is IOException or UnauthorizedAccessException) { return refuse(503, "account_storage_unavailable"); }
    }

    /// <summary>
    /// Read and select accept bodies up to 16 KiB and save up to 64 KiB. Speed-profile results go
    /// out through Results.Json directly, with no size envelope. The inline save check requires a
    /// non-blank name of at most 120 characters and directions accepted by ValidDirections.
    /// </summary>
    private static Task<IResult> RunAsync(HttpContext context, RuntimeProcessState state, Operation operation) =>
        operation switch
        {
            Operation.Read => RunBodyAsync<ReadLocomotiveSpeedProfilesRequest, LocomotiveSpeedProfilesResult>(
                context, state, 16_384, "locomotive_speed_profiles_request_invalid", ValidRead,
                state.ReadLocomotiveSpeedProfilesAsync, static result => Results.Json(result, Json), Refuse),
            Operation.Save => RunBodyAsync<SaveLocomotiveSpeedProfileRequest, LocomotiveSpeedProfilesResult>(
                context, state, 65_536, "locomotive_speed_profiles_request_invalid",
                static request => request.MountId != Guid.Empty && request.LocomotiveId != Guid.Empty
                    && request.ExpectedCatalogRevision >= 0 && request.ExpectedLibraryRevision >= 0
                    && !string.IsNullOrWhiteSpace(request.Name) && request.Name.Length <= 120
                    && ValidDirections(request.Forward, request.Reverse),
                state.SaveLocomotiveSpeedProfileAsync, static result => Results.Json(result, Json), Refuse),
            _ => RunBodyAsync<SelectLocomotiveSpeedProfileRequest, LocomotiveSpeedProfilesResult>(
                context, state, 16_384, "locomotive_speed_profiles_request_invalid", ValidSelect,
                state.SelectLocomotiveSpeedProfileAsync, static result => Results.Json(result, Json), Refuse),
        };

    /// <summary>
    /// Begin allows 16 KiB and every other braking step 4 KiB. The inline begin check needs a
    /// startup block with a non-empty mount, a run and a train, a non-blank reference label of at
    /// most 120 characters, and a load accepted by ValidLoad.
    /// </summary>
    private static Task<IResult> BrakingCaptureAsync(
        HttpContext context, RuntimeProcessState state, BrakingOperation operation) => operation switch
        {
            BrakingOperation.Begin => RunBodyAsync<BeginBrakingCaptureRequest, BrakingCaptureResult>(
                context, state, 16_384, "braking_capture_request_invalid",
                static request => request.Startup is { MountId: var mount } && mount != Guid.Empty
                    && request.RunId != Guid.Empty && request.TrainId != Guid.Empty
                    && !string.IsNullOrWhiteSpace(request.ReferenceLabel) && request.ReferenceLabel.Length <= 120
                    && request.Load is { } load && ValidLoad(load),
                state.BeginBrakingCaptureAsync, BrakingEnvelope, BrakingRefuse),
            BrakingOperation.Mark => RunBodyAsync<MarkBrakingCaptureRequest, BrakingCaptureResult>(
                context, state, 4_096, "braking_capture_request_invalid", ValidBrakingMark,
                state.MarkBrakingCaptureAsync, BrakingEnvelope, BrakingRefuse),
            BrakingOperation.Read => RunBodyAsync<ReadBrakingCaptureRequest, BrakingCaptureResult>(
                context, state, 4_096, "braking_capture_request_invalid", ValidBrakingRead,
                state.ReadBrakingCaptureAsync, BrakingEnvelope, BrakingRefuse),
            BrakingOperation.Rest => RunBodyAsync<RestBrakingCaptureRequest, BrakingCaptureResult>(
                context, state, 4_096, "braking_capture_request_invalid", ValidBrakingRest,
                state.RestBrakingCaptureAsync, BrakingEnvelope, BrakingRefuse),
            BrakingOperation.Cancel => RunBodyAsync<CancelBrakingCaptureRequest, BrakingCaptureResult>(
                context, state, 4_096, "braking_capture_request_invalid", ValidBrakingCancel,
                state.CancelBrakingCaptureAsync, BrakingEnvelope, BrakingRefuse),
            _ => RunBodyAsync<SaveBrakingCaptureRequest, BrakingCaptureResult>(
                context, state, 4_096, "braking_capture_request_invalid", ValidBrakingSave,
                state.SaveBrakingCaptureAsync, BrakingEnvelope, BrakingRefuse),
        };

    /// <summary>
    /// Begin allows 16 KiB and the other sensor steps 4 KiB. The inline save check needs a
    /// non-blank name of at most 120 characters and non-negative catalog and library revisions.
    /// Unlike the braking save, it requires no run revision.
    /// </summary>
    private static Task<IResult> SensorCalibrationAsync(
        HttpContext context, RuntimeProcessState state, SensorOperation operation) => operation switch
        {
            SensorOperation.Begin => RunBodyAsync<BeginSensorCalibrationRequest, SensorCalibrationResult>(
                context, state, 16_384, "sensor_calibration_request_invalid", ValidBegin,
                state.BeginSensorCalibrationAsync, SensorEnvelope, SensorRefuse),
            SensorOperation.Arm => RunBodyAsync<ArmSensorCalibrationRequest, SensorCalibrationResult>(
                context, state, 4_096, "sensor_calibration_request_invalid", ValidArm,
                state.ArmSensorCalibrationAsync, SensorEnvelope, SensorRefuse),
            SensorOperation.Read => RunBodyAsync<ReadSensorCalibrationRequest, SensorCalibrationResult>(
                context, state, 4_096, "sensor_calibration_request_invalid", ValidRead,
                state.ReadSensorCalibrationAsync, SensorEnvelope, SensorRefuse),
            SensorOperation.Finish => RunBodyAsync<FinishSensorCalibrationRequest, SensorCalibrationResult>(
                context, state, 4_096, "sensor_calibration_request_invalid", ValidFinish,
                state.FinishSensorCalibrationAsync, SensorEnvelope, SensorRefuse),
            SensorOperation.Cancel => RunBodyAsync<CancelSensorCalibrationRequest, SensorCalibrationResult>(
                context, state, 4_096, "sensor_calibration_request_invalid", ValidCancel,
                state.CancelSensorCalibrationAsync, SensorEnvelope, SensorRefuse),
            _ => RunBodyAsync<SaveSensorCalibrationRequest, SensorCalibrationResult>(
                context, state, 4_096, "sensor_calibration_request_invalid",
                static request => request.MountId != Guid.Empty && request.RunId != Guid.Empty
                    && !string.IsNullOrWhiteSpace(request.Name) && request.Name.Length <= 120
                    && request.ExpectedCatalogRevision >= 0 && request.ExpectedLibraryRevision >= 0,
                state.SaveSensorCalibrationAsync, SensorEnvelope, SensorRefuse),
        };
}
