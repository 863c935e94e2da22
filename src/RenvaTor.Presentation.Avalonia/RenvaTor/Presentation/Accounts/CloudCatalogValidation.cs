/*
 * Gates cloud crew, session and editor requests before they are acted on. Each Valid overload
 * returns false for a null request, then checks that required ids are not Guid.Empty, that numbers
 * fall in range and that text stays within a length limit. The shared text check here accepts null
 * and allows tab, newline and carriage return, but rejects other control characters.
 */
using System;
using System.Collections.Immutable;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Authorizes only actions projected by the website catalog.</summary>
public static class CloudCatalogValidation
{
    /// <summary>
    /// Name must be non-blank, while Callsign may be null; the role array may be left
    /// uninitialized, and otherwise holds at most 64 roles.
    /// </summary>
    public static bool Valid(CloudCrewCreateMemberRequest? request) =>
        request is not null &&
        !string.IsNullOrWhiteSpace(request.Name) &&
        request.Name.Length <= 512 &&
        Text(request.Callsign, 512) &&
        (request.QualifiedRoles.IsDefault || request.QualifiedRoles.Length <= 64);

    /// <summary>
    /// Role is only checked to be non-negative, not against a list of known roles.
    /// </summary>
    public static bool Valid(CloudCrewBindThrottleRequest? request) =>
        request is not null &&
        request.AssignmentId != Guid.Empty &&
        request.OpsSessionId != Guid.Empty &&
        request.TrainId != Guid.Empty &&
        request.DeviceId != Guid.Empty &&
        request.Role >= 0;

    /// <summary>
    /// A train and a role that is not negative; a crew member or a persona (ids that are given are
    /// never empty), a DCC address in 1..10239 when given, and a territory code of at most 64.
    /// </summary>
    public static bool Valid(CloudCrewAssignRequest? request) =>
        request is not null &&
        request.TrainId != Guid.Empty &&
        request.Role >= 0 &&
        request.CrewMemberId != Guid.Empty && request.NpcPersonaId != Guid.Empty &&
        (request.CrewMemberId is not null || request.NpcPersonaId is not null) &&
        request.DccAddress is null or (>= 1 and <= 10239) &&
        request.OpsSessionId != Guid.Empty && request.ConnectedThrottleId != Guid.Empty &&
        Text(request.TerritoryCode, 64);

    /// <summary>
    /// A null reason passes, and a given one may be empty and up to 4000 characters long.
    /// </summary>
    public static bool Valid(CloudCrewReleaseRequest? request) =>
        request is not null &&
        request.AssignmentId != Guid.Empty &&
        Text(request.Reason, 4000);

    /// <summary>
    /// Both the assignment and the throttle device must be non-empty ids.
    /// </summary>
    public static bool Valid(CloudCrewLinkThrottleRequest? request) =>
        request is not null && request.AssignmentId != Guid.Empty && request.ThrottleDeviceId != Guid.Empty;

    public static bool Valid(CloudSessionStartRequest? request) =>
        request is not null &&
        request.LayoutId != Guid.Empty &&
        Text(request.LayoutName, 512) &&
        Text(request.Role, 512) &&
        Text(request.Era, 512);

    /// <summary>
    /// The action word is accepted only if CloudCatalogProtocol.IsSessionAction recognizes it.
    /// </summary>
    public static bool Valid(CloudSessionLifecycleRequest? request) =>
        request is not null &&
        request.SessionId != Guid.Empty &&
        CloudCatalogProtocol.IsSessionAction(request.Action);

    /// <summary>
    /// ElementTypeId must be positive, and ConfigJson may hold up to 262144 characters; its content
    /// is not parsed here.
    /// </summary>
    public static bool Valid(CloudEditorCreateCellRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        request.CellId != Guid.Empty &&
        request.ElementTypeId > 0 &&
        request.GraphNodeId != Guid.Empty &&
        Text(request.Name, 512) &&
        Text(request.TrackClass, 512) &&
        Text(request.ConfigJson, 262144);

    public static bool Valid(CloudEditorUpdateCellRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        request.CellId != Guid.Empty &&
        Text(request.Name, 512) &&
        Text(request.TrackClass, 512) &&
        Text(request.ConfigJson, 262144);

    /// <summary>
    /// An uninitialized MovingCellIds array passes, and an initialized one holds at most 4000
    /// non-empty ids, duplicates allowed.
    /// </summary>
    public static bool Valid(CloudEditorMoveCellRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        request.CellId != Guid.Empty &&
        (request.MovingCellIds.IsDefault || (request.MovingCellIds.Length <= 4000 &&
            request.MovingCellIds.All(static id => id != Guid.Empty)));

    public static bool Valid(CloudEditorDeleteCellRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        request.CellId != Guid.Empty;

    /// <summary>
    /// The panel name must be non-blank, unlike cell names, which may be null.
    /// </summary>
    public static bool Valid(CloudEditorCreatePanelRequest? request) =>
        request is not null &&
        request.LayoutId != Guid.Empty &&
        request.PanelId != Guid.Empty &&
        !string.IsNullOrWhiteSpace(request.Name) &&
        request.Name.Length <= 512;

    public static bool Valid(CloudEditorResizePanelRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty;

    public static bool Valid(CloudEditorDeriveGraphRequest? request) =>
        request is not null && request.LayoutId != Guid.Empty;

    /// <summary>
    /// Needs 1 to 64 distinct, non-empty cell ids, so giving the same id twice makes the distinct
    /// count fall short and fails.
    /// </summary>
    public static bool Valid(CloudEditorGroupSignalsRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        !request.CellIds.IsDefaultOrEmpty &&
        request.CellIds.Length <= 64 &&
        request.CellIds.All(id => id != Guid.Empty) &&
        request.CellIds.Distinct().Count() == request.CellIds.Length;

    public static bool Valid(CloudEditorUngroupMastRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        request.CellId != Guid.Empty;

    /// <summary>
    /// Only two-, three- and four-aspect families are accepted.
    /// </summary>
    public static bool Valid(CloudEditorAspectFamilyRequest? request) =>
        request is not null &&
        request.PanelId != Guid.Empty &&
        request.CellId != Guid.Empty &&
        request.AspectCount is >= 2 and <= 4;

    /// <summary>
    /// Null and empty strings pass, and surrounding spaces are kept; only the length and control
    /// characters are judged.
    /// </summary>
    private static bool Text(string? value, int maximum) =>
        value is null || (value.Length <= maximum && !value.Any(character =>
            char.IsControl(character) && character is not '\t' and not '\n' and not '\r'));
}
