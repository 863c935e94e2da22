/*
 * Checks civil speed observations and renders them as status text. CivilSpeedValidation decides
 * whether an observation is well formed, with physical and simulation variants that also restrict
 * where the current speed came from, and CivilSpeedText builds a summary line and a detail block
 * from the same fields. A null observation validates as true and reads as unavailable.
 */
using System;
using System.Globalization;
using System.Linq;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Accounts;

/// <summary>Strict observations and text for civil driving speed.</summary>
public static class CivilSpeedValidation
{
    /// <summary>
    /// Any provenance but "simulation" passes, including none.
    /// </summary>
    public static bool ValidPhysical(CivilSpeedObservation? value) =>
        Valid(value) && value?.CurrentSpeedProvenance != "simulation";

    /// <summary>
    /// Motion-model and sensor readings are refused here.
    /// </summary>
    public static bool ValidSimulation(CivilSpeedObservation? value) =>
        Valid(value) &&
        value?.CurrentSpeedProvenance is null or "simulation";

    public static bool Valid(CivilSpeedObservation? value)
    {
        if (value is null)
            return true;
        // Rejects a negative ceiling or speed, a ceiling on an unmatched rule, an unknown match
        // with no reason, a digest that is not 64 hex characters, and an empty limiting element
        // id. It also rejects a provenance without a speed, and a speed whose provenance is
        // missing or outside the three known values.
        if (value.MaximumSpeedMph is < 0 ||
            value.MaximumSpeedMph is not null && value.Matched == false ||
            value.Matched is null && value.Reason is null ||
            value.Reason is not null && !PhysicalStartupValidation.ValidReason(value.Reason) ||
            !Text(value.SourceKind, 128) ||
            value.SourceDigest is not null && (value.SourceDigest.Length != 64 ||
                !value.SourceDigest.All(Uri.IsHexDigit)) ||
            value.LimitingElementId == Guid.Empty ||
            value.LimitingElementName is not null && !Text(value.LimitingElementName,
                512) ||
            value.CurrentSpeedMph is null && value.CurrentSpeedProvenance is not null ||
            value.CurrentSpeedMph is < 0 ||
            value.CurrentSpeedMph is not null && value.CurrentSpeedProvenance is not
                "physical-model" and not "sensor-measurement" and
                not "simulation") return false;
        // Citations must be an initialized array of at most 256 entries, each non-empty trimmed
        // text of up to 4096 characters.
        return !value.SourceCitations.IsDefault && value.SourceCitations.Length <=
            256 && value.SourceCitations.All(citation =>
                Text(citation, 4096));
    }

    private static bool Text(string? value, int maximum) =>
        value is not null && value.Length > 0 && value.Length <= maximum && value == value.Trim() &&
        !value.Any(char.IsControl);
}

/// <summary>Presentation text for a matching-rule civil speed evaluation.</summary>
public static class CivilSpeedText
{
    /// <summary>
    /// Null is checked first, then an unknown match, then a ceiling, so a missing match result wins
    /// over any ceiling value.
    /// </summary>
    public static string Summary(CivilSpeedObservation? value) =>
        value is null
            ? "Civil speed rule evidence is unavailable."
        : value.Matched is null
            ? "Civil speed rules need attention. Positive movement is held."
            : value.MaximumSpeedMph is { } limit
                ? $"Civil speed ceiling: {Number(limit)} scale mph."
                : "No civil speed ceiling applies from this rule evaluation.";

    public static string Details(CivilSpeedObservation? value)
    {
        if (value is null)
            return "";
        var current = value.CurrentSpeedMph is { } speed
            ? value.CurrentSpeedProvenance switch
            {
                "physical-model" => $"Current estimated speed: {Number(speed)} scale mph, from the motion model.",
                "sensor-measurement" => $"Current measured speed: {Number(speed)} scale mph.",
                "simulation" => $"Current simulated speed: {Number(speed)} scale mph.",
                _ => "Current speed evidence is unavailable.",
            }
            : "Current speed is unknown.";
        // A name is preferred over the id, and the line is left out when neither is set.
        var element = value.LimitingElementName is { } name ? $"Limiting section: {name}.\n"
            : value.LimitingElementId is { } identifier ? $"Limiting section: {identifier:D}.\n"
            : "";
        var citations = value.SourceCitations.IsDefaultOrEmpty
            ? "No matched source citation is available."
            : string.Join("\n", value.SourceCitations);
        var reason = value.Reason is not null ? $"\nReason: {value.Reason}." : "";
        return $"{element}{current}\n{citations}{reason}\nOther movement rules and physical limits still apply.";
    }

    /// <summary>
    /// Gives up to three decimals with no trailing zeros and a dot separator: 12.500 gives "12.5"
    /// and 10 gives "10".
    /// </summary>
    private static string Number(decimal value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}
