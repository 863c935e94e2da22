namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Conversions between the block-native measurement units the PC client works in (display preference,
/// block record wire values) and the Arduino firmware's canonical centimetres.
/// </summary>
public static class BlockLengthUnits
{
    public const string DefaultUnit = "Inches";

    /// <summary>Centimetres per one unit of the named block-native measurement unit; 1.0 for Centimeters/
    /// ModelCm (identity), and the Inches factor for a missing or unrecognized name.</summary>
    private static double CentimetresPerUnit(string? unit)
    {
        // Matching is exact and case-sensitive after trimming, so "inches" or "feet" fall through
        // to the inches factor.
        return (unit ?? DefaultUnit).Trim() switch
        {
            "Centimeters" or "ModelCm" => 1.0,
            "Millimeters" or "ModelMm" => 0.1,
            "Feet" => 30.48,
            "Meters" => 100.0,
            _ => 2.54,
        };
    }

    /// <summary>
    /// True only for the prototype-scale units (Scale Feet, Prototype Feet, Prototype Meters), which have no
    /// honest, global conversion — the factor depends on the layout's configured scale. Callers must not
    /// convert such values.
    /// </summary>
    public static bool IsScaleOrPrototype(string? unit)
    {
        var trimmed = unit?.Trim();
        // This matching is case-sensitive too, so "scalefeet" is not treated as scale and would be
        // converted as inches.
        return trimmed is "ScaleFeet" or "PrototypeFeet" or "PrototypeMeters";
    }

    /// <summary>Short abbreviation for the named block-native unit (e.g. "in");
    /// unrecognized names fall back to the default (Inches) rather than raw text, consistent with
    /// <see cref="CentimetresPerUnit"/>.</summary>
    public static string Abbreviation(string? unit)
    {
        return (unit ?? DefaultUnit).Trim() switch
        {
            "Centimeters" or "ModelCm" => "cm",
            "Millimeters" or "ModelMm" => "mm",
            "Feet" => "ft",
            "Meters" => "m",
            _ => "in",
        };
    }

    public static double? ToCentimetres(double? value, string? unit)
    {
        // No check is made for finite or positive values here; NaN and negative numbers pass
        // straight through.
        return value is { } v ? v * CentimetresPerUnit(unit) : null;
    }

    public static double? ToMillimetres(double? value, string? unit)
    {
        return value is { } v ? v * CentimetresPerUnit(unit) * 10.0 : null;
    }

    /// <summary>Converts a canonical centimetre value for display in the named block-native unit (for the read banner etc.).</summary>
    public static double? FromCentimetres(double? centimetres, string? unit)
    {
        // Dividing by the unit factor reverses ToCentimetres, for example 254 cm shown in Inches
        // gives 100.
        return centimetres is { } v ? v / CentimetresPerUnit(unit) : null;
    }

    /// <summary>True when both values are absent, or both present and equal to within 0.0001 — used to detect
    /// an unsaved unit switch against the currently loaded block record.</summary>
    public static bool Equivalent(double? left, double? right)
    {
        // The tolerance is absolute, so two values within 0.0001 of each other are treated as
        // equal whatever unit they are in.
        return left is null && right is null
            ? true
            : left is not null && right is not null && Math.Abs(left.Value - right.Value) < 0.0001;
    }
}
