/*
 * Validates and builds the command line for launching a runtime process, alongside the endpoint
 * record and the exception used for launch failures. RuntimeProcessLaunch turns the executable and
 * data paths into full paths and checks the caller's prefix arguments against count, length and
 * character limits. It rejects any flag that the launch appends itself. It then adds the data
 * root, port zero, stop-on-stdin-close and optional cloud-origin and phone flags, and checks the
 * combined list again.
 */
using System.Linq;
using System.Text.Json;
using RenvaTor.Runtime.Contracts;

namespace RenvaTor.Presentation.Hosting;

public sealed record RuntimeProcessEndpoint(long Generation, Guid InstanceId, Uri BaseAddress, string Version, int ProcessId, Guid? NodeId = null, Uri? CloudOrigin = null);
public sealed class RuntimeProcessLaunch
{
    /// <summary>
    /// Prefix checks run while each item is read: at most 64 items, each up to 4096 characters,
    /// totalling 16384. The final recheck covers the appended flags too, so 62 prefix items plus
    /// the three fixed flags make 65 and throw. The phone port is formatted with the invariant
    /// culture so the argument does not depend on the locale.
    /// </summary>
    public RuntimeProcessLaunch(string executablePath, IEnumerable<string> prefixArguments, string dataRoot, TimeSpan? startupTimeout = null, TimeSpan? shutdownTimeout = null, RuntimeStartupConfiguration? startupConfiguration = null)
    { ExecutablePath = AbsolutePath(executablePath); DataRoot = AbsolutePath(dataRoot); if (Path.TrimEndingDirectorySeparator(DataRoot) == Path.GetPathRoot(DataRoot)) throw new ArgumentException("A private runtime directory is required.", nameof(dataRoot)); ArgumentNullException.ThrowIfNull(prefixArguments); var local = new List<string>(); var bytes = 0; foreach (var item in prefixArguments) { if (item is null || item.Any(char.IsControl) || item.Length > 4096 || local.Count >= 64 || (bytes += item.Length) > 16 * 1024 || IsOwnedArgument(item)) throw new ArgumentException("Runtime launch arguments exceed the supported bounds.", nameof(prefixArguments)); local.Add(item); } PrefixArguments = local.AsReadOnly(); StartupTimeout = Timeout(startupTimeout ?? TimeSpan.FromSeconds(30)); ShutdownTimeout = Timeout(shutdownTimeout ?? TimeSpan.FromSeconds(5)); StartupConfiguration = startupConfiguration ?? RuntimeStartupConfiguration.Unconfigured; var values = new List<string>(local) { "--data-root=" + DataRoot, "--port=0", "--stop-on-stdin-close" }; var origin = StartupConfiguration.CloudOrigin; if (origin is not null) values.Add("--cloud-origin=" + origin.AbsoluteUri); var phone = StartupConfiguration.PhoneThrottles; if (phone is not null) { values.Add("--phone-host=" + phone.Host); values.Add("--phone-port=" + phone.Port.ToString(System.Globalization.CultureInfo.InvariantCulture)); } if (values.Count > 64 || values.Any(argument => argument.Length > 4096) || values.Sum(argument => argument.Length) > 16384) throw new ArgumentException("Runtime launch arguments exceed the supported bounds.", nameof(prefixArguments)); Arguments = values.AsReadOnly(); }
    internal string ExecutablePath { get; }
    internal IReadOnlyList<string> PrefixArguments { get; }
    internal IReadOnlyList<string> Arguments { get; }
    internal string DataRoot { get; }
    internal TimeSpan StartupTimeout { get; }
    internal TimeSpan ShutdownTimeout { get; }
    internal RuntimeStartupConfiguration StartupConfiguration { get; }
    /// <summary>
    /// Parent folder of the data root, after any trailing separator is removed; for example
    /// "/srv/app/data/" becomes "/srv/app/data", which gives "/srv/app".
    /// </summary>
    public string ApplicationRoot => Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(DataRoot)) ?? throw new InvalidOperationException("The backend root has no containing folder.");
    public PhoneThrottleOffer? PhoneThrottles => StartupConfiguration.PhoneThrottles;
    /// <summary>
    /// Matches both the bare flag and its "name=value" form, using ordinal comparison, so a caller
    /// cannot override these flags.
    /// </summary>
    private static bool IsOwnedArgument(string argument) => argument == "--stop-on-stdin-close" || argument.StartsWith("--stop-on-stdin-close=", StringComparison.Ordinal) || argument == "--data-root" || argument.StartsWith("--data-root=", StringComparison.Ordinal) || argument == "--port" || argument.StartsWith("--port=", StringComparison.Ordinal) || argument == "--cloud-origin" || argument.StartsWith("--cloud-origin=", StringComparison.Ordinal) || argument == "--phone-host" || argument.StartsWith("--phone-host=", StringComparison.Ordinal) || argument == "--phone-port" || argument.StartsWith("--phone-port=", StringComparison.Ordinal);
    /// <summary>
    /// Relative paths are rejected before normalising, so the result never depends on the current
    /// directory.
    /// </summary>
    private static string AbsolutePath(string path) { if (string.IsNullOrWhiteSpace(path) || path.Any(char.IsControl) || !Path.IsPathFullyQualified(path)) throw new ArgumentException("An absolute runtime path is required."); return Path.GetFullPath(path); }
    /// <summary>
    /// Accepts from one millisecond up to five minutes inclusive; anything outside that range
    /// throws rather than being adjusted.
    /// </summary>
    private static TimeSpan Timeout(TimeSpan value) { if (value < TimeSpan.FromMilliseconds(1) || value > TimeSpan.FromMinutes(5)) throw new ArgumentOutOfRangeException(nameof(value), "The runtime timeout must be between one millisecond and five minutes."); return value; }
}
public sealed class RuntimeProcessException : Exception
{
    internal RuntimeProcessException(string reason) : base(reason) => Reason = reason;
    public string Reason { get; }
}
