namespace RenvaTor.Runtime.Core.DriverUsage;

/// <summary>
/// Receives one classified message: its type name and whether it was sent (true) or received.
/// </summary>
internal delegate void DriverUsageMessage(string code, bool transmitted);
