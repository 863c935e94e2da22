namespace NorraTia.Domain.RenvaTor.ConfigJson;

/// <summary>
/// A turnout's operating class as read from configuration: whether one is present,
/// and its key.
/// </summary>
/// <param name="IsPresent">Whether an operating class is set.</param>
/// <param name="Key">The operating class key.</param>
public readonly record struct TurnoutOperatingClassValue(bool IsPresent, string Key);
