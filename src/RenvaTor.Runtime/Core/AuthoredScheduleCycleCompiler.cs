using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core;

/// <summary>One authored travel leg between two schedule members, optionally over a route, with its raw data and any unsupported reason.</summary>
internal sealed record AuthoredScheduleLeg(Guid FromMemberId, Guid ToMemberId, Guid? RouteId, System.Text.Json.JsonElement Data, string? UnsupportedReason)
{
    /// <summary>
    /// Record equality and with-expressions include these init-only ends, so two legs differing
    /// only in ends are unequal.
    /// </summary>
    internal int? FromEnd { get; init; }
    internal int? ToEnd { get; init; }
}
/// <summary>A persisted direct ordered block/turnout connection compiled into the immutable schedule body.</summary>
internal sealed record AuthoredScheduleLink(Guid FromMemberId, Guid ToMemberId, Guid? RouteId, System.Text.Json.JsonElement Data, string? UnsupportedReason)
{
    /// <summary>
    /// Ends take part in record equality like the positional fields.
    /// </summary>
    internal int? FromEnd { get; init; }
    internal int? ToEnd { get; init; }
}
