using RenvaTor.Presentation.Accounts;
using RenvaTor.Presentation.Hosting;
using RenvaTor.Runtime.Contracts;
using RenvaTor.Runtime.Host;
using Xunit;

namespace RenvaTor.Tests;

// The backend's hardware jobs that need no device, asked through the head's own account client as
// RuntimeConnection joins it: the node capability (the head's render measurement), the driver usage
// survey and the micro-node host status. (Saved hardware connections and their runtime need a signed-in
// account, so the cloud service.)
public sealed class HardwareJobsTests(HardwareJobsTests.Backend backend) : IClassFixture<HardwareJobsTests.Backend>
{
    [Fact]
    public async Task TheBackendTakesTheHeadsRenderMeasurementAndShowsItInTheCapability()
    {
        var client = (INodeCapabilityClient)backend.Connection.Account;
        // As NativeNodeRenderProbe measures it: 120 frames at 60 frames/s, no reason.
        var receipt = await client.ReportNodeRenderAsync(new NodeRenderReport(60, 120, "Skia", null!),
            TestContext.Current.CancellationToken);
        Assert.True(receipt.Accepted, receipt.Reason);

        var read = await client.ReadNodeCapabilityAsync(TestContext.Current.CancellationToken);
        Assert.True(read.Success, read.ErrorMessage);
        Assert.Equal(60, read.GpuScore);
        Assert.Equal("measured", Assert.Single(read.Probes, probe => probe.Name == "gpu-render").Outcome);
    }

    [Fact]
    public async Task TheBackendRefusesARenderMeasurementThatAlsoSaysWhyItCouldNotMeasure()
    {
        var receipt = await ((INodeCapabilityClient)backend.Connection.Account).ReportNodeRenderAsync(
            new NodeRenderReport(60, 120, "Skia", "display_not_rendering"), TestContext.Current.CancellationToken);
        Assert.False(receipt.Accepted);
        Assert.Equal("node_render_report_invalid", receipt.Reason);
    }

    [Fact]
    public async Task TheDriverUsageSurveyRecordsWithNoDriverYetAndNoExportWithoutARecipientKey()
    {
        var status = await ((IDriverUsageClient)backend.Connection.Account).ReadDriverUsageStatusAsync(
            TestContext.Current.CancellationToken);
        Assert.True(status.Success, status.ErrorMessage);
        Assert.Equal("recording", status.Recording);
        Assert.Empty(status.Drivers);
        Assert.False(status.ExportAvailable);
        Assert.Equal("airgap_recipient_key_not_configured", status.ExportReason);
    }

    [Fact]
    public async Task TheMicroNodeHostIsInactiveUntilALayoutIsAttached()
    {
        var read = await ((IMicroNodeStatusClient)backend.Connection.Account).ReadMicroNodeStatusAsync(
            TestContext.Current.CancellationToken);
        Assert.True(read.Success, read.ErrorMessage);
        Assert.Equal("micro_node_layout_not_attached", read.Status!.Reason);
        Assert.Empty(read.Status.Nodes);
    }

    /// <summary>One backend for the class, started the head's way on a temporary data root.</summary>
    public sealed class Backend : IAsyncLifetime
    {
        private readonly string home = Path.Combine(Path.GetTempPath(), "renvator-hardware-" + Guid.NewGuid().ToString("N"));
        public RuntimeConnection Connection { get; private set; } = null!;

        public async ValueTask InitializeAsync()
        {
            var root = Path.Combine(home, "backend");
            RuntimeHostEntry.CreateOwnerOnlyDirectory(root);
            var program = Path.Combine(AppContext.BaseDirectory, OperatingSystem.IsWindows() ? "RenvaTorDesktop.exe" : "RenvaTorDesktop");
            Connection = new RuntimeConnection(new RuntimeProcessLaunch(program, ["--runtime-host"], root, startupTimeout: TimeSpan.FromMinutes(2)));
            await Connection.StartAsync();
        }

        public async ValueTask DisposeAsync()
        {
            await Connection.DisposeAsync();
            try { Directory.Delete(home, recursive: true); } catch (IOException) { }
        }
    }
}
