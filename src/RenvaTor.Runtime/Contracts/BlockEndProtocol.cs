/*
 * Holds the wire strings and limits for the blocksView projection: eight direction tokens, the
 * refusal codes and numeric size caps. Directions gathers the eight tokens into one ordered list,
 * and IsDirection tests a token against that list.
 */
namespace RenvaTor.Runtime.Contracts;

using System.Collections.Immutable;

/// <summary>
/// Wire vocabulary for the blocksView projection: the fixed CLOCK-FACE direction tokens, the refusal codes,
/// and the size limits.
/// </summary>
public static class BlockEndProtocol
{
    /// <summary>
    /// The eight tokens run counter-clockwise starting from Right, and Directions lists them in
    /// this same order.
    /// </summary>
    public const string Right = "right";
    public const string UpRight = "up-right";
    public const string Up = "up";
    public const string UpLeft = "up-left";
    public const string Left = "left";
    public const string DownLeft = "down-left";
    public const string Down = "down";
    public const string DownRight = "down-right";

    /// <summary>The fixed CLOCK-FACE direction tokens.</summary>
    public static IReadOnlyList<string> Directions { get; } = [Right, UpRight, Up, UpLeft, Left, DownLeft, Down, DownRight];

    public const string EndNotDrawn = "block_end_not_drawn";
    public const string DirectionShared = "block_end_direction_shared";
    public const string DrawingNotTwoEnded = "block_end_drawing_not_two_ended";
    public const string NoDrawing = "block_end_no_drawing";
    public const string FacingAmbiguous = "block_end_facing_ambiguous";
    public const string NotOrdered = "block_end_not_ordered";
    public const string SelfLoop = "block_end_self_loop";
    public const string Unlabelled = "block_end_unlabelled";
    public const string MovableDevice = "block_end_movable_device";
    public const string TooManyEnds = "block_end_too_many";

    public const int MaximumEnds = 16;
    public const int MaximumDrawings = 64;
    public const int MaximumCellsPerDrawing = 256;
    public const int MaximumNameLength = 240;

    /// <summary>
    /// A null token gives false before Contains is reached. Matching is exact and case-sensitive,
    /// so "Right" or " up" is not a direction.
    /// </summary>
    public static bool IsDirection(string token) => token is not null && Directions.Contains(token);
}
