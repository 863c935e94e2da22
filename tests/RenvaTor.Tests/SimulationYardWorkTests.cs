using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The yard's and the session's tools on the Simulation screen (SimulationSessionView) as the main menu's Simulation
// entry opens it on the seed, done through the screen's buttons and inputs in an operating session.
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationYardWorkTests
{
    /// <summary>The session's fast clock, set and started, advances railroad time, and the screen follows it.</summary>
    [AvaloniaFact]
    public async Task TheStartedClockAdvancesRailroadTimeAndTheScreenFollowsIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var (view, model) = ((Control)window.Content!, (SimulationSessionViewModel)((Control)window.Content!).DataContext!);
        await InSessionAsync(model, true, async () =>
        {
            (model.RequestedClockTime, model.RequestedClockRatio) = ("1955-06-01 06:00:00", 60);
            await Press(view, "Clock", "Set clock");
            if (model.StartClockCommand.CanExecute(null)) await Press(view, "Clock", "Start clock");
            Assert.Equal("Clock advancing", model.ClockStateText);
            // At 60× a second of the session is a railroad minute.
            for (var deadline = DateTime.UtcNow.AddSeconds(20); string.CompareOrdinal(model.ClockTimeText, "1955-06-01 06:01:00") < 0
                && DateTime.UtcNow < deadline; await Task.Delay(500)) await model.RefreshCommand.ExecuteAsync(null);
            Assert.True(string.CompareOrdinal(model.ClockTimeText, "1955-06-01 06:01:00") >= 0, model.ClockTimeText + " " + model.Message);
            await Press(view, "Clock", "Use observed clock");
            Assert.StartsWith("1955-06-01 06:0", model.RequestedClockTime);
            Assert.NotEqual("1955-06-01 06:00:00", model.RequestedClockTime);
        });
        window.Close();
    }
}
