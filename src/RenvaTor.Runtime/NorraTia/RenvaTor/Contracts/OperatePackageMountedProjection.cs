/*
 * Pairs a request record with no members with a reply holding an ok flag, an optional reason and
 * an optional package projection.
 */
namespace NorraTia.RenvaTor.Contracts;

using System.Text.Json.Serialization;

public sealed record OperatePackageMountedProjectionRequest;

public sealed record OperatePackageMountedProjectionAck(
    [property: JsonPropertyName("ok")] bool Ok,
    [property: JsonPropertyName("reason")] string? Reason = null,
    [property: JsonPropertyName("package")] OperatePackageProjection? Package = null);
