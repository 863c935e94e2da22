/*
 * Span of one track edge between two millimetre positions; all three members are required, and
 * unknown JSON members are refused.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core.Organizations;

[JsonUnmappedMemberHandling(JsonUnmappedMemberHandling.Disallow)]
internal sealed record NativeSimulationTrackSpan(
    [property: JsonRequired] Guid EdgeId,
    [property: JsonRequired] double FromMm,
    [property: JsonRequired] double ToMm);
