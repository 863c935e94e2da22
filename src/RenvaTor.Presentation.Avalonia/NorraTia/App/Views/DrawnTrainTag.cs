namespace NorraTia.App.Views;

/// <summary>One train tag laid out for drawing — immutable, testable.</summary>
/// <param name="Placement">The engine's placement (text, tooltip, dock, book).</param>
/// <param name="Center">The tag's center, surface coordinates.</param>
/// <param name="Length">Along-rail length in pixels (generous room for the text).</param>
/// <param name="Thickness">Across-rail thickness in pixels.</param>
/// <param name="TextAngle">Degrees; 0 = the number reads east.</param>
/// <param name="ArrowAngle">
/// Null = no arrow; otherwise the angle the arrow points along.
/// </param>
/// <param name="FontSize">Pixels — the renderer scales this by the viewport's zoom.</param>
/// <param name="ShownText">
/// The text drawn on the tag; null = <see cref="global::RenvaTor.Presentation.Placement.TrainTagPlacement.Text"/>.
/// </param>
/// <param name="BorderColor">
/// The tag's border colour; null = the default tag colour.
/// </param>
public sealed record DrawnTrainTag(
    global::RenvaTor.Presentation.Placement.TrainTagPlacement Placement,
    Avalonia.Point Center,
    double Length,
    double Thickness,
    double TextAngle,
    double? ArrowAngle,
    double FontSize,
    string? ShownText = null,
    string? BorderColor = null)
{
    /// <summary>The text the tag draws — the engine's, or <see cref="ShownText"/> when set.</summary>
    public string Shown => ShownText ?? Placement.Text;

    /// <summary>
    /// The style the renderer draws the tag's arrow mark in.
    /// </summary>
    public NorraTia.RenvaTor.Rendering.TrainTagArrowStyle ArrowStyle { get; init; }

    /// <summary>The per-end mark pair for this tag — the renderer
    /// draws each end's mark from the engine's shared end order, so drawing
    /// and geometry can't disagree about which end is which.</summary>
    public NorraTia.RenvaTor.Rendering.TrainTagMarkEnds EngineMarks { get; init; }

    /// <summary>
    /// The tag's internal slot layout along its long axis — named slots the
    /// renderer draws from. Computed, not stored, from the shared geometry.
    /// </summary>
    public NorraTia.RenvaTor.Rendering.TrainTagSlots Slots
        => NorraTia.RenvaTor.Rendering.TrainTagGeometry.Slots(
            Length, Thickness, ArrowStyle, ArrowEnd, EngineMarks);

    /// <summary>Tooltip text, passed through from the placement.</summary>
    public string Tooltip => Placement.Tooltip;

    /// <summary>
    /// TextAngle is in degrees and counterclockwise as seen on screen, so 90 makes Along point up,
    /// toward negative Y.
    /// </summary>
    private double Radians => TextAngle * System.Math.PI / 180;

    /// <summary>Unit vector along the tag's length (toward the text's reading direction).</summary>
    public Avalonia.Vector Along => new(System.Math.Cos(Radians), -System.Math.Sin(Radians));

    /// <summary>
    /// Which end carries the arrow, as resolved by the shared tag geometry
    /// from the text angle and the arrow angle.
    /// </summary>
    public int ArrowEnd => NorraTia.RenvaTor.Rendering.TrainTagGeometry.ArrowEnd(TextAngle, ArrowAngle);

    /// <summary>
    /// The arrow marker's center: along the tag's axis at the arrow slot's
    /// offset, or null when the tag has no arrow or the slot layout gives none.
    /// </summary>
    public Avalonia.Point? ArrowCenter =>
        ArrowAngle is not null && Slots.ArrowOffset is { } offset ? Center + Along * offset : (Avalonia.Point?)null;

    /// <summary>
    /// The center of one end's per-end mark (+ when <paramref name="end"/> &gt; 0,
    /// else −), or null when that end carries none.
    /// </summary>
    public Avalonia.Point? MarkCenter(int end) =>
        (end > 0 ? Slots.PlusMarkOffset : Slots.MinusMarkOffset) is { } offset
            ? Center + Along * offset
            : (Avalonia.Point?)null;

    /// <summary>True when <paramref name="point"/> falls inside the tag (oriented-rect test).</summary>
    public bool Contains(Avalonia.Point point)
    {
        // Both hit tests use screen axes where Y grows downward, which is why Along negates the
        // sine.
        var relative = point - Center;
        var radians = Radians;
        // This projects onto the Along axis (cos, -sin), so a point one pixel ahead in reading
        // direction gives along = 1 at any angle.
        var along = relative.X * System.Math.Cos(radians) - relative.Y * System.Math.Sin(radians);
        // This projects onto the perpendicular (sin, cos). The sign doesn't matter because only
        // its magnitude is compared.
        var across = relative.X * System.Math.Sin(radians) + relative.Y * System.Math.Cos(radians);
        // The edges count as inside. A zero Length or Thickness still matches points lying exactly
        // on the axis.
        return System.Math.Abs(along) <= Length / 2 && System.Math.Abs(across) <= Thickness / 2;
    }

    /// <summary>
    /// The tag's axis-aligned bounding rect — a wide-phase bound only, never
    /// used for hit testing (that is the oriented <see cref="Contains"/>).
    /// </summary>
    public Avalonia.Rect Bounds
    {
        get
        {
            // Absolute values keep the box the same for angles that differ by 180 degrees and keep
            // width and height from going negative in any quadrant.
            var cos = System.Math.Abs(System.Math.Cos(Radians));
            var sin = System.Math.Abs(System.Math.Sin(Radians));
            // For example, Length 60, Thickness 20 at 30 degrees gives width 60·0.866 + 20·0.5 ≈
            // 62 and height 60·0.5 + 20·0.866 ≈ 47.3.
            var width = Length * cos + Thickness * sin;
            var height = Length * sin + Thickness * cos;
            // The box is centred on Center, so it holds all four corners of the rotated tag
            // exactly.
            return new Avalonia.Rect(Center.X - width / 2, Center.Y - height / 2, width, height);
        }
    }
}
