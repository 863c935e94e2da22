using NorraTia.Domain.Enums.RenvaTor;

namespace NorraTia.Domain.Topology;

/// <summary>
/// An engineering default row for one authored <see cref="OperationalTrackClass"/>.
/// </summary>
/// <param name="MinRadiusMm">Design minimum radius in millimetres.</param>
/// <param name="DefaultFrogNumber">Default crossing frog number.</param>
/// <param name="RoutingWeight">Edge weight for routing.</param>
/// <param name="StrokeWidth">UI stroke width in millimetres.</param>
public sealed record TrackClassDefaultsRecord(
    double MinRadiusMm,
    decimal DefaultFrogNumber,
    double RoutingWeight,
    double StrokeWidth);

/// <summary>
/// Typed lookup of the engineering defaults for each declared
/// <see cref="OperationalTrackClass"/>.
///
/// <para>Every declared class has exactly one row. An unknown token or undeclared value throws
/// rather than falling back to another class's defaults. The table is never modified after
/// construction and is safe for concurrent readers.</para>
/// </summary>
public static class TrackClassDefaults
{
    // Keyed by OperationalTrackClass.ToString() with ordinal-ignore-case lookup. A new declared
    // class requires a new row here and a BlockElementTypeResolver arm.
    /// <summary>
    /// The defaults table, keyed by the authored class's name.
    /// </summary>
    private static readonly Dictionary<string, TrackClassDefaultsRecord> Defaults = new(StringComparer.OrdinalIgnoreCase)
    {
        ["Main"]        = new(MinRadiusMm: 609.6,  DefaultFrogNumber: 6.0m,  RoutingWeight: 1.0,  StrokeWidth: 3.0),
        ["Branch"]      = new(MinRadiusMm: 558.8,  DefaultFrogNumber: 6.0m,  RoutingWeight: 1.5,  StrokeWidth: 2.5),
        ["Siding"]      = new(MinRadiusMm: 457.2,  DefaultFrogNumber: 4.0m,  RoutingWeight: 3.0,  StrokeWidth: 2.0),
        ["Yard"]        = new(MinRadiusMm: 457.2,  DefaultFrogNumber: 4.0m,  RoutingWeight: 5.0,  StrokeWidth: 2.0),
        ["Industry"]    = new(MinRadiusMm: 381.0,  DefaultFrogNumber: 4.0m,  RoutingWeight: 8.0,  StrokeWidth: 1.5),
        // Staging feeds the main line, so its defaults follow main-line geometry.
        ["Staging"]     = new(MinRadiusMm: 558.8,  DefaultFrogNumber: 6.0m,  RoutingWeight: 2.0,  StrokeWidth: 2.5),
        ["Interchange"] = new(MinRadiusMm: 558.8,  DefaultFrogNumber: 6.0m,  RoutingWeight: 2.5,  StrokeWidth: 2.5),
        ["Lead"]        = new(MinRadiusMm: 457.2,  DefaultFrogNumber: 4.0m,  RoutingWeight: 4.0,  StrokeWidth: 2.0),
        ["Runaround"]   = new(MinRadiusMm: 558.8,  DefaultFrogNumber: 6.0m,  RoutingWeight: 3.5,  StrokeWidth: 2.5),
        // Maintenance follows yard defaults.
        ["Maintenance"] = new(MinRadiusMm: 457.2,  DefaultFrogNumber: 4.0m,  RoutingWeight: 5.0,  StrokeWidth: 2.0),
    };

    /// <summary>
    /// The defaults for one authored <see cref="OperationalTrackClass"/>.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="trackClass"/> is not a declared member.
    /// </exception>
    public static TrackClassDefaultsRecord Get(OperationalTrackClass trackClass)
    {
        // Both overloads go through the string path, so one rule decides success. A declared
        // member's name parses back to itself, and the table is keyed by those names. A value cast
        // from outside the enum formats as digits, which parse but fail IsDefined and throw.
        // Example: Staging → "Staging" → radius 558.8 mm, frog 6, routing weight 2.0.
        return Get(trackClass.ToString());
    }

    /// <summary>
    /// String overload — the authored-token entry. An unknown or empty token fails loud rather
    /// than resolving to another class's defaults.
    /// </summary>
    /// <exception cref="ArgumentOutOfRangeException">
    /// <paramref name="trackClass"/> does not parse to a declared member.
    /// </exception>
    public static TrackClassDefaultsRecord Get(string trackClass)
    {
        // The same parser the role resolver uses, including its "Industrial" alias.
        return BlockElementTypeResolver.TryParseTrackClass(trackClass, out OperationalTrackClass parsed)
               && Defaults.TryGetValue(parsed.ToString(), out TrackClassDefaultsRecord? defaults)
            ? defaults
            : throw new ArgumentOutOfRangeException(
                nameof(trackClass), trackClass, "Not a declared OperationalTrackClass. Every declared class has a row in TrackClassDefaults and a theory over the enum holds that true; an undeclared class is not given another class's engineering defaults.");
    }
}
