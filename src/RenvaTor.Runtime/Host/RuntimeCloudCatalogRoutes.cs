/*
 * Registers the HTTP endpoints that read and write cloud catalog, crew, session, role panel,
 * desktop ops and layout editor data through the account owner held by RuntimeProcessState. GET
 * routes check their query parameters and then call ReadAsync. POST routes call WriteAsync, which
 * requires a JSON body, limits its size and depth, binds it strictly and runs a route-specific
 * predicate before the account is loaded. Both paths authenticate before any work and again after
 * each await, and call state.Requests.RequireCurrent after each await. Answer and Refuse turn
 * outcomes into JSON through per-type shape delegates, and Answer withdraws a success if the
 * account snapshot changed while the call was in flight.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Core;
using RenvaTor.Runtime.Core.Authentication.Cloud;

namespace RenvaTor.Runtime.Host;

internal static class RuntimeCloudCatalogRoutes
{
    /// <summary>
    /// Default cap on write bodies: 64 × 1024 = 65,536 bytes. WriteAsync also treats it as a
    /// threshold: only a route passing a larger cap, such as dispatch-plane with 2,097,152 bytes
    /// (32 times this), makes it raise the server's own body-size limit.
    /// </summary>
    private const int MaximumJsonBodyBytes = 64 * 1024;

    /// <summary>
    /// Starts from AccountProtocol.Json and tightens it. Numbers written as strings are rejected,
    /// unknown properties throw JsonException, property names must match case exactly, and nesting
    /// is limited to 8. The same options serialize every response, so the depth limit applies there
    /// too.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(AccountProtocol.Json)
    {
        NumberHandling = JsonNumberHandling.Strict,
        UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow,
        PropertyNameCaseInsensitive = false,
        MaxDepth = 8,
    };
    /// <summary>
    /// Each shape delegate adapts the shared five-argument form (success, account, value, reason,
    /// message) to one result type's constructor, so ReadAsync, WriteAsync, Answer and Refuse can
    /// stay generic. Delegates that discard the fifth argument drop the operator message that
    /// Answer passes on failure. This one also passes null for the roster result's fifth
    /// constructor parameter.
    /// </summary>
    private static readonly Func<bool, UserAccountSnapshot, CloudRosterSnapshot, string?, string?, CloudRosterResult> RosterResult =
        static (success, account, value, reason, _) => new CloudRosterResult(success, account, value, reason, null);

    private static readonly Func<bool, UserAccountSnapshot, CloudCrewCatalogSnapshot, string?, string?, CloudCrewCatalogResult> CrewResult =
        static (success, account, value, reason, _) => new CloudCrewCatalogResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudCrewWriteReceipt, string?, string?, CloudCrewWriteResult> CrewWriteResult =
        static (success, account, value, reason, _) => new CloudCrewWriteResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudCrewCallerEligibility, string?, string?, CloudCrewEligibilityResult> CrewEligibilityResult =
        static (success, account, value, reason, _) => new CloudCrewEligibilityResult(success, account, value, reason);

    private static readonly Func<bool, UserAccountSnapshot, CloudOperatingSessionSnapshot, string?, string?, CloudOperatingSessionsResult> SessionsResult =
        static (success, account, value, reason, _) => new CloudOperatingSessionsResult(success, account, value, reason);
    /// <summary>
    /// Forwards the fifth argument, so on failure the outcome's OperatorMessage reaches the session
    /// authority result.
    /// </summary>
    private static readonly Func<bool, UserAccountSnapshot, CloudSessionAuthority, string?, string?, CloudSessionAuthorityResult> SessionAuthorityResult =
        static (success, account, value, reason, message) => new CloudSessionAuthorityResult(success, account, value, reason, message);
    /// <summary>
    /// Has the same body as OpsSessionEndResult: it forwards the message and passes null as the
    /// sixth constructor argument.
    /// </summary>
    private static readonly Func<bool, UserAccountSnapshot, CloudSessionEnd, string?, string?, CloudSessionEndResult> SessionEndResult =
        static (success, account, value, reason, message) => new CloudSessionEndResult(
            success, account, value, reason, message, null);

    private static readonly Func<bool, UserAccountSnapshot, CloudOpsReadinessSnapshot, string?, string?, CloudOpsReadinessResult> ReadinessResult =
        static (success, account, value, reason, _) => new CloudOpsReadinessResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudElementTypeSnapshot, string?, string?, CloudElementTypesResult> PaletteResult =
        static (success, account, value, reason, _) => new CloudElementTypesResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudInterfacePreferences, string?, string?, CloudInterfacePreferencesResult> PreferencesResult =
        static (success, account, value, reason, _) => new CloudInterfacePreferencesResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudCatalogAcknowledgement, string?, string?, CloudCatalogAcknowledgementResult> AcknowledgementResult =
        static (success, account, value, reason, _) => new CloudCatalogAcknowledgementResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudBackshopSnapshot, string?, string?, CloudBackshopResult> BackshopResult =
        static (success, account, value, reason, _) => new CloudBackshopResult(success, account, value, reason);
    /// <summary>
    /// If no message is supplied, this falls back to the confirmation's own Error. Refuse passes a
    /// null value, so a refusal then carries null here.
    /// </summary>
    private static readonly Func<bool, UserAccountSnapshot, CloudMelrarenConfirmation, string?, string?, CloudMelrarenConfirmResult> MelrarenConfirmResult =
        static (success, account, value, reason, detail) => new CloudMelrarenConfirmResult(
            success,
            account,
            value,
            reason,
            detail ?? value?.Error);
    private static readonly Func<bool, UserAccountSnapshot, CloudMelrarenSession, string?, string?, CloudMelrarenSessionResult> MelrarenSessionResult =
        static (success, account, value, reason, message) => new CloudMelrarenSessionResult(
            success,
            account,
            value,
            reason,
            message);
    private static readonly Func<bool, UserAccountSnapshot, CloudMelrarenTurn, string?, string?, CloudMelrarenTurnResult> MelrarenTurnResult =
        static (success, account, value, reason, message) => new CloudMelrarenTurnResult(
            success,
            account,
            value,
            reason,
            message);
    private static readonly Func<bool, UserAccountSnapshot, CloudMelrarenRulebook, string?, string?, CloudMelrarenRulebookResult> MelrarenRulebookResult =
        static (success, account, value, reason, message) => new CloudMelrarenRulebookResult(
            success,
            account,
            value,
            reason,
            message);
    private static readonly Func<bool, UserAccountSnapshot, CloudOpsSessionSnapshot, string?, string?, CloudOpsSessionsResult> OpsSessionsResult =
        static (success, account, value, reason, _) => new CloudOpsSessionsResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudOpsSessionReceipt, string?, string?, CloudOpsSessionReceiptResult> OpsReceiptResult =
        static (success, account, value, reason, message) => new CloudOpsSessionReceiptResult(success, account, value, reason, message);
    private static readonly Func<bool, UserAccountSnapshot, CloudOpsSessionAction, string?, string?, CloudOpsSessionActionResult> OpsActionResult =
        static (success, account, value, reason, message) => new CloudOpsSessionActionResult(success, account, value, reason, message);
    private static readonly Func<bool, UserAccountSnapshot, CloudSessionEnd, string?, string?, CloudSessionEndResult> OpsSessionEndResult =
        static (success, account, value, reason, message) => new CloudSessionEndResult(success, account, value, reason, message, null);
    private static readonly Func<bool, UserAccountSnapshot, CloudOpsLayoutState, string?, string?, CloudOpsLayoutStateResult> OpsStateResult =
        static (success, account, value, reason, _) => new CloudOpsLayoutStateResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudDispatchPlaneReceipt, string?, string?, CloudDispatchPlaneReportResult> DispatchPlaneResult =
        static (success, account, value, reason, _) => new CloudDispatchPlaneReportResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudRolePanelSnapshot, string?, string?, CloudRolePanelResult> RolePanelResult =
        static (success, account, value, reason, _) => new CloudRolePanelResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudPanelDecisionReceipt, string?, string?, CloudPanelDecisionResult> PanelDecisionResult =
        static (success, account, value, reason, message) => new CloudPanelDecisionResult(success, account, value, reason, message);

    private static readonly Func<bool, UserAccountSnapshot, CloudEditorDocument, string?, string?, CloudEditorDocumentResult> DocumentResult =
        static (success, account, value, reason, _) => new CloudEditorDocumentResult(success, account, value, reason);
    private static readonly Func<bool, UserAccountSnapshot, CloudEditorWriteReceipt, string?, string?, CloudEditorWriteResult> EditorWriteResult =
        static (success, account, value, reason, message) => new CloudEditorWriteResult(success, account, value, reason, message);
    private static readonly Func<bool, UserAccountSnapshot, CloudLayoutSessionLock, string?, string?, CloudLayoutSessionLockResult> SessionLockResult =
        static (success, account, value, reason, _) => new CloudLayoutSessionLockResult(success, account, value, reason);

    /// <summary>
    /// GET routes that take query parameters check them before calling ReadAsync. A malformed query
    /// therefore gets its 400 from Refuse before Authenticate runs. MapEditor and MapDesktopOps add
    /// the remaining routes after these.
    /// </summary>
    internal static void Map(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/catalog/roster", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/roster", RosterResult,
            static (owner, expected, token) => owner.GetRollingStockAsync(expected, token)));
        app.MapGet("/api/v1/catalog/consists", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/consists", RosterResult,
            static (owner, expected, token) => owner.GetConsistsAsync(expected, token)));
        app.MapGet("/api/v1/catalog/crew/members", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/crew/members", CrewResult,
            static (owner, expected, token) => owner.GetCrewCatalogMembersAsync(expected, token)));
        app.MapGet("/api/v1/catalog/crew/me/eligibility", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/crew/me/eligibility",
            CrewEligibilityResult,
            static (owner, expected, token) => owner.GetCrewCallerEligibilityAsync(
                expected, token)));
        // Separates an explicit Guid.Empty from a missing, repeated or unparsable value. The first
        // is refused with crew_session_required. For example, a query without opsSessionId, or
        // with opsSessionId=abc, gets catalog_request_invalid.
        app.MapGet("/api/v1/catalog/crew/principals", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "opsSessionId", out var opsSessionId))
                return Refuse(CrewResult, 400, EmptyGuidQuery(context, "opsSessionId")
                    ? "crew_session_required" : "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/crew/principals", CrewResult,
                (owner, expected, token) => owner.GetCrewPrincipalsAsync(
                    expected, opsSessionId, token));
        });
        // The session filter is optional here. If it is absent, null is passed to
        // GetCrewAssignmentsAsync. If it is present, it must be a single non-empty "D"-format
        // GUID, or the request gets a 400.
        app.MapGet("/api/v1/catalog/crew/assignments", async (HttpContext context) =>
        {
            if (!TryOptionalGuid(context, "opsSessionId", out var opsSessionId))
                return Refuse(CrewResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/crew/assignments", CrewResult,
                (owner, expected, token) => owner.GetCrewAssignmentsAsync(
                    expected, opsSessionId, token));
        });
        app.MapGet("/api/v1/catalog/sessions", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/sessions", SessionsResult,
            static (owner, expected, token) => owner.GetOperatingSessionsAsync(expected, token)));
        // Unlike the crew principals route, a missing layoutId and a Guid.Empty layoutId get the
        // same catalog_request_invalid reason.
        app.MapGet("/api/v1/catalog/ops-readiness", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "layoutId", out var layoutId))
                return Refuse(ReadinessResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/ops-readiness", ReadinessResult,
                (owner, expected, token) => owner.GetOpsReadinessAsync(expected, layoutId, token));
        });
        app.MapGet("/api/v1/catalog/element-palette", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/element-palette", PaletteResult,
            static (owner, expected, token) => owner.GetElementTypesAsync(expected, token)));
        app.MapGet("/api/v1/catalog/user-preferences", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/user-preferences", PreferencesResult,
            static (owner, expected, token) => owner.GetInterfacePreferencesAsync(expected, token)));
        app.MapGet("/api/v1/backshop/today", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/backshop/today", BackshopResult,
            static (owner, expected, token) => owner.GetBackshopTodayAsync(expected, token)));
        app.MapGet("/api/v1/backshop/work-item", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "workItemId", out var workItemId))
                return Refuse(BackshopResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/backshop/work-item", BackshopResult,
                (owner, expected, token) => owner.GetBackshopWorkItemAsync(
                    expected, workItemId, token));
        });
        // The name must contain a non-whitespace character and have at most 512 characters.
        // QualifiedRoles may be absent, which leaves an ImmutableArray in its default state, or
        // may hold up to 64 entries.
        app.MapPost("/api/v1/catalog/crew/members/create", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/crew/members/create", CrewWriteResult,
            static (CloudCrewCreateMemberRequest request) =>
                !string.IsNullOrWhiteSpace(request.Name) && request.Name.Length <= 512 &&
                (request.QualifiedRoles.IsDefault ||
                 request.QualifiedRoles.Length <= 64),
            static (owner, expected, request, token) => owner.CreateCrewCatalogMemberAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // At least one of CrewMemberId and NpcPersonaId must be present, and both are allowed. A
        // null id passes the Guid.Empty comparisons because a lifted comparison of null with a
        // value is false for ==. Only ids that are present but empty are rejected. The same holds
        // for OpsSessionId and ConnectedThrottleId if they are nullable. For TerritoryCode, "
        // yard-1" fails the trim check and "yard/1" fails the character check.
        app.MapPost("/api/v1/catalog/crew/assign", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/crew/assign", CrewWriteResult,
            // A train and a role, and a crew member or an NPC persona to fill it (non-empty ids);
            // a DCC address, when given, lies in the long-address range; the territory code, when
            // given, is short trimmed ASCII.
            static (CloudCrewAssignRequest request) => request.TrainId != Guid.Empty && request.Role >= 0 &&
                (request.CrewMemberId is not null || request.NpcPersonaId is not null) &&
                request.CrewMemberId != Guid.Empty && request.NpcPersonaId != Guid.Empty &&
                request.DccAddress is null or (>= 1 and <= 10239) &&
                request.OpsSessionId != Guid.Empty && request.ConnectedThrottleId != Guid.Empty &&
                (request.TerritoryCode is null ||
                 (request.TerritoryCode is { Length: > 0 and <= 64 } territory &&
                  territory.Equals(territory.Trim(), StringComparison.Ordinal) &&
                  territory.All(character => char.IsAsciiLetterOrDigit(character) ||
                      character is '.' or '-' or ':' or '_'))),
            static (owner, expected, request, token) => owner.AssignCrewAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // Every id in the body must differ from Guid.Empty. Only the predicate's result decides
        // whether the request reaches BindCrewThrottleAsync.
        app.MapPost("/api/v1/catalog/crew/bind-throttle", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/crew/bind-throttle", CrewWriteResult,
            static (CloudCrewBindThrottleRequest request) => request.AssignmentId != Guid.Empty &&
                request.OpsSessionId != Guid.Empty && request.TrainId != Guid.Empty &&
                request.DeviceId != Guid.Empty,
            static (owner, expected, request, token) => owner.BindCrewThrottleAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // The release reason is optional and is capped at 4,000 characters. The only id required
        // is AssignmentId.
        app.MapPost("/api/v1/catalog/crew/release", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/crew/release", CrewWriteResult,
            static (CloudCrewReleaseRequest request) =>
                request.AssignmentId != Guid.Empty &&
                (request.Reason is null || request.Reason.Length <= 4000),
            static (owner, expected, request, token) => owner.ReleaseCrewAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        app.MapPost("/api/v1/catalog/crew/link-throttle", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/crew/link-throttle", CrewWriteResult,
            static (CloudCrewLinkThrottleRequest request) =>
                request.AssignmentId != Guid.Empty && request.ThrottleDeviceId != Guid.Empty,
            static (owner, expected, request, token) => owner.LinkCrewThrottleAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // A null LayoutName, Role or Era counts as length 0 and passes. Each of these is capped at
        // 512 characters. Only LayoutId is required.
        app.MapPost("/api/v1/catalog/sessions/start", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/sessions/start", SessionAuthorityResult,
            static (CloudSessionStartRequest request) =>
                request.LayoutId != Guid.Empty && (request.LayoutName?.Length ?? 0) <= 512 &&
                (request.Role?.Length ?? 0) <= 512 && (request.Era?.Length ?? 0) <= 512,
            static (owner, expected, request, token) => owner.StartOperatingSessionAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // The action is checked against CloudCatalogProtocol.IsSessionAction before any account
        // work, so unknown actions never reach RunSessionLifecycleAsync.
        app.MapPost("/api/v1/catalog/sessions/lifecycle", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/sessions/lifecycle", SessionAuthorityResult,
            static (CloudSessionLifecycleRequest request) =>
                request.SessionId != Guid.Empty && CloudCatalogProtocol.IsSessionAction(request.Action),
            static (owner, expected, request, token) => owner.RunSessionLifecycleAsync(
                expected, request, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // Only SessionId is taken from the body and forwarded. Any other bound fields are ignored.
        app.MapPost("/api/v1/catalog/sessions/end", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/sessions/end", SessionEndResult,
            static (CloudSessionEndRequest request) => request.SessionId != Guid.Empty,
            static (owner, expected, request, token) => owner.EndOperatingSessionAsync(
                expected, request.SessionId, token),
            maximumRequestBytes: MaximumJsonBodyBytes));
        // The predicate accepts every bound body. The request is still gated by the content-type
        // check, the size cap, the uniqueness check and the strict deserializer options, which
        // reject unknown properties.
        app.MapPost("/api/v1/catalog/user-preferences/save", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/user-preferences/save", AcknowledgementResult,
            static (CloudSavePreferencesRequest _) => true,
            static (owner, expected, request, token) => owner.SaveInterfacePreferencesAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
        MapEditor(app, state);
        MapDesktopOps(app, state);
    }

    /// <summary>
    /// The casts to Func&lt;TRequest, bool&gt; are needed because a method group has no natural
    /// type. The cast fixes TRequest for WriteAsync and picks the matching
    /// CloudDesktopOpsValidation.Valid overload.
    /// </summary>
    private static void MapDesktopOps(WebApplication app, RuntimeProcessState state)
    {
        app.MapPost("/api/v1/melraren/start", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/melraren/start", MelrarenSessionResult,
            (Func<CloudMelrarenStartRequest, bool>)CloudDesktopOpsValidation.Valid,
            static (owner, expected, request, token) => owner.StartMelrarenSessionAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
        app.MapPost("/api/v1/melraren/confirm", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/melraren/confirm", MelrarenConfirmResult,
            (Func<CloudMelrarenConfirmRequest, bool>)CloudDesktopOpsValidation.Valid,
            static (owner, expected, request, token) => owner.ConfirmMelrarenProposalAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
        app.MapPost("/api/v1/melraren/turn", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/melraren/turn", MelrarenTurnResult,
            (Func<CloudMelrarenTurnRequest, bool>)CloudDesktopOpsValidation.Valid,
            static (owner, expected, request, token) => owner.SubmitMelrarenTurnAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
        // The layoutId query must be a single non-empty "D"-format GUID before
        // GetMelrarenRulebookForLayoutAsync runs.
        app.MapGet("/api/v1/melraren/rulebook-for-layout", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "layoutId", out var layoutId))
                return Refuse(MelrarenRulebookResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/melraren/rulebook-for-layout", MelrarenRulebookResult,
                (owner, expected, token) => owner.GetMelrarenRulebookForLayoutAsync(
                    expected, layoutId, token));
        });
        app.MapGet("/api/v1/catalog/ops-sessions", async (HttpContext context) => await ReadAsync(
            context, state, "/api/v1/catalog/ops-sessions", OpsSessionsResult,
            static (owner, expected, token) => owner.GetOpsSessionsAsync(expected, token)));
        app.MapGet("/api/v1/catalog/ops-sessions/participants", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "sessionId", out var sessionId))
                return Refuse(OpsSessionsResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/ops-sessions/participants", OpsSessionsResult,
                (owner, expected, token) => owner.GetOpsSessionParticipantsAsync(
                    expected, sessionId, token));
        });
        app.MapGet("/api/v1/catalog/ops-sessions/state", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "sessionId", out var sessionId))
                return Refuse(OpsStateResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/ops-sessions/state", OpsStateResult,
                (owner, expected, token) => owner.GetOpsSessionStateAsync(
                    expected, sessionId, token));
        });
        app.MapPost("/api/v1/catalog/ops-sessions/create", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/ops-sessions/create", OpsReceiptResult,
            (Func<CloudOpsSessionCreateRequest, bool>)CloudDesktopOpsValidation.Valid,
            static (owner, expected, request, token) => owner.CreateOpsSessionAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
        // Join needs only a non-empty SessionId, which is the only value forwarded to
        // JoinOpsSessionAsync.
        app.MapPost("/api/v1/catalog/ops-sessions/join", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/ops-sessions/join", OpsActionResult,
            static (CloudOpsSessionJoinRequest request) => request.SessionId != Guid.Empty,
            static (owner, expected, request, token) => owner.JoinOpsSessionAsync(
                expected, request.SessionId, token), maximumRequestBytes: MaximumJsonBodyBytes));
        app.MapPost("/api/v1/catalog/ops-sessions/lifecycle", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/ops-sessions/lifecycle", OpsActionResult,
            (Func<CloudOpsSessionLifecycleRequest, bool>)CloudDesktopOpsValidation.Valid,
            static (owner, expected, request, token) => owner.RunOpsSessionLifecycleAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
        app.MapPost("/api/v1/catalog/ops-sessions/end", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/ops-sessions/end", OpsSessionEndResult,
            static (CloudSessionEndRequest request) => request.SessionId != Guid.Empty,
            static (owner, expected, request, token) => owner.EndOpsSessionAsync(
                expected, request.SessionId, token), maximumRequestBytes: MaximumJsonBodyBytes));
        // This is the only route here with a body cap above MaximumJsonBodyBytes. WriteAsync
        // therefore raises the server's per-request body limit to 2,097,152 bytes before reading.
        app.MapPost("/api/v1/catalog/ops-sessions/dispatch-plane", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/catalog/ops-sessions/dispatch-plane", DispatchPlaneResult,
            (Func<CloudDispatchPlaneReport, bool>)CloudDispatchPlaneValidation.Valid,
            static (owner, expected, report, token) => owner.ReportDispatchPlaneAsync(
                expected, report, token), maximumRequestBytes: 2_097_152));
        // Each MapRolePanel call registers a GET that requires a single valid role key. The
        // supplied delegate then receives that key.
        MapRolePanel(app, state, "/api/v1/roles/panel-definition",
            static (owner, expected, role, token) =>
                owner.GetRolePanelDefinitionAsync(expected, role, token));
        MapRolePanel(app, state, "/api/v1/roles/kpis", static (owner, expected, role, token) =>
            owner.GetRolePanelKpisAsync(expected, role, token));
        MapRolePanel(app, state, "/api/v1/roles/briefing",
            static (owner, expected, role, token) =>
                owner.GetRolePanelBriefingAsync(expected, role, token));
        MapRolePanel(app, state, "/api/v1/roles/initiatives",
            static (owner, expected, role, token) =>
                owner.GetRolePanelInitiativesAsync(expected, role, token));
        MapRolePanel(app, state, "/api/v1/roles/calendar",
            static (owner, expected, role, token) =>
                owner.GetRolePanelCalendarAsync(expected, role, token));
        // The role, tag and itemId checks are joined with ||. Any failure returns before a later
        // parameter is parsed, and all three out values are used only when every check succeeds.
        app.MapGet("/api/v1/roles/decision", async (HttpContext context) =>
        {
            if (!TryRoleKey(context, out var roleKey) || !TryTag(context, out var tag) ||
                !TryRequiredGuid(context, "itemId", out var itemId))
                return Refuse(RolePanelResult, 400, "catalog_request_invalid");
            return await ReadAsync(context, state, "/api/v1/roles/decision", RolePanelResult,
                (owner, expected, token) =>
                    owner.GetRolePanelDecisionAsync(expected, roleKey, tag, itemId, token));
        });
        // includeClosed may be omitted, in which case it is false. If it is present, it must
        // appear once as exactly "true" or "false".
        app.MapGet("/api/v1/roles/board-packet", async (HttpContext context) =>
        {
            if (!TryRoleKey(context, out var roleKey) ||
                !TryFlag(context, "includeClosed", out var includeClosed))
                return Refuse(RolePanelResult, 400, "catalog_request_invalid");
            return await ReadAsync(context, state, "/api/v1/roles/board-packet", RolePanelResult,
                (owner, expected, token) => owner.GetRolePanelBoardPacketAsync(
                    expected, roleKey, includeClosed, token));
        });
        app.MapPost("/api/v1/roles/decide", async (HttpContext context) => await WriteAsync(
            context, state, "/api/v1/roles/decide", PanelDecisionResult,
            (Func<CloudPanelDecisionRequest, bool>)CloudDesktopOpsValidation.Valid,
            static (owner, expected, request, token) => owner.RecordPanelDecisionAsync(
                expected, request, token), maximumRequestBytes: MaximumJsonBodyBytes));
    }

    /// <summary>
    /// The path is captured both for registration and for tracing in ReadAsync. The role key is
    /// parsed on each request and handed to run with the owner, its snapshot and the request token.
    /// </summary>
    private static void MapRolePanel(
        WebApplication app, RuntimeProcessState state, string path,
        Func<OperatorAccountOwner, UserAccountSnapshot, string, CancellationToken,
            Task<OperatorAccountOwner.CatalogOutcome<CloudRolePanelSnapshot>>> run)
    {
        app.MapGet(path, async (HttpContext context) =>
        {
            if (!TryRoleKey(context, out var roleKey))
                return Refuse(RolePanelResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, path, RolePanelResult,
                (owner, expected, token) => run(owner, expected, roleKey, token));
        });
    }

    /// <summary>
    /// Exactly one role value is required, so a missing parameter or one given twice
    /// (role=a&amp;role=b) fails. CloudDesktopOpsProtocol.IsRoleKey decides the allowed format.
    /// roleKey stays empty on any failure.
    /// </summary>
    private static bool TryRoleKey(HttpContext context, out string roleKey)
    {
        roleKey = string.Empty;
        if (context.Request.Query["role"].Count != 1) return false;
        var value = context.Request.Query["role"][0];
        if (!CloudDesktopOpsProtocol.IsRoleKey(value)) return false;
        roleKey = value!;
        return true;
    }

    /// <summary>
    /// A tag must be 1 to 64 characters of ASCII letters, digits or hyphens. For example,
    /// "q3-review" passes, while "q3_review" fails because of the underscore, and a 65-character
    /// tag fails on length.
    /// </summary>
    private static bool TryTag(HttpContext context, out string tag)
    {
        tag = string.Empty;
        if (context.Request.Query["tag"].Count != 1) return false;
        var value = context.Request.Query["tag"][0];
        if (value is not { Length: >= 1 and <= 64 } || !value.All(character => char.IsAsciiLetterOrDigit(character) || character == '-'))
            return false;
        tag = value;
        return true;
    }

    /// <summary>
    /// An absent flag is valid and yields false. If present, the flag must appear once and match
    /// "true" or "false" exactly, so "True", "1" and a repeated flag all fail.
    /// </summary>
    private static bool TryFlag(HttpContext context, string name, out bool value)
    {
        value = false;
        if (context.Request.Query[name].Count == 0) return true;
        if (context.Request.Query[name].Count != 1) return false;
        var raw = context.Request.Query[name][0];
        if (raw is not ("true" or "false")) return false;
        value = raw == "true";
        return true;
    }

    /// <summary>
    /// The editor reads use ReadAsync with a required layoutId. The writes go through
    /// MapEditorWrite, which routes them through the owner's WriteEditorAsync.
    /// </summary>
    private static void MapEditor(WebApplication app, RuntimeProcessState state)
    {
        app.MapGet("/api/v1/catalog/editor/document", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "layoutId", out var layoutId))
                return Refuse(DocumentResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/editor/document", DocumentResult,
                (owner, expected, token) => owner.GetEditorDocumentAsync(expected, layoutId, token));
        });
        app.MapGet("/api/v1/catalog/editor/session-lock", async (HttpContext context) =>
        {
            if (!TryRequiredGuid(context, "layoutId", out var layoutId))
                return Refuse(SessionLockResult, 400, "catalog_request_invalid");
            return await ReadAsync(
                context, state, "/api/v1/catalog/editor/session-lock", SessionLockResult,
                (owner, expected, token) => owner.GetLayoutSessionLockAsync(expected, layoutId, token));
        });
        // ConfigJson is capped at 262,144 characters, and Name and TrackClass at 512 each. A null
        // string counts as length 0. ElementTypeId must be positive, so 0 and negative ids are
        // refused.
        MapEditorWrite<CloudEditorCreateCellRequest>(
            app, state, "/api/v1/catalog/editor/cell/create",
            static request => request.PanelId != Guid.Empty && request.ElementTypeId > 0 &&
                (request.ConfigJson?.Length ?? 0) <= 262_144 &&
                (request.Name?.Length ?? 0) <= 512 &&
                (request.TrackClass?.Length ?? 0) <= 512,
            static (transport, grant, request, token) => transport.CreateEditorCellAsync(grant, request, token));
        MapEditorWrite<CloudEditorUpdateCellRequest>(
            app, state, "/api/v1/catalog/editor/cell/update",
            static request => request.PanelId != Guid.Empty && request.CellId != Guid.Empty &&
                (request.ConfigJson?.Length ?? 0) <= 262_144 &&
                (request.Name?.Length ?? 0) <= 512 &&
                (request.TrackClass?.Length ?? 0) <= 512,
            static (transport, grant, request, token) => transport.UpdateEditorCellAsync(grant, request, token));
        // MovingCellIds may be absent (a default ImmutableArray) or hold up to 4,000 ids. Unlike
        // signal grouping, its entries are not checked against Guid.Empty.
        MapEditorWrite<CloudEditorMoveCellRequest>(
            app, state, "/api/v1/catalog/editor/cell/move",
            static request => request.PanelId != Guid.Empty &&
                request.CellId != Guid.Empty &&
                (request.MovingCellIds.IsDefault ||
                    request.MovingCellIds.Length <= 4_000),
            static (transport, grant, request, token) => transport.MoveEditorCellAsync(
                grant, request, token));
        MapEditorWrite<CloudEditorDeleteCellRequest>(
            app, state, "/api/v1/catalog/editor/cell/delete",
            static request => request.PanelId != Guid.Empty && request.CellId != Guid.Empty,
            static (transport, grant, request, token) => transport.DeleteEditorCellAsync(grant, request, token));
        MapEditorWrite<CloudEditorCreatePanelRequest>(
            app, state, "/api/v1/catalog/editor/panel/create",
            static request => request.LayoutId != Guid.Empty && !string.IsNullOrWhiteSpace(request.Name) &&
                request.Name.Length <= 512,
            static (transport, grant, request, token) => transport.CreateEditorPanelAsync(grant, request, token));
        MapEditorWrite<CloudEditorResizePanelRequest>(
            app, state, "/api/v1/catalog/editor/panel/resize",
            static request => request.PanelId != Guid.Empty,
            static (transport, grant, request, token) => transport.ResizeEditorPanelAsync(grant, request, token));
        MapEditorWrite<CloudEditorDeriveGraphRequest>(
            app, state, "/api/v1/catalog/editor/graph/derive",
            static request => request.LayoutId != Guid.Empty,
            static (transport, grant, request, token) => transport.DeriveEditorGraphAsync(grant, request, token));
        // IsDefaultOrEmpty rejects both an absent and an empty array, so a group needs 1 to 64
        // cell ids, each different from Guid.Empty.
        MapEditorWrite<CloudEditorGroupSignalsRequest>(
            app, state, "/api/v1/catalog/editor/signal-group/create",
            static request => request.PanelId != Guid.Empty && !request.CellIds.IsDefaultOrEmpty &&
                request.CellIds.Length <= 64 && request.CellIds.All(id => id != Guid.Empty),
            static (transport, grant, request, token) => transport.GroupSignalCellsAsync(grant, request, token));
        MapEditorWrite<CloudEditorUngroupMastRequest>(
            app, state, "/api/v1/catalog/editor/signal-group/ungroup",
            static request => request.PanelId != Guid.Empty && request.CellId != Guid.Empty,
            static (transport, grant, request, token) => transport.UngroupSignalMastAsync(grant, request, token));
        // Only aspect counts of 2, 3 or 4 are accepted. For example, 1 or 5 gets
        // catalog_request_invalid.
        MapEditorWrite<CloudEditorAspectFamilyRequest>(
            app, state, "/api/v1/catalog/editor/signal-group/aspect-family",
            static request => request.PanelId != Guid.Empty && request.CellId != Guid.Empty &&
                request.AspectCount is >= 2 and <= 4,
            static (transport, grant, request, token) => transport.ReassignSignalAspectFamilyAsync(
                grant, request, token));
    }

    /// <summary>
    /// Adapts a transport call to the owner's WriteEditorAsync. The owner supplies the transport,
    /// the access grant and a token, and the bound request is captured from the enclosing lambda.
    /// send receives the token WriteEditorAsync passes in, not the request token directly.
    /// </summary>
    private static void MapEditorWrite<TRequest>(
        WebApplication app, RuntimeProcessState state, string path, Func<TRequest, bool> valid,
        Func<CloudDeviceAuthTransport, CloudAccessGrant, TRequest, CancellationToken,
            Task<CloudAuthResult<CloudEditorWriteReceipt>>> send)
    {
        app.MapPost(path, async (HttpContext context) => await WriteAsync(
            context, state, path, EditorWriteResult, valid,
            (owner, expected, request, token) => owner.WriteEditorAsync(
                expected, (transport, grant, inner) => send(transport, grant, request, inner), token),
            maximumRequestBytes: MaximumJsonBodyBytes));
    }

    /// <summary>
    /// The read pipeline runs in this order: Authenticate, RequireUse for a request-scoped token,
    /// load the account, RequireCurrent and Authenticate, run the operation, then RequireCurrent
    /// and Authenticate again. Each await is followed by a fresh check, so a session revoked
    /// mid-call returns the denial instead of data. Three exception kinds become 503 with fixed
    /// reasons. Any other exception is not caught here.
    /// </summary>
    private static async Task<IResult> ReadAsync<TValue, TResult>(
        HttpContext context, RuntimeProcessState state, string path,
        Func<bool, UserAccountSnapshot, TValue, string?, string?, TResult> shape,
        Func<OperatorAccountOwner, UserAccountSnapshot, CancellationToken,
            Task<OperatorAccountOwner.CatalogOutcome<TValue>>> run) where TValue : class
    {
        // This header is set before the first authentication check, so denials returned from
        // Authenticate carry no-store as well.
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } deniedRead) return deniedRead;
        try
        {
            var use = state.Requests.RequireUse(context);
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } currentDenied)
                return currentDenied;
            var outcome = await run(owner, owner.Snapshot, use.Token)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } lateDenied)
                return lateDenied;
            return Answer(path, shape, owner, outcome);
        }
        catch (InvalidOperationException notConfigured) when (
            notConfigured.Message == "account_cloud_not_configured")
        {
            return Refuse(shape, 503, "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(shape, 503, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Refuse(shape, 503, "account_storage_unavailable");
        }
    }

    /// <summary>
    /// Checks run cheapest first: authentication, then JSON content type (415), then the declared
    /// length (413), and only then reading the body. A missing Content-Length makes the nullable
    /// comparison false, so a chunked body skips the 413 check. That body is then bounded by the
    /// server limit while parsing, and an overrun surfaces as BadHttpRequestException.
    /// </summary>
    private static async Task<IResult> WriteAsync<TRequest, TValue, TResult>(
        HttpContext context, RuntimeProcessState state, string path,
        Func<bool, UserAccountSnapshot, TValue, string?, string?, TResult> shape,
        Func<TRequest, bool> valid,
        Func<OperatorAccountOwner, UserAccountSnapshot, TRequest, CancellationToken,
            Task<OperatorAccountOwner.CatalogOutcome<TValue>>> run,
        int maximumRequestBytes = 64 * 1024) where TValue : class
    {
        context.Response.Headers.CacheControl = "no-store";
        if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } denied) return denied;
        if (!context.Request.HasJsonContentType())
            return Refuse(shape, StatusCodes.Status415UnsupportedMediaType, "account_json_required");
        if (context.Request.ContentLength > maximumRequestBytes)
            return Refuse(shape, StatusCodes.Status413PayloadTooLarge, "catalog_request_invalid");
        // The limit is raised only when the route asks for more than the default. It must happen
        // before ParseAsync starts reading, since the feature becomes read-only once the body is
        // being read.
        if (maximumRequestBytes > MaximumJsonBodyBytes)
        {
            var requestSize = context.Features.Get<
                Microsoft.AspNetCore.Http.Features.IHttpMaxRequestBodySizeFeature>();
            if (requestSize is { IsReadOnly: false })
                requestSize.MaxRequestBodySize = maximumRequestBytes;
        }
        try
        {
            var use = state.Requests.RequireUse(context);
            // The body is parsed into a JsonDocument first, with depth 8, so the structural check
            // can run on the raw tree before typed binding.
            using var document = await JsonDocument.ParseAsync(
                context.Request.Body,
                new JsonDocumentOptions { MaxDepth = 8 },
                use.Token).ConfigureAwait(false);
            if (!SidecarJwtSigner.IsUniqueObject(document.RootElement))
                return Refuse(shape, StatusCodes.Status400BadRequest, "catalog_request_invalid");
            // The inner catch gives the same 400 as the outer one. The outer catch covers parse
            // failures thrown by ParseAsync itself.
            TRequest? request;
            try
            {
                request = JsonSerializer.Deserialize<TRequest>(document.RootElement, Json);
            }
            catch (JsonException)
            {
                return Refuse(shape, StatusCodes.Status400BadRequest, "catalog_request_invalid");
            }
            // A null result or a failed predicate returns a 400 before GetAccountAsync is called,
            // so invalid bodies never reach the account owner.
            if (request is null || !valid(request))
                return Refuse(shape, StatusCodes.Status400BadRequest, "catalog_request_invalid");
            var owner = await state.GetAccountAsync(use.Token).ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } currentDenied)
                return currentDenied;
            var outcome = await run(owner, owner.Snapshot, request, use.Token)
                .ConfigureAwait(false);
            state.Requests.RequireCurrent(use);
            if (RuntimeEngineStateRoutes.Authenticate(context, state) is { } lateDenied)
                return lateDenied;
            return Answer(path, shape, owner, outcome);
        }
        catch (JsonException)
        {
            return Refuse(shape, StatusCodes.Status400BadRequest, "catalog_request_invalid");
        }
        catch (BadHttpRequestException failure)
        {
            return Refuse(shape, failure.StatusCode, "catalog_request_invalid");
        }
        catch (InvalidOperationException notConfigured) when (
            notConfigured.Message == "account_cloud_not_configured")
        {
            return Refuse(shape, StatusCodes.Status503ServiceUnavailable,
                "account_cloud_not_configured");
        }
        catch (ObjectDisposedException)
        {
            return Refuse(shape, StatusCodes.Status503ServiceUnavailable, "account_stopping");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            return Refuse(shape, StatusCodes.Status503ServiceUnavailable,
                "account_storage_unavailable");
        }
    }

    /// <summary>
    /// A success is withdrawn when the owner's current snapshot differs (by !=) from the account
    /// the outcome was computed for. In that case the response reports failure with the current
    /// account and auth_account_changed. Failures are passed through unchanged. Every result built
    /// here uses the default status code 200, including refusals from the operation.
    /// </summary>
    private static IResult Answer<TValue, TResult>(
        string path,
        Func<bool, UserAccountSnapshot, TValue, string?, string?, TResult> shape,
        OperatorAccountOwner owner,
        OperatorAccountOwner.CatalogOutcome<TValue> outcome) where TValue : class
    {
        var currentAccount = owner.Snapshot;
        if (outcome.Success && currentAccount != outcome.Account)
        {
            RuntimeTrace.Write(
                $"catalog {path} withdrawn: the account changed while it was in flight");
            return Results.Json(shape(false, currentAccount, null,
                "auth_account_changed", null), Json);
        }
        // Traces the path with "ok", the refusal reason, or "refused" when there is no reason. Any
        // detail is appended only after RuntimeTrace.Bounded has processed it.
        RuntimeTrace.Write(
            $"catalog {path} -> {(outcome.Success ? "ok" : outcome.Reason ?? "refused")}" +
            (outcome.Detail is null
                ? string.Empty
                : $": {RuntimeTrace.Bounded(outcome.Detail)}"));
        // OperatorMessage is passed only on failure. Shape delegates that discard their fifth
        // argument drop it.
        var result = shape(outcome.Success, outcome.Account, outcome.Value, outcome.Reason,
            outcome.Success ? null : outcome.OperatorMessage);
        // A refusal detail is attached only when the result type implements
        // ICatalogRefusalDetail<TResult>. Otherwise the detail is traced but not returned.
        if (!outcome.Success && outcome.Detail is { } detail &&
            result is ICatalogRefusalDetail<TResult> detailed)
            result = detailed.WithDetail(detail);
        return Results.Json(result, Json);
    }

    /// <summary>
    /// Builds a failure with a null value and a fresh Error account snapshot that carries the same
    /// reason, and serializes it with the requested status code. It is used both for route-level
    /// input refusals and for the 503 storage and shutdown cases.
    /// </summary>
    private static IResult Refuse<TValue, TResult>(
        Func<bool, UserAccountSnapshot, TValue, string?, string?, TResult> shape,
        int status, string reason) where TValue : class =>
        Results.Json(shape(false, new UserAccountSnapshot(
            UserAccountStatus.Error, null, null, null, reason, false), null, reason, null), Json,
            statusCode: status);

    /// <summary>
    /// True only when the parameter appears once, parses in "D" format, and equals Guid.Empty. The
    /// crew principals route uses it to choose a more specific refusal reason.
    /// </summary>
    private static bool EmptyGuidQuery(HttpContext context, string name) =>
        context.Request.Query[name].Count == 1 &&
        Guid.TryParseExact(context.Request.Query[name][0], "D", out var value) &&
        value == Guid.Empty;

    /// <summary>
    /// The "D" format requires the 36-character hyphenated form, so the braced form and the
    /// 32-digit form without hyphens fail. A value that is repeated, unparsable, or equal to
    /// Guid.Empty returns false.
    /// </summary>
    private static bool TryRequiredGuid(HttpContext context, string name, out Guid value)
    {
        value = Guid.Empty;
        return context.Request.Query[name].Count == 1 &&
               Guid.TryParseExact(context.Request.Query[name][0], "D", out value) &&
               value != Guid.Empty;
    }

    /// <summary>
    /// An absent parameter succeeds with null. A present one must pass TryRequiredGuid, so a
    /// repeated, malformed or empty value makes the whole request invalid.
    /// </summary>
    private static bool TryOptionalGuid(HttpContext context, string name, out Guid? value)
    {
        value = null;
        if (context.Request.Query[name].Count == 0) return true;
        if (!TryRequiredGuid(context, name, out var parsed)) return false;
        value = parsed;
        return true;
    }
}
