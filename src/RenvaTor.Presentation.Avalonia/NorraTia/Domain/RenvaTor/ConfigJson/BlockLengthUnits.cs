namespace NorraTia.Domain.RenvaTor.ConfigJson;
#nullable enable

/// <summary>
/// Converts an entered block length, stored with the unit it was entered in, to centimetres or
/// millimetres. Inches use 2.54 cm, Centimeters and ModelCm 1.0, Millimeters and ModelMm 0.1,
/// Feet 30.48 and Meters 100; an unknown or missing unit counts as inches.
/// </summary>
public static class BlockLengthUnits
{
    /// <summary>The unit a length or train entry uses when nothing names one.</summary>
    public const string DefaultUnit = "Inches";

    /// <summary>
    /// Unit names match case-sensitively after trimming, so "feet" falls to the inches default of
    /// 2.54.
    /// </summary>
    private static double CentimetresPerUnit(string? unit) => (unit ?? DefaultUnit).Trim() switch
    {
        "Centimeters" or "ModelCm" => 1.0,
        "Millimeters" or "ModelMm" => 0.1,
        "Feet" => 30.48,
        "Meters" => 100.0,
        _ => 2.54,
    };

    /// <summary>True for scale/prototype entry units, whose values are outside the committed length domain.</summary>
    public static bool IsScaleOrPrototype(string? unit) => unit?.Trim() is "ScaleFeet" or "PrototypeFeet" or "PrototypeMeters";

    /// <summary>The singular unit abbreviation for a block entry unit ("in", "cm", "mm", "ft", "m").</summary>
    public static string Abbreviation(string? unit) => (unit ?? DefaultUnit).Trim() switch
    {
        "Centimeters" or "ModelCm" => "cm",
        "Millimeters" or "ModelMm" => "mm",
        "Feet" => "ft",
        "Meters" => "m",
        _ => "in",
    };

    /// <summary>Converts <paramref name="value"/> in <paramref name="unit"/> to centimetres; null stays null.</summary>
    public static double? ToCentimetres(double? value, string? unit)
        => value is { } number ? number * CentimetresPerUnit(unit) : null;

    /// <summary>Converts <paramref name="value"/> in <paramref name="unit"/> to millimetres; null stays null.</summary>
    public static double? ToMillimetres(double? value, string? unit)
        => value is { } number ? number * CentimetresPerUnit(unit) * 10.0 : null;

    /// <summary>Converts <paramref name="centimetres"/> into the given unit; null stays null.</summary>
    public static double? FromCentimetres(double? centimetres, string? unit)
        => centimetres is { } number ? number / CentimetresPerUnit(unit) : null;

    /// <summary>True when two nullable lengths are the same length (within a 0.0001 tolerance).</summary>
    public static bool Equivalent(double? left, double? right)
        => left is null && right is null || left is { } a && right is { } b && Math.Abs(a - b) < 0.0001;
}
