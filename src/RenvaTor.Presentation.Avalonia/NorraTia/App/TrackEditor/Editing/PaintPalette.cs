using NorraTia.Application.RenvaTor.Painting;

namespace NorraTia.App.TrackEditor.Editing;

/// <summary>
/// Which coverage brush is "in the hand" - the one a click in the 3D viewport stamps
/// with. Pick a shape from the palette, then paint it onto the lot. The palette starts
/// with no brush selected; a brush is selected by id, by instance or by stepping, and
/// <see cref="Disarm"/> puts it down again.
///
/// This is a leaf: it has no notion of docks or the viewport. The dock draws one
/// toggle button per brush and binds <see cref="Selected"/>/<see cref="Select(string)"/>.
/// </summary>
public sealed class PaintPalette
{
    private readonly List<PaintBrush> _brushes;

    /// <exception cref="ArgumentNullException">A brush list is required.</exception>
    /// <exception cref="ArgumentException">Two brushes share an id. The id is the identity a
    /// brush is keyed on, so a duplicate is a configuration error.</exception>
    public PaintPalette(IEnumerable<PaintBrush> brushes)
    {
        ArgumentNullException.ThrowIfNull(brushes);
        // Copied once here; the brush set never changes after construction, so lookups and
        // stepping see the same order for the palette's lifetime.
        _brushes = brushes.ToList();

        // Ordinal grouping finds the first id that occurs more than once; an empty list has no
        // groups and passes.
        IGrouping<string, PaintBrush>? duplicate = _brushes
            .GroupBy(b => b.Id, StringComparer.Ordinal)
            .FirstOrDefault(g => g.Count() > 1);
        if (duplicate != null)
        {
            throw new ArgumentException(
                $"Two brushes share the id '{duplicate.Key}'. A brush id identifies one brush.",
                nameof(brushes));
        }
    }

    /// <summary>
    /// Exposed as read-only so the dock can draw buttons in palette order without being able to add
    /// a second brush with an existing id.
    /// </summary>
    public IReadOnlyList<PaintBrush> Brushes => _brushes;

    /// <summary>
    /// The brush a click will stamp with, or <c>null</c> while nothing is selected.
    /// </summary>
    public PaintBrush? Selected { get; private set; }

    /// <summary>
    /// <c>true</c> while a brush is selected. An empty palette is never armed.
    /// </summary>
    public bool IsArmed => Selected != null;

    /// <summary>
    /// Selects the brush with this id, as a click on its palette button does. Returns
    /// <c>false</c> and changes nothing when no brush has that id.
    /// </summary>
    public bool Select(string id)
    {
        // A null id selects nothing and keeps the current brush, matching the no-match result
        // below.
        if (id == null)
        {
            return false;
        }

        // Ordinal match, the same comparer the constructor uses for its duplicate check, so ids
        // differing only in case are two brushes.
        PaintBrush? brush = _brushes.FirstOrDefault(b => string.Equals(b.Id, id, StringComparison.Ordinal));
        if (brush == null)
        {
            return false;
        }

        // Re-selecting the brush already in the hand is allowed and still returns true.
        Selected = brush;
        return true;
    }

    /// <summary>
    /// Selects this brush instance. Returns <c>false</c> for a brush the palette does not
    /// carry - selection is by id, not by ordinal position.
    /// </summary>
    public bool Select(PaintBrush? brush) => brush != null && Select(brush.Id);

    /// <summary>
    /// Puts the brush in the hand away - no brush is active, however many brushes the
    /// palette carries. Clears <see cref="Selected"/>, so a single-brush palette disarms
    /// where <see cref="Step"/> would re-select the same brush.
    /// </summary>
    public void Disarm() => Selected = null;

    /// <summary>
    /// Moves the selection forward one brush. Returns <c>false</c> when no brush could be
    /// selected.
    /// </summary>
    public bool SelectNext() => Step(+1);

    /// <summary>
    /// Moves the selection back one brush. Returns <c>false</c> when no brush could be
    /// selected.
    /// </summary>
    public bool SelectPrevious() => Step(-1);

    /// <summary>
    /// Moves <paramref name="delta"/> brushes from the active one; the target is worked out
    /// by the shared brush-selection helper. Returns <c>false</c> when it yields no brush.
    /// </summary>
    public bool Step(int delta)
    {
        string? id = NorraTia.RenvaTor.Rendering.PaintBrushSelection.Step(_brushes, Selected?.Id, delta);
        // Step only hands back an id; selecting goes through Select(string), so a null or unknown
        // id leaves the current brush in place and returns false.
        return id != null && Select(id);
    }
}
