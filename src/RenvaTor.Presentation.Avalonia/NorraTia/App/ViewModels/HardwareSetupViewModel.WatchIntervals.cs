/*
 * Reapplies the latest stored learn snapshot whenever the confidence threshold changes, and holds
 * the timing constants for watching and settling a connection.
 */
using NorraTia.App.Navigation;

namespace NorraTia.App.ViewModels;

public sealed partial class HardwareSetupViewModel : ViewModelBase, IDisposable, IAsyncNavigationGuard
{
    partial void OnLearnConfidenceThresholdChanged(double value)
    {
        // A threshold outside 0 to 1, or a missing snapshot or session id, returns without
        // reapplying anything.
        if (value is < 0 or > 1 || _latestOwnedLearnSnapshot is not { } snapshot || LearnSessionId is not { } sessionId)
        {
            return;
        }

        ApplyOwnedLearnSnapshot(snapshot, sessionId);
    }

    public static readonly TimeSpan ConnectionWatchInterval = TimeSpan.FromSeconds(3);
    public static readonly TimeSpan ConnectionSettleInterval = TimeSpan.FromMilliseconds(500);
    private static readonly TimeSpan ConnectionSettleWindow = TimeSpan.FromSeconds(8);
}
