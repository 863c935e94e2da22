namespace RenvaTor.Runtime.Host;

/// <summary>
/// One switch-throw count upload pass: rows reported, refused and of unknown outcome, the rows
/// still waiting, the first reason and operator message, and whether the account changed.
/// </summary>
internal sealed record SwitchThrowDrain(
    int Reported,
    int Refused,
    int Unknown,
    int Waiting,
    string? Reason,
    string? Message,
    bool AccountChanged);
