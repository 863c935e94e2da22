/*
 * Checks that RuntimeProcessLaunch appends its own arguments after a caller's prefix and refuses a
 * prefix that sets one of them, and that RuntimeProcessSupervisor fails the start of a backend
 * that exits without its ready line.
 */
using RenvaTor.Presentation.Hosting;
using Xunit;

namespace RenvaTor.Tests;

// The head's launch of its backend: the arguments it owns, and a backend that never says where it listens.
public sealed class RuntimeProcessLaunchTests
{
    [Fact]
    public void AppendsTheArgumentsTheBackendReadsAfterThePrefix()
    {
        var root = Path.Combine(Path.GetTempPath(), "renvator-launch", "backend");
        var launch = new RuntimeProcessLaunch("/usr/bin/env", ["--runtime-host"], root);
        // The launch's own arguments follow the prefix in this exact order: data root, port 0,
        // then stop on stdin close.
        Assert.Equal(["--runtime-host", "--data-root=" + root, "--port=0", "--stop-on-stdin-close"], launch.Arguments);
    }

    [Fact]
    public void RefusesAPrefixThatSetsAnArgumentTheLaunchOwns()
    {
        // --port belongs to the launch, so a prefix carrying it fails at construction.
        Assert.Throws<ArgumentException>(() =>
            new RuntimeProcessLaunch("/usr/bin/env", ["--port=8080"], Path.Combine(Path.GetTempPath(), "backend")));
    }

    [Fact]
    public async Task ABackendThatExitsWithoutItsReadyLineFailsTheStart()
    {
        // The shell prints a line that is not the ready line and exits with code 3, so the start
        // must fail with the reason runtime_start_exited.
        var launch = new RuntimeProcessLaunch("/bin/sh", ["-c", "echo starting; exit 3"],
            Path.Combine(Path.GetTempPath(), "renvator-launch", "backend"), startupTimeout: TimeSpan.FromSeconds(20));
        await using var supervisor = new RuntimeProcessSupervisor(launch);
        var failure = await Assert.ThrowsAsync<RuntimeProcessException>(() => supervisor.StartAsync());
        Assert.Equal("runtime_start_exited", failure.Reason);
    }
}
