/*
 * Records for NPC crew selection: a scope ties an organization, mount and layout to revisions and
 * hashes, and a selection adds an era, persona and template to that scope.
 */
using System.Security.Cryptography;
using System.Text.Json.Nodes;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationNpcCrewScope(
    Guid OrganizationId,
    Guid MountId,
    Guid LayoutId,
    long CatalogRevision,
    long DefinitionRevision,
    long? ImportedDefinitionRevision,
    string TransportSha256,
    string StateSha256);

internal sealed record OrganizationNpcCrewSelection(
    OrganizationNpcCrewScope Scope,
    string Era,
    NpcCrewPersona Persona,
    NpcCrewTemplate Template);

/// <summary>
/// Selection may be null, while Reason gives the outcome next to the current capture.
/// </summary>
internal sealed record OrganizationNpcCrewSelectionResult(
    OrganizationNpcCrewCapture Current,
    OrganizationNpcCrewSelection? Selection,
    string Reason);
