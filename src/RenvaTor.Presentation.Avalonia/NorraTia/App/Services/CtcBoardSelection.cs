namespace NorraTia.App.Services;

/// <summary>
/// Decides which of a document set's panels is a board that drives traffic.
/// A panel's stated kind decides first. Without one, the panel's name and size decide.
/// </summary>
public static class CtcBoardSelection
{
    public const string CtcKind = "Ctc";
    public const string LayoutKind = "Layout";

    /// <summary>
    /// Keep the boards a picker offers, and only those. When none is identifiable it
    /// keeps every panel, so a hand-authored file still opens.
    /// </summary>
    public static IReadOnlyList<NorraTia.App.TrackEditor.Model.EditorPanelModel> Offer(
        IReadOnlyList<NorraTia.App.TrackEditor.Model.EditorPanelModel> panels,
        IReadOnlyDictionary<Guid, string> statedKinds)
    {
        ArgumentNullException.ThrowIfNull(panels);

        // Each panel's stated kind is looked up once and passed in, so an explicit kind always
        // outranks the name and size fallback.
        var boards = panels.Where(panel => IsBoard(panel, StatedKind(panel, statedKinds))).ToList();
        // An empty result would leave the picker with nothing, so a copy of the whole set is
        // returned instead; an empty input gives an empty list.
        return boards.Count > 0 ? boards : panels.ToList();
    }

    /// <summary>The panel's stated kind, or null when it declared none.</summary>
    public static string? StatedKind(
        NorraTia.App.TrackEditor.Model.EditorPanelModel panel,
        IReadOnlyDictionary<Guid, string> statedKinds)
    {
        ArgumentNullException.ThrowIfNull(panel);

        // A missing or empty id can't key a stated kind, so such a panel falls back to name and
        // size.
        if (statedKinds is null || panel.PanelId is not { } id || id == Guid.Empty)
        {
            return null;
        }

        // A blank kind counts as undeclared, and a padded one such as " Ctc " still matches after
        // the trim.
        return statedKinds.TryGetValue(id, out var kind) && !string.IsNullOrWhiteSpace(kind)
            ? kind.Trim()
            : null;
    }

    private static bool IsBoard(NorraTia.App.TrackEditor.Model.EditorPanelModel panel, string? stated)
    {
        if (Is(stated, CtcKind))
        {
            return true;
        }

        // A stated Layout kind rules the panel out even when its name contains CTC.
        if (Is(stated, LayoutKind))
        {
            return false;
        }

        // Without a stated kind, a panel named for CTC or one no taller than five rows is a board.
        return panel.Name.Contains("CTC", StringComparison.OrdinalIgnoreCase) || panel.Rows <= 5;
    }

    /// <summary>
    /// A null stated kind equals neither constant, so it reaches the name and size test.
    /// </summary>
    private static bool Is(string? stated, string kind) =>
        string.Equals(stated, kind, StringComparison.OrdinalIgnoreCase);
}
