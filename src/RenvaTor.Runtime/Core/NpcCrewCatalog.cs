/*
 * Builds an immutable, cross-checked catalog of NPC personas, job templates and active crew
 * assignments from one exported JSON session state. Read first ties the root to the caller's
 * identity, then reads members, personas, templates and assignments in that order, because later
 * passes look up entries collected by earlier ones: templates and NPC assignments need the persona
 * map, and Human assignments need the member map. Any failed check throws the exception built by
 * NpcCrewJson.Invalid with a code, so no partial catalog is returned. SelectNewCall later queries
 * the finished catalog and reports failures as returned codes instead of throwing.
 */
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Verified snapshot of the NPC crew personas, job templates and active assignments of one plant session.
/// </summary>
internal sealed record NpcCrewCatalog(
    JsonElement State,
    ImmutableDictionary<Guid, NpcCrewPersona> Personas,
    ImmutableDictionary<Guid, NpcCrewTemplate> Templates,
    ImmutableDictionary<Guid, NpcCrewAssignment> Assignments,
    ImmutableHashSet<Guid> AssignedPrincipals)
{
    /// <summary>
    /// Field list passed to Exact for the snapshot root object.
    /// </summary>
    private static readonly string[] RootFields = [
        "schema_version", "organization_id", "layout_id", "plant_session_id", "session_richness",
        "exported_at_utc", "revision", "members", "active_assignments", "npc_personas", "npc_job_templates"];
    /// <summary>
    /// Field list passed to Exact for each npc_job_templates row.
    /// </summary>
    private static readonly string[] TemplateFields = [
        "template_id", "organization_id", "layout_id", "npc_persona_id", "job_id", "job_name", "role",
        "crew_role", "traffic_level", "mode", "is_active", "source_crew_assignment_id", "eligible_era",
        "location", "priority", "created_at_utc", "updated_at_utc"];
    /// <summary>
    /// Field list passed to Exact for the parsed eligibility evidence object; its PascalCase names
    /// differ from the snake_case names used by the row fields.
    /// </summary>
    private static readonly string[] EligibilityFields = [
        "Kind", "NpcPersonaId", "SeatTemplateId", "JobId", "JobName", "Role", "CrewRole", "Era",
        "SkillLevel", "TrafficLevel", "Location", "Priority", "EvaluatedAtUtc"];
    /// <summary>
    /// Assignment ids that the shared pass reads only through OptionalId, whatever the principal
    /// kind.
    /// </summary>
    private static readonly string[] OptionalAssignmentIds = [
        "crew_user_id", "connected_throttle_id", "assigned_by_user_id", "crew_change_point_id",
        "human_user_id", "coverage_relationship_id", "coverage_entitlement_organization_id",
        "coverage_organization_membership_id", "coverage_operating_guest_id", "coverage_subscription_id"];
    /// <summary>
    /// Id fields that an NPC assignment row must leave empty, because they belong to human,
    /// connection, handoff or coverage data.
    /// </summary>
    private static readonly string[] NpcAbsentGuidFields = [
        "crew_member_id", "crew_user_id", "connected_throttle_id", "connection_id", "human_user_id",
        "handoff_id", "replaces_assignment_id", "authorized_by_assignment_id", "coverage_relationship_id",
        "coverage_entitlement_organization_id", "coverage_organization_membership_id",
        "coverage_operating_guest_id", "coverage_subscription_id"];
    /// <summary>
    /// Text fields that an NPC assignment row must leave null or empty.
    /// </summary>
    private static readonly string[] NpcAbsentTextFields = ["handoff_payload_hash",
        "coverage_source", "entitlement_kind"];

    /// <summary>
    /// Returns a catalog only when every row passes, and throws on the first failure. observedAtUtc
    /// caps how late an NPC eligibility evaluation may be.
    /// </summary>
    internal static NpcCrewCatalog Read(
        JsonElement state,
        NpcCrewSourceIdentity identity,
        DateTimeOffset observedAtUtc)
    {
        // Rejects an empty id or a non-positive observation time before any JSON is read.
        if (identity.OrganizationId == Guid.Empty || identity.LayoutId == Guid.Empty ||
            identity.PlantSessionId == Guid.Empty || identity.SigningInstallId == Guid.Empty ||
            observedAtUtc.UtcTicks <= 0)
            throw NpcCrewJson.Invalid("npc_crew_snapshot_identity_invalid");
        // All later reads and the returned State use the element Detach returns, not the caller's
        // element.
        var detached = NpcCrewJson.Detach(state);
        NpcCrewJson.Exact(detached, RootFields);
        // The export must match the expected org, layout and session, and session_richness must
        // match ignoring case. If a bound install is set, it must equal the signing install.
        if (NpcCrewJson.Integer(NpcCrewJson.Field(detached, "schema_version"), 2, 2) != 2 ||
            NpcCrewJson.Id(detached, "organization_id") != identity.OrganizationId ||
            NpcCrewJson.Id(detached, "layout_id") != identity.LayoutId ||
            NpcCrewJson.Id(detached, "plant_session_id") != identity.PlantSessionId ||
            !string.Equals(NpcCrewJson.Text(detached, "session_richness", 50, true), identity.SessionRichness,
                StringComparison.OrdinalIgnoreCase) ||
            identity.SigningInstallId == Guid.Empty ||
            (identity.BoundInstallId is { } bound && bound != identity.SigningInstallId))
            throw NpcCrewJson.Invalid("npc_crew_snapshot_identity_invalid");
        // The revision value is discarded. The call only checks it against the bounds 1 and
        // 2^53−1.
        NpcCrewJson.Integer(NpcCrewJson.Field(detached, "revision"), 1, 9007199254740991);
        var exportedAt = NpcCrewJson.Utc(detached, "exported_at_utc");
        var members = NpcCrewJson.Rows(detached, "members");
        var npcRows = NpcCrewJson.Rows(detached, "npc_personas");
        var templateRows = NpcCrewJson.Rows(detached, "npc_job_templates");
        var assignmentRows = NpcCrewJson.Rows(detached, "active_assignments");
        // Members are read before assignments so that Human assignment rows can be checked against
        // them.
        var memberIdentities = ReadMemberIdentities(members, identity.OrganizationId);
        var personaBuilder = ImmutableDictionary.CreateBuilder<Guid, NpcCrewPersona>();
        foreach (var row in npcRows.EnumerateArray())
        {
            var persona = ReadPersona(row);
            // A persona from another organization, or a repeated persona id, rejects the whole
            // snapshot.
            if (persona.OrganizationId != identity.OrganizationId ||
                !personaBuilder.TryAdd(persona.Id, persona))
                throw NpcCrewJson.Invalid("npc_crew_persona_scope_or_duplicate");
        }
        var templateBuilder = ImmutableDictionary.CreateBuilder<Guid, NpcCrewTemplate>();
        foreach (var row in templateRows.EnumerateArray())
        {
            var template = ReadTemplate(row);
            // A template must point at a persona already collected, with the same role and era.
            // Its created and updated times must not be past the export time by more than
            // MoreThanFiveMinutesAfter allows, and updated may not come before created.
            if (template.OrganizationId != identity.OrganizationId ||
                template.LayoutId != identity.LayoutId ||
                !templateBuilder.TryAdd(template.TemplateId, template) ||
                !personaBuilder.TryGetValue(template.NpcPersonaId, out var templatePersona) ||
                template.Role != templatePersona.Role ||
                template.EligibleEra != templatePersona.Era ||
                NpcCrewJson.MoreThanFiveMinutesAfter(template.CreatedAtUtc, exportedAt) ||
                (template.UpdatedAtUtc is { } updated &&
                    (updated < template.CreatedAtUtc || NpcCrewJson.MoreThanFiveMinutesAfter(updated, exportedAt))))
                throw NpcCrewJson.Invalid("npc_crew_template_scope_or_history_invalid");
        }
        var assignmentBuilder = ImmutableDictionary.CreateBuilder<Guid, NpcCrewAssignment>();
        // Holds every assignment id, Human and NPC alike. assignmentBuilder only receives NPC
        // rows.
        var seenAssignments = new HashSet<Guid>();
        // Each principal, human or persona, may hold at most one active assignment across all
        // rows.
        var assignedBuilder = ImmutableHashSet.CreateBuilder<Guid>();
        // Two Engineer rows may not name the same train, and an Engineer row must name a train.
        var seenEngineerTrains = new HashSet<Guid>();
        // Despite its name, this set stores assignment ids of Human rows that passed the back-link
        // check. The final check compares members' active_assignment_id against it.
        var linkedHumanPrincipals = new HashSet<Guid>();
        foreach (var row in assignmentRows.EnumerateArray())
        {
            var shared = row;
            // Assignment rows use the field list from CrewProjectionFields, not one of the arrays
            // above.
            NpcCrewJson.Exact(shared, CrewProjectionFields.Assignment);
            var id = NpcCrewJson.Id(shared, "id");
            var principal = NpcCrewJson.Id(shared, "principal_id");
            var kind = NpcCrewJson.Text(shared, "principal_kind", 16, true);
            var role = NpcCrewJson.Text(shared, "role", 50, true);
            var train = NpcCrewJson.OptionalId(shared, "train_id");
            var address = NpcCrewJson.Int32(shared, "dcc_address");
            // Any row whose status is not exactly "Active" (case-sensitive) rejects the snapshot.
            if (NpcCrewJson.Id(shared, "organization_id") != identity.OrganizationId ||
                !seenAssignments.Add(id) || !assignedBuilder.Add(principal) ||
                !NpcCrewVocabulary.CrewRole(role) ||
                NpcCrewJson.Text(shared, "status", 32, true) != "Active" ||
                (role == "Engineer" && (train is null || !seenEngineerTrains.Add(train.Value))))
                throw NpcCrewJson.Invalid("npc_crew_assignment_scope_or_duplicate");
            // Checks that apply to every assignment kind. This also rejects any principal_kind
            // other than "Npc" or "Human".
            ValidateSharedAssignment(shared, kind, principal, role, train, address);
            if (kind == "Human")
            {
                // A Human row must be reflected by its member: OnDuty, pointing back at this
                // assignment id, with a user id matching crew_user_id and human_user_id. The
                // member's throttle must equal connected_throttle_id, where both being null counts
                // as a match.
                if (!memberIdentities.TryGetValue(principal, out var member) ||
                    member.Status != "OnDuty" || member.ActiveAssignmentId != id ||
                    member.UserId is null ||
                    member.UserId != NpcCrewJson.OptionalId(shared, "crew_user_id") ||
                    member.UserId != NpcCrewJson.OptionalId(shared, "human_user_id") ||
                    member.DeviceId != NpcCrewJson.OptionalId(shared, "connected_throttle_id"))
                    throw NpcCrewJson.Invalid("npc_crew_human_backlink_invalid");
                linkedHumanPrincipals.Add(id);
            }
            else
            {
                // Rejects human identity or evidence fields on this NPC row and parses its
                // eligibility evidence.
                var assignment = ReadNpcAssignment(shared, id, principal, role, train, address);
                // The evidence must agree with the current persona: role, era and skill must
                // match, and this row's crew role must equal both the evidence crew role and
                // LegacyCrewRole of the persona role. Its evaluation time may not run past the
                // assignment time or the observation time by more than MoreThanFiveMinutesAfter
                // allows.
                if (!personaBuilder.TryGetValue(principal, out var persona) ||
                    assignment.Eligibility.NpcPersonaId != principal ||
                    assignment.Eligibility.Role != persona.Role ||
                    assignment.Eligibility.CrewRole != role ||
                    NpcCrewVocabulary.LegacyCrewRole(persona.Role) != role ||
                    assignment.Eligibility.Era != persona.Era ||
                    assignment.Eligibility.SkillLevel != persona.SkillLevel ||
                    NpcCrewJson.MoreThanFiveMinutesAfter(assignment.Eligibility.EvaluatedAtUtc,
                        assignment.AssignedAtUtc) ||
                    NpcCrewJson.MoreThanFiveMinutesAfter(assignment.Eligibility.EvaluatedAtUtc,
                        observedAtUtc))
                    throw NpcCrewJson.Invalid("npc_crew_assignment_evidence_invalid");
                // Only NPC assignments are stored. Human rows are validated and then dropped.
                assignmentBuilder.Add(id, assignment);
            }
        }
        // Runs after all assignment rows are seen. OnDuty must go exactly with a non-null active
        // assignment, and a throttle only with an assignment. Every active assignment a member
        // points at must be a Human row that passed the back-link check, and no two members may
        // point at the same one.
        if (memberIdentities.Values.Any(member =>
                (member.Status == "OnDuty") == (member.ActiveAssignmentId is null) ||
                (member.ActiveAssignmentId is null && member.DeviceId is not null) ||
                (member.ActiveAssignmentId is { } activeId && !linkedHumanPrincipals.Contains(activeId))) ||
            memberIdentities.Values.Count(member => member.ActiveAssignmentId is not null) != linkedHumanPrincipals.Count)
            throw NpcCrewJson.Invalid("npc_crew_human_backlink_dangling");
        // The persona and template maps stay whole. Being assigned does not remove a persona;
        // AssignedPrincipals records that instead.
        return new NpcCrewCatalog(
            detached,
            personaBuilder.ToImmutable(),
            templateBuilder.ToImmutable(),
            assignmentBuilder.ToImmutable(),
            assignedBuilder.ToImmutable());
    }

    /// <summary>
    /// Returns member ids mapped to their identity, for the Human back-link checks in Read.
    /// </summary>
    private static Dictionary<Guid, NpcCrewMemberIdentity> ReadMemberIdentities(
        JsonElement rows,
        Guid organization)
    {
        var identities = new Dictionary<Guid, NpcCrewMemberIdentity>();
        var linkedUsers = new HashSet<Guid>();
        var linkedDevices = new HashSet<Guid>();
        // Callsigns are unique ignoring case, so "Able" and "ABLE" conflict.
        var callsigns = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var row in rows.EnumerateArray())
        {
            var shared = row;
            NpcCrewJson.Exact(shared, CrewProjectionFields.Member);
            var id = NpcCrewJson.Id(shared, "id");
            var user = NpcCrewJson.OptionalId(shared, "user_id");
            var device = NpcCrewJson.OptionalId(shared, "connected_throttle_id");
            var status = NpcCrewJson.Text(shared, "status", 32, true);
            var assignment = NpcCrewJson.OptionalId(shared, "active_assignment_id");
            // The name is read only so its text rule applies; the value is not kept.
            NpcCrewJson.Text(shared, "name", 200, true);
            var validStatus = status is "Available" or "OnDuty" or "OffDuty" or "Rest" or "Unavailable";
            // A member is added to the map before its status is checked. This is harmless because
            // any failure throws and discards the map.
            if (NpcCrewJson.Id(shared, "organization_id") != organization ||
                !identities.TryAdd(id, new NpcCrewMemberIdentity(id, user, device, assignment, status)) ||
                (user is not null && !linkedUsers.Add(user.Value)) ||
                (device is not null && !linkedDevices.Add(device.Value)) ||
                !callsigns.Add(NpcCrewJson.Text(shared, "callsign", 50, true)) || !validStatus)
                throw NpcCrewJson.Invalid("npc_crew_member_scope_or_duplicate");
        }
        return identities;
    }

    /// <summary>
    /// Reads one persona after its fields are checked against the vocabularies. The row itself is
    /// kept as the last constructor argument.
    /// </summary>
    private static NpcCrewPersona ReadPersona(JsonElement row)
    {
        var shared = row;
        NpcCrewJson.Exact(shared, CrewProjectionFields.NpcPersona);
        var role = NpcCrewJson.Text(shared, "role", 64, true);
        var skill = NpcCrewJson.Text(shared, "skill_level", 32, true);
        var state = NpcCrewJson.Text(shared, "state", 32, true);
        var era = NpcCrewJson.Text(shared, "era", 32, true);
        var created = NpcCrewJson.Utc(shared, "created_at_utc");
        var updated = NpcCrewJson.OptionalUtc(shared, "updated_at_utc");
        // An updated time earlier than the created time is rejected. Equal times pass.
        if (!NpcCrewVocabulary.Role(role) || !NpcCrewVocabulary.Skill(skill) ||
            !NpcCrewVocabulary.State(state) || !NpcCrewVocabulary.Era(era) ||
            (updated is not null && updated.Value < created))
            throw NpcCrewJson.Invalid("npc_crew_persona_invalid");
        return new NpcCrewPersona(
            NpcCrewJson.Id(shared, "id"),
            NpcCrewJson.Id(shared, "organization_id"),
            NpcCrewJson.Text(shared, "name", 255, true),
            role, skill, state, era,
            NpcCrewJson.Flag(shared, "is_available"),
            NpcCrewJson.Shift(shared, "shift_start"),
            NpcCrewJson.Shift(shared, "shift_end"),
            created,
            updated,
            shared);
    }

    /// <summary>
    /// Only active, NPC-controlled templates with no source crew assignment are accepted. Every
    /// stored template therefore has IsActive true.
    /// </summary>
    private static NpcCrewTemplate ReadTemplate(JsonElement row)
    {
        var shared = row;
        NpcCrewJson.Exact(shared, TemplateFields);
        var role = NpcCrewJson.Text(shared, "role", 64, true);
        var crewRole = NpcCrewJson.Text(shared, "crew_role", 50, true);
        var traffic = NpcCrewJson.Text(shared, "traffic_level", 32, true);
        var era = NpcCrewJson.Text(shared, "eligible_era", 32, true);
        var mode = NpcCrewJson.Text(shared, "mode", 32, true);
        var active = NpcCrewJson.Flag(shared, "is_active");
        // The crew role must be the one LegacyCrewRole derives from the role, so role and
        // crew_role cannot disagree.
        if (!NpcCrewVocabulary.Role(role) || !NpcCrewVocabulary.CrewRole(crewRole) ||
            NpcCrewVocabulary.LegacyCrewRole(role) != crewRole ||
            !NpcCrewVocabulary.Traffic(traffic) || !NpcCrewVocabulary.Era(era) ||
            mode != "NpcControlled" || !active)
            throw NpcCrewJson.Invalid("npc_crew_template_invalid");
        if (NpcCrewJson.OptionalId(shared, "source_crew_assignment_id") is not null)
            throw NpcCrewJson.Invalid("npc_crew_template_linked_source_invalid");
        // The source crew assignment slot is passed as null, since any value was rejected just
        // above.
        return new NpcCrewTemplate(
            NpcCrewJson.Id(shared, "template_id"),
            NpcCrewJson.Id(shared, "organization_id"),
            NpcCrewJson.Id(shared, "layout_id"),
            NpcCrewJson.Id(shared, "npc_persona_id"),
            NpcCrewJson.Text(shared, "job_id", 100, true),
            NpcCrewJson.Text(shared, "job_name", 255, true),
            role, crewRole, traffic, mode, active,
            null,
            era,
            NpcCrewJson.OptionalText(shared, "location", 255),
            NpcCrewJson.Int32(shared, "priority"),
            NpcCrewJson.Utc(shared, "created_at_utc"),
            NpcCrewJson.OptionalUtc(shared, "updated_at_utc"),
            shared);
    }

    /// <summary>
    /// Runs for both Human and NPC rows. Most reads here only apply the helpers' own checks and
    /// discard the value.
    /// </summary>
    private static void ValidateSharedAssignment(
        JsonElement row, string kind, Guid principal, string role, Guid? train, int address)
    {
        NpcCrewJson.Text(row, "public_id", 26, true);
        NpcCrewJson.Id(row, "ops_session_id");
        NpcCrewJson.Utc(row, "assigned_at_utc");
        NpcCrewJson.Utc(row, "created_at_utc");
        NpcCrewJson.OptionalUtc(row, "updated_at_utc");
        // Rejects a territory code with control characters, an HOS limit below 1 minute, or a
        // release time, since a released assignment is not active.
        if (NpcCrewJson.Text(row, "territory_code", 100, true).Any(char.IsControl) ||
            NpcCrewJson.Int32(row, "hos_limit_minutes") < 1 ||
            NpcCrewJson.OptionalUtc(row, "released_at_utc") is not null)
            throw NpcCrewJson.Invalid("npc_crew_active_assignment_invalid");
        NpcCrewJson.OptionalText(row, "status_reason", 500);
        var memberId = NpcCrewJson.OptionalId(row, "crew_member_id");
        var personaId = NpcCrewJson.OptionalId(row, "npc_persona_id");
        // For example, an Npc row must carry npc_persona_id equal to principal_id and no
        // crew_member_id. A Human row needs the reverse. Any other kind text fails.
        bool kindMismatch = kind == "Npc"
            ? personaId != principal || memberId is not null
            : kind != "Human" || memberId != principal || personaId is not null;
        if (kindMismatch) throw NpcCrewJson.Invalid("npc_crew_assignment_principal_invalid");
        // The values are discarded; only the checks inside OptionalId apply.
        foreach (var field in OptionalAssignmentIds) NpcCrewJson.OptionalId(row, field);
        var connection = NpcCrewJson.OptionalId(row, "connection_id");
        // CrewCaller seats have no train, address 0 and no connection. Every other role needs a
        // train and a DCC address from 1 to 9999, so an Engineer at address 0 fails.
        bool trainMismatch = role == "CrewCaller"
            ? train is not null || address != 0 || connection is not null
            : train is null || address is < 1 or > 9999;
        if (trainMismatch) throw NpcCrewJson.Invalid("npc_crew_legacy_assignment_train_invalid");
        var handoff = NpcCrewJson.OptionalId(row, "handoff_id");
        var replaces = NpcCrewJson.OptionalId(row, "replaces_assignment_id");
        var authorizedBy = NpcCrewJson.OptionalId(row, "authorized_by_assignment_id");
        var payloadHash = NpcCrewJson.OptionalText(row, "handoff_payload_hash", 64);
        var handoffHos = NpcCrewJson.Field(row, "handoff_hos_limit_minutes");
        // A null HOS value counts as 0 minutes.
        var handoffHosMinutes = handoffHos.ValueKind == JsonValueKind.Null
            ? 0
            : NpcCrewJson.Int32(row, "handoff_hos_limit_minutes");
        // The handoff fields go together. handoff, replaces, authorized-by, a non-empty payload
        // hash and a positive HOS value are either all present or all absent. When present, the
        // hash must be exactly 64 hex characters, so a 63-character hash fails.
        if (handoff.HasValue != replaces.HasValue || handoff.HasValue != authorizedBy.HasValue ||
            handoff.HasValue != !string.IsNullOrEmpty(payloadHash) ||
            handoff.HasValue != handoffHosMinutes > 0 || (handoff.HasValue &&
            (payloadHash!.Length != 64 || !payloadHash.All(Uri.IsHexDigit))))
            throw NpcCrewJson.Invalid("npc_crew_handoff_evidence_invalid");
        NpcCrewJson.OptionalText(row, "qualification_evidence_json", 16000);
        NpcCrewJson.OptionalText(row, "principal_eligibility_evidence_kind", 64);
        NpcCrewJson.OptionalText(row, "principal_eligibility_evidence_json", 16000);
        NpcCrewJson.OptionalText(row, "coverage_source", 64);
        NpcCrewJson.OptionalText(row, "entitlement_kind", 64);
        NpcCrewJson.OptionalUtc(row, "coverage_evaluated_at_utc");
        NpcCrewJson.OptionalUtc(row, "coverage_deadline_utc");
    }

    /// <summary>
    /// Builds the stored NPC assignment. Read then compares its eligibility against the persona.
    /// </summary>
    private static NpcCrewAssignment ReadNpcAssignment(
        JsonElement row, Guid id, Guid persona, string role, Guid? train, int address)
    {
        // Rejects the row if any human, connection, handoff or coverage id is set.
        foreach (var field in NpcAbsentGuidFields)
            if (NpcCrewJson.OptionalId(row, field) is not null)
                throw NpcCrewJson.Invalid("npc_crew_npc_has_human_identity");
        foreach (var field in NpcAbsentTextFields)
            if (!string.IsNullOrEmpty(NpcCrewJson.OptionalText(row, field, 64)))
                throw NpcCrewJson.Invalid("npc_crew_npc_has_human_evidence");
        if (NpcCrewJson.OptionalUtc(row, "coverage_evaluated_at_utc") is not null ||
            NpcCrewJson.OptionalUtc(row, "coverage_deadline_utc") is not null)
            throw NpcCrewJson.Invalid("npc_crew_npc_has_human_evidence");
        // NPC rows send qualification_evidence_json through Null instead of the OptionalText read
        // used in the shared pass.
        NpcCrewJson.Null(row, "qualification_evidence_json");
        if (NpcCrewJson.Text(row, "principal_eligibility_evidence_kind", 64, true) !=
            "NpcPersonaEligibility")
            throw NpcCrewJson.Invalid("npc_crew_eligibility_kind_invalid");
        // The evidence text, read with its 16000 limit, goes to Parse with 64000 and a separate
        // size error code. The parsed object is then checked by ReadEligibility.
        var eligibility = ReadEligibility(NpcCrewJson.Parse(
            NpcCrewJson.Text(row, "principal_eligibility_evidence_json", 16000, true),
            64000, "npc_crew_eligibility_size_invalid"));
        return new NpcCrewAssignment(
            id,
            NpcCrewJson.Text(row, "public_id", 26, true),
            NpcCrewJson.Id(row, "organization_id"),
            NpcCrewJson.Id(row, "ops_session_id"),
            persona,
            role,
            NpcCrewJson.Text(row, "territory_code", 100, true),
            train,
            address,
            NpcCrewJson.OptionalId(row, "assigned_by_user_id"),
            NpcCrewJson.Utc(row, "assigned_at_utc"),
            NpcCrewJson.Int32(row, "hos_limit_minutes"),
            NpcCrewJson.Utc(row, "created_at_utc"),
            NpcCrewJson.OptionalUtc(row, "updated_at_utc"),
            eligibility,
            row);
    }

    /// <summary>
    /// The role to crew role pairing here repeats the template rule, so evidence cannot name a crew
    /// role its role does not map to.
    /// </summary>
    private static NpcCrewEligibility ReadEligibility(JsonElement row)
    {
        var shared = row;
        NpcCrewJson.Exact(shared, EligibilityFields);
        var kind = NpcCrewJson.Text(shared, "Kind", 64, true);
        var role = NpcCrewJson.Text(shared, "Role", 64, true);
        var crewRole = NpcCrewJson.Text(shared, "CrewRole", 50, true);
        var era = NpcCrewJson.Text(shared, "Era", 32, true);
        var skill = NpcCrewJson.Text(shared, "SkillLevel", 32, true);
        var traffic = NpcCrewJson.Text(shared, "TrafficLevel", 32, true);
        // Kind is checked both here and by the row's principal_eligibility_evidence_kind field.
        if (kind != "NpcPersonaEligibility" ||
            !NpcCrewVocabulary.Role(role) || !NpcCrewVocabulary.CrewRole(crewRole) ||
            NpcCrewVocabulary.LegacyCrewRole(role) != crewRole ||
            !NpcCrewVocabulary.Era(era) ||
            !NpcCrewVocabulary.Skill(skill) || !NpcCrewVocabulary.Traffic(traffic))
            throw NpcCrewJson.Invalid("npc_crew_eligibility_invalid");
        return new NpcCrewEligibility(
            kind,
            NpcCrewJson.Id(shared, "NpcPersonaId"),
            NpcCrewJson.Id(shared, "SeatTemplateId"),
            NpcCrewJson.Text(shared, "JobId", 100, true),
            NpcCrewJson.Text(shared, "JobName", 255, true),
            role, crewRole, era, skill, traffic,
            NpcCrewJson.OptionalText(shared, "Location", 255),
            NpcCrewJson.Int32(shared, "Priority"),
            NpcCrewJson.Utc(shared, "EvaluatedAtUtc"),
            shared);
    }

    /// <summary>Selects only a template whose persona and normalized eligibility match.</summary>
    internal string? SelectNewCall(Guid personaId, string era, out NpcCrewPersona? persona,
        out NpcCrewTemplate? selected)
    {
        persona = null;
        selected = null;
        // The era is checked against the vocabulary before any lookup, so a bad era is reported
        // even for an unknown persona.
        if (!NpcCrewVocabulary.Era(era)) return "npc_crew_session_era_invalid";
        if (!Personas.TryGetValue(personaId, out persona)) return "npc_crew_persona_not_found";
        if (!persona.IsAvailable || persona.State is "Inactive" or "OffDuty")
            return "npc_crew_persona_unavailable";
        // Uses the principals recorded by Read, so a persona already holding an active assignment
        // cannot take another.
        if (AssignedPrincipals.Contains(personaId)) return "npc_crew_persona_already_assigned";
        if (persona.Era != era) return "npc_crew_session_era_mismatch";
        var expectedCrewRole = NpcCrewVocabulary.LegacyCrewRole(persona.Role);
        // A null result means the persona's role has no legacy crew seat.
        if (expectedCrewRole is null) return "npc_crew_legacy_seat_unsupported";
        // No IsActive test is needed, because Read keeps only active templates. With two matching
        // templates the method returns the ambiguous code on the second match, never a pick.
        foreach (var template in Templates.Values)
            if (template.NpcPersonaId == personaId && template.CrewRole == expectedCrewRole &&
                template.EligibleEra == era)
            {
                if (selected is not null) return "npc_crew_compatible_seat_ambiguous";
                selected = template;
            }
        return selected is null ? "npc_crew_compatible_seat_missing" : null;
    }

    /// <summary>
    /// Produces the record-style form "NpcCrewCatalog { ... }". PrintMembers returns true only when
    /// it wrote members, so the space before the closing brace appears only then.
    /// </summary>
    public override string ToString()
    {
        var builder = new StringBuilder();
        builder.Append(nameof(NpcCrewCatalog));
        builder.Append(" { ");
        if (PrintMembers(builder)) builder.Append(' ');
        builder.Append('}');
        return builder.ToString();
    }
}
