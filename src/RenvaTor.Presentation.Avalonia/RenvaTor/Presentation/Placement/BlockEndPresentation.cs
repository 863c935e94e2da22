using RenvaTor.Runtime.Contracts;
using System.Collections.Immutable;

namespace RenvaTor.Presentation.Placement;

/// <summary>
/// How a communicator shows the ends of a track block, shared save for its pixels.
///
/// Everything that decides what is SHOWN -- the arrows, the words an arrow stands for, the
/// railroad's name for a compass point, and what a refusal means to a person -- lives here, in
/// one place every surface reads.
///
/// An arrow is drawn for exactly one roll-up direction. An end whose direction is not a roll-up
/// direction is shown in words instead.
/// </summary>
public static class BlockEndLabels
{
    /// <summary>
    /// The protocol's eight roll-up directions as drawn glyphs, indexed by the protocol order
    /// (right, up‑right, … down‑right), counter-clockwise on screen from screen-east.
    /// </summary>
    private static readonly string[] Arrows =
    [
        "→", "↗", "↑", "↖", "←", "↙", "↓", "↘",
    ];

    /// <summary>
    /// Words and Compass must stay in the same order as Arrows and the protocol directions, since
    /// one sector index reads all three.
    /// </summary>
    private static readonly string[] Words =
    [
        "right", "up-right", "up", "up-left", "left", "down-left", "down", "down-right",
    ];

    /// <summary>
    /// Compass names for the same eight sectors, in protocol order, shown inside
    /// <i>"Railroad {0}"</i>.
    /// </summary>
    private static readonly string[] Compass =
    [
        "East", "Northeast", "North", "Northwest", "West", "Southwest", "South", "Southeast",
    ];

    /// <summary>There is no bounding rectangle, so no ends, and nothing to choose.</summary>
    public const string Unavailable = "Facing directions are not available for this block, " +
                                      "so a train cannot be placed from this diagram.";

    /// <summary>A block with no connected track has no end, and so nothing to face.</summary>
    public const string NoEnds = "This block has no connected track, so it has no end for a " +
                                 "train to face.";

    public const string NoSelectableEnd =
        "No end of this block can be chosen here. The reason is shown on each choice.";

    public const string NamedEndsHint =
        "An end this drawing does not show is named by the track it leads to.";

    /// <summary>
    /// The arrow for a roll-up direction, or <see cref="string.Empty"/> when the end has none.
    /// </summary>
    public static string Arrow(string? direction) =>
        Sector(direction) is { } sector ? Arrows[sector] : string.Empty;

    /// <summary>The words an arrow stands for. Null when the end has no roll-up direction.</summary>
    public static string? ScreenWords(string? direction) =>
        Sector(direction) is { } sector ? Words[sector] : null;

    /// <summary>
    /// The railroad's own name for the end's compass point, or null when the mapping does not apply.
    /// </summary>
    public static string? RailroadName(string? direction, RailroadDirectionMapping? mapping)
    {
        if (Sector(direction) is not { } sector)
        {
            return null;
        }

        // Without a valid mapping whose reference is itself one of the eight directions, no
        // railroad name is given.
        if (mapping is null || !mapping.IsValid ||
            Sector(mapping.ReferenceScreenDirection) is not { } reference)
        {
            return null;
        }

        // Sectors are counted from the mapping's reference direction.
        var steps = ((sector - reference) % 8 + 8) % 8;

        return mapping.Pair switch
        {
            RailroadDirectionPair.EastWest => "Railroad " + Compass[steps],
            RailroadDirectionPair.NorthSouth => "Railroad " + Compass[(steps + 2) % 8],
            RailroadDirectionPair.UpDown => steps switch
            {
                0 or 1 or 7 => "Up",
                3 or 4 or 5 => "Down",
                _ => null,
            },
            _ => null,
        };
    }

    /// <summary>
    /// The full direction label: the railroad's name with the drawing's own word beside it,
    /// "Railroad Northeast (up-right)", or the drawing's word alone, capitalised, where the mapping
    /// does not apply.
    /// </summary>
    public static string DirectionLabel(string? direction, RailroadDirectionMapping? mapping)
    {
        // Only the eight protocol directions are accepted; a caller with a named-only end must not
        // call this.
        var words = ScreenWords(direction) ??
                    throw new ArgumentException("Unknown screen direction.", nameof(direction));

        return RailroadName(direction, mapping) is { } name
            ? name + " (" + words + ")"
            : Capitalize(words);
    }

    /// <summary>
    /// Turns the shared projection into one choice model, building the label once.
    ///
    /// It prefers the drawing that contains the panel cell being placed, because that is the
    /// picture the operator is looking at, and otherwise uses the projection's own ends.
    ///
    /// The options run left to right across the screen, then by label, then by edge.
    /// </summary>
    public static BlockEndChoices Choices(BlockEndProjection? projection, Guid panelId, Guid cellId,
        RailroadDirectionMapping? mapping = null)
    {
        if (projection is null)
        {
            return new(Array.Empty<BlockEndOption>(), Unavailable, null);
        }

        // An explicit mapping wins over the one carried by the projection, and is resolved before
        // a whole-block refusal so both paths see the same input.
        var resolved = mapping ?? RailroadDirectionMapping.From(projection.RailroadDirection);

        if (projection.Reason is { } reason)
        {
            // Refused as a whole: there is nothing to choose, and no fallback is offered.
            return new(Array.Empty<BlockEndOption>(), Refusal(reason), null);
        }

        var drawing = projection.Drawings.IsDefaultOrEmpty
            ? null
            : projection.Drawings.FirstOrDefault(row => row.PanelId == panelId && !row.CellIds.IsDefault &&
                                                        row.CellIds.Contains(cellId));

        // A matching drawing's ends replace the projection's ends entirely, even if empty, which
        // then yields NoEnds.
        var ends = drawing?.Ends ?? projection.Ends;
        if (ends.IsDefaultOrEmpty)
        {
            return new(Array.Empty<BlockEndOption>(), NoEnds, null);
        }

        // Order is geometric, so equal-order ends are settled by label and then edge id, keeping
        // the list stable between calls.
        var options = ends.Select(row => Option(row, resolved))
                          .OrderBy(option => option.Order)
                          .ThenBy(option => option.Label, StringComparer.OrdinalIgnoreCase)
                          .ThenBy(option => option.EdgeId)
                          .ToArray();

        var unavailable = options.Any(option => option.IsSelectable) ? null : NoSelectableEnd;
        // An empty arrow marks an end named by its neighbour, which is when the hint applies.
        var hint = options.Any(option => option.Arrow.Length == 0) ? NamedEndsHint : null;

        return new(options, unavailable, hint);
    }

    private static BlockEndOption Option(BlockEndRow row, RailroadDirectionMapping mapping)
    {
        var sector = Sector(row.Direction);
        var label = sector is { } known
            ? DirectionLabel(row.Direction, mapping)
            : row.NeighbourName.Length > 0
                ? "Toward " + row.NeighbourName
                : "Toward an unnamed track";

        return new(
            row.EdgeId,
            row.FacingTowardBlockEnd,
            sector is { } drawn ? Arrows[drawn] : string.Empty,
            label,
            row.Refusal is null,
            row.Refusal is { } token ? Refusal(token) : null,
            Order(sector));
    }

    /// <summary>
    /// The position of an end taken from its arrow's own geometry: left to right across the
    /// screen, the upper of two ends in the same column first, and an arrowless option last.
    /// </summary>
    private static double Order(int? sector) =>
        sector is not { } value
            ? 10
            : (Math.Round(Math.Cos(value * Math.PI / 4), 6) * 2) +
              (Math.Round(-Math.Sin(value * Math.PI / 4), 6) * 0.5);

    private static int? Sector(string? direction)
    {
        if (direction is null)
        {
            return null;
        }

        for (var index = 0; index < BlockEndProtocol.Directions.Count; index++)
        {
            // Ordinal matching: a direction that differs only in case is treated as having no
            // arrow.
            if (string.Equals(BlockEndProtocol.Directions[index], direction, StringComparison.Ordinal))
            {
                return index;
            }
        }

        return null;
    }

    /// <summary>
    /// Assumes a non-empty string, which the Words table always supplies.
    /// </summary>
    private static string Capitalize(string words) =>
        char.ToUpperInvariant(words[0]) + words[1..];

    /// <summary>
    /// Lowercases the first letter for use mid-sentence, so the label reads as part of "Facing …",
    /// while a railroad name ("Railroad …", "Up (…", "Down (…") is left as it is.
    /// </summary>
    private static string Lower(string label) =>
        label.StartsWith("Railroad ", StringComparison.Ordinal) ||
        label.StartsWith("Up (", StringComparison.Ordinal) ||
        label.StartsWith("Down (", StringComparison.Ordinal)
            ? label
            : char.ToLowerInvariant(label[0]) + label[1..];

    /// <summary>
    /// The one selectable choice that commits the stored facing, or null when none or more than
    /// one does.
    /// </summary>
    public static BlockEndOption? ForStoredFacing(BlockEndChoices choices, bool facingTowardBlockEnd)
    {
        ArgumentNullException.ThrowIfNull(choices);
        var matches = choices.Options.Where(option => option.IsSelectable && option.FacingTowardBlockEnd == facingTowardBlockEnd).ToArray();
        // Two selectable options with the same facing are treated as no match, so the caller must
        // ask the operator.
        return matches.Length == 1
            ? matches[0]
            : null;
    }

    public static string FacingSentence(BlockEndOption option)
    {
        ArgumentNullException.ThrowIfNull(option);
        // Labels are never empty, so Lower's first-character access holds.
        return "Facing " + Lower(option.Label);
    }

    public static string Refusal(string token) => token switch
    {
        "block_end_facing_ambiguous" =>
            "This end cannot be told apart from another end of this block, so a train cannot " +
            "be placed facing it.",

        "block_end_not_ordered" =>
            "This end is not one of the two ends the block's first drawing shows, so a train " +
            "cannot be placed facing it from here. Place the train from that drawing.",

        "block_end_self_loop" =>
            "This track leaves and returns to the same block, so it has no end to face.",

        "block_end_unlabelled" =>
            "This end is not drawn here and the track it leads to has no distinct name, so it " +
            "cannot be labelled.",

        "block_end_movable_device" =>
            "This block moves with a turntable or transfer table, so its ends have no fixed " +
            "direction.",

        "block_end_too_many" =>
            "This block has too many ends to show here.",

        _ => "This end cannot be chosen here (" + token + ").",
    };
}

/// <summary>One selectable end of a block, already decided for display.</summary>
/// <param name="Label">
/// The end stated in the railroad's own compass name — "Railroad Northeast (up-right)" — or,
/// where no railroad name applies, the diagram's own word standing alone, and failing that
/// "Toward {destination}".
/// </param>
/// <param name="FacingTowardBlockEnd">
/// What selecting this option commits.
/// </param>
public sealed record BlockEndOption(Guid EdgeId, bool FacingTowardBlockEnd, string Arrow, string Label,
    bool IsSelectable, string? Refusal, double Order);

/// <summary>
/// What a communicator shows for a block's ends: its options, the reason none of them can be
/// chosen, and a hint about ends named by their destination.
/// </summary>
public sealed record BlockEndChoices(IReadOnlyList<BlockEndOption> Options, string? Unavailable,
    string? Hint);
