namespace RenvaTor.Runtime.Core;

/// <summary>
/// A hardware transport could not be opened; Reason is the stable code the connection reports.
/// </summary>
internal sealed class HardwareTransportOpenException : IOException
{
    internal HardwareTransportOpenException(string reason, Exception? inner)
        : base(reason, inner)
    {
        Reason = reason;
    }

    internal string Reason { get; }
}
