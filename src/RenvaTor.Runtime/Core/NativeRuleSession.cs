/*
 * Named, typed session of an organization with its start time; JSON must supply all five
 * properties.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Core;

internal sealed record NativeRuleSession(
    [property: JsonRequired]
    Guid Id,
    [property: JsonRequired]
    Guid OrganizationId,
    [property: JsonRequired]
    string SessionType,
    [property: JsonRequired]
    string Name,
    [property: JsonRequired]
    DateTime StartedAt);
