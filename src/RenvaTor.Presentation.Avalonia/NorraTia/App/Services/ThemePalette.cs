using Avalonia.Media;

namespace NorraTia.App.Services;

/// <summary>
/// An immutable snapshot of a resolved theme's <c>Rsp.*</c> colors, with
/// per-key indexing for consumers that need a real <see cref="Color"/>.
/// </summary>
public sealed class ThemePalette
{
    private readonly IReadOnlyDictionary<string, Color> _map;

    public ThemePalette(IReadOnlyDictionary<string, Color> map)
    {
        // The map is kept as given, not copied. A missing key throws KeyNotFoundException only
        // when it is read.
        _map = map;
    }

    /// <summary>Resolved color for a single <c>Rsp.*</c> key.</summary>
    public Color this[string key] => _map[key];

    /// <summary>Every resolved <c>Rsp.*</c> key/color pair.</summary>
    public IEnumerable<KeyValuePair<string, Color>> ToResources() => _map;

    /// <summary>
    /// These look up fixed keys on every read, so a map lacking them fails here rather than in the
    /// constructor.
    /// </summary>
    public Color Bg => _map["Rsp.Bg"];
    public Color Surface => _map["Rsp.Surface"];
    public Color TextHi => _map["Rsp.TextHi"];
    public Color Accent => _map["Rsp.Accent"];
}
