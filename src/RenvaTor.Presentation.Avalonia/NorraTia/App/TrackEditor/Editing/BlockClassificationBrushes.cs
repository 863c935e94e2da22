using NorraTia.Application.RenvaTor.Painting;
using NorraTia.Domain.Topology;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>The block brushes: one per operational track class, then the brush that clears a block's class.</summary>
public static class BlockClassificationBrushes
{
    private const string ClassPrefix = "block-class-";

    /// <summary>The id of the brush that clears a block's class.</summary>
    public const string ClearId = "block-class-clear";

    private static readonly IReadOnlyDictionary<OperationalTrackClass, string> Colors = new Dictionary<OperationalTrackClass, string>
    {
        [OperationalTrackClass.Main] = "#E8C547",
        [OperationalTrackClass.Branch] = "#D98E3A",
        [OperationalTrackClass.Siding] = "#6FB35B",
        [OperationalTrackClass.Yard] = "#4F8FD6",
        [OperationalTrackClass.Industry] = "#A46BC7",
        [OperationalTrackClass.Staging] = "#5DB8B2",
        [OperationalTrackClass.Interchange] = "#C75B7A",
        [OperationalTrackClass.Lead] = "#8FA3B8",
        [OperationalTrackClass.Runaround] = "#B9A36B",
        [OperationalTrackClass.Maintenance] = "#8A8A8A",
    };

    /// <summary>Every block brush, in palette order.</summary>
    public static IReadOnlyList<PaintBrush> All { get; } =
        Enum.GetValues<OperationalTrackClass>()
            .Select(c => new PaintBrush(
                ClassPrefix + c.ToString().ToLowerInvariant(),
                Spoken(c),
                $"Paint a block as {Spoken(c).ToLowerInvariant()}.",
                PaintBrushKind.Paint,
                Colors.TryGetValue(c, out var color) ? color : "#CCCCCC"))
            .Append(new PaintBrush(ClearId, "Clear class", "Clear a block's track class.", PaintBrushKind.Erase, "#FFFFFF", 1d, true))
            .ToList();

    /// <summary>The class a brush paints; null for the clearing brush or a brush that is not a block brush.</summary>
    public static OperationalTrackClass? ClassOf(PaintBrush brush) =>
        brush.Kind == PaintBrushKind.Paint
        && brush.Id.StartsWith(ClassPrefix, StringComparison.Ordinal)
        && Enum.TryParse<OperationalTrackClass>(brush.Id[ClassPrefix.Length..], true, out var trackClass)
            ? trackClass
            : null;

    /// <summary>The class as the operator says it, e.g. "Yard Track".</summary>
    public static string Spoken(OperationalTrackClass trackClass) => trackClass + " Track";
}
