/*
 * Lists the exact snake_case property names each delta row type must have: Member for members,
 * Assignment for assignments and NpcPersona for npc_personas. The parser's Fields check requires
 * every listed name and no other, compared ordinally. Adding, removing or renaming an entry
 * therefore changes which payloads are accepted.
 */
namespace RenvaTor.Runtime.Core;

internal static class CrewProjectionFields
{
    /// <summary>
    /// Order is irrelevant to the check; only the set matters. A duplicated entry here would make
    /// every row of that type fail, because the expected count would exceed the number of distinct
    /// names.
    /// </summary>
    internal static readonly string[] Member = ["id","organization_id","user_id","name","callsign","qualified_roles","qualified_territories","status","connected_throttle_id","active_assignment_id","callable_coverage_source","callable_entitlement_kind","callable_coverage_relationship_id","callable_coverage_entitlement_organization_id","callable_coverage_organization_membership_id","callable_coverage_operating_guest_id","callable_coverage_subscription_id","callable_coverage_evaluated_at_utc","callable_coverage_deadline_utc","callable_coverage_evidence_json"];
    internal static readonly string[] Assignment = ["id","public_id","organization_id","crew_member_id","crew_user_id","connected_throttle_id","ops_session_id","handoff_id","replaces_assignment_id","authorized_by_assignment_id","handoff_payload_hash","handoff_hos_limit_minutes","territory_code","qualification_evidence_json","train_id","dcc_address","connection_id","role","assigned_by_user_id","assigned_at_utc","released_at_utc","crew_change_point_id","status","status_reason","hos_limit_minutes","created_at_utc","updated_at_utc","principal_kind","principal_id","npc_persona_id","human_user_id","principal_eligibility_evidence_kind","principal_eligibility_evidence_json","coverage_source","entitlement_kind","coverage_relationship_id","coverage_entitlement_organization_id","coverage_organization_membership_id","coverage_operating_guest_id","coverage_subscription_id","coverage_evaluated_at_utc","coverage_deadline_utc"];
    internal static readonly string[] NpcPersona = ["id","organization_id","name","role","skill_level","state","era","is_available","shift_start","shift_end","created_at_utc","updated_at_utc"];
}
