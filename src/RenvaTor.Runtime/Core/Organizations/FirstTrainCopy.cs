/*
 * Builds the one sentence of a first-train placement report from a status and optional train,
 * block and reason. A switch expression picks the first matching arm, and any status it does not
 * match gets a plain fallback.
 */
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Runtime.Core.Organizations;

/// <summary>
/// The one sentence a first-train placement report carries: who stands where, or why no train was
/// placed. Sentences stay under 600 characters and hold no control characters.
/// </summary>
internal static class FirstTrainCopy
{
    /// <summary>
    /// Arms are tried in order, so a status that lacks the names it needs falls to a less specific
    /// arm. For example, AlreadyPlaced with a train but no block gives "was already on the layout",
    /// and Placed without a block gives "No train was placed."
    /// </summary>
    internal static string Message(string status, string? trainName, string? blockName, string? reason) => status switch
    {
        SimulationFirstTrainProtocol.Placed when trainName is not null && blockName is not null =>
            $"{trainName} is standing in {blockName}.",
        SimulationFirstTrainProtocol.AlreadyPlaced when trainName is not null && blockName is not null =>
            $"{trainName} was already standing in {blockName}.",
        SimulationFirstTrainProtocol.AlreadyPlaced when trainName is not null =>
            $"{trainName} was already on the layout.",
        SimulationFirstTrainProtocol.NoTrains =>
            "No train runs on this operating date, so none was placed. Add a train to the roster, then start again.",
        SimulationFirstTrainProtocol.NoFit when blockName is not null =>
            $"No free part of {blockName} is long enough for the train, so none was placed (code: {reason ?? "train_placement_unavailable"}). Place a train by hand on a longer free block.",
        SimulationFirstTrainProtocol.NoFit =>
            $"No free block is long enough for the train, so none was placed (code: {reason ?? "train_placement_unavailable"}). Place a train by hand on a longer free block.",
        _ => "No train was placed.",
    };
}
