/*
 * Runs a caller's refusal check and then its write under one monitor on the caller's owner gate. A
 * gate still held after Wait yields OwnerBusy without running either delegate.
 */
namespace RenvaTor.Runtime.Core;

/// <summary>Serializes only finite operating-rule mutation with the fail-closed state commit it gates.</summary>
internal static class NativeDirectTurnoutPolicyGuard
{
    internal static readonly TimeSpan Wait = TurnoutSpeedPointGate.Wait;
    internal const string OwnerBusy = "direct_turnout_rule_owner_busy";

    internal static HardwareWriteResult Write(
        object ownerGate,
        Func<string?> refusal,
        Func<HardwareWriteResult> write)
    {
        if (!Monitor.TryEnter(ownerGate, Wait)) return HardwareWriteResult.Refuse(OwnerBusy);
        try
        {
            var reason = refusal();
            // A null reason means the write may proceed, and any other reason becomes the refusal.
            return reason is null ? write() : HardwareWriteResult.Refuse(reason);
        }
        finally { Monitor.Exit(ownerGate); }
    }
}
