/*
 * Gathers the request paths, action names, role keys, decision values and size caps that both
 * sides of the call compile against, so each appears only once. The predicates at the end check an
 * incoming string against these constants. Each predicate returns true only for an exact match on
 * one of its listed constants, so any other value, including null, gives false.
 */
namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The wire constants shared by the hosted service's route table
/// and every caller that builds a request against it. One definition so a path,
/// an action name, or a role key cannot drift between the two sides of the call.
/// </summary>
public static class CloudDesktopOpsProtocol
{
    /// <summary>
    /// The four Melraren paths share the /api/v1/melraren prefix and differ only in their last
    /// segment.
    /// </summary>
    public const string MelrarenStartPath = "/api/v1/melraren/start";

    public const string MelrarenTurnPath = "/api/v1/melraren/turn";

    public const string MelrarenConfirmPath = "/api/v1/melraren/confirm";

    public const string MelrarenRulebookForLayoutPath = "/api/v1/melraren/rulebook-for-layout";

    /// <summary>
    /// OpsSessionsPath is a prefix of the six paths below it, so a route that matched on prefix
    /// alone would also catch create, join, lifecycle, end and state.
    /// </summary>
    public const string OpsSessionsPath = "/api/v1/catalog/ops-sessions";

    public const string OpsSessionParticipantsPath = "/api/v1/catalog/ops-sessions/participants";

    public const string OpsSessionCreatePath = "/api/v1/catalog/ops-sessions/create";

    public const string OpsSessionJoinPath = "/api/v1/catalog/ops-sessions/join";

    public const string OpsSessionLifecyclePath = "/api/v1/catalog/ops-sessions/lifecycle";

    public const string OpsSessionEndPath = "/api/v1/catalog/ops-sessions/end";

    public const string OpsSessionStatePath = "/api/v1/catalog/ops-sessions/state";

    /// <summary>
    /// Role panel paths all sit under /api/v1/roles.
    /// </summary>
    public const string RolePanelDefinitionPath = "/api/v1/roles/panel-definition";

    public const string RolePanelKpisPath = "/api/v1/roles/kpis";

    public const string RolePanelBriefingPath = "/api/v1/roles/briefing";

    public const string RolePanelInitiativesPath = "/api/v1/roles/initiatives";

    public const string RolePanelCalendarPath = "/api/v1/roles/calendar";

    public const string RolePanelDecisionPath = "/api/v1/roles/decision";

    public const string RolePanelBoardPacketPath = "/api/v1/roles/board-packet";

    public const string RolePanelDecidePath = "/api/v1/roles/decide";

    /// <summary>
    /// IsOpsSessionAction checks against these lifecycle action names.
    /// </summary>
    public const string OpsSessionStart = "start";

    public const string OpsSessionPause = "pause";

    public const string OpsSessionResume = "resume";

    public const string OpsSessionComplete = "complete";

    /// <summary>
    /// IsRoleKey accepts all four role keys, but ServiceServesRole accepts only RoleCeo.
    /// </summary>
    public const string RoleCeo = "ceo";

    public const string RoleCfo = "cfo";

    public const string RoleVpMechanical = "vp-mechanical";

    public const string RoleVpEngineering = "vp-engineering";

    /// <summary>
    /// IsDecision accepts exactly these four decision values.
    /// </summary>
    public const string DecisionAuthorize = "authorize";

    public const string DecisionReferToBoard = "refer-to-board";

    public const string DecisionDefer = "defer";

    public const string DecisionCancel = "cancel";

    /// <summary>
    /// Upper bounds on rows, tiles, facts, actions, referrals and parameters. MaximumStateRows is
    /// fifty times the session and participant caps. The length limits are powers of two: 65536 is
    /// 2^16, 262144 is 2^18 and 524288 is 2^19.
    /// </summary>
    public const int MaximumOpsSessionRows = 2000;

    public const int MaximumParticipantRows = 2000;

    public const int MaximumStateRows = 100000;

    public const int MaximumTrainRows = 4000;

    public const int MaximumPanelTiles = 64;

    public const int MaximumPanelRows = 2000;

    public const int MaximumPanelFacts = 128;

    public const int MaximumPanelActions = 16;

    public const int MaximumPanelReferrals = 2000;

    public const int MaximumPromptParameters = 64;

    public const int MaximumPromptTextLength = 65536;

    public const int MaximumProposalLength = 524288;

    public const int MaximumAssistantResponseLength = 524288;

    public const int MaximumDefinitionLength = 262144;

    /// <summary>
    /// String == compares ordinally and is case-sensitive, so "Start" is rejected where "start" is
    /// accepted, and null matches nothing.
    /// </summary>
    public static bool IsOpsSessionAction(string value) =>
        value == OpsSessionStart ||
        value == OpsSessionPause ||
        value == OpsSessionResume ||
        value == OpsSessionComplete;

    /// <summary>
    /// This is broader than ServiceServesRole: every key that passes there also passes here, but
    /// not the other way round.
    /// </summary>
    public static bool IsRoleKey(string value) =>
        value == RoleCeo ||
        value == RoleCfo ||
        value == RoleVpMechanical ||
        value == RoleVpEngineering;

    /// <summary>
    /// Only "ceo" gives true. For example, "cfo" passes IsRoleKey but fails this check, so a key
    /// that is valid is not always one the service handles.
    /// </summary>
    public static bool ServiceServesRole(string value) => value == RoleCeo;

    /// <summary>
    /// Uses the same exact, case-sensitive matching as the other predicates, so "Defer" or a padded
    /// " defer" returns false.
    /// </summary>
    public static bool IsDecision(string value) =>
        value == DecisionAuthorize ||
        value == DecisionReferToBoard ||
        value == DecisionDefer ||
        value == DecisionCancel;
}
