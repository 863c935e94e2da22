/*
 * Bundles the source driver, input epoch, command, positive fence and danger grant that together
 * guard one LocoNet signal output write.
 */
using System.Collections.Immutable;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Text.Json;
using Makaretu.Dns;

namespace RenvaTor.Runtime.Core;

internal sealed record LocoNetSignalOutputFence(
    IHardwareDriverRuntime Source,
    Guid InputEpoch,
    NativeSignalOutputCommand Command,
    HardwareCommandFence Positive,
    HardwareOutputAuthority.SignalDangerGrant Danger)
{
    /// <summary>
    /// Replaces the record's generated ToString, so logging the fence never prints its members.
    /// </summary>
    public override string ToString() => "LocoNetSignalOutputFence(redacted)";
}
