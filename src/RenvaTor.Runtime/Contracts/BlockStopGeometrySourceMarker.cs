/*
 * Defines a geometry source marker record whose optional properties are partly left out of JSON
 * when unset, and maps block-train error tokens to sentences for the user, with StartWords
 * refining Words.
 */
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

public sealed record BlockStopGeometrySourceMarker(
    int Index,
    string Sha256,
    int ByteLength,
    string Type,
    int? Direction,
    Guid? ParentIndicatorId,
    double? DistanceMm,
    double? RampMm,
    string Alignment,
    string Reason)
{
    public int DisplayLossCount { get; init; }
    public int? AnchorEnd { get; init; }
    /// <summary>
    /// For a nullable int the default is null, so null is omitted while 0 is still written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public int? TravelEnd { get; init; }
    /// <summary>
    /// False is the default, so only true is written.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)] public bool Imported { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] public Guid? Id { get; init; }
}
public static class BlockTrainsProtocol
{
    public const string Ambiguous = "block_trains_ambiguous";
    public const string AmbiguousApproach = "block_trains_ambiguous_approach";
    private const string AmbiguousSentence = "More than one train that can be driven stands there, so " +
        "RenvaTor cannot tell which train you mean.";

    public static string? Words(string token) => token switch
    {
        Ambiguous => AmbiguousSentence + " Move the other trains out of that block, then try again.",
        AmbiguousApproach => "More than one train is waiting behind this signal, so RenvaTor cannot " +
            "tell which train the clearance is for. Set the clearance from that train's own block, or " +
            "move one of the trains away.",
        _ => null
    };

    /// <summary>
    /// Only Ambiguous gets its own text here; every other token, including AmbiguousApproach, falls
    /// through to Words, so unknown tokens still yield null.
    /// </summary>
    public static string? StartWords(string token) => token switch
    {
        Ambiguous => AmbiguousSentence + " Move the other trains out of that block and try again, " +
            "or start the schedule for the train you mean.",
        _ => Words(token)
    };
}
