/*
 * Outcome of planning a move: a refusal reason, or family, travel, direction and duration.
 */
namespace RenvaTor.Runtime.Core;

internal sealed record TurntableMovePlan(
    string? Refusal, string? Family,
    decimal Positions, int Way, long DurationMs)
{
    internal static TurntableMovePlan Refused(string reason)
    {
        return new TurntableMovePlan(reason, null, 0, 0, 0);
    }
}
