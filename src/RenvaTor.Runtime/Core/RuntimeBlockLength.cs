using System;
using System.Text.Json;

namespace RenvaTor.Runtime.Core;

/// <summary>
/// Reads authored physical block, foul and train lengths and normalises them
/// to millimetres, within the stored-measurement bound.
/// </summary>
internal static class RuntimeBlockLength
{
    internal const string InvalidReason = "native_physical_block_length_invalid";

    private const string LengthMmKey = "lengthMm";
    private const string TotalLengthKey = "totalLength";
    private const string LengthUnitKey = "lengthUnit";
    private const string LengthCmKey = "lengthCm";

    /// <summary>
    /// One million millimetres, one kilometre; every returned length is checked against it.
    /// </summary>
    private const double MaximumStoredMm = 1e6;

    /// <summary>
    /// Returns the canonical authored millimetres when present; otherwise the
    /// legacy length resolved from its unit; null when none is authored, and an
    /// invalid reason for a malformed or out-of-range attempt.
    /// </summary>
    internal static (double? Millimetres, string InvalidReason) Authored(JsonElement source)
    {
        if (source.ValueKind != JsonValueKind.Object)
        {
            // A non-object means nothing was authored, not that something is malformed.
            return (null, null);
        }

        var canonical = RuntimeDefinitionJson.Field(source, LengthMmKey);
        // Once lengthMm is present, it alone decides. An explicit null means no length, and the
        // legacy fields are not read.
        if (canonical.ValueKind != JsonValueKind.Undefined)
        {
            if (canonical.ValueKind == JsonValueKind.Null)
            {
                return (null, null);
            }

            // Zero, negative, non-numeric, non-finite and over-bound values are all reported as
            // invalid.
            double? exactMm = Usable(canonical, millimetresPerUnit: 1d);
            return exactMm is not { } authored
                ? (null, InvalidReason)
                : (NorraTia.Domain.RenvaTor.ConfigJson.BlockLengthRule.Decide(
                        true, authored, null, null, null),
                    null);
        }

        var length = RuntimeDefinitionJson.Field(source, LengthCmKey);
        double? magnitude = null;
        if (length.ValueKind is not (JsonValueKind.Undefined or JsonValueKind.Null))
        {
            // Scaled by 10 only for the bound: 100000 cm passes as 1,000,000 mm, while 100001 cm
            // is invalid. The unscaled centimetre value is what gets passed on.
            if (Usable(length, millimetresPerUnit: 10d) is not { } authoredMagnitude)
            {
                return (null, InvalidReason);
            }

            magnitude = authoredMagnitude;
        }

        double? legacyMm = NorraTia.Domain.RenvaTor.ConfigJson.BlockLengthRule.Decide(
            false,
            null,
            Number(RuntimeDefinitionJson.Field(source, TotalLengthKey)),
            Text(RuntimeDefinitionJson.Field(source, LengthUnitKey)),
            magnitude);
        // totalLength and lengthUnit are not checked earlier, so the resolved result is bounded
        // here. A null result means not authored and carries no reason.
        return legacyMm is > MaximumStoredMm
            ? (null, InvalidReason)
            : (legacyMm, null);
    }

    /// <summary>
    /// The optional foul length at one end (1 or 2) of the block, in millimetres.
    /// </summary>
    internal static double? FoulMm(JsonElement source, int end)
    {
        // Any end other than 1 or 2 gives null.
        if (source.ValueKind != JsonValueKind.Object || end is not (1 or 2))
        {
            return null;
        }

        var field = RuntimeDefinitionJson.Field(source, end == 1 ? "foulLengthEnd1Mm" : "foulLengthEnd2Mm");
        // Presence tests only for Undefined, so an explicit null counts as authored with no
        // number. An out-of-range foul length becomes null with no invalid reason.
        return NorraTia.Domain.RenvaTor.ConfigJson.BlockLengthRule.Decide(
            field.ValueKind != JsonValueKind.Undefined,
            Number(field),
            Number(RuntimeDefinitionJson.Field(source, end == 1 ? "foulLengthEndA" : "foulLengthEndB")),
            Text(RuntimeDefinitionJson.Field(source, LengthUnitKey)),
            null) is { } foul and <= MaximumStoredMm
            ? foul
            : null;
    }

    /// <summary>
    /// The normalized maximum length of one train, in millimetres. The authored
    /// field is in centimetres.
    /// </summary>
    internal static double? MaximumTrainLengthMm(JsonElement source)
    {
        return source.ValueKind == JsonValueKind.Object
            && NorraTia.Domain.RenvaTor.ConfigJson.BlockLengthRule.MaximumTrainLengthMm(
                Number(RuntimeDefinitionJson.Field(source, "maximumTrainLengthCm"))) is { } mm
            && mm <= MaximumStoredMm
            ? mm
            : null;
    }

    private static double? Number(JsonElement value)
    {
        // Strings, booleans and non-finite numbers are treated as absent.
        return value.ValueKind == JsonValueKind.Number && value.TryGetDouble(out double number) && double.IsFinite(number)
            ? number
            : null;
    }

    private static string Text(JsonElement value)
    {
        return value.ValueKind == JsonValueKind.String ? value.GetString() : null;
    }

    private static double? Usable(JsonElement value, double millimetresPerUnit)
    {
        // Returns the value in its own unit; the factor is used only to compare it with the
        // millimetre bound.
        return Number(value) is { } raw && raw > 0 && raw * millimetresPerUnit
                <= MaximumStoredMm
            ? raw
            : null;
    }
}
