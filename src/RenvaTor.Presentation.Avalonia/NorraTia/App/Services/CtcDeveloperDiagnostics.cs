namespace NorraTia.App.Services;

/// <summary>
/// Whether the CTC faces show developer telemetry, switched on by setting an
/// environment variable to <c>1</c>.
/// </summary>
public static class CtcDeveloperDiagnostics
{
    public const string EnvironmentVariableName = "RAILCMD_DEV_CTC_DIAGNOSTICS";

    /// <summary>
    /// <paramref name="environmentReader"/> reads the variable, and defaults to the
    /// process environment. A reader that fails leaves telemetry off.
    /// </summary>
    public static bool ShowTelemetry(Func<string, string?>? environmentReader = null)
    {
        // A delegate can be passed in so the switch can be read without touching the process
        // environment.
        var read = environmentReader ?? Environment.GetEnvironmentVariable;

        string? value;
        try
        {
            value = read(EnvironmentVariableName);
        }
        catch
        {
            // Any failure while reading, of whatever kind, is treated as the switch being off
            // instead of stopping the face.
            return false;
        }

        // Only "1" after trimming turns it on, so "true", "yes" or "01" leave telemetry off.
        return string.Equals(value?.Trim(), "1", StringComparison.Ordinal);
    }
}
