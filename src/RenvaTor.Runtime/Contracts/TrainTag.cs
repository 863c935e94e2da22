using System;
using System.Collections.Immutable;
using System.Linq;
using System.Text.Json.Serialization;

namespace RenvaTor.Runtime.Contracts;

/// <summary>
/// The train tag observation: one or two marks of marker blocks seen at labelled block ends,
/// optionally with the agent's own motion and engine placement. Immutable; optional fields are
/// omitted from JSON when null.
/// </summary>
public sealed record TrainTagObservation(
    ImmutableArray<TrainTagMark> Marks)
{
    /// <summary>
    /// The record parameter is re-declared as an init property so the array can be replaced with a
    /// with-expression. A default array here fails IsValid.
    /// </summary>
    public ImmutableArray<TrainTagMark> Marks { get; init; } = Marks;

    /// <summary>Direction of travel — one of <see cref="TrainTagProtocol.Forward"/>,
    /// <see cref="TrainTagProtocol.Reverse"/>, <see cref="TrainTagProtocol.Stopped"/>. Optional.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Motion { get; init; }

    /// <summary>Engine placement — one of <see cref="TrainTagProtocol.EnginesFront"/>,
    /// <see cref="TrainTagProtocol.EnginesRear"/>, <see cref="TrainTagProtocol.EnginesBoth"/>,
    /// <see cref="TrainTagProtocol.EnginesMiddle"/>. Optional.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Engines { get; init; }
}

/// <summary>The panel cells seen at one labelled block end.
/// </summary>
public sealed record TrainTagMark(
    string End,
    Guid BlockId,
    ImmutableArray<TrainTagDrawing> Drawings)
{
    /// <summary>The block this mark was seen on.</summary>
    public Guid BlockId { get; init; } = BlockId;

    /// <summary>The travel end word — <see cref="TrainTagProtocol.TowardEnd1"/> or
    /// <see cref="TrainTagProtocol.TowardEnd2"/>. Optional.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? TravelEnd { get; init; }

    /// <summary>The front end word — <see cref="TrainTagProtocol.TowardEnd1"/> or
    /// <see cref="TrainTagProtocol.TowardEnd2"/>. Optional.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? FrontEnd { get; init; }
}

/// <summary>The panel cells of one panel seen in a mark, with their direction words.
/// </summary>
public sealed record TrainTagDrawing(Guid PanelId, ImmutableArray<Guid> CellIds,
    string Direction)
{
    /// <summary>The cell IDs seen on the panel.
    /// </summary>
    public ImmutableArray<Guid> CellIds { get; init; } = CellIds;

    /// <summary>The drawing's direction word, checked by <see cref="BlockEndProtocol.IsDirection"/>.
    /// </summary>
    public string Direction { get; init; } = Direction;

    /// <summary>The drawing's front word, checked by <see cref="BlockEndProtocol.IsDirection"/>.
    /// Optional, omitted from the wire when null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public string? Front { get; init; }
}

/// <summary>Recognized values of the train tag's string fields and its wire-form invariants.
/// </summary>
public static class TrainTagProtocol
{
    /// <summary>The end of the always-present first mark.
    /// </summary>
    public const string Head = "head";

    /// <summary>The end of the optional second mark.
    /// </summary>
    public const string Tail = "tail";

    /// <summary>Maximum drawings one mark may carry.
    /// </summary>
    public const int MaximumDrawings = 16;

    /// <summary>Maximum cells one drawing may contain.
    /// </summary>
    public const int MaximumCellsPerDrawing = 64;

    /// <summary><see cref="TrainTagObservation.Motion"/> values.</summary>
    public const string Forward = "forward";
    /// <summary>
    /// Values match ordinally and case-sensitively through the is-pattern, so "Forward" or
    /// "STOPPED" are rejected.
    /// </summary>
    public const string Reverse = "reverse";
    public const string Stopped = "stopped";

    /// <summary><see cref="TrainTagObservation.Engines"/> values.
    /// </summary>
    public const string EnginesFront = "front";
    /// <summary>
    /// These are separate words from the Motion values even though some text resembles direction
    /// terms. Engines is checked only against this set of four.
    /// </summary>
    public const string EnginesRear = "rear";
    public const string EnginesBoth = "both";
    public const string EnginesMiddle = "middle";

    /// <summary><see cref="TrainTagMark.TravelEnd"/>/<see cref="TrainTagMark.FrontEnd"/> values.
    /// </summary>
    public const string TowardEnd1 = "TowardEnd1";
    /// <summary>
    /// The end words use this exact casing, unlike the lower-case motion and engine words.
    /// IsBlockEnd returns false for null, whereas IsValid allows null ends.
    /// </summary>
    public const string TowardEnd2 = "TowardEnd2";

    /// <summary>True when the end is <see cref="TowardEnd1"/> or <see cref="TowardEnd2"/>.
    /// </summary>
    public static bool IsBlockEnd(string? end) =>
        end is TowardEnd1 or TowardEnd2;

    /// <summary>True when the value is one of <see cref="Forward"/>, <see cref="Reverse"/>, <see cref="Stopped"/>.
    /// </summary>
    public static bool IsMotion(string motion) =>
        motion is Forward or Reverse or Stopped;

    /// <summary>True when the value is one of <see cref="EnginesFront"/>, <see cref="EnginesRear"/>,
    /// <see cref="EnginesBoth"/>, <see cref="EnginesMiddle"/>.
    /// </summary>
    public static bool IsEngines(string engines) =>
        engines is EnginesFront or EnginesRear or EnginesBoth or EnginesMiddle;

    /// <summary>The wire-form invariants; a null tag passes. Motion and engines are known values
    /// when present; there are one or two non-null marks, the first with end <see cref="Head"/>
    /// and a second with end <see cref="Tail"/> on a different block; each mark has a non-empty
    /// block ID, at most <see cref="MaximumDrawings"/> drawings and a known travel and front end
    /// when present; each drawing has a non-empty panel ID, one to
    /// <see cref="MaximumCellsPerDrawing"/> non-empty cell IDs, and known direction and front
    /// words when present.
    /// </summary>
    public static bool IsValid(TrainTagObservation? tag)
    {
        // An absent observation counts as valid, so callers can run this check on optional tags
        // without testing for null first.
        if (tag is null)
        {
            return true;
        }

        // && binds tighter than ||, so each field is checked only when present. A null Motion or
        // Engines passes, and an unknown word in either fails the tag before the marks are
        // examined.
        if (tag.Motion is not null && !IsMotion(tag.Motion) ||
            tag.Engines is not null && !IsEngines(tag.Engines))
        {
            return false;
        }

        // IsDefault is tested first because reading Length on a default ImmutableArray throws.
        // Zero marks, three or more marks, or any null entry all fail here.
        if (tag.Marks.IsDefault || tag.Marks.Length is < 1 or > 2 ||
            tag.Marks.Any(mark => mark is null))
        {
            return false;
        }

        // && binds tighter than ||, so the tail and block checks apply only when there are two
        // marks. For example, head then tail on the same BlockId fails, while a lone head mark
        // passes.
        if (tag.Marks[0].End != Head ||
            tag.Marks.Length == 2 &&
            (tag.Marks[1].End != Tail || tag.Marks[1].BlockId == tag.Marks[0].BlockId))
        {
            return false;
        }

        // Every mark and drawing must pass for the tag to pass. A mark with an empty Drawings
        // array still passes, but a drawing with zero cells fails, as does one with more than 64.
        // Direction and Front words are delegated to BlockEndProtocol.IsDirection, while mark end
        // words use the TowardEnd pair.
        return tag.Marks.All(mark =>
            mark.BlockId != Guid.Empty &&
            !mark.Drawings.IsDefault &&
            mark.Drawings.Length <= MaximumDrawings &&
            mark.TravelEnd is null or (TowardEnd1 or TowardEnd2) &&
            mark.FrontEnd is null or (TowardEnd1 or TowardEnd2) &&
            mark.Drawings.All(drawing =>
                drawing is not null &&
                drawing.PanelId != Guid.Empty &&
                !drawing.CellIds.IsDefault &&
                drawing.CellIds.Length is > 0 and <= MaximumCellsPerDrawing &&
                drawing.CellIds.All(id => id != Guid.Empty) &&
                (drawing.Direction is null || BlockEndProtocol.IsDirection(drawing.Direction)) &&
                (drawing.Front is null || BlockEndProtocol.IsDirection(drawing.Front))));
    }
}
