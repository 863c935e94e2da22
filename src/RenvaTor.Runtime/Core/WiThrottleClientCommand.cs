namespace RenvaTor.Runtime.Core;

/// <summary>
/// One parsed WiThrottle client line. A line that could not be used carries RefusalReason; an
/// unrecognised line is the default command (Kind None).
/// </summary>
internal sealed record WiThrottleClientCommand
{
    internal WiThrottleProtocolCommandKind Kind { get; init; }
    internal WiThrottleProtocolActionKind Action { get; init; }
    internal char ThrottleKey { get; init; }
    internal string LocoKey { get; init; } = "";
    internal bool LocoKeyIsAll { get; init; }
    internal int Address { get; init; }
    internal bool LongAddress { get; init; }
    internal string Text { get; init; } = "";
    internal string AdditionalInfo { get; init; } = "";
    internal int IntValue { get; init; }
    internal bool BoolValue { get; init; }
    internal string? RefusalReason { get; init; }
}
