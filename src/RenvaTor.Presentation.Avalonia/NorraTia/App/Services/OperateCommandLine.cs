namespace NorraTia.App.Services;

/// <summary>
/// The Operate console's command line: a command family and the headline
/// text shown for it.
/// </summary>
public sealed class OperateCommandLine
{
    /// <summary>
    /// Private, so every instance comes from a factory that fixes its family.
    /// </summary>
    private OperateCommandLine(OperateCommandFamily family, string headline)
    {
        // A null headline throws, but an empty string is accepted.
        ArgumentNullException.ThrowIfNull(headline);
        Family = family;
        Headline = headline;
    }

    public OperateCommandFamily Family { get; }

    /// <summary>
    /// The command-line subject text.
    /// </summary>
    public string Headline { get; }

    public static OperateCommandLine EmergencyStop(string headline) =>
        new(OperateCommandFamily.EmergencyStop, headline);

    public static OperateCommandLine TrainControl(string headline) =>
        new(OperateCommandFamily.TrainControl, headline);

    public static OperateCommandLine Turnout(string headline) =>
        new(OperateCommandFamily.Turnout, headline);

    public static OperateCommandLine MovableDevice(string headline) =>
        new(OperateCommandFamily.MovableDevice, headline);
}
