/*
 * Request and acknowledgement records pair up for three operations: staging a file from a source
 * path, querying a file's status, and querying a package server identity. Each property is bound
 * to a snake_case JSON name through JsonPropertyName, so renaming a C# parameter leaves the JSON
 * contract unchanged.
 */
using System;
using System.Text.Json.Serialization;

namespace NorraTia.RenvaTor.Contracts;

/// <summary>
/// The expected size and SHA-256 default to null, so a caller can send neither, either or both.
/// </summary>
public sealed record OperateStageFromSourceRequest([property:JsonPropertyName("layout_id")]Guid LayoutId, [property:JsonPropertyName("source_path")]string SourcePath, [property:JsonPropertyName("staging_path")]string StagingPath, [property:JsonPropertyName("expected_size_bytes")]long? ExpectedSizeBytes = null, [property:JsonPropertyName("expected_sha256")]string? ExpectedSha256 = null);
/// <summary>
/// When Ok is false, the optional fields stay null and SizeBytes stays 0 unless the sender sets
/// them, with Reason available to explain the failure.
/// </summary>
public sealed record OperateStageFromSourceAck([property:JsonPropertyName("ok")]bool Ok, [property:JsonPropertyName("staging_path")]string? StagingPath=null, [property:JsonPropertyName("size_bytes")]long SizeBytes=0, [property:JsonPropertyName("sha256")]string? Sha256=null, [property:JsonPropertyName("reason")]string? Reason=null);
/// <summary>
/// IncludeSha256 defaults to false, so a hash is only asked for when the caller sets it.
/// </summary>
public sealed record OperatePackageFileStatusRequest([property:JsonPropertyName("path")]string Path, [property:JsonPropertyName("include_sha256")]bool IncludeSha256=false);
/// <summary>
/// LastWriteUtc is carried as a string rather than a DateTime, so its format is whatever the sender
/// writes.
/// </summary>
public sealed record OperatePackageFileStatusAck([property:JsonPropertyName("ok")]bool Ok, [property:JsonPropertyName("exists")]bool Exists=false, [property:JsonPropertyName("size_bytes")]long SizeBytes=0, [property:JsonPropertyName("last_write_utc")]string? LastWriteUtc=null, [property:JsonPropertyName("sha256")]string? Sha256=null, [property:JsonPropertyName("reason")]string? Reason=null);
public sealed record OperatePackageServerIdentityRequest([property:JsonPropertyName("organization_id")]Guid OrganizationId, [property:JsonPropertyName("layout_id")]Guid LayoutId);
/// <summary>
/// Changed is nullable, so null stays distinct from false.
/// </summary>
public sealed record OperatePackageServerIdentityAck([property:JsonPropertyName("ok")]bool Ok, [property:JsonPropertyName("changed")]bool? Changed=null, [property:JsonPropertyName("sha256")]string? Sha256=null, [property:JsonPropertyName("size_bytes")]long SizeBytes=0, [property:JsonPropertyName("reason")]string? Reason=null);
