/*
 * JSON request and reply records for package inspection; a null organization id is left out when
 * the request is written.
 */
namespace NorraTia.RenvaTor.Contracts;

using System;
using System.Text.Json.Serialization;

/// <summary>
/// Inspect a package by path.
/// </summary>
public sealed record OperatePackageInspectRequest(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("organizationId"),
               JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    Guid? OrganizationId = null);

/// <summary>
/// Reason and Package default to null, so a reply can be built from the ok flag alone.
/// </summary>
public sealed record OperatePackageInspectAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("package")] OperatePackageProjection? Package = null);
