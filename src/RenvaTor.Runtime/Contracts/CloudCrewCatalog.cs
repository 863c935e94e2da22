/*
 * Defines the shared contract for a catalog service: relative endpoint paths, the two session
 * lifecycle action strings, and size and count ceilings for payloads and lists. Because these are
 * const fields, their values are compiled into any code that reads them, so changing one means
 * rebuilding the callers too. It also defines the request for creating a crew member. That
 * constructor replaces a default role array with an empty one, so readers can take Length or
 * enumerate it without checking IsDefault first.
 */
using System.Collections.Immutable;

namespace RenvaTor.Runtime.Contracts;

/// <summary>Catalog endpoint paths, session actions and payload limits.</summary>
public static class CloudCatalogProtocol
{
    /// <summary>
    /// Every path is a rooted, versioned route under /api/v1; catalog routes sit under /catalog and
    /// the last two sit under /backshop.
    /// </summary>
    public const string RosterPath = "/api/v1/catalog/roster";
    public const string ConsistsPath = "/api/v1/catalog/consists";
    public const string CrewMembersPath = "/api/v1/catalog/crew/members";
    public const string CrewEligibilityPath = "/api/v1/catalog/crew/me/eligibility";

    public const string CrewPrincipalsPath = "/api/v1/catalog/crew/principals";

    public const string CrewAssignmentsPath = "/api/v1/catalog/crew/assignments";

    public const string CrewCreateMemberPath = "/api/v1/catalog/crew/members/create";

    public const string CrewAssignPath = "/api/v1/catalog/crew/assign";

    public const string CrewBindThrottlePath = "/api/v1/catalog/crew/bind-throttle";
    public const string CrewReleasePath = "/api/v1/catalog/crew/release";
    public const string CrewLinkThrottlePath = "/api/v1/catalog/crew/link-throttle";
    public const string SessionsPath = "/api/v1/catalog/sessions";
    public const string SessionStartPath = "/api/v1/catalog/sessions/start";
    public const string SessionLifecyclePath = "/api/v1/catalog/sessions/lifecycle";
    public const string SessionEndPath = "/api/v1/catalog/sessions/end";
    public const string OpsReadinessPath = "/api/v1/catalog/ops-readiness";
    public const string ElementTypesPath = "/api/v1/catalog/element-palette";
    public const string UserPreferencesPath = "/api/v1/catalog/user-preferences";
    public const string UserPreferencesSavePath = "/api/v1/catalog/user-preferences/save";
    public const string EditorDocumentPath = "/api/v1/catalog/editor/document";
    public const string EditorCreateCellPath = "/api/v1/catalog/editor/cell/create";
    public const string EditorUpdateCellPath = "/api/v1/catalog/editor/cell/update";
    public const string EditorMoveCellPath = "/api/v1/catalog/editor/cell/move";
    public const string EditorDeleteCellPath = "/api/v1/catalog/editor/cell/delete";
    public const string EditorCreatePanelPath = "/api/v1/catalog/editor/panel/create";
    public const string EditorResizePanelPath = "/api/v1/catalog/editor/panel/resize";
    public const string EditorDeriveGraphPath = "/api/v1/catalog/editor/graph/derive";
    public const string EditorGroupSignalsPath = "/api/v1/catalog/editor/signal-group/create";
    public const string EditorUngroupMastPath = "/api/v1/catalog/editor/signal-group/ungroup";
    public const string EditorAspectFamilyPath = "/api/v1/catalog/editor/signal-group/aspect-family";
    public const string EditorSessionLockPath = "/api/v1/catalog/editor/session-lock";
    /// <summary>
    /// Backshop routes live outside the catalog prefix, so a client that builds URLs from a catalog
    /// base must not assume a shared prefix for these.
    /// </summary>
    public const string BackshopTodayPath = "/api/v1/backshop/today";
    public const string BackshopWorkItemPath = "/api/v1/backshop/work-item";

    /// <summary>
    /// These two strings are the complete set of session actions that IsSessionAction accepts;
    /// adding one here has no effect unless it is also added to that check.
    /// </summary>
    public const string SessionResume = "resume";
    public const string SessionComplete = "complete";

    /// <summary>
    /// Byte ceilings are powers of two: requests are capped at 64 KiB and responses at 8 MiB.
    /// </summary>
    public const int MaximumRequestBytes = 65536;
    public const int MaximumResponseBytes = 8388608;
    public const int MaximumRosterRows = 20000;
    public const int MaximumConsistRows = 4000;
    public const int MaximumConsistMembers = 256;
    public const int MaximumCrewRows = 4000;
    public const int MaximumQualifiedRoles = 64;
    public const int MaximumSessionRows = 2000;
    public const int MaximumReadinessItems = 512;
    public const int MaximumElementTypes = 2000;
    public const int MaximumPanels = 512;
    public const int MaximumCells = 100000;
    public const int MaximumBackshopRows = 2000;
    public const int MaximumBackshopHistory = 2000;
    public const int MaximumBackshopPhotos = 64;
    public const int MaximumMovingCells = 4000;
    public const int MaximumGroupedCells = 64;
    public const int MaximumReviewEntries = 32;
    public const int MaximumReviewIds = 256;
    /// <summary>
    /// The Length limits from here on count characters, not bytes.
    /// </summary>
    public const int MaximumNameLength = 512;
    public const int MaximumCoverageBlocks = 4000;
    public const int MaximumCoverageNoticeLength = 64000;
    public const int MaximumTextLength = 4000;
    public const int MaximumConfigJsonLength = 262144;
    public const int MaximumUrlLength = 2048;

    /// <summary>True when the value names a supported session lifecycle action.</summary>
    public static bool IsSessionAction(string value)
    {
        // String equality here is ordinal and case-sensitive, so "Resume" returns false, and a
        // null argument returns false rather than throwing.
        return value == SessionResume || value == SessionComplete;
    }
}

/// <summary>Request to register a crew member with optional role qualifications.</summary>
public sealed record CloudCrewCreateMemberRequest
{
    /// <summary>
    /// Roles is optional, so new CloudCrewCreateMemberRequest("Ana") produces an empty
    /// QualifiedRoles and a null Callsign.
    /// </summary>
    public CloudCrewCreateMemberRequest(
        string Name,
        string? Callsign = null,
        ImmutableArray<int> QualifiedRoles = default)
    {
        this.Name = Name;
        this.Callsign = Callsign;
        // A default ImmutableArray throws on Length or enumeration. The constructor normalizes it,
        // but a with-expression or object initializer that sets QualifiedRoles through init stores
        // the value unchanged.
        this.QualifiedRoles = QualifiedRoles.IsDefault ? ImmutableArray<int>.Empty : QualifiedRoles;
    }

    public string Name { get; init; }

    public string? Callsign { get; init; }

    public ImmutableArray<int> QualifiedRoles { get; init; }

    /// <summary>
    /// Supports positional deconstruction, for example var (name, callsign, roles) = request, and
    /// yields the stored property values.
    /// </summary>
    public void Deconstruct(out string Name, out string? Callsign, out ImmutableArray<int> QualifiedRoles)
    {
        Name = this.Name;
        Callsign = this.Callsign;
        QualifiedRoles = this.QualifiedRoles;
    }
}
