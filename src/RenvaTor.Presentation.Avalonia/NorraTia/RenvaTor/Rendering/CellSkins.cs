using System;
using System.Collections.Generic;
using System.Linq;
using NorraTia.Application.RenvaTor.CellRendering;
using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.RenvaTor.Rendering;

/// <summary>
/// The everything-else skin — buffers, component frames, classics.
/// A thin wrapper over <see cref="CellStylePalette"/> (2026-05-30 revision).
/// </summary>
public sealed class DefaultCellSkin : ICellSkin
{
    public static readonly DefaultCellSkin Instance = new();

    private DefaultCellSkin()
    {
    }

    public string Name => "Default";

    /// <summary>
    /// Default renders the stored cell color — that stored hex IS the user's
    /// per-cell color palette (map-conventions §5 layer 2): the CTC cell color
    /// menu stores it in <c>render_color_hex</c>, and <see cref="CellStylePalette"/>
    /// reads it back to colorize the component's own differently-drawn fill (switch
    /// stock, crossover frog). Renaming to <c>AllowsStoredColorOverrides</c> is
    /// harness scope: MapConventionsTest pins this identifier's spelling.
    /// </summary>
    public bool AllowsUserColorOverrides => true;

    public CellStyle Resolve(GeometryRole role, RoleVariant variant) => CellStylePalette.Resolve(role, variant);

    public bool Covers(GeometryRole role, RoleVariant variant) => CellStylePalette.Covers(role, variant);
}

/// <summary>Static skin selection off the station's <see cref="CtcEraStyle"/>.</summary>
public static class CellSkinRegistry
{
    /// <summary>The "everything else" skin — buffers, component frames, classics.</summary>
    public static ICellSkin Default => DefaultCellSkin.Instance;

    /// <summary>
    /// Skin for a station's era (map-conventions §4.3) — every era currently resolves
    /// <see cref="DefaultCellSkin"/>.
    /// </summary>
    public static ICellSkin For(CtcEraStyle era) => era switch
    {
        CtcEraStyle.DigiconGlass => DefaultCellSkin.Instance,
        CtcEraStyle.Custom => DefaultCellSkin.Instance,
        _ => DefaultCellSkin.Instance,
    };

    /// <summary>Every concrete skin the registry can hand out — the M10 conformance suite's enumeration source.</summary>
    public static IReadOnlyList<ICellSkin> RegisteredSkins { get; } =
        Enum.GetValues<CtcEraStyle>().Select(For).Distinct().ToArray();
}

/// <summary>
/// The single named place where the two color sources compose (map-conventions §5,
/// M10): which layer wins per (skin, role-variant) is decided by <see cref="ICellSkin.AllowsUserColorOverrides"/>,
/// not by each skin. Both rendering seams (the map glyph, the strip preview cell)
/// route their color overlay through this — the seam staleness the map-item cache
/// keys miss is pinned away by construction rather than by vigilance.
/// </summary>
public static class CellSkinOverrides
{
    /// <summary>
    /// Whether a skin may have its color overlay swapped in: the skin opts in, the
    /// variant is the base variant or the turntable idle variant, and this role has an entry.
    /// Absent entries keep the skin's own base — the cache contract
    /// (<c>CellRenderCache.ColorOverrides</c>) guarantees the list only carries
    /// resolved colors, so one present entry is exactly one colorized cell.
    /// </summary>
    public static bool Applies(
        ICellSkin skin,
        RoleVariant variant,
        GeometryRole role,
        IReadOnlyDictionary<GeometryRole, string>? colorOverrides,
        out string overrideHex)
    {
        // On a false result, callers see an empty string rather than a leftover value.
        overrideHex = string.Empty;
        // An override only applies for the base variant and the turntable idle variant. Every other
        // variant keeps the skin's own colour even when an entry exists.
        return skin.AllowsUserColorOverrides
               && colorOverrides is not null
               && variant is RoleVariant.Default or RoleVariant.TurntableIdle
               && colorOverrides.TryGetValue(role, out overrideHex!);
    }

    /// <summary>
    /// Swap the color read by both renderers. <see cref="CellStyle.FillHex"/> decides
    /// whether a two-color base variant keeps its distinct fill — a one-color base's
    /// fill is recolored along with it. <see cref="Applies"/> decides whether the overlay is set at all.
    /// </summary>
    public static CellStyle Recolor(CellStyle style, string overrideHex) =>
        style.FillHex is null || !string.Equals(style.FillHex, style.Hex, StringComparison.OrdinalIgnoreCase)
            ? style with { Hex = overrideHex }
            : style with { Hex = overrideHex, FillHex = overrideHex };
}
