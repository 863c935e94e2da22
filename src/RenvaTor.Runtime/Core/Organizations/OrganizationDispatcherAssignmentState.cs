/*
 * Records one dispatcher assignment as a snapshot that System.Text.Json can serialize.
 * Deserialization fails when any of its eight members is missing, because each one carries
 * JsonRequired.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

internal sealed record OrganizationDispatcherAssignmentState(
    [property: JsonRequired] Guid AssignmentId,
    [property: JsonRequired] Guid PersonaId,
    [property: JsonRequired] Guid TemplateId,
    [property: JsonRequired] string Name,
    [property: JsonRequired] string Era,
    [property: JsonRequired] long Generation,
    [property: JsonRequired] string SourceSha256,
    [property: JsonRequired] Guid LastAssignedOperatorId);
