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

    /// <summary>
    /// The remembered choice, or <see cref="PhoneThrottleChoice.Default"/> when nothing is remembered.
    /// Reading never throws on the file: one that is missing, unreadable, larger than 64 KiB or not in the
    /// form <see cref="Write"/> gives reads as the default, so a choice mangled by hand does not stop the
    /// desktop starting.
    /// </summary>
    public static PhoneThrottleChoice Read(string applicationRoot)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(applicationRoot);

        var path = Path.Combine(applicationRoot, FileName);
        try
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > MaximumFileBytes)
            {
                return PhoneThrottleChoice.Default;
            }

            using var document = JsonDocument.Parse(File.ReadAllText(path));
            var root = document.RootElement;
            if (root.ValueKind != JsonValueKind.Object
                || !root.TryGetProperty("enabled", out var enabled)
                || enabled.ValueKind is not (JsonValueKind.True or JsonValueKind.False)
                || !root.TryGetProperty("port", out var port)
                || port.ValueKind != JsonValueKind.Number
                || !port.TryGetInt32(out var number)
                || number is < 1 or > 65535)
            {
                return PhoneThrottleChoice.Default;
            }

            // A missing or null host is no remembered host; any other kind than a string is a mangled file.
            string? host = null;
            if (root.TryGetProperty("host", out var named) && named.ValueKind != JsonValueKind.Null)
            {
                if (named.ValueKind != JsonValueKind.String)
                {
                    return PhoneThrottleChoice.Default;
                }

                host = named.GetString();
            }

            return new PhoneThrottleChoice(enabled.GetBoolean(), string.IsNullOrWhiteSpace(host) ? null : host, number);
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or JsonException)
        {
            return PhoneThrottleChoice.Default;
        }
    }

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
