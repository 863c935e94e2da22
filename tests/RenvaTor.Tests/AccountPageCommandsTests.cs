using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using NorraTia.App.ViewModels;
using NorraTia.App.Views;
using RenvaTor.Runtime.Contracts;
using Xunit;

namespace RenvaTor.Tests;

// The account page's commands as its controls reach them, over the seeded layout at the cloud stand-in.
public sealed class AccountPageCommandsTests
{
    [AvaloniaFact]
    public async Task TheAccountPageResetsTheDemoRailroadOnlyOnceTheResetIsConfirmed()
    {
        await using var layout = await SeededLayout.StartAsync(TestContext.Current.CancellationToken);
        var page = new UserAccountViewModel(layout.Connection.Account, "RenvaTorDesktop");
        var window = new Window { Content = new LoginView { DataContext = page } };
        window.Show();
        page.Land();
        await SeededSimulationTests.Until(() => page.HasOpenLayout && page.IsSummaryPage);

        // The summary's Try adds the demo railroad; its package cannot be had from the stand-in, and then the page
        // offers to open or reset it.
        await Press(window, "Try the demo railroad", () => page.ShowDemoRailroadChoices && !page.IsAcquiring);
        Assert.Equal("The demo railroad was added to your organization. Opening it now.", page.DemoRailroadMessage);

        // Reset asks first; Cancel leaves the demo as it is and the choices come back.
        await Press(window, "Reset the demo railroad", () => page.ShowDemoRailroadResetConfirm);
        Assert.Contains(page.DemoRailroadResetConfirmText, Shown(window));
        await Press(window, "Cancel", () => page.ShowDemoRailroadChoices);
        Assert.Equal("The demo railroad was added to your organization. Opening it now.", page.DemoRailroadMessage);

        // Reset, confirmed, has the website reset it.
        await Press(window, "Reset the demo railroad", () => page.ShowDemoRailroadResetConfirm);
        await Press(window, "Reset", () => page.DemoRailroadMessage.Contains("reset"));
        Assert.Contains("The demo railroad was reset to how it started. Opening it now.", Shown(window));
        window.Close();
        await page.DisposeAsync();
    }

    [Fact]
    public async Task TheBoardsModelClockSetIsTakenAsTheStartupAnswersIt()
    {
        var token = TestContext.Current.CancellationToken;
        await using var physical = await SeededPhysical.StartAsync(token);
        var client = physical.Client;
        // The board sets the clock its dispatch observation shows, and the startup answers with the clock it set.
        await client.ObservePhysicalDispatchAsync(new PhysicalDispatchRequest(physical.Startup), token);
        var clock = client.CurrentPhysicalDispatch!.Clock!;
        var time = new DateTimeOffset(clock.Time.UtcDateTime.Date, TimeSpan.Zero).Add(new TimeSpan(6, 30, 0));
        var set = await client.SendPhysicalClockAsync(physical.Startup with
        {
            ClockCommand = new SimulationClockCommand(physical.Startup.ExpectedSessionId!.Value, clock.Revision, "set", time, 8f),
        }, token);
        Assert.True(set.Success, set.ErrorMessage);
        Assert.Equal((time, 8f), (set.Startup!.Clock!.Time, set.Startup.Clock.Ratio));
    }

    // Runs the command of the shown button with this text once it may run, and waits until the page shows its answer.
    private static async Task Press(Window window, string text, Func<bool> shown)
    {
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
        var button = window.GetVisualDescendants().OfType<Button>().Single(button => button.IsEffectivelyVisible && Equals(button.Content, text));
        await SeededSimulationTests.Until(() => button.Command!.CanExecute(button.CommandParameter));
        button.Command!.Execute(button.CommandParameter);
        await SeededSimulationTests.Until(shown);
        Dispatcher.UIThread.RunJobs();
        window.UpdateLayout();
    }

    private static string[] Shown(Visual root) =>
        [.. root.GetVisualDescendants().OfType<TextBlock>().Where(block => block.IsEffectivelyVisible).Select(block => block.Text ?? "")];
}
