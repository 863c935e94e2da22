using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using NorraTia.App.ViewModels;
using Xunit;

namespace RenvaTor.Tests;

// The polling base of the read-only pages: a refresh that fails on one tick does not end the polling.
public sealed class PollingViewModelBaseTests
{
    private sealed class FailingFirstModel() : PollingViewModelBase(TimeSpan.FromMilliseconds(20))
    {
        public int Refreshes;

        protected override async Task RefreshCoreAsync()
        {
            await Task.Yield();
            // The load on Activate and the first tick fail, as when the data source is briefly unavailable.
            if (++Refreshes <= 2) throw new InvalidOperationException("source unavailable");
        }
    }

    [AvaloniaFact]
    public async Task PollingGoesOnAfterARefreshThatFails()
    {
        var model = new FailingFirstModel();
        model.Activate();
        for (var deadline = DateTime.UtcNow.AddSeconds(5); model.Refreshes < 4 && DateTime.UtcNow < deadline; await Task.Delay(20))
            Dispatcher.UIThread.RunJobs();
        model.Deactivate();
        Assert.True(model.Refreshes >= 4, $"polling stopped after {model.Refreshes} refresh(es)");
    }
}
