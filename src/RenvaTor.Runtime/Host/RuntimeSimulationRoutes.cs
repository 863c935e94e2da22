/*
 * Serves the simulation-session HTTP endpoints. Each POST handler sets no-store, calls
 * RuntimeEngineStateRoutes.Authenticate and requires a JSON content type. It then parses the body
 * under a per-route depth limit and checks that every object passes IsUniqueObject and holds only
 * allowed property names, before deserializing and validating a typed command. RunAsync resolves
 * the account owner, runs the RuntimeProcessState call, and repeats RequireCurrent and
 * Authenticate after each await. It refuses the answer if the account or the session moved
 * meanwhile. Handlers that return a snapshot store it from inside the action and pass RunAsync a
 * capture function that reads it afterwards, so it can be checked against the current session. The
 * recovery routes take the same path through InspectRecoveryAsync but answer with
 * SimulationRecoveryResult.
 */
using System.Text.Json;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;

namespace RenvaTor.Runtime.Host;

internal static partial class RuntimeSimulationRoutes
{
    /// <summary>
    /// Checks the raw JSON shape of the two baggage objects in an operations body before
    /// deserialization. An absent or null baggagePlan passes. Otherwise it must be an object
    /// holding only "capacity", that property must exist and be an array, and every row must be an
    /// object holding only rollingStockId and maximumPieces. An empty capacity array passes,
    /// because Any over no rows is false.
    /// </summary>
    private static bool ValidBaggageObjects(JsonElement body)
    {
        // Returns false only when the plan is present, is not null and breaks one of the rules in
        // the parenthesised group. For example, {"baggagePlan":{}} fails because capacity is
        // missing, while {"baggagePlan":{"capacity":[]}} passes.
        if (body.TryGetProperty("baggagePlan", out var plan) &&
            plan.ValueKind is not JsonValueKind.Null &&
            (!plan.IsUniqueObject() ||
             !Fields(plan, "capacity") ||
             !plan.TryGetProperty("capacity", out var capacity) ||
             capacity.ValueKind is not JsonValueKind.Array ||
             capacity.EnumerateArray().Any(row => !row.IsUniqueObject() || !Fields(row, "rollingStockId", "maximumPieces"))))
            return false;
        // baggageCheckPlan may be absent or null. When it is given, it must be an object limited
        // to the five named fields, and none of them is required at this stage.
        return !body.TryGetProperty("baggageCheckPlan", out var check) ||
            check.ValueKind is JsonValueKind.Null ||
            (check.IsUniqueObject() && Fields(check, "ticketBookId", "ticketId", "checkNumber", "pieces", "description"));
    }

    /// <summary>
    /// Handles the composition route. The body is a flat envelope wrapping a "request" object, and
    /// the TrainCompositionSnapshot produced by the state call is captured and returned through
    /// RunAsync.
    /// </summary>
    private static async Task<IResult> ReadCompositionAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        // A non-null IResult from Authenticate is a ready refusal and is returned as is, before
        // the request body is read at all.
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        // A body that is not declared as JSON gets 415 without being parsed.
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            // MaxDepth 3 admits the root object, the nested request object and one more level
            // inside it. Deeper input makes ParseAsync throw JsonException, which the catch below
            // turns into 400. The parse observes the token of the request use, so it can be
            // cancelled.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 3 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            // The request property must be present and must be an object. Its ValueKind is checked
            // before IsUniqueObject and Fields, so a null or array "request" is refused here
            // instead of reaching the deserializer.
            if (!body.IsUniqueObject() ||
                !Fields(body, "sessionId", "action", "trainId", "request") ||
                !body.TryGetProperty("request", out var requestBody) ||
                requestBody.ValueKind is not JsonValueKind.Object ||
                !requestBody.IsUniqueObject() ||
                !Fields(requestBody, "expectedRevision",
                    "expectedFormationRevision", "expectedFreightRevision",
                    "confirmed", "secondaryTrainId", "separateAt", "newId",
                    "newTrainName", "tailLengthMm", "markAsSet", "confirmationId"))
                return Refuse(400, "simulation_request_invalid");
            // Property names were already limited above. Deserialization only maps the values into
            // SimulationCompositionCommand.
            var command = JsonSerializer.Deserialize<SimulationCompositionCommand>(
                body,
                AccountProtocol.Json);
            // Empty session or train ids are refused here. The rules for the action and its
            // request fields are left to TrainCompositionProtocol.Valid.
            if (command is null || command.SessionId == Guid.Empty ||
                command.TrainId == Guid.Empty ||
                !TrainCompositionProtocol.Valid(command.Action, command.Request))
                return Refuse(400, "simulation_request_invalid");
            // Written inside the action and read later by captureComposition. RunAsync invokes the
            // capture only after the action has finished, so it sees the value stored here.
            TrainCompositionSnapshot? composition = null;
            return await RunAsync(context, state, async (owner, token) =>
            {
                var result = await state.SimulationCompositionAsync(
                    command,
                    owner,
                    token).ConfigureAwait(false);
                composition = result.Composition;
                return result.Result;
            }, captureComposition: () => composition)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            // Malformed JSON, excess depth or a deserialization failure all end as 400 with the
            // same reason.
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            // The server sets its own status on BadHttpRequestException, for example when the body
            // is too large, and that status is reused instead of 400.
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Shape check for the freight objects of an operations body. An absent or null freightPlan
    /// passes. Otherwise it needs an "orders" array whose every entry is an object limited to the
    /// eight order fields. freightExecution may be absent or null; if present, it must be an object
    /// limited to its five fields.
    /// </summary>
    private static bool ValidFreightObjects(JsonElement body)
    {
        if (body.TryGetProperty("freightPlan", out var plan) &&
            plan.ValueKind is not JsonValueKind.Null &&
            (!plan.IsUniqueObject() ||
             !Fields(plan, "orders") ||
             !plan.TryGetProperty("orders", out var orders) ||
             orders.ValueKind is not JsonValueKind.Array ||
             orders.EnumerateArray().Any(order => !order.IsUniqueObject() ||
                !Fields(order, "orderId", "legIndex", "action", "cutId", "carIds", "edgeId", "offsetMm", "instructions"))))
            return false;
        // No field of freightExecution is required here. Only unknown names or an IsUniqueObject
        // failure refuse it.
        return !body.TryGetProperty("freightExecution", out var execution) ||
            execution.ValueKind is JsonValueKind.Null ||
            (execution.IsUniqueObject() && Fields(execution,
                "orderId", "expectedFreightRevision", "expectedFormationRevision", "cutLengthMm", "confirmed"));
    }

    /// <summary>
    /// Registers every simulation-session route on the app. All the routes share the single
    /// RuntimeProcessState passed in.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        // The GET route has no body. Its action only reports whether the account snapshot
        // OperatesLocally: success with no error when it does, otherwise "auth_required". Because
        // it goes through RunAsync, the reply still carries the current simulation snapshot.
        app.MapGet("/api/v1/simulation-session", (HttpContext context) => RunAsync(
            context,
            state,
            (owner, _) => Task.FromResult(new UserAccountResult(
                owner.Snapshot.OperatesLocally(),
                owner.Snapshot,
                owner.Snapshot.OperatesLocally() ? null : "auth_required"))));
        // Start and command share ReadAsync. The start flag selects the accepted fields, the
        // request type and the state call.
        app.MapPost("/api/v1/simulation-session/start", (HttpContext context) => ReadAsync(context, state, start: true));
        app.MapPost("/api/v1/simulation-session/command", (HttpContext context) => ReadAsync(context, state, start: false));
        app.MapPost("/api/v1/simulation-session/dispatch", (HttpContext context) => ReadDispatchAsync(context, state));
        app.MapPost("/api/v1/simulation-session/clock", (HttpContext context) => ReadClockAsync(context, state));
        app.MapPost("/api/v1/simulation-session/rules", (HttpContext context) => ReadRulesAsync(context, state));
        app.MapPost("/api/v1/simulation-session/schedules", (HttpContext context) => ReadScheduleAsync(context, state));
        app.MapPost("/api/v1/simulation-session/operations", (HttpContext context) => ReadOperationsAsync(context, state));
        app.MapPost("/api/v1/simulation-session/industry", (HttpContext context) => ReadIndustryAsync(context, state));
        app.MapPost("/api/v1/simulation-session/inspection", (HttpContext context) => ReadInspectionAsync(context, state));
        app.MapPost("/api/v1/simulation-session/track-work", (HttpContext context) => ReadTrackWorkAsync(context, state));
        app.MapPost("/api/v1/simulation-session/mechanic", (HttpContext context) => ReadMechanicAsync(context, state));
        app.MapPost("/api/v1/simulation-session/usage", (HttpContext context) => ReadUsageAsync(context, state));
        app.MapPost("/api/v1/simulation-session/diagram", (HttpContext context) => ReadDiagramAsync(context, state));
        app.MapPost("/api/v1/simulation-session/composition", (HttpContext context) => ReadCompositionAsync(context, state));
        // Adds the two recovery routes, which use their own result type.
        MapRecovery(app, state);
    }

    /// <summary>
    /// Reads either a session start (start true) or a session command (start false). Commands that
    /// carry a formation or freight object are forwarded to ReadFormationAsync or ReadFreightAsync,
    /// so their snapshot can be captured.
    /// </summary>
    private static async Task<IResult> ReadAsync(HttpContext context, RuntimeProcessState state, bool start)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            // Only a start observes the initialized account, and it does so before the body is
            // parsed. The value is passed through to StartSimulationAsync.
            var requestAccount = start
                ? await state.ObserveInitializedAccountAsync().ConfigureAwait(false)
                : null;
            // MaxDepth 4 leaves room for the nested formation, freight and restrictedReport
            // objects and the arrays inside them.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 4 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject())
                return Refuse(400, "simulation_request_invalid");
            if (start)
            {
                // Only the six listed names may appear, and the first four must be present.
                // Profile is optional at this level but becomes required in practice, because
                // ValidProfile refuses null.
                if (!Fields(body, "organizationId", "mountId", "layoutId", "definitionRevision", "profile", "episodeEraCode") ||
                    !new[] { "organizationId", "mountId", "layoutId", "definitionRevision" }
                        .All(name => body.TryGetProperty(name, out _)))
                    return Refuse(400, "simulation_request_invalid");
                // OperationsJson makes quoted numbers, differently cased names and unmapped
                // members throw JsonException, which is answered as 400.
                var request = JsonSerializer.Deserialize<StartSimulationSessionRequest>(
                    body,
                    OperationsJson);
                // A DefinitionRevision of 0 or below is refused. An EpisodeEraCode may be left
                // out, but a given one must be contained in NativeEpisodeCatalog.Eras.
                if (request is null || request.OrganizationId == Guid.Empty || request.MountId == Guid.Empty ||
                    request.LayoutId == Guid.Empty || request.DefinitionRevision <= 0 ||
                    !ValidProfile(request.Profile) ||
                    request.EpisodeEraCode is not null && !NativeEpisodeCatalog.Eras.Contains(request.EpisodeEraCode))
                    return Refuse(400, "simulation_request_invalid");
                return await RunAsync(
                    context,
                    state,
                    (owner, token) => state.StartSimulationAsync(owner, request, token, requestAccount)).ConfigureAwait(false);
            }

            // A command may use only these names. ValidFreightBody additionally checks the freight
            // sub-object, which must be a non-null object when present.
            if (!Fields(body, "sessionId", "action", "trainId", "edgeId", "offsetMm", "forward", "speedStep", "lengthMm",
                    "engineerJobId", "engineerAssignmentGeneration", "formation", "freight", "symbol", "restrictedReport") ||
                !ValidFreightBody(body))
                return Refuse(400, "simulation_request_invalid");
            // Commands deserialize with AccountProtocol.Json rather than OperationsJson. Unknown
            // top-level names were already refused by Fields.
            var command = JsonSerializer.Deserialize<SimulationSessionCommand>(body, AccountProtocol.Json);
            // Valid routes the command to the validator for its kind. See
            // Valid(SimulationSessionCommand).
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            // ValidFreight refuses a command that also carries a formation, so after Valid a
            // freight command never enters this branch.
            if (command.Formation is not null)
                return await ReadFormationAsync(context, state, command)
                    .ConfigureAwait(false);
            if (command.Freight is not null)
                return await ReadFreightAsync(context, state, command)
                    .ConfigureAwait(false);
            // Any remaining valid command goes to CommandSimulationAsync with no snapshot capture.
            return await RunAsync(context, state,
                (owner, token) => state.CommandSimulationAsync(owner, command, token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// True when every property name of the object is in the allowed list, compared ordinally and
    /// so case-sensitively. It does not require any name to be present, so {} passes. For example,
    /// {"sessionId":"…","extra":1} fails because "extra" is not listed. Callers that need a field
    /// check it separately with TryGetProperty.
    /// </summary>
    private static bool Fields(JsonElement body, params string[] fields) =>
        body.EnumerateObject().All(row => fields.Contains(row.Name, StringComparer.Ordinal));

    /// <summary>
    /// Handles dispatch commands. The body is flat except for an optional manualReport object.
    /// </summary>
    private static async Task<IResult> ReadDispatchAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 3 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            // Unlike the operations objects, a manualReport that is present must be a JSON object,
            // so an explicit null is refused. Its allowed names are role, evidence, requestId,
            // jobId and assignmentGeneration.
            if (!body.IsUniqueObject() ||
                !Fields(body, "sessionId", "expectedRevision", "action", "resourceId",
                    "trainId", "position", "manualReport", "reason") ||
                body.TryGetProperty("manualReport", out var manual) &&
                (manual.ValueKind != JsonValueKind.Object ||
                 !manual.IsUniqueObject() ||
                 !Fields(manual, "role", "evidence", "requestId", "jobId", "assignmentGeneration")))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationDispatchCommand>(
                body,
                AccountProtocol.Json);
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            return await RunAsync(
                    context,
                    state,
                    (owner, token) => state.DispatchSimulationAsync(owner, command, token))
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Handles clock commands. The body is flat, so MaxDepth is 2.
    /// </summary>
    private static async Task<IResult> ReadClockAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(body, "sessionId", "expectedRevision", "action", "time", "ratio"))
                return Refuse(400, "simulation_request_invalid");
            // A string time must end in "Z" or "+00:00". For example, "…T12:00:00+01:00" is
            // refused here, while "…T12:00:00Z" passes on to Valid. Non-string time values skip
            // this text check and are left to the deserializer and Valid.
            if (body.TryGetProperty("time", out var time) && time.ValueKind == JsonValueKind.String &&
                time.GetString() is { } text &&
                !text.EndsWith('Z') && !text.EndsWith("+00:00", StringComparison.Ordinal))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationClockCommand>(body, AccountProtocol.Json);
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            return await RunAsync(context, state, (owner, token) => state.ClockSimulationAsync(owner, command, token))
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Validates a clock command. "set" needs a time and a ratio, while "start" and "stop" must
    /// carry neither. Any other action is refused.
    /// </summary>
    internal static bool Valid(SimulationClockCommand command)
    {
        // The session and a positive expected revision are required by every action.
        if (command.SessionId == Guid.Empty || command.ExpectedRevision <= 0) return false;
        switch (command.Action)
        {
            case "set":
                // The time must be UTC, must not be DateTimeOffset.MinValue, and must fall on a
                // whole millisecond: UtcTicks must be a multiple of 10,000. A time with half a
                // millisecond leaves remainder 5,000 and is refused. Ratio must be finite and
                // within 0..60 inclusive, so 60 passes and 60.5 fails.
                if (command.Time is not { } dated || dated == DateTimeOffset.MinValue ||
                    dated.Offset != TimeSpan.Zero || dated.UtcTicks % TimeSpan.TicksPerMillisecond != 0 ||
                    command.Ratio is not { } ratio || !float.IsFinite(ratio) || ratio < 0f || ratio > 60f)
                    return false;
                break;
            case "start" or "stop":
                if (command.Time is not null || command.Ratio is not null) return false;
                break;
            default:
                return false;
        }
        return true;
    }

    /// <summary>
    /// The order of the branches matters. A restricted report, a symbol, freight, a lap action or a
    /// formation each routes to its own validator before the generic rules run. For example, a body
    /// that carries a Symbol is judged only by ValidSymbol, whatever its action.
    /// </summary>
    /// <summary>
    /// A dispatch command names its session, a revision from 1 to long.MaxValue - 1, an action and
    /// a resource; a manual switch report is judged by the manual switch protocol, and a reason, when
    /// given, is short plain text.
    /// </summary>
    internal static bool Valid(SimulationDispatchCommand command) =>
        command.SessionId != Guid.Empty
        && command.ExpectedRevision is >= 1 and < long.MaxValue
        && !string.IsNullOrWhiteSpace(command.Action) && command.Action.Length <= 64
        && PhysicalDispatchProtocol.ValidIdentity(command.ResourceId, command.Action is "turnout" or "attest-turnout")
        && command.TrainId != Guid.Empty
        && (command.ManualReport is null || SimulationManualSwitchProtocol.Valid(command))
        && (command.Reason is null || PhysicalOperationsProtocol.ValidText(command.Reason));

    /// <summary>
    /// Industry command rules live entirely in PhysicalIndustryProtocol.ValidCommand.
    /// </summary>
    internal static bool Valid(SimulationIndustryCommand command) =>
        PhysicalIndustryProtocol.ValidCommand(command);

    /// <summary>
    /// Operations command rules live entirely in PhysicalOperationsProtocol.ValidCommand. The JSON
    /// shape checks in ReadOperationsAsync run before this.
    /// </summary>
    internal static bool Valid(SimulationOperationsCommand command) =>
        PhysicalOperationsProtocol.ValidCommand(command);

    /// <summary>
    /// A formation read may carry only its page and search; a save carries the whole change: a
    /// revision from 1 to int.MaxValue - 1, at most 512 distinct non-empty cars and a finite
    /// length up to 1,000,000 mm. Pages run 0..100000 and a search is at most 80 plain characters.
    /// </summary>
    private static bool ValidFormation(SimulationSessionCommand command)
    {
        // The page and search limits apply to both read-formation and save-formation whenever a
        // formation object is present. A null Search is refused, so a formation must always
        // include one.
        var formation = command.Formation;
        if (formation is not null && (formation.Page is < 0 or > 100_000 || formation.Search is null
            || formation.Search.Length > 80 || formation.Search.Any(char.IsControl)))
            return false;
        // A read may omit the formation entirely. When it sends one, it must have no car ids
        // (default or empty) and no length.
        if (command.Action == "read-formation")
            return formation is null || (formation.CarIds.IsDefaultOrEmpty && formation.LengthMm is null);
        // A save accepts an empty but non-default car list. Duplicates are caught by comparing the
        // distinct count with the length: [a, b, a] gives 2 against 3 and is refused.
        return command.Action == "save-formation"
            && formation is { ExpectedRevision: > 0 and < int.MaxValue, LengthMm: double length }
            && double.IsFinite(length) && length is > 0 and <= 1_000_000
            && !formation.CarIds.IsDefault && formation.CarIds.Length <= 512
            && formation.CarIds.All(id => id != Guid.Empty)
            && formation.CarIds.Distinct().Count() == formation.CarIds.Length;
    }

    /// <summary>
    /// Validates a session command. A restricted report is checked inline first. The other kinds
    /// are then dispatched in the order shown, and only commands matching none of them reach the
    /// generic engineer, id and action rules.
    /// </summary>
    internal static bool Valid(SimulationSessionCommand command)
    {
        // A restricted report must use action "restricted-report", a non-empty train, and none of
        // the placement, throttle, formation or freight fields. The engineer job and generation
        // are given together or not at all. A scenario report has an empty encounter, generation 0
        // and a Forward; any other report has an encounter, a positive generation and no Forward.
        // A revoke carries no visible distance, otherwise one in (0, 1,000,000] mm is required.
        if (command.RestrictedReport is { } restrictedReport)
            return command.Action == "restricted-report" &&
                   command.SessionId != Guid.Empty && command.TrainId is var train &&
                   train is { } trainId && trainId != Guid.Empty && command.EdgeId is null &&
                   command.OffsetMm is null && command.Forward is null &&
                   command.SpeedStep is null && command.LengthMm is null &&
                   (command.EngineerJobId is null) == (command.EngineerAssignmentGeneration is null) &&
                   command.EngineerJobId != Guid.Empty &&
                   command.EngineerAssignmentGeneration is null or > 0 &&
                   command.Formation is null && command.Freight is null &&
                   ((!restrictedReport.Scenario &&
                     restrictedReport.EncounterId != Guid.Empty && restrictedReport.Generation > 0 &&
                     restrictedReport.Forward is null) ||
                    (restrictedReport.Scenario && restrictedReport.EncounterId == Guid.Empty &&
                     restrictedReport.Generation == 0 && restrictedReport.Forward is not null)) &&
                   restrictedReport.EdgeId != Guid.Empty && double.IsFinite(restrictedReport.OffsetMm) &&
                   restrictedReport.OffsetMm >= 0d &&
                   (restrictedReport.Revoke
                       ? restrictedReport.VisibleDistanceMm is null
                       : restrictedReport.VisibleDistanceMm is { } visible &&
                         double.IsFinite(visible) && visible > 0d && visible <= 1_000_000d);
        // ValidSymbol demands action "train-symbol", so a Symbol sent with any other action is
        // refused.
        if (command.Symbol is not null || command.Action == "train-symbol")
            return ValidSymbol(command);
        // A freight object or a freight action selects ValidFreight, which refuses a freight
        // action sent without a freight object.
        if (command.Freight is not null || SimulationFreightProtocol.IsAction(command.Action))
            return ValidFreight(command);
        if (TrainLapProtocol.IsAction(command.Action))
            return TrainLapProtocol.ValidSimulationCommand(command);
        if (command.Formation is not null ||
            command.Action is "read-formation" or "save-formation")
            return ValidFormation(command);
        // Engineer job and assignment generation come as a pair, non-empty and positive, and only
        // "throttle" may carry them. Nullable comparisons with null operands are false here, so an
        // absent pair passes.
        if (command.EngineerJobId is null != command.EngineerAssignmentGeneration is null ||
            command.EngineerJobId == Guid.Empty ||
            command.EngineerAssignmentGeneration <= 0 ||
            command.Action != "throttle" && command.EngineerJobId is not null)
            return false;
        // Only ids that are present and empty are refused here. Absent ids compare as not equal to
        // Guid.Empty, and each action then decides which ids it needs.
        if (command.SessionId == Guid.Empty || command.TrainId == Guid.Empty ||
            command.EdgeId == Guid.Empty) return false;
        // "place" needs a train, edge, finite non-negative offset and direction, plus an optional
        // length in (0, 1,000,000]. "throttle" needs a train, direction and speed step 0..128.
        // "stop" forbids every placement field but accepts a train id. The session-wide actions
        // forbid all of them, including the train. Unknown actions are refused.
        return command.Action switch
        {
            "place" => command.TrainId is not null && command.EdgeId is not null &&
                       command.OffsetMm is { } offset && double.IsFinite(offset) && offset >= 0 &&
                       command.Forward is not null && command.SpeedStep is null &&
                       (command.LengthMm is null ||
                        command.LengthMm is { } length && double.IsFinite(length) && length > 0 &&
                        length <= 1_000_000),
            "throttle" => command.TrainId is not null &&
                          command.SpeedStep is { } speed && speed is >= 0 and <= 128 &&
                          command.Forward is not null && command.EdgeId is null &&
                          command.OffsetMm is null && command.LengthMm is null,
            "stop" => command.EdgeId is null && command.OffsetMm is null &&
                      command.Forward is null && command.SpeedStep is null && command.LengthMm is null,
            "pause" or "save" or "resume" or "end" or
                "refresh-episode" or "place-starting-positions" or "place-first-train" =>
                command.TrainId is null && command.EdgeId is null &&
                command.OffsetMm is null && command.Forward is null &&
                command.SpeedStep is null && command.LengthMm is null,
            _ => false,
        };
    }

    /// <summary>
    /// A symbol command carries nothing but session, train, action and symbol. The symbol must
    /// already be in the form TrainSymbolProtocol.Normalize returns, so a symbol Normalize would
    /// change is refused rather than rewritten.
    /// </summary>
    private static bool ValidSymbol(SimulationSessionCommand command) =>
        command.Action == "train-symbol" &&
        command.SessionId != Guid.Empty &&
        command.TrainId is { } train && train != Guid.Empty &&
        command.EdgeId is null && command.OffsetMm is null &&
        command.Forward is null && command.SpeedStep is null &&
        command.LengthMm is null && command.EngineerJobId is null &&
        command.EngineerAssignmentGeneration is null &&
        command.RestrictedReport is null &&
        command.Formation is null && command.Freight is null &&
        TrainSymbolProtocol.Normalize(command.Symbol) == command.Symbol &&
        TrainSymbolProtocol.IsValid(command.Symbol);

    /// <summary>
    /// Runs one simulation action for the current account and builds the SimulationSessionResult.
    /// Each caller in this class passes at most one capture function. Captures are invoked only
    /// after the action completes and before the reply is built.
    /// </summary>
    private static async Task<IResult> RunAsync(
        HttpContext context,
        RuntimeProcessState state,
        Func<RenvaTor.Runtime.Core.OperatorAccountOwner, CancellationToken,
            Task<UserAccountResult>> action,
        Func<SimulationFormationSnapshot?>? captureFormation = null,
        Func<SimulationFreightSnapshot?>? captureFreight = null,
        Func<SimulationIndustrySnapshot?>? captureIndustry = null,
        Func<SimulationInspectionSnapshot?>? captureInspection = null,
        Func<SimulationDiagramSnapshot?>? captureDiagram = null,
        Func<SimulationMechanicSnapshot?>? captureMechanic = null,
        Func<SimulationUsageSnapshot?>? captureUsage = null,
        Func<SimulationTrackWorkSnapshot?>? captureTrackWork = null,
        Func<TrainCompositionSnapshot?>? captureComposition = null)
    {
        // Header and authentication are set again here because the GET route calls RunAsync
        // directly, with no earlier check.
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        try
        {
            // The same request use supplies the token for both awaits. After each await,
            // RequireCurrent and a fresh Authenticate run, so a change during the wait is caught
            // before the action and again before the reply.
            var use = state.Requests.RequireUse(context);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } changedFailure)
                return changedFailure;
            var result = await action(owner, use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } finalFailure)
                return finalFailure;
            // The account snapshot is read before and after ObserveSimulation and compared with
            // the account in the action's result. Any difference yields "auth_account_changed"
            // with Success false and the default 200 status.
            var requestAccount = owner.Snapshot;
            var simulation = state.ObserveSimulation(requestAccount);
            var account = owner.Snapshot;
            if (account != requestAccount || requestAccount != result.Account)
                return Results.Json(new SimulationSessionResult(false, account, null,
                    "auth_account_changed"), AccountProtocol.Json);
            // Each capture returns what the action's closure stored. A capture that was not passed
            // stays null.
            var formation = captureFormation?.Invoke();
            var freight = captureFreight?.Invoke();
            var industry = captureIndustry?.Invoke();
            var inspection = captureInspection?.Invoke();
            var mechanic = captureMechanic?.Invoke();
            var usage = captureUsage?.Invoke();
            var diagram = captureDiagram?.Invoke();
            var trackWork = captureTrackWork?.Invoke();
            var composition = captureComposition?.Invoke();
            // Any returned snapshot must belong to the session just observed. With no simulation,
            // a non-null snapshot's SessionId never equals the null simulation?.SessionId, so it
            // is refused too. A diagram must also match organization, mount, layout and definition
            // revision. For example, a formation for session A while session B is current yields
            // "simulation_session_changed".
            if (formation is not null && formation.SessionId != simulation?.SessionId ||
                composition is not null &&
                    composition.SessionId != simulation?.SessionId ||
                freight is not null && freight.SessionId != simulation?.SessionId ||
                industry is not null && industry.SessionId != simulation?.SessionId ||
                inspection is not null && inspection.SessionId != simulation?.SessionId ||
                mechanic is not null && mechanic.SessionId != simulation?.SessionId ||
                usage is not null && usage.SessionId != simulation?.SessionId ||
                trackWork is not null && trackWork.SessionId != simulation?.SessionId ||
                diagram is not null &&
                (simulation is null ||
                 diagram.SessionId != simulation.SessionId ||
                 diagram.OrganizationId != simulation.OrganizationId ||
                 diagram.MountId != simulation.MountId ||
                 diagram.LayoutId != simulation.LayoutId ||
                 diagram.DefinitionRevision != simulation.DefinitionRevision))
                return Results.Json(new SimulationSessionResult(false, account, simulation,
                    "simulation_session_changed"), AccountProtocol.Json);
            var body = new SimulationSessionResult(result.Success, account, simulation,
                result.ErrorMessage)
            {
                Formation = formation,
                Freight = freight,
                Industry = industry,
                Inspection = inspection,
                Diagram = diagram,
                Mechanic = mechanic,
                Usage = usage,
                TrackWork = trackWork,
                Composition = composition,
            };
            // Only track-work replies are size-checked. A serialized body above 2 * 1024 * 1024 =
            // 2,097,152 bytes becomes 503 "simulation_unavailable" instead of being sent.
            if (captureTrackWork is not null &&
                JsonSerializer.SerializeToUtf8Bytes(body, AccountProtocol.Json).Length > 2 * 1024 * 1024)
                return Refuse(503, "simulation_unavailable");
            return Results.Json(body, AccountProtocol.Json);
        }
        catch (InvalidOperationException exception) when (exception.Message == "account_cloud_not_configured")
        {
            return Refuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            // ObjectDisposedException during the run is reported as 503 "simulation_stopping".
            return Refuse(503, "simulation_stopping");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // File-system and access failures both map to 503 "simulation_storage_unavailable".
            return Refuse(503, "simulation_storage_unavailable");
        }
    }

    /// <summary>
    /// Builds a failed SimulationSessionResult with an explicit status code. It carries no
    /// simulation, a LongCached account snapshot holding the reason, and the same reason as the
    /// error message.
    /// </summary>
    private static IResult Refuse(int status, string reason) => Results.Json(
        new SimulationSessionResult(false, new UserAccountSnapshot(
            UserAccountStatus.LongCached, null, null, null, reason), null, reason),
        AccountProtocol.Json,
        statusCode: status);

    /// <summary>
    /// Handles diagram reads. The body may contain only sessionId, which must be a non-empty id.
    /// The returned diagram is cross-checked by RunAsync against the current session's scope.
    /// </summary>
    private static async Task<IResult> ReadDiagramAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(body, "sessionId"))
                return Refuse(400, "simulation_request_invalid");
            var request = JsonSerializer.Deserialize<SimulationDiagramRequest>(
                body,
                AccountProtocol.Json);
            if (request is null || request.SessionId == Guid.Empty)
                return Refuse(400, "simulation_request_invalid");
            SimulationDiagramSnapshot? diagram = null;
            return await RunAsync(
                    context,
                    state,
                    async (owner, token) =>
                    {
                        var result = await state.SimulationDiagramAsync(
                            request,
                            owner,
                            token).ConfigureAwait(false);
                        diagram = result.Diagram;
                        return result.Result;
                    },
                    captureDiagram: () => diagram)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Called from ReadAsync after the command passed Valid. RunAsync performs the authentication
    /// and currency checks around the state call.
    /// </summary>
    private static async Task<IResult> ReadFormationAsync(
        HttpContext context,
        RuntimeProcessState state,
        SimulationSessionCommand command)
    {
        SimulationFormationSnapshot? formation = null;
        return await RunAsync(
            context,
            state,
            async (owner, token) =>
            {
                var result = await state.SimulationFormationAsync(
                    command,
                    owner,
                    token).ConfigureAwait(false);
                formation = result.Formation;
                return result.Result;
            },
            captureFormation: () => formation).ConfigureAwait(false);
    }

    /// <summary>
    /// The freight sub-object is optional, but when present it must be a JSON object, so null is
    /// refused. It is limited to the seven listed names.
    /// </summary>
    private static bool ValidFreightBody(JsonElement body)
    {
        if (!body.TryGetProperty("freight", out var freight)) return true;
        return freight.ValueKind == JsonValueKind.Object && freight.IsUniqueObject() && Fields(freight,
            "expectedRevision", "expectedFormationRevision", "cutId", "tailCarCount",
            "cutLengthMm", "confirmed", "pickupCarIds");
    }

    /// <summary>
    /// Validates freight commands. All of them need a session, a non-empty train, no formation, and
    /// none of the placement, throttle or engineer fields.
    /// </summary>
    private static bool ValidFreight(SimulationSessionCommand command)
    {
        var freight = command.Freight;
        if (freight is null || command.Formation is not null || command.SessionId == Guid.Empty ||
            command.TrainId is not { } train || train == Guid.Empty ||
            command.EdgeId is not null || command.OffsetMm is not null ||
            command.Forward is not null || command.SpeedStep is not null ||
            command.LengthMm is not null || command.EngineerJobId is not null ||
            command.EngineerAssignmentGeneration is not null) return false;
        // A read must carry a freight object that compares equal to SimulationFreightRequest(0, 0,
        // null, null, null, false). Any revision, cut, count, length or confirmation set in a read
        // is refused.
        if (command.Action == "read-freight")
            return freight == new SimulationFreightRequest(0, 0, null, null, null, false);
        // Both write actions need revisions in 1..long.MaxValue - 1, a non-empty cut id and
        // Confirmed true.
        if (freight.ExpectedRevision <= 0 || freight.ExpectedRevision >= long.MaxValue ||
            freight.ExpectedFormationRevision <= 0 ||
            freight.ExpectedFormationRevision >= long.MaxValue || freight.CutId is not { } cutId ||
            cutId == Guid.Empty || !freight.Confirmed) return false;
        // "setout-cars" takes a tail count of 1..512 and a finite cut length in (0, 1,000,000) mm,
        // and no pickup ids. "pickup-cars" takes no tail count. It either names 1..512 distinct
        // non-empty cars with an optional length, or names none and has no length. The range
        // pattern refuses NaN and infinity, since neither satisfies both bounds.
        return command.Action switch
        {
            "setout-cars" => freight.PickupCarIds is null &&
                freight.TailCarCount is { } tail && tail > 0 && tail <= 512 &&
                freight.CutLengthMm is { } cut && cut > 0 && cut < 1_000_000 &&
                double.IsFinite(cut),
            "pickup-cars" => freight.TailCarCount is null &&
                (freight.PickupCarIds is not { } pickup
                    ? freight.CutLengthMm is null
                    : !pickup.IsDefaultOrEmpty && pickup.Length <= 512 &&
                      pickup.All(id => id != Guid.Empty) && pickup.Distinct().Count() == pickup.Length &&
                      freight.CutLengthMm is null or ( > 0 and < 1_000_000)),
            _ => false,
        };
    }

    /// <summary>
    /// Called from ReadAsync for commands with a freight object. It captures the freight snapshot
    /// the state call returns, so RunAsync can match its SessionId.
    /// </summary>
    private static async Task<IResult> ReadFreightAsync(
        HttpContext context,
        RuntimeProcessState state,
        SimulationSessionCommand command)
    {
        SimulationFreightSnapshot? freight = null;
        return await RunAsync(
            context,
            state,
            async (owner, token) =>
            {
                var result = await state.SimulationFreightAsync(
                    command,
                    owner,
                    token).ConfigureAwait(false);
                freight = result.Freight;
                return result.Result;
            },
            captureFreight: () => freight).ConfigureAwait(false);
    }

    /// <summary>
    /// groundExecution may be absent or null. Otherwise it must be an object limited to the five
    /// listed names, none of them required here.
    /// </summary>
    private static bool ValidGroundObjects(JsonElement body) =>
        !body.TryGetProperty("groundExecution", out var execution) ||
        execution.ValueKind is JsonValueKind.Null ||
        (execution.IsUniqueObject() && Fields(execution, "orderId",
            "expectedFreightRevision", "expectedFormationRevision", "cutLengthMm", "confirmed"));

    /// <summary>
    /// An absent or null hostlerPlan passes. A given plan must hold terminalEdgeIds and
    /// requiredServices as arrays. Their element contents are not inspected here.
    /// </summary>
    private static bool ValidHostlerObjects(JsonElement body)
    {
        if (!body.TryGetProperty("hostlerPlan", out var plan) ||
            plan.ValueKind is JsonValueKind.Null) return true;
        return plan.IsUniqueObject() && Fields(plan, "terminalEdgeIds",
            "serviceEdgeId", "serviceFromMm", "serviceToMm", "readyEdgeId",
            "readyFromMm", "readyToMm", "maximumSpeedMph", "requiredServices") &&
            plan.TryGetProperty("terminalEdgeIds", out var terminals) &&
            terminals.ValueKind == JsonValueKind.Array &&
            plan.TryGetProperty("requiredServices", out var services) &&
            services.ValueKind == JsonValueKind.Array;
    }

    /// <summary>
    /// Handles industry commands. MaxDepth 4 covers the optional service object and the arrays
    /// inside it, such as carIds.
    /// </summary>
    private static async Task<IResult> ReadIndustryAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 4 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            // A null service is allowed. A non-null one must pass IsUniqueObject and use only the
            // listed service names.
            if (!body.IsUniqueObject() ||
                !Fields(body, "sessionId", "expectedRevision", "action", "service", "workId", "confirmed") ||
                body.TryGetProperty("service", out var service) &&
                service.ValueKind is not JsonValueKind.Null &&
                (!service.IsUniqueObject() ||
                 !Fields(service, "workId", "industryNodeId", "cutId", "carIds", "edgeId",
                     "fromMm", "toMm", "operation", "commodity", "minimumCycles", "maximumCycles", "spotId")))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationIndustryCommand>(body, AccountProtocol.Json);
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            SimulationIndustrySnapshot? industry = null;
            return await RunAsync(
                    context,
                    state,
                    async (owner, token) =>
                    {
                        var result = await state.SimulationIndustryAsync(
                            command,
                            owner,
                            token).ConfigureAwait(false);
                        industry = result.Industry;
                        return result.Result;
                    },
                    captureIndustry: () => industry)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Handles inspection commands. The body is flat, and command rules are left to
    /// SimulationInspectionProtocol.ValidCommand.
    /// </summary>
    private static async Task<IResult> ReadInspectionAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(
                    body,
                    "sessionId",
                    "expectedRevision",
                    "action",
                    "trainId",
                    "inspectionId",
                    "assignmentGeneration",
                    "carId",
                    "focus",
                    "outcome",
                    "severity",
                    "text",
                    "findingId",
                    "confirmed"))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationInspectionCommand>(
                body,
                AccountProtocol.Json);
            if (command is null || !SimulationInspectionProtocol.ValidCommand(command))
                return Refuse(400, "simulation_request_invalid");
            SimulationInspectionSnapshot? inspection = null;
            return await RunAsync(
                    context,
                    state,
                    async (owner, token) =>
                    {
                        var result = await state.SimulationInspectionAsync(
                            command,
                            owner,
                            token).ConfigureAwait(false);
                        inspection = result.Inspection;
                        return result.Result;
                    },
                    captureInspection: () => inspection)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }
    /// <summary>
    /// Handles mechanic commands. The body is flat, and command rules are left to
    /// SimulationMechanicProtocol.ValidCommand.
    /// </summary>
    private static async Task<IResult> ReadMechanicAsync(
        HttpContext context,
        RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(
                    body,
                    "sessionId",
                    "expectedRevision",
                    "action",
                    "trainId",
                    "workOrderId",
                    "assignmentGeneration",
                    "locomotiveId",
                    "workKind",
                    "systemArea",
                    "text",
                    "outcome",
                    "serviceability",
                    "maximumSpeedMph",
                    "confirmed"))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationMechanicCommand>(
                body,
                AccountProtocol.Json);
            if (command is null || !SimulationMechanicProtocol.ValidCommand(command))
                return Refuse(400, "simulation_request_invalid");
            SimulationMechanicSnapshot? mechanic = null;
            return await RunAsync(
                    context,
                    state,
                    async (owner, token) =>
                    {
                        var result = await state.SimulationMechanicAsync(
                            command,
                            owner,
                            token).ConfigureAwait(false);
                        mechanic = result.Mechanic;
                        return result.Result;
                    },
                    captureMechanic: () => mechanic)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Exact, case-sensitive match against the two profiles. Null and any other spelling, such as
    /// "arcade", are refused.
    /// </summary>
    private static bool ValidProfile(string profile) =>
        profile is "Arcade" or "OperatingSession";

    /// <summary>
    /// Handles operations commands, which have the widest field list and the deepest nesting of all
    /// routes. The freight snapshot that OperationsAsync returns is captured for RunAsync.
    /// </summary>
    private static async Task<IResult> ReadOperationsAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        // Refuses with 413 when the declared length exceeds 65,536 bytes. A request without
        // Content-Length does not match the pattern and is not limited by this check.
        if (context.Request.ContentLength is > 64L * 1024)
            return Refuse(413, "simulation_request_invalid");
        // Observed before parsing and passed unchanged to OperationsAsync.
        var requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
        try
        {
            // MaxDepth 6 fits the deepest accepted path: root, yardmasterPlan, build, blocks, a
            // block, and its carIds array.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 6 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            // Beyond the top-level name list, each nested plan or report object must pass its own
            // shape validator. The first failure returns 400.
            if (!body.IsUniqueObject() ||
                !Fields(body, "sessionId", "expectedRevision", "action", "jobId",
                    "scheduleId", "trainId", "text", "npcPersonaId", "npcEra", "dispatcherRequestId",
                    "conductorJobId", "freightPlan", "freightExecution", "yardmasterJobId",
                    "yardmasterAssignmentGeneration", "yardmasterPlan", "inspectionId", "engineerAssignmentGeneration",
                    "hostlerPlan", "hostlerAssignmentGeneration", "hostlerRollingStockId", "hostlerService",
                    "passengerPlan", "passengerGroupId", "passengerAllocations", "passengerCutId",
                    "stationJobId", "stationAssignmentGeneration", "stationPlan", "stationReport",
                    "ticketBookId", "ticketAssignmentGeneration", "ticketPlan", "ticketGroupId",
                    "ticketId", "ticketCollectionEvidence", "ticketReconciliation",
                    "baggageJobId", "baggageAssignmentGeneration", "baggagePlan",
                    "baggageCheckPlan", "baggageCheckId", "baggageRollingStockId", "baggageEvidence",
                    "baggagePresentedCheckNumber", "cargoJobId", "cargoAssignmentGeneration", "cargoPlan",
                    "cargoConsignmentId", "cargoRollingStockId", "cargoHandledPieces", "cargoEvidence",
                    "cargoPresentedReference", "cargoRecipient", "serviceCutId", "groundJobId",
                    "groundAssignmentGeneration", "groundRole", "groundOrderId", "groundEvidence",
                    "groundExecution") ||
                !ValidGroundObjects(body) || !ValidStationCargoObjects(body) ||
                !ValidBaggageObjects(body) || !ValidTicketObjects(body) ||
                !ValidStationPassengerObjects(body) || !ValidPassengerObjects(body) ||
                !ValidFreightObjects(body) || !ValidYardmasterObjects(body) || !ValidHostlerObjects(body))
                return Refuse(400, "simulation_request_invalid");
            // OperationsJson makes quoted numbers, case-mismatched names and unmapped members fail
            // deserialization with JsonException.
            var command = JsonSerializer.Deserialize<SimulationOperationsCommand>(body, OperationsJson);
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            SimulationFreightSnapshot? freight = null;
            return await RunAsync(
                context,
                state,
                async (owner, token) =>
                {
                    var result = await state.OperationsAsync(
                        owner,
                        command,
                        requestAccount,
                        token).ConfigureAwait(false);
                    freight = result.Freight;
                    return result.Result;
                },
                captureFreight: () => freight).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// passengerAllocations may be absent or null. Otherwise it must be an array of objects limited
    /// to rollingStockId and count. A non-null passengerPlan must contain capacity and groups
    /// arrays. Capacity rows are limited to rollingStockId and seats, and group rows to the five
    /// group fields.
    /// </summary>
    private static bool ValidPassengerObjects(JsonElement body)
    {
        if (body.TryGetProperty("passengerAllocations", out var allocations) &&
            allocations.ValueKind is not JsonValueKind.Null &&
            (allocations.ValueKind is not JsonValueKind.Array || !allocations.EnumerateArray().All(row =>
                row.IsUniqueObject() && Fields(row, "rollingStockId", "count"))))
            return false;
        if (!body.TryGetProperty("passengerPlan", out var plan) ||
            plan.ValueKind is JsonValueKind.Null)
            return true;
        return plan.IsUniqueObject() && Fields(plan, "capacity", "groups") &&
               plan.TryGetProperty("capacity", out var capacity) && capacity.ValueKind == JsonValueKind.Array &&
               capacity.EnumerateArray().All(row => row.IsUniqueObject() &&
                   Fields(row, "rollingStockId", "seats")) &&
               plan.TryGetProperty("groups", out var groups) && groups.ValueKind == JsonValueKind.Array &&
               groups.EnumerateArray().All(row => row.IsUniqueObject() &&
                   Fields(row, "groupId", "name", "count", "boardLegIndex", "alightLegIndex"));
    }
    /// <summary>
    /// Two recovery routes share ReadRecoveryAsync. The flag selects reading the recovery options
    /// or starting from a chosen saved state.
    /// </summary>
    private static void MapRecovery(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/simulation-session/recovery/read", (HttpContext context) => ReadRecoveryAsync(context, state, false));
        app.MapPost("/api/v1/simulation-session/recovery/start", (HttpContext context) => ReadRecoveryAsync(context, state, true));
    }

    /// <summary>
    /// Validates a recovery request. For a start, it hands a StartFreshSimulationRequest to
    /// RunAsync. For a read, it hands the scope as a StartSimulationSessionRequest to
    /// InspectRecoveryAsync.
    /// </summary>
    private static async Task<IResult> ReadRecoveryAsync(HttpContext context, RuntimeProcessState state, bool start)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Reject(415, "simulation_json_required");
        // Same 64 KiB Content-Length limit as operations. A request without a declared length is
        // not stopped here.
        if (context.Request.ContentLength is > 64L * 1024)
            return Reject(413, "simulation_request_invalid");
        try
        {
            var requestAccount = await state.ObserveInitializedAccountAsync().ConfigureAwait(false);
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 4 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            // Both forms need the four scope fields. A start also needs "choice" and may add
            // "profile", but not "episodeEraCode". A read may add "profile" and "episodeEraCode",
            // but not "choice".
            if (!body.IsUniqueObject() || !new[] { "organizationId", "mountId", "layoutId", "definitionRevision" }
                    .All(name => body.TryGetProperty(name, out _)) ||
                start && !body.TryGetProperty("choice", out _) ||
                !(start
                    ? Fields(body, "organizationId", "mountId", "layoutId", "definitionRevision", "choice", "profile")
                    : Fields(body, "organizationId", "mountId", "layoutId", "definitionRevision", "profile", "episodeEraCode")))
                return Reject(400, "simulation_request_invalid");
            if (start)
            {
                // GetProperty cannot miss here, because the presence of "choice" was checked above
                // for a start.
                var choice = body.GetProperty("choice");
                // choice must be an object in which source, definitionRevision, stateRevision and
                // savedStateId are present. transportSha256 is optional at this level.
                if (!choice.IsUniqueObject() ||
                    !Fields(choice, "source", "definitionRevision", "stateRevision", "savedStateId", "transportSha256") ||
                    !new[] { "source", "definitionRevision", "stateRevision", "savedStateId" }
                        .All(name => choice.TryGetProperty(name, out _)))
                    return Reject(400, "simulation_request_invalid");
                // The root is a JSON object, so deserialization yields an instance rather than
                // null. RecoveryJson rejects quoted numbers and unmapped members with
                // JsonException.
                var request = JsonSerializer.Deserialize<StartFreshSimulationRequest>(
                    body,
                    RecoveryJson);
                // The scope needs non-empty ids and a positive revision. The profile must be one
                // of the two accepted values, and ValidRecoveryChoice decides whether the
                // saved-state choice is consistent.
                if (!ValidRecoveryScope(
                        request.OrganizationId,
                        request.MountId,
                        request.LayoutId,
                        request.DefinitionRevision) || !ValidProfile(request.Profile) ||
                    !ValidRecoveryChoice(request.Choice))
                    return Reject(400, "simulation_request_invalid");
                return await RunAsync(
                    context,
                    state,
                    (owner, token) => state.StartFreshSimulationAsync(
                        owner,
                        request,
                        requestAccount,
                        token))
                    .ConfigureAwait(false);
            }
            // A read reuses the ordinary start request type. The episode era is checked against
            // the same catalog as a normal start.
            var replay = JsonSerializer.Deserialize<StartSimulationSessionRequest>(body, RecoveryJson);
            if (!ValidRecoveryScope(replay.OrganizationId, replay.MountId, replay.LayoutId,
                    replay.DefinitionRevision) || !ValidProfile(replay.Profile) ||
                replay.EpisodeEraCode is not null && !NativeEpisodeCatalog.Eras.Contains(replay.EpisodeEraCode))
                return Reject(400, "simulation_request_invalid");
            return await InspectRecoveryAsync(
                context,
                state,
                replay,
                requestAccount)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Reject(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Reject(exception.StatusCode, "simulation_request_invalid");
        }

        // A start answers failures in the session result shape via Refuse. A read answers in the
        // recovery result shape via RecoveryRefuse.
        IResult Reject(int status, string reason) =>
            start ? Refuse(status, reason) : RecoveryRefuse(status, reason);
    }

    /// <summary>
    /// All three ids must be non-empty and the revision at least 1.
    /// </summary>
    private static bool ValidRecoveryScope(
        Guid organization,
        Guid mount,
        Guid layout,
        long revision) =>
        organization != Guid.Empty &&
        mount != Guid.Empty &&
        layout != Guid.Empty &&
        revision > 0;

    /// <summary>
    /// A "native" choice needs a positive state revision and no hash. An "imported" choice needs
    /// state revision 0 and a 64-character hash of lowercase hex. The same hash with an uppercase
    /// 'A' is refused. Any other source is refused, and so is a zero definition revision or an
    /// empty saved-state id.
    /// </summary>
    private static bool ValidRecoveryChoice(SimulationRecoveryChoice? choice) =>
        choice is not null &&
        choice.DefinitionRevision > 0 &&
        choice.SavedStateId != Guid.Empty &&
        (choice.Source == "native"
            ? choice.StateRevision > 0 && choice.TransportSha256 is null
            : choice.Source == "imported" &&
              choice.StateRevision == 0 &&
              choice.TransportSha256 is { Length: 64 } transport &&
              transport.All(character =>
                  character is >= '0' and <= '9' or >= 'a' and <= 'f'));

    /// <summary>
    /// Follows the same sequence as RunAsync: owner, currency and authentication checks, the state
    /// call, then the checks again. It verifies the recovery against the organization files instead
    /// of a running simulation, and returns SimulationRecoveryResult.
    /// </summary>
    private static async Task<IResult> InspectRecoveryAsync(
        HttpContext context,
        RuntimeProcessState state,
        StartSimulationSessionRequest request,
        UserAccountSnapshot requestAccount)
    {
        try
        {
            var use = state.Requests.RequireUse(context);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } changedFailure)
                return changedFailure;
            var result = await state.InspectSimulationRecoveryAsync(
                    owner,
                    request,
                    requestAccount,
                    use.Token)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } finalFailure)
                return finalFailure;
            // The account is read before and after ObserveOrganizationFiles and compared with the
            // result's account. A mismatch answers "auth_account_changed" with the newer snapshot.
            var account = owner.Snapshot;
            var organization = state.ObserveOrganizationFiles(account);
            var resultingAccount = owner.Snapshot;
            if (account != resultingAccount || account != result.Account)
                return Results.Json(new SimulationRecoveryResult(
                        false,
                        resultingAccount,
                        null,
                        "auth_account_changed"),
                    RecoveryJson);
            var recovery = result.Recovery;
            // A returned recovery must match the current organization, mount and selected layout.
            // The organization must be neither changing nor stopping, and its layouts must include
            // one with the same id, definition revision and name. A null recovery skips this
            // check.
            if (recovery is not null &&
                (organization.MountId != recovery.MountId ||
                 organization.OrganizationId != recovery.OrganizationId ||
                 organization.SelectedLayoutId != recovery.LayoutId ||
                 organization.IsChanging ||
                 organization.IsStopping ||
                 !organization.Layouts.Any(row =>
                     row.LayoutId == recovery.LayoutId &&
                     row.DefinitionRevision == recovery.DefinitionRevision &&
                     row.Name == recovery.LayoutName)))
                return Results.Json(new SimulationRecoveryResult(
                        false,
                        resultingAccount,
                        null,
                        "organization_mount_changed"),
                    RecoveryJson);
            // When every check passes, the state result is serialized unchanged with RecoveryJson.
            return Results.Json(result, RecoveryJson);
        }
        catch (InvalidOperationException exception) when
            (exception.Message == "account_cloud_not_configured")
        {
            return RecoveryRefuse(503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return RecoveryRefuse(503, "simulation_stopping");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return RecoveryRefuse(503, "simulation_storage_unavailable");
        }
    }

    /// <summary>
    /// Failure reply in the recovery shape. It carries a LongCached account snapshot with the
    /// reason, no recovery, and the given status.
    /// </summary>
    private static IResult RecoveryRefuse(int status, string reason) => Results.Json(
        new SimulationRecoveryResult(
            false,
            new UserAccountSnapshot(
                UserAccountStatus.LongCached,
                null,
                null,
                null,
                reason),
            null,
            reason),
        RecoveryJson,
        statusCode: status);

    /// <summary>
    /// Handles rule toggles. All four fields must be present, and "enabled" must be a JSON true or
    /// false, so a string or number is refused before deserialization.
    /// </summary>
    private static async Task<IResult> ReadRulesAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(body, "sessionId", "expectedRevision", "ruleId", "enabled") ||
                !body.TryGetProperty("sessionId", out _) || !body.TryGetProperty("expectedRevision", out _) ||
                !body.TryGetProperty("ruleId", out _) || !body.TryGetProperty("enabled", out var enabled) ||
                enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationRuleCommand>(body, AccountProtocol.Json);
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            return await RunAsync(
                context,
                state,
                (owner, token) => state.RuleSimulationAsync(owner, command, token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Ids must be non-empty and the revision positive. The boolean was already enforced on the raw
    /// JSON.
    /// </summary>
    internal static bool Valid(SimulationRuleCommand command) =>
        command.SessionId != Guid.Empty && command.ExpectedRevision > 0 && command.RuleId != Guid.Empty;

    /// <summary>
    /// Handles schedule commands. ScheduleJson only tightens number handling, so name matching
    /// follows AccountProtocol.Json.
    /// </summary>
    private static async Task<IResult> ReadScheduleAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(body, "sessionId", "expectedRevision", "action",
                    "scheduleId", "trainId", "speedStep", "runId", "destinationBlockId"))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationScheduleCommand>(body, ScheduleJson);
            if (command is null || !Valid(command))
                return Refuse(400, "simulation_request_invalid");
            return await RunAsync(
                context,
                state,
                (owner, token) => state.ScheduleSimulationAsync(owner, command, token)).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Validates schedule commands. Present-but-empty ids are refused first, and each action then
    /// fixes which optional fields it must or must not carry.
    /// </summary>
    internal static bool Valid(SimulationScheduleCommand command)
    {
        if (command.SessionId == Guid.Empty || command.ExpectedRevision <= 0 ||
            command.ScheduleId == Guid.Empty || command.TrainId == Guid.Empty ||
            command.RunId == Guid.Empty || command.DestinationBlockId == Guid.Empty)
            return false;
        // "start" needs a schedule, a train and speed step 2..128. "run-to" needs a train and
        // destination, with an optional speed 2..128. "cancel" and "resume" by run id, or "cancel"
        // by schedule id, must carry no train, speed or destination. The conditional applies to
        // the whole || expression before it. For example, "resume" with a scheduleId and no run id
        // is false.
        return command.Action switch
        {
            "start" => command.ScheduleId.HasValue && command.TrainId.HasValue &&
                       command.SpeedStep is >= 2 and <= 128 && command.RunId is null &&
                       command.DestinationBlockId is null,
            "run-to" => command.TrainId.HasValue && command.DestinationBlockId is not null &&
                        command.ScheduleId is null && command.RunId is null &&
                        (command.SpeedStep is null || command.SpeedStep is >= 2 and <= 128),
            "cancel" or "resume" => command.RunId is not null && command.ScheduleId is null ||
                                    command.Action == "cancel" && command.ScheduleId is not null &&
                                    command.RunId is null
                                    ? command.TrainId is null && command.SpeedStep is null &&
                                      command.DestinationBlockId is null
                                    : false,
            _ => false,
        };
    }

    /// <summary>
    /// A non-null cargoPlan must contain two arrays. The capacity units are limited to
    /// rollingStockId and maximumPieces, and the consignments to the ten consignment fields. Empty
    /// arrays pass.
    /// </summary>
    private static bool ValidStationCargoObjects(JsonElement body)
    {
        if (!body.TryGetProperty("cargoPlan", out var plan) ||
            plan.ValueKind is JsonValueKind.Null) return true;
        if (!plan.IsUniqueObject() || !Fields(plan, "capacity", "consignments") ||
            !plan.TryGetProperty("capacity", out var capacity) || capacity.ValueKind is not JsonValueKind.Array ||
            !capacity.EnumerateArray().All(unit => unit.IsUniqueObject() &&
                Fields(unit, "rollingStockId", "maximumPieces")) ||
            !plan.TryGetProperty("consignments", out var items) || items.ValueKind is not JsonValueKind.Array ||
            !items.EnumerateArray().All(item => item.IsUniqueObject() && Fields(item, "consignmentId", "kind",
                "unit", "reference", "sender", "recipient", "description", "pieces", "originLegIndex",
                "destinationLegIndex"))) return false;
        return true;
    }

    /// <summary>
    /// A non-null stationPlan is limited to legIndex and role. A non-null stationReport must hold a
    /// "groups" array whose rows are limited to groupId, presentCount and accommodations.
    /// </summary>
    private static bool ValidStationPassengerObjects(JsonElement body)
    {
        if (body.TryGetProperty("stationPlan", out var plan) &&
            plan.ValueKind is not JsonValueKind.Null &&
            (!plan.IsUniqueObject() || !Fields(plan, "legIndex", "role")))
            return false;
        if (body.TryGetProperty("stationReport", out var report) && report.ValueKind is not JsonValueKind.Null)
            return report.IsUniqueObject() && Fields(report, "groups") &&
                   report.TryGetProperty("groups", out var rows) && rows.ValueKind == JsonValueKind.Array &&
                   rows.EnumerateArray().All(row => row.IsUniqueObject() &&
                       Fields(row, "groupId", "presentCount", "accommodations"));
        return true;
    }

    /// <summary>
    /// A non-null ticketPlan must include a tariff object that contains farePerPerson. A non-null
    /// ticketReconciliation must contain reportedTotal and may add a note.
    /// </summary>
    private static bool ValidTicketObjects(JsonElement body)
    {
        if (body.TryGetProperty("ticketPlan", out var plan) && plan.ValueKind is not JsonValueKind.Null &&
            (!plan.IsUniqueObject() || !Fields(plan, "stationJobId", "tariff") ||
             !plan.TryGetProperty("tariff", out var tariff) || !tariff.IsUniqueObject() ||
             !Fields(tariff, "farePerPerson", "currency", "nominalYear", "fareBasis") ||
             !tariff.TryGetProperty("farePerPerson", out _)))
            return false;
        return !body.TryGetProperty("ticketReconciliation", out var total) ||
            total.ValueKind is JsonValueKind.Null ||
            total.IsUniqueObject() && Fields(total, "reportedTotal", "note") &&
            total.TryGetProperty("reportedTotal", out _);
    }

    /// <summary>
    /// Handles track-work commands. Their replies carry a snapshot that RunAsync limits to 2 MiB
    /// once serialized.
    /// </summary>
    private static async Task<IResult> ReadTrackWorkAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        // A declared length over 32,768 bytes is refused with 413 before anything is read.
        if (context.Request.ContentLength is > 32L * 1024)
            return Refuse(413, "simulation_request_invalid");
        // When the server allows it, the body limit is also lowered to 32 KiB, so bodies without a
        // declared length are bounded too. An overrun surfaces as BadHttpRequestException,
        // answered with the server's own status.
        var feature = context.Features.Get<Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
        if (feature is not null && !feature.IsReadOnly)
            feature.MaxRequestBodySize = 32L * 1024;
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 3 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(body, "sessionId", "expectedRevision",
                    "action", "workId", "assignmentGeneration", "blockIds", "text", "confirmed"))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationTrackWorkCommand>(body, AccountProtocol.Json);
            if (command is null || !SimulationTrackWorkProtocol.ValidCommand(command))
                return Refuse(400, "simulation_request_invalid");
            SimulationTrackWorkSnapshot? trackWork = null;
            return await RunAsync(context, state,
                async (owner, token) =>
                {
                    var result = await state.SimulationTrackWorkAsync(command, owner, token).ConfigureAwait(false);
                    trackWork = result.TrackWork;
                    return result.Result;
                },
                captureTrackWork: () => trackWork).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// Handles usage commands. The body is flat, and the rules are left to
    /// SimulationUsageProtocol.ValidCommand.
    /// </summary>
    private static async Task<IResult> ReadUsageAsync(HttpContext context, RuntimeProcessState state)
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } authenticationFailure)
            return authenticationFailure;
        if (!context.Request.HasJsonContentType())
            return Refuse(415, "simulation_json_required");
        try
        {
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 2 },
                state.Requests.RequireUse(context).Token).ConfigureAwait(false);
            var body = document.RootElement;
            if (!body.IsUniqueObject() || !Fields(body,
                    "sessionId", "expectedRevision", "action", "trainId", "locomotiveId",
                    "milesInterval", "hoursInterval", "workOrderId", "expectedMechanicRevision",
                    "systemArea", "text", "confirmed"))
                return Refuse(400, "simulation_request_invalid");
            var command = JsonSerializer.Deserialize<SimulationUsageCommand>(
                body,
                AccountProtocol.Json);
            if (command is null || !SimulationUsageProtocol.ValidCommand(command))
                return Refuse(400, "simulation_request_invalid");
            SimulationUsageSnapshot? usage = null;
            return await RunAsync(
                    context,
                    state,
                    async (owner, token) =>
                    {
                        var result = await state.SimulationUsageAsync(
                            command,
                            owner,
                            token).ConfigureAwait(false);
                        usage = result.Usage;
                        return result.Result;
                    },
                    captureUsage: () => usage)
                .ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return Refuse(400, "simulation_request_invalid");
        }
        catch (BadHttpRequestException exception)
        {
            return Refuse(exception.StatusCode, "simulation_request_invalid");
        }
    }

    /// <summary>
    /// An absent or null yardmasterPlan passes. A given plan must carry a carIds array and a
    /// numeric lengthMm. The optional build, when not null, is checked by ValidYardmasterBuild.
    /// </summary>
    private static bool ValidYardmasterObjects(JsonElement body)
    {
        if (!body.TryGetProperty("yardmasterPlan", out var plan) || plan.ValueKind is JsonValueKind.Null)
            return true;
        if (!plan.IsUniqueObject() || !Fields(plan, "carIds", "lengthMm", "build") ||
            !plan.TryGetProperty("carIds", out var cars) || cars.ValueKind != JsonValueKind.Array ||
            !plan.TryGetProperty("lengthMm", out var length) || length.ValueKind != JsonValueKind.Number)
            return false;
        if (!plan.TryGetProperty("build", out var build) || build.ValueKind is JsonValueKind.Null)
            return true;
        return ValidYardmasterBuild(build);
    }

    /// <summary>
    /// build needs a "blocks" array and a "limits" property. Each block needs an Int32 legIndex, a
    /// string blockId that parses as a Guid, and a carIds array of Guid strings. An empty blocks
    /// array passes straight to the limits check.
    /// </summary>
    private static bool ValidYardmasterBuild(JsonElement build)
    {
        if (build.ValueKind != JsonValueKind.Object || !build.IsUniqueObject() ||
            !Fields(build, "blocks", "limits") ||
            !build.TryGetProperty("blocks", out var blocks) || blocks.ValueKind != JsonValueKind.Array ||
            !build.TryGetProperty("limits", out var limits))
            return false;
        foreach (var block in blocks.EnumerateArray())
        {
            if (!block.IsUniqueObject() || !Fields(block, "legIndex", "blockId", "carIds") ||
                !block.TryGetProperty("legIndex", out var leg) ||
                leg.ValueKind != JsonValueKind.Number || !leg.TryGetInt32(out _) ||
                !block.TryGetProperty("blockId", out var id) || id.ValueKind != JsonValueKind.String ||
                !id.TryGetGuid(out _) || !block.TryGetProperty("carIds", out var ids) || !GuidArray(ids))
                return false;
        }
        return ValidYardmasterLimits(limits);
    }

    /// <summary>
    /// Both allowed-lists must be arrays. The three numeric maxima are optional, and maximumCars
    /// must fit an Int32 when given.
    /// </summary>
    private static bool ValidYardmasterLimits(JsonElement limits)
    {
        if (limits.ValueKind != JsonValueKind.Object || !limits.IsUniqueObject() ||
            !Fields(limits, "maximumCars", "maximumLengthMm", "maximumWeightGrams",
                "allowedCarTypes", "allowedRoadNames") ||
            !limits.TryGetProperty("allowedCarTypes", out var types) || types.ValueKind != JsonValueKind.Array ||
            !limits.TryGetProperty("allowedRoadNames", out var roads) || roads.ValueKind != JsonValueKind.Array)
            return false;
        return OptionalLimitNumber(limits, "maximumCars", integer: true) &&
               OptionalLimitNumber(limits, "maximumLengthMm") &&
               OptionalLimitNumber(limits, "maximumWeightGrams");
    }

    /// <summary>
    /// Absent or null passes. Otherwise the value must be a JSON number, and when integer is set it
    /// must fit Int32, so 3 passes and 3.5 fails.
    /// </summary>
    private static bool OptionalLimitNumber(JsonElement limits, string name, bool integer = false)
    {
        if (!limits.TryGetProperty(name, out var value) || value.ValueKind is JsonValueKind.Null) return true;
        return value.ValueKind == JsonValueKind.Number && (integer ? value.TryGetInt32(out _) : value.TryGetDouble(out _));
    }

    /// <summary>
    /// True for an array whose every element is a string that parses as a Guid. An empty array
    /// passes.
    /// </summary>
    private static bool GuidArray(JsonElement value)
    {
        if (value.ValueKind != JsonValueKind.Array) return false;
        foreach (var element in value.EnumerateArray())
            if (element.ValueKind != JsonValueKind.String || !element.TryGetGuid(out _)) return false;
        return true;
    }

    /// <summary>
    /// Copies AccountProtocol.Json and tightens it. Numbers may not be quoted, names must match
    /// exactly, and unmapped members throw JsonException. Used for session starts and operations
    /// commands.
    /// </summary>
    private static readonly JsonSerializerOptions OperationsJson = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
    };

    /// <summary>
    /// Same tightening as OperationsJson, plus a serializer MaxDepth of 4 that matches the depth of
    /// the recovery parse.
    /// </summary>
    private static readonly JsonSerializerOptions RecoveryJson = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
        PropertyNameCaseInsensitive = false,
        UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow,
        MaxDepth = 4,
    };

    /// <summary>
    /// Only number handling is tightened. Name casing and unknown members follow
    /// AccountProtocol.Json, though Fields has already limited the names.
    /// </summary>
    private static readonly JsonSerializerOptions ScheduleJson = new(AccountProtocol.Json)
    {
        NumberHandling = System.Text.Json.Serialization.JsonNumberHandling.Strict,
    };
}
