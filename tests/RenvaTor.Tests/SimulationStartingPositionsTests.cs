using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using NorraTia.App.ViewModels;
using Xunit;
using static RenvaTor.Tests.SeededSimulationTests;

namespace RenvaTor.Tests;

// The layout's starting positions on the Simulation screen (SimulationSessionView), placed through its button as the
// main menu's Simulation entry opens it on the seed with a starting position (the GP9 in the Return block).
[Collection(nameof(RealTimeCollection))]
public sealed class SimulationStartingPositionsTests
{
    [AvaloniaFact]
    public async Task TheGp9IsPlacedAtItsStartingPosition()
    {
        var token = TestContext.Current.CancellationToken;
        await using var seeded = await SeededLayout.StartAsync(token, true, startingPositions: true);
        var (surface, window) = await SimulationScreenAsync(seeded, token);
        await using var shown = surface;
        var (view, model) = ((Control)window.Content!, (SimulationSessionViewModel)((Control)window.Content!).DataContext!);
        await InSessionAsync(model, false, async () =>
        {
            await Press(view, "Starting positions", "Place starting positions");
            Assert.Equal(["GP9 1751 placed in Return."], model.StartingPositionLines.Select(line => line.Text));
            var gp9 = model.Trains.Single(train => train.Name == "GP9 1751");
            Assert.True(gp9.Observation.EdgeId is not null, model.Message);
        });
        window.Close();
    }
}
