using System.IO;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Hosting;

/// <summary>
/// What the dispatcher last asked for about its phone throttles, kept in a file of its own.
/// </summary>
/// <remarks>
/// Nothing here stores a generated throttle token; only whether throttles are on, the host and the port.
/// </remarks>
public sealed record PhoneThrottleChoice(bool Enabled, string? Host, int Port)
{
    /// <summary>
    /// Throttles start switched on, with no remembered host, on port 5443.
    /// </summary>
    public static PhoneThrottleChoice Default { get; } = new(Enabled: true, Host: null, Port: 5443);
}

public static class PhoneThrottleChoices
{
    public const string FileName = "phone-throttles.json";

    private const long MaximumFileBytes = 64L * 1024;

    public static void Write(string applicationRoot, PhoneThrottleChoice choice)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationRoot);
        ArgumentNullException.ThrowIfNull(choice);

        // The directory may not exist yet.
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(applicationRoot);
        }
        else
        {
            // The owner-only mode applies only when the directory is created here.
            Directory.CreateDirectory(
                applicationRoot,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        }

        // Lower-case names, for example {"enabled":true,"host":null,"port":5443}.
        var json = JsonSerializer.Serialize(
            new { enabled = choice.Enabled, host = choice.Host, port = choice.Port });
        // Replaces the whole file each time.
        File.WriteAllText(Path.Combine(applicationRoot, FileName), json);
    }

    /// <summary>
    /// The offer this dispatcher's PC would open with, from its remembered choice. <paramref name="preferred"/>
    /// is computed as the call arrives -- this PC's candidates change, and an adapter can go away -- so a
    /// remembered address that no longer answers follows the address this PC answers on now rather than
    /// being frozen. Null when throttles are switched off, when nothing is remembered and nothing is
    /// offered, or when the offer cannot be built from the host and port.
    /// </summary>
    public static PhoneThrottleOffer? ResolveOffer(
        PhoneThrottleChoice choice,
        Func<string, bool> answersOn,
        Func<string?> preferred)
    {
        ArgumentNullException.ThrowIfNull(choice);
        ArgumentNullException.ThrowIfNull(answersOn);
        ArgumentNullException.ThrowIfNull(preferred);
        if (!choice.Enabled)
        {
            return null;
        }

        var remembered = choice.Host;
        var host = remembered is not null && answersOn(remembered) ? remembered : preferred();
        // A host that is null, empty or whitespace gives no offer.
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        try
        {
            return new PhoneThrottleOffer(host, choice.Port);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }
}
