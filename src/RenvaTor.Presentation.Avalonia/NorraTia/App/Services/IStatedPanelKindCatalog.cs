using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.App.Services;

/// <summary>
/// Resolves stated panel kinds keyed by physical panel id from the Studio's bound `stated_panel_assets` for
/// one layout, so a named colour-light kind (≥ 4 aspects) can set the border post-birth without stamping the
/// 2-aspect persisted enum. An unbound or unset panel is omitted, and the board projection then keeps its
/// recorded kind (and its ≥ 4 validation). The absent state (no resolver wired) stays empty, not honest-blocked.
/// </summary>
public interface IStatedPanelKindCatalog
{
    /// <summary>
    /// Lookups must tolerate missing keys: an absent panel id means the board keeps its recorded
    /// kind and ≥ 4 check.
    /// </summary>
    IReadOnlyDictionary<Guid, string> StatedPanelKinds(Guid layoutId);
}
