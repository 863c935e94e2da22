/*
 * Builds the Ops realtime join plane by layering a relay session over a relay connection over a
 * mirror endpoint for the account, and reports whether the account has a mirror URL.
 */
using RenvaTor.Presentation.Accounts;
using NorraTia.App.Services;

namespace NorraTia.App.Navigation;

/// <summary>Creates the signed-out-safe native Ops realtime plane for desktop composition.</summary>
public static class NativeOpsRealtimePlane
{
    public static IOpsSessionRealtime CreateJoinPlane(IUserAccountClient account)
    {
        ArgumentNullException.ThrowIfNull(account);
        return new RelayOpsSessionRealtime(new NativeOpsRelayConnection(new NorraTia.App.Desktop.Hosting.NativeOpsRealtimeMirrorEndpoint(account)));
    }

    public static bool IsConfigured(IUserAccountClient account) =>
        account is INativeOpsRealtimeClient realtime
        && !string.IsNullOrEmpty(realtime.MirrorUrl);
}
