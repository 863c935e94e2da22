using System.Globalization;

namespace NorraTia.App.ViewModels;

/// <summary>Measured lengths in the words the stop-geometry editor shows, for example "200 mm".</summary>
public static class MeasurementText
{
    /// <summary>A length in millimetres, rounded to a tenth and without trailing zeros.</summary>
    public static string Millimetres(double value) =>
        value.ToString("0.#", CultureInfo.CurrentCulture) + " mm";
}
