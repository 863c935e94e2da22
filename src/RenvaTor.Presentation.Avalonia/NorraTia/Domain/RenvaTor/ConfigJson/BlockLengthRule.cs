namespace NorraTia.Domain.RenvaTor.ConfigJson;
#nullable enable

/// <summary>
/// The block-length rule applied at the point a block configuration reaches the editor, and the
/// stated-total-train-length threshold.
/// </summary>
public static class BlockLengthRule
{
    /// <summary>
    /// The key of the one stated-total-train-length threshold, stored in centimetres — deliberately
    /// not "block", because there is exactly one threshold, not one per block.
    /// </summary>
    public const string MaximumTrainLengthKey = "maximumTrainLengthCm";

    /// <summary>
    /// Derives the length of a block in millimetres from its stored fields: a stated length is
    /// used as-is; otherwise a legacy length-plus-unit pair converts exactly; otherwise the last
    /// committed centimetre value; otherwise nothing — an honest blank, never an invented length.
    /// </summary>
    public static double? Decide(
        bool stated, double? statedMm, double? legacyTotal, string? legacyUnit, double? legacyCentimetres)
    {
        // A stated length is used exactly as it stands, in millimetres: a finite positive
        // measurement only - a wire "NaN" must never become a value that later fails the
        // operating validator this rule exists to feed.
        if (stated)
        {
            // The stated flag alone decides: when it is set, a bad stated value gives null and the
            // legacy fields are never consulted.
            return statedMm is { } state && double.IsFinite(state) && state > 0 ? state : null;
        }

        // A pre-unit-choice save: the length-and-unit pair converts exactly, once, to millimetres -
        // scale/prototype choices never become an internal length.
        if (legacyTotal is { } total && total is > 0 and < double.PositiveInfinity && !BlockLengthUnits.IsScaleOrPrototype(legacyUnit))
        {
            // For example, 24 with "Inches" gives 24 × 2.54 × 10 = 609.6 mm; an unknown unit also
            // counts as inches.
            return BlockLengthUnits.ToMillimetres(total, legacyUnit);
        }

        // A committed centimetre value of 61 gives 610 mm; zero, negative, NaN or infinity give
        // null.
        return legacyCentimetres is { } cm && cm is > 0 and < double.PositiveInfinity ? cm * 10.0 : null;
    }

    /// <summary>The maximum train length for operating-authority validation, in mm; null when not stated (or zero).</summary>
    public static double? MaximumTrainLengthMm(double? storedCentimetres)
        => storedCentimetres is { } cm && cm is > 0 and < double.PositiveInfinity
            ? cm * 10.0
            : null;
}
