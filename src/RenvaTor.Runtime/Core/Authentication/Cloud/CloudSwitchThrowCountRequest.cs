using System.Collections.Immutable;

namespace RenvaTor.Runtime.Core.Authentication.Cloud;

/// <summary>
/// One switch's wear count as the cloud request carries it: the
/// stable switch key, the graph node the reporting layout renders
/// for it, the running count and the last throw time.
/// </summary>
internal sealed record CloudSwitchThrowCount(
    Guid SwitchCellId,
    Guid? GraphNodeId,
    long Throws,
    DateTimeOffset? LastThrownAtUtc);

/// <summary>
/// One switch-wear report as the cloud request carries it: the
/// layout id, the device that earned the counts, and the per-switch
/// counts.
/// </summary>
internal sealed record CloudSwitchThrowCountRequest(
    Guid LayoutId,
    string Device,
    ImmutableArray<CloudSwitchThrowCount> Switches);

/// <summary>
/// The cloud's verdict on a switch-wear report: whether the counts
/// were recorded, how many switches were applied, the summed added
/// throws, and the switch ids the cloud did not know.
/// </summary>
internal sealed record CloudSwitchThrowCountReceipt(
    bool Recorded,
    int RecordedSwitches,
    long Added,
    ImmutableArray<Guid> UnknownSwitchCellIds,
    string? Reason = null,
    string? OperatorMessage = null);
