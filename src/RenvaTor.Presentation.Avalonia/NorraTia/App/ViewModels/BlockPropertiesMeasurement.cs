using NorraTia.Domain.RenvaTor.ConfigJson;
using System;
using System.Text.Json.Nodes;

namespace NorraTia.App.ViewModels;

/// <summary>A block's measured real length, as the property sheet tells the operator about it,
/// in the project's own length unit.</summary>
internal static class BlockPropertiesMeasurement
{
    /// <summary>Who measured it, when, and how it came in, for showing the operator what the
    /// length they are reading is worth. Null when there is no measurement to describe.</summary>
    internal static string? Describe(JsonObject config, string lengthUnit)
    {
        ArgumentNullException.ThrowIfNull(config);
        string json;
        // A configuration that cannot be serialized gets no description rather than an error.
        try { json = config.ToJsonString(); }
        catch (Exception ex) when (ex is InvalidOperationException or System.Text.Json.JsonException) { return null; }

        var measured = BlockTrackMetadata.Read(json).MeasuredLength;
        if (measured is null)
        {
            return null;
        }

        var unit = string.IsNullOrWhiteSpace(lengthUnit) ? "Inches" : lengthUnit;
        // Millimetres are turned into centimetres before conversion, so 1234 mm is 123.4 cm. With
        // no converted value, the raw millimetres are shown.
        var displayed = BlockLengthUnits.FromCentimetres(measured.LengthMm / 10d, unit);
        var text = "Measured " + (displayed is { } value
            ? value.ToString("0.#", System.Globalization.CultureInfo.InvariantCulture) + " " + Abbreviation(unit)
            : measured.LengthMm.ToString(System.Globalization.CultureInfo.InvariantCulture) + " mm");
        if (measured.MeasuredAtUtc != default)
        {
            // Local times are converted to UTC. UTC and unspecified times are shown as stored and
            // labelled UTC.
            text += " on " + (measured.MeasuredAtUtc.Kind != DateTimeKind.Local
                ? measured.MeasuredAtUtc : measured.MeasuredAtUtc.ToUniversalTime())
                .ToString("d MMM yyyy HH:mm", System.Globalization.CultureInfo.InvariantCulture) + " UTC";
        }
        if (!string.IsNullOrWhiteSpace(measured.MeasuredByName)) { text += " by " + measured.MeasuredByName.Trim(); }
        // A named device takes precedence over the desktop source, and the source must match
        // "desktop" exactly.
        if (!string.IsNullOrWhiteSpace(measured.Device)) { text += " on " + measured.Device.Trim(); }
        else if (string.Equals(measured.Source, "desktop", StringComparison.Ordinal)) { text += " in RenvaTor"; }
        return text + ". It is used instead of the typed length.";
    }

    private static string Abbreviation(string unit) => unit switch
    {
        "Inches" => "in", "Centimeters" => "cm", "Millimeters" => "mm", "Feet" => "ft", "Meters" => "m", _ => "in",
    };
}
