using System.Diagnostics;
using System.Net.NetworkInformation;
using Xunit;

namespace RenvaTor.Tests;

/// <summary>
/// For tests whose backends announce or browse over DNS-SD (multicast on the local network) or listen on every
/// interface: they run only where loopback is the sole interface. Elsewhere the test runs itself again in a new network
/// namespace (unshare, as root or with unprivileged user namespaces; loopback brought up) and passes when it passed
/// there, or is skipped where no namespace can be made.
/// </summary>
internal static class LoopbackOnlyNetwork
{
    /// <summary>True when this process runs where loopback is the sole interface.</summary>
    internal static bool Here => NetworkInterface.GetAllNetworkInterfaces().All(row => row.NetworkInterfaceType == NetworkInterfaceType.Loopback);

    /// <summary>Runs <paramref name="test"/> (Namespace.Class.Method) in a loopback-only network namespace.</summary>
    internal static async Task RunThereAsync(string test, CancellationToken token)
    {
        var start = new ProcessStartInfo("unshare", ["--net", "--map-root-user", "sh", "-c", "ip link set lo up && exec \"$0\" -method \"$1\"",
            Path.Combine(AppContext.BaseDirectory, "RenvaTor.Tests"), test])
        { RedirectStandardOutput = true, RedirectStandardError = true };
        using var inner = Process.Start(start)!;
        var errors = inner.StandardError.ReadToEndAsync(token);
        var output = await inner.StandardOutput.ReadToEndAsync(token) + await errors;
        await inner.WaitForExitAsync(token);
        if (output.Contains("Operation not permitted", StringComparison.Ordinal))
            Assert.Skip("No network namespace can be made here (needs root or unprivileged user namespaces): " + output.Trim());
        if (output.Contains("Skipped: 1", StringComparison.Ordinal)) Assert.Skip(output.Trim());
        Assert.True(inner.ExitCode == 0 && output.Contains("Total: 1, Errors: 0, Failed: 0, Skipped: 0", StringComparison.Ordinal), output);
    }
}
