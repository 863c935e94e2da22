using System.Globalization;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The train tag's geometry as pure functions (STATION-GEOMETRY-0002 §5), so
/// every renderer asks the same calculation rather than recomputing it.
/// </summary>
public static partial class TrainTagGeometry
{
    /// <summary>
    /// The eight headings in screen space, y down the page: 0 at three o'clock,
    /// each step 45 degrees and counter-clockwise on screen.
    /// </summary>
    public static IReadOnlyList<string> Directions { get; } =
    [
        "right", "up-right", "up", "up-left", "left", "down-left", "down", "down-right",
    ];

    /// <summary>The fill colour of the tag, the color token the lib draws for it.</summary>
    public const string PlateFill = "#0A0F1E";

    /// <summary>The ink colour of the tag text, the color token the lib draws it in.</summary>
    public const string Ink = "#FFF8EB";

    /// <summary>The accent colour, for the border and the stock marks.</summary>
    public const string Accent = "#E8B04B";

    /// <summary>The border colour when the tag's block is occupied.</summary>
    public const string OccupiedBorder = "#FFC0C0";

    /// <summary>The border colour when the tag's block is reserved.</summary>
    public const string ReservedBorder = "#fbbf24";

    /// <summary>The opacity of a tail car's marks: a tail is still there, and still counted.</summary>
    public const double TailOpacity = 0.7;

    /// <summary>The smallest the lib lets the text fall before it truncates (design-reference A3).</summary>
    public const double MinimumFontSize = 11.0;

    /// <summary>The ellipsis a truncated text ends with.</summary>
    public const string Ellipsis = "…";

    /// <summary>The direction of a train running forward.</summary>
    public const string MotionForward = "forward";

    /// <summary>The direction of a train running in reverse.</summary>
    public const string MotionReverse = "reverse";

    /// <summary>A stopped train, whose arrow shows the way its front is facing.</summary>
    public const string MotionStopped = "stopped";

    /// <summary>An engine at the front of the train.</summary>
    public const string EnginesFront = "front";

    /// <summary>An engine at the rear of the train.</summary>
    public const string EnginesRear = "rear";

    /// <summary>A lashup with an engine at each end.</summary>
    public const string EnginesBoth = "both";

    /// <summary>An engine in the middle of the train.</summary>
    public const string EnginesMiddle = "middle";

    /// <summary>The reverse-first marker's letter.</summary>
    public const string ReverseLetter = "R";

    /// <summary>The R slot's own line length over the unit (§5.1).</summary>
    public const double ReverseLetterSlotUnits = 0.55;

    /// <summary>One mark slot's line length over the unit (§10).</summary>
    public const double MarkSlotUnits = 0.9;

    /// <summary>The gap between the letter's glyph ink and the mark, as a share of the unit.</summary>
    public const double MarkEndPadUnits = 0.12;

    /// <summary>
    /// The heading's angle in screen space: east 0, each step 45 degrees
    /// and counter-clockwise on screen. Null for no heading.
    /// </summary>
    public static double? DirectionAngle(string? direction)
    {
        // A null heading has no angle, and any string that is not one of the eight falls through
        // to null below.
        if (direction == null)
        {
            return null;
        }

        // The position in Directions sets the angle, so reordering the list turns every heading;
        // "up" at index 2 gives 90.
        for (var i = 0; i < Directions.Count; i++)
        {
            if (string.Equals(Directions[i], direction, StringComparison.Ordinal))
            {
                return i * 45.0;
            }
        }

        return null;
    }

    /// <summary>
    /// The text's angle: the train's axis normalized into [-90, 90) degrees, so
    /// the text always reads along its line and never upside down (§5.2).
    /// </summary>
    public static double TextAngle(double axisDegrees)
    {
        // NaN or an infinity would survive the remainder as NaN, so such an axis reads level.
        if (!double.IsFinite(axisDegrees))
        {
            return 0.0;
        }

        // The C# remainder keeps the dividend's sign: -30 % 360 is -30, and adding 360 gives 330.
        var angle = axisDegrees % 360.0;
        if (angle < 0.0)
        {
            angle += 360.0;
        }

        // Now [0, 360): shift into [-180, 180).
        if (angle >= 180.0)
        {
            // For example, 270 becomes -90, which already lies in [-90, 90) and stays.
            angle -= 360.0;
        }

        // Now [-180, 180): shift into [-90, 90).
        if (angle >= 90.0)
        {
            // A half turn keeps the same line but flips the reading side: 135 becomes -45, and
            // exactly 90 becomes -90.
            angle -= 180.0;
        }
        else if (angle < -90.0)
        {
            // For example, -135 becomes 45.
            angle += 180.0;
        }

        // -0.0 compares equal to 0.0, so this returns positive zero and the angle never prints as
        // "-0".
        return angle == 0.0 ? 0.0 : angle; // -0 reads as 0
    }

    /// <summary>
    /// Whether the text at this angle would read upside down. Exactly ±90 is level.
    /// </summary>
    public static bool ReadsUpsideDown(double textAngle) =>
        Math.Cos(textAngle * Math.PI / 180.0) < -1e-9;

    /// <summary>
    /// The geometry's axis angle (§5.3): a wider footprint is level, a taller one
    /// upright, and a square one takes the bearing of its heading, level where
    /// there is none.
    /// </summary>
    public static double AxisAngle(int widthCells, int heightCells, string? direction)
    {
        // A square footprint, where width equals height, falls past both tests to its heading.
        if (widthCells > heightCells)
        {
            return 0.0;
        }

        if (heightCells > widthCells)
        {
            return 90.0;
        }

        // An unknown or missing heading on a square footprint reads level.
        return DirectionAngle(direction) ?? 0.0;
    }

    /// <summary>
    /// The text the tag draws: the telegraph symbol where the file writes one,
    /// the name otherwise.
    /// </summary>
    public static string Text(string name, string? symbol) =>
        string.IsNullOrWhiteSpace(symbol) ? name : symbol!;

    /// <summary>
    /// The end of the text's axis the motion arrow sits at: -1 when the arrow
    /// points against the text's reading direction, +1 otherwise (§5.4).
    /// </summary>
    public static int ArrowEnd(double textAngle, double? arrowAngle)
    {
        // The arrow turns only when it points more than 90 degrees away from the text; a
        // perpendicular arrow keeps +1. Text 0 with arrow 180 gives -1.
        if (arrowAngle is { } arrow && Math.Cos((arrow - textAngle) * Math.PI / 180.0) < -1e-9)
        {
            return -1;
        }

        return 1;
    }

    /// <summary>
    /// The thickness both the plate's metrics and the text's preferred size take:
    /// half the footprint's cell, within [14,44] device pixels, and never more
    /// than the mark slot's share of the cell (§10). Zero for a cell that is not
    /// a positive finite size.
    /// </summary>
    public static double Thickness(double cellSize) =>
        !double.IsFinite(cellSize) || cellSize <= 0.0
            ? 0.0
            : Math.Min(Math.Clamp(cellSize * 0.5, 14.0, 44.0), cellSize * MarkSlotUnits);

    /// <summary>The text's preferred size: 60 % of the thickness.</summary>
    public static double PreferredFontSize(double thickness) => thickness * 0.6;

    /// <summary>
    /// The plate's length for the placed rectangle: the largest the plate can be
    /// at this angle and thickness without leaving the footprint along either
    /// axis, less the margin.
    /// </summary>
    public static double PlateLength(
        double footprintWidth,
        double footprintHeight,
        double textAngle,
        double thickness,
        double margin)
    {
        // A plate of length L and thickness T at this angle spans L*|cos| + T*|sin| across and
        // L*|sin| + T*|cos| down; each bound below solves one of these for L.
        var radians = textAngle * Math.PI / 180.0;
        var axisX = Math.Abs(Math.Cos(radians));
        var axisY = Math.Abs(Math.Sin(radians));
        var length = double.PositiveInfinity;
        // A near-zero component is skipped to avoid dividing by zero, so level text is bounded by
        // the width alone.
        if (axisX > 1e-9)
        {
            // At 45 degrees in a 100 by 100 footprint with thickness 20, the bound is (100 -
            // 14.14) / 0.707, about 121.4.
            length = Math.Min(length, (footprintWidth - (thickness * axisY)) / axisX);
        }

        if (axisY > 1e-9)
        {
            length = Math.Min(length, (footprintHeight - (thickness * axisX)) / axisY);
        }

        // A NaN angle fails both tests and leaves the length infinite, so the plate gets length 0.
        if (!double.IsFinite(length))
        {
            return 0.0;
        }

        // A negative margin counts as none, and the result is never negative.
        return Math.Max(0.0, length - Math.Max(0.0, margin));
    }

    /// <summary>
    /// The width the text may use: the plate less the arrow's slot and a
    /// half-thickness pad. Zero is a plate too narrow for any text (§6).
    /// </summary>
    public static double TextRoom(double length, double thickness, bool hasArrow) =>
        Math.Max(0.0, length - ArrowSlot(thickness, hasArrow) - (thickness * 0.5));

    /// <summary>The space the arrow's end takes: a thickness where an arrow is drawn, 30 % of it otherwise.</summary>
    public static double ArrowSlot(double thickness, bool hasArrow) =>
        hasArrow ? thickness : thickness * 0.3;

    /// <summary>
    /// The text's measured fit: the preferred size when the text fits the room,
    /// otherwise the size that scales the text to the room if that is not below
    /// the floor (§6). Failing that, the text is cut by graphemes from the end
    /// and takes a trailing ellipsis at the floor size, else the ellipsis alone,
    /// else nothing.
    /// </summary>
    public static TrainTagFit Fit(string text, double room, double preferredFontSize, Func<string, double, double> measure)
    {
        // Both arguments are required; an empty text returns at once without calling measure.
        ArgumentNullException.ThrowIfNull(text);
        ArgumentNullException.ThrowIfNull(measure);
        if (text.Length == 0)
        {
            return new TrainTagFit(text, preferredFontSize, false);
        }

        // A negative room counts as zero room.
        room = Math.Max(0.0, room);
        var width = measure(text, preferredFontSize);
        if (width <= room + 1e-9)
        {
            return new TrainTagFit(text, preferredFontSize, false);
        }

        // The floor is never above the preferred size, so a small preferred size is not raised to
        // 11.
        var floor = Math.Min(preferredFontSize, MinimumFontSize);
        // Scaling assumes the width grows in proportion to the size, and the re-measure below
        // checks that the scaled text really fits.
        var scaled = width > 0.0 ? preferredFontSize * room / width : preferredFontSize;
        if (scaled >= floor && measure(text, scaled) <= room + 1e-9)
        {
            return new TrainTagFit(text, scaled, false);
        }

        // These are the start indices of the text elements. Cutting at elements[keep] keeps
        // exactly keep elements and never splits a combined character.
        var elements = StringInfo.ParseCombiningCharacters(text);
        // The loop drops at least one element and keeps at least one before it tries the ellipsis
        // alone.
        for (var keep = elements.Length - 1; keep >= 1; keep--)
        {
            // Trailing whitespace is trimmed so the ellipsis follows a glyph rather than a gap.
            var cut = text[..elements[keep]].TrimEnd() + Ellipsis;
            if (measure(cut, floor) <= room + 1e-9)
            {
                return new TrainTagFit(cut, floor, true);
            }
        }

        // When even the ellipsis does not fit, the result is an empty string that is still marked
        // truncated.
        return measure(Ellipsis, floor) <= room + 1e-9
            ? new TrainTagFit(Ellipsis, floor, true)
            : new TrainTagFit(string.Empty, floor, true);
    }

    /// <summary>
    /// A stand-in for the lib's typeface measurement: the advance of the text at a
    /// per-glyph factor of its size, so a text fit is one statement about the
    /// formula rather than about a font each renderer could pick.
    /// </summary>
    public static double EstimateTextWidth(string text, double fontSize)
    {
        ArgumentNullException.ThrowIfNull(text);
        var widths = 0.0;
        var iterator = StringInfo.GetTextElementEnumerator(text);
        while (iterator.MoveNext())
        {
            // Only the first char of each element picks the factor; a surrogate pair matches none
            // of the lists and takes 0.64.
            var glyph = ((string)iterator.Current)[0];
            widths += glyph switch
            {
                ' ' => 0.30,
                '.' or ',' or ':' or ';' or '!' or '|' or '\'' or '(' or ')' or '/' or '-' or 'I' or 'i' or 'j' or 'l' or 't' or 'f' or 'r' => 0.36,
                'M' or 'W' or 'm' or 'w' or '@' or '#' or '%' or '&' => 0.94,
                _ when char.IsDigit(glyph) => 0.60,
                _ when char.IsUpper(glyph) => 0.76,
                _ => 0.64,
            };
        }

        // For example, "Ab" at size 10 is (0.76 + 0.64) * 10 = 14.
        return widths * fontSize;
    }

    /// <summary>True when the motion is one of the contract's three.</summary>
    public static bool IsMotion(string? motion) =>
        motion == MotionForward || motion == MotionReverse || motion == MotionStopped;

    /// <summary>True when the train's engine area is one of the contract's four.</summary>
    public static bool IsEngines(string? engines) =>
        engines == EnginesFront || engines == EnginesRear || engines == EnginesBoth || engines == EnginesMiddle;

    /// <summary>
    /// The heading four steps around from this one (the same heading reversed),
    /// or null when the heading reads as nothing.
    /// </summary>
    public static string? OppositeDirection(string? direction)
    {
        var angle = DirectionAngle(direction);
        if (angle == null)
        {
            return null;
        }

        // Four steps of 45 degrees is a half turn, taken modulo 8: "up-left" at index 3 gives
        // "down-right" at index 7.
        return Directions[((int)Math.Round(angle.Value / 45.0) + 4) % 8];
    }

    /// <summary>True for one of the eight <see cref="Directions"/>, compared exactly.</summary>
    public static bool IsDirection(string? direction)
        => direction is not null && Directions.Contains(direction, StringComparer.Ordinal);

    /// <summary>
    /// The motion arrow the tag carries (§5.4): forward is a solid triangle,
    /// reverse a hollow one, and stopped, unknown motion or no direction carry
    /// nothing.
    /// </summary>
    public static TrainTagArrowStyle ArrowStyle(string? motion, string? direction)
    {
        // Without a valid heading there is no arrow, whatever the motion.
        if (!IsDirection(direction))
        {
            return TrainTagArrowStyle.None;
        }

        return motion switch
        {
            MotionForward => TrainTagArrowStyle.Solid,
            MotionReverse => TrainTagArrowStyle.Hollow,
            _ => TrainTagArrowStyle.None,
        };
    }

    /// <summary>
    /// Where the locomotive marks sit (§5.4): at the engine end, on the positive
    /// side when the front runs toward text right and on the negative side
    /// otherwise. A front heading transverse to the text, an unknown front or an
    /// engine in the middle draws no marks.
    /// </summary>
    public static TrainTagMarkEnds EngineMarkEnds(double textAngle, string? frontDirection, string? engines)
    {
        // A middle engine or an unknown engine value draws no marks, like an unknown front.
        if (DirectionAngle(frontDirection) is not { } front || engines is not (EnginesFront or EnginesRear or EnginesBoth))
        {
            return TrainTagMarkEnds.None;
        }

        // The cosine of the front relative to the text axis: a positive value means the front
        // points toward the text's positive end.
        var along = Math.Cos((front - textAngle) * Math.PI / 180.0);
        if (Math.Abs(along) < 1e-9)
        {
            return TrainTagMarkEnds.None;
        }

        // The default arm is EnginesRear, which puts its mark at the end away from the front.
        var frontEnd = along > 0.0;
        return engines switch
        {
            EnginesBoth => new TrainTagMarkEnds(true, true),
            EnginesFront => new TrainTagMarkEnds(frontEnd, !frontEnd),
            _ => new TrainTagMarkEnds(!frontEnd, frontEnd),
        };
    }

    /// <summary>A coordinate as SVG prints it: invariant, never exponential, an integer without a point, -0 read as 0.</summary>
    public static string PathNumber(double value)
    {
        // "0.###" rounds to three decimals, so -0.0001 prints as "-0" before the check below maps
        // it to "0".
        var text = value.ToString("0.###", CultureInfo.InvariantCulture);
        return text == "-0" ? "0" : text;
    }

    /// <summary>
    /// The solid triangle's four vertices, local and unrotated: apex at +0.3 of
    /// the unit on the text's positive axis, the two corners behind it and the
    /// closing notch between them (§5.4).
    /// </summary>
    public static string ArrowPath(double unit)
    {
        // With unit 10 the apex is at 3, the corners at (-2.25, ±2.4) and the notch at -1.05.
        var apex = unit * 0.3;
        return $"M {PathNumber(apex)} 0 L {PathNumber(-apex * 0.75)} {PathNumber(apex * 0.8)} L {PathNumber(-apex * 0.35)} 0 L {PathNumber(-apex * 0.75)} {PathNumber(-apex * 0.8)} Z";
    }

    /// <summary>
    /// One locomotive mark, local and unrotated: the body and its two wheel bars,
    /// scaled by the unit. Facing -1 is the shape mirrored across the vertical.
    /// </summary>
    public static string LocomotivePath(double unit, int facing)
    {
        // Any facing that is not negative, including 0, draws the unmirrored shape.
        var flip = facing < 0 ? -1.0 : 1.0;
        string Vertex((double X, double Y) point, int index) =>
            (index == 0 ? "M " : "L ") + PathNumber(point.X * unit * flip) + " "
            + PathNumber(point.Y * unit);
        string Subpath((double X, double Y)[] points) =>
            string.Join(" ", points.Select(Vertex)) + " Z";

        // Local y runs down the page, so both wheel bars, at 0.22 to 0.28, sit below the body's
        // bottom edge at 0.18.
        var body = new[] { (-0.40, 0.18), (-0.40, -0.26), (-0.12, -0.26), (-0.12, -0.08), (0.26, -0.08), (0.40, 0.06), (0.40, 0.18) };
        var upperBar = new[] { (-0.34, 0.22), (-0.06, 0.22), (-0.06, 0.28), (-0.34, 0.28) };
        var lowerBar = new[] { (0.06, 0.22), (0.34, 0.22), (0.34, 0.28), (0.06, 0.28) };
        return string.Join(" ", body.Select(Vertex)) + " Z " + Subpath(upperBar) + " " + Subpath(lowerBar);
    }

    /// <summary>The reverse-first letter's font size: half a unit (§5.1).</summary>
    public static double ReverseLetterFontSize(double unit) => unit * 0.5;

    /// <summary>The hollow arrow's stroke width: 7 % of the unit, never thinner than one.</summary>
    public static double HollowArrowStroke(double unit) => Math.Max(1.0, unit * 0.07);

    /// <summary>The heading in words, or null when it is not one of the eight.</summary>
    public static string? DirectionWords(string? direction) =>
        direction switch
        {
            "right" => "right",
            "up-right" => "up and right",
            "up" => "up",
            "up-left" => "up and left",
            "left" => "left",
            "down-left" => "down and left",
            "down" => "down",
            "down-right" => "down and right",
            _ => null,
        };

    /// <summary>The end of the tag a heading points to, in words, or null when it is not one of the eight.</summary>
    public static string? EndWords(string? direction) =>
        direction switch
        {
            "right" => "right",
            "up-right" => "upper right",
            "up" => "top",
            "up-left" => "upper left",
            "left" => "left",
            "down-left" => "lower left",
            "down" => "bottom",
            "down-right" => "lower right",
            _ => null,
        };

    /// <summary>The train's motion as a sentence.</summary>
    public static string MotionSentence(string? motion, string? direction, string? frontDirection)
    {
        var words = DirectionWords(direction);
        var heading = words != null ? ", heading " + words : string.Empty;
        switch (motion)
        {
            case MotionForward:
                return "Moving forward" + heading + ".";
            case MotionReverse:
                return "Reversing (shoving or backing)" + heading + ".";
            case MotionStopped:
                var facing = DirectionWords(frontDirection);
                return facing == null ? "Stopped." : "Stopped, facing " + facing + ".";
            default:
                return "Direction unknown.";
        }
    }

    /// <summary>Where the train's engines are, as a sentence.</summary>
    public static string EngineSentence(string? engines, string? frontDirection)
    {
        var frontEnd = EndWords(frontDirection);
        // The rear faces the opposite way from the front, so an unknown front also leaves the rear
        // unknown.
        var rearEnd = EndWords(OppositeDirection(frontDirection));
        return engines switch
        {
            EnginesBoth => "Engines at both ends.",
            EnginesMiddle => "Engine in the middle of the train.",
            EnginesFront => frontEnd != null
                ? "Engine at the " + frontEnd + " end."
                : "Engine at the front; which way the front faces is unknown.",
            EnginesRear => rearEnd != null
                ? "Engine at the " + rearEnd + " end."
                : "Engine at the rear; which way the rear faces is unknown.",
            _ => "Engine position unknown.",
        };
    }

    /// <summary>The border colour of a train tag's plate: the block state's colour where the block is reserved or occupied, the accent otherwise.</summary>
    public static string BorderColor(TrainTagBlockState state, string? blockStateColor = null) =>
        state switch
        {
            TrainTagBlockState.Reserved => string.IsNullOrWhiteSpace(blockStateColor) ? ReservedBorder : blockStateColor!,

            TrainTagBlockState.Occupied => string.IsNullOrWhiteSpace(blockStateColor) ? OccupiedBorder : blockStateColor!,
            _ => Accent,
        };
    /// <summary>
    /// The tag's slots along its long axis, offsets from the centre (+ toward the
    /// text's reading end): the arrow's slot at the arrow end, the reverse letter
    /// inward of it on a reversing tag, each end's locomotive mark inward of what
    /// already stands at that end, and the text in the room left between, a
    /// quarter thickness clear of either side (so with nothing but the arrow the
    /// room is <see cref="TextRoom"/>). The unit is the thickness.
    /// </summary>
    public static TrainTagSlots Slots(
        double length,
        double thickness,
        TrainTagArrowStyle arrowStyle,
        int arrowEnd,
        TrainTagMarkEnds marks)
    {
        var unit = Math.Max(0.0, thickness);
        var half = Math.Max(0.0, length) / 2.0;
        var arrowSign = arrowEnd < 0 ? -1.0 : 1.0;
        var hasArrow = arrowStyle != TrainTagArrowStyle.None;

        // How far in from each end the slots placed so far reach.
        var plusUsed = 0.0;
        var minusUsed = 0.0;
        double Take(double sign, double width)
        {
            var used = sign > 0 ? plusUsed : minusUsed;
            var centre = sign * (half - used - (width / 2.0));
            if (sign > 0) plusUsed += width; else minusUsed += width;
            return centre;
        }

        var arrowSlot = ArrowSlot(unit, hasArrow);
        double? arrowOffset = null;
        if (hasArrow)
        {
            arrowOffset = Take(arrowSign, arrowSlot);
        }
        else
        {
            Take(arrowSign, arrowSlot);
        }

        double? reverseOffset = arrowStyle == TrainTagArrowStyle.Hollow
            ? Take(arrowSign, unit * ReverseLetterSlotUnits)
            : null;

        double? MarkAt(double sign)
        {
            Take(sign, unit * MarkEndPadUnits);
            return Take(sign, unit * MarkSlotUnits);
        }

        double? plusMark = marks.Plus ? MarkAt(1.0) : null;
        double? minusMark = marks.Minus ? MarkAt(-1.0) : null;

        var textPlus = half - plusUsed - (unit * 0.25);
        var textMinus = -half + minusUsed + (unit * 0.25);
        var room = Math.Max(0.0, textPlus - textMinus);
        var textOffset = room > 0.0 ? (textPlus + textMinus) / 2.0 : 0.0;
        return new TrainTagSlots(unit, arrowOffset, reverseOffset, plusMark, minusMark, textOffset, room);
    }
}
