namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// Decides the maximum-train-length block value (millimetres) for one
/// external-configuration read:
///
/// <list type="number">
/// <item>If the payload explicitly states the native block (<see cref="MaximumTrainLengthKey"/>), that value
///       wins and the legacy tail is ignored.</item>
/// <item>Otherwise, if the legacy tail carries a total in a unit we can honestly convert
///       (Inches/Centimeters/Millimeters/Feet/Meters), that total is converted from its unit.</item>
/// <item>A scale/prototype tail unit is never converted; see <see cref="BlockLengthUnits.IsScaleOrPrototype"/>.</item>
/// <item>Failing both, the retired <c>maximum_train_length_centimeters</c> block's value (canonical centimetres)
///       is used, if present.</item>
/// </list>
/// Missing, non-finite or non-positive values yield <c>null</c>.
/// </summary>
public static class BlockLengthRule
{
    public const string MaximumTrainLengthKey = "maximumTrainLengthCm";

    /// <param name="stated">Whether the payload explicitly contains the NorraTia-owned native block.</param>
    /// <param name="statedMm">The native block's explicit value, if stated.</param>
    /// <param name="legacyTotal">The (possibly null) value of <c>MaximumTrainLengthKey</c> read from the
    /// block's legacy human/scale/prototype tail.</param>
    /// <param name="legacyUnit">The (possibly null) display name of that legacy tail's unit.</param>
    /// <param name="legacyCentimetres">The retired flat <c>maximum_train_length_centimeters</c> block's
    /// canonical-cm value, if present.</param>
    public static double? Decide(
        bool stated,
        double? statedMm,
        double? legacyTotal,
        string? legacyUnit,
        double? legacyCentimetres
    )
    {
        if (stated)
        {
            // When the native block is stated, an invalid value gives null and the legacy sources
            // are not tried as a fallback.
            return statedMm is { } v && double.IsFinite(v) && v > 0 ? v : null;
        }

        // A scale or prototype unit skips straight to the retired centimetre block, for example 40
        // ScaleFeet with 120 cm stored gives 1200 mm.
        if (legacyTotal is { } total && double.IsFinite(total) && total > 0 && !BlockLengthUnits.IsScaleOrPrototype(legacyUnit))
        {
            // An unrecognised or null unit is converted as inches, for example 50 with no unit
            // gives 50 × 2.54 × 10 = 1270 mm.
            return BlockLengthUnits.ToMillimetres(total, legacyUnit);
        }

        // The retired block holds centimetres, for example 120 cm gives 1200 mm.
        return legacyCentimetres is { } centimetres && double.IsFinite(centimetres) && centimetres > 0
            ? centimetres * 10.0
            : null;
    }

    /// <summary>
    /// Converts a stored canonical centimetre value to millimetres; <c>null</c> when the value is absent,
    /// not finite or not positive.
    /// </summary>
    public static double? MaximumTrainLengthMm(double? storedCentimetres) =>
        storedCentimetres is { } v && double.IsFinite(v) && v > 0 ? v * 10.0 : null;
}
